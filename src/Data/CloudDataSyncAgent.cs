/*
 * Runs cloud transfers for clipboard items through a fixed pool of resource slots and keeps file
 * metadata in step with a periodic resync. start builds one AutoResetEvent per slot, plus a final
 * quit event, and queues every slot id. receive_download_request_thread pairs each queued
 * CloudRequest with a free slot and hands it to the thread pool, where the download, upload or
 * update handler sets the slot's event when it is done. do_cloud_action_thread waits on those
 * events and puts each finished slot back, so at most ProcessDownloadCount requests are dispatched
 * at once. A timer calls Timer_Sync, which cancels and restarts the metadata resync and refreshes
 * the session at most once every ten minutes; start must run before requests are queued, and stop
 * or Dispose tears the pool down.
 */
using Microsoft.Live;
using SmartClipboardBRIVERIA.OS;
using SmartClipboardBRIVERIA.SkyDrive;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Windows;
using System.Text.RegularExpressions;
using System.Timers;

namespace SmartClipboardBRIVERIA.Data
{
    public class CloudDataSyncAgent : IDisposable
    {
        // properties
        public int ProcessDownloadCount
        {
            // Sizes the slot pool. start reads it once, so setting it later leaves the existing
            // _waitHandles and slot ids as they are until a stop and a new start.
            get { return _processDownloadCount; }
            set { _processDownloadCount = value; }
        }

        /// <summary>
        /// Callers enqueue CloudRequest objects here. It is null before start and again after stop.
        /// </summary>
        public MessageQueue<CloudRequest> CloudActionQueue
        {
            get { return _cloudActionQueue; }
        }

        private bool IsOpened
        {
            get { return _isOpened; }
        }

        /// <summary>
        /// Always the last entry of _waitHandles; setting it makes do_cloud_action_thread leave its
        /// loop.
        /// </summary>
        private AutoResetEvent _forceQuitHandle;
        /// <summary>
        /// Slot events sit at indices 0 to ProcessDownloadCount-1 and the quit event comes after
        /// them, e.g. a count of 3 gives a length of 4 with the quit event at index 3.
        /// </summary>
        private WaitHandle[] _waitHandles;
        private System.Timers.Timer _timer;
        /// <summary>
        /// True while a periodic Timer_Sync runs; the next tick skips unless that run started more
        /// than five minutes ago.
        /// </summary>
        private bool _timerSyning = false;
        private MessageQueue<CloudRequest> _cloudActionQueue;
        private bool _isPause;
        private bool _isQuit;
        private bool _isOpened;
        private int _processDownloadCount = Constants.DefaultCloudProcessingCount;
        /// <summary>
        /// Shared by Timer_Sync and do_upload_action: an upload cancels the running resync, and
        /// Timer_Sync replaces the source before each new resync.
        /// </summary>
        private CancellationTokenSource _timeSyncCancle = new CancellationTokenSource();
        /// <summary>
        /// Uploads in flight; Timer_Sync polls until this is empty before it starts a resync.
        /// </summary>
        private ConcurrentQueue<CloudRequest> _handlingRequest = new ConcurrentQueue<CloudRequest>();
        /// <summary>
        /// Ids of free slots; a request is dispatched only after it takes one from here.
        /// </summary>
        private MessageQueue<RequestAvailableRequest> _resourceQueue;
        /// <summary>
        /// Starts at construction time, so the first token refresh from Timer_Sync comes only after
        /// more than ten minutes have passed.
        /// </summary>
        private DateTime _lastUpdateTime = DateTime.Now;
        private DateTime _lastSyncSuccessTime = DateTime.Now;
        private DateTime _lastSyncStartTime = DateTime.Now;
        private Thread _downloadThread;
        private Thread _receiveThread;
        public CloudDataSyncAgent()
        {
            // The timer is built and started in the constructor, before start, and fires every
            // Constants.DefaultRefreshSec seconds.
            _timer = new System.Timers.Timer();
            _timer.Elapsed += _timer_Elapsed;
            _timer.Enabled = true;
            _timer.Interval = Constants.DefaultRefreshSec * 1000;
            _timer.Start();
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread; passing true marks the call as periodic, so
        /// Timer_Sync applies its skip rule to it.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            System.Timers.Timer timer = sender as System.Timers.Timer;

            if (timer == null)
            {
                return;
            }

            try
            {
                Timer_Sync(true);
            }
            catch (Exception ec)
            {
                LogWriter<CloudDataSyncAgent>.log_fatal(ec.Message, ec.HResult, "_timer_Elapsed");
            }
        }

        /// <summary>
        /// Returns true at once if already opened. Otherwise it builds the slot pool and both
        /// queues, then starts the two worker threads; any exception is swallowed, and the result
        /// says whether _isOpened was reached.
        /// </summary>
        public bool start()
        {
            if (_isOpened)
            {
                return _isOpened;
            }

            Boolean opened = false;
            try
            {
                _waitHandles = new WaitHandle[ProcessDownloadCount + 1];
                _forceQuitHandle = new AutoResetEvent(false);
                _resourceQueue = new MessageQueue<RequestAvailableRequest>();
                _resourceQueue.open();
                // Each slot starts free: its event is unsignaled and its id is queued, so the
                // first ProcessDownloadCount requests can be dispatched without waiting.
                for (int i = 0; i < ProcessDownloadCount; i++)
                {
                    _waitHandles[i] = new AutoResetEvent(false);
                    _resourceQueue.en_queue(new RequestAvailableRequest { ResourceID = i });
                }
                _waitHandles[ProcessDownloadCount] = _forceQuitHandle;
                _cloudActionQueue = new MessageQueue<CloudRequest>();
                _cloudActionQueue.open();
                // _isOpened is set before the threads start because IsPause checks it to decide
                // whether to restart them.
                opened = _isOpened = true;
                _downloadThread = new Thread(do_cloud_action_thread);
                _downloadThread.IsBackground = true;
                _downloadThread.Start();
                _receiveThread = new Thread(receive_download_request_thread);
                _receiveThread.IsBackground = true;
                _receiveThread.Start();
            }
            catch { }

            return opened;
        }

        public bool IsPause
        {
            set
            {
                if (this.IsPause == value)
                {
                    return;
                }
                // Pausing stops the timer and sleeps 1.5 s on the caller's thread. The worker
                // loops test _isPause only at the top of each pass, so they end after their
                // current wait returns.
                _isPause = value;
                if (value)
                {
                    if (_timer != null)
                    {
                        _timer.Stop();
                        Thread.Sleep(1500);
                    }
                }
                else
                {
                    if (_timer != null)
                    {
                        _timer.Start();
                    }
                    // The worker threads leave their loops while paused: start again those that have.
                    if (_isOpened && !_downloadThread.IsAlive)
                    {
                        _downloadThread = new Thread(do_cloud_action_thread) { IsBackground = true };
                        _downloadThread.Start();
                    }
                    if (_isOpened && !_receiveThread.IsAlive)
                    {
                        _receiveThread = new Thread(receive_download_request_thread) { IsBackground = true };
                        _receiveThread.Start();
                    }
                }
            }
            get
            {
                return _isPause;
            }
        }

        /// <summary>
        /// Recycles slots. WaitAny returns the index of a signaled event (the lowest one if several
        /// are signaled) and resets that AutoResetEvent, and a slot index is put back into
        /// _resourceQueue so another request can use it. The last index is the quit event, which
        /// ends the loop.
        /// </summary>
        private void do_cloud_action_thread()
        {
            LogWriter<CloudDataSyncAgent>.log_trace("enter", "do_cloud_action_thread");
            while (!this._isQuit && !this._isPause)
            {
                int index = WaitHandle.WaitAny(this._waitHandles);
                LogWriter<CloudDataSyncAgent>.log_trace(string.Format("WaitAny return {0}", index), "do_cloud_action_thread");
                if (_isQuit || index == _waitHandles.Length - 1)
                {
                    LogWriter<CloudDataSyncAgent>.log_trace("quit for _isQuit || index == waitHandles.Length - 1", "do_cloud_action_thread");
                    break;
                }
                LogWriter<CloudDataSyncAgent>.log_trace(string.Format("enqueue for resource :　{0}", index), "do_cloud_action_thread");

                _resourceQueue.en_queue(new RequestAvailableRequest { ResourceID = index });
            }
            LogWriter<CloudDataSyncAgent>.log_trace("quit", "do_cloud_action_thread");
        }

        /// <summary>
        /// Dispatch loop: takes one request, then one free slot, attaches that slot's event as the
        /// request's ResourceHandle and queues the matching handler on the thread pool. The slot
        /// comes back only when the handler, or the offline branch, sets the event. A missing slot
        /// or a slot id outside _waitHandles ends the loop; other exceptions are logged and the
        /// loop goes on.
        /// </summary>
        private void receive_download_request_thread()
        {
            LogWriter<CloudDataSyncAgent>.log_trace("enter", "receive_download_request_thread");
            while (!this._isQuit && !this._isPause)
            {
                CloudRequest cloudRequest = null;
                // stop sets this queue to null, and this check is where the loop notices it.
                if (_cloudActionQueue == null)
                {
                    break;
                }
                int dnqueueCount = this._cloudActionQueue.de_queue(out cloudRequest);
                LogWriter<CloudDataSyncAgent>.log_debug("dn_queue count = " + dnqueueCount, 111, "dn_queue");

                if (cloudRequest == null)
                {
                    LogWriter<CloudDataSyncAgent>.log_trace("cloudRequest == null", "receive_download_request_thread");
                }

                try
                {
                    // The slot is taken after the request, so a request is held here until a
                    // running handler releases a slot.
                    RequestAvailableRequest resourceRequest = null;
                    _resourceQueue.de_queue(out resourceRequest);
                    LogWriter<CloudDataSyncAgent>.log_debug("_resourceQueue dn_queue count = " + dnqueueCount, 111, "receive_download_request_thread");
                    if (resourceRequest == null)
                    {
                        LogWriter<CloudDataSyncAgent>.log_trace("resourceRequest == null", "receive_download_request_thread");
                        break;
                    }

                    int resourceID = resourceRequest.ResourceID;
                    if (_waitHandles == null || resourceID < 0 ||
                        resourceID >= _waitHandles.Length)
                    {
                        LogWriter<CloudDataSyncAgent>.log_trace("quit for waitHandles == null || resourceID < 0|| resourceID >= waitHandles.Length", "receive_download_request_thread");
                        break;
                    }

                    cloudRequest.ResourceHandle = _waitHandles[resourceID];
                    // When offline or without an initialized proxy, the request fails at once and
                    // the slot's event is set, so do_cloud_action_thread returns the slot to the
                    // pool.
                    if (!InternetConnectivity.IsConnected || App.SkyDriveProxy == null || !App.SkyDriveProxy.Initialized)
                    {
                        cloudRequest.ErrorMsg = Application.Current.Resources["STRING_CLOUD_OPERATION_INTERNET_NOT_CONNECTED"].ToString();
                        cloudRequest.OperationState = OperationState.FAILURE;
                        if (cloudRequest.ResourceHandle != null)
                        {
                            AutoResetEvent waitHandle = cloudRequest.ResourceHandle as AutoResetEvent;
                            if (waitHandle != null)
                            {
                                try
                                {
                                    waitHandle.Set();
                                }
                                catch
                                {

                                }
                            }
                        }
                        continue;
                    }

                    if (cloudRequest is DownloadToLocalRequest)
                    {
                        cloudRequest.OperationState = OperationState.PROCESSING;
                        LogWriter<CloudDataSyncAgent>.log_trace(string.Format("Begin to do_download_action for {0}", cloudRequest.Owner), "receive_download_request_thread");
                        // If the pool does not accept the work item, the request is marked FAILURE
                        // instead of being processed.
                        if (!ThreadPool.QueueUserWorkItem(do_download_action, cloudRequest))
                        {
                            if (cloudRequest != null)
                            {
                                cloudRequest.OperationState = OperationState.FAILURE;
                            }
                        }
                    }
                    else if (cloudRequest is Upload2CloudRequest)
                    {
                        cloudRequest.OperationState = OperationState.PROCESSING;
                        if (!ThreadPool.QueueUserWorkItem(do_upload_action, cloudRequest))
                        {
                            if (cloudRequest != null)
                            {
                                cloudRequest.OperationState = OperationState.FAILURE;
                            }
                        }
                    }
                    else if (cloudRequest is Update2CloudRequest)
                    {
                        cloudRequest.OperationState = OperationState.PROCESSING;
                        LogWriter<CloudDataSyncAgent>.log_trace(string.Format("Begin to do_update_action for {0}", cloudRequest.Owner), "receive_download_request_thread");

                        if (!ThreadPool.QueueUserWorkItem(do_update_action, cloudRequest))
                        {
                            cloudRequest.OperationState = OperationState.FAILURE;
                        }
                    }
                    else
                    {
                        LogWriter<CloudDataSyncAgent>.log_warning("Unkown Request!!", "receive_download_request_thread");
                    }
                }
                catch (Exception ec)
                {
                    LogWriter<CloudDataSyncAgent>.log_error(
                        ec.Message,
                         ec.HResult,
                        "receive_download_request_thread");
                }
            }
            LogWriter<CloudDataSyncAgent>.log_trace("quit", "receive_download_request_thread");
        }

        /// <summary>
        /// Runs on a pool thread. Supported image types are fetched as a thumbnail and anything
        /// else as the whole file, both with the request's cancellation token and progress handler.
        /// A non-null stream marks the request COMPLETED with the stream as Result; null or an
        /// exception marks FAILURE. The slot event is then set, and a successful request is
        /// disposed.
        /// </summary>
        private async void do_download_action(object objectState)
        {
            DownloadToLocalRequest request = objectState as DownloadToLocalRequest;
            Boolean success = false;
            if (request == null)
            {
                LogWriter<CloudDataSyncAgent>.log_trace("request == null", "do_download_action");
            }
            else
            {
                MemoryStream stream = null;
                try
                {
                    try
                    {
                        // DataType is lowercased before the check, so "PNG" and "png" are tested
                        // the same way.
                        if (Constants.is_supported_image_type(request.DataType.ToLower()))
                        {
                            stream = await App.SkyDriveProxy.get_thumb_imge(request.FileID,
                                request.CancellationTokenSource.Token,
                                request.ProgressHandler);
                        }
                        else
                        {
                            stream = await App.SkyDriveProxy.do_download_file(
                                request.FileID,
                                request.CancellationTokenSource.Token,
                                request.ProgressHandler);
                        }

                        if (stream != null)
                        {
                            request.Result = stream;
                            request.OperationState = OperationState.COMPLETED;
                            success = true;
                        }
                        else
                        {
                            request.OperationState = OperationState.FAILURE;
                        }
                    }
                    finally
                    {
                        if (stream != null)
                        {
                            stream.Close();
                            stream = null;
                        }
                    }
                }
                catch (Exception ec)
                {
                    LogWriter<CloudDataSyncAgent>.log_error(
                        ec.Message,
                        ec.HResult,
                        "do_download_action");
                    request.OperationState = OperationState.FAILURE;
                }
            }

            // Setting this event hands the slot back through do_cloud_action_thread; disposal
            // follows only a successful fetch and only when a handle was attached.
            AutoResetEvent waitHandle = request.ResourceHandle as AutoResetEvent;
            if (waitHandle != null)
            {
                try
                {
                    waitHandle.Set();
                }
                catch
                {

                }
                if (success)
                {
                    request.Dispose();
                }
            }
        }

        /// <summary>
        /// Order matters here. The timer stops first so no new sync starts, and _isQuit together
        /// with the quit event ends the slot thread. Nulling _cloudActionQueue lets the dispatch
        /// loop's null check end that loop. The sleeps give the threads time to leave before the
        /// events are closed; errors are swallowed, and the agent is marked closed either way.
        /// </summary>
        public void stop()
        {
            if (!IsOpened)
            {
                return;
            }

            try
            {
                _timer.Stop();
                _isQuit = true;
                _forceQuitHandle.Set();
                Thread.Sleep(200);
                _resourceQueue.close();
                _resourceQueue = null;
                _cloudActionQueue.close();
                _cloudActionQueue = null;
                Thread.Sleep(2000);
                foreach (WaitHandle waitHandle in _waitHandles)
                {
                    waitHandle.Close();
                }
            }
            catch { }
            _waitHandles = null;
            _isOpened = false;
        }

        /// <summary>
        /// Writes UpdateCloudField for FileID through set_properties, along with the device id and
        /// MAC address. A returned item becomes Result with COMPLETED; null or an exception gives
        /// FAILURE with the updating-failed message. The slot event is set at the end whenever the
        /// request has one.
        /// </summary>
        private async void do_update_action(Object objectState)
        {
            Update2CloudRequest request = objectState as Update2CloudRequest;
            if (request == null)
            {
                LogWriter<CloudDataSyncAgent>.log_trace("request == null", "do_update_action");
            }
            else
            {
                SkyDriveItem res = null;
                try
                {
                    res = await App.SkyDriveProxy.set_properties(request.DeviceUniqueID
                        , request.MacAddress
                        , request.FileID
                        , request.UpdateCloudField);

                }
                catch (Exception ec)
                {
                    LogWriter<CloudDataSyncAgent>.log_error(
                        ec.Message,
                        ec.HResult,
                        "do_upload_action");
                }

                if (res != null)
                {
                    try
                    {
                        request.Result = res;
                        request.OperationState = OperationState.COMPLETED;
                    }
                    catch (Exception ec)
                    {
                        LogWriter<CloudDataSyncAgent>.log_error(
                           ec.Message,
                            ec.HResult,
                           "do_upload_action");
                        request.OperationState = OperationState.FAILURE;
                    }
                }
                else
                {
                    request.ErrorMsg = Application.Current.Resources["STRING_CLOUD_OPERATION_UPDATING_FAILED"].ToString();
                    request.OperationState = OperationState.FAILURE;
                }
            }
            AutoResetEvent waitHandle = request.ResourceHandle as AutoResetEvent;
            if (waitHandle != null)
            {
                try
                {
                    waitHandle.Set();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Unlike the other handlers, this one is synchronous: it blocks on the upload through
        /// .Result. Only file names that match Constants.FilePattern2 are uploaded, with the device
        /// id, MAC address and extension taken from that pattern's named groups. A name that does
        /// not match leaves the request state unchanged, but the slot is still released.
        /// </summary>
        private void do_upload_action(Object objectState)
        {
            Upload2CloudRequest request = objectState as Upload2CloudRequest;
            Boolean success = false;
            if (request == null)
            {
                LogWriter<CloudDataSyncAgent>.log_trace("request == null", "do_upload_action");
                return;
            }
            // Registered so that Timer_Sync waits for it before resyncing. The TryDequeue at the
            // end removes one entry from the queue, which need not be this request.
            _handlingRequest.Enqueue(request);

            LogWriter<CloudDataSyncAgent>.log_trace(string.Format("Begin for {0}", request.Owner), "do_upload_action");

            string file_path = request.LocalFilePath;
            string filename = Path.GetFileName(file_path);
            // use create time as item time, for time dimension
            DateTime date = request.ClientCreatTime;
            LogWriter<App>.log_info("_syncLock wait end",
                "do_upload_action");

            if (Regex.IsMatch(filename,
                Constants.FilePattern2))
            {
                // Cancels the token that the running Timer_Sync resync uses.
                _timeSyncCancle.Cancel();
                Match match = Regex.Match(filename,
                    Constants.FilePattern2);

                string device_name = match.Groups[Constants.UUID_Keyword].Value;
                string mac_address = match.Groups[Constants.MAC_ADDRESS_Keyword].Value;
                string extension_name = match.Groups[Constants.EXT_Keyword].Value;

                Stream fs = null;
                UploadResult result = null;
                try
                {
                    // Opened read-only with FileShare.Read so other readers can still open the
                    // file. It is closed in finally whether or not the upload succeeds.
                    fs = new FileStream(file_path, FileMode.Open, FileAccess.Read, FileShare.Read);


                    result = App.SkyDriveProxy.upload_to_skydrive_with_result(
                        device_name,
                        mac_address,
                        extension_name,
                        filename,
                        fs,
                        date,
                        request.CancellationTokenSource.Token,
                        request.ProgressHandler).Result;
                }
                catch (Exception ec)
                {
                    LogWriter<CloudDataSyncAgent>.log_error(
                        ec.Message,
                         ec.HResult,
                        "do_upload_action");
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                        fs = null;
                    }
                }
                // Success needs both a result and its SkyDriveItem. The local file is then
                // deleted, and a failed delete is ignored.
                if (result != null && result.SkyDriveItem != null)
                {
                    try
                    {
                        Thread.Sleep(1000);

                        request.Result = result.SkyDriveItem;
                        request.OperationState = OperationState.COMPLETED;
                        success = true;
                        try
                        {
                            File.Delete(file_path);
                        }
                        catch { }

                    }
                    catch (Exception ec)
                    {
                        LogWriter<CloudDataSyncAgent>.log_error(
                           ec.Message,
                            ec.HResult,
                           "do_upload_action");
                        request.OperationState = OperationState.FAILURE;
                    }
                }
                else
                {
                    // Message precedence: the generic upload failure is replaced by not-connected
                    // when offline, and that in turn is replaced by storage-full when ErrCode is
                    // resource_quota_exceeded.
                    string errorMsg = Application.Current.Resources["STRING_CLOUD_OPERATION_UPLOADING_FAILED"].ToString();
                    if (!InternetConnectivity.IsConnected || App.SkyDriveProxy == null || !App.SkyDriveProxy.Initialized)
                    {
                        errorMsg = Application.Current.Resources["STRING_CLOUD_OPERATION_INTERNET_NOT_CONNECTED"].ToString();
                    }
                    if (result != null && !string.IsNullOrEmpty(result.ErrCode))
                    {
                        switch (result.ErrCode)
                        {
                            case "resource_quota_exceeded":
                                errorMsg = Application.Current.Resources["STRING_CLOUD_OPERATION_STORAGE_NOT_ENOUGH"].ToString();
                                break;
                        }
                    }
                    request.ErrorMsg = errorMsg;
                    request.OperationState = OperationState.FAILURE;
                }
            }
            AutoResetEvent waitHandle = request.ResourceHandle as AutoResetEvent;
            if (waitHandle == null)
            {
                LogWriter<App>.log_info("waitHandle = null",
                    "do_upload_action");
            }
            try
            {
                waitHandle.Set();
            }
            catch { }

            CloudRequest tmp = null;
            _handlingRequest.TryDequeue(out tmp);
            if (success)
            {
                request.Dispose();
            }
            LogWriter<CloudDataSyncAgent>.log_trace(string.Format("Exit for {0}", request.Owner), "do_upload_action");
        }

        /// <summary>
        /// isPeriodicity is true for timer calls. A non-periodic call always goes ahead; a periodic
        /// call goes ahead only if no periodic sync is running or the running one started more than
        /// five minutes ago, e.g. a tick three minutes in returns, while a tick six minutes in
        /// proceeds. Going ahead cancels the current resync token, waits until no upload is in
        /// flight, then resyncs with a new token.
        /// </summary>
        public async void Timer_Sync(bool isPeriodicity)
        {
            if (!SmartClipboardBRIVERIA.OS.InternetConnectivity.IsConnected)
            {
                return;
            }
            if (App.SkyDriveProxy == null || !App.SkyDriveProxy.Initialized)
            {
                return;
            }

            if ((isPeriodicity)
                && ((_timerSyning && DateTime.Now > _lastSyncStartTime.AddMinutes(5)) || !_timerSyning) //轮询, 若正在轮询并且距离上次轮询超过5分钟,cancel当前轮询
                || !isPeriodicity) //非轮询
            {
                _timeSyncCancle.Cancel();
            }
            else
            {
                return;
            }

            // Polls in 100 ms steps on the calling thread, since this runs before the method's
            // first await.
            while (!_handlingRequest.IsEmpty)//等待所有的handling request 处理完
            {
                Thread.Sleep(100);
            }

            _timeSyncCancle = new CancellationTokenSource();

            LogWriter<App>.log_info("_syncLock wait end", "Timer_Sync");

            // The token refresh is throttled to once per ten minutes and runs before the resync
            // starts.
            if (DateTime.Now > _lastUpdateTime.AddMinutes(10))
            {
                refresh_access_token();
                _lastUpdateTime = DateTime.Now;
            }
            try
            {
                // Only periodic runs set _timerSyning and the start time, so a manual sync does
                // not make the next tick skip.
                if (isPeriodicity) { _timerSyning = true; _lastSyncStartTime = DateTime.Now; }
                LogWriter<App>.log_info("Begin",
                    "Timer_Sync");
                await App.SkyDriveProxy.re_sync_file_metadata(_timeSyncCancle.Token);
                _lastSyncSuccessTime = DateTime.Now;
            }
            catch (OperationCanceledException)
            {
                LogWriter<CloudDataSyncAgent>.log_trace("Cancle Timer_Sync", "Timer_Sync");
            }
            catch (Exception ec)
            {
                LogWriter<CloudDataSyncAgent>.log_error(
                    ec.Message,
                     ec.HResult,
                    "Timer_Sync");
            }
            finally
            {
                LogWriter<App>.log_info("Exit",
                    "Timer_Sync");
                if (isPeriodicity) { _timerSyning = false; }
            }
        }

        /// <summary>
        /// Returns early when there is no proxy, no connection, or pending work in
        /// _cloudActionQueue, and leaves the session unchanged in those cases. Otherwise it
        /// initializes the auth client synchronously and hands any returned session to the proxy.
        /// </summary>
        private void refresh_access_token()
        {
            LogWriter<App>.log_info("Begin",
                "refresh_access_token");

            App app = (App)Application.Current;
            if (App.SkyDriveProxy == null ||
                !InternetConnectivity.IsConnected ||
                !_cloudActionQueue.is_empty_i())
            {
                LogWriter<App>.log_info("Exit",
                    "refresh_access_token");
                return;
            }

            LiveLoginResult refreshResult = null;
            try
            {
                app.AuthClient = null;
                refreshResult = app.AuthClient.InitializeAsync().Result;
            }
            catch (Exception ec)
            {
                LogWriter<App>.log_error(
                    ec.Message,
                     ec.HResult,
                    "refresh_access_token");
            }

            if (refreshResult == null || refreshResult.Session == null)
            {
                return;
            }

            App.SkyDriveProxy.SetSession(refreshResult.Session);

            LogWriter<App>.log_info("refresh token success",
                "refresh_access_token");

            LogWriter<App>.log_info("Exit",
                "refresh_access_token");
        }

        /// <summary>
        /// Delegates to stop, which returns at once when the agent is not opened.
        /// </summary>
        public void Dispose()
        {
            stop();
        }

    }
}
