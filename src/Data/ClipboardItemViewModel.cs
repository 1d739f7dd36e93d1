/*
 * Holds one clipboard item for the WPF list to bind to, with every stored property set through
 * set_value. set_value keeps a value only when it differs, then raises PropertyChanged for that
 * property and for each computed property read from it, so bindings on IsImage, IsWebLink,
 * IsHtmlDocument, IsNonUploaded and ClientCreatedTime update without fields of their own. The
 * picture is fetched lazily through App.UIHelper, and Dispose hands the item back to
 * UIHelper.Clear. Cloud transfer progress reaches OperationValue through ProgressHandler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Microsoft.Live;
using SmartClipboardBRIVERIA.Models;

namespace SmartClipboardBRIVERIA.Data
{
    /// <summary>One clipboard item as the list shows it.</summary>
    public class ClipboardItemViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>The OS version part of the item's file name: the same on every call, with no "_".</summary>
        private static readonly string OSVersion = Environment.OSVersion.Version.ToString();

        /// <summary>
        /// String fields start empty rather than null, so the computed checks and GetFileName see
        /// text until a setter stores something else.
        /// </summary>
        private string _textOri = string.Empty;
        private string _description = string.Empty;
        private string _webLinkDes = string.Empty;
        private string _fileID = string.Empty;
        private string _dataType = string.Empty;
        private long _createdTicks;
        private long _updatedTicks;
        private DBStatus _dbStatus;
        private string _htmlDisplayText = string.Empty;
        private bool _isMaybeImage;
        private BitmapImage _webLinkImage;
        private BitmapImage _htmlRenderImage;
        private BitmapImage _smallShowImageBrush;
        private bool _isNotFavoriateChanging = true;
        private bool _deleteChecked;
        private OperationState _operationState = OperationState.NOT_STARTED;
        private double _operationValue;
        private string _cloudOperationErrorMsg = string.Empty;

        public ClipboardItemViewModel()
        {
            // Progress<T> captures the synchronization context of the thread that builds it, so
            // progress made on the UI thread updates OperationValue there; a ProgressPercentage of
            // 42.5 becomes an OperationValue of 42.5.
            ProgressHandler = new Progress<LiveOperationProgress>(progress => OperationValue = progress.ProgressPercentage);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public long DBID { get; set; }
        public string Source { get; set; }
        public string DeviceUniqueID { get; set; }
        public string MacAddress { get; set; }
        /// <summary>
        /// Set only by the constructor, so every transfer for this item reports into the same
        /// handler.
        /// </summary>
        public IProgress<LiveOperationProgress> ProgressHandler { get; private set; }

        public string TextOri
        {
            get { return _textOri; }
            // IsWebLink and IsHtmlDocument are both computed from TextOri, so they are announced
            // with it.
            set { set_value(ref _textOri, value, nameof(TextOri), nameof(IsWebLink), nameof(IsHtmlDocument)); }
        }

        public string Description
        {
            get { return _description; }
            set { set_value(ref _description, value, nameof(Description)); }
        }

        public string WebLinkDes
        {
            get { return _webLinkDes; }
            set { set_value(ref _webLinkDes, value, nameof(WebLinkDes)); }
        }

        public string FileID
        {
            get { return _fileID; }
            set { set_value(ref _fileID, value, nameof(FileID)); }
        }

        public string DataType
        {
            get { return _dataType; }
            // IsImage reads DataType, so a changed type announces it too.
            set { set_value(ref _dataType, value, nameof(DataType), nameof(IsImage)); }
        }

        public long CreatedTicks
        {
            get { return _createdTicks; }
            // ClientCreatedTime is computed from CreatedTicks and is announced with it.
            set { set_value(ref _createdTicks, value, nameof(CreatedTicks), nameof(ClientCreatedTime)); }
        }

        public long UpdatedTicks
        {
            get { return _updatedTicks; }
            set { set_value(ref _updatedTicks, value, nameof(UpdatedTicks)); }
        }

        public DBStatus DBStatus
        {
            get { return _dbStatus; }
            // IsNonUploaded is computed from DBStatus and changes with it.
            set { set_value(ref _dbStatus, value, nameof(DBStatus), nameof(IsNonUploaded)); }
        }

        public string HtmlDisplayText
        {
            get { return _htmlDisplayText; }
            set { set_value(ref _htmlDisplayText, value, nameof(HtmlDisplayText)); }
        }

        /// <summary>The row has image bytes: a picture, or a web link's or HTML document's preview picture.</summary>
        public bool IsMaybeImage
        {
            get { return _isMaybeImage; }
            // IsImage also reads this flag, so it is announced alongside DataType's change.
            set { set_value(ref _isMaybeImage, value, nameof(IsMaybeImage), nameof(IsImage)); }
        }

        public BitmapImage WebLinkImage
        {
            get { return _webLinkImage; }
            set { set_value(ref _webLinkImage, value, nameof(WebLinkImage)); }
        }

        public BitmapImage HtmlRenderImage
        {
            get { return _htmlRenderImage; }
            set { set_value(ref _htmlRenderImage, value, nameof(HtmlRenderImage)); }
        }

        /// <summary>The picture, loaded by UIHelper's image thread on first use; a placeholder until then.</summary>
        public BitmapImage SmallShowImageBrush
        {
            get
            {
                // The lazy fill writes the field directly and raises no event; when load_image
                // gives null the field stays null and the next read tries again.
                if (_smallShowImageBrush == null)
                    _smallShowImageBrush = load_image();
                return _smallShowImageBrush;
            }
            // Going through set_value here, unlike the lazy fill, tells bindings about a picture
            // loaded later.
            set { set_value(ref _smallShowImageBrush, value, nameof(SmallShowImageBrush)); }
        }

        /// <summary>A picture item whose bytes are here; a cloud picture not downloaded yet is none.</summary>
        public bool IsImage
        {
            // A null or empty DataType gives false before is_supported_image_type is called, so a
            // row with image bytes but no type is not an image.
            get { return IsMaybeImage && !string.IsNullOrEmpty(DataType) && Constants.is_supported_image_type(DataType); }
        }

        public bool IsWebLink
        {
            get { return Constants.IsWebLink(TextOri); }
        }

        public bool IsHtmlDocument
        {
            get
            {
                string html;
                // Only the bool is used; the extracted HTML is thrown away, and empty text is
                // false without parsing.
                return !string.IsNullOrEmpty(TextOri) && Constants.IsHtmlStr2(TextOri, out html);
            }
        }

        /// <summary>Local work the cloud does not have yet: a new item or a changed favourite.</summary>
        public bool IsNonUploaded
        {
            // Exactly two DBStatus values count as not uploaded; every other status, including a
            // cloud row not downloaded yet, gives false.
            get { return DBStatus == DBStatus.NON_UPLOADED || DBStatus == DBStatus.LOCAL_MODIFIED_NOT_UPDATED; }
        }

        public bool IsNotFavoriateChanging
        {
            get { return _isNotFavoriateChanging; }
            set { set_value(ref _isNotFavoriateChanging, value, nameof(IsNotFavoriateChanging)); }
        }

        public bool DeleteChecked
        {
            get { return _deleteChecked; }
            set { set_value(ref _deleteChecked, value, nameof(DeleteChecked)); }
        }

        public OperationState OperationState
        {
            get { return _operationState; }
            set { set_value(ref _operationState, value, nameof(OperationState)); }
        }

        public double OperationValue
        {
            get { return _operationValue; }
            set { set_value(ref _operationValue, value, nameof(OperationValue)); }
        }

        public string CloudOperationErrorMsg
        {
            get { return _cloudOperationErrorMsg; }
            set { set_value(ref _cloudOperationErrorMsg, value, nameof(CloudOperationErrorMsg)); }
        }

        /// <summary>The local time the item was made; CreatedTicks are UTC ticks.</summary>
        public DateTime ClientCreatedTime
        {
            // Computed on each read with the current time zone; CreatedTicks of zero gives the
            // minimum DateTime shifted to local time.
            get { return new DateTime(CreatedTicks, DateTimeKind.Utc).ToLocalTime(); }
        }

        /// <summary>{DeviceUniqueID}_{OS version}_{MacAddress}.{DataType}, the name the uploader sends and Constants.FilePattern2 reads; fullPath adds the program's folder.</summary>
        public string GetFileName(bool fullPath)
        {
            // string.Format prints a null argument as empty: with DeviceUniqueID "id1", MacAddress
            // "m1" and a null DataType the name is "id1_{OS version}_m1." ending in a bare dot.
            string fileName = string.Format("{0}_{1}_{2}.{3}", DeviceUniqueID, OSVersion, MacAddress, DataType);
            return fullPath ? in_app_folder(fileName) : fileName;
        }

        public void do_refresh()
        {
            // Needs App.UIHelper set; App.OnStartup makes it before the main window, so items
            // built by the window find it.
            App.UIHelper.RefreshClipModel(this);
        }

        public void Dispose()
        {
            // With no UIHelper there is nothing to release, so disposing does nothing.
            if (App.UIHelper != null)
                App.UIHelper.Clear(this);
        }

        // App is a WPF type: the members that name it stay apart, so the rest of this class loads without WPF.
        private static string in_app_folder(string fileName)
        {
            // Files go straight into the application data folder, not its DB or DragDrop
            // subfolders.
            return System.IO.Path.Combine(App.AppDataFolder, fileName);
        }

        private BitmapImage load_image()
        {
            // A null answer leaves SmallShowImageBrush's field empty, so the getter retries on its
            // next read.
            return App.UIHelper == null ? null : App.UIHelper.LoadImage(this);
        }

        /// <summary>Stores a changed value and tells the property's name and those of the properties made from it.</summary>
        private void set_value<T>(ref T field, T value, params string[] propertyNames)
        {
            // Setting the same value again raises no events; for strings this compares text, not
            // references.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            // Copying the handler first means a subscriber leaving between the check and the calls
            // cannot turn it null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null)
                return;
            // One event per name, in the order given, so the property itself is announced before
            // the values computed from it.
            foreach (string propertyName in propertyNames)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
