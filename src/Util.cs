/*
 * Gathers static helpers used across the app: synthetic keystrokes, markup-to-text conversion and
 * escaping, MD5-based duplicate checks, WPF visual-tree searches, image extension mapping, reading
 * an image from the clipboard, and switching system cursors through the registry. It also makes
 * single WMI, network and touch-keyboard calls. Shared state is limited to the lock for
 * do_ctrl_plus_c, the cached result of the device check and the saved cursor paths, which
 * getDefaultCursor must fill before restoreCursor can put them back. BinaryStructConverter moves
 * structs to and from byte arrays and is used to rebuild a BMP file header for clipboard DIB data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Threading;
using System.Windows;
using System.IO;
using Microsoft.Win32;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Management;

namespace SmartClipboardBRIVERIA
{
    class Util
    {
        
        /// <summary>
        /// A Graphics over the bitmap supplies a reference HDC used only to create the Metafile in
        /// the stream. The HDC is released before that Graphics is disposed, because a Graphics
        /// cannot be used while its HDC is held. A second Graphics over the metafile then draws the
        /// image at 0,0. The metafile is disposed before returning and the stream position is not
        /// reset, so callers need to seek to 0 before reading.
        /// </summary>
        public static MemoryStream MakeMetafileStream(System.Drawing.Bitmap image)
        {
            Graphics g = null;
            System.Drawing.Imaging.Metafile mf = null;
            MemoryStream memoryStream = new MemoryStream();
            try
            { 
                // Creates a new Windows metafile from image.
                g = Graphics.FromImage(image);

                IntPtr ipHdc = g.GetHdc();

                mf = new System.Drawing.Imaging.Metafile(memoryStream, ipHdc);

                g.ReleaseHdc(ipHdc);
                g.Dispose();
                g = Graphics.FromImage(mf);
                // Draw the image onto the metafile.
                g.DrawImage(image, 0, 0);
            }
            finally
            { 
                if (g != null) 
                    g.Dispose();
                if (mf != null)
                    mf.Dispose();
            }
            return memoryStream;
        }
        /// <summary>
        /// Reuses one INPUT slot for four SendInput calls, changing only wVk and dwFlags: Control
        /// down, V down, V up, Control up. The target therefore sees V while Control is held.
        /// </summary>
        public static void SendSystemPasteEvent()
        {
            Win32.INPUT[] inputList = new Win32.INPUT[1];
            inputList[0].type = Win32.INPUT_KEYBOARD;
            inputList[0].ki.time = 0;
            inputList[0].ki.dwExtraInfo = IntPtr.Zero;
            inputList[0].ki.wScan = 0;

            // CTRL down
            inputList[0].ki.dwFlags = 0;
            inputList[0].ki.wVk = (ushort)Win32.VirtualKeyShort.CONTROL;
            Win32.SendInput(1, inputList, Marshal.SizeOf(inputList[0]));

            // v down
            inputList[0].ki.dwFlags = 0;
            inputList[0].ki.wVk = (ushort)Win32.VirtualKeyShort.KEY_V;
            Win32.SendInput(1, inputList, Marshal.SizeOf(inputList[0]));

            // v up
            inputList[0].ki.dwFlags = (uint)Win32.KEYEVENTF.KEYUP;
            inputList[0].ki.wVk = (ushort)Win32.VirtualKeyShort.KEY_V;
            Win32.SendInput(1, inputList, Marshal.SizeOf(inputList[0]));

            // CTRL up
            inputList[0].ki.dwFlags = (uint)Win32.KEYEVENTF.KEYUP;
            inputList[0].ki.wVk = (ushort)Win32.VirtualKeyShort.CONTROL;
            Win32.SendInput(1, inputList, Marshal.SizeOf(inputList[0]));
        }
        /// <summary>
        /// Sends two key presses and then their releases in reverse order through keybd_event,
        /// pausing 1 ms after each event. The lock keeps concurrent callers from interleaving their
        /// events.
        /// </summary>
        public static void do_ctrl_plus_c()
        {
            lock (_syncRoot)
            {
                keybd_event(162, 0, 0, UIntPtr.Zero);
                Thread.Sleep(1);
                keybd_event(67, 0, 0, UIntPtr.Zero);
                Thread.Sleep(1);
                keybd_event(67, 0, (uint)Win32.KEYEVENTF.KEYUP, UIntPtr.Zero);
                Thread.Sleep(1);
                keybd_event(162, 0, (uint)Win32.KEYEVENTF.KEYUP, UIntPtr.Zero);
                Thread.Sleep(1);
            }
        }

        static object _syncRoot = new object();

        //use Windows API (user32.dll)
        //send Keyboard event to system
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        /// <summary>
        /// Produces one line of text. Each tag, even one that spans lines, becomes a space; CR and
        /// LF are removed, runs of spaces collapse, five entities are decoded and one leading space
        /// is dropped. &amp;amp; is decoded last, so &amp;amp;lt; yields &amp;lt; rather than &lt;.
        /// Spaces produced from &amp;nbsp; are not collapsed, because that step comes after the
        /// loop. Example: &lt;p&gt;a&lt;/p&gt;, LF, &lt;p&gt;b&lt;/p&gt; becomes " a  b " once the
        /// LF is removed, and then "a b ".
        /// </summary>
        public static String stripXml(String enXml)
        {
            if (enXml == null)
                return "";
            enXml = Regex.Replace(enXml, "<(.|\\n)*?>", " ");
            enXml = enXml.Replace("\r", "").Replace("\n", "");
            while (enXml.Contains("  "))
                enXml = enXml.Replace("  ", " ");
            enXml = enXml.Replace("&nbsp;", " ");
            enXml = enXml.Replace("&apos;", "'");
            enXml = enXml.Replace("&lt;", "<");
            enXml = enXml.Replace("&gt;", ">");
            enXml = enXml.Replace("&amp;", "&");
            return enXml.StartsWith(" ") ? enXml.Substring(1) : enXml;
        }


        /// <summary>
        /// Escapes &amp;, ', &lt; and &gt;. The &amp; goes first so that the ampersands added by
        /// the later steps are not escaped twice; double quotes are left untouched. Example:
        /// a&lt;b&amp;'c becomes a&amp;lt;b&amp;amp;&amp;apos;c.
        /// </summary>
        public static String translate2Html(String text)
        {
            if (text == null)
                return "";
            text = text.Replace("&", "&amp;");
            text = text.Replace("'", "&apos;");
            text = text.Replace("<", "&lt;");
            text = text.Replace(">", "&gt;");
            return text;
        }

        /// <summary>
        /// Equal arrays always give true because their hex MD5 digests match. A new MD5 instance is
        /// created on each call.
        /// </summary>
        public static bool verifyDuplicated(byte[] input, byte[] old)
        {
            MD5 md5Hash = MD5.Create();
            string hash1 = getMd5Hash(md5Hash, input);
            string hash2 = getMd5Hash(md5Hash, old);
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            if (0 == comparer.Compare(hash1, hash2))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool verifyDuplicated(string input, string old)
        {
            MD5 md5Hash = MD5.Create();
            string hash1 = getMd5Hash(md5Hash, input);
            string hash2 = getMd5Hash(md5Hash, old);
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            if (0 == comparer.Compare(hash1, hash2))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        private static String getMd5Hash(MD5 md5Hash, Byte[] input)
        {
            byte[] data = md5Hash.ComputeHash(input);

            StringBuilder sBuilder = new StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            return sBuilder.ToString();
        }
        /// <summary>
        /// Equal strings give equal UTF-8 bytes and therefore equal results, which is all that the
        /// string overload of verifyDuplicated relies on.
        /// </summary>
        private static String getMd5Hash(MD5 md5Hash, string input)
        {
            byte[] data = md5Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));

            return getMd5Hash(md5Hash, data);
        }

        /// <summary>
        /// Iterative depth-first search with an explicit stack that returns the first
        /// FrameworkElement whose Name equals name, or null. Children are pushed in index order, so
        /// the last child is searched first. A child that is not a FrameworkElement is skipped
        /// along with its subtree.
        /// </summary>
        public static FrameworkElement FindByName(string name, FrameworkElement root)
        {
            var stack = new Stack<FrameworkElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current != null)
                {
                    if (current.Name == name)
                        return current;
                    int count = VisualTreeHelper.GetChildrenCount(current);
                    for (int i = 0; i < count; i++)
                    {
                        DependencyObject child = VisualTreeHelper.GetChild(current, i);
                        if (child is FrameworkElement)
                            stack.Push((FrameworkElement)child);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Recursive depth-first search for an exact runtime type match, so subclasses do not
        /// match. Calling ApplyTemplate on each visited element lets controls build their template
        /// children before those are counted. A child that is not a FrameworkElement becomes null
        /// and ends that branch.
        /// </summary>
        public static FrameworkElement FindByType(Type type, FrameworkElement root)
        {
            if (root == null)
                return null;
            if (root.GetType() == type)
            {
                return root;
            }
            FrameworkElement result = null;
            root.ApplyTemplate();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                Visual child = VisualTreeHelper.GetChild(root, i) as Visual;
                result = FindByType(type, child as FrameworkElement);
                if (result != null)
                    break;
            }

            return result;
        }

        // The constraint names no WPF type, so that Util loads where WPF does not (the tests on Linux).
        public static T FindParent<T>(FrameworkElement element)
            where T : class
        {
            // Starts from the element's parent, so the element itself is never returned. Returns
            // the nearest ancestor that is a T, or null once a parent is missing or is not a
            // FrameworkElement.
            FrameworkElement parent = VisualTreeHelper.GetParent(element) as FrameworkElement;
            while (parent != null)
            {
                T correctlyTyped = parent as T;
                if (correctlyTyped != null)
                {
                    return correctlyTyped;
                }

                return FindParent<T>(parent);
            }
            return null;
        }
        /// <summary>
        /// Cached device check: 0 means not yet checked, 1 means found, 2 means not found.
        /// </summary>
        private static int deviceStatusChange = 0;

        /// <summary>
        /// to check wether the device status can be changed (for jade 1104)
        /// </summary>
        /// <returns>yes:true, no:false</returns>
        public static bool canCheckDeviceStatusChange()
        {
            // While the cache is 0 the WMI query runs; once it is 1 or 2, the cached answer is
            // returned.
            if (deviceStatusChange == 0)
            {
                checkDeviceStatusChange();
            }

            return deviceStatusChange == 1;
        }

        /// <summary>
        /// Looks through Plug and Play devices whose caption contains Slate Indicator and stores 1
        /// as soon as one lists PNP0C60 among its CompatibleID values. No match, or a
        /// ManagementException, stores 2. Any other exception propagates and leaves 0, so the next
        /// call queries again.
        /// </summary>
        private static void checkDeviceStatusChange()
        {
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                  @"root\CIMV2", "SELECT * FROM Win32_PnPEntity WHERE Caption LIKE \"%Slate Indicator%\"");
                foreach (ManagementObject share in searcher.Get())
                {
                    foreach (PropertyData info in share.Properties)
                    {
                        if (info.Name == "CompatibleID")
                        {
                            string[] values = (string[])info.Value;
                            foreach (string s in values)
                            {
                                if (values.Contains("PNP0C60"))
                                {
                                    deviceStatusChange = 1;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            catch (ManagementException)
            { }
            deviceStatusChange = 2;
        }


        /// <summary>
        /// Matches on the string's ending only, ignoring case, so png, .PNG and image/png all give
        /// a PNG encoder. image/jpeg ends in JPEG rather than JPG, so it throws
        /// NotImplementedException like any other ending. Each call returns a new encoder.
        /// </summary>
        public static BitmapEncoder getBitmapEncoder(string mime)
        {
            BitmapEncoder encoder = null;

            if (mime.ToUpper().EndsWith("JPG"))
            {
                encoder = new JpegBitmapEncoder();
            }
            else if (mime.ToUpper().EndsWith("PNG"))
            {
                encoder = new PngBitmapEncoder();
            }
            else if (mime.ToUpper().EndsWith("BMP"))
            {
                encoder = new BmpBitmapEncoder();
            }
            else if (mime.ToUpper().EndsWith("GIF"))
            {
                encoder = new GifBitmapEncoder();
            }
            else
            {
                throw new NotImplementedException(mime + " Encoder isn't implemented");
            }
            return encoder;
        }

        /// <summary>
        /// Uses the same ending test as getBitmapEncoder and returns one of four MIME types or
        /// throws.
        /// </summary>
        public static string getMimeType(string ext)
        {
            string ret = "";
            if (ext.ToUpper().EndsWith("JPG"))
            {
                ret = "image/jpeg";
            }
            else if (ext.ToUpper().EndsWith("PNG"))
            {
                ret = "image/png";
            }
            else if (ext.ToUpper().EndsWith("BMP"))
            {
                ret = "image/bmp";
            }
            else if (ext.ToUpper().EndsWith("GIF"))
            {
                ret = "image/gif";
            }
            else
            {
                throw new NotImplementedException(ext + " type isn't supported");
            }
            return ret;
        }

        /// <summary>
        /// Tries a file list first: only its first entry is used, and it is loaded by absolute URI
        /// if it ends with a supported extension; otherwise the result is null. A DIB is instead
        /// prefixed with a rebuilt BITMAPFILEHEADER so that BitmapFrame can decode it as a BMP
        /// stream. WPF clipboard access needs an STA thread.
        /// </summary>
        public static BitmapFrame getImageFromClipboard()
        {
            MemoryStream stream = null;
            if (Clipboard.ContainsData(DataFormats.FileDrop))
            {
                StringCollection sc = Clipboard.GetFileDropList();
                if (sc[0].ToUpper().EndsWith("JPG") || sc[0].ToUpper().EndsWith("PNG") ||
                    sc[0].ToUpper().EndsWith("BMP") || sc[0].ToUpper().EndsWith("GIF"))
                {
                    return BitmapFrame.Create(new Uri(sc[0], UriKind.Absolute));

                }
            }
            else if (Clipboard.ContainsData(DataFormats.Dib))
            {
                stream = Clipboard.GetData(DataFormats.Dib) as MemoryStream;
            }

            if (stream != null)
            {
                // The whole DIB is read, but FromByteArray uses only the first 40 bytes, which is
                // the size of BITMAPINFOHEADER.
                byte[] bytesForInfoHeader = new byte[stream.Length];
                stream.Read(bytesForInfoHeader, 0, bytesForInfoHeader.Length);
                BITMAPINFOHEADER bmi = BinaryStructConverter.FromByteArray<BITMAPINFOHEADER>(bytesForInfoHeader);
                // Pack = 2 gives 14 bytes (2 + 4 + 2 + 2 + 4), the BMP file header size; default
                // packing would add padding after bfType.
                int fileHeaderLength = Marshal.SizeOf(typeof(Util.BITMAPFILEHEADER));
                int dibHeaderLength = bmi.biSize;
                // bfSize adds the file header, the info header and biSizeImage. For example, a
                // 40-byte header with 1000 pixel bytes gives 14 + 40 + 1000 = 1054.
                int totalLength = fileHeaderLength + bmi.biSize + bmi.biSizeImage;
                // bfOffBits examples: an 8-bit DIB with a 40-byte header and biClrUsed 0 gives 14
                // + 40 + 256 × 4 = 1078. A 32-bit BI_BITFIELDS DIB with a 40-byte header gives 14
                // + 40 + 12 = 66.
                byte[] bytesForFileHeader = BinaryStructConverter.ToByteArray<BITMAPFILEHEADER>(new BITMAPFILEHEADER()
                {
                    bfType = BITMAPFILEHEADER.BM,
                    bfSize = totalLength,
                    bfReserved1 = 0,
                    bfReserved2 = 0,
                    // A palette of 8 bits or fewer with biClrUsed 0 has all 2^biBitCount colors,
                    // and BI_BITFIELDS (3) after a 40-byte header adds three color masks.
                    bfOffBits = fileHeaderLength + dibHeaderLength + (bmi.biCompression == 3 && dibHeaderLength == 40 ? 12 : 0)
                        + (bmi.biClrUsed == 0 && bmi.biBitCount <= 8 ? 1 << bmi.biBitCount : bmi.biClrUsed) * 4
                });
                MemoryStream memStream = new MemoryStream();
                // The DIB bytes follow the 14-byte header unchanged, and the stream is rewound so
                // that BitmapFrame reads from the start.
                memStream.Write(bytesForFileHeader, 0, fileHeaderLength);
                memStream.Write(bytesForInfoHeader, 0, bytesForInfoHeader.Length);
                memStream.Seek(0, SeekOrigin.Begin);
                return BitmapFrame.Create(memStream);
            }
            return null;
        }
        /// <summary>
        /// The static BM field is not part of the marshaled layout; only the five instance fields
        /// are written.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct BITMAPFILEHEADER
        {
            public static readonly short BM = 0x4d42; // BM
            public short bfType;
            public int bfSize;
            public short bfReserved1;
            public short bfReserved2;
            public int bfOffBits;
        };
        private struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }


        /// <summary>
        /// Cursor paths saved by getDefaultCursor for restoreCursor; both are null until
        /// getDefaultCursor runs.
        /// </summary>
        static string defaultCur;
        static string defaultIBeamCur;
        /// <summary>
        /// get default mouse pointer
        /// </summary>
        public static void getDefaultCursor()
        {
            // Registry.GetValue returns null for a missing key or value, so a missing Arrow entry
            // later makes restoreCursor do nothing.
            defaultCur = Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Cursors\", "Arrow", null) as string;
            defaultIBeamCur = Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Cursors\", "IBeam", null) as string;
        }

        /// <summary>
        /// Points Arrow and IBeam at Common.ChangedCurLocation. SPI_SETCURSORS then reloads the
        /// system cursors from the registry, and the SPIF flags save and broadcast the change.
        /// </summary>
        public static void changeCursor()
        {
            Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\Cursors\", "Arrow", Common.ChangedCurLocation);
            Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\Cursors\", "IBeam", Common.ChangedCurLocation);

            Win32.SystemParametersInfo(Win32.SPI_SETCURSORS, 0, null, Win32.SPIF_UPDATEINIFILE | Win32.SPIF_SENDCHANGE);
        }

        public static void restoreCursor()
        {
            if (defaultCur == null)
                return;
            Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\Cursors\", "Arrow", defaultCur);
            // A missing IBeam value is written back as an empty string.
            Registry.SetValue(@"HKEY_CURRENT_USER\Control Panel\Cursors\", "IBeam", defaultIBeamCur ?? "");

            Win32.SystemParametersInfo(Win32.SPI_SETCURSORS, 0, null, Win32.SPIF_UPDATEINIFILE | Win32.SPIF_SENDCHANGE);
        }

        /// <summary>
        /// Returns true only for a 200 response to a GET on a fixed public site within 5000 ms. Any
        /// exception, including the WebException raised for error statuses and timeouts, gives
        /// false.
        /// </summary>
        public static bool CheckConnection()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://www.google.com");
                request.Timeout = 5000;
                request.Credentials = CredentialCache.DefaultNetworkCredentials;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Process.Start throws if the executable is not at this fixed path.
        /// </summary>
        public static void openKeyboard()
        {
            ProcessStartInfo psi = new ProcessStartInfo(@"C:\Program Files\Common Files\Microsoft Shared\ink\TabTip.exe");
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(psi);
        }

        /// <summary>
        /// PostMessage returns without waiting for the window found by class name to act on the
        /// close command.
        /// </summary>
        public static void closeKeyboard()
        {
            uint WM_SYSCOMMAND = 0x0112;
            uint SC_CLOSE = 0xF060;
            Win32.PostMessage(Win32.FindWindow("IPTip_Main_Window", null).ToInt32(), WM_SYSCOMMAND, (int)SC_CLOSE, 0);
        }

        /// <summary>
        /// Returns the first non-null MacAddress in the order WMI lists the adapters, or an empty
        /// string if there is none.
        /// </summary>
        public static string GetMacAddress()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            String MacAddress = "";
            foreach (ManagementObject mo in moc)
            {
                if (mo["MacAddress"] != null)
                {
                    MacAddress = mo["MacAddress"].ToString();
                    break;
                }
            }

            return MacAddress;
        }
        /// <summary>
        /// Uses the same ending test as getBitmapEncoder and returns the lowercase extension
        /// without a dot.
        /// </summary>
        public static string getBitmapExt(string mime)
        {

            if (mime.ToUpper().EndsWith("JPG"))
            {
                return "jpg";
            }
            else if (mime.ToUpper().EndsWith("PNG"))
            {
                return "png";
            }
            else if (mime.ToUpper().EndsWith("BMP"))
            {
                return "bmp";
            }
            else if (mime.ToUpper().EndsWith("GIF"))
            {
                return "gif";
            }
            else
            {
                throw new NotImplementedException(mime + " Encoder isn't implemented");
            }
        }

    }

    /// <summary>
    /// Each method copies through an unmanaged buffer of Marshal.SizeOf(T) bytes, which is freed in
    /// finally even if marshaling throws.
    /// </summary>
    public static class BinaryStructConverter
    {
        public static T FromByteArray<T>(byte[] bytes) where T : struct
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                int size = Marshal.SizeOf(typeof(T));
                ptr = Marshal.AllocHGlobal(size);
                // Reads from the start of the array and ignores extra bytes; an array shorter than
                // the struct makes Marshal.Copy throw.
                Marshal.Copy(bytes, 0, ptr, size);
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr);
            }
        }
        public static byte[] ToByteArray<T>(T obj) where T : struct
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                int size = Marshal.SizeOf(typeof(T));
                ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(obj, ptr, true);

                byte[] bytes = new byte[size];
                Marshal.Copy(ptr, bytes, 0, size);
                return bytes;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
