using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Microsoft.Live;
using SmartClipboardBRIVERIA.CLIP;
using SmartClipboardBRIVERIA.Data;
using SmartClipboardBRIVERIA.SkyDrive;

namespace SmartClipboardBRIVERIA
{
    public partial class App : Application
    {
        public static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SmartClipboardBRIVERIA");
        /// <summary>Where SQLiteDB keeps the database; ConfigHelper's files sit beside it.</summary>
        public static readonly string SQLiteDBFolderPath = Path.Combine(AppDataFolder, "DB");
        public static readonly string AppDropDownTempFileFolder = Path.Combine(AppDataFolder, "DragDrop");
        /// <summary>This device's MAC address with "-" between the bytes, as file names need.</summary>
        public static string MacAddress = string.Empty;
        public static string LastLogonAccount = string.Empty;
        /// <summary>How many clipboard updates to ignore: the program's own pastes.</summary>
        public static int SkipCount;
        public static SkyDriveProxy SkyDriveProxy;
        public static CloudDataSyncAgent CloudDataSyncAgent;
        public static UIHelper UIHelper;
        public static readonly Dictionary<string, CloudRequest> SendRecordList = new Dictionary<string, CloudRequest>();
        public static readonly object SendListLock = new object();
        public static readonly Dictionary<string, ClipboardItemViewModel> GlobalDeleteList = new Dictionary<string, ClipboardItemViewModel>();
        public static Action<object, int> GlobalDeleteCountChangeNotify;

        private LiveAuthClient _authClient;
        private MainWindowMaster _mainWindow;
        // Read from the settings file at start and written back at exit.
        private string _password;
        private bool _autoLogin;
        private bool _neverShowWelcome;
        private bool _firstTimeLogginOneDrive;
        private CurKeyBoardTarget _hotKey;

        /// <summary>Made anew when it was set to null, as CloudDataSyncAgent does to renew the session.</summary>
        public LiveAuthClient AuthClient
        {
            get
            {
                if (_authClient == null)
                    _authClient = new LiveAuthClient(Constants.ClientId);
                return _authClient;
            }
            set { _authClient = value; }
        }

        public bool NotEnoughSpace { get; set; }

        public MainWindowMaster GetRealMainWindow()
        {
            return _mainWindow;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Directory.CreateDirectory(SQLiteDBFolderPath);
            Directory.CreateDirectory(AppDropDownTempFileFolder);
            MacAddress = Util.GetMacAddress().Replace(":", "-");
            if (!ConfigHelper.read_smartClipboard_config(out LastLogonAccount, out _password, out _autoLogin, out _neverShowWelcome, out _firstTimeLogginOneDrive, out _hotKey) || _hotKey == null)
                _hotKey = new CurKeyBoardTarget();
            new cls_lang();
            UIHelper = new UIHelper();
            CloudDataSyncAgent = new CloudDataSyncAgent();
            CloudDataSyncAgent.start();
            _mainWindow = new MainWindowMaster();
            MainWindow = _mainWindow;
            _mainWindow.Show();
            sign_in();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (CloudDataSyncAgent != null)
                CloudDataSyncAgent.Dispose();
            // The full write drops the window position, and on the first run the window could not save it on closing: write it after.
            ConfigHelper.write_smartClipboard_config(LastLogonAccount, _password, _autoLogin, _neverShowWelcome, _firstTimeLogginOneDrive, _hotKey);
            ConfigHelper.write_smartClipboard_windows_config(_mainWindow.Left, _mainWindow.Top, _mainWindow.Height);
            base.OnExit(e);
        }

        /// <summary>Signs in, then hands the session to a new SkyDriveProxy whose callbacks reach the main window.</summary>
        private async void sign_in()
        {
            try
            {
                LiveLoginResult login = await AuthClient.InitializeAsync();
                if (login == null || login.Session == null)
                {
                    LogWriter<App>.log_info("No session: the program works without the cloud", "sign_in");
                    return;
                }
                SkyDriveProxy proxy = new SkyDriveProxy(login.Session);
                proxy.InitializedUserInfo = sender =>
                {
                    // Rows saved before sign-in get the account, or the list, which shows the account's rows, would lose them.
                    DBProvider.Instance(DBProvider.DBType.SQLite).update_item_userName();
                    Dispatcher.BeginInvoke(new Action(() => _mainWindow.load_items()));
                };
                proxy.InitializedCompleted = (sender, succeeded) =>
                {
                    if (!succeeded)
                        return;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Items bound before the proxy was ready asked for no upload or download: bind them again.
                        _mainWindow.load_items();
                        _mainWindow.show_used_space();
                    }));
                };
                proxy.SyncDownNotifyEvent = (deviceUniqueID, macAddress) => Dispatcher.BeginInvoke(new Action(() => _mainWindow.put_item(deviceUniqueID, macAddress)));
                proxy.LocalItemNotFoundOnCloudEvent = (deviceUniqueID, macAddress) => Dispatcher.BeginInvoke(new Action(() => _mainWindow.remove_item(deviceUniqueID, macAddress)));
                proxy.LiveConnectExErrorNotifyEvent = (sender, ex) =>
                {
                    LogWriter<App>.log_error(ex.ErrorCode + ": " + ex.Message, ex.HResult, "LiveConnectExErrorNotifyEvent");
                    if (ex.ErrorCode == Constants.ERRORCODE_ACCESS_TOKEN_EXPIRED)
                        renew_session();
                };
                SkyDriveProxy = proxy;
                proxy.initialize();
            }
            catch (Exception ex)
            {
                LogWriter<App>.log_error(ex.Message, ex.HResult, "sign_in");
            }
        }

        /// <summary>Gets a new session the way CloudDataSyncAgent.refresh_access_token does.</summary>
        private async void renew_session()
        {
            try
            {
                AuthClient = null;
                LiveLoginResult login = await AuthClient.InitializeAsync();
                if (login != null && login.Session != null && SkyDriveProxy != null)
                    SkyDriveProxy.SetSession(login.Session);
            }
            catch (Exception ex)
            {
                LogWriter<App>.log_error(ex.Message, ex.HResult, "renew_session");
            }
        }
    }
}
