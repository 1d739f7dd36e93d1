/*
 * Loads clipboard item thumbnails on a worker thread into a bounded cache, throttles refreshes of
 * the clipboard list, builds and retries cloud upload, download and description-sync requests, and
 * puts items back on the system clipboard. LoadImage queues cache misses for the HandleImage
 * thread. That thread reads the bytes from the SQLite store, caches a frozen bitmap, assigns it to
 * the model on the UI thread and signals RefreshUI. RefreshUI merges signals and refreshes the
 * collection view no sooner than 500 ms after the previous refresh, and waits while keys are held.
 * CreateRequest and RefreshClipModel pick upload, description sync or download by DBStatus, and
 * they share App.SendRecordList under App.SendListLock so a file name or cloud id has at most one
 * record. Request callbacks write the results to the database and then update or reload the model
 * on the dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using HtmlAgilityPack;
using SmartClipboardBRIVERIA.Models;
using SmartClipboardBRIVERIA.Data;
using SmartClipboardBRIVERIA.OS;
using System.Windows.Forms;
using System.ComponentModel;
using Clipboard = System.Windows.Clipboard;
using DataObject = System.Windows.DataObject;
using DataFormats = System.Windows.DataFormats;
namespace SmartClipboardBRIVERIA
{
    /// <summary>
    /// One instance holds the thumbnail cache and both worker threads. The static members (keyboard
    /// state, picture decoding, paste) work without an instance.
    /// </summary>
    public class UIHelper
    {
        /// <summary>
        /// The Win32 GetKeyboardState fills a 256-byte buffer with one byte per virtual key.
        /// SetLastError lets the wrapper below report failures through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetKeyboardState", SetLastError = true)]
        static extern bool NativeGetKeyboardState(
            [Out] byte[] keyStates
            );
            
        /// <summary>
        /// Drains _waitHandle, decodes thumbnails from the database and hands them to the UI
        /// thread. It loops until App.Current is gone.
        /// </summary>
        Thread _handleImageThread;
        /// <summary>
        /// Waits on _refreshUIHandle and performs throttled refreshes of the clipboard list view.
        /// </summary>
        Thread _refreshUIThread;
        /// <summary>
        /// Time the last refresh completed. RefreshUI waits until 500 ms after it, and within 3000
        /// ms of it a held key postpones the refresh.
        /// </summary>
        DateTime _lastUpdateUITime = DateTime.Now;
        /// <summary>
        /// True while a refresh has been posted to the dispatcher and has not finished. Signals
        /// that arrive meanwhile are dropped, and every exit path of the posted callback clears the
        /// flag.
        /// </summary>
        bool _refreshAfterTime = false;
        /// <summary>
        /// Placeholder returned for image items whose thumbnail is not cached yet.
        /// </summary>
        BitmapImage _loadingBmp;
        /// <summary>
        /// Thumbnail cache keyed by view model. HandleImage evicts entries whenever it holds more
        /// than Constants.CACHE_IMAGE_COUNT.
        /// </summary>
        ConcurrentDictionary<ClipboardItemViewModel, BitmapImage> _handledImage = new ConcurrentDictionary<ClipboardItemViewModel, BitmapImage>();
        /// <summary>
        /// Cached models in insertion order, used to pick the oldest entry to evict.
        /// </summary>
        ConcurrentQueue<ClipboardItemViewModel> _handledImageQueue = new ConcurrentQueue<ClipboardItemViewModel>();
        /// <summary>
        /// Models whose thumbnail was requested but not yet decoded. A model can appear more than
        /// once when LoadImage is called repeatedly before the worker reaches it.
        /// </summary>
        ConcurrentQueue<ClipboardItemViewModel> _waitHandle = new ConcurrentQueue<ClipboardItemViewModel>();
        AutoResetEvent _refreshUIHandle = new AutoResetEvent(false);
        /// <summary>
        /// Preview width in pixels for web link and HTML items. It is replaced by the
        /// DOUBLE_IMAGE_WEB_SMALL_LENGTH resource when that resource can be read.
        /// </summary>
        private double _webPreviewImageWidth = 105;

        /// <summary>
        /// Builds the placeholder bitmap and then starts both worker threads. They are background
        /// threads, so they do not keep the process alive after the UI exits.
        /// </summary>
        public UIHelper()
        {
            _loadingBmp = new BitmapImage();
            _loadingBmp.BeginInit();
            double vWidth = 0;
            if (App.Current != null)
            {
                // Both resources are read in one try block. If the first is missing or not a
                // double, the cast throws and the second is skipped, so vWidth stays 0 and the web
                // width keeps 105.
                try
                {
                    vWidth = (double)App.Current.Resources["DOUBLE_IMAGE_ITEM_WIDTH"];
                    _webPreviewImageWidth = (double)App.Current.Resources["DOUBLE_IMAGE_WEB_SMALL_LENGTH"];
                }
                catch (Exception ex)
                {
                    LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "UIHelper");
                }
            }
            // With no width resource, the placeholder is decoded at the picture's own size instead
            // of being scaled to the item width.
            if (vWidth != 0)
                _loadingBmp.DecodePixelWidth = (int)vWidth;
            _loadingBmp.UriSource = new Uri("pack://application:,,,/SmartClipboardBRIVERIA;component/Images/preload_pic.png");
            _loadingBmp.EndInit();

            _refreshUIThread = new Thread(RefreshUI);
            _refreshUIThread.Name = "RefreshUI";
            _refreshUIThread.IsBackground = true;
            _refreshUIThread.Start();
            
            _handleImageThread = new Thread(HandleImage);
            _handleImageThread.Name = "Handle image";
            _handleImageThread.IsBackground = true;
            _handleImageThread.Start();
    }

        /// <summary>
        /// Returns the cached thumbnail if there is one. On a miss it queues the model for
        /// HandleImage and returns the placeholder for images and null for other kinds; the decoded
        /// picture arrives later through a model property set by HandleImage. A null model makes
        /// TryGetValue throw, which is logged and gives null.
        /// </summary>
        public BitmapImage LoadImage(ClipboardItemViewModel model)
        {
            BitmapImage vRet = null;
            try
            {
                if (!_handledImage.TryGetValue(model, out vRet))
                {
                    // Duplicate requests are allowed here, because HandleImage skips a model that
                    // an earlier copy has already cached.
                    _waitHandle.Enqueue(model);
                    return model.IsImage?_loadingBmp:null;
                }
            }
            catch (Exception ex)
            {
                LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "LoadImage");
            }
            return vRet;
        }

        void HandleImage(object arg)
        {
            while (true)
            {
                ClipboardItemViewModel handleModel = null;
                try
                {
                    // When more than 100 requests are pending, the oldest 50 are dropped. For
                    // example, 130 pending become 80 before one is taken, which keeps the backlog
                    // bounded so newer requests are reached sooner.
                    if (_waitHandle.Count > 100)
                    {
                        for (int i = 0; i < 50;++i)
                        {
                            ClipboardItemViewModel temp = null;
                            _waitHandle.TryDequeue(out temp);
                        }
                    }
                    if (_waitHandle.TryDequeue(out handleModel))
                    {
                        BitmapImage dummy = null;
                        // A model already cached by an earlier duplicate request is skipped
                        // without a database read.
                        if (!_handledImage.TryGetValue(handleModel, out dummy))
                        {
                            byte[] bytes = DBProvider.Instance(DBProvider.DBType.SQLite).getClipboardItemImageBytes(handleModel.DeviceUniqueID, handleModel.MacAddress);
                            // When no bytes are stored, nothing is cached, so the next LoadImage
                            // for that model queues it again.
                            if (bytes != null)
                            {
                                // Images use the fixed small thumbnail width. Web links and HTML
                                // documents use the preview width read in the constructor.
                                BitmapImage vBmpImage = Constants.CreateBitmapImage(bytes, handleModel.IsImage ? Constants.SMALLIMAGEWIDTH : (int)_webPreviewImageWidth);
                                _handledImage.TryAdd(handleModel,vBmpImage);
                                _handledImageQueue.Enqueue(handleModel);
                                // Freezing makes the bitmap usable from the UI thread, where the
                                // dispatcher callback below assigns it to the model.
                                vBmpImage.Freeze();

                                List<ClipboardItemViewModel> removeModelList = new List<ClipboardItemViewModel>();
                                // The oldest cached model is removed unless it is queued again in
                                // _waitHandle; in that case it goes to the back of the order and
                                // the next oldest is tried. If the order queue is empty, the first
                                // key of the dictionary is removed instead. Removed models are
                                // collected so their image properties can be cleared on the UI
                                // thread.
                                while (_handledImage.Count > Constants.CACHE_IMAGE_COUNT)
                                {
                                    ClipboardItemViewModel temp = null;
                                    if (_handledImageQueue.TryDequeue(out temp))
                                    {
                                        if (!_waitHandle.Contains(temp))
                                        {
                                            removeModelList.Add(temp);
                                            BitmapImage bmp = null;
                                            _handledImage.TryRemove(temp, out bmp);
                                        }
                                        else
                                        {
                                            _handledImageQueue.Enqueue(temp);
                                        }
                                    }
                                    else
                                    {
                                        ClipboardItemViewModel noteKey = _handledImage.Keys.First();
                                        removeModelList.Add(noteKey);
                                        BitmapImage bmp = null;
                                        _handledImage.TryRemove(noteKey, out bmp);
                                    }
                                }
                                // With no application object left, the loop ends and the thread
                                // exits.
                                if (App.Current == null)
                                    break;
                                // Invoke is synchronous, so the worker waits until the model has
                                // its picture and the evicted models have lost theirs before it
                                // takes the next request.
                                App.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    if (App.Current == null)
                                        return;
                                    if (((App)App.Current).GetRealMainWindow() == null)
                                        return;
                                    // The bitmap goes to the one property that matches the item's
                                    // kind. A model of none of these kinds still keeps its cache
                                    // entry.
                                    if (handleModel.IsImage)
                                        handleModel.SmallShowImageBrush = vBmpImage;
                                    else if (handleModel.IsWebLink)
                                        handleModel.WebLinkImage = vBmpImage;
                                    else if (handleModel.IsHtmlDocument)
                                        handleModel.HtmlRenderImage = vBmpImage;
                                    foreach (ClipboardItemViewModel removeItem in removeModelList)
                                    {
                                        // Clearing all three properties on evicted models drops
                                        // the UI's references to their bitmaps. A later LoadImage
                                        // for those models queues them again.
                                        removeItem.HtmlRenderImage = removeItem.WebLinkImage = removeItem.SmallShowImageBrush = null;
                                    }
                                    SetRefreshUI();
                                }));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "HandleImage");
                }
                // The three-second pause happens only when the queue was empty. After a processed
                // request, or one that threw, the loop continues at once.
                if(handleModel == null)
                    Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// The event is auto-reset, so several calls made before the refresh thread wakes count as
        /// one wake-up.
        /// </summary>
        public void SetRefreshUI()
        {
            _refreshUIHandle.Set();
        }

        /// <summary>
        /// Wakes on each signal and keeps at most one refresh posted to the dispatcher at a time.
        /// </summary>
        void RefreshUI(object arg)
        {
            while (_refreshUIHandle.WaitOne())
            {
                try
                {
                    // While a posted refresh is still pending, this signal is dropped.
                    if (_refreshAfterTime)
                        continue;
                    // If the last refresh ended at T and the signal comes at T+200 ms, the thread
                    // sleeps in 100 ms steps until T+500 ms or a little later.
                    while (DateTime.Now < _lastUpdateUITime.AddMilliseconds(500))
                        Thread.Sleep(100);
                    if (App.Current == null)
                        break;
                    // The flag is set before posting, so signals that arrive while the callback
                    // waits in the dispatcher queue are dropped by the check above.
                    _refreshAfterTime = true;
                    // Send is the highest dispatcher priority, so the refresh runs ahead of other
                    // queued UI work. The returned operation is passed to
                    // StaticThreadTool.WaitDispatcherOperation.
                    StaticThreadTool.WaitDispatcherOperation(App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Send, (Action)(() =>
                        {
                            try
                            {
                                if (App.Current == null)
                                    return;
                                MainWindowMaster vWindow = ((App)App.Current).GetRealMainWindow();
                                if (vWindow == null)
                                {
                                    _refreshAfterTime = false;
                                    return;
                                }

                                // Within 3000 ms of the last refresh, a held key postpones the
                                // refresh. The flag is cleared and the event is signalled again,
                                // so the thread goes through the throttle loop and retries. After
                                // 3000 ms the refresh goes ahead even with keys down.
                                if (DateTime.Now < _lastUpdateUITime.AddMilliseconds(3000) && AnyKeyPressed())
                                {
                                    _refreshAfterTime = false;
                                    SetRefreshUI();
                                    return;
                                }
                                // Only a completed refresh moves _lastUpdateUITime forward.
                                vWindow.DataSource.ClipboardCollectView.Refresh();
                                _lastUpdateUITime = DateTime.Now;
                                _refreshAfterTime = false;
                            }
                            catch (Exception ex)
                            {
                                LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "RefreshUI");
                                _refreshAfterTime = false;
                            }
                        })));
                }
                catch(Exception ex)
                {
                    // Errors outside the callback, such as a failed BeginInvoke, also clear the
                    // flag, so later signals are still acted on.
                    LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "RefreshUI");
                    _refreshAfterTime = false;
                }
            }
        }

        /// <summary>
        /// Checks the buffer before the native call, which writes 256 bytes into it.
        /// </summary>
        static bool GetKeyboardState(byte[] keyStates)
        {
            if (keyStates == null)
                throw new ArgumentNullException("keyState");
            if (keyStates.Length != 0x100)
                throw new ArgumentException("The buffer must be 256 bytes long.", "keyState");

            return NativeGetKeyboardState(keyStates);
        }

        /// <summary>
        /// Returns a fresh 256-byte snapshot of key states. When the call fails it throws
        /// Win32Exception with the system error code.
        /// </summary>
        static byte[] GetKeyboardState()
        {
            byte[] keyStates = new byte[0x100];
            if (!GetKeyboardState(keyStates))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return keyStates;
        }

        /// <summary>
        /// True when any virtual key, mouse buttons included, has its high bit (0x80) set, which
        /// marks it as down. The low toggle bit, used by keys such as Caps Lock, is ignored. The
        /// state read is that of the calling thread; RefreshUI calls this from its UI-thread
        /// dispatcher callback.
        /// </summary>
        public static bool AnyKeyPressed()
        {
            return GetKeyboardState().Any(state => (state & 0x80) != 0);
        }

        /// <summary>
        /// Loads an item's stored picture at its own size, since 0, 0 skips scaling. Failures are
        /// logged and give null.
        /// </summary>
        public static BitmapFrame GetBitmapFrame(string deviceUniqueID, string macAddress)
        {
            BitmapFrame createdBitmap = null;
            try
            {
                return ByteArray2BitmapFrame(DBProvider.Instance(DBProvider.DBType.SQLite).getClipboardItemImageBytes(deviceUniqueID, macAddress),0,0);
            }
            catch (Exception ex)
            {
                LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "GetBitmapFrame");
            }
            return createdBitmap;
        }

        /// <summary>
        /// Loads an item's stored picture as a GDI+ bitmap. It returns null when no bytes are
        /// stored or when reading them fails.
        /// </summary>
        public static System.Drawing.Bitmap GetBitmap(string deviceUniqueID, string macAddress)
        {
            Bitmap createdBitmap = null;
            try
            {
                byte[] bytes = DBProvider.Instance(DBProvider.DBType.SQLite).getClipboardItemImageBytes(deviceUniqueID, macAddress);
                if (bytes != null)
                {
                    // BufferToImage gives a copy that does not need the stream it was read from.
                    createdBitmap = (Bitmap)Constants.BufferToImage(bytes);
                }
            }
            catch (Exception ex)
            {
                LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "GetBitmap");
            }
            return createdBitmap;
        }

        /// <summary>
        /// Pulls the first embedded picture out of an RTF string and returns its bytes, with its
        /// display size in pixels through the out parameters. When no picture group is found, the
        /// result is an empty array and both sizes are 0.
        /// </summary>
        internal static byte[] GetRtfImageBytes(string rtfStr,out int imageWidth,out int imageHeight)
        {
            return ToBinary(ExtractImgHex(rtfStr,out imageWidth, out imageHeight));
        }

        /// <summary>
        /// Finds a picture group opened in either form and reads the picw and pich control words
        /// after it. It returns the hexadecimal data that lies between the first space after the
        /// group start and the next closing brace.
        /// </summary>
        private static string ExtractImgHex(string s,out int imageWidth,out int imageHeight)
        {
            //https://www.thecodeproject.com/Articles/11340/Getting-and-Setting-Images-for-RTB-and-RTF-Fast
            int nStart = s.IndexOf("{\\pict\\");
            if (nStart < 0)
                nStart = s.IndexOf("{\\pict{");
            imageWidth = imageHeight = 0;
            if (nStart > 0)
            {
                // The digits follow the keyword directly, and the number ends at the next
                // backslash, so a group holding picw5080 followed by a backslash gives 5080 before
                // scaling. A failed parse leaves the size at 0.
                int nStartWidth = s.IndexOf("picw",nStart);
                int nEndWidth = s.IndexOf("\\" , nStartWidth);
                int.TryParse(s.Substring(nStartWidth+4,nEndWidth - nStartWidth-4),out imageWidth);
                int nStartHeight = s.IndexOf("pich", nStart);
                int nEndHeight = s.IndexOf("\\", nStartHeight);
                int.TryParse(s.Substring(nStartHeight + 4, nEndHeight - nStartHeight-4), out imageHeight);
                // The raw size is divided by HMM_PER_INCH and multiplied by 96, giving pixels at
                // 96 per inch, so a value equal to HMM_PER_INCH becomes 96. The int cast
                // truncates.
                imageWidth = (int)(imageWidth / Constants.HMM_PER_INCH * 96.0);
                imageHeight = (int)(imageHeight / Constants.HMM_PER_INCH * 96.0);
            }
            else
            {
                return "";
            }
            // The data is taken to start after the first space that follows the group start, so
            // any control words before it must contain no space.
            int dataStart = s.IndexOf(" ", nStart) + 1;
            int dataEnd = s.IndexOf("}", dataStart);
            return s.Substring(dataStart, dataEnd - dataStart);
        }

        /// <summary>
        /// Turns hexadecimal text into bytes two digits at a time, skipping whitespace such as RTF
        /// line breaks. For example, "41 ff" has five characters, so two bytes are allocated, the
        /// space is skipped and the result is 0x41, 0xFF. The array is sized for the largest case
        /// and trimmed to the bytes written. A lone final digit is dropped, and a non-hex pair
        /// makes byte.Parse throw.
        /// </summary>
        private static byte[] ToBinary(string imageDataHex)
        {
            if (imageDataHex == null)
                throw new ArgumentNullException("imageDataHex");

            int stringLength = imageDataHex.Length;
            byte[] reslutArray = new byte[stringLength / 2];

            StringBuilder hex = new StringBuilder(2);
            int j = 0;
            for (int i = 0; i < stringLength; i++)
            {
                if (!char.IsWhiteSpace(imageDataHex[i]))
                {
                    hex.Append(imageDataHex[i]);

                    if (hex.Length == 2)
                    {
                        reslutArray[j] = byte.Parse(hex.ToString(), System.Globalization.NumberStyles.HexNumber);
                        j++;
                        hex.Remove(0, 2);
                    }
                }
            }
            Array.Resize(ref reslutArray, j);
            return reslutArray;
        }

        /// <summary>
        /// Decodes the bytes with GDI+ first to learn whether they hold a metafile. A metafile is
        /// drawn into a raster bitmap, scaled only when both requested sizes are positive, saved as
        /// PNG and opened by WPF from that PNG. Other formats are opened by WPF straight from the
        /// original bytes. Null input or any decoding error gives null.
        /// </summary>
        public static BitmapFrame ByteArray2BitmapFrame(byte[] imageBytes,int setImageWidth,int setImageHeight)
        {
            BitmapFrame imageFrame = null;
            if (imageBytes != null)
            {
                using (var ms = new MemoryStream(imageBytes))
                {
                    ms.Seek(0, SeekOrigin.Begin);
                    try
                    {
                        Image bmp = System.Drawing.Image.FromStream(ms);
                        if (bmp is System.Drawing.Imaging.Metafile)
                        {
                            (bmp as System.Drawing.Imaging.Metafile).GetMetafileHeader();
                            Bitmap tempBmp = null;
                            // A size of 0 in either dimension keeps the metafile's own size, so a
                            // request of 300 by 0 is not scaled.
                            if (setImageWidth > 0 && setImageHeight > 0)
                                tempBmp = new Bitmap(bmp, new System.Drawing.Size(setImageWidth, setImageHeight));
                            else
                                tempBmp = new Bitmap(bmp);//只支援png, jpg, tiff, gif格式的file
                            // outStream is not disposed here, and the frame is created from it.
                            MemoryStream outStream = new MemoryStream();
                            tempBmp.Save(outStream, System.Drawing.Imaging.ImageFormat.Png);
                            tempBmp.Dispose();
                            outStream.Seek(0, SeekOrigin.Begin);
                            imageFrame = BitmapFrame.Create(outStream);
                        }
                        else
                        {
                            // ms is disposed at the end of the using block, so the frame is given
                            // its own stream over the same bytes, which stays open.
                            var ms2 = new MemoryStream(imageBytes);
                            ms2.Seek(0, SeekOrigin.Begin);
                            imageFrame = BitmapFrame.Create(ms2);
                        }
                        // The GDI+ image was needed only to test the format, and it is released
                        // once the frame exists.
                        bmp.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "ByteArray2BitmapFrame");
                    }
                }
            }
            return imageFrame;
        }

        /// <summary>
        /// Empties the pending requests, the eviction order and the cache. A request HandleImage
        /// has already dequeued still finishes and can add one entry back.
        /// </summary>
        internal void Clear()
        {
            try
            {
                ClipboardItemViewModel dummy = null;
                while (!_handledImageQueue.IsEmpty)
                    _handledImageQueue.TryDequeue(out dummy);
                while (!_waitHandle.IsEmpty)
                    _waitHandle.TryDequeue(out dummy);
                _handledImage.Clear();
            }
            catch (Exception ex)
            {
                LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "GetBitmap");
            }
        }

        /// <summary>
        /// Drops one model's cached thumbnail so the next LoadImage reads it from the database
        /// again. The model can remain in the eviction order queue until HandleImage dequeues it.
        /// </summary>
        internal void Clear(ClipboardItemViewModel model)
        {
            if (model == null)
                return;
            BitmapImage dummy = null;
            _handledImage.TryRemove(model,out dummy);
        }

        /// <summary>
        /// Picks the work by DBStatus. Items not yet uploaded get an upload of their local file,
        /// items with a local description change get a description sync, and every other status
        /// gets a download. Upload records are keyed by file name and download records by cloud
        /// FileID in App.SendRecordList.
        /// </summary>
        public void CreateRequest(ClipboardItemViewModel model)
        {
            if (model.DBStatus == DBStatus.NON_UPLOADED)
            {
                //跟Cloud確認有無這個file id, 如果沒有，則表示，此PC有存過至上傳Cloud, 但尚未拿到Cloud id；
                string file = model.GetFileName(false);
                // An item with no file name cannot be uploaded, so nothing is queued.
                if (String.IsNullOrEmpty(file))
                    return;
                string fullPath = System.IO.Path.Combine(App.AppDataFolder, file);
                if (!System.IO.File.Exists(fullPath))
                {
                    SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_info(String.Format("Can't find upload file : {0}", fullPath), "CreateRequest");
                    return;
                }
                // This unlocked check avoids building a request that is already recorded. The
                // locked check below decides, because Dictionary.Add would throw on a key that
                // another thread added in between.
                if (App.SendRecordList.ContainsKey(file))
                    return;
                // Nothing is queued until the cloud proxy exists and is initialized.
                // RefreshClipModel can call this method again later.
                if (SmartClipboardBRIVERIA.App.SkyDriveProxy == null || !SmartClipboardBRIVERIA.App.SkyDriveProxy.Initialized)
                    return;
                CloudRequest uploadRequest = null;
                if (!create_upload_request(model,fullPath, file,out uploadRequest))
                {
                    return;
                }
                bool createRequest = false;
                lock (SmartClipboardBRIVERIA.App.SendListLock)
                {
                    if (!SmartClipboardBRIVERIA.App.SendRecordList.ContainsKey(file))
                    {
                        uploadRequest.OperationState = SmartClipboardBRIVERIA.Data.OperationState.WAIT;
                        uploadRequest.Owner = model.DeviceUniqueID;
                        // en_queue returns a negative number on failure. The record is added even
                        // then, with Enqueue false, so RefreshClipModel finds it and retries the
                        // same request object.
                        int nEnqueue = SmartClipboardBRIVERIA.App.CloudDataSyncAgent.CloudActionQueue.en_queue(uploadRequest);
                        SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_debug("en_queue count = " + nEnqueue, 222,"CreateRequest");
                        createRequest = nEnqueue >= 0;
                        uploadRequest.Enqueue = createRequest;
                        SmartClipboardBRIVERIA.App.SendRecordList.Add(file, uploadRequest);
                    }
                }
            }
            else if (model.DBStatus == DBStatus.LOCAL_MODIFIED_NOT_UPDATED)
            {
                // The description sync runs on its own thread and keeps no record in
                // SendRecordList.
                DoSyncCloudFavarite(model);
            }
            else
            {
                CloudRequest downloadRequest = null;
                // create_download_request declines items whose content is already local and
                // FileIDs that already have an enqueued record.
                if (!create_download_request(model, out downloadRequest))
                {
                    return;
                }
                // The proxy is checked after the request and its callbacks are built. A request
                // dropped here is never recorded.
                if (SmartClipboardBRIVERIA.App.SkyDriveProxy == null || !SmartClipboardBRIVERIA.App.SkyDriveProxy.Initialized)
                    return;
                bool createRequest = false;
                lock (SmartClipboardBRIVERIA.App.SendListLock)
                {
                    if (!SmartClipboardBRIVERIA.App.SendRecordList.ContainsKey(model.FileID))
                    {
                        downloadRequest.Owner = model.DeviceUniqueID;
                        int nEnqueue = SmartClipboardBRIVERIA.App.CloudDataSyncAgent.CloudActionQueue.en_queue(downloadRequest);
                        SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_debug("en_queue count = " + nEnqueue, 222,"CreateRequest");
                        createRequest = nEnqueue >= 0;
                        downloadRequest.Enqueue = createRequest;
                        SmartClipboardBRIVERIA.App.SendRecordList.Add(model.FileID, downloadRequest);
                    }
                }
            }
        }

        /// <summary>
        /// Builds an upload request for the local file and wires its callbacks. It returns false
        /// only when a record for this file name exists and was enqueued; a record that failed to
        /// enqueue does not block it.
        /// </summary>
        private bool create_upload_request(ClipboardItemViewModel model,string file, string filename, out CloudRequest output)
        {
            bool vRet = false;
            output = null;

            //跟Cloud確認有無這個file id, 如果沒有，則表示，此PC有存過至上傳Cloud, 但尚未拿到Cloud id；
            lock (App.SendListLock)
            {
                CloudRequest found = null;
                if (App.SendRecordList.TryGetValue(filename, out found) && found.Enqueue)
                    return vRet;
            }
            Upload2CloudRequest uploadRequest = new Upload2CloudRequest()
            {
                CancellationToken = new CancellationToken(),
                CancellationTokenSource = new CancellationTokenSource(),
                LocalFilePath = file,
                ClientCreatTime = model.ClientCreatedTime,
                ProgressHandler = model.ProgressHandler,
                Owner = model.DeviceUniqueID
            };
            // State changes other than COMPLETED are copied to the model. COMPLETED is set by
            // do_update_ui_for_upload together with the cloud metadata. Exceptions are swallowed,
            // so this callback never throws back into the request.
            uploadRequest.OperationStateChangeCallback += (object outputReq, OperationState state) =>
            {
                try
                {
                    if (state != OperationState.COMPLETED)
                        model.OperationState = state;

                    // Only a FAILURE state enters this block.
                    if(state != OperationState.COMPLETED && state == OperationState.FAILURE )
                    {
                        Upload2CloudRequest outRequest = outputReq as Upload2CloudRequest;
                        if (outRequest != null)
                        {
                            model.CloudOperationErrorMsg = outRequest.ErrorMsg;
                        }
                        try
                        {
                            SmartClipboardBRIVERIA.App.Current.Dispatcher.Invoke(new System.Action(() =>
                            {
                                // The error text is compared with the localized storage-full
                                // message. A match sets NotEnoughSpace, which
                                // do_update_ui_for_upload clears after the next successful upload.
                                if (model.CloudOperationErrorMsg == SmartClipboardBRIVERIA.App.Current.Resources["STRING_CLOUD_OPERATION_STORAGE_NOT_ENOUGH"].ToString())
                                {
                                    ((SmartClipboardBRIVERIA.App)SmartClipboardBRIVERIA.App.Current).NotEnoughSpace = true;
                                }
                                MainWindowMaster realMainWindow = ((App)SmartClipboardBRIVERIA.App.Current).GetRealMainWindow();
                                if (realMainWindow == null)
                                    return;
                                realMainWindow.refresh_display();
                            }));
                        }
                        catch (Exception ex)
                        {
                            SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "uploadRequest.OperationStateChangeCallback_0");
                        }
                    }
                }
                catch
                { }
            };
            // On success, the local row and the model take the cloud item's id and times, and then
            // the send record is removed under the result's Name. A failed upload keeps its record
            // so RefreshClipModel can re-enqueue it. A null Result ends the handler before either
            // step.
            uploadRequest.RequestCompleted += (object outputReq, bool successful) =>
            {
                try
                {
                    if (successful)
                    {
                        Upload2CloudRequest outRequest = outputReq as Upload2CloudRequest;
                        if (outRequest.Result == null)
                            return;
                        do_update_ui_for_upload(outRequest.Result, model);

                        lock (App.SendListLock)
                        {
                            App.SendRecordList.Remove(outRequest.Result.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_error(ex.Message,ex.HResult,"uploadRequest.RequestCompleted");
                }
            };
            output = uploadRequest;
            vRet = true;
            return vRet;
        }

        /// <summary>
        /// Writes the cloud id and ticks to the local row and fetches a thumbnail for image files.
        /// It then updates the model and redraws the window synchronously on the UI thread.
        /// </summary>
        private void do_update_ui_for_upload(SmartClipboardBRIVERIA.SkyDrive.SkyDriveItem item, ClipboardItemViewModel model)
        {
            SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_info("enter", "do_update_ui_for_upload");
            try
            {
                bool isDeleted = model.DBStatus == DBStatus.DELETED;
                long ticks = item.CreatedTicks;
                string id = item.Id;
                Dictionary<string, string> updateDic = new Dictionary<string, string>();
                // The create tick and the update tick both take the cloud item's CreatedTicks.
                updateDic.Add(SQLiteDB.CreateTickKeyword, ticks.ToString());
                updateDic.Add(SQLiteDB.UpdateTickKeyword, ticks.ToString());
                updateDic.Add(SQLiteDB.FileDownloadID, id);
                // A deleted item keeps its stored status, and only live items are marked Uploaded
                // in the database.
                if (!isDeleted)
                {
                    updateDic.Add(SQLiteDB.StatusKeyword, ((int)DBStatus.Uploaded).ToString());
                }
                string fileName = model.GetFileName(false);
                DBProvider.Instance(DBProvider.DBType.SQLite).update_item(model.DeviceUniqueID, model.MacAddress, updateDic);
                // GetExtension includes the dot, so ".png" becomes "png" before the check. A file
                // name with no extension gives an empty string.
                if(Constants.is_supported_image_type(Path.GetExtension(fileName).Replace(".",string.Empty)))
                {
                    // UpdateThumbImage is async void, so this call returns at its first await and
                    // the thumbnail is stored later.
                    UpdateThumbImage(item,model.MacAddress,model.DeviceUniqueID);
                }

                App vApp = (App)App.Current;
                App.Current.Dispatcher.Invoke(new Action(() =>
                {
                    model.UpdatedTicks = item.UpdatedTicks;
                    model.CreatedTicks = item.CreatedTicks;
                    // Every model first becomes Uploaded. For a live item the status then depends
                    // on the description: an empty one gives Uploaded, and any other gives
                    // Synchronized.
                    model.DBStatus = DBStatus.Uploaded;
                    model.FileID = item.Id;
                    model.OperationValue = 100;
                    model.OperationState = OperationState.COMPLETED;
                    if (!isDeleted)
                    {
                        model.DBStatus = String.IsNullOrEmpty(model.Description) ? DBStatus.Uploaded : DBStatus.Synchronized;
                    }
                    MainWindowMaster realMainWindow = vApp.GetRealMainWindow();
                    ((App)App.Current).NotEnoughSpace = false;
                    realMainWindow.refresh_display();
                }));
            }
            catch (Exception ex)
            {
                SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_error(ex.Message,ex.HResult, "do_update_ui_for_upload-1");
            }
            SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_info("exit", "do_update_ui_for_upload");
        }

        /// <summary>
        /// Downloads the cloud thumbnail for the item and stores its bytes as the row's image,
        /// passing an empty dictionary of other columns. Any failure, a missing proxy included, is
        /// caught and logged here.
        /// </summary>
        private async void UpdateThumbImage(SmartClipboardBRIVERIA.SkyDrive.SkyDriveItem item, string macAddress, string deviceUniqueID)
        {
            byte[] imagetBytes = null;
            try
            {
                using (var stream = await App.SkyDriveProxy.get_thumb_imge(item.Id))
                {
                    imagetBytes = stream.ToArray();
                    DBProvider.Instance(DBProvider.DBType.SQLite).update_item_contain_image(deviceUniqueID, macAddress, imagetBytes, new System.Collections.Generic.Dictionary<string, string>());
                }
            }
            catch (Exception ex)
            {
                LogWriter<UIHelper>.log_error(ex.Message,ex.HResult,"UpdateThumbImage");
            }
        }

        /// <summary>
        /// Sends the item's description to the cloud as the "description" property on a background
        /// thread and returns true once that thread starts. It returns false without doing anything
        /// when the item was never uploaded, the machine is offline or the proxy is not ready.
        /// Whether the cloud call succeeds is not reported to the caller.
        /// </summary>
        public bool DoSyncCloudFavarite(ClipboardItemViewModel viewModel)
        {
            if ((viewModel.DBStatus != DBStatus.NON_UPLOADED) &&
                 InternetConnectivity.IsConnected &&
                 App.SkyDriveProxy != null &&
                 App.SkyDriveProxy.Initialized)
            {
                // The dictionary is filled before the thread starts, so the description sent is
                // the one read at call time.
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic.Add("description", viewModel.Description);

                // The lambda is async, so the thread ends at the first await and the rest
                // continues on whichever thread the awaited call resumes on.
                Thread t = new Thread(async () =>
                {
                    LogWriter<UIHelper>.log_info("Begin Set-Properties", "DoSyncCloudFavarite");
                    SmartClipboardBRIVERIA.SkyDrive.SkyDriveItem tmpDriveData = null;
                    try
                    {
                        SmartClipboardBRIVERIA.SkyDrive.SkyDriveItem driveData = await App.SkyDriveProxy.set_properties(viewModel.DeviceUniqueID, viewModel.MacAddress, viewModel.FileID, dic);
                        tmpDriveData = driveData;
                    }
                    catch
                    {
                    }
                    // A failed or throwing call leaves tmpDriveData null, so the model and the
                    // local status are not changed.
                    if (tmpDriveData != null)
                        do_update_ui_for_modify(tmpDriveData, ref viewModel);
                    // IsNotFavoriateChanging is set to true whatever the outcome, and a list
                    // refresh is signalled.
                    viewModel.IsNotFavoriateChanging = true;
                    SetRefreshUI();
                });
                t.IsBackground = true;
                t.Start();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the cloud item's times, description and id to the model and marks it DOWNLOADED.
        /// Only that status is written to the local row. It runs on the thread that finished the
        /// cloud call, not on the UI thread.
        /// </summary>
        private void do_update_ui_for_modify(SmartClipboardBRIVERIA.SkyDrive.SkyDriveItem item, ref ClipboardItemViewModel model)
        {
            SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_info("Begin", "do_update_ui_for_modify");
            try
            {
                model.UpdatedTicks = item.UpdatedTicks;
                model.CreatedTicks = item.CreatedTicks;
                model.DBStatus = DBStatus.DOWNLOADED;
                model.Description = item.Description;
                model.FileID = item.Id;
                model.OperationValue = 100;
                Dictionary<string, string> upDic = new Dictionary<string, string>();
                upDic.Add(SQLiteDB.StatusKeyword, ((int)model.DBStatus).ToString());
                DBProvider.Instance(DBProvider.DBType.SQLite).update_item(model.DeviceUniqueID, model.MacAddress, upDic);
            }
            catch (Exception ex)
            {
                SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_error(ex.Message,ex.HResult, "do_update_ui_for_modify");
            }
            SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_info("Exit", "do_update_ui_for_modify");
        }

        /// <summary>
        /// Builds a download only for an item whose content is not local yet. Any item with text,
        /// and every image or HTML item, is declined, as is a FileID that already has an enqueued
        /// record.
        /// </summary>
        private bool create_download_request(ClipboardItemViewModel model, out CloudRequest output)
        {
            output = null;
            bool vRet = false;
            if (!String.IsNullOrEmpty(model.TextOri) || model.IsImage || model.IsHtmlDocument)
                return vRet;
            
            lock (App.SendListLock)
            {
                CloudRequest found = null;
                if (App.SendRecordList.TryGetValue(model.FileID, out found) && found.Enqueue)
                    return vRet;
            }
            DownloadToLocalRequest downloadRequest = new DownloadToLocalRequest()
            {
                ProgressHandler = model.ProgressHandler,
                CancellationTokenSource = new CancellationTokenSource(),
                FileID = model.FileID,
                CancellationToken = new CancellationToken(),
                DataType = model.DataType
            };
            // Every state, COMPLETED included, is copied to the model.
            downloadRequest.OperationStateChangeCallback += (object outputReq, OperationState state) =>
            {
                try
                {
                    model.OperationState = state;
                }
                catch (Exception ex)
                {
                    SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "downloadRequest.OperationStateChangeCallback");
                }
            };
            // The handler is assigned with =, so it replaces any RequestCompleted handler set
            // earlier on this request object.
            downloadRequest.RequestCompleted = (object outputReq, bool successful) =>
            {
                try
                {

                    if (successful)
                    {
                        DownloadToLocalRequest outRequest = outputReq as DownloadToLocalRequest;
                        // FileID is copied before the update, so the record is removed under the
                        // key it was added with. A failed download keeps its record for
                        // RefreshClipModel.
                        string tmpId = model.FileID;
                        do_update_ui_for_download(outRequest.Result, model.DataType, model.FileID, ref model);
                        lock (App.SendListLock)
                        {
                            App.SendRecordList.Remove(tmpId);
                        }
                    }
                }
                catch (Exception ex)
                {
                    SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_error(ex.Message,ex.HResult, "downloadRequest.RequestCompleted");
                }
            };
            output = downloadRequest;
            vRet = true;

            return vRet;
        }

        /// <summary>
        /// Handles a downloaded stream by the item's DataType. jpg, bmp, png and gif, in any letter
        /// case, are stored as the row's image; everything else is read as text and stored through
        /// save_text_with_preview. After a successful store the list entry is reloaded from the
        /// database.
        /// </summary>
        private void do_update_ui_for_download(System.IO.Stream stream, string ext, string fileID, ref ClipboardItemViewModel model)
        {
            string vDeviceId = model.DeviceUniqueID;
            string vMacAddress = model.MacAddress;
            // The model shows full progress before storing starts, whether or not the store
            // succeeds.
            model.OperationValue = 100;
            switch (ext.ToLower())
            {
                case "jpg":
                case "bmp":
                case "png":
                case "gif":
                    try
                    {
                        // The stream is rewound before and after copying. The whole length is read
                        // into a buffer sized from stream.Length, so a stream that cannot report
                        // its length throws here and the error is logged.
                        stream.Seek(0, SeekOrigin.Begin);
                        byte[] imageBytes = null;
                        try
                        {
                            imageBytes = new byte[stream.Length];
                            stream.Read(imageBytes, 0, imageBytes.Length);
                            stream.Seek(0, SeekOrigin.Begin);
                            if (imageBytes == null)
                                return;
                            Dictionary<string, string> updateList = new Dictionary<string, string>();
                            bool vUpdate = false;
                            try
                            {
                                vUpdate = DBProvider.Instance(DBProvider.DBType.SQLite).update_item_contain_image(vDeviceId, vMacAddress, imageBytes, updateList);
                            }
                            catch (Exception ex) 
                            {
                                LogWriter<UIHelper>.log_error(ex.Message,ex.HResult,"sync_down_process_imp-3");
                            }
                            // If the image row is not updated, the model is left as it is.
                            if (!vUpdate)
                                return;
                            RefreshItemByLocalDB(model);
                        }
                        catch (Exception ex)
                        {
                            LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "do_update_ui_for_download");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter<UIHelper>.log_error(ex.Message,ex.HResult,"sync_down_process_imp-4");
                    }
                    finally
                    {
                        // After image handling the stream is closed whatever happened. In the text
                        // branch, closing the StreamReader closes it.
                        if (stream != null)
                        {
                            stream.Close();
                            stream = null;
                        }
                    }
                    break;
                default:
                    {
                        System.IO.StreamReader reader = null;
                        string text = string.Empty;
                        try
                        {
                            // StreamReader detects the encoding from a byte order mark and
                            // otherwise reads UTF-8.
                            reader = new System.IO.StreamReader(stream);
                            text = reader.ReadToEnd();
                        }
                        catch (Exception ex)
                        {
                            LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "do_update_ui_for_download");
                        }
                        finally
                        {
                            if (reader != null)
                            {
                                reader.Close();
                                reader = null;
                            }
                        }
                        // An empty download or a read error leaves text empty, and then nothing is
                        // stored.
                        if (!String.IsNullOrEmpty(text))
                        {
                            save_text_with_preview(model, text);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Stores an item's text, and a web link's or HTML document's preview picture with it, then
        /// shows the stored row; a downloaded text and a copied one both come this way.
        /// </summary>
        internal void save_text_with_preview(ClipboardItemViewModel model, string text)
        {
            string vDeviceId = model.DeviceUniqueID;
            string vMacAddress = model.MacAddress;
            Dictionary<string, string> updateDic = new Dictionary<string, string>();
            updateDic.Add(SQLiteDB.TextKeyword, text);
            // TextOri is set before the database write and stays set even if the write fails. With
            // non-empty text, create_download_request declines the item, so it is not downloaded
            // again.
            model.TextOri = text;
            bool vUpdate = false;
            string tagStr = string.Empty;
            try
            {
                // A web link is stored in one write together with a preview picture and a
                // description fetched for it.
                if (Constants.IsWebLink(text))
                {
                    string description = string.Empty;
                    byte[] imageBytes = StaticWebTool.GetWebImage(text, out description);
                    updateDic.Add(SQLiteDB.WebDescriptionKeyword, description);
                    vUpdate = DBProvider.Instance(DBProvider.DBType.SQLite).update_item_contain_image(vDeviceId, vMacAddress, imageBytes, updateDic);
                }
                else if (Constants.IsHtmlStr2(text, out tagStr))
                {
                    try
                    {
                        // For HTML the text is written first. The picture write below happens only
                        // if this one succeeded, and vUpdate then holds the picture write's
                        // result.
                        vUpdate = DBProvider.Instance(DBProvider.DBType.SQLite).update_item(vDeviceId, vMacAddress, updateDic);
                        System.Text.StringBuilder sBuilder = null;

                        // HtmlDisplayText is set on the model only and is not part of updateDic.
                        if (StaticWebTool.get_html_text(tagStr, out sBuilder, 10))
                        {
                            model.HtmlDisplayText = sBuilder.ToString();
                        }
                        List<byte[]> imageInHtmlList = null;

                        string sourceUrl;
                        // The boolean result is ignored. Only the source URL it outputs is used,
                        // and it is passed on to get_valid_html_images.
                        Constants.IsHtmlStr(text, out sourceUrl);
                        // Images below the minimum width and height are not taken. When any
                        // qualify, the first one is stored as the row's picture.
                        if (StaticWebTool.get_valid_html_images(tagStr, out imageInHtmlList, Constants.INT_BITMAP_MINIMIZE_WIDHT, Constants.INT_BITMAP_MINIMIZE_HEIGHT, 20, sourceUrl))
                        {
                            byte[] img = imageInHtmlList[0];
                            if (vUpdate)
                                vUpdate = DBProvider.Instance(DBProvider.DBType.SQLite).update_item_with_single_image(model.DeviceUniqueID, model.MacAddress, SQLiteDB.ImageKeyword, img);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An HTML failure is logged here, and vUpdate keeps whatever the last
                        // completed write returned, so a stored text still leads to a reload.
                        LogWriter<ClipboardItemViewModel>.log_error(ex.Message,ex.HResult,"do_update_ui_for_download");
                    }
                }
                else
                    vUpdate = DBProvider.Instance(DBProvider.DBType.SQLite).update_item(vDeviceId, vMacAddress, updateDic);
            }
            catch (Exception ex)
            {
                LogWriter<UIHelper>.log_error(ex.Message,ex.HResult,"do_update_ui_for_download");
            }
            // When no write succeeded, nothing on screen changes.
            if (!vUpdate)
                return;
            RefreshItemByLocalDB(model);
        }

        /// <summary>
        /// Replaces the model in the main window's collection with a fresh copy read from the
        /// database, disposes the old copy and redraws, all synchronously on the UI thread. Nothing
        /// happens if the model is no longer in the collection or its row cannot be read. Any
        /// exception, such as a missing window, is swallowed.
        /// </summary>
        private void RefreshItemByLocalDB(ClipboardItemViewModel viewModel)
        {
            App vCurrentApp = (App)App.Current;
            try
            {
                App.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        MainWindowMaster vWindow = vCurrentApp.GetRealMainWindow();
                        int position = vWindow.DataSource.DataCollection.IndexOf(viewModel);
                        if (position == -1)
                            return;
                        ClipboardItemViewModel newItem = null;
                        if (!DBProvider.Instance(DBProvider.DBType.SQLite).getClipboardItemByID(viewModel.DeviceUniqueID, viewModel.MacAddress, out newItem))
                        {
                            return;
                        }
                        ClipboardItemViewModel oldItem = vWindow.DataSource.DataCollection[position];
                        vWindow.DataSource.DataCollection[position]=newItem;
                        // The replaced model is disposed only after the collection no longer
                        // contains it.
                        oldItem.Dispose();
                        vWindow.refresh_display();
                    }));
            }
            catch { }
        }

        /// <summary>
        /// Retries the cloud work for an item whose last operation failed or that has not been
        /// uploaded; other items are ignored. When offline, or when the proxy is not ready, it only
        /// shows a short PROCESSING phase and then FAILURE. When online it re-enqueues a recorded
        /// request, or builds one through CreateRequest when none is recorded.
        /// </summary>
        internal void RefreshClipModel(ClipboardItemViewModel model)
        {
            if (model == null)
                return;
            if ((model.OperationState != OperationState.FAILURE) && !model.IsNonUploaded)
                return;
            if (!InternetConnectivity.IsConnected || (App.SkyDriveProxy == null || !App.SkyDriveProxy.Initialized)) //not-Network
            {
                Thread t = new Thread(() =>
                {
                    // When the proxy is missing or not initialized, the offline message is not
                    // set, so the model keeps its previous error text.
                    bool isNologin = App.SkyDriveProxy == null || !App.SkyDriveProxy.Initialized;
                    App vCurrentApp = (App)App.Current;
                    try
                    {
                        App.Current.Dispatcher.Invoke(
                                new Action(() =>
                                {
                                    model.OperationState = OperationState.PROCESSING;
                                    vCurrentApp.GetRealMainWindow().DataSource.ClipboardCollectView.Refresh();
                                }));
                        // Between the two UI updates the thread sleeps two seconds, during which
                        // the item shows PROCESSING.
                        Thread.Sleep(2000);
                        App.Current.Dispatcher.Invoke(
                            new Action(() =>
                            {
                                if (!isNologin)
                                    model.CloudOperationErrorMsg = App.Current.Resources["STRING_CLOUD_OPERATION_INTERNET_NOT_CONNECTED"].ToString();
                                model.OperationState = OperationState.FAILURE;
                                vCurrentApp.GetRealMainWindow().DataSource.ClipboardCollectView.Refresh();
                            }));
                    }
                    catch (Exception ex)
                    {
                        LogWriter<UIHelper>.log_error(ex.Message, ex.HResult, "do_refresh");
                    }
                });
                t.IsBackground = true;
                t.Start();
                return;
            }

            if (model.DBStatus == DBStatus.NON_UPLOADED)
            {
                string vFileName = model.GetFileName(false);
                if (String.IsNullOrEmpty(vFileName))
                    return;
                // CreateRequest runs while SendListLock is held and takes that lock again. Monitor
                // locks are reentrant for the same thread, so this does not deadlock.
                lock (SmartClipboardBRIVERIA.App.SendListLock)
                {
                    CloudRequest found = null;
                    if (App.SendRecordList.TryGetValue(vFileName, out found))
                    {
                        // The recorded request object is reused with state WAIT and a fresh
                        // cancellation source. If en_queue returns a negative number, the request
                        // is marked FAILURE and Enqueue stays false for the next retry.
                        found.OperationState = OperationState.WAIT;
                        found.CancellationTokenSource = new CancellationTokenSource();
                        bool nEnqueue = App.CloudDataSyncAgent.CloudActionQueue.en_queue(found) >= 0;
                        found.Enqueue = nEnqueue;
                        if (!nEnqueue)
                        {
                            found.OperationState = OperationState.FAILURE;
                        }
                    }
                    else
                    {
                        CreateRequest(model);
                    }
                }
            }
            else if (model.DBStatus == DBStatus.LOCAL_MODIFIED_NOT_UPDATED)
            {
                // A description sync keeps no record, so it is simply started again.
                CreateRequest(model);
            }
            else
            {
                // Same steps as the upload branch, with the record keyed by the cloud FileID.
                LogWriter<UIHelper>.log_warning("download case", "do_refresh");
                lock (SmartClipboardBRIVERIA.App.SendListLock)
                {
                    CloudRequest found = null;
                    if (App.SendRecordList.TryGetValue(model.FileID, out found))
                    {
                        found.OperationState = OperationState.WAIT;
                        found.CancellationTokenSource = new CancellationTokenSource();
                        bool nEnqueue = App.CloudDataSyncAgent.CloudActionQueue.en_queue(found) >= 0;
                        found.Enqueue = nEnqueue;
                        if (!nEnqueue)
                        {
                            found.OperationState = OperationState.FAILURE;
                        }
                    }
                    else
                    {
                        CreateRequest(model);
                    }
                }
            }
        }

        /// <summary>
        /// Puts an item's content on the system clipboard and then has the main window run its
        /// paste action. An image goes as a bitmap read from the database, web links and HTML go as
        /// one data object with HTML and plain-text forms, and other items go as plain text.
        /// </summary>
        internal static void PasteItem(ClipboardItemViewModel viewModel)
        {
            if (viewModel == null)
                return;
            SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_info("Begin", "PasteItem");
            App.SkipCount = 2;
            if (viewModel.IsImage)
            {
                try
                {
                    BitmapFrame bmp = UIHelper.GetBitmapFrame(viewModel.DeviceUniqueID, viewModel.MacAddress);
                    // When no picture is stored, GetBitmapFrame returns null and SetImage throws.
                    // The error is logged and the paste action still runs.
                    Clipboard.SetImage(bmp);
                }
                catch (Exception ex)
                {
                    SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_error(ex.Message,ex.HResult, "PasteItem");
                }
            }
            else
            {
                string viewText = viewModel.TextOri;
                if (viewModel.IsWebLink || viewModel.IsHtmlDocument)
                {
                    App.SkipCount = 1;
                    DataObject vDObject=new DataObject();
                    StringBuilder vBuilder=null;
                    string normalText=viewText;
                    // For HTML the plain-text forms carry the text extracted from the markup. For
                    // a web link, or when extraction fails, they carry the raw text.
                    if (viewModel.IsHtmlDocument && StaticWebTool.get_html_text(viewText, out vBuilder, int.MaxValue))
                    {
                        normalText = vBuilder.ToString();
                    }
                    // The HTML format gets the stored text unchanged and the three text formats
                    // get the plain version, so each receiving program can take the form it
                    // supports.
                    vDObject.SetData(DataFormats.Html, viewText);
                    vDObject.SetData(DataFormats.StringFormat, normalText);
                    vDObject.SetData(DataFormats.Text, normalText);
                    vDObject.SetData(DataFormats.UnicodeText, normalText);
                    Clipboard.SetDataObject(vDObject);
                }
                else
                {
                    Clipboard.SetText(viewText);
                }
            }
            App vCurrentApp = (App)App.Current;
            // Invoke makes the caller wait until the paste action has run on the UI thread. Errors
            // inside it are swallowed.
            vCurrentApp.Dispatcher.Invoke(
                new Action(() =>
                {
                    try
                    {
                        MainWindowMaster vMaster = vCurrentApp.GetRealMainWindow();
                        if (vMaster == null)
                            return;
                        vMaster.paste_copy_item_action();
                    }
                    catch { }
                }));
            SmartClipboardBRIVERIA.LogWriter<UIHelper>.log_info("Exit", "PasteItem");
        }
    }
}
