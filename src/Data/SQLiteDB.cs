/*
 * Keeps clipboard history in a local SQLite file, one row per item in the SmartClipboard table.
 * Callers find each item by the pair of device unique ID and MAC address, not by the integer Id.
 * Building an instance opens the file, creates the tables if absent, removes rows marked for local
 * deletion and, on the first run, seeds a welcome entry, so other methods are ready once the
 * constructor returns. Every write takes one static lock and opens and closes a dedicated write
 * connection around its command. Reads skip the lock and use a second connection that stays open.
 * Failures inside the data methods are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using SmartClipboardBRIVERIA.Models;

namespace SmartClipboardBRIVERIA.Data
{
    /// <summary>
    /// The lock and the connection string are static, so every instance shares them. Writes from
    /// several instances that point at the same file still run one at a time.
    /// </summary>
    public class SQLiteDB : IDBProxy
    {
        //SQLite DB name
        private static readonly string _outputDBPName = "SmartClipboard3.db";
        public static readonly string SqliteTimeFormat = "yyyy-MM-dd HH:mm:ss";

        //DB read write lock
        private static readonly object _write_sync_root = new object();

        /// <summary>
        /// Column names of the SmartClipboard table. They are placed straight into SQL text with
        /// string.Format and also used as data reader indexers, so each value must match a column
        /// in the CREATE TABLE statement in connectToDB.
        /// </summary>
        public static readonly string IdKeyword = "Id";
        public static readonly string TextKeyword = "Text";
        public static readonly string ImageKeyword = "Image";
        public static readonly string SourceKeyword = "Source";
        public static readonly string DeviceUniqueIDKeyword = "DeviceUniqueID";
        public static readonly string DescriptionKeyword = "Description";
        public static readonly string WebDescriptionKeyword = "WebDescription";
        public static readonly string MacAddressKeyword = "MacAddress";
        public static readonly string StatusKeyword = "Status";
        public static readonly string CreateTickKeyword = "CreatedTick";
        public static readonly string UpdateTickKeyword = "UpdatedTick";
        public static readonly string DataTypeKeyword = "DataType";
        /// <summary>
        /// Names the column that holds a cloud file ID. get_delete_items uses an empty or non-empty
        /// value here to split marked rows into local-only and cloud-backed sets.
        /// </summary>
        public static readonly string FileDownloadID = "FileDownloadID";
        public static readonly string OwnerKeyword = "OwnerID";
        public static readonly string UserIDKeyword = "UserID";
        public static readonly string HtmlPureTextKeyword = "HtmlPureText";
        private static readonly string FileMetaDataTable = "NoteMetaData";
        private static readonly string FileContentTable = "FileContent";
        /// <summary>
        /// Static and rebuilt by each constructor from the current folder path, so the newest
        /// instance decides the value every instance sees.
        /// </summary>
        private static string _dbConnetStr = "";
        
        /// <summary>
        /// All setup happens in connectToDB. Errors while creating the folder, opening the read
        /// connection or creating tables are not caught and leave the constructor by exception.
        /// </summary>
        public SQLiteDB()
        {
            connectToDB();
        }

        /// <summary>
        /// Opened once in connectToDB and never closed by this class. All queries and the table
        /// creation run on it without taking the write lock.
        /// </summary>
        private SQLiteConnection _dbReadConnection;
        /// <summary>
        /// Created closed. Each write method opens it inside the lock and closes it in a finally
        /// block, so it is only open while one command runs.
        /// </summary>
        private SQLiteConnection _dbWriteConnection;

        /// <summary>
        /// Runs in a fixed order: ensure the folder exists, build the connection string, record
        /// whether the file already existed, open the read connection, create the tables, purge
        /// local deletions, then seed the first-use row. The seed step calls insert, which needs
        /// the write connection and tables already in place.
        /// </summary>
        private void connectToDB()
        {
            string dbFolderPath = App.SQLiteDBFolderPath;
            if (!System.IO.Directory.Exists(dbFolderPath))
            {
                System.IO.Directory.CreateDirectory(dbFolderPath);
            }            

            string dbFilePath = System.IO.Path.Combine(dbFolderPath, _outputDBPName);
            _dbConnetStr = "Data Source=" + dbFilePath + ";Version=3;";

            // Must be checked before Open. Opening a SQLite connection creates a missing file, so
            // a later check would always find it and the first-use seed would never run.
            bool isFirstUse = System.IO.File.Exists(dbFilePath) == false;
            _dbReadConnection = new SQLiteConnection(_dbConnetStr);
            // The read connection is opened here and reused for the schema commands below. The
            // write connection stays closed until a write method needs it.
            _dbReadConnection.Open();

            _dbWriteConnection = new SQLiteConnection(_dbConnetStr);

            #region Create Table

            // Id INTEGER PRIMARY KEY makes Id the SQLite rowid, so LastInsertRowId after an insert
            // equals the new Id. Status defaults to 0 for inserts that omit it. CreatedTick and
            // UpdatedTick are NOT NULL text columns, so every insert supplies them as decimal tick
            // strings.
            new SQLiteCommand(
                   @"CREATE TABLE IF NOT EXISTS
                                SmartClipboard (Id INTEGER PRIMARY KEY,
                                                UserID   Text,
                                                DataType Text,
                                                FileDownloadID Text,
                                                Text Text,
                                                HtmlPureText Text,
                                                Image BLOB,
                                                WeblinkImage BLOB,
                                                HtmlRenderImage BLOB,
                                                Source Text,
                                                DeviceUniqueID Text,
                                                Description Text,
                                                WebDescription Text,
                                                MacAddress Text,
                                                Status INT DEFAULT 0,
	                                            CreatedTick	Text NOT NULL,
	                                            UpdatedTick	Text NOT NULL
                                                )", _dbReadConnection).ExecuteNonQuery();


            // A second table with an AUTOINCREMENT key. Like SmartClipboard, it is only created
            // when absent, so the statement is harmless on later runs.
            new SQLiteCommand(
                          @"CREATE TABLE IF NOT EXISTS
                                          CloudItemContent (ItemID INTEGER PRIMARY KEY AUTOINCREMENT,
                                                            Text TEXT,
                                                            Image BLOB,
                                                            Source Text,
                                                            DeviceUniqueID Text,
                                                            MacAddress Text
                                                            )", _dbReadConnection).ExecuteNonQuery();

            #endregion

            #region Delete data from delete table

            /************************************
             *  Need to delete the item mark deleted *
             ************************************/
            List<ClipboardDeleteItem> deleteList;
            // With isLocal true, get_delete_items returns only marked-for-delete rows of the
            // current account whose FileDownloadID is empty. If no one is logged on, it matches
            // rows with an empty UserID. Those rows are removed here at startup; marked rows that
            // carry a cloud file ID are left in place.
            if (this.get_delete_items(out deleteList, true))
            {
                foreach (var item in deleteList)
                {
                    // Each delete gets its own try so one failure does not stop the rest of the
                    // list. delete_item also catches and logs on its own, so this catch rarely
                    // sees anything.
                    try
                    {
                        this.delete_item(item.DeviceUniqueID, item.MacAddress);
                    }
                    catch
                    {
                    }
                }
            }
            #endregion
		
            // True only when the file did not exist before this constructor opened it. In that
            // case a welcome entry is written to the new database.
            if (isFirstUse)
            {
                // The new GUID string serves as the row's DeviceUniqueID and as the key passed to
                // save_text_to_App_folder, so the stored row and the saved text share one
                // identifier.
                var guid = Guid.NewGuid().ToString();
                // The welcome text comes from the application resource STRING_FIRST_USE. It throws
                // if that resource is missing, and the constructor does not catch it.
                var text = Application.Current.Resources["STRING_FIRST_USE"].ToString();
                // Calls the overload that takes status and description. Both tick columns get
                // DateTimeOffset.MaxValue.Ticks, the largest tick value, instead of the current
                // time. The row is stored with status NON_UPLOADED and an empty source and
                // description.
                this.insert(text, string.Empty, guid, App.MacAddress, (int)DBStatus.NON_UPLOADED, string.Empty, DateTimeOffset.MaxValue.Ticks, DateTimeOffset.MaxValue.Ticks);
                MainWindowMaster.save_text_to_App_folder(guid, text);
            }
        }

        #region insert
        /// <summary>
        /// Adds a plain text item stamped with the current UTC time. There is no duplicate check,
        /// so calling it twice with the same pair gives two rows. Returns the new Id, or -1 if the
        /// insert failed.
        /// </summary>
        public long insert(string text, string source, string deviceUniqueID, string macAdress)
        {
            long dbID = -1;
            // DataType is the literal 'txt'. Status is left out so it takes the column default 0;
            // Description and the image columns stay NULL.
            var insertCommandTxt = string.Format("INSERT INTO SmartClipboard ({0}, {1},{2},{3},{4},{5},{6},{7}) VALUES (@userID,'txt',@text,@source,@deviceUniqueID,@macAddress,@createdTick,@updatedTick)", UserIDKeyword, DataTypeKeyword, TextKeyword, SourceKeyword, DeviceUniqueIDKeyword, MacAddressKeyword, CreateTickKeyword, UpdateTickKeyword);
            // Computed once before the lock, so CreatedTick and UpdatedTick get the same decimal
            // string of UTC ticks.
            var ticks = DateTime.UtcNow.Ticks.ToString();
            lock (_write_sync_root)
            {
                try
                {
                    // Opened only after the lock is held. The finally block below closes it again
                    // before the lock is released.
                    _dbWriteConnection.Open();
                    var sqLiteCommand = new SQLiteCommand(insertCommandTxt, _dbWriteConnection);
                    // A null logged-on account is stored as an empty string. That is the UserID
                    // value update_item_userName later looks for when it assigns rows to an
                    // account.
                    sqLiteCommand.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@text", text ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@source", source ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@macAddress", macAdress ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@createdTick", ticks);
                    sqLiteCommand.Parameters.AddWithValue("@updatedTick", ticks);
                    sqLiteCommand.ExecuteNonQuery();
                    // Read before Close on the same open connection. Because Id aliases the rowid,
                    // this is the new row's Id; the lock keeps another write from changing it
                    // first.
                    dbID = _dbWriteConnection.LastInsertRowId;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "insert");
                }
                finally
                {
                    // Runs on success and failure alike, so the next write can open the connection
                    // again without finding it already open.
                    _dbWriteConnection.Close();
                }
            }

            return dbID;
        }


        /// <summary>
        ///  For cloud item to insert local DB
        /// </summary>
        public long insert(string text, string source, string deviceUniqueID, string macAddress, long createdTicks, long updatedTicks)
        {
            // Same text insert as the first overload, but the caller supplies both timestamps so
            // an item can keep its own creation and update times. It has no duplicate check
            // either.
            long dbID = -1;

            lock (_write_sync_root)
            {
                try
                {
                    _dbWriteConnection.Open();
                    var insertCommandTxt = string.Format("INSERT INTO SmartClipboard ({0}, {1},{2},{3},{4},{5},{6},{7}) VALUES (@userID,'txt',@text,@source,@deviceUniqueID , @macAddress, @createdTick, @updatedTick)", UserIDKeyword, DataTypeKeyword, TextKeyword, SourceKeyword, DeviceUniqueIDKeyword, MacAddressKeyword, CreateTickKeyword, UpdateTickKeyword);
                    var sqLiteCommand = new SQLiteCommand(insertCommandTxt, _dbWriteConnection);
                    sqLiteCommand.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@text", text ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@source", source ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    // Ticks are written as decimal strings to match the text columns and the
                    // long.TryParse calls in the readers.
                    sqLiteCommand.Parameters.AddWithValue("@createdTick", createdTicks.ToString());
                    sqLiteCommand.Parameters.AddWithValue("@updatedTick", updatedTicks.ToString());
                    sqLiteCommand.ExecuteNonQuery();
                    dbID = _dbWriteConnection.LastInsertRowId;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "insert");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }

            return dbID;
        }


        /// <summary>
        /// Adds an image item. The caller supplies the DataType and the bytes go into the Image
        /// BLOB column; Text stays NULL. Timestamps are the current UTC ticks and there is no
        /// duplicate check.
        /// </summary>
        public long insert(byte[] imageBytes, string source, string dataType, string deviceUniqueID, string macAddress)
        {
            long dbID = -1;
            // The "@img" placeholder is passed as format argument {6}, and the column list skips
            // index 6. For example, columns (UserID, DataType, Image, Source, DeviceUniqueID,
            // MacAddress, CreatedTick, UpdatedTick) line up with values (@userID, @dataType, @img,
            // @source, @deviceUniqueID, @macAddress, @createdTick, @updatedTick), so the image
            // lands in the Image column.
            var insertCommandTxt = string.Format("INSERT INTO SmartClipboard ({0}, {1},{2},{3},{4},{5},{7},{8}) VALUES (@userID,@dataType,{6},@source,@deviceUniqueID,@macAddress,@createdTick,@updatedTick)", UserIDKeyword, DataTypeKeyword, ImageKeyword, SourceKeyword, DeviceUniqueIDKeyword, MacAddressKeyword, "@img", CreateTickKeyword, UpdateTickKeyword);
            var ticks = DateTime.UtcNow.Ticks.ToString();

            lock (_write_sync_root)
            {
                try
                {
                    _dbWriteConnection.Open();
                    var sqLiteCommand = new SQLiteCommand(insertCommandTxt, _dbWriteConnection);
                    // Declared as DbType.Binary so the byte array is bound as a BLOB. The image
                    // parameter is added before the others, but named parameters bind by name, so
                    // the order does not matter.
                    var imgParameter = new SQLiteParameter("@img", DbType.Binary) { Value = imageBytes };
                    sqLiteCommand.Parameters.Add(imgParameter);
                    sqLiteCommand.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@dataType", dataType ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@source", source ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@createdTick", ticks);
                    sqLiteCommand.Parameters.AddWithValue("@updatedTick", ticks);
                    sqLiteCommand.ExecuteNonQuery();
                    dbID = _dbWriteConnection.LastInsertRowId;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "insert");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }
            return dbID;
        }

        /// <summary>
        /// For Cloud item to insert local DB
        /// </summary>
        public long insert(byte[] imageBytes, string source, string dataType, string deviceUniqueID, string macAddress, long createdTicks, long updatedTicks)
        {
            long dbID = -1;
            // Here "@img" is argument {8} and the columns take {0} to {7} in order. The third
            // value still pairs with ImageKeyword, the third column.
            var insertCommandTxt = string.Format("INSERT INTO SmartClipboard ({0},{1},{2},{3},{4},{5},{6},{7}) VALUES (@userID, @dataType ,{8},@source,@deviceUniqueID,@macAddress,@createdTick,@updatedTick)", UserIDKeyword, DataTypeKeyword, ImageKeyword, SourceKeyword, DeviceUniqueIDKeyword, MacAddressKeyword, CreateTickKeyword, UpdateTickKeyword, "@img");

            lock (_write_sync_root)
            {
                try
                {
                    _dbWriteConnection.Open();
                    var sqLiteCommand = new SQLiteCommand(insertCommandTxt, _dbWriteConnection);
                    var imgParameter = new SQLiteParameter("@img", DbType.Binary) { Value = imageBytes };
                    sqLiteCommand.Parameters.Add(imgParameter);
                    sqLiteCommand.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@dataType", dataType ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@source", source ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@createdTick", createdTicks.ToString());
                    sqLiteCommand.Parameters.AddWithValue("@updatedTick", updatedTicks.ToString());
                    sqLiteCommand.ExecuteNonQuery();
                    dbID = _dbWriteConnection.LastInsertRowId;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "insert");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }
            return dbID;
        }

        /// <summary>
        /// Checks for an existing row with the same device ID and MAC pair before writing. If one
        /// exists, its Id comes back and nothing is inserted. Otherwise a 'txt' row is written with
        /// the given status, description and timestamps.
        /// </summary>
        public long insert(string text, string source, byte[] imageBytes, string deviceUniqueID, string macAddress, int DBStatus, string description, long createdTicks, long updatedTicks)
        {
            long dbID = -1;
            // itemExist leaves dbID at -1 when no row matches, so execution continues to the
            // insert with dbID already at its failure value.
            if (this.itemExist(deviceUniqueID, macAddress, out dbID))
            {
                return dbID;
            }

            lock (_write_sync_root)
            {
                try
                {
                    _dbWriteConnection.Open();
                    var insertCommandTxt = string.Format("INSERT INTO SmartClipboard ({0}, {1}, {2}, {3}, {4}, {5},{6}, {7},{8},{9}) VALUES (@userID,'txt',@text,@source,@deviceUniqueID,@macAddress,@status,@description,@createdTick,@updatedTick)", UserIDKeyword, DataTypeKeyword, TextKeyword, SourceKeyword, DeviceUniqueIDKeyword, MacAddressKeyword, StatusKeyword, DescriptionKeyword, CreateTickKeyword, UpdateTickKeyword);
                    var sqLiteCommand = new SQLiteCommand(insertCommandTxt, _dbWriteConnection);
                    sqLiteCommand.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@text", text ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@source", source ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@status", DBStatus);
                    sqLiteCommand.Parameters.AddWithValue("@description", description ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@createdTick", createdTicks.ToString());
                    sqLiteCommand.Parameters.AddWithValue("@updatedTick", updatedTicks.ToString());
                    sqLiteCommand.ExecuteNonQuery();
                    dbID = _dbWriteConnection.LastInsertRowId;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "insert");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }
            return dbID;
        }

        /// <summary>
        /// Same duplicate check and columns as the previous overload, but the values are bound by
        /// position instead of by name.
        /// </summary>
        public long insert(string text, string source, string deviceUniqueID, string macAddress, int DBStatus, string description, long createdTicks, long updatedTicks)
        {
            long dbID = -1;
            if (this.itemExist(deviceUniqueID, macAddress, out dbID))
            {
                return dbID;
            }

            lock (_write_sync_root)
            {
                try
                {
                    _dbWriteConnection.Open();

                    // Each "?" is an unnamed parameter bound in the order the parameters are
                    // added. The list below must therefore follow the ten columns exactly: UserID,
                    // DataType, Text, Source, DeviceUniqueID, MacAddress, Status, Description,
                    // CreatedTick, UpdatedTick.
                    var sqLiteCommand = new SQLiteCommand(string.Format("INSERT INTO SmartClipboard ({0}, {1}, {2}, {3}, {4}, {5},{6}, {7},{8},{9}) VALUES (?,?,?,?,?,?,?,?,?,?)", UserIDKeyword, DataTypeKeyword, TextKeyword, SourceKeyword, DeviceUniqueIDKeyword, MacAddressKeyword, StatusKeyword, DescriptionKeyword, CreateTickKeyword, UpdateTickKeyword), _dbWriteConnection);
                    // The parameter names here are only labels; the position in the list decides
                    // the column. Status is passed as a string, and SQLite's INT column affinity
                    // turns numeric text such as "2" into the integer 2. Unlike the other
                    // overloads, null arguments are passed through and not replaced with empty
                    // strings.
                    var parameters = new List<SQLiteParameter>() {
                                                            new SQLiteParameter(UserIDKeyword, DbType.String) { Value = App.LastLogonAccount},
                                                            new SQLiteParameter(DataTypeKeyword, DbType.String) { Value = "txt"},
                                                            new SQLiteParameter(TextKeyword, DbType.String) { Value = text },
                                                            new SQLiteParameter(SourceKeyword, DbType.String) { Value = source},
                                                            new SQLiteParameter(DeviceUniqueIDKeyword, DbType.String) { Value = deviceUniqueID},
                                                            new SQLiteParameter(MacAddressKeyword, DbType.String) { Value = macAddress},
                                                            new SQLiteParameter(StatusKeyword, DbType.String) { Value = DBStatus.ToString()},
                                                            new SQLiteParameter(DescriptionKeyword, DbType.String) { Value = description},
                                                            new SQLiteParameter(CreateTickKeyword, DbType.String) { Value = createdTicks.ToString()},
                                                            new SQLiteParameter(UpdateTickKeyword, DbType.String) { Value = updatedTicks.ToString()},
                                                        };
                    sqLiteCommand.Parameters.AddRange(parameters.ToArray());
                    sqLiteCommand.ExecuteNonQuery();
                    dbID = _dbWriteConnection.LastInsertRowId;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "insert");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }
            return dbID;
        }

        /// <summary>
        /// Image variant with a duplicate check, status and description. An existing row with the
        /// same pair returns its Id unchanged; otherwise the bytes go into the Image column.
        /// </summary>
        public long insert(byte[] imageBytes, string source, string dataType, string deviceUniqueID, string macAddress, int itemStatus, string description, long createdTicks, long updatedTicks)
        {
            long dbID = -1;
            if (this.itemExist(deviceUniqueID, macAddress, out dbID))
            {
                return dbID;
            }

            lock (_write_sync_root)
            {
                try
                {
                    _dbWriteConnection.Open();
                    // This column list puts Status and Description before MacAddress, unlike the
                    // other overloads. The VALUES list follows the same order, and "@img" as {10}
                    // sits third to pair with ImageKeyword.
                    var insertCommandTxt = string.Format("INSERT INTO SmartClipboard ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7},{8},{9}) VALUES ( @userID,@dataType , {10} ,@source,@deviceUniqueID,@status,@description,@macAddress,@createdTick,@updatedTick)", UserIDKeyword, DataTypeKeyword, ImageKeyword, SourceKeyword, DeviceUniqueIDKeyword, StatusKeyword, DescriptionKeyword, MacAddressKeyword, CreateTickKeyword, UpdateTickKeyword, "@img");

                    var sqLiteCommand = new SQLiteCommand(insertCommandTxt, _dbWriteConnection);
                    var imgParameter = new SQLiteParameter("@img", DbType.Binary) { Value = imageBytes };
                    sqLiteCommand.Parameters.Add(imgParameter);
                    sqLiteCommand.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@dataType", dataType ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@source", source ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@status", itemStatus);
                    sqLiteCommand.Parameters.AddWithValue("@description", description ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@createdTick", createdTicks.ToString());
                    sqLiteCommand.Parameters.AddWithValue("@updatedTick", updatedTicks.ToString());
                    sqLiteCommand.ExecuteNonQuery();
                    dbID = _dbWriteConnection.LastInsertRowId;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "insert");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }
            return dbID;
        }


        /// <summary>
        /// insert item from cloud to list
        /// </summary>
        public long insert_item_from_cloud(byte[] imageBytes, string source, string dataType, string deviceUniqueID, string macAddress, int itemStatus, string description, string fileID, long createdTicks, long updatedTicks)
        {
            // Writes a cloud item together with its image, so it checks first that an account is
            // logged on, that a cloud file ID is present and that the pair is not already stored.
            // Each guard returns -1, or the existing Id in the last case, without writing.
            long dbID = -1;

            // A row is never written here without an owner. An empty account returns -1 before any
            // database access.
            if (string.IsNullOrEmpty(App.LastLogonAccount))
            {
                return dbID;
            }

            // A cloud item without a file ID is refused. Such a row would later be treated as
            // local-only by get_delete_items.
            if (string.IsNullOrEmpty(fileID))
            {
                return dbID;
            }

            if (this.itemExist(deviceUniqueID, macAddress, out dbID))
            {
                return dbID;
            }

            lock (_write_sync_root)
            {
                try
                {
                    _dbWriteConnection.Open();
                    // The {11} placeholder is "@img" and sits fourth in VALUES, matching
                    // ImageKeyword as column {3}. FileDownloadID is column {2} and receives
                    // @fileID.
                    var insertCommandTxt = string.Format("INSERT INTO SmartClipboard ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7},{8},{9},{10}) VALUES ( @userID,@dataType , @fileID , {11} ,@source,@deviceUniqueID,@status,@description,@macAddress,@createdTick, @updatedTick)", UserIDKeyword, DataTypeKeyword, FileDownloadID, ImageKeyword, SourceKeyword, DeviceUniqueIDKeyword, StatusKeyword, DescriptionKeyword, MacAddressKeyword, CreateTickKeyword, UpdateTickKeyword, "@img");

                    var sqLiteCommand = new SQLiteCommand(insertCommandTxt, _dbWriteConnection);
                    var imgParameter = new SQLiteParameter("@img", DbType.Binary) { Value = imageBytes };
                    sqLiteCommand.Parameters.Add(imgParameter);
                    sqLiteCommand.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@dataType", dataType ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@fileID", fileID ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@source", source ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@status", itemStatus);
                    sqLiteCommand.Parameters.AddWithValue("@description", description ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@createdTick", createdTicks.ToString());
                    sqLiteCommand.Parameters.AddWithValue("@updatedTick", updatedTicks.ToString());
                    sqLiteCommand.ExecuteNonQuery();
                    dbID = _dbWriteConnection.LastInsertRowId;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "insert_item_from_cloud");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }
            return dbID;
        }


        /// <summary>
        /// Stores a cloud item's metadata without its content. The ext argument goes into DataType,
        /// and Text and Image stay NULL. It uses the same account, file ID and duplicate guards as
        /// insert_item_from_cloud.
        /// </summary>
        public long insert_cloud_item_medata(string deviceUniqueID, string macAddress, string ext, string source, int DBStatus, string description, string fileID, long createdTicks, long updatedTicks)
        {
            long dbID = -1;

            if (string.IsNullOrEmpty(App.LastLogonAccount))
            {
                return dbID;
            }

            if (string.IsNullOrEmpty(fileID))
            {
                return dbID;
            }

            if (this.itemExist(deviceUniqueID, macAddress, out dbID))
            {
                return dbID;
            }

            lock (_write_sync_root)
            {
                try
                {
                    _dbWriteConnection.Open();
                    var insertCommandTxt = string.Format(
                   "INSERT INTO SmartClipboard ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7},{8},{9}) VALUES (@userID,@dataType , @fileID , @source ,@deviceUniqueID,@status,@description,@macAddress,@createdTick,@updatedTick)"
                           , UserIDKeyword, DataTypeKeyword, FileDownloadID, SourceKeyword, DeviceUniqueIDKeyword, StatusKeyword, DescriptionKeyword, MacAddressKeyword, CreateTickKeyword, UpdateTickKeyword);

                    var sqLiteCommand = new SQLiteCommand(insertCommandTxt, _dbWriteConnection);
                    sqLiteCommand.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@dataType", ext ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@fileID", fileID ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@source", source ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@status", DBStatus);
                    sqLiteCommand.Parameters.AddWithValue("@description", description ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    sqLiteCommand.Parameters.AddWithValue("@createdTick", createdTicks.ToString());
                    sqLiteCommand.Parameters.AddWithValue("@updatedTick", updatedTicks.ToString());
                    // Logs the SQL text with its placeholders, not the bound values. The log shows
                    // the statement shape but not the item's data.
                    LogWriter<SQLiteDB>.log_info(insertCommandTxt, "insert_cloud_item_medata");
                    sqLiteCommand.ExecuteNonQuery();
                    dbID = _dbWriteConnection.LastInsertRowId;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "insert_cloud_item_medata");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }

            return dbID;
        }

        #endregion

        #region query
        /// <summary>
        /// Loads one row by its device ID and MAC pair into a view model, building HTML and
        /// web-link thumbnails when the text calls for them. It returns true only when the model
        /// was built; otherwise clipboardItemModel stays null.
        /// </summary>
        public bool getClipboardItemByID(string deviceUniqueID, string macAddress, out ClipboardItemViewModel clipboardItemModel)
        {
            clipboardItemModel = null;
            var parseResult = false;

            // Returns false when no one is logged on, even though the query below does not filter
            // by UserID.
            if (string.IsNullOrEmpty(App.LastLogonAccount))
            {
                return parseResult;
            }

            // SELECT * makes every column, including WebDescription, available to the reader. Only
            // the first matching row is read.
            var queryText = string.Format("SELECT * from SmartClipboard where {0} = @deviceUniqueID AND {1} = @macAddress", DeviceUniqueIDKeyword, MacAddressKeyword);
            SQLiteDataReader reader = null;
            try
            {
                var command = new SQLiteCommand(queryText, _dbReadConnection);
                command.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                command.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                reader = command.ExecuteReader();
                if (reader.Read())
                {
                    var text = string.Empty;
                    byte[] img = null;
                    BitmapImage weblinkImage = null;

                    var imgIndexForHtml = string.Empty;
                    byte[] htmlPureTextImg = null;
                    BitmapImage htmlRenderImg = null;
                    var htmlText = string.Empty;

                    // Each stage of building the row has its own try. A failure in HTML or image
                    // handling is logged and leaves that stage's defaults, and the model is still
                    // built.
                    try
                    {
                        if (!reader.IsDBNull(reader.GetOrdinal(TextKeyword)))
                        {
                            text = (string)reader[TextKeyword];

                            // IsHtmlStr2 reports through its out argument an index string that is
                            // then passed to StaticWebTool.get_html_text. Only text that passes
                            // this check gets an HTML display text and a render image.
                            if (Constants.IsHtmlStr2(text, out imgIndexForHtml))
                            {
                                System.Text.StringBuilder stringBuilder = null;
                                // htmlText is assigned only when the call returns true; otherwise
                                // it stays empty.
                                if (StaticWebTool.get_html_text(imgIndexForHtml, out stringBuilder, 10))
                                {
                                    htmlText = stringBuilder == null ? string.Empty : stringBuilder.ToString();
                                }

                                // For HTML text, the Image column is turned into a bitmap no wider
                                // or taller than the DOUBLE_IMAGE_WEB_SMALL_LENGTH resource, cast
                                // from double to int. For example, a resource value of 120.7 gives
                                // 120.
                                if (!reader.IsDBNull(reader.GetOrdinal(ImageKeyword)))
                                {
                                    htmlPureTextImg = (byte[])reader[ImageKeyword];
                                    if (htmlPureTextImg != null)
                                    {
                                        var htmlRenderImgLength = (double)Application.Current.Resources["DOUBLE_IMAGE_WEB_SMALL_LENGTH"];
                                        htmlRenderImg = Constants.CreateBitmapImage(htmlPureTextImg, (int)htmlRenderImgLength);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "getClipboardItemByID");
                    }

                    try
                    {
                        // Reads Image a second time for every row, not only HTML rows. A web link
                        // gets a thumbnail of the same maximum size, and for any non-NULL image
                        // IsMaybeImage becomes true below.
                        if (!reader.IsDBNull(reader.GetOrdinal(ImageKeyword)))
                        {
                            img = (byte[])reader[ImageKeyword];
                            if (Constants.IsWebLink(text))
                            {
                                var imageMaxLength = (double)Application.Current.Resources["DOUBLE_IMAGE_WEB_SMALL_LENGTH"];
                                weblinkImage = Constants.CreateBitmapImage(img, (int)imageMaxLength);
                            }
                        }
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "getClipboardItemByID");
                    }

                    // Ticks are stored as text. A value that does not parse, such as an empty
                    // string, leaves 0 here instead of throwing.
                    long createTickInt = 0;
                    try
                    {
                        long.TryParse(reader[CreateTickKeyword].ToString(), out createTickInt);
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "getClipboardItemByID");
                    }

                    long updateTickInt = 0;
                    try
                    {
                        long.TryParse(reader[UpdateTickKeyword].ToString(), out updateTickInt);
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "getClipboardItemByID");
                    }

                    try
                    {
                        // Optional columns fall back to empty strings. Source and MacAddress are
                        // cast directly, so a NULL in either throws; the catch logs it,
                        // clipboardItemModel stays null and the method returns false.
                        clipboardItemModel = new ClipboardItemViewModel
                        {
                            IsMaybeImage = img != null,
                            WebLinkImage = weblinkImage,
                            DBID = (long)reader[IdKeyword],
                            TextOri = text,
                            Description = reader.IsDBNull(reader.GetOrdinal(DescriptionKeyword)) ? "" : (string)reader[DescriptionKeyword],
                            WebLinkDes = reader.IsDBNull(reader.GetOrdinal(WebDescriptionKeyword)) ? "" : (string)reader[WebDescriptionKeyword],
                            Source = (string)reader[SourceKeyword],
                            DeviceUniqueID = reader.IsDBNull(reader.GetOrdinal(DeviceUniqueIDKeyword)) ? "" : (string)reader[DeviceUniqueIDKeyword],
                            CreatedTicks = createTickInt,
                            UpdatedTicks = updateTickInt,
                            MacAddress = (string)reader[MacAddressKeyword],
                            FileID = reader.IsDBNull(reader.GetOrdinal(FileDownloadID)) ? string.Empty : (string)reader[FileDownloadID],
                            DataType = reader.IsDBNull(reader.GetOrdinal(DataTypeKeyword)) ? string.Empty : (string)reader[DataTypeKeyword],
                            DBStatus = (Models.DBStatus)reader[StatusKeyword],
                            HtmlDisplayText = htmlText,
                            HtmlRenderImage = htmlRenderImg,
                        };
                        text = "";
                        parseResult = true;
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "getClipboardItemByID");
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "getClipboardItemByID");
            }
            finally
            {
                // Only the reader is closed. The read connection stays open for the next query.
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return parseResult;
        }

        /// <summary>
        /// Returns the raw Image column for the first row matching the pair. It returns null when
        /// no row matches, the column is NULL or the query fails, and it needs no logged-on
        /// account.
        /// </summary>
        public byte[] getClipboardItemImageBytes(string deviceUniqueID, string macAddress)
        {
            byte[] imgBytes = null;

            var queryText = string.Format("SELECT * from SmartClipboard where {0} = @deviceUniqueID AND {1} = @macAddress", DeviceUniqueIDKeyword, MacAddressKeyword);
            SQLiteDataReader reader = null;
            try
            {
                var command = new SQLiteCommand(queryText, _dbReadConnection);
                command.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                command.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                reader = command.ExecuteReader();
                if (reader.Read())
                {
                    if (!reader.IsDBNull(reader.GetOrdinal(ImageKeyword)))
                    {
                        imgBytes = (byte[])reader[ImageKeyword];
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "getClipboardItemImageBytes");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return imgBytes;
        }

        #endregion

        #region helper function
        /// <summary>
        /// Looks up the pair and returns the Id of the first matching row in dbID, or -1 and false
        /// when none matches or the query fails. The insert overloads with a duplicate check rely
        /// on it.
        /// </summary>
        public bool itemExist(string guid, string macAddress, out long dbID)
        {
            dbID = -1;
            // Format argument {2} is Id, so the query selects DeviceUniqueID and Id. It compares
            // DeviceUniqueID with the guid argument and MacAddress with macAddress.
            var queryText = string.Format("SELECT {0}, {2} from SmartClipboard where {0} = @deviceUniqueID AND {1} = @macAddress", DeviceUniqueIDKeyword, MacAddressKeyword, IdKeyword);
            var parseResult = false;
            SQLiteDataReader reader = null;
            try
            {
                var command = new SQLiteCommand(queryText, _dbReadConnection);
                command.Parameters.AddWithValue("@deviceUniqueID", guid ?? string.Empty);
                command.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                reader = command.ExecuteReader();
                if (reader.Read())
                {
                    // INTEGER PRIMARY KEY values come back as Int64, so the unboxing cast to long
                    // matches the stored type.
                    dbID = (long)reader[IdKeyword];
                    parseResult = true;
                }
            }
            catch (Exception e)
            {
                LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "itemExist");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return parseResult;
        }

        /// <summary>
        /// Deletes every row whose DeviceUniqueID and MacAddress both match, with no UserID filter.
        /// Errors are logged and the caller gets no result.
        /// </summary>
        public void delete_item(string deviceUniqueID, string macAddress)
        {
            lock (_write_sync_root)
            {
                var deleteText = string.Format("DELETE from SmartClipboard WHERE {0} = @deviceUniqueID AND  {1} = @macAddress", DeviceUniqueIDKeyword, MacAddressKeyword);
                try
                {
                    _dbWriteConnection.Open();
                    var command = new SQLiteCommand(deleteText, _dbWriteConnection);
                    command.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    command.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    // Logs the statement with placeholders before it runs, not the pair being
                    // deleted.
                    LogWriter<SQLiteDB>.log_info(deleteText, "delete_item");
                    command.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "delete_item");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }
        }

        /// <summary>
        /// Builds an UPDATE from body, using each key as a column name and each value as a string
        /// parameter, for the row matching the pair. Keys go into the SQL text as they are, so they
        /// must be real column names. Returns true once a statement runs.
        /// </summary>
        public bool update_item(string deviceUniqueID, string macAddress, IDictionary<string, string> body)
        {
            var isSuccess = false;
            lock (_write_sync_root)
            {
                try
                {
                    _dbWriteConnection.Open();

                    var count = 0;
                    // Up to three attempts, with a 30 ms pause after each failure. The write lock
                    // and the open connection are held for the whole loop, sleeps included, so
                    // other writes wait.
                    while (isSuccess == false && count < 3)
                    {
                        var updateDataString = new StringBuilder();
                        var index = 0;
                        var text = string.Empty;
                        var valueParameters = new List<SQLiteParameter>();
                        // lastIndex is the index of the final non-Text entry, which gets a
                        // trailing space instead of a comma. With body {Text, Status,
                        // Description}, Count 3 minus 2 gives 1, and entry 1 is the last of the
                        // @value entries.
                        var lastIndex = body.Count - (body.ContainsKey(TextKeyword) ? 2 : 1);
                        if (body.ContainsKey(TextKeyword))
                        {
                            // Text is handled first under its own @text parameter. If Text is the
                            // only key, Count 1 gives a trailing space; otherwise a comma follows
                            // for the other columns.
                            updateDataString.AppendFormat("UPDATE SmartClipboard Set {0} = {1}{2}", TextKeyword, "@text", body.Count == 1 ? " " : ",");
                            text = body[TextKeyword];
                        }
                        else
                        {
                            updateDataString.Append("UPDATE SmartClipboard Set ");
                        }

                        foreach (var item in body)
                        {
                            if (item.Key != TextKeyword)
                            {
                                // Continuing the example, the clause reads "Set Text =
                                // @text,Status = @value0,Description = @value1 ". Index only
                                // advances for non-Text keys, so the @value numbers stay
                                // consecutive.
                                updateDataString.AppendFormat("{0} = @value{1}{2}", item.Key, index, index == lastIndex ? " " : ",");
                                valueParameters.Add(new SQLiteParameter("@value" + index, DbType.String) { Value = item.Value ?? string.Empty });
                                index++;
                            }
                        }

                        // The space after the last assignment separates it from WHERE, so the
                        // statement reads "... = @value1 WHERE DeviceUniqueID = ...".
                        updateDataString.AppendFormat("WHERE {0} = @deviceUniqueID AND {1} = @macAddress", DeviceUniqueIDKeyword, MacAddressKeyword);
                        var command = new SQLiteCommand(updateDataString.ToString(), _dbWriteConnection);
                        // The @text parameter is added only when the SQL contains it, so the
                        // command never carries an unused placeholder.
                        if (body.ContainsKey(TextKeyword))
                        {
                            SQLiteParameter textParameter = new SQLiteParameter("@text", DbType.String) { Value = text };
                            command.Parameters.Add(textParameter);
                        }
                        command.Parameters.AddRange(valueParameters.ToArray());
                        command.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                        command.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);

                        try
                        {
                            command.ExecuteNonQuery();
                            // Success means the statement ran without error, even if no row
                            // matched the pair and nothing changed.
                            isSuccess = true;
                        }
                        catch (Exception e)
                        {
                            LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "update_item");
                        }

                        if (isSuccess)
                        {
                            break;
                        }

                        count++;
                        System.Threading.Thread.Sleep(30);
                    }
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "update_item");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }

                // Logged only after all attempts failed or the outer try failed, for example when
                // the connection would not open.
                if (!isSuccess)
                {
                    LogWriter<SQLiteDB>.log_warning("update_item fail", "update_item");
                }

                return isSuccess;
            }
        }

        /// <summary>
        /// Sets UserID to the current account for the row matching the pair, but only if its UserID
        /// is NULL or empty. Rows already owned keep their owner. Returns true only when a row
        /// actually changed.
        /// </summary>
        public bool update_item_userName(string deviceUniqueID, string macAddress)
        {
            var isSuccess = false;
            lock (_write_sync_root)
            {
                var updateDataString = new StringBuilder();
                try
                {
                    _dbWriteConnection.Open();
                    // The first fragment ends with ")" and the second starts with "AND" with no
                    // space between. SQLite still reads ")AND" as two tokens.
                    updateDataString.AppendFormat("UPDATE SmartClipboard Set {0} = @userID WHERE ({0} IS NULL OR {0} = '')", UserIDKeyword);
                    updateDataString.AppendFormat("AND {0} = @deviceUniqueID AND {1} = @macAddress", DeviceUniqueIDKeyword, MacAddressKeyword);

                    var command = new SQLiteCommand(updateDataString.ToString(), _dbWriteConnection);
                    // With no logged-on account this writes an empty string, so a matching row
                    // keeps an empty owner and the call still returns true.
                    command.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                    command.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    command.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    isSuccess = command.ExecuteNonQuery() > 0;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "update_item_userName");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }

                return isSuccess;
            }
        }

        /// <summary>
        /// Assigns every row whose UserID is NULL or empty to the current account. It does nothing
        /// and returns false when no one is logged on, and it returns true when at least one row
        /// changed.
        /// </summary>
        public bool update_item_userName()
        {
            var isSuccess = false;
            if (string.IsNullOrEmpty(App.LastLogonAccount))
            {
                return isSuccess;
            }

            lock (_write_sync_root)
            {
                var updateDataString = new StringBuilder();
                updateDataString.AppendFormat("UPDATE SmartClipboard Set {0} = @userID WHERE ({0} IS NULL OR {0} = '')", UserIDKeyword);
                try
                {
                    _dbWriteConnection.Open();
                    var command = new SQLiteCommand(updateDataString.ToString(), _dbWriteConnection);
                    command.Parameters.AddWithValue("@userID", App.LastLogonAccount);
                    isSuccess = command.ExecuteNonQuery() > 0;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "update_item_userName");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }

                return isSuccess;
            }
        }

        /// <summary>
        /// Writes new image bytes to the Image column of the row matching the pair, together with
        /// any string columns in body. It returns false without writing when the row does not
        /// exist.
        /// </summary>
        public bool update_item_contain_image(string deviceUniqueID, string macAddress, byte[] imageBytes, IDictionary<string, string> body)
        {
            var isSuccess = false;

            // Removes the Image key from the caller's dictionary, so the caller sees it gone
            // afterwards. The image comes only from imageBytes, never from a string value.
            if (body.ContainsKey(ImageKeyword))
            {
                body.Remove(ImageKeyword);
            }

            long dbID = -1;
            // The existence check runs before the lock is taken. If the row is missing, false
            // comes back and no SQL is built.
            var isExist = itemExist(deviceUniqueID, macAddress, out dbID);
            if (!isExist)
            {
                return isSuccess;
            }

            StringBuilder updateDataString = new StringBuilder();
            var valueParameters = new List<SQLiteParameter>();
            // Image always comes first. With body {Status: "1"} the text becomes "UPDATE
            // SmartClipboard Set Image = @img, Status = @value0 WHERE DeviceUniqueID =
            // @deviceUniqueID AND MacAddress = @macAddress". With an empty body it is "Set Image =
            // @img WHERE ...".
            updateDataString.AppendFormat("UPDATE SmartClipboard Set {0} = {1}{2}", ImageKeyword, "@img", body.Count == 0 ? " " : ",");
            var index = 0;
            foreach (var item in body)
            {
                // Keys become column names as they are, and values are bound as strings. The last
                // entry, index Count - 1, ends with a space so WHERE can follow directly.
                updateDataString.AppendFormat(" {0} = @value{1}{2}", item.Key, index, index == body.Count - 1 ? " " : ",");
                valueParameters.Add(new SQLiteParameter("@value" + index, DbType.String) { Value = item.Value ?? string.Empty });
                index++;
            }

            updateDataString.AppendFormat("WHERE {0} = @deviceUniqueID AND {1} = @macAddress", DeviceUniqueIDKeyword, MacAddressKeyword);

            lock (_write_sync_root)
            {
                var updateString = updateDataString.ToString();
                try
                {
                    _dbWriteConnection.Open();

                    var command = new SQLiteCommand(updateString, _dbWriteConnection);
                    var imgParameter = new SQLiteParameter("@img", DbType.Binary) { Value = imageBytes };
                    command.Parameters.Add(imgParameter);
                    command.Parameters.AddRange(valueParameters.ToArray());
                    command.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    command.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    command.ExecuteNonQuery();
                    // True once the statement runs, which the existence check makes likely to
                    // match a row.
                    isSuccess = true;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "update_item_contain_image");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Writes bytes to one BLOB column named by imageKeyword, which goes into the SQL text as
        /// it is. The schema's BLOB columns are Image, WeblinkImage and HtmlRenderImage. Returns
        /// true once the statement runs.
        /// </summary>
        public bool update_item_with_single_image(string deviceUniqueID, string macAddress, string imageKeyword, byte[] imageBytes)
        {
            var isSuccess = false;

            var commandTxt = string.Format("UPDATE SmartClipboard Set {0} = {1} WHERE {2} = @deviceUniqueID AND {3} = @macAddress", imageKeyword, "@img", DeviceUniqueIDKeyword, MacAddressKeyword);

            lock (_write_sync_root)
            {
                try
                {
                    _dbWriteConnection.Open();
                    var command = new SQLiteCommand(commandTxt, _dbWriteConnection);
                    var imgParameter = new SQLiteParameter("@img", DbType.Binary) { Value = imageBytes };
                    command.Parameters.Add(imgParameter);
                    command.Parameters.AddWithValue("@deviceUniqueID", deviceUniqueID ?? string.Empty);
                    command.Parameters.AddWithValue("@macAddress", macAddress ?? string.Empty);
                    command.ExecuteNonQuery();
                    isSuccess = true;
                }
                catch (Exception e)
                {
                    LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "update_item_with_single_image");
                }
                finally
                {
                    _dbWriteConnection.Close();
                }
            }

            return isSuccess;
        }


        /// <summary>
        /// Lists the current account's marked-for-delete rows, newest update first. isLocal chooses
        /// rows without a cloud file ID (true) or with one (false). Returns true with a list,
        /// possibly empty, when the query finishes.
        /// </summary>
        public bool get_delete_items(out List<ClipboardDeleteItem> output, bool isLocal)
        {
            var isFinished = false;

            output = null;
            // The MARK_DELETE value goes into the SQL as an integer. UpdatedTick is a text column,
            // so ordering compares strings; tick strings of equal length sort the same as their
            // numbers.
            var queryText = string.Format("SELECT {0}, {1}, {2} from SmartClipboard where {3} = @userID AND Status ==  {4}  order by {5} desc", DeviceUniqueIDKeyword, MacAddressKeyword, FileDownloadID, UserIDKeyword, (int)DBStatus.MARK_DELETE, UpdateTickKeyword);
            SQLiteDataReader reader = null;
            try
            {
                var command = new SQLiteCommand(queryText, _dbReadConnection);
                command.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                reader = command.ExecuteReader();
                // The list is created only after the reader opens. A failure before this leaves
                // output null; a failure while reading leaves a partial list and the method
                // returns false.
                output = new List<ClipboardDeleteItem>();
                while (reader.Read())
                {
                    // DeviceUniqueID and MacAddress are cast without a null check. A NULL in
                    // either throws, ends the whole loop and makes the method return false with
                    // the rows gathered so far.
                    var model = new ClipboardDeleteItem()
                    {
                        DeviceUniqueID = (string)reader[DeviceUniqueIDKeyword],
                        FileID = reader.IsDBNull(reader.GetOrdinal(FileDownloadID)) ? "" : (string)reader[FileDownloadID],
                        MacAddress = (string)reader[MacAddressKeyword],
                    };

                    // Exactly one of the two branches applies to each row, so the two modes
                    // together split the marked rows by whether FileID is empty.
                    if (isLocal)
                    {
                        if (string.IsNullOrEmpty(model.FileID))
                        {
                            output.Add(model);
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(model.FileID))
                        {
                            output.Add(model);
                        }
                    }
                }

                isFinished = true;
            }
            catch (Exception e)
            {
                LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "get_delete_items");
            }
            finally
            {
                if (reader != null)
                {
                    // Close is wrapped in its own try so a failure while closing cannot escape the
                    // finally block.
                    try
                    {
                        reader.Close();
                        reader = null;
                    }
                    catch { }
                }
            }

            return isFinished;
        }

        /// <summary>
        /// Returns one page of the current account's items, excluding marked-for-delete rows,
        /// newest created first, as view models built the same way as in getClipboardItemByID.
        /// </summary>
        public bool get_item_with_count(int count, int offset, out List<ClipboardItemViewModel> viewModelList)
        {
            var parseResult = false;

            viewModelList = null;

            // count and offset go straight into LIMIT and OFFSET. For example count 20 and offset
            // 40 returns the 41st to 60th rows in CreatedTick descending text order.
            var queryText = string.Format("SELECT {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7} , {8}, {9}, {10},{11},{12} from SmartClipboard where {13} = @userID AND Status !=  {14}  order by {15} desc Limit {16} Offset {17}", IdKeyword, TextKeyword, ImageKeyword, SourceKeyword, DeviceUniqueIDKeyword, DescriptionKeyword, MacAddressKeyword, StatusKeyword, CreateTickKeyword, UpdateTickKeyword, FileDownloadID, DataTypeKeyword, WebDescriptionKeyword, UserIDKeyword, (int)DBStatus.MARK_DELETE, CreateTickKeyword, count, offset);
            var isLoadError = false;
            var resultList = new List<ClipboardItemViewModel>();
            SQLiteDataReader reader = null;
            try
            {
                var command = new SQLiteCommand(queryText, _dbReadConnection);
                command.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                reader = command.ExecuteReader();

                while (reader.Read())
                {
                    var content = string.Empty;
                    byte[] img = null;
                    BitmapImage weblinkImage = null;

                    var imgIndexForHtml = string.Empty;
                    byte[] htmlPureTextImg = null;
                    BitmapImage htmlRenderImg = null;
                    var htmlText = string.Empty;

                    try
                    {
                        content = reader.IsDBNull(reader.GetOrdinal(TextKeyword)) ? "" : (string)reader[TextKeyword];
                        if (Constants.IsHtmlStr2(content, out imgIndexForHtml))
                        {
                            System.Text.StringBuilder stringBuilder = null;

                            // Unlike getClipboardItemByID, the return value is ignored here.
                            // htmlText takes whatever the builder holds, or an empty string when
                            // it is null.
                            StaticWebTool.get_html_text(imgIndexForHtml, out stringBuilder, 10);
                            htmlText = stringBuilder == null ? string.Empty : stringBuilder.ToString();
                            // HTML rows use the Image column as their render image, at the same
                            // maximum size as web-link thumbnails.
                            htmlPureTextImg = reader.IsDBNull(reader.GetOrdinal(ImageKeyword)) ? null : (byte[])reader[ImageKeyword];
                            if (htmlPureTextImg != null)
                            {
                                var htmlRenderImgLength = (double)System.Windows.Application.Current.Resources["DOUBLE_IMAGE_WEB_SMALL_LENGTH"];
                                htmlRenderImg = Constants.CreateBitmapImage(htmlPureTextImg, (int)htmlRenderImgLength);
                            }
                        }
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "get_item_with_count");
                    }

                    try
                    {
                        // As in getClipboardItemByID, any non-NULL image sets IsMaybeImage below.
                        // Only web-link text also gets a thumbnail.
                        if (!reader.IsDBNull(reader.GetOrdinal(ImageKeyword)))
                        {
                            img = (byte[])reader[ImageKeyword];
                            if (Constants.IsWebLink(content))
                            {
                                var webLinkImageLength = (double)System.Windows.Application.Current.Resources["DOUBLE_IMAGE_WEB_SMALL_LENGTH"];
                                weblinkImage = Constants.CreateBitmapImage(img, (int)webLinkImageLength);
                            }
                        }
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "get_item_with_count");
                    }

                    long createTickInt = 0;
                    try
                    {
                        long.TryParse(reader[CreateTickKeyword].ToString(), out createTickInt);
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "get_item_with_count");
                    }

                    long updateTickInt = 0;
                    try
                    {
                        long.TryParse(reader[UpdateTickKeyword].ToString(), out updateTickInt);
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "get_item_with_count");
                    }

                    try
                    {
                        // Source and MacAddress are cast without null checks, so a NULL in either
                        // throws here and that row is skipped.
                        resultList.Add(new ClipboardItemViewModel
                        {
                            IsMaybeImage = img != null,
                            WebLinkImage = weblinkImage,
                            DBID = (long)reader[IdKeyword],
                            TextOri = content,
                            Description = reader.IsDBNull(reader.GetOrdinal(DescriptionKeyword)) ? "" : (string)reader[DescriptionKeyword],
                            WebLinkDes = reader.IsDBNull(reader.GetOrdinal(WebDescriptionKeyword)) ? "" : (string)reader[WebDescriptionKeyword],
                            Source = (string)reader[SourceKeyword],
                            DeviceUniqueID = reader.IsDBNull(reader.GetOrdinal(DeviceUniqueIDKeyword)) ? "" : (string)reader[DeviceUniqueIDKeyword],
                            CreatedTicks = createTickInt,
                            UpdatedTicks = updateTickInt,
                            MacAddress = (string)reader[MacAddressKeyword],
                            FileID = reader.IsDBNull(reader.GetOrdinal(FileDownloadID)) ? string.Empty : (string)reader[FileDownloadID],
                            DataType = reader.IsDBNull(reader.GetOrdinal(DataTypeKeyword)) ? string.Empty : (string)reader[DataTypeKeyword],
                            DBStatus = (Models.DBStatus)reader[StatusKeyword],
                            HtmlDisplayText = htmlText,
                            HtmlRenderImage = htmlRenderImg,
                        });
                    }
                    catch (Exception inner)
                    {
                        // The loop keeps reading after a failed row, but this flag makes the whole
                        // page come back as false.
                        isLoadError = true;
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "get_item_with_count");
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "get_item_with_count");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            // A page with no rows also returns false. viewModelList stays null both then and after
            // any error, so false alone does not tell the end of the data from a failure.
            if (!isLoadError && resultList.Count > 0)
            {
                viewModelList = resultList;
                parseResult = true;
            }
            return parseResult;
        }

        /// <summary>
        /// Collects file names for rows whose status is UPLOAD_FAIL or DOWNLOAD_FAIL, for every
        /// account since there is no UserID filter. Rows that fail to convert are skipped, and the
        /// result is never null, only possibly empty.
        /// </summary>
        public List<string> get_none_upload_fileName()
        {
            var resultList = new List<string>();

            // The two status values are written into the SQL as integers. The selected columns are
            // the ones the view model below needs to work out a file name.
            var queryText = string.Format("SELECT {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7} , {8}, {9}, {10},{11},{12}  from SmartClipboard WHERE Status =  {13} OR Status =  {14} ", IdKeyword, TextKeyword, ImageKeyword, SourceKeyword, DeviceUniqueIDKeyword, DescriptionKeyword, MacAddressKeyword, StatusKeyword, CreateTickKeyword, UpdateTickKeyword, FileDownloadID, DataTypeKeyword, WebDescriptionKeyword, (int)DBStatus.UPLOAD_FAIL, (int)DBStatus.DOWNLOAD_FAIL);
            SQLiteDataReader reader = null;
            try
            {
                var command = new SQLiteCommand(queryText, _dbReadConnection);
                reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var content = string.Empty;
                    try
                    {
                        content = reader.IsDBNull(reader.GetOrdinal(TextKeyword)) ? "" : (string)reader[TextKeyword];
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "get_none_upload_fileName");
                    }

                    byte[] img = null;
                    try
                    {
                        if (!reader.IsDBNull(reader.GetOrdinal(ImageKeyword)))
                        {
                            img = (byte[])reader[ImageKeyword];
                        }
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "get_none_upload_fileName");
                    }

                    long createTickInt = 0;
                    try
                    {
                        long.TryParse(reader[CreateTickKeyword].ToString(), out createTickInt);
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "get_none_upload_fileName_0");
                    }

                    long updateTickInt = 0;
                    try
                    {
                        long.TryParse(reader[UpdateTickKeyword].ToString(), out updateTickInt);
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "get_none_upload_fileName_1");
                    }

                    try
                    {
                        // The view model is built only to call GetFileName(true), and just the
                        // returned string is kept. The item itself is thrown away.
                        resultList.Add(new ClipboardItemViewModel
                        {
                            IsMaybeImage = img != null,
                            DBID = (long)reader[IdKeyword],
                            TextOri = content,
                            Description = reader.IsDBNull(reader.GetOrdinal(DescriptionKeyword)) ? "" : (string)reader[DescriptionKeyword],
                            WebLinkDes = reader.IsDBNull(reader.GetOrdinal(WebDescriptionKeyword)) ? "" : (string)reader[WebDescriptionKeyword],
                            Source = (string)reader[SourceKeyword],
                            DeviceUniqueID = reader.IsDBNull(reader.GetOrdinal(DeviceUniqueIDKeyword)) ? "" : (string)reader[DeviceUniqueIDKeyword],
                            CreatedTicks = createTickInt,
                            UpdatedTicks = updateTickInt,
                            MacAddress = (string)reader[MacAddressKeyword],
                            FileID = reader.IsDBNull(reader.GetOrdinal(FileDownloadID)) ? string.Empty : (string)reader[FileDownloadID],
                            DataType = reader.IsDBNull(reader.GetOrdinal(DataTypeKeyword)) ? string.Empty : (string)reader[DataTypeKeyword],
                            DBStatus = (Models.DBStatus)reader[StatusKeyword],
                        }
                            .GetFileName(true)
                        );
                    }
                    catch (Exception inner)
                    {
                        LogWriter<SQLiteDB>.log_error(inner.Message, inner.HResult, "get_none_upload_fileName_2");
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "get_item_with_count");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return resultList;
        }

        /// <summary>
        /// Lists the device ID and MAC pair of each current-account row except those with
        /// UPLOAD_FAIL status, newest created first. Marked-for-delete rows are included because
        /// only UPLOAD_FAIL is filtered out.
        /// </summary>
        public bool get_all_item_primary_key_expNoneUploadFile(out List<KeyValuePair<string, string>> indexList)
        {
            var parseResult = false;

            indexList = null;

            var queryText = string.Format("SELECT {0}, {1} from SmartClipboard where {2} = @userID AND Status !=  {3}  order by {4} desc", DeviceUniqueIDKeyword, MacAddressKeyword, UserIDKeyword, (int)DBStatus.UPLOAD_FAIL, CreateTickKeyword);
            SQLiteDataReader reader = null;
            try
            {
                var command = new SQLiteCommand(queryText, _dbReadConnection);
                command.Parameters.AddWithValue("@userID", App.LastLogonAccount ?? string.Empty);
                reader = command.ExecuteReader();

                indexList = new List<KeyValuePair<string, string>>();
                while (reader.Read())
                {
                    // Key holds the device ID, or an empty string when NULL, and Value holds the
                    // MAC address. A NULL MacAddress throws on the cast, ends the loop and makes
                    // the method return false.
                    var deviceUniqueID = reader.IsDBNull(reader.GetOrdinal(DeviceUniqueIDKeyword)) ? "" : (string)reader[DeviceUniqueIDKeyword];
                    var macAddress = (string)reader[MacAddressKeyword];

                    indexList.Add(
                        new KeyValuePair<string, string>(deviceUniqueID, macAddress));
                }
                parseResult = true;
            }
            catch (Exception e)
            {
                LogWriter<SQLiteDB>.log_error(e.Message, e.HResult, "get_all_item_primary_key");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader = null;
                }
            }

            return parseResult;
        }

        #endregion

    }
}
