/*
 * Holds application-wide constants and static helpers for classifying clipboard text and decoding
 * stored images. The HTML helpers recognise Windows "Html Format" clipboard text by its SourceURL
 * header and read its StartHTML offset through the regex strings built here, or fall back to
 * searching for html tags. ParseHtmlRange then cuts out the html element and makes sure it has a
 * head element holding a UTF-8 content-type meta. The image helpers turn byte arrays into a
 * frozen WPF BitmapImage or into a System.Drawing image or thumbnail. The regex patterns at the
 * end match device folder and file names built from a MAC address, an OS version and a device id.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using HtmlAgilityPack;
using System.Windows;

namespace SmartClipboardBRIVERIA.Data
{
    public class Constants
    {
        public const double HMM_PER_INCH = 2540.0;

        public const int FileSizeLimitPerDragDrop = 26214400;
        public const int FileDragDropCountMaxLimit = 5;

        /// <summary>
        /// Computed once when the type loads: DateTimeOffset.MaxValue written in the SQLite text
        /// format that SQLiteDB defines.
        /// </summary>
        public static readonly string MaxDateTimeOffestString = DateTimeOffset.MaxValue.ToString(SQLiteDB.SqliteTimeFormat);

        public const int SMALLIMAGEWIDTH = 300;
        public const int CACHE_IMAGE_COUNT = 50;
        
        public const string ERRORCODE_ACCESS_TOKEN_EXPIRED = @"request_token_expired";

        public const string FAVORITE_Keyword = @"briveria_sc_favorite";

        public const string SUPPORT_DATA_TXT = "txt";

        public const string SUPPORT_DATA_BMP = "bmp";
        public const string SUPPORT_DATA_JPG = "jpg";
        public const string SUPPORT_DATA_PNG = "png";
        public const string SUPPORT_DATA_GIF = "gif";
        public const string SUPPORT_DATA_HTML = "html";

        public const string CLIP_BOARD_HTMLFormat = "Html Format";

        public const string sourceUrl_Keyword = @"SOURCE_URL";
        /// <summary>
        /// The named group captures everything after "SourceURL:" up to the first whitespace; the
        /// group name comes from sourceUrl_Keyword, so the pattern and Groups lookups stay in step.
        /// </summary>
        public static readonly string sourceString = string.Format(@"SourceURL:(?<{0}>[^\s]+)", sourceUrl_Keyword);

        public const string startHTML_Keyword = @"StartHTML";
        /// <summary>
        /// The offset is captured as text and parsed with int.TryParse by IsHtmlStr2.
        /// </summary>
        public static readonly string startHTMLString = string.Format(@"StartHTML:(?<{0}>[^\s]+)", startHTML_Keyword);

        public const string endHTML_Keyword = @"EndHTML";
        public static readonly string endHTMLString = string.Format(@"EndHTML:(?<{0}>[^\s]+)", endHTML_Keyword);

        public const string DRAG_DROP_FileGroupDescriptor = "FileGroupDescriptor";
        public const string DRAG_DROP_FileGroupDescriptorW = "FileGroupDescriptorW";
        public const string DRAG_DROP_RcihTextFormat = "Rich Text Format";
        public const string DRAG_DROP_FileContents = "FileContents";

        public static bool IsWebLink(string dataStr)
        {
            if (!string.IsNullOrEmpty(dataStr) && (dataStr.StartsWith(@"http://") || dataStr.StartsWith(@"https://")))
                return true;

            return false;
        }

        /// <summary>
        /// True when a SourceURL header occurs anywhere, or when the trimmed text starts with
        /// "&lt;html&gt;" and ends with "&lt;/html&gt;" in exactly that lowercase form. A null
        /// argument throws from Regex.IsMatch.
        /// </summary>
        public static bool IsHtmlStr(string dataStr)
        {
            if (Regex.IsMatch(dataStr, sourceString))
            {
                return true;
            }
            else
            {
                string temp = dataStr.Trim();
                if (temp.StartsWith(@"<html>") && temp.EndsWith(@"</html>"))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The same header test, but the fallback is looser: "&lt;html&gt;" and "&lt;/html&gt;"
        /// only need to occur somewhere, in any order. sourceUrl gets the captured URL only in the
        /// header case and otherwise stays empty.
        /// </summary>
        public static bool IsHtmlStr(string dataStr, out string sourceUrl)
        {
            bool ok = false;
            sourceUrl = string.Empty;
            if (Regex.IsMatch(dataStr, sourceString))
            {
                Match sourceUrlMatch = Regex.Match(dataStr, sourceString);
                sourceUrl = sourceUrlMatch.Groups[sourceUrl_Keyword].Value;
                ok = true;
            }
            else
            {
                string temp = dataStr.Trim();
                int start = temp.IndexOf(@"<html>");
                int end = temp.IndexOf(@"</html>");
                if (start == -1 | end == -1)
                    return ok;
                else
                    ok = true;
            }

            return ok;
        }

        /// <summary>
        /// Extracts the HTML part of the text. With the clipboard header, everything from the
        /// StartHTML offset to the end of dataStr is returned. Without it, the text runs from the
        /// first "&lt;html&gt;" through the end of the first "&lt;/html&gt;" after it.
        /// </summary>
        public static bool IsHtmlStr2(string dataStr, out string htmlSource)
        {
            bool ok = false;
            htmlSource = string.Empty;

            if (Regex.IsMatch(dataStr, sourceString))
            {
                int startIndex = -1;
                int endIndex = -1;

                Match startStringMatch = Regex.Match(dataStr, startHTMLString);
                Match endStringMatch = Regex.Match(dataStr, endHTMLString);

                // TryParse sets an index to 0 when its header is missing or not a number, and
                // the header itself comes first, so only a positive offset is real.
                int.TryParse(startStringMatch.Groups[startHTML_Keyword].Value, out startIndex);
                int.TryParse(endStringMatch.Groups[endHTML_Keyword].Value, out endIndex);

                if (startIndex <= 0 || endIndex <= 0)
                    return ok;

                htmlSource = dataStr.Substring(startIndex);
                ok = true;
            }
            else
            {
                string temp = dataStr.Trim();
                int htmlStartIndex = temp.IndexOf(@"<html>");
                int htmlEndIndex = temp.IndexOf(@"</html>", Math.Max(htmlStartIndex, 0));
                if (htmlStartIndex == -1 || htmlEndIndex == -1)
                    return ok;
                // Moves the end past the closing tag. Example: in "x<html>a</html>" the start is 1
                // and "</html>" is found at 8; adding its length 7 gives 15, so Substring(1, 14)
                // returns "<html>a</html>".
                htmlEndIndex += @"</html>".Length;

                htmlSource = temp.Substring(htmlStartIndex, htmlEndIndex - htmlStartIndex);


                ok = true;
            }

            return ok;
        }

        /// <summary>
        /// Case-insensitive comparison against bmp, jpg, png and gif only. "jpeg" is not accepted,
        /// and a null type throws from ToLower.
        /// </summary>
        public static bool is_supported_image_type(string type)
        {
            string typeLower = type.ToLower();

            if (typeLower == SUPPORT_DATA_BMP || typeLower == SUPPORT_DATA_JPG || typeLower == SUPPORT_DATA_PNG || typeLower == SUPPORT_DATA_GIF)
            {
                return true;
            }

            return false;

        }

        /// <summary>
        /// With DecodePixelWidth set and no height given, WPF decodes straight to setWidth pixels
        /// wide and scales the height to keep the aspect ratio. Freeze makes the image read-only,
        /// so it can be used from threads other than the one that created it.
        /// </summary>
        internal static BitmapImage CreateBitmapImage(Byte[] imagesBytes, int setWidth)
        {
            BitmapImage bmpImage = new BitmapImage();
            MemoryStream ms = new MemoryStream(imagesBytes);

            bmpImage.BeginInit();
            bmpImage.StreamSource = ms;
            bmpImage.CacheOption = BitmapCacheOption.None;
            bmpImage.DecodePixelWidth = setWidth;
            bmpImage.EndInit();
            bmpImage.Freeze();

            return bmpImage;
        }

        /// <summary>
        /// Both sides are setWidth, so the thumbnail is always square and non-square images are
        /// stretched. The lambda is the abort callback GetThumbnailImage requires, and returning
        /// false never aborts. Null or empty bytes make BufferToImage return null, so this call
        /// then throws. The full-size image is disposed once the thumbnail is made.
        /// </summary>
        internal static System.Drawing.Image CreateThumbImage(Byte[] imagesBytes, int setWidth)
        {
            using (System.Drawing.Image image = Constants.BufferToImage(imagesBytes))
            {
                return image.GetThumbnailImage(setWidth, setWidth, () =>
                {
                    return false;
                }, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Returns null for null or empty input. Otherwise it decodes the bytes and copies the
        /// result into a new Bitmap, so the returned pixels no longer depend on the stream. Decode
        /// errors are rethrown unchanged.
        /// </summary>
        public static System.Drawing.Image BufferToImage(byte[] Buffer)
        {
            if (Buffer == null || Buffer.Length == 0) return null;

            System.Drawing.Bitmap oBitmap = null;
            MemoryStream oMemoryStream = null;

            //注意，不要用oMemoryStream.Close()
            //否則在回傳oBitmap時會發生錯誤
            //通常發生在圖片大於500KB時...
            oMemoryStream = new MemoryStream(Buffer);
            oMemoryStream.Position = 0;
            using (System.Drawing.Image image = System.Drawing.Image.FromStream(oMemoryStream))
                oBitmap = new System.Drawing.Bitmap(image);

            return oBitmap;
        }

        /// <summary>
        /// Line breaks are removed first because "." in the pattern does not match newlines. The
        /// greedy match then spans from the first html start tag, in any letter case, to the last
        /// closing tag. With no match, the fixed "&lt;HTML&gt;&lt;/HTML&gt;" text is returned.
        /// </summary>
        internal static string ParseHtmlRange(string input)
        {
            input = input.Replace("\r", "").Replace("\n", "");


            Regex regex = new Regex(@"<[hH][tT][mM][lL] *.*>.*</[hH][tT][mM][lL]>");

            string htmlResult = @"<HTML></HTML>";

            if (regex.IsMatch(input))
            {
                htmlResult = regex.Match(input).Groups[0].Value;

                HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
                doc.LoadHtml(htmlResult);

                HtmlNode htmlNode = doc.DocumentNode.SelectSingleNode("//html");
                // A path starting with "//" searches the whole document rather than only below
                // htmlNode, so the first head anywhere is used.
                HtmlNode headNode = htmlNode.SelectSingleNode("//head");

                if (headNode == null)
                {
                    // When no head exists, a head element is created and placed first inside
                    // html, and the meta lookup below works on it.
                    headNode = doc.CreateElement("head");

                    if (htmlNode.FirstChild != null)
                        htmlNode.InsertBefore(headNode, htmlNode.FirstChild);
                    else
                        htmlNode.AppendChild(headNode);

                }

                // This search also runs over the whole document. A UTF-8 content-type meta is
                // added, as the first child of the head node, only when no meta with that exact
                // http-equiv value exists.
                HtmlNode metaNode = headNode.SelectSingleNode("//meta[@http-equiv='content-type']");
                if (metaNode == null)
                {
                    metaNode = doc.CreateElement("meta");
                    metaNode.SetAttributeValue("http-equiv", "content-type");
                    metaNode.SetAttributeValue("content", "text/html; charset=UTF-8");

                    if (headNode.FirstChild != null)
                        headNode.InsertBefore(metaNode, headNode.FirstChild);
                    else
                        headNode.AppendChild(metaNode);
                }

                // Returns only the html element, serialized by HtmlAgilityPack with the changes
                // above.
                htmlResult = htmlNode.OuterHtml;
            }

            return htmlResult;
        }

        public const int INT_BITMAP_MINIMIZE_WIDHT = 50;
        public const int INT_BITMAP_MINIMIZE_HEIGHT = 50;

        public const int TABLET_MODE = 0;
        public const int DESKTOP_MODE = 1;

        public const int DefaultCloudProcessingCount = 5;
        public const int DefaultUploadCount = 5;
        public const int DefaultCacheCount = 10000;

        public const int DefaultRefreshSec = 60;

        public const string ClientId = @"YOUR_CLIENT_ID"; // Your Client ID here

        /// <summary>
        /// Upper-cased when the type loads, so the folder name is always in capitals.
        /// </summary>
        public static readonly string ONE_DRIVE_SMART_DRIVE_FOLDER = "BRIVERIA HIPOST".ToUpper();

        public const string UUID_Keyword = @"DEVICE_UNIQUE_ID";

        public const string MAC_ADDRESS_Keyword = @"MAC_ADDRESS";

        public const string OSVERSION_keyword = @"OS_VERSION";

        public const string EXT_Keyword = @"Ext";

        public const string WEBLINK_UPLOAD_EXT = @"TXT";

        /// <summary>
        /// Captures a MAC address written with colons, with hyphens or with no separators, followed
        /// by "_RES". The ^ belongs to the colon alternative only, so the colon form must begin the
        /// string while the other two forms may appear anywhere.
        /// </summary>
        public const string FolderPattern = @"(?<MAC_ADDRESS>^(?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}|(?:[0-9a-fA-F]{2}-){5}[0-9a-fA-F]{2}|(?:[0-9a-fA-F]{2}){5}[0-9a-fA-F]{2})_RES";

        /// <summary>
        /// The same three MAC forms, followed by any single character (the dot is unescaped) and
        /// then "xml".
        /// </summary>
        public const string FilePattern = @"(?<MAC_ADDRESS>^(?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}|(?:[0-9a-fA-F]{2}-){5}[0-9a-fA-F]{2}|(?:[0-9a-fA-F]{2}){5}[0-9a-fA-F]{2}).xml";

        /// <summary>
        /// After the MAC and an underscore, OS_VERSION captures a run of characters without
        /// underscores.
        /// </summary>
        public const string DeviceInfoPattern = @"(?<MAC_ADDRESS>^(?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}|(?:[0-9a-fA-F]{2}-){5}[0-9a-fA-F]{2}|(?:[0-9a-fA-F]{2}){5}[0-9a-fA-F]{2})_(?<OS_VERSION>[^_]+)";

        /// <summary>
        /// Expects the device id, the OS version and the MAC joined by underscores, then an
        /// extension. Because a device id precedes the MAC, the ^ in the colon alternative cannot
        /// match there, so only the hyphen and no-separator forms can match.
        /// </summary>
        public const string FilePattern2 = @"(?<DEVICE_UNIQUE_ID>[^_]+)_(?<OS_VERSION>[^_]+)_(?<MAC_ADDRESS>^(?:[0-9a-fA-F]{2}:){5}[0-9a-fA-F]{2}|(?:[0-9a-fA-F]{2}-){5}[0-9a-fA-F]{2}|(?:[0-9a-fA-F]{2}){5}[0-9a-fA-F]{2}).(?<Ext>[\w]+)";
    }
}
