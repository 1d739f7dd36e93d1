/*
 * Stores user settings in one XML file in the application's database folder and keeps a refresh
 * token in a separate file in the same folder. write_smartClipboard_config rebuilds the whole
 * settings file with User and HotKey elements. The window-position writer loads that file, adds or
 * updates a Windows element and saves it back, so it does nothing until the full writer has run
 * once. A later full write drops the saved window position. The readers parse the same elements
 * back into out parameters and report success as a bool. All settings-file access is serialized on
 * one lock and token access on a second, so the two files never wait on each other.
 */
using System;
using System.Text;

using SmartClipboardBRIVERIA.OS;
using System.Xml;
using System.IO;
using System.Threading;
using SmartClipboardBRIVERIA.CLIP;
using System.Windows;



namespace SmartClipboardBRIVERIA.Data
{
    public class ConfigHelper
    {
        private static readonly string AccessToken_keyword = "AccessToken";
        private static readonly string AuthenticationToken_keyword = "AuthenticationToken";
        private static readonly string RefreshToken_keyword = "RefreshToken";
        private static readonly string UserId_keyword = "UserId";

        /// <summary>
        /// Every settings method joins this name with App.SQLiteDBFolderPath, so all readers and
        /// writers work on the same single file.
        /// </summary>
        private static readonly string _smartClipboardFileName = "SmartClipboardConfig.xml";

        /// <summary>
        /// Both locks are static and so shared by every caller in the process; this one guards the
        /// refresh token file, the other the settings XML.
        /// </summary>
        private static object _sync_token_root = new object();
        private static object _sync_config_root = new object();

        /// <summary>
        /// Builds the complete settings document as text and replaces the file with it. Returns
        /// true only when the open, write and flush succeed. Returns false when target is null, or
        /// when opening or writing throws, which is logged.
        /// </summary>
        public static bool write_smartClipboard_config(string currentAccount,
                                                       string password,
                                                       bool autoLogin,
                                                       bool neverShowWelcom,
                                                       bool firstTimeLogginOneDrive,
                                                       CurKeyBoardTarget target)
        {
            
            bool bOk = false;

            lock (_sync_config_root)
            {
                // A null hotkey target aborts before the old file is touched, so the previous
                // settings survive.
                if (target == null)
                    return bOk;

                StringBuilder sb = new StringBuilder();

                sb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8"" ?>");
                sb.AppendLine(@"<SmartClipboardConfig>");

                // A null or empty password is written as an empty attribute;
                // read_smartClipboard_config checks for that empty value and skips decryption.
                string passwordEncrypted = string.Empty;
                if (!string.IsNullOrEmpty(password))
                    passwordEncrypted = SecurityHelper.create_encrypted_string(password);

                // Booleans format as True or False, which bool.Parse in read_smartClipboard_config
                // accepts; the account and the hot key are escaped for the attribute text, and the
                // encrypted password is Base64, which needs no escaping.
                sb.AppendFormat(@"<User LastLogonMicrosoftAccount=""{0}""  AutoLogin=""{1}"" NeverShowWelcom=""{2}"" LastLogonPassword=""{3}"" FirstTimeLogginOneDrive=""{4}"" />" + "\r\n",
                                               System.Security.SecurityElement.Escape(currentAccount),
                                               autoLogin,
                                               neverShowWelcom,
                                               passwordEncrypted,
                                               firstTimeLogginOneDrive);

                // AppendFormat adds no line break here, so the closing tag from the next
                // AppendLine lands on the same line, which the XML parser ignores.
                sb.AppendFormat(@"<HotKey Ctrl=""{0}"" Alt=""{1}"" Shift=""{2}"" Key=""{3}"" />", target.IsCtrlOn, target.IsAltOn, target.IsShiftOn, System.Security.SecurityElement.Escape(target.FuncKey));

                sb.AppendLine(@"</SmartClipboardConfig>");

                string MicroSoftLoginCfg = Path.Combine(App.SQLiteDBFolderPath, _smartClipboardFileName);
                

                // FileMode.Create below truncates the file, so a failed delete, which is
                // swallowed, leaves no old tail after shorter text. The half-second pause runs only
                // after a successful delete.
                if (File.Exists(MicroSoftLoginCfg))
                {
                    try
                    {
                        File.Delete(MicroSoftLoginCfg);
                        Thread.Sleep(500);
                    }
                    catch
                    {
                    }
                }

                Stream stream = null;
                StreamWriter streamWriter = null;

                try
                {
                    // FileShare.Read still lets other handles read the file during the write;
                    // writers in this process are already excluded by the lock.
                    stream = new FileStream(MicroSoftLoginCfg, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                    streamWriter = new StreamWriter(stream);
                    string sbContent = sb.ToString();
                    streamWriter.Write(sbContent);
                    streamWriter.Flush();

                    bOk = true;

                }
                catch (Exception e)
                {
                    LogWriter<ConfigHelper>.log_error(e.Message, e.HResult, "write_smartClipboard_config");
                }
                finally
                {
                    // Closing the StreamWriter also closes the FileStream beneath it, so the later
                    // Close on stream has no further effect.
                    if (streamWriter != null)
                    {
                        streamWriter.Close();
                        streamWriter = null;
                    }

                    if (stream != null)
                    {
                        stream.Close();
                        stream = null;
                    }
                }
            }

            return bOk;
        }

        /// <summary>
        /// Adds or updates the Windows element with the given position and saves the file. Returns
        /// false without writing when the settings file does not exist yet, and also when loading
        /// or saving throws, which is logged.
        /// </summary>
        public static bool write_smartClipboard_windows_config(double winLeft, double winTop, double winHeight)
        {
            bool bOk = false;

            string MicroSoftLoginCfg = Path.Combine(App.SQLiteDBFolderPath, _smartClipboardFileName);

            lock (_sync_config_root)
            {

                if (!File.Exists(MicroSoftLoginCfg))
                    return bOk;

                Stream stream = null;

                try
                {
                    // The stream is used only to load the document and is closed before Save,
                    // because its FileShare.Read would stop Save from opening the same path for
                    // writing.
                    stream = new FileStream(MicroSoftLoginCfg, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);


                    XmlDocument xmlDoc = new XmlDocument();

                    xmlDoc.Load(stream);

                    // Called on the document itself, this finds the SmartClipboardConfig root
                    // element; the second call then finds or creates the Windows element under it.
                    XmlNode configRoot = CheckChildNode(xmlDoc, xmlDoc, "SmartClipboardConfig");
                    XmlElement windows = CheckChildNode(xmlDoc, configRoot, "Windows") as XmlElement;

                    // ToString uses the current culture, and double.TryParse in
                    // read_smartClipboard_windows_config uses it too, so the values round-trip
                    // while the culture stays the same.
                    windows.SetAttribute("WinLeft", winLeft.ToString());
                    windows.SetAttribute("WinTop", winTop.ToString());
                    windows.SetAttribute("WinHeight", winHeight.ToString());

                    stream.Close();
                    stream = null;

                    xmlDoc.Save(MicroSoftLoginCfg);

                    bOk = true;
                }
                catch (Exception e)
                {
                    LogWriter<ConfigHelper>.log_error(e.Message, e.HResult, "read_smartClipboard_windows_config");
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

            return bOk;
        }

        /// <summary>
        /// Returns the first node that childName selects under parentNode as an XPath. When nothing
        /// matches, it creates a Windows element, appends it and returns it. Returns null for a
        /// null document, a null parent or an empty name, and also when the lookup or creation
        /// throws, which is logged.
        /// </summary>
        private static XmlNode CheckChildNode(XmlDocument xmlDoc, XmlNode parentNode, string childName)
        {
            XmlNode childNode = null;

            if (xmlDoc == null || parentNode == null || string.IsNullOrEmpty(childName))
                return childNode;

            try
            {
                childNode = parentNode.SelectSingleNode(childName);
                if (childNode == null)
                {
                    // The new element takes the root's namespace URI, so it serializes without an
                    // xmlns attribute when the root has none.
                    childNode = xmlDoc.CreateElement("Windows", xmlDoc.DocumentElement.NamespaceURI);
                    parentNode.AppendChild(childNode);
                }
            }
            catch (Exception e)
            {
                LogWriter<ConfigHelper>.log_error(e.Message, e.HResult, "CheckChildNode");
            }


            return childNode;
        }

        /// <summary>
        /// Fills the three out values from the Windows element. They stay 0 and the result is false
        /// when the file or element is missing. A missing attribute throws a null reference into
        /// the catch, which logs and returns false, possibly after some values were already set.
        /// </summary>
        public static bool read_smartClipboard_windows_config(out double winLeft, out double winTop, out double winHeight)
        {
            bool bOk = false;

            winLeft = 0;
            winTop = 0;
            winHeight = 0;


            string MicroSoftLoginCfg = Path.Combine(App.SQLiteDBFolderPath, _smartClipboardFileName);

            lock (_sync_config_root)
            {
                if (!File.Exists(MicroSoftLoginCfg))
                    return bOk;

                Stream stream = null;

                try
                {
                    stream = new FileStream(MicroSoftLoginCfg, FileMode.Open, FileAccess.Read, FileShare.Read);
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(stream);

                    XmlNode windowsEntryNode = xmlDoc.SelectSingleNode(@"SmartClipboardConfig/Windows");

                    // Returning inside the try still runs the finally block, so the stream is
                    // closed on this path too.
                    if (windowsEntryNode == null)
                        return bOk;

                    // TryParse sets a value to 0 when its text does not parse, and the read still
                    // reports success.
                    double.TryParse(windowsEntryNode.Attributes["WinLeft"].Value, out winLeft);
                    double.TryParse(windowsEntryNode.Attributes["WinTop"].Value, out winTop);
                    double.TryParse(windowsEntryNode.Attributes["WinHeight"].Value, out winHeight);

                    bOk = true;

                }
                catch (Exception e)
                {
                    LogWriter<ConfigHelper>.log_error(e.Message, e.HResult, "write_smartClipboard_windows_config");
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

            return bOk;
        }

        /// <summary>
        /// Returns true only when both the User and HotKey elements exist and every required
        /// attribute is present and parses. On a failure part way through, the outputs may be
        /// partly filled and target may still be null.
        /// </summary>
        public static bool read_smartClipboard_config(out string account,
                                                      out string password,
                                                      out bool autoLogin,
                                                      out bool neverShowWelcom,
                                                      out bool firstTimeLogginOneDrive,
                                                      out CurKeyBoardTarget target)
        {
            bool bOk = false;

            password = account = string.Empty;
            neverShowWelcom = autoLogin = firstTimeLogginOneDrive = false;
            target = null;

            string MicroSoftLoginCfg = Path.Combine(App.SQLiteDBFolderPath, _smartClipboardFileName);

            lock (_sync_config_root)
            {
                if (!File.Exists(MicroSoftLoginCfg))
                    return bOk;

                XmlDocument xmlDoc = null;
                Stream stream = null;

                try
                {
                    stream = new FileStream(MicroSoftLoginCfg, FileMode.Open, FileAccess.Read, FileShare.Read);
                    xmlDoc = new XmlDocument();
                    xmlDoc.Load(stream);

                    XmlNode locginEntryNode = xmlDoc.SelectSingleNode(@"SmartClipboardConfig/User");
                    // Early returns from inside the try still run the finally block, which closes
                    // the stream.
                    if (locginEntryNode == null)
                        return bOk;

                    XmlNode hotkeyEntryNode = xmlDoc.SelectSingleNode(@"SmartClipboardConfig/HotKey");
                    if (hotkeyEntryNode == null)
                        return bOk;

                    account = locginEntryNode.Attributes["LastLogonMicrosoftAccount"].Value;
                    autoLogin = bool.Parse(locginEntryNode.Attributes["AutoLogin"].Value);
                    neverShowWelcom = bool.Parse(locginEntryNode.Attributes["NeverShowWelcom"].Value);


                    string passwordEncrpted = locginEntryNode.Attributes["LastLogonPassword"].Value;
                    // An empty stored password is passed through as is; only non-empty text goes
                    // to SecurityHelper for decryption.
                    if (string.IsNullOrEmpty(passwordEncrpted))
                        password = passwordEncrpted;
                    else
                        password = SecurityHelper.create_decrypted_string(passwordEncrpted);

                    target = new CurKeyBoardTarget()
                    {
                        IsAltOn = bool.Parse(hotkeyEntryNode.Attributes["Alt"].Value),
                        IsShiftOn = bool.Parse(hotkeyEntryNode.Attributes["Shift"].Value),
                        IsCtrlOn = bool.Parse(hotkeyEntryNode.Attributes["Ctrl"].Value),
                        FuncKey = hotkeyEntryNode.Attributes["Key"].Value
                    };

                    // FirstTimeLogginOneDrive is read in its own try so that a file without this
                    // attribute still loads, leaving the flag false.
                    try
                    {
                        firstTimeLogginOneDrive = bool.Parse(locginEntryNode.Attributes["FirstTimeLogginOneDrive"].Value);
                    }
                    catch
                    {
                    }

                    bOk = true;

                }
                catch (Exception e)
                {
                    LogWriter<ConfigHelper>.log_error(e.Message, e.HResult, "read_login_config");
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

            return bOk;
        }

        /// <summary>
        /// Replaces the token file with the token text. Deleting first means AppendAllText starts a
        /// fresh file rather than adding to the old text, and the folder is created if it is
        /// missing. File errors here are not caught and reach the caller.
        /// </summary>
        public static bool write_refresh_token_config(string refreshToken)
        {
            bool bOk = false;

            lock (_sync_token_root)
            {
                string tokenFileLocation = Path.Combine(App.SQLiteDBFolderPath, @"RefreshTokenInfo.xml");

                if (File.Exists(tokenFileLocation))
                    File.Delete(tokenFileLocation);

                if (!Directory.Exists(Path.GetDirectoryName(tokenFileLocation)))
                    Directory.CreateDirectory(Path.GetDirectoryName(tokenFileLocation));

                File.AppendAllText(tokenFileLocation, refreshToken);
                bOk = true;

            }

            return bOk;
        }

        /// <summary>
        /// refreshToken receives the whole file text and the result is true whenever the file
        /// exists; userID is always returned empty. Errors from ReadAllText reach the caller.
        /// </summary>
        public static bool read_refresh_token_config(out string userID, out string refreshToken)
        {
            bool bOk = false;

            userID = string.Empty;
            refreshToken = string.Empty;

            string tokenFileLocation = Path.Combine(App.SQLiteDBFolderPath, @"RefreshTokenInfo.xml");

            lock (_sync_token_root)
            {
                if (!File.Exists(tokenFileLocation))
                    return bOk;

                

                refreshToken = File.ReadAllText(tokenFileLocation);

                bOk = true;
            }

            return bOk;
        }

        
    }


    
}
