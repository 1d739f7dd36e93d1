/*
 * Runs the main window and its item list. MainWindowDataSource keeps the items in an
 * ObservableCollection and filters its default view by FilterType. The window fills the list from
 * the store, hooks its message loop for clipboard updates, and turns each capture into a stored
 * row that is put at the top and handed to UIHelper.CreateRequest. App reaches put_item,
 * remove_item, load_items and show_used_space through the dispatcher from SkyDriveProxy callbacks.
 * Checked items gather in App.GlobalDeleteList, whose count the window reports through
 * App.GlobalDeleteCountChangeNotify.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using SmartClipboardBRIVERIA.Controls;
using SmartClipboardBRIVERIA.Data;
using SmartClipboardBRIVERIA.Models;

namespace SmartClipboardBRIVERIA
{
    /// <summary>The items behind the main window, and the view of those that the chosen filter lets through.</summary>
    public class MainWindowDataSource
    {
        public MainWindowDataSource()
        {
            DataCollection = new ObservableCollection<ClipboardItemViewModel>();
            // The default view is shared by every binding on this collection, so they all see this
            // filter.
            ClipboardCollectView = CollectionViewSource.GetDefaultView(DataCollection);
            // The filter runs on added items and on Refresh only; changing FilterType alone does
            // not filter again, so callers refresh afterwards.
            ClipboardCollectView.Filter = item => is_shown((ClipboardItemViewModel)item);
        }

        public ObservableCollection<ClipboardItemViewModel> DataCollection { get; private set; }
        public ICollectionView ClipboardCollectView { get; private set; }
        public ClipboardFilterType FilterType { get; set; }

        private bool is_shown(ClipboardItemViewModel item)
        {
            switch (FilterType)
            {
                case ClipboardFilterType.Text:
                    // HTML documents that are not web links pass here, as do rows with an empty
                    // type.
                    return !Constants.is_supported_image_type(item.DataType) && !item.IsWebLink;
                case ClipboardFilterType.Image:
                    // Only DataType is checked, unlike IsImage, so a picture row whose bytes are
                    // not here yet still passes.
                    return Constants.is_supported_image_type(item.DataType);
                case ClipboardFilterType.Favorite:
                    // A favourite is any row whose Description contains the keyword; a null
                    // Description is never one.
                    return item.Description != null && item.Description.Contains(Constants.FAVORITE_Keyword);
                case ClipboardFilterType.WebLink:
                    return item.IsWebLink;
                default:
                    return true;
            }
        }
    }

    /// <summary>The main window: the item list, its filter, the delete-checked command and the clipboard listener.</summary>
    public partial class MainWindowMaster : Window
    {
        public MainWindowMaster()
        {
            InitializeComponent();
            DataSource = new MainWindowDataSource();
            clipboardViewControl.DataContext = DataSource;
            // Enum values come in declaration order, so index 0 selects All.
            comboBoxFilter.ItemsSource = Enum.GetValues(typeof(ClipboardFilterType));
            comboBoxFilter.SelectedIndex = 0;

            double left, top, height;
            // With no saved position, WPF's own startup placement stays; a height of zero or less
            // keeps the window's default height.
            if (ConfigHelper.read_smartClipboard_windows_config(out left, out top, out height))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
                if (height > 0)
                    Height = height;
            }

            // Callers may report from any thread; BeginInvoke moves the update onto the UI thread.
            // A count of 3 shows "Delete checked (3)" with the button on, and 0 turns it off.
            App.GlobalDeleteCountChangeNotify = (sender, count) => Dispatcher.BeginInvoke(new Action(() =>
            {
                textBlockDeleteCount.Text = string.Format("Delete checked ({0})", count);
                buttonDeleteChecked.IsEnabled = count > 0;
            }));
            // Must follow the assignment above, since load_items calls
            // GlobalDeleteCountChangeNotify without a null check.
            load_items();
        }

        public MainWindowDataSource DataSource { get; private set; }

        /// <summary>Writes a text item of this device where the uploader looks for it.</summary>
        public static void save_text_to_App_folder(string guid, string text)
        {
            try
            {
                // The item only builds the file name, so the file matches GetFileName for the
                // stored row with the same ID, MAC and type; failures are logged, not thrown.
                ClipboardItemViewModel item = new ClipboardItemViewModel { DeviceUniqueID = guid, MacAddress = App.MacAddress, DataType = Constants.SUPPORT_DATA_TXT };
                File.WriteAllText(item.GetFileName(true), text, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                LogWriter<MainWindowMaster>.log_error(ex.Message, ex.HResult, "save_text_to_App_folder");
            }
        }

        public static void save_img_to_local(string path, BitmapEncoder encoder)
        {
            try
            {
                // FileMode.Create replaces any file already at the path.
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    encoder.Save(stream);
                }
            }
            catch (Exception ex)
            {
                LogWriter<MainWindowMaster>.log_error(ex.Message, ex.HResult, "save_img_to_local");
            }
        }

        public void refresh_display()
        {
            DataSource.ClipboardCollectView.Refresh();
            // NotEnoughSpace is read on each refresh, so the warning follows its latest value.
            textBlockStorageWarning.Visibility = ((App)Application.Current).NotEnoughSpace ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Steps aside, so the window that was in front before gets the paste.</summary>
        public void paste_copy_item_action()
        {
            WindowState = WindowState.Minimized;
            Util.SendSystemPasteEvent();
        }

        public void ThisShow()
        {
            Show();
            // Show alone does not restore a minimized window; Activate then brings it to the
            // front.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Activate();
        }

        internal void load_items()
        {
            // Each old item goes through Dispose first, so UIHelper drops it before the list
            // forgets it.
            foreach (ClipboardItemViewModel old in DataSource.DataCollection)
                old.Dispose();
            DataSource.DataCollection.Clear();
            // The checked items are replaced by the reload and lose their check marks.
            App.GlobalDeleteList.Clear();
            App.GlobalDeleteCountChangeNotify(App.GlobalDeleteList, 0);
            List<ClipboardItemViewModel> items;
            // When the read fails the list stays empty.
            if (DBProvider.Instance(DBProvider.DBType.SQLite).get_item_with_count(Constants.DefaultCacheCount, 0, out items))
            {
                foreach (ClipboardItemViewModel item in items)
                    DataSource.DataCollection.Add(item);
            }
        }

        /// <summary>Puts the stored row in the list, in place of the item it updates or at the top.</summary>
        internal void put_item(string deviceUniqueID, string macAddress)
        {
            ClipboardItemViewModel item;
            // A row that is not stored leaves the list as it was.
            if (!DBProvider.Instance(DBProvider.DBType.SQLite).getClipboardItemByID(deviceUniqueID, macAddress, out item))
                return;
            ClipboardItemViewModel old = find_item(deviceUniqueID, macAddress);
            if (old == null)
            {
                DataSource.DataCollection.Insert(0, item);
                return;
            }
            // Replacing at the same index keeps the item's place; the old one is disposed only
            // once it is out of the list.
            DataSource.DataCollection[DataSource.DataCollection.IndexOf(old)] = item;
            old.Dispose();
        }

        internal void remove_item(string deviceUniqueID, string macAddress)
        {
            ClipboardItemViewModel old = find_item(deviceUniqueID, macAddress);
            if (old == null)
                return;
            // Nothing happens when the item is not listed.
            DataSource.DataCollection.Remove(old);
            old.Dispose();
        }

        internal async void show_used_space()
        {
            try
            {
                // App calls this after the proxy reports success, when App.SkyDriveProxy is set;
                // any failure is logged and the old text stays.
                textBlockUsedSpace.Text = await App.SkyDriveProxy.GetUseSpaceStr();
            }
            catch (Exception ex)
            {
                LogWriter<MainWindowMaster>.log_error(ex.Message, ex.HResult, "show_used_space");
            }
        }

        private ClipboardItemViewModel find_item(string deviceUniqueID, string macAddress)
        {
            // Linear scan for the first item with both the same ID and the same MAC address.
            return DataSource.DataCollection.FirstOrDefault(item => item.DeviceUniqueID == deviceUniqueID && item.MacAddress == macAddress);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook is added before the listener is registered, so the first WM_CLIPBOARDUPDATE
            // is not missed.
            HwndSource source = (HwndSource)PresentationSource.FromVisual(this);
            source.AddHook(WndProc);
            if (!Win32.AddClipboardFormatListener(source.Handle))
                LogWriter<MainWindowMaster>.log_error("AddClipboardFormatListener failed", System.Runtime.InteropServices.Marshal.GetLastWin32Error(), "OnSourceInitialized");
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Saved here while the window exists; App.OnExit writes the position again after its
            // full settings write.
            ConfigHelper.write_smartClipboard_windows_config(Left, Top, Height);
            base.OnClosing(e);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // handled stays false and zero is returned, so the window still handles every message
            // as before.
            if (msg == Win32.WM_CLIPBOARDUPDATE)
                capture_clipboard();
            return IntPtr.Zero;
        }

        /// <summary>Keeps what was copied: HTML, else text, else a picture; the program's own pastes are skipped.</summary>
        private void capture_clipboard()
        {
            // One update is dropped per count: with SkipCount at 1 this update is skipped, the
            // count falls to 0, and the next one is kept.
            if (App.SkipCount > 0)
            {
                App.SkipCount--;
                return;
            }
            try
            {
                string text = null;
                if (Clipboard.ContainsData(DataFormats.Html))
                    text = Clipboard.GetData(DataFormats.Html) as string;
                // Plain text is read only when no HTML string came back.
                if (string.IsNullOrEmpty(text) && Clipboard.ContainsText())
                    text = Clipboard.GetText();
                if (!string.IsNullOrEmpty(text))
                {
                    add_text_item(text);
                    return;
                }
                // A picture is looked for only when there was no text at all.
                BitmapFrame image = Util.getImageFromClipboard();
                if (image != null)
                    add_image_item(image);
            }
            catch (Exception ex)
            {
                LogWriter<MainWindowMaster>.log_error(ex.Message, ex.HResult, "capture_clipboard");
            }
        }

        private void add_text_item(string text)
        {
            // Only the newest item is compared: copying A twice in a row stores it once, but A, B,
            // A stores A twice.
            ClipboardItemViewModel newest = DataSource.DataCollection.FirstOrDefault();
            if (newest != null && Util.verifyDuplicated(text, newest.TextOri))
                return;
            string sourceUrl;
            // Only the out value is used, as the item's Source; the answer itself is ignored.
            Constants.IsHtmlStr(text, out sourceUrl);
            ClipboardItemViewModel item = new_item(Constants.SUPPORT_DATA_TXT);
            item.TextOri = text;
            item.Source = sourceUrl;
            // The row is stored first; a negative id means the insert failed, so nothing is shown
            // and no file is written.
            item.DBID = DBProvider.Instance(DBProvider.DBType.SQLite).insert(text, sourceUrl, item.DeviceUniqueID, item.MacAddress, (int)DBStatus.NON_UPLOADED, string.Empty, item.CreatedTicks, item.UpdatedTicks);
            if (item.DBID < 0)
                return;
            // A preview is slow, so it is made on a background thread while the item shows at
            // once; plain text gets its upload file right away.
            if (item.IsWebLink || item.IsHtmlDocument)
                new Thread(() => upload_after_preview(item, text)) { IsBackground = true }.Start();
            else
                save_text_to_App_folder(item.DeviceUniqueID, text);
            show_new_item(item);
        }

        /// <summary>
        /// Stores a web link's or HTML document's preview, which puts a fresh row in the list, and
        /// only then writes the upload file and asks for the upload for the row the list holds now.
        /// </summary>
        private void upload_after_preview(ClipboardItemViewModel item, string text)
        {
            App.UIHelper.save_text_with_preview(item, text);
            save_text_to_App_folder(item.DeviceUniqueID, text);
            // The list belongs to the UI thread, and the preview swapped the row, so the item is
            // looked up anew; if it is gone no request is made.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ClipboardItemViewModel current = find_item(item.DeviceUniqueID, item.MacAddress);
                if (current != null)
                    App.UIHelper.CreateRequest(current);
            }));
        }

        private void add_image_item(BitmapFrame image)
        {
            ClipboardItemViewModel item = new_item(Constants.SUPPORT_DATA_PNG);
            // The PNG is written before the duplicate check because the check compares the bytes
            // as written; a duplicate's file is deleted.
            string path = item.GetFileName(true);
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(image);
            save_img_to_local(path, encoder);
            byte[] imageBytes = File.ReadAllBytes(path);

            ClipboardItemViewModel newest = DataSource.DataCollection.FirstOrDefault();
            // The newest item's bytes are read from the store only when it is a picture here;
            // otherwise nothing is compared.
            byte[] newestBytes = newest != null && newest.IsImage ? DBProvider.Instance(DBProvider.DBType.SQLite).getClipboardItemImageBytes(newest.DeviceUniqueID, newest.MacAddress) : null;
            if (newestBytes != null && Util.verifyDuplicated(imageBytes, newestBytes))
            {
                File.Delete(path);
                return;
            }
            // Set before the insert, so IsImage is true for the shown item.
            item.IsMaybeImage = true;
            item.DBID = DBProvider.Instance(DBProvider.DBType.SQLite).insert(imageBytes, string.Empty, item.DataType, item.DeviceUniqueID, item.MacAddress, (int)DBStatus.NON_UPLOADED, string.Empty, item.CreatedTicks, item.UpdatedTicks);
            if (item.DBID < 0)
                return;
            show_new_item(item);
        }

        private static ClipboardItemViewModel new_item(string dataType)
        {
            // One tick value serves both times, so a new item's created and updated times are
            // equal; a new Guid gives each capture its own ID.
            long ticks = DateTime.UtcNow.Ticks;
            return new ClipboardItemViewModel
            {
                DeviceUniqueID = Guid.NewGuid().ToString(),
                MacAddress = App.MacAddress,
                Source = string.Empty,
                DataType = dataType,
                DBStatus = DBStatus.NON_UPLOADED,
                CreatedTicks = ticks,
                UpdatedTicks = ticks,
            };
        }

        private void show_new_item(ClipboardItemViewModel item)
        {
            // Newest first, the order the duplicate checks rely on when they read the first item.
            DataSource.DataCollection.Insert(0, item);
            App.UIHelper.CreateRequest(item);
        }

        private void comboBoxFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The cast holds because the items come from ClipboardFilterType's values; Refresh
            // then runs the filter again.
            DataSource.FilterType = (ClipboardFilterType)comboBoxFilter.SelectedItem;
            DataSource.ClipboardCollectView.Refresh();
        }

        /// <summary>Deletes every checked item that is still listed the way its trash button deletes one.</summary>
        private void buttonDeleteChecked_Click(object sender, RoutedEventArgs e)
        {
            // A copy is walked, so changes to GlobalDeleteList while items are deleted cannot
            // break the loop.
            foreach (ClipboardItemViewModel checkedItem in App.GlobalDeleteList.Values.ToList())
            {
                // The list may hold a fresher copy of the checked item, put there by a sync or a preview.
                ClipboardItemViewModel item = find_item(checkedItem.DeviceUniqueID, checkedItem.MacAddress);
                // Checked items that are no longer listed are skipped.
                if (item != null)
                    ClipboardItemControl3.delete_item(item, clipboardViewControl);
            }
            App.GlobalDeleteList.Clear();
            // The list is empty by now, so this reports 0 and turns the button off.
            App.GlobalDeleteCountChangeNotify(App.GlobalDeleteList, App.GlobalDeleteList.Count);
        }
    }
}
