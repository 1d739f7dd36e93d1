/*
 * Declares the clipboard store's operations and hands out the one implementation. Rows are
 * addressed by the pair of DeviceUniqueID and MAC address; inserts answer a long row id, which
 * MainWindowMaster treats as failed when negative, and most reads answer a bool with their results
 * in out parameters. DBProvider builds its SQLiteDB on the first call and returns that same object
 * afterwards.
 */
using System.Collections.Generic;

namespace SmartClipboardBRIVERIA.Data
{
    /// <summary>The clipboard store, as the program reaches it through DBProvider.</summary>
    public interface IDBProxy
    {
        /// <summary>
        /// The int status is a DBStatus cast to int, as callers pass (int)DBStatus.NON_UPLOADED.
        /// </summary>
        long insert(string text, string source, string deviceUniqueID, string macAddress, int DBStatus, string description, long createdTicks, long updatedTicks);
        long insert(byte[] imageBytes, string source, string dataType, string deviceUniqueID, string macAddress, int itemStatus, string description, long createdTicks, long updatedTicks);
        /// <summary>
        /// Stores a cloud row's details with its FileID and extension but no content.
        /// </summary>
        long insert_cloud_item_medata(string deviceUniqueID, string macAddress, string ext, string source, int DBStatus, string description, string fileID, long createdTicks, long updatedTicks);
        bool getClipboardItemByID(string deviceUniqueID, string macAddress, out ClipboardItemViewModel clipboardItemModel);
        byte[] getClipboardItemImageBytes(string deviceUniqueID, string macAddress);
        void delete_item(string deviceUniqueID, string macAddress);
        bool update_item(string deviceUniqueID, string macAddress, IDictionary<string, string> body);
        bool update_item_userName();
        bool update_item_contain_image(string deviceUniqueID, string macAddress, byte[] imageBytes, IDictionary<string, string> body);
        bool update_item_with_single_image(string deviceUniqueID, string macAddress, string imageKeyword, byte[] imageBytes);
        bool get_delete_items(out List<ClipboardDeleteItem> output, bool isLocal);
        /// <summary>
        /// Reads count rows after skipping offset; MainWindowMaster asks for
        /// Constants.DefaultCacheCount rows from offset 0.
        /// </summary>
        bool get_item_with_count(int count, int offset, out List<ClipboardItemViewModel> viewModelList);
        bool get_all_item_primary_key_expNoneUploadFile(out List<KeyValuePair<string, string>> indexList);
    }

    public static class DBProvider
    {
        public enum DBType
        {
            SQLite,
        }

        private static readonly object _sync_root = new object();
        private static IDBProxy _sqlite;

        /// <summary>One SQLiteDB for the whole program, made on first use.</summary>
        public static IDBProxy Instance(DBType type)
        {
            // The lock keeps two threads making their first call at once from building two stores.
            lock (_sync_root)
            {
                if (_sqlite == null)
                    _sqlite = new SQLiteDB();
                return _sqlite;
            }
        }
    }
}
