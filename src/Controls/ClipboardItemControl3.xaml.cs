/*
 * Shows one clipboard history entry, bound to a ClipboardItemViewModel, and handles the buttons on
 * it. Attached properties push time, date, source text and image values into child TextBlocks,
 * Labels and Images. The image callback also fills in the sibling format and size labels. When a
 * new non-deleted model arrives as DataContext, it is handed to App.UIHelper to create a request.
 * The stop, favorite, delete and download handlers change the model's DBStatus, write the change
 * to the SQLite store through DBProvider, and refresh the main window's collection on the
 * dispatcher. They also cancel or start cloud work, through App.SendRecordList under
 * App.SendListLock or on background threads, and a drag on the content button exports the item
 * through a temp file and a drag-drop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Management;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows.Navigation;
using System.IO;
using Microsoft.Win32;
using Microsoft.Live;
using System.Windows.Media.Imaging;
using SmartClipboardBRIVERIA.Data;
using SmartClipboardBRIVERIA.Models;

namespace SmartClipboardBRIVERIA.Controls
{
    public partial class ClipboardItemControl3 : UserControl
    {
        /// <summary>
        /// Attached to a TextBlock in the template. OnCreatedTimeChanged copies each new value into
        /// that TextBlock's Text, so binding this property is what fills in the visible time. The
        /// default is an empty string.
        /// </summary>
        public static readonly DependencyProperty CreatedTimeProperty =
                        DependencyProperty.RegisterAttached(
                        "CreatedTime",// name of property
                        typeof(string),// type of Attachee
                        typeof(ClipboardItemControl3),// type of owner

                        new UIPropertyMetadata("", OnCreatedTimeChanged)
                );

        /// <summary>
        /// Works like CreatedTime, but targets a Label. Each new value becomes the Label's Content,
        /// and the default is an empty string.
        /// </summary>
        public static readonly DependencyProperty CreatedDateProperty =
            DependencyProperty.RegisterAttached(
                // name of property
                "CreatedDate",
                // type of Attachee
                typeof(string),
                // type of owner
                typeof(ClipboardItemControl3),
                new UIPropertyMetadata("", OnCreatedDateChanged));

        /// <summary>
        /// No default value is given, so the default is null. OnImageChanged sets the Image's
        /// Source and also updates the format and size Labels that share the Image's parent Grid.
        /// </summary>
        public static readonly DependencyProperty ImageProperty =
            DependencyProperty.RegisterAttached(
                // name of property
                "Image",
                // type of Attachee
                typeof(BitmapFrame),
                // type of owner
                typeof(ClipboardItemControl3),
                new PropertyMetadata(OnImageChanged));

                /// <summary>
                /// Attached to a TextBlock. OnSourceChanged copies each new value into Text, and
                /// the default is string.Empty.
                /// </summary>
                public static readonly DependencyProperty SourceProperty =
                     DependencyProperty.RegisterAttached(
                         // name of property
                         "Source",
                         // type of Attachee
                         typeof(String),
                         // type of owner
                         typeof(ClipboardItemControl3),
                         new UIPropertyMetadata(string.Empty,
                             OnSourceChanged));
        
        /// <summary>
        /// Attached to the control itself rather than to a child element. The default is
        /// string.Empty.
        /// </summary>
        public static readonly DependencyProperty FilterForSearchProperty =
            DependencyProperty.RegisterAttached("FilterForSearch",
                typeof(string),
                typeof(ClipboardItemControl3),
                new UIPropertyMetadata(string.Empty,
                    OnFilterChanged));

        /// <summary>
        /// A plain (non-attached) dependency property of this control, with a default of false. The
        /// CLR wrapper is InternetConnected below.
        /// </summary>
        public static readonly DependencyProperty InternetConnectedProperty =
                           DependencyProperty.Register("InternetConnected", typeof(Boolean), typeof(ClipboardItemControl3),
                           new PropertyMetadata(false, OnInternetConnectedChanged));

        private static readonly string sourceUrl_Keyword = "SOURCE_URL";
        /// <summary>
        /// A regex pattern that captures the run of non-whitespace characters after "SourceURL:" in
        /// a named group, whose name is taken from sourceUrl_Keyword.
        /// </summary>
        private static readonly string sourceString = string.Format("SourceURL:(?<{0}>[^\\s]+)", sourceUrl_Keyword);

        /// <summary>
        /// The press position relative to the window, taken from GetPosition(null).
        /// PreviewMouseMove compares against it to tell a drag from a click.
        /// </summary>
        Point _startPoint;
        /// <summary>
        /// Created on the first download click and then reused, so later clicks only overwrite the
        /// extension, filter, file name and, when a saved folder exists, the initial directory.
        /// </summary>
        Microsoft.Win32.SaveFileDialog _dlg;
        /// <summary>
        /// Assigned fresh on each confirmed download and passed to do_download_file.
        /// </summary>
        private CancellationToken _itemDownloadCancelToken;
        /// <summary>
        /// Created lazily on the first confirmed download and reused for all later downloads from
        /// this control.
        /// </summary>
        private IProgress<LiveOperationProgress> _itemDownloadProgressHandler;
   
        /// <summary>
        /// Typed accessor for XAML attached-property syntax. It only accepts TextBlock, the one
        /// target type that OnCreatedTimeChanged acts on.
        /// </summary>
        public static string GetCreatedTime(TextBlock d)
        {
            return (string)d.GetValue(CreatedTimeProperty);
        }

        public static void SetCreatedTime(TextBlock d, string value)
        {
             d.SetValue(CreatedTimeProperty, value);
        }

        /// <summary>
        /// Ignores any target that is not a TextBlock. The "as string" cast turns a non-string
        /// value into null, which clears the text.
        /// </summary>
        private static void OnCreatedTimeChanged(DependencyObject sender,
        DependencyPropertyChangedEventArgs e)
        {
            TextBlock target = sender as TextBlock;
            if (target != null)
            {
                target.Text = e.NewValue as string;
            }
        }

        /// <summary>
        /// Typed accessors for the CreatedDate attached property. They only accept Label, matching
        /// the target type of OnCreatedDateChanged.
        /// </summary>
        public static string GetCreatedDate(Label d)
        {
            return (string)d.GetValue(CreatedDateProperty);
        }

        public static void SetCreatedDate(Label d, string value)
        {
            d.SetValue(CreatedDateProperty, value);
        }

        /// <summary>
        /// Ignores any target that is not a Label. Content receives the string, or null if the new
        /// value is not a string.
        /// </summary>
        private static void OnCreatedDateChanged(DependencyObject sender,
        DependencyPropertyChangedEventArgs e)
        {
            Label target = sender as Label;
            if (target != null)
            {
                target.Content = e.NewValue as string;
            }
        }

        /// <summary>
        /// Typed accessors for the Image attached property, restricted to Image elements.
        /// </summary>
        public static BitmapFrame GetImage(Image d)
        {
            return (BitmapFrame)d.GetValue(ImageProperty);
        }

        public static void SetImage(Image d, BitmapFrame value)
        {
            d.SetValue(ImageProperty, value);
        }

        /// <summary>
        /// After setting Source, the callback continues only when the Image's direct parent is a
        /// Grid. It then walks that Grid's children and fills the Labels named imageFormat and
        /// imageWH from the frame, or empties both when the frame is null. Labels with other names
        /// are left untouched.
        /// </summary>
        private static void OnImageChanged(DependencyObject sender,
        DependencyPropertyChangedEventArgs e)
        {
            Image target = sender as Image;
            if (target == null)
                return;
            
            BitmapFrame bmpFrame = e.NewValue as BitmapFrame;
            target.Source = bmpFrame; 
            
            Grid grid = target.Parent as Grid;
            if (grid == null)
                return;

            foreach (FrameworkElement child in grid.Children)
            {
                // Children are matched by exact runtime type name, so a subclass of Label with a
                // different type name is skipped just like a non-Label.
                if (child == null ||
                    child.GetType().Name != "Label") continue;

                Label lb = (Label)child;

                // A cleared image empties both of its labels.
                if (bmpFrame == null && (child.Name == "imageFormat" || child.Name == "imageWH"))
                {
                    lb.Content = string.Empty;
                    continue;
                }

                if (child.Name == "imageFormat")
                {
                    // Upper-cases the last three characters of the decoder's MIME type string. For
                    // a string ending in "png", the label reads "PNG file".
                    string format = bmpFrame.Decoder.CodecInfo.MimeTypes;
                    lb.Content = format.Substring(format.Length - 3).ToUpper() + " file";
                    continue;
                }
                else if (child.Name == "imageWH")
                {
                    // Width and Height are in device-independent units, and the int cast
                    // truncates. For example, 300.6 by 200.2 is shown as "300 x 200".
                    lb.Content = (int)bmpFrame.Width + " x " + (int)bmpFrame.Height;
                    continue;
                }
            }
        }

        /// <summary>
        /// Typed accessors for the Source attached property, restricted to TextBlock.
        /// </summary>
        public static string GetSource(TextBlock d)
        {
            return (string)d.GetValue(SourceProperty);
        }

        public static void SetSource(TextBlock d, string value)
        {
            d.SetValue(SourceProperty, value);
        }

        /// <summary>
        /// Same pattern as OnCreatedTimeChanged: only a TextBlock target is updated, and a
        /// non-string value is written as null.
        /// </summary>
        private static void OnSourceChanged(DependencyObject sender,
        DependencyPropertyChangedEventArgs e)
        {
            TextBlock target = sender as TextBlock;
            if (target != null)
            {
                target.Text = e.NewValue as string;
            }
        }

        /// <summary>
        /// Typed accessors for FilterForSearch. Unlike the other attached properties, this one is
        /// read from and written to the control itself.
        /// </summary>
        public static string GetFilterForSearch(ClipboardItemControl3 d)
        {
            return (string)d.GetValue(FilterForSearchProperty);
        }

        public static void SetFilterForSearch(ClipboardItemControl3 d, string value)
        {
            d.SetValue(FilterForSearchProperty, value);
        }

        private static void OnFilterChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            TextBlock target= (sender as ClipboardItemControl3).textBlock;
        }


        /// <summary>
        /// CLR wrapper for InternetConnectedProperty. The getter unboxes the stored value, whose
        /// default is false.
        /// </summary>
        public bool InternetConnected
        {
            get { return (Boolean)GetValue(InternetConnectedProperty); }
            set { SetValue(InternetConnectedProperty, value); }
        }

        private static void OnInternetConnectedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// A bubbling routed event registered under the name "OnDel". When it is raised from this
        /// control, handlers on ancestor elements such as the hosting list also receive it.
        /// </summary>
        public static readonly RoutedEvent DeleteEvent = EventManager.RegisterRoutedEvent("OnDel", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ClipboardItemControl3));

        // Provide CLR accessors for the event
        public event RoutedEventHandler OnDel { add { AddHandler(DeleteEvent, value); } remove { RemoveHandler(DeleteEvent, value); } }

        /// <summary>
        /// If InitializeComponent throws, the message is shown in a message box and construction
        /// still continues on to the handler wiring below.
        /// </summary>
        public ClipboardItemControl3()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            this.Loaded += ClipboardItemControl_Loaded;
            
            this.DataContextChanged += ClipboardItemControl_DataContextChanged;

            // These are tunneling Preview events, so the control sees a double-click, press or
            // move before the button handles it. The press records the start point and time, the
            // move may start a drag, and the double-click opens the preview or a link.
            buttonContent.PreviewMouseDoubleClick += buttonContent_Click;
            buttonContent.PreviewMouseLeftButtonDown += buttonContent_PreviewMouseLeftButtonDown;
            buttonContent.PreviewMouseMove += buttonContent_PreviewMouseMove;
           
        }

        /// <summary>
        /// The time of the most recent left-button press on the content button. A drag only starts
        /// once 300 ms have passed since this moment.
        /// </summary>
        DateTime _enterPreviewMouseLeftButtonDownDT = DateTime.Now;

        private void ClipboardItemControl3_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Fires on every rebind, including when a list container is given a new item. Null, any
        /// non-view-model value and items already marked DELETED are ignored; anything else goes to
        /// CreateRequest.
        /// </summary>
        private void ClipboardItemControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ClipboardItemViewModel model = e.NewValue as ClipboardItemViewModel;
            if (model == null) return;
            if (model.DBStatus == DBStatus.DELETED) return;

            CreateRequest(model);
        }

        /// <summary>
        /// Does nothing when App.UIHelper has not been set. Otherwise the request itself is built
        /// by UIHelper.CreateRequest.
        /// </summary>
        private void CreateRequest(ClipboardItemViewModel model)
        {
            if (App.UIHelper != null)
            {
                App.UIHelper.CreateRequest(model);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke runs refresh_display on the UI thread and blocks the caller until it
        /// finishes. Nothing happens if GetRealMainWindow returns null, and exceptions, including
        /// those rethrown from inside the delegate, are logged rather than propagated.
        /// </summary>
        private void InvokeRefreshUI()
        {
            try
            {
                Application.Current.Dispatcher.Invoke(delegate
                {
                    MainWindowMaster win = ((App)Application.Current).GetRealMainWindow();
                    if (win == null) return;
                    win.refresh_display();
                });
            }
            catch (Exception ex)
            {
                LogWriter<ClipboardItemControl3>.log_error(ex.Message, ex.HResult, "InvokeRefreshUI");
            }
        }
      
        private void ClipboardItemControl_Loaded(object sender, RoutedEventArgs e)
        {
        }
       
        /// <summary>
        /// Marks the bound model DELETED and then looks for its pending send in App.SendRecordList.
        /// If an entry is found, it is flagged FAILURE and its token source is cancelled. If no
        /// entry exists under the key, nothing is cancelled, but the model still stays DELETED.
        /// </summary>
        private void buttonStop__Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                ClipboardItemViewModel model = this.DataContext as ClipboardItemViewModel;

                if (model == null) return;

                model.DBStatus = DBStatus.DELETED;

                // App.SendListLock guards App.SendRecordList. delete_item takes the same lock
                // before its own lookup, so every access to the list should go through it.
                lock (App.SendListLock)
                {
                    CloudRequest request = null;
                    // An upload is listed under its file name until the cloud gives it a file id.
                    if (App.SendRecordList.TryGetValue(string.IsNullOrEmpty(model.FileID) ? model.GetFileName(false) : model.FileID, out request))
                    {
                        request.OperationState = OperationState.FAILURE;
                        request.CancellationTokenSource.Cancel();
                    }
                }
            }
        }

        private void buttonPending__Click(object sender, MouseButtonEventArgs e)
        {
            lock (this)
            {
                ClipboardItemViewModel model = this.DataContext as ClipboardItemViewModel;

                if (model == null) return;
            }
        }

        private void buttonUploadStatus_Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                ClipboardItemViewModel model = this.DataContext as ClipboardItemViewModel;

                if (model == null) return;
            }
        }

        /// <summary>
        /// Only an item in the FAILURE state is retried, through model.do_refresh(). The WAIT,
        /// PROCESSING and COMPLETED states fall through without any action.
        /// </summary>
        private void buttonResume_Click(object sender, MouseButtonEventArgs e)
        {
            lock (this)
            {
                ClipboardItemViewModel model = this.DataContext as ClipboardItemViewModel;
                
                if (model == null) return;

                switch (model.OperationState)
                {
                    case OperationState.FAILURE:
                        model.do_refresh();
                        break;
                    case OperationState.WAIT:
                        break;
                    case OperationState.PROCESSING:
                        break;
                    case OperationState.COMPLETED:
                        break;
                }
            }
        }

        /// <summary>
        /// Swaps the loading indicator for the resume and stop buttons. This handler does not look
        /// at the DataContext.
        /// </summary>
        private void buttonLoadingDot_Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                this.buttonLoadingDot.Visibility = Visibility.Hidden;
                this.buttonResume.Visibility = Visibility.Visible;
                this.buttonStop.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Toggles favorite status by adding or removing Constants.FAVORITE_Keyword in the
        /// Description. For example, "notes" becomes "notes" followed by the keyword, and a second
        /// click gives "notes" again. The change is pushed to the cloud through UIHelper when
        /// possible, and otherwise stored locally.
        /// </summary>
        private void imageFavorite_Click(object sender, RoutedEventArgs e)
        {
            LogWriter<ClipboardItemControl3>.log_info("enter", "imageFavorite_Click");
            lock (this)
            {
                ClipboardItemViewModel model = this.DataContext as ClipboardItemViewModel;

                if (model == null) return;

                string description = model.Description;
                // Contains and Replace look at the whole string. A keyword anywhere in the
                // description therefore counts as favorite, and every occurrence of it is removed.
                if (description.Contains(Constants.FAVORITE_Keyword))
                {
                    description = description.Replace(Constants.FAVORITE_Keyword, "");
                }
                else
                {
                    description = (model.Description + Constants.FAVORITE_Keyword);
                }
                model.Description = description;
                // Cleared while the change is being applied. It is set back to true only at the
                // end of the local-update branch below.
                model.IsNotFavoriateChanging = false;        

                /* 对于已经上传到云端的记录，只需要修改properties即可 */
                if(App.UIHelper == null || App.UIHelper.DoSyncCloudFavarite(model) == false)
                {
                    // Reached when there is no UIHelper or DoSyncCloudFavarite returned false. An
                    // item that was never uploaded keeps NON_UPLOADED, and any other item is
                    // marked LOCAL_MODIFIED_NOT_UPDATED.
                    if (model.DBStatus != DBStatus.NON_UPLOADED)
                    {
                        model.DBStatus = DBStatus.LOCAL_MODIFIED_NOT_UPDATED;
                    }
                    
                    try
                    {
                        App app = ((App)Application.Current);
                        // Runs synchronously on the UI thread, so the list view's filtering and
                        // sorting see the new description before the database write below.
                        Application.Current.Dispatcher.Invoke(delegate
                        {
                            MainWindowMaster win = app.GetRealMainWindow();
                            if (win != null)
                            {
                                win.DataSource.ClipboardCollectView.Refresh();
                            }
                        });

                        // Only the status column and the description column are written, for the
                        // row identified by DeviceUniqueID and MacAddress. The status is stored as
                        // the enum's integer value.
                        Dictionary<string, string> dict = new Dictionary<string, string>();
                        dict.Add(SQLiteDB.StatusKeyword, ((int)model.DBStatus).ToString());
                        dict.Add(SQLiteDB.DescriptionKeyword, model.Description);
                        DBProvider.Instance(DBProvider.DBType.SQLite).update_item(model.DeviceUniqueID, model.MacAddress, dict);
                    }
                    catch (Exception ex)
                    {
                        LogWriter<ClipboardItemControl3>.log_error(ex.Message, ex.HResult, "imageFavorite_Click");
                    }
                    // Runs even if the refresh or the database update threw, because the catch
                    // above only logs the error.
                    model.IsNotFavoriateChanging = true;
                }

                LogWriter<ClipboardItemControl3>.log_info("quit", "imageFavorite_Click");
            }
        }

        /// <summary>
        /// Toggles DeleteChecked and keeps App.GlobalDeleteList, keyed by DeviceUniqueID, in step
        /// with it. The count notification is sent only when the list actually changes. For
        /// example, with two items checked, unchecking one removes it and notifies a count of 1.
        /// Exceptions from the notification are swallowed.
        /// </summary>
        private void deleteSelect_Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                ClipboardItemViewModel model = this.DataContext as ClipboardItemViewModel;

                if (model == null) return;

                if (model.DeleteChecked == true)
                {
                    model.DeleteChecked = false;

                    if (App.GlobalDeleteList.ContainsKey(model.DeviceUniqueID))
                    {
                        App.GlobalDeleteList.Remove(model.DeviceUniqueID);
                        try
                        {
                            App.GlobalDeleteCountChangeNotify(App.GlobalDeleteList, App.GlobalDeleteList.Count);
                        }
                        catch { }
                    }
                }
                else
                {
                    model.DeleteChecked = true;

                    if (App.GlobalDeleteList.ContainsKey(model.DeviceUniqueID) == false)
                    {
                        App.GlobalDeleteList.Add(model.DeviceUniqueID, model);
                        try
                        {
                            App.GlobalDeleteCountChangeNotify(App.GlobalDeleteList, App.GlobalDeleteList.Count);
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Records where and when the press happened. buttonContent_PreviewMouseMove needs both
        /// values to decide whether a drag has begun.
        /// </summary>
        private void buttonContent_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LogWriter<MainWindowMaster>.log_info("enter", "ListViewItem_PreviewMouseLeftButtonDown");
            _startPoint = e.GetPosition(null);
            _enterPreviewMouseLeftButtonDownDT = DateTime.Now;
            LogWriter<MainWindowMaster>.log_info("quit", "ListViewItem_PreviewMouseLeftButtonDown");
        }

        /// <summary>
        /// A drag starts only while the left button is held and the pointer has moved past the
        /// system minimum drag distance on either axis. At least 300 ms must also have passed since
        /// the press, so a short click that jitters slightly does not start a drag.
        /// </summary>
        private void buttonContent_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;

            LogWriter<MainWindowMaster>.log_info("enter drag drop", "ListViewItem_PreviewMouseMove");
            Point point = e.GetPosition(null);
            if (Math.Abs(point.X - _startPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(point.Y - _startPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                if (DateTime.Now > _enterPreviewMouseLeftButtonDownDT.AddMilliseconds(300))
                {
                    // The ListViewItem ancestor supplies the view model through its own
                    // DataContext. The ListView ancestor is needed so its AllowDrop can be
                    // switched off during the drag. If either ancestor is missing, the move is
                    // only logged.
                    ListViewItem listViewItem = Util.FindParent<ListViewItem>(this);
                    if (listViewItem == null)
                    {
                        LogWriter<ClipboardItemControl3>.log_info("item == null", "buttonContent_Click");
                        return;
                    }

                    ListView listViewClipboardItem = Util.FindParent<ListView>(this);
                    if (listViewClipboardItem == null)
                    {
                        LogWriter<ClipboardItemControl3>.log_info("listViewClipboardItem == null", "buttonContent_Click");
                        return;
                    }

                    ClipboardItemViewModel viewModel = listViewItem.DataContext as ClipboardItemViewModel;

                    if (viewModel == null) return;

                    DataObject dataObj = null;
                    
                    // Only the "txt" type and the four image types produce a drag. Any other
                    // DataType leaves dataObj unused and does nothing.
                    switch (viewModel.DataType.ToLower())
                    {
                        case "txt":
                            {
                                // An HTML document uses "html" both as the temp file extension
                                // and, further down, to choose DataFormats.Html over
                                // DataFormats.Text.
                                string type = viewModel.DataType.ToLower();
                                if (viewModel.IsHtmlDocument)
                                {
                                    type = "html";
                                }

                                // The name is "{DeviceUniqueID}_{MacAddress}.{type}" inside
                                // App.AppDropDownTempFileFolder. For example, id 12 with MAC "AA"
                                // gives "12_AA.txt".
                                string tempFilePath = Path.Combine(App.AppDropDownTempFileFolder,
                                    string.Format(@"{0}_{1}.{2}", viewModel.DeviceUniqueID, viewModel.MacAddress, type));

                                // Any earlier copy is deleted, followed by a 300 ms pause. If the
                                // delete fails, the old file stays, and the Exists check below
                                // skips rewriting it.
                                if (File.Exists(tempFilePath) == true)
                                {
                                    try
                                    {
                                        File.Delete(tempFilePath);
                                        Thread.Sleep(300);
                                    }
                                    catch { }
                                }

                                if (File.Exists(tempFilePath) == false)
                                {
                                    Stream fs = null;
                                    StreamWriter sw = null;

                                    try
                                    {
                                        // FileMode.CreateNew fails if the file already exists.
                                        // Write errors are swallowed, and the drag goes ahead
                                        // either way.
                                        fs = new FileStream(tempFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
                                        sw = new StreamWriter(fs, Encoding.UTF8);
                                        sw.Write(viewModel.TextOri);
                                        sw.Flush();
                                    }
                                    catch
                                    {

                                    }
                                    finally
                                    {
                                        if (sw != null)
                                        {
                                            sw.Close();
                                            sw = null;
                                        }

                                        if (fs != null)
                                        {
                                            fs.Close();
                                            fs = null;
                                        }
                                    }
                                }

                                // The drag data carries the text itself, not the temp file path.
                                dataObj = new DataObject();
                                if (type == "html")
                                {
                                    dataObj.SetData(DataFormats.Html, viewModel.TextOri);
                                }
                                else
                                {
                                    dataObj.SetData(DataFormats.Text, viewModel.TextOri);
                                }

                                // DoDragDrop blocks until the drop ends. Turning AllowDrop off for
                                // that time keeps the item from being dropped back onto its own
                                // list, and AllowDrop is switched on again afterwards.
                                listViewClipboardItem.AllowDrop = false;
                                
                                DragDrop.DoDragDrop(this, dataObj, DragDropEffects.All);

                                ///* 允许自身ListView接受数据 */
                                listViewClipboardItem.AllowDrop = true;

                                return;
                            }
                        case "bmp":
                        case "jpg":
                        case "png":
                        case "gif":
                            {
                                // If UIHelper.GetBitmap returns null, no drag happens. Otherwise
                                // the bitmap is turned into a metafile stream and disposed once
                                // that stream exists.
                                System.Drawing.Bitmap bmp = UIHelper.GetBitmap(viewModel.DeviceUniqueID, viewModel.MacAddress);
                                if (bmp != null)
                                {
                                    dataObj = new DataObject();

                                    MemoryStream stream = Util.MakeMetafileStream(bmp);
                                    bmp.Dispose();
                                    dataObj.SetData(DataFormats.EnhancedMetafile, stream);

                                    String name = viewModel.DataType.ToLower();
                                    // Uses the same naming scheme as the text branch, with the
                                    // image type as the extension.
                                    string tempFilePath = Path.Combine(App.AppDropDownTempFileFolder,
                                        string.Format(@"{0}_{1}.{2}", viewModel.DeviceUniqueID, viewModel.MacAddress, name));

                                    if (File.Exists(tempFilePath) == true)
                                    {
                                        try
                                        {
                                            File.Delete(tempFilePath);
                                            Thread.Sleep(300);
                                        }
                                        catch { }
                                    }

                                    if (File.Exists(tempFilePath) == false)
                                    {
                                        MemoryStream imageStream = null;

                                        try
                                        {
                                            // The stored image bytes are read back from SQLite and
                                            // decoded. They are then re-encoded with an encoder
                                            // picked from the frame's MIME type and saved to the
                                            // temp path. Errors are swallowed, and the stream is
                                            // always disposed.
                                            imageStream = new MemoryStream(DBProvider.Instance(DBProvider.DBType.SQLite).getClipboardItemImageBytes(viewModel.DeviceUniqueID, viewModel.MacAddress));
                                            imageStream.Seek(0, SeekOrigin.Begin);

                                            BitmapFrame bf = BitmapFrame.Create(imageStream);
                                            BitmapEncoder encoder = Util.getBitmapEncoder(bf.Decoder.CodecInfo.MimeTypes);
                                            encoder.Frames.Add(bf);
                                            MainWindowMaster.save_img_to_local(tempFilePath, encoder);
                                        }
                                        catch
                                        {

                                        }
                                        finally
                                        {
                                            if (imageStream != null)
                                            {
                                                imageStream.Dispose();
                                                imageStream = null;
                                            }
                                        }
                                    }
                                    // The file path is added even when writing it failed. Drop
                                    // targets can take either the file or the enhanced metafile
                                    // picture.
                                    dataObj.SetData(DataFormats.FileDrop, new string[] { tempFilePath });

                                    listViewClipboardItem.AllowDrop = false;
                                    
                                    DragDrop.DoDragDrop(this, dataObj, DragDropEffects.All);
                                    
                                    ///* 允许自身ListView接受数据 */
                                    listViewClipboardItem.AllowDrop = true;
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a double-click of the content button. A non-link item opens in the popup of the
        /// nearest ClipboardViewControl, next to its ListViewItem. A web link is launched instead.
        /// </summary>
        private void buttonContent_Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                ClipboardViewControl clipboardViewControl = Util.FindParent<ClipboardViewControl>(this);
                if (clipboardViewControl == null)
                {
                    LogWriter<ClipboardItemControl3>.log_info("control == null", "buttonContent_Click");
                    return;
                }

                ListViewItem listViewItem = Util.FindParent<ListViewItem>(this);
                if (listViewItem == null)
                {
                    LogWriter<ClipboardItemControl3>.log_info("item == null", "buttonContent_Click");
                    return;
                }

                ClipboardItemViewModel viewModel = this.DataContext as ClipboardItemViewModel;

                if (viewModel == null) return;

                String result = viewModel.TextOri;

                /* 更改绑定数据，目的是清除图片内容，然后重新绑定数据 */
                clipboardViewControl.popupListViewItem.DataContext = null;
                clipboardViewControl.popupListViewItem.DataContext = viewModel;
                // For a non-link item, the popup is placed to the left of the ListViewItem, opened
                // and focused. An HTML document is also rendered into webContent after passing
                // through Constants.ParseHtmlRange.
                if (viewModel.IsWebLink == false)
                {
                    clipboardViewControl.popupListViewItem.PlacementTarget = listViewItem;
                    clipboardViewControl.popupListViewItem.Placement = PlacementMode.Left;
                    clipboardViewControl.popupListViewItem.IsOpen = true;
                    clipboardViewControl.popupListViewItem.Focus();
                    if (viewModel.IsHtmlDocument)
                    {
                        /* 显示 */
                        clipboardViewControl.webContent.NavigateToString(Constants.ParseHtmlRange(result));
                    }
                }
                else
                {
                    /* close first */
                    if(clipboardViewControl.popupListViewItem.IsOpen == true)
                    {
                        clipboardViewControl.popupListViewItem.IsOpen = false;
                    }

                    // The text is started as a process only when Constants.IsWebLink accepts it,
                    // and any failure is ignored. Before that, the popup is closed if it was open.
                    try
                    {
                        if (Constants.IsWebLink(result))
                        {
                            Process.Start(result);
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Opens the link's absolute URI through the shell. Marking the event handled stops the
        /// hosting element from also navigating to it.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            lock (this)
            {
                /* Handler for clicked link. */
                try
                {
                    System.Diagnostics.Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                }
                catch { }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Passes the bound model, or null when the DataContext is not a ClipboardItemViewModel, to
        /// UIHelper.PasteItem.
        /// </summary>
        private void buttonCopy_Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                UIHelper.PasteItem(this.DataContext as ClipboardItemViewModel);
            }
        }

        /// <summary>
        /// Hands the model to delete_item along with the nearest ClipboardViewControl ancestor.
        /// That ancestor may be null, and delete_item checks for it.
        /// </summary>
        private void buttonTrashCan_Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                ClipboardItemViewModel viewModel = this.DataContext as ClipboardItemViewModel;

                if (viewModel == null) return;

                delete_item(viewModel, Util.FindParent<ClipboardViewControl>(this));
            }
        }

        /// <summary>
        /// Marks the item deleted, takes it out of the list and has the cloud copy removed; the
        /// trash button and the main window's delete-checked command both use it.
        /// </summary>
        internal static void delete_item(ClipboardItemViewModel viewModel, ClipboardViewControl clipboardViewControl)
        {
            try
            {
                // The shared popup is closed only when it is currently showing this very item.
                if (clipboardViewControl != null)
                {
                    if (clipboardViewControl.popupListViewItem.DataContext == viewModel)
                    {
                        clipboardViewControl.popupListViewItem.IsOpen = false;
                    }
                }
                
                // Captured before the status changes. An empty FileID sends the item down the
                // local branch below, and any other value down the cloud branch.
                bool isLocalData = string.IsNullOrEmpty(viewModel.FileID)== true;

                // The DELETED status is written to the database first. The item is then removed
                // from DataCollection on the UI thread, and the collection view is refreshed.
                viewModel.DBStatus = DBStatus.DELETED;

                /* 记录操作状态到本地数据库 */
                Dictionary<string, string> dict = new Dictionary<string, string>();
                dict.Add(SQLiteDB.StatusKeyword, ((int)viewModel.DBStatus).ToString());
                DBProvider.Instance(DBProvider.DBType.SQLite).update_item(viewModel.DeviceUniqueID, viewModel.MacAddress, dict);
                // Dispatcher.Invoke is synchronous, so a caller on another thread waits until the
                // removal and refresh are done.
                Application.Current.Dispatcher.Invoke(delegate
                {
                    MainWindowMaster win = ((App)Application.Current).GetRealMainWindow();
                    if (win == null) return;
                    win.DataSource.DataCollection.Remove(viewModel);
                    win.DataSource.ClipboardCollectView.Refresh();
                });
                
                // A local item has its pending upload cancelled, looked up by file name under
                // App.SendListLock as in buttonStop__Click. A cloud item instead gets
                // Timer_Sync(false) on a background thread, off the UI thread. The IsBackground
                // flag means that thread does not keep the process alive.
                if (isLocalData)
                {
                    lock (App.SendListLock)
                    {
                        CloudRequest request = null;
                        if (App.SendRecordList.TryGetValue(viewModel.GetFileName(false), out request))
                        {
                            request.CancellationTokenSource.Cancel();
                        }
                    }
                }
                else
                {
                    /* 进行云端同步，需要将云删除 */
                    new Thread(new ThreadStart(delegate
                    {
                        if (App.CloudDataSyncAgent != null)
                        {
                            App.CloudDataSyncAgent.Timer_Sync(false);
                        }
                    })) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex)
            {
                // Every failure in delete_item is logged under the trash button handler's name,
                // whichever caller invoked it.
                LogWriter<ClipboardItemControl3>.log_error(ex.Message, ex.HResult, "buttonTrashCan_Click");
            }
        }

        /// <summary>
        /// Saves a cloud copy of a text, HTML or image item to a file the user picks. The dialog
        /// opens in the remembered download folder when that folder still exists, and on the
        /// Desktop otherwise. Any other DataType returns before the dialog is shown.
        /// </summary>
        private void buttonDownload_Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                ClipboardItemViewModel viewModel = this.DataContext as ClipboardItemViewModel;

                if (viewModel == null) return;

                if (_dlg == null)
                {
                    _dlg = new Microsoft.Win32.SaveFileDialog();
                    _dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                }

                switch (viewModel.DataType.ToLower())
                {
                    case "txt":
                    case "html":
                        {
                            // The extension keeps DataType's original casing. The "html" type also
                            // gets the TXT filter.
                            _dlg.DefaultExt = string.Format(".{0}", viewModel.DataType);
                            _dlg.Filter = "TXT Files (*.txt)|*.txt";
                            // The suggested name is the current time in yyyyMMdd_HH_mm_ss form
                            // plus the type, so each click proposes a different name.
                            _dlg.FileName = string.Format("{0}.{1}", DateTime.Now.ToString("yyyyMMdd_HH_mm_ss"), viewModel.DataType);
                        }
                        break;
                    case "bmp":
                    case "gif":
                    case "png":
                    case "jpg":
                        {
                            _dlg.DefaultExt = string.Format(".{0}", viewModel.DataType);
                            string filter = "";
                            switch (viewModel.DataType.ToLower())
                            {
                                case "bmp":
                                    filter = "BMP Files (*.bmp)|*.bmp";
                                    break;
                                case "gif":
                                    filter = "GIF Files (*.gif)|*.gif";
                                    break;
                                case "png":
                                    filter = "PNG Files (*.png)|*.png";
                                    break;
                                default:
                                    filter = "JPG Files (*.jpg)|*.jpg";
                                    break;

                            }

                            _dlg.Filter = filter;
                            _dlg.FileName = string.Format("{0}.{1}", DateTime.Now.ToString("yyyyMMdd_HH_mm_ss"), viewModel.DataType);
                        }
                        break;
                    default:
                        {
                            return;
                        }
                }

                // The saved folder is used only when it is non-empty and still exists on disk.
                string path = Properties.Settings.Default.STRING_DOWNLOAD_FOLDER;
                if (!String.IsNullOrEmpty(path) && Directory.Exists(path))
                {
                    _dlg.InitialDirectory = path;
                }

                // The branch is entered only when the user confirms the dialog.
                if ((bool)_dlg.ShowDialog())
                {
                    string filePath = _dlg.FileName;
                    if (_itemDownloadProgressHandler == null)
                    {
                        //set the value for progress handler
                        _itemDownloadProgressHandler = new Progress<LiveOperationProgress>((LiveOperationProgress progress) =>
                        {

                        });
                    }
                    // The chosen folder is saved to the settings before the download starts, so it
                    // is remembered even if the download fails.
                    Properties.Settings.Default.STRING_DOWNLOAD_FOLDER = Path.GetDirectoryName(filePath);
                    Properties.Settings.Default.Save();

                    _itemDownloadCancelToken = new CancellationToken();
                    // The new thread only starts the async delegate. After the first await, the
                    // rest of the delegate runs on a thread-pool thread, away from the UI thread.
                    new Thread(new ThreadStart(async delegate
                    {
                        MemoryStream stream = null;
                        try
                        {
                            // The item's FileID identifies the file to fetch. If the download
                            // throws, the error is logged, the stream stays null and nothing is
                            // written.
                            stream = await App.SkyDriveProxy.do_download_file(viewModel.FileID,
                                _itemDownloadCancelToken,
                                _itemDownloadProgressHandler);
                        }
                        catch (Exception ex)
                        {
                            LogWriter<ClipboardItemControl3>.log_error(ex.Message, ex.HResult, "buttonDownload_Click");
                        }
                        if (stream != null)
                        {
                            FileStream fs = null;
                            try
                            {
                                // FileMode.Create overwrites an existing file at the chosen path.
                                // Both the file stream and the downloaded stream are closed in the
                                // finally block.
                                fs = new FileStream(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                                stream.CopyTo(fs);
                                fs.Flush();
                            }
                            catch (Exception ex)
                            {
                                LogWriter<ClipboardItemControl3>.log_error(ex.Message, ex.HResult, "buttonDownload_Click");
                            }
                            finally
                            {
                                if (fs != null)
                                {
                                    fs.Close();
                                    fs = null;
                                }

                                if (stream != null)
                                {
                                    stream.Close();
                                    stream = null;
                                }
                            }
                        }
                    }))
                    { IsBackground = true }.Start();
                }
            }
        }

        private void imageUploading_AnimationCompleted(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Retries the item through do_refresh when its last operation failed or when it was never
        /// uploaded. Any other state is left alone.
        /// </summary>
        private void buttonReSyncSingle_Click(object sender, RoutedEventArgs e)
        {
            lock (this)
            {
                ClipboardItemViewModel viewModel = this.DataContext as ClipboardItemViewModel;

                if (viewModel == null) return;

                OperationState state = viewModel.OperationState;
                if (state == OperationState.FAILURE)
                {
                    viewModel.do_refresh();
                }
                else if (viewModel.IsNonUploaded)
                {
                    viewModel.do_refresh();
                }
            }
        }

    }
}
