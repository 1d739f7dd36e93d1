/*
 * Wraps a Live Connect client to keep one cloud drive folder of clipboard files in step with the
 * local SQLite store. A session passed to the constructor or to SetSession creates the client.
 * initialize then reads the user profile, lists the drive root, and finds or creates the folder
 * named by _smartClipboardFolder, records it in the folder index, marks the proxy initialized and
 * runs a first sync-down. Sync-down lists that folder and parses each file name into a device ID,
 * MAC address and extension; it inserts or updates matching database rows and removes local rows
 * whose keys no longer appear in the cloud. Callers hear about results only through the Action
 * properties, which are invoked inline, and most of whose exceptions are swallowed. The remaining
 * public methods upload, download, delete and rename items or folders and read the quota; most
 * return null, false or an empty list when there is no client or a call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Live;
using System.Windows;
using SmartClipboardBRIVERIA.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace SmartClipboardBRIVERIA.SkyDrive
{
    public class SkyDriveProxy
    {
        /// <summary>
        /// RootID is posted to as the parent when the target folder has to be created, and RootPath
        /// is fetched to list the root's children during initialization.
        /// </summary>
        private static readonly String RootID = "me/skydrive";
        private static readonly String RootPath = "me/skydrive/files";
        /// <summary>
        /// RootName keys the root entry in _folderIndexList. get_all_subFolder() and
        /// CreateSmartClipboardFolder look it up directly, so initialize must have run first or
        /// those lookups throw KeyNotFoundException.
        /// </summary>
        private static readonly String RootName = "Files";
        /// <summary>
        /// Callback targets. InitializedCompleted receives the proxy and whether initialization
        /// succeeded. InitializedUserInfo fires after the profile fetch, whatever its outcome.
        /// SyncDownNotifyEvent and LocalItemNotFoundOnCloudEvent receive the device ID and MAC
        /// address of a row that sync-down inserted, updated or removed.
        /// LiveConnectExErrorNotifyEvent receives Live Connect errors from several calls.
        /// </summary>
        private Action<Object, Boolean> _initializedCompleted = null;
        private Action<Object> _initializedUserInfo = null;
        private Action<String, String> _syncDownNotifyEvent = null;
        private Action<String, String> _localItemNotFoundOnCloudEvent = null; 
        private Action<Object, LiveConnectException> _liveConnectExErrorNotifyEvent = null;
        private Action<long, long> _storageNotifyEvent = null;

        public Action<Object, Boolean> InitializedCompleted
        {
            get { return _initializedCompleted; }
            set { _initializedCompleted = value; }
        }

        public Action<Object> InitializedUserInfo
        {
            get { return _initializedUserInfo; }
            set { _initializedUserInfo = value; }
        }

        /// <summary>
        /// Invoked once for each row that sync_down_process_imp2 inserts or updates; a handler
        /// exception here is not caught per item and ends that sync pass.
        /// </summary>
        public Action<String, String> SyncDownNotifyEvent
        {
            get { return _syncDownNotifyEvent; }
            set { _syncDownNotifyEvent = value; }
        }

        /// <summary>
        /// Invoked once for each local key that sync_down_process could not match to any cloud file
        /// name, after the row's delete has been attempted.
        /// </summary>
        public Action<String, String> LocalItemNotFoundOnCloudEvent
        {
            get { return _localItemNotFoundOnCloudEvent; }
            set { _localItemNotFoundOnCloudEvent = value; }
        }




        /// <summary>
        /// Raised from upload, set_properties, InitializeImp and OpenItemForInitialized; each call
        /// site wraps the invocation so a throwing handler cannot disturb the operation.
        /// </summary>
        public Action<Object, LiveConnectException> LiveConnectExErrorNotifyEvent
        {
            get { return _liveConnectExErrorNotifyEvent; }
            set { _liveConnectExErrorNotifyEvent = value; }
        }

        public Action<long, long> StorageNotifyEvent
        {
            get { return _storageNotifyEvent; }
            set { _storageNotifyEvent = value; }
        }

        /// <summary>
        /// Null until SetSession receives a non-null session. Most methods check it and return an
        /// empty result instead. GetUseSpaceStr relies on Initialized instead, and the token
        /// overload of get_thumb_imge does no check, so a missing client there ends in its catch
        /// and it returns null.
        /// </summary>
        LiveConnectClient _client = null;

        /// <summary>
        /// Assigned only in InitializeImp once the target folder is found or created.
        /// re_sync_file_metadata skips sync-down while it is null.
        /// </summary>
        private SkyDriveItem _smartClipboardFolderItem = null;
       
        /// <summary>
        /// Serves both as the _folderIndexList key and as the value compared against upper-cased
        /// cloud item names in InitializeImp, so that match only succeeds when the constant itself
        /// contains no lower-case letters.
        /// </summary>
        public static readonly String _smartClipboardFolder = Constants.ONE_DRIVE_SMART_DRIVE_FOLDER;

        /// <summary>
        /// A null session only logs and keeps any existing client. A non-null one replaces the
        /// client outright, leaving the folder index, the Initialized flag and the folder item
        /// untouched.
        /// </summary>
        public void SetSession(LiveConnectSession setValue)
        {
            if (setValue == null)
            {
                LogWriter<App>.log_info("MSLiveConnectSeesion change to null", "Set_MSLiveConnectSeesion");
                return;
            }

            LogWriter<App>.log_info(String.Format("MSLiveConnectSeesion changed with expires : {0}", setValue.Expires.ToLocalTime()), "SetSession");
            this._client = new LiveConnectClient(setValue);
        }

        /// <summary>
        /// Reads through the current client, so it is null until a non-null session has been set.
        /// </summary>
        public LiveConnectSession Session
        {
            get 
            {
                if (_client == null)
                    return null;
                return this._client.Session;
            }
        }

        /// <summary>
        /// Maps folder names to FolderSpec. initialize resets it to the root entry only;
        /// InitializeImp or CreateSmartClipboardFolder then add the target folder. The property
        /// hands out this same instance, so changes made by callers affect the upload lookup.
        /// </summary>
        private Dictionary<string, FolderSpec> _folderIndexList = new Dictionary<string, FolderSpec>();
        public Dictionary<string, FolderSpec> FolderIndexList { get { return this._folderIndexList; } }

        /// <summary>
        /// A null session is accepted; the proxy then stays without a client until SetSession is
        /// called with a real one.
        /// </summary>
        public SkyDriveProxy(LiveConnectSession session)
        {
            SetSession(session);
        }

        /// <summary>
        /// Set to true only in InitializeImp after the target folder is found or created; nothing
        /// here resets it, even when a new session arrives.
        /// </summary>
        private Boolean _initialized = false;
        public Boolean Initialized
        {
            get { return _initialized; }
        }

        /// <summary>
        /// GetUseSpaceStr writes the backing field directly, bypassing this setter's equality
        /// check.
        /// </summary>
        private Int64 _totalStorage = 0;
        public Int64 TotalStorage
        {
            get { return _totalStorage; }
            set
            {
                if (_totalStorage == value)
                    return;
                _totalStorage = value;
            }
        }

        private Int64 _availableStorage = 0;
        public Int64 AvailiableStorage
        {
            get
            {
                return _availableStorage;
            }
            set
            {
                if (_availableStorage == value)
                    return;
                _availableStorage = value;
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await it; the outcome reaches them only through
        /// InitializedCompleted. Clearing the index first means a repeated call starts over from
        /// the root entry, and any exception escaping InitializeImp is dropped here.
        /// </summary>
        public async void initialize()
        {
            this._folderIndexList.Clear();
            _folderIndexList.Add(SkyDriveProxy.RootName, new FolderSpec() { Id = SkyDriveProxy.RootID, Path = SkyDriveProxy.RootPath, Name = SkyDriveProxy.RootName });
            try
            {
                await InitializeImp(_folderIndexList[SkyDriveProxy.RootName]);
            }
            catch
            {
                //测试用途,压制发生的错误
            }
        }

        /// <summary>
        /// Runs in two phases. First it replays pending deletes from the database: for each one it
        /// deletes the cloud file through the app-wide App.SkyDriveProxy instance and removes the
        /// local record only when that delete reports true. Second, it pulls cloud changes down,
        /// but only when this proxy is initialized and knows its folder. Cancellation is rethrown
        /// from both phases; other failures are logged.
        /// </summary>
        public async Task re_sync_file_metadata(CancellationToken ct)
        {
            bool res = false;

            //process delete item list                       
            try
            {
                List<ClipboardDeleteItem> delete_item_list = null;
                // If the query itself fails, res is false and the whole delete phase is skipped
                // without error.
                res = DBProvider.Instance(DBProvider.DBType.SQLite).get_delete_items(out delete_item_list, false);
                if (res == true)
                {
                    foreach (ClipboardDeleteItem item in delete_item_list)
                    {
                        //delete the cloud item
                        try
                        {
                            // delete_item turns every non-cancellation failure into false, so a
                            // failed cloud delete keeps the local record for the next pass.
                            res = await App.SkyDriveProxy.delete_item(item.FileID, ct);
                        }
                        catch (OperationCanceledException del_e)
                        {
                            throw del_e;
                        }
                        catch (Exception ex)
                        {
                            LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "re_sync_file_metadata");
                        }

                        //delete the item
                        if (res == true)
                        {
                            try
                            {
                                DBProvider.Instance(DBProvider.DBType.SQLite).delete_item(item.DeviceUniqueID, item.MacAddress);
                            }
                            catch
                            {
                                //won't do nothing. if delete process success last time, then it may not delete success again
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "do_update_delete_item_process");
            }

            // The delete phase above runs even before initialization; only the download phase
            // needs the flag and the folder item.
            if (!this.Initialized)
                return;

            if (this._smartClipboardFolderItem == null)
                return;
            try
            {
                // Cancellation from deep inside sync-down reaches the caller from here; any other
                // failure is only logged.
                await sync_down_process(ct);
            }
            catch (OperationCanceledException imp_ex)
            {
                throw imp_ex;
            }
            catch(Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "re_sync_file_metadata");
            }
        }

        /// <summary>
        /// Downloads the item's normal-size picture and copies it into a MemoryStream rewound to
        /// position 0, so the caller can read from the start. The caller owns the returned stream;
        /// the network stream is closed in finally. Returns null when the download fails or yields
        /// no stream.
        /// </summary>
        public async Task<MemoryStream> get_thumb_imge(String id, CancellationToken cts, IProgress<LiveOperationProgress> processHandler)
        {
            MemoryStream output = null;
            LiveDownloadOperationResult result = null;
            var path = id + "/picture?type=normal";
            try
            {
                result = await this._client.DownloadAsync(path, cts, processHandler);
                if (result.Stream != null)
                {
                    output = new MemoryStream();
                    await result.Stream.CopyToAsync(output);
                    
                    output.Seek(0, SeekOrigin.Begin);
                }
                    
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "get_thumb_imge");
            }
            finally
            {
                if (result != null && result.Stream != null)
                {
                    try
                    {
                        result.Stream.Close();
                    }
                    catch (Exception ex)
                    {
                        LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "get_thumb_imge");
                    }
                }                
            }

            return output;
        }

        /// <summary>
        /// Same copy-and-rewind pattern as get_thumb_imge, but for the file's content path and with
        /// a client check first. Returns null on any failure, and the caller owns the returned
        /// stream.
        /// </summary>
        public async Task<MemoryStream> do_download_file(string id, CancellationToken cts, IProgress<LiveOperationProgress> processHandler)
        {
            if (this._client == null)
                return null;

            MemoryStream output = null;

            //read from cloud
            LiveDownloadOperationResult result = null;
            var path = id + "/Content";
            try
            {
                result = await this._client.DownloadAsync(path, cts, processHandler);
                if (result.Stream != null)
                {
                    output = new MemoryStream();                    
                    await result.Stream.CopyToAsync(output);
                    output.Seek(0, SeekOrigin.Begin);
                }
            }
            catch (Exception ex)
            {
                LogWriter<SmartClipboardBRIVERIA.Controls.ClipboardItemControl3>.log_error(ex.Message, ex.HResult, "do_download_file-0");
            }
            finally
            {
                if (result != null && result.Stream != null)
                {
                    try
                    {
                        result.Stream.Close();                        
                    }
                    catch
                    {
                    }
                }
            }

            return output;
        }

        /// <summary>
        /// Uploads a stream into the target folder with overwrite. An empty UploadResult comes back
        /// if any argument is empty or null or there is no client. Once the upload is attempted,
        /// the passed stream is closed here, so callers must not reuse it. ErrCode is filled from a
        /// LiveConnectException; SkyDriveItem is filled only when both the upload and the follow-up
        /// metadata fetch succeed.
        /// </summary>
        public async Task<UploadResult> upload_to_skydrive_with_result(String deviceUniqueID, String macAddress, String fileType, String fileName, Stream stream, DateTime clientCreatTime, CancellationToken token, IProgress<LiveOperationProgress> progressHandler)
        {
            UploadResult res = new UploadResult();
            if (String.IsNullOrEmpty(deviceUniqueID) || String.IsNullOrEmpty(macAddress) || String.IsNullOrEmpty(fileType) || String.IsNullOrEmpty(fileName) || stream == null)
                return res;

            if (this._client == null)
                return res;

            LogWriter<SkyDriveProxy>.log_trace(String.Format("Begin upload_to_skydrive_with_result for file:{0}", fileName), "upload_to_skydrive_with_result");

            LiveOperationResult result = null;
            try
            {
                // If the target folder was never indexed, this throws KeyNotFoundException. The
                // general catch logs it and the method returns an empty result.
                String folderID = this._folderIndexList[_smartClipboardFolder].Id;
                
                result = await this._client.UploadAsync(folderID, fileName, stream, Microsoft.Live.OverwriteOption.Overwrite, token, progressHandler);                
            }
            catch (LiveConnectException lcex)
            {
                res.ErrCode = lcex.ErrorCode;
                LogWriter<SkyDriveProxy>.log_error("LiveConnectException msg:" + lcex.Message, lcex.HResult, "upload_to_skydrive_with_result");
                try
                {
                    this.LiveConnectExErrorNotifyEvent?.Invoke(this, lcex);
                }
                catch
                {

                }
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error("Exception msg:" + ex.Message, ex.HResult, "upload_to_skydrive_with_result");
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                    // Nulling the parameter affects only this method; the caller's reference still
                    // points to the now-closed stream.
                    stream = null;
                }
            }
            // result is non-null only when UploadAsync completed. The upload response is read only
            // for its "id", and a second GET fetches the full item record to build the
            // SkyDriveItem.
            if (result != null)
            {
                try
                {
                    //refresh folder list
                    String id = ((IDictionary<string, object>)result.Result)["id"] as String;
                    result = await this._client.GetAsync(id);
                    SkyDriveItem skyDriveItem = new SkyDriveItem((IDictionary<string, object>)result.Result);
                    res.SkyDriveItem = skyDriveItem;
                }
                catch(Exception ex)
                {
                    LogWriter<SkyDriveProxy>.log_error("Exception msg:" + ex.Message, ex.HResult, "upload_to_skydrive_with_result");
                }
            }

            LogWriter<SkyDriveProxy>.log_trace(String.Format("Exit upload_to_skydrive_with_result for file:{0}", fileName), "upload_to_skydrive_with_result");

            return res;
        }
        
        /// <summary>
        /// Returns true as soon as DeleteAsync completes without throwing, and false on any
        /// exception or when there is no client.
        /// </summary>
        public async Task<Boolean> delete_item(String fileID)
        {
            bool res = false;
            if (this._client == null)
                return false;

            String skydrive_id = fileID;
            LiveOperationResult result = null;
            try
            {
                result = await this._client.DeleteAsync(skydrive_id);
                
                LogWriter<SkyDriveProxy>.log_info("DeleteItemResult :" + result.RawResult, "delete_item");
                res = true;
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "delete_item");
            }

            return res;
        }

        /// <summary>
        /// Unlike the overload without a token, cancellation propagates here instead of becoming
        /// false, which lets re_sync_file_metadata stop its delete loop.
        /// </summary>
        public async Task<Boolean> delete_item(String fileID, CancellationToken ct)
        {
            bool res = false;
            if (this._client == null)
                return false;

            String skydrive_id = fileID;
            LiveOperationResult result = null;
            try
            {               
                result = await this._client.DeleteAsync(skydrive_id, ct);

                LogWriter<SkyDriveProxy>.log_info("DeleteItemResult :" + result.RawResult, "delete_item");
                res = true;
            }
            catch (OperationCanceledException ocex)
            {
                throw ocex;
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "delete_item");
            }

            return res;
        }

        /// <summary>
        /// PUTs updateContent to the cloud item and builds a SkyDriveItem from the response. It
        /// then writes that item's updated ticks and description into the local row keyed by device
        /// ID and MAC, so a later sync-down compares against the new cloud ticks. Returns the
        /// updated item, or null on failure. If the database update throws, the cloud change has
        /// already been made but null is returned.
        /// </summary>
        public async Task<SkyDriveItem> set_properties(String deviceUniqueID, String macAddress, String fileID, IDictionary<string, object> updateContent)
        {
            SkyDriveItem res = null;
            if (this._client == null)
                return res;
            var path = fileID;

            try
            {
                var result = await this._client.PutAsync(path, updateContent);             
                
                var updatedItem = new SkyDriveItem((IDictionary<string, object>)result.Result);                
                var id = updatedItem.Id;
                var name = updatedItem.Name;
                Dictionary<string, string> kvList = new Dictionary<string, string>();
                kvList.Add(SQLiteDB.UpdateTickKeyword, updatedItem.UpdatedTicks.ToString());
                kvList.Add(SQLiteDB.DescriptionKeyword, updatedItem.Description);
                // update_item's Boolean result is ignored; only an exception keeps res null.
                DBProvider.Instance(DBProvider.DBType.SQLite).update_item(deviceUniqueID, macAddress, kvList);

                res = updatedItem;
            }
            catch(Microsoft.Live.LiveConnectException lcex)
            {
                LogWriter<SkyDriveProxy>.log_error(lcex.Message, lcex.HResult, "set_properties");
                try
                {
                    this.LiveConnectExErrorNotifyEvent?.Invoke(this, lcex);
                }
                catch
                {

                }
            }
            catch(Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "set_properties");
            }

            return res;
        }

        /// <summary>
        /// Sequence: profile fetch, InitializedUserInfo, root listing, search for the target folder
        /// (or create it), then success handling. Every step swallows or logs its own errors. The
        /// only outcome signal is InitializedCompleted, invoked with true on the success path or
        /// false at the end.
        /// </summary>
        private async Task InitializeImp(FolderSpec spec)
        {
            if (this._client == null)
                return;

            //get user inforamtion
            try
            {
                LiveOperationResult operationResult = await this._client.GetAsync("me");
                // The profile is read through dynamic, so member lookups are bound at run time,
                // and a failing lookup lands in the catch below like any other error.
                dynamic profile = operationResult.Result;
                if (profile != null && profile.emails != null)
                {
                    App.LastLogonAccount = profile.emails.preferred;
                }
                else
                {
                    LogWriter<SkyDriveProxy>.log_warning("Error getting name", "InitializeImp");
                }
            }
            catch (Exception imp_ex)
            {
                LogWriter<SkyDriveProxy>.log_error(imp_ex.Message, imp_ex.HResult, "InitializeImp");
            }

            // Fires even when the profile fetch failed, so a handler cannot assume
            // App.LastLogonAccount was updated.
            if (this.InitializedUserInfo != null)
            {
                try
                {
                    this.InitializedUserInfo(this);
                }
                catch { }
            }
            //get root folder infomration
            LiveOperationResult outerOperationResult = null;
            try
            {
                // A failure here leaves outerOperationResult null, which makes data null and sends
                // the method to InitializedCompleted(false).
                outerOperationResult = await this._client.GetAsync(spec.Path);
            }
            catch (LiveConnectException lcex)
            {
                LogWriter<SkyDriveProxy>.log_error(lcex.Message, lcex.HResult, "InitializeImp-1");
                try
                {
                    this.LiveConnectExErrorNotifyEvent?.Invoke(this, lcex);
                }
                catch
                {

                }
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "InitializeImp-1");
            }

            // A successful response that has no "data" list also yields null and the same failure
            // report.
            var data = outerOperationResult == null ? null : outerOperationResult.Result["data"] as List<object>;

            if (data != null)
            {
                var targetFolderExist = false;
                int totalSize = 0;
                SkyDriveItem targetItem = null;

                Dictionary<string, SkyDriveItem> iconItemList = new Dictionary<string, SkyDriveItem>();
                foreach (var obj in data)
                {
                    var fileInfo = obj as IDictionary<string, object>;


                    if (fileInfo != null)
                    {
                        SkyDriveItem skyItem = new SkyDriveItem(fileInfo);

                        totalSize += skyItem.Size;
                        // Only the cloud name is upper-cased. The loop stops at the first match,
                        // so later items with the same name are never examined.
                        if (skyItem.Name.ToUpper() == _smartClipboardFolder)
                        {
                            targetFolderExist = true;
                            targetItem = skyItem;
                            // A plain file with the matching name still counts as found and
                            // becomes targetItem, but only a folder gets an index entry. An
                            // existing entry is not added again, which would otherwise throw on
                            // the duplicate key.
                            if (!skyItem.IsFolder || _folderIndexList.ContainsKey(skyItem.Name))
                                break;
                            // The "/files" suffix is the path that lists a folder's children;
                            // OpenItemForInitialized builds the same form.
                            _folderIndexList.Add(_smartClipboardFolder, 
                                new FolderSpec() { Id = skyItem.Id, Path = skyItem.Id + "/files", Name = _smartClipboardFolder });
                            break;
                        }
                    }
                }

                //if folder not exist, create one
                if (!targetFolderExist)
                {
                    try
                    {
                        var res = await CreateSmartClipboardFolder();
                        if (res != null)
                        {
                            targetItem = res;
                        }
                    }
                    catch { }
                }

                //initialized successful
                if (targetItem != null)
                {
                    this._initialized = true;
                    LogWriter<App>.log_info("SkyDriveProxy initailzed", "InitializeImp");
                    if (this.InitializedCompleted != null)
                    {
                        try
                        {
                            this.InitializedCompleted(this, true);
                        }
                        catch { }
                    }

                    if (targetItem != null)
                    {
                        this._smartClipboardFolderItem = targetItem;

                        try
                        {
                            // The token source is never cancelled, so this first sync-down runs to
                            // its end; any exception from it is swallowed here.
                            var st = new CancellationTokenSource();

                            await sync_down_process(st.Token);
                        }
                        catch { }
                    }

                    return;
                }
            }
           

            // Reached when the root listing failed or when no target item was found or created.
            if (this.InitializedCompleted != null)
            {
                try
                {
                    this.InitializedCompleted(this, false);
                }
                catch { }
            }
        }        

        /// <summary>
        /// Pulls the folder listing and applies it to the database through sync_down_process_imp2.
        /// It then deletes local rows whose device ID and MAC pair matches no cloud file name,
        /// raising LocalItemNotFoundOnCloudEvent for each one. Returns true once the apply step
        /// finishes without throwing, even if the deletion pass later fails. Cancellation
        /// propagates from every stage.
        /// </summary>
        private async Task<Boolean> sync_down_process(CancellationToken ct)
        {
            bool res = false;
            try
            {
                LogWriter<SkyDriveProxy>.log_info("Begin sync_down_process", "sync_down_process");
                
                List<SkyDriveItem> fileList = null;
                try
                {
                    // Cancellation is rethrown; other failures leave fileList null.
                    fileList = await OpenItemForInitialized(this._smartClipboardFolderItem, ct);

                }
                catch (OperationCanceledException op_ex)
                {
                    //操作取消后直接返回
                    throw op_ex;
                }
                catch (Exception ex)
                {
                    LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "sync_down_process_0");
                    
                }
                

                // Returning before the deletion pass means a failed or empty-result listing never
                // removes local rows.
                if (fileList == null)
                    return res;

                try
                {
                    // Runs synchronously. Its per-item database errors are mostly caught inside,
                    // so this catch mainly sees cancellation, callback exceptions or name-parsing
                    // failures.
                    sync_down_process_imp2(fileList, ct);
                    res = true;
                }
                catch (OperationCanceledException imp_e)
                {
                    //操作取消后直接返回
                    throw imp_e;
                }
                catch (Exception ex )
                {
                    LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "sync_down_process_1");
                }

                //delete item if exist on local, but not on cloud
                //retrieve all key list from local sqlite database
                ct.ThrowIfCancellationRequested();
                List<KeyValuePair<string, string>> delete_item_key = new List<KeyValuePair<string, string>>();
                /// 删除不在云端列表中的项目
                /// --删除云端同步数据，对于未在云端上传的对象，无效
                /// --回调到云端的应用中，通知文件被删除
                List<KeyValuePair<string, string>> item_key_list = null;
                try
                {
                    // When the query fails or returns no keys, the method returns with the result
                    // of the apply step and deletes nothing.
                    var res2 = DBProvider.Instance(DBProvider.DBType.SQLite).get_all_item_primary_key_expNoneUploadFile(out item_key_list);
                    if (res2 == false || item_key_list.Count == 0)
                        return res;

                    //try to find a match item
                    foreach (KeyValuePair<string, string> itemKey in item_key_list)
                    {
                        ct.ThrowIfCancellationRequested();
                        bool foundItem = false;
                        // A local key (A, M) survives only if some cloud file name matches
                        // FilePattern2 and its UUID and MAC groups equal A and M exactly. A cloud
                        // file whose name does not fit the pattern never protects any row. Each
                        // key rescans the whole list, running the regex twice per file.
                        foreach (SkyDriveItem skyDriveItem in fileList)
                        {
                            //check whether standard format
                            if (Regex.IsMatch(skyDriveItem.Name, Constants.FilePattern2) == true)
                            {
                                //regex pattern
                                Match skyDriveItemRgx = Regex.Match(skyDriveItem.Name, Constants.FilePattern2);

                                var devicUniqueID = skyDriveItemRgx.Groups[Constants.UUID_Keyword].Value;
                                var macAddress = skyDriveItemRgx.Groups[Constants.MAC_ADDRESS_Keyword].Value;

                                if (itemKey.Key == devicUniqueID && itemKey.Value == macAddress)
                                {                                    
                                    foundItem = true;
                                    break;
                                }
                            }
                        }

                        //not found , then put it into delete item list
                        if (foundItem == false)
                        {
                            delete_item_key.Add(itemKey);                            
                        }
                    }
                }
                catch
                {
                   
                }

                // Keys collected before a failure in the loop above are still deleted here. The
                // bare catch above also absorbs the OperationCanceledException from the check
                // inside that loop, so cancellation then surfaces only at the check in this loop,
                // and only if keys were collected.
                if (delete_item_key != null && delete_item_key.Count > 0)
                {                    
                    foreach(KeyValuePair<String, String> itemKey in delete_item_key)
                    {
                        //trigger one event to indicate item deleted
                        ct.ThrowIfCancellationRequested();
                        String UniqueID = itemKey.Key;
                        String MACAddress = itemKey.Value;

                        try
                        {
                            // A failed row delete is ignored, and the event below fires
                            // regardless.
                            DBProvider.Instance(DBProvider.DBType.SQLite).delete_item(UniqueID, MACAddress);
                        }
                        catch { }

                        if(this.LocalItemNotFoundOnCloudEvent != null)
                            this.LocalItemNotFoundOnCloudEvent(UniqueID, MACAddress);
                    }
                }
                
            }
            catch (OperationCanceledException opimpl_e)
            {
                //操作取消后直接返回
                throw opimpl_e;
            }
            catch (Exception ex)
            {
                // Reached for failures outside the guarded blocks, such as a throwing
                // LocalItemNotFoundOnCloudEvent handler; the method then returns whatever res
                // already held.
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "sync_down_process");
            }
            finally
            {
                LogWriter<SkyDriveProxy>.log_info("Exit sync_down_process", "sync_down_process");
            }

            return res;            
        }

        /// <summary>
        /// Handles each cloud item whose name matches FilePattern2. With no local row, it inserts
        /// the cloud metadata. With a local row whose UpdatedTicks equal the cloud's, it does
        /// nothing. Otherwise it updates the row's ticks and description. SyncDownNotifyEvent fires
        /// after a successful insert or update. The image and non-image branches make the same
        /// database calls; only their error handling differs.
        /// </summary>
        private void sync_down_process_imp2(List<SkyDriveItem> itemList, CancellationToken ct)
        {               
            foreach (var skyDriveItem in itemList)
            {
                ct.ThrowIfCancellationRequested();
                
                //check whether standard format                
                if (Regex.IsMatch(skyDriveItem.Name, Constants.FilePattern2) == true)
                {
                    //regex pattern
                    Match skyDriveItemRgx = Regex.Match(skyDriveItem.Name, Constants.FilePattern2);

                   // The named groups come from FilePattern2, so renaming a group in that pattern
                   // silently yields empty strings here.
                   var devicUniqueID  = skyDriveItemRgx.Groups[Constants.UUID_Keyword].Value;
                    var macAddress = skyDriveItemRgx.Groups[Constants.MAC_ADDRESS_Keyword].Value;
                    var osVersion = skyDriveItemRgx.Groups[Constants.OSVERSION_keyword].Value;

                    var ext = skyDriveItemRgx.Groups[Constants.EXT_Keyword].Value;

                    //try get item from database
                    IDBProxy curDB = DBProvider.Instance(DBProvider.DBType.SQLite);

                    var replaceThis = true;
                    ClipboardItemViewModel dbItem = null;
                    // A found row feeds both the skip checks below and the choice between insert
                    // and update.
                    if (curDB.getClipboardItemByID(devicUniqueID, macAddress, out dbItem))
                    {
                        // The skip here needs both conditions: created ticks equal on both sides
                        // and equal to DateTimeOffset.MaxValue.Ticks. Such an item is skipped even
                        // when its UpdatedTicks differ.
                        if (dbItem.CreatedTicks == skyDriveItem.CreatedTicks)
                        {
                            if (DateTimeOffset.MaxValue.Ticks == skyDriveItem.CreatedTicks)
                            {
                                //occasionally case: when MaxValue and Min, transfer into unixsteamp
                                //the value will be same!, so just leave it alone
                                continue;
                            }
                        }

                        //item from cloud may have older updated ticks than in local database
                        if (dbItem.UpdatedTicks == skyDriveItem.UpdatedTicks)
                        {
                            replaceThis = false;
                            //item match no need to do anything
                            continue;
                        }
                    }

                    //item need to sync, which can not found by 
                    if (replaceThis == true)
                    {
                        // ext is lower-cased first, so a name ending in PNG or Jpg takes the image
                        // branch below.
                        var lowerExt = ext.ToLower();
                        //for txt, json, zip, etc
                        if (lowerExt != "bmp" &&
                            lowerExt != "jpg" &&
                            lowerExt != "png" &&
                            lowerExt != "gif")
                        {
                            if (dbItem == null)
                            {
                                try
                                {
                                    // Stores the cloud item's ID along with its created and
                                    // updated ticks and description, so later passes can compare
                                    // ticks and deletes can address the cloud file. An insert
                                    // result of 0 or less skips the notification.
                                    if (DBProvider.Instance(DBProvider.DBType.SQLite).insert_cloud_item_medata(devicUniqueID, macAddress, ext.ToLower(), "", (int)ClipboardMeatDataType.ClipboardDataOther,
                                       skyDriveItem.Description, skyDriveItem.Id, skyDriveItem.CreatedTicks, skyDriveItem.UpdatedTicks) > 0)
                                    {

                                        //notify outside to update the user interface
                                        if (this.SyncDownNotifyEvent != null)
                                        {
                                            SyncDownNotifyEvent.Invoke(devicUniqueID, macAddress);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "sync_down_process_imp2-0");
                                }
                            }
                            else
                            {
                                //if not, then modefy the updatedTicks only                          
                                Dictionary<string, string> kvList = new Dictionary<string, string>();
                                // Ticks go to the database as their decimal string; only these two
                                // columns change, and the row's other fields keep their local
                                // values.
                                kvList.Add(SQLiteDB.UpdateTickKeyword, skyDriveItem.UpdatedTicks.ToString());
                                kvList.Add(SQLiteDB.DescriptionKeyword, skyDriveItem.Description);
                                try
                                {
                                    if (DBProvider.Instance(DBProvider.DBType.SQLite).update_item(devicUniqueID, macAddress, kvList) == true)
                                    {
                                        //notify outside to update the user interface
                                        if (this.SyncDownNotifyEvent != null)
                                        {
                                            SyncDownNotifyEvent.Invoke(devicUniqueID, macAddress);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "sync_down_process_imp2-0");
                                }
                            }
                            // Without this continue, a non-image item would fall through into the
                            // image branch and be inserted or updated twice.
                            continue; //skip to next item
                        }

                        //for bmp, jpg, png, gif
                        if (dbItem == null)
                        {
                            try
                            {
                                if (DBProvider.Instance(DBProvider.DBType.SQLite).insert_cloud_item_medata(devicUniqueID, macAddress, ext.ToLower(), "", (int)ClipboardMeatDataType.ClipboardDataOther,
                                   skyDriveItem.Description, skyDriveItem.Id, skyDriveItem.CreatedTicks, skyDriveItem.UpdatedTicks) > 0)
                                {
                                    //notify outside to update the user interface
                                    if (this.SyncDownNotifyEvent != null)
                                    {
                                        SyncDownNotifyEvent.Invoke(devicUniqueID, macAddress);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "sync_down_process_imp2-1");
                            }
                        }
                        else
                        {
                            Dictionary<string, string> kvList = new Dictionary<string, string>();
                            kvList.Add(SQLiteDB.UpdateTickKeyword, skyDriveItem.UpdatedTicks.ToString());
                            kvList.Add(SQLiteDB.DescriptionKeyword, skyDriveItem.Description);
                            try
                            {
                                // Unlike the non-image branch, an exception here is swallowed
                                // without logging.
                                if (DBProvider.Instance(DBProvider.DBType.SQLite).update_item(devicUniqueID, macAddress, kvList) == true)
                                {
                                    //notify outside to update the user interface
                                    if (this.SyncDownNotifyEvent != null)
                                    {
                                        SyncDownNotifyEvent.Invoke(devicUniqueID, macAddress);
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same behaviour as the token overload, without cancellation or progress reporting, and
        /// with a client check that returns null first.
        /// </summary>
        public async Task<MemoryStream> get_thumb_imge(string id)
        {
            MemoryStream output = null;
            if (this._client == null)
                return output;
            LiveDownloadOperationResult result = null;
            var path = id + "/picture?type=normal";
            try
            {
                result = await this._client.DownloadAsync(path);
                if (result.Stream != null)
                {
                    output = new MemoryStream();
                    await result.Stream.CopyToAsync(output);
                    output.Seek(0, SeekOrigin.Begin);
                    

                }
            }
            catch (Exception ex)
            {
                LogWriter<SmartClipboardBRIVERIA.Controls.ClipboardItemControl3>.log_error(ex.Message, ex.HResult, "get_thumb_imge");
            }
            finally
            {
                if (result != null && result.Stream != null)
                {
                    try
                    {
                        result.Stream.Close();                        
                    }
                    catch
                    {

                    }
                }
            }

            return output;
        }


        /// <summary>
        /// POSTs a folder named _smartClipboardFolder under the root ID and indexes it under the
        /// name the server returns, unless that name is already present. Returns the created item,
        /// or null on failure. The root lookup sits outside the try, so a missing root entry throws
        /// to the caller, where InitializeImp's catch absorbs it.
        /// </summary>
        private async Task<SkyDriveItem> CreateSmartClipboardFolder()
        {
            bool res = true;
            SkyDriveItem outputItem = null;
            if (this._client == null)
                return outputItem;
            var createObject = new Dictionary<string, object>();

            createObject.Add("name", _smartClipboardFolder);
            string parentID = this.FolderIndexList[RootName].Id;
            LiveOperationResult op_res = null;
            try
            {
                // The post goes to the parent's ID, not its "/files" path; the created child is
                // described in the response.
                op_res = await this._client.PostAsync(parentID, createObject);
                LogWriter<SkyDriveProxy>.log_info("completed with result : " + (op_res == null ? String.Empty : op_res.RawResult), "CreateSmartClipboardFolder");

                SkyDriveItem curItem = new SkyDriveItem((IDictionary<string, object>)op_res.Result);
                string id = curItem.Id;
                string name = curItem.Name;

                if (!FolderIndexList.ContainsKey(name))
                {
                    FolderIndexList.Add(name, new FolderSpec() { Id = id, Name = curItem.Name, Path = curItem.Id + "/files" });
                }

                outputItem = curItem;
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "CreateSmartClipboardFolder-1");
                res = false;
            }

            if (!res)
            {                
                return null;
            }         

            return (!res ? null : outputItem);
        }        

        /// <summary>
        /// Lists the direct children of a folder or album. Returns null for any other item kind,
        /// when there is no client, or when the GET fails, and sync_down_process treats null as
        /// "skip the sync". Otherwise it returns a possibly empty list. Cancellation is rethrown,
        /// and Live Connect errors are also passed to LiveConnectExErrorNotifyEvent.
        /// </summary>
        private async Task<List<SkyDriveItem>> OpenItemForInitialized(SkyDriveItem item, CancellationToken ct)
        {
            List<SkyDriveItem> outputList = null;
            if (!item.IsFolder && !item.IsAlbum)
            {
                return outputList;
            }
            if (this._client == null)
                return outputList;

            string path = item.Id + "/files";
            FolderSpec spec = new FolderSpec() { Id = item.Id, Path = item.Id + "/files", Name = item.Name };
            LiveOperationResult result = null;
            try
            {
                result = await this._client.GetAsync(spec.Path, ct);               
            }
            catch (OperationCanceledException op_ex)
            {
                //操作取消后直接返回
                throw op_ex;
            }
            catch (LiveConnectException lcex)
            {
                LogWriter<SkyDriveProxy>.log_error(lcex.Message, lcex.HResult, "OpenItemForInitialized");
                try
                {
                    this.LiveConnectExErrorNotifyEvent?.Invoke(this, lcex);
                }
                catch
                {

                }

            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "OpenItemForInitialized");
            }
            if (result == null)
            {
                return outputList;
            }

            // A response without a usable "data" list throws here; sync_down_process logs it and
            // treats the listing as failed.
            var data = result.Result["data"] as List<object>;
            outputList = new List<SkyDriveItem>();
            foreach (var obj in data)
            {
                var fileInfo = obj as IDictionary<string, object>;

                // Entries that are not dictionaries are skipped, so the list can be shorter than
                // the raw data.
                if (fileInfo != null)
                {
                    SkyDriveItem skyItem = new SkyDriveItem(fileInfo);
                    outputList.Add(skyItem);
                }
            }            
            return outputList;
        }


        /// <summary>
        /// Downloads the content path into a MemoryStream rewound to 0, without a token or progress
        /// reporting. Returns null when there is no client or the download fails.
        /// </summary>
        private async Task<MemoryStream> do_download_file(string id)
        {
            MemoryStream output = null;
            if (this._client == null)
                return output;
            

            //read from cloud
            LiveDownloadOperationResult result = null;
            var path = id + "/Content";
            try
            {
                result = await this._client.DownloadAsync(path);
                if (result.Stream != null)
                {
                    output = new MemoryStream();
                    await result.Stream.CopyToAsync(output);
                    output.Seek(0, SeekOrigin.Begin);
                    

                }
            }
            catch (LiveConnectException e)
            {
                LogWriter<SkyDriveProxy>.log_error(e.Message, e.HResult, "do_download_file-0");
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "do_download_file-0");
            }

            return output;
        }

        /// <summary>
        /// POSTs addedTagInfo to the file's "tags" path and returns the raw result. Returns null
        /// only when there is no client; every failure is logged and then rethrown to the caller.
        /// </summary>
        private async Task<LiveOperationResult> create_tag(string fileId, IDictionary<string, object> addedTagInfo)
        {
            if (this._client == null)
                return null;

            try
            {                
                String path = String.Format("{0}/tags", fileId);
                LiveOperationResult tagCreateRes = await this._client.PostAsync(path, addedTagInfo);              

                return tagCreateRes;
            }
            catch (LiveConnectException lcex)
            {
                LogWriter<SkyDriveProxy>.log_error(lcex.Message, lcex.HResult, "create_tag");
                throw lcex;

            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "create_tag");
                throw ex;
            }
        }

        /// <summary>
        /// Deletes a tag by its ID. As in create_tag, failures are logged and rethrown, and null
        /// means there was no client.
        /// </summary>
        private async Task<LiveOperationResult> delete_tag(string tagID)
        {
            if (this._client == null)
                return null;

            try
            {
                var tagDeleteRes = await this._client.DeleteAsync(tagID);

                return tagDeleteRes;
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "create_tag");
                throw ex;
            }
        }


       
        /// <summary>
        /// Starts the recursive folder walk at the root listing path. This throws
        /// KeyNotFoundException if initialize has not put the root entry in the index.
        /// </summary>
        public async Task<List<SkyDriveItem>> get_all_subFolder()
        {
            List<SkyDriveItem> res = await get_all_subFolder(this._folderIndexList[SkyDriveProxy.RootName].Path, string.Empty);
            return res;
        }

        /// <summary>
        /// Walks the tree depth-first and returns folders only, each followed by all its
        /// descendants. DisplayName is built by joining parent names with slashes: a root folder A
        /// holding B yields "A" and then "A/B". A failed GET at any level yields an empty list for
        /// that subtree instead of an error, and each folder costs one request.
        /// </summary>
        public async Task<List<SkyDriveItem>> get_all_subFolder(string parentFolderPath, string parentDisplayName)
        {
            List<SkyDriveItem> folderSpecList = new List<SkyDriveItem>();
            LiveOperationResult result = null;

            if (this._client == null)
                return folderSpecList;
            try
            {
                result = await this._client.GetAsync(parentFolderPath);
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "get_all_subFolder-1");
            }
            if (result == null)
                return folderSpecList;

            var data = result.Result["data"] as List<object>;
            LogWriter<SkyDriveProxy>.log_info("GetItemsCompleted Successful", "get_all_subFolder");
            int count = 0;
            int totalSize = 0;
            Dictionary<string, SkyDriveItem> iconItemList = new Dictionary<string, SkyDriveItem>();
            foreach (var obj in data)
            {
                var fileInfo = obj as IDictionary<string, object>;

                if (fileInfo != null)
                {
                    SkyDriveItem skyItem = new SkyDriveItem(fileInfo);
                    LogWriter<SkyDriveProxy>.log_info(String.Format("[{0}] Get Item {1}", count++, skyItem.Name), "InitializeImp");
                    totalSize += skyItem.Size;
                    if (String.IsNullOrEmpty(parentDisplayName))
                        skyItem.DisplayName = skyItem.Name;
                    else
                        skyItem.DisplayName = String.Format("{0}/{1}", parentDisplayName, skyItem.Name);
                    // Files are skipped but still counted in the log index.
                    if (skyItem.IsFolder)
                    {
                        folderSpecList.Add(skyItem);
                        var subFolderSpecList = await get_all_subFolder(skyItem.Id + "/files", skyItem.DisplayName);
                        folderSpecList.AddRange(subFolderSpecList);
                    }
                    
                }
            }

            return folderSpecList;
        }



        /// <summary>
        /// Lists only the direct non-folder children of one path, with no recursion, and sets
        /// DisplayName as get_all_subFolder does. A failed GET returns an empty list.
        /// </summary>
        public async Task<List<SkyDriveItem>> get_all_files(string parentFolderPath, string parentDisplayName)
        {
            List<SkyDriveItem> folderSpecList = new List<SkyDriveItem>();

            if (this._client == null)
                return folderSpecList;

            LiveOperationResult result = null;
            try
            {
                result = await this._client.GetAsync(parentFolderPath);
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "get_all_subFolder-1");
            }
            if (result == null)
                return folderSpecList;

            var data = result.Result["data"] as List<object>;
            LogWriter<SkyDriveProxy>.log_info("GetItemsCompleted Successful", "get_all_subFolder");
            var index = 0;
            int totalSize = 0;
            Dictionary<string, SkyDriveItem> iconItemList = new Dictionary<string, SkyDriveItem>();
            foreach (var obj in data)
            {
                var fileInfo = obj as IDictionary<string, object>;

                if (fileInfo != null)
                {
                    SkyDriveItem skyItem = new SkyDriveItem(fileInfo);
                    LogWriter<SkyDriveProxy>.log_info(String.Format("[{0}] Get Item {1}", index++, skyItem.Name), "InitializeImp");
                    totalSize += skyItem.Size;
                    
                    if (String.IsNullOrEmpty(parentDisplayName))
                        skyItem.DisplayName = skyItem.Name;
                    else
                        skyItem.DisplayName = String.Format("{0}/{1}", parentDisplayName, skyItem.Name);
                    if (!skyItem.IsFolder)
                    {
                        folderSpecList.Add(skyItem);                        
                    }

                }
            }
                       

            return folderSpecList;
        }


        /// <summary>
        /// POSTs the new folder name under curFolderItem's ID. Returns true once the response
        /// parses into a SkyDriveItem; the created item itself is not returned. A duplicate name or
        /// any other failure is logged and returns false.
        /// </summary>
        public async Task<Boolean> create_folder(SkyDriveItem curFolderItem, string createFolder)
        {

            bool res = false;
            if (this._client == null)
                return res;
            var createObject = new Dictionary<string, object>();

            createObject.Add("name", createFolder);
            string parentID = curFolderItem.Id;
            LiveOperationResult op_res = null;
            try
            {
                op_res = await this._client.PostAsync(parentID, createObject);
                LogWriter<SkyDriveProxy>.log_info("completed with result : " + (op_res == null ? String.Empty : op_res.RawResult), "create_folder");

                SkyDriveItem newFolderItem = new SkyDriveItem((IDictionary<string, Object>)op_res.Result);
                string id = newFolderItem.Id;
                string name = newFolderItem.Name;

                newFolderItem.DisplayName = String.Format("{0}/{1}", newFolderItem.DisplayName, createFolder);

                res = true;
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "create_folder");
            }



            return res;
        }

        /// <summary>
        /// Deletes the folder by ID. Returns true as soon as DeleteAsync completes and false on any
        /// exception; the log tag names get_all_subFolder.
        /// </summary>
        public async Task<Boolean> delete_folder(SkyDriveItem curFolder)
        {            
            bool res = false;
            if (this._client == null)
                return res;
            try
            {
                var op_res = await this._client.DeleteAsync(curFolder.Id);                
                res = true;
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "get_all_subFolder-1");
            }
            return res;
        }

        /// <summary>
        /// Downloads each direct child of curFolder into targetPCFolder under the child's cloud
        /// name, replacing any existing file. Failures are reported per item through
        /// outputCallback, and the loop moves on to the next item. A failed listing returns without
        /// any callback.
        /// </summary>
        public async Task download_folder(SkyDriveItem curFolder, String targetPCFolder, Action<string> outputCallback = null)
        {
            List<SkyDriveItem> res = new List<SkyDriveItem>();
            if (this._client == null)
                return;
            LiveOperationResult result = null;
            try
            {
                result = await this._client.GetAsync(curFolder.Id + "/files");
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "download_folder-1");
            }
            if (result == null)
                return;

            var data = result.Result["data"] as List<object>;
            LogWriter<SkyDriveProxy>.log_info("GetItemsCompleted Successful", "download_folder");
            LiveDownloadOperationResult operationResult = null;
            foreach (var obj in data)
            {
                var fileInfo = obj as IDictionary<string, object>;
                SkyDriveItem skyItem = new SkyDriveItem(fileInfo);
                Stream fileStream = null;
                try
                {
                    var path = skyItem.Id + "/content";
                    operationResult = await this._client.DownloadAsync(path);
                    if (operationResult.Stream != null)
                    {
                        string itemName = skyItem.Name;
                        // Names that are empty, "." or "..", or that contain directory parts
                        // (where Path.GetFileName would differ from the name) are rejected, so the
                        // written file is always a direct child of targetPCFolder.
                        if (String.IsNullOrEmpty(itemName) || itemName == "." || itemName == ".." || itemName != Path.GetFileName(itemName))
                            throw new InvalidDataException(String.Format("Invalid file name: {0}", itemName));
                        string filePath =  String.Format("{0}\\{1}", targetPCFolder, itemName);
                        if (File.Exists(filePath))
                        {
                            // A failed delete is ignored; FileMode.Create below truncates an
                            // existing file anyway.
                            try { File.Delete(filePath); } catch { }
                        }
                        fileStream = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                                                
                        await operationResult.Stream.CopyToAsync(fileStream);
                    }
                }
                catch(Exception ex)
                {
                    outputCallback?.Invoke(String.Format(@"[download {0} failed]{1}", skyItem.Name, ex.Message));
                }
                finally
                {
                    if (fileStream != null)
                    {
                        fileStream.Close();
                        fileStream = null;
                    }
                    // operationResult keeps its value across iterations, so this may close a
                    // stream from an earlier item that was already closed.
                    if (operationResult != null && operationResult.Stream != null)
                    {
                        operationResult.Stream.Close();
                    }
                }
            }            

            return;
        }

        /// <summary>
        /// Uploads only the top-level files of pcFolderPath, not its subdirectories, into curFolder
        /// with overwrite. Each success or failure is reported through outputCallback. A missing
        /// directory or client returns silently.
        /// </summary>
        public async Task upload_folder(SkyDriveItem curFolder, String pcFolderPath, Action<string> outputCallback = null)
        {   
            
            if (this._client == null)
                return;
            

            if (!Directory.Exists(pcFolderPath))
                return;
            string[] files = Directory.GetFiles(pcFolderPath);
            foreach (string filePath in files)
            {
                Stream stream = null;
                try
                {
                    FileInfo fileInfo = new FileInfo(filePath);
                    string fileName = Path.GetFileName(fileInfo.Name);
                    // Opened with FileShare.Read, so other readers can keep the file open during
                    // the upload; the stream is closed in finally.
                    stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                    LiveOperationResult opRes = await this._client.UploadAsync(curFolder.Id, fileName, stream, Microsoft.Live.OverwriteOption.Overwrite);

                    if (outputCallback != null)
                        outputCallback(String.Format(@"{0} is uploaded", fileInfo.Name));
                }
                catch (Exception ex)
                {                    
                    if(outputCallback != null)
                        outputCallback(String.Format(@"[{0}'s Error]{1}", filePath, ex.Message));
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
        }


        /// <summary>
        /// Returns every direct child of curFolder, files and folders alike, without setting
        /// DisplayName. A failed GET returns an empty list.
        /// </summary>
        public async Task<List<SkyDriveItem>> GetItems(SkyDriveItem curFolder)
        {
            List<SkyDriveItem> output = new List<SkyDriveItem>();
            if (this._client == null)
                return output;

            LiveOperationResult opResult = null;
            var path = curFolder.Id + "/files";
            try
            {
                opResult = await this._client.GetAsync(path);
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "download_folder-1");
            }
            if (opResult == null)
                return output;

            var data = opResult.Result["data"] as List<object>;
            LogWriter<SkyDriveProxy>.log_info("GetItemsCompleted Successful", "download_folder");
            Dictionary<string, SkyDriveItem> iconItemList = new Dictionary<string, SkyDriveItem>();
            foreach (var obj in data)
            {
                var fileInfo = obj as IDictionary<string, object>;
                SkyDriveItem skyItem = new SkyDriveItem(fileInfo);               
                output.Add(skyItem);
                
            }

            return output;
        }
        
         /// <summary>
         /// PUTs updateContent to curItem and rebuilds the item from the response, carrying the
         /// caller's DisplayName over. Only a Boolean is returned, and, unlike the other overload,
         /// the local database is not touched.
         /// </summary>
         public async Task<Boolean> set_properties(SkyDriveItem curItem, IDictionary<string, object> updateContent)
        {
           
            bool res = false;
            if (this._client == null)
                return res;
            var path = curItem.Id;
            LiveOperationResult opRes = null;
            var curDisplayName = curItem.DisplayName;
            try
            {
                opRes = await this._client.PutAsync(path, updateContent);
                LogWriter<SkyDriveProxy>.log_info("completed with result : " + (opRes == null ? String.Empty : opRes.RawResult), "create_folder");

                SkyDriveItem realItem = new SkyDriveItem((IDictionary<string, Object>)opRes.Result);
                string id = realItem.Id;
                string name = realItem.Name;

                realItem.DisplayName = curDisplayName;
                res = true;
            }
            catch (Exception ex)
            {
                LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "set_properties");
            }

            return res;
        }

         /// <summary>
         /// Returns "" until the proxy is initialized. It fetches the quota and, when each field
         /// parses, updates the stored total and available byte counts; otherwise the previous
         /// values are kept. The text reports available bytes in GB, available as a percentage of
         /// the total, and the total in GB. For example, a quota of 5368709120 with 2684354560
         /// available gives 2.5GB, 50% and 5GB.
         /// </summary>
         internal async Task<String> GetUseSpaceStr()
         {
             if (this.Initialized == false)
                 return "";

             LiveOperationResult opRes = null;
             string output = "";
             var totalStorage = Int64.MinValue;
             var availiableStorage = Int64.MinValue;
             try
             {
                 opRes = await this._client.GetAsync("/me/skydrive/quota");
                 if (Int64.TryParse(opRes.Result["quota"].ToString(), out totalStorage))
                     this._totalStorage = totalStorage;
                 if (Int64.TryParse(opRes.Result["available"].ToString(), out availiableStorage))
                     this._availableStorage = availiableStorage;
             }
             catch (Exception ex)
             {
                 LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "GetUseSpaceStr");
             }

             try
             {
                 Double t = this._totalStorage;
                 Int64 targetStorage = this._availableStorage;
                 // When no quota has ever been read, the zero guard keeps the percentage at 0
                 // instead of NaN.
                 Double percentage = t == 0 ? 0 : Math.Round(((Double)targetStorage/t) * 100, 2);
                 
                 // Divides three times by 1024 to turn bytes into GiB, then rounds to two
                 // decimals.
                 Double ta = Math.Round(((Double)targetStorage / 1024 / 1024 / 1024), 2);
                 Double tt = Math.Round(t / 1024 / 1024 / 1024, 2);
                 // The three resource strings are concatenated around the placeholders; a missing
                 // resource throws, and the method then returns "".
                 output = String.Format(Application.Current.Resources["STRING_ONE_DRIVE_USED_SPACE0"].ToString() + "{0}GB({1}%)" + Application.Current.Resources["STRING_ONE_DRIVE_USED_SPACE1"].ToString() + "{2}GB" + Application.Current.Resources["STRING_ONE_DRIVE_USED_SPACE2"].ToString(), ta, percentage, tt);
             }
             catch (Exception ex)
             {
                 LogWriter<SkyDriveProxy>.log_error(ex.Message, ex.HResult, "GetUseSpaceStr_2");
                 return "";
             }
             return output;
         }
    }
}
