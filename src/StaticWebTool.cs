/*
 * Fetches web pages and pulls their preview image, description, readable text and larger images.
 * GetWebImage calls GetWebImageLink, which loads the page source through get_url_source_string and
 * hands it to OGH_Parser for the image URL and description. It then makes a relative image path
 * absolute. The fetch helpers buffer each response into a MemoryStream, close the network stream,
 * and decode the bytes with get_source_string_from_stream. get_html_text and get_valid_html_images
 * each parse an HTML string on their own with HtmlAgilityPack. Most failures are swallowed and
 * come back as an empty string, null bytes or false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Windows.Media.Imaging;
using HtmlAgilityPack;
using System.Security.Cryptography.X509Certificates;

namespace SmartClipboardBRIVERIA {
    internal class StaticWebTool {

        /// <summary>
        /// Sets a process-wide certificate callback that accepts a server certificate only when
        /// there were no SSL policy errors.
        /// </summary>
        private StaticWebTool() {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => {
                return sslPolicyErrors == SslPolicyErrors.None;
            };
        }

        /// <summary>
        /// The result is null with an empty description when the input is empty, is not a web link,
        /// or any later step throws. Because desCription is an out parameter, a description written
        /// by GetWebImageLink is kept even if the image download then fails.
        /// </summary>
        public static byte[] GetWebImage(string inputWebStr, out string desCription) {
            desCription = string.Empty;
            byte[] ImageBytes = null;

            if (string.IsNullOrEmpty(inputWebStr))
                return ImageBytes;

            try {
                string content = inputWebStr.Trim();
                if (SmartClipboardBRIVERIA.Data.Constants.IsWebLink(content)) {
                    //html태그에서 이미지링크를 가져온다
                    var ImageLink = GetWebImageLink(content, out desCription);
                    // Creating the frame from an absolute Uri downloads and decodes the image. An
                    // empty link from GetWebImageLink makes the Uri constructor throw, which ends
                    // in the empty catch and gives null.
                    var bitmapFrame = BitmapFrame.Create(new Uri(ImageLink, UriKind.Absolute));
                    var codecInfo = bitmapFrame.Decoder.CodecInfo;

                    // When a decoder codec is known, the frame is re-encoded with an encoder
                    // chosen from its MIME types, so the bytes returned are a freshly encoded
                    // image rather than the downloaded file.
                    if (codecInfo != null) {
                        var bitmapEncoder = Util.getBitmapEncoder(codecInfo.MimeTypes);

                        bitmapEncoder.Frames.Add(bitmapFrame);

                        using (MemoryStream memoryStream = new MemoryStream()) {
                            bitmapEncoder.Save(memoryStream);
                            ImageBytes = memoryStream.ToArray();
                        }
                    } else {
                        // Without codec information, the raw downloaded bytes are returned as they
                        // are.
                        using (WebClient client = new WebClient()) {
                            ImageBytes = client.DownloadData(ImageLink);
                        }
                    }
                }
            }
            catch {
            }

            return ImageBytes;
        }

        /*
        들어온 링크에서  image링크를 출력시켜준다
        */
        public static string GetWebImageLink(string inputWebStr, out string description) {
            // Returns an empty string when the page can't be fetched or the parser reports
            // failure; otherwise it returns the preview image URL with protocol-relative and
            // root-relative forms made absolute.
            description = string.Empty;
            string imageUrl = string.Empty;
            string source_url_string = string.Empty;
            string successUrl = string.Empty;
            // Because of the order of out parameters, source_url_string receives the URL that
            // answered and successUrl receives the page's HTML source.
            if (!get_url_source_string(inputWebStr, out source_url_string, out successUrl)) {
                return "";
            }

            string site_name = string.Empty;
            string site_title = string.Empty;

            // The HTML source, not a URL, is what the parser receives here; it returns the
            // description, site name, title and image URL through its out parameters.
            if (!OGH_Parser.ogp_get_data(successUrl, out site_name, out description, out site_title, out imageUrl)) {
              return "";
            }

            // 상대경로인 경우 처리
            if (imageUrl.StartsWith("//")) {
                imageUrl = string.Format("{0}{1}", "http:", imageUrl);
            }
            else if (imageUrl.StartsWith("/")) {
                // A root-relative path is joined to the root path derived from the address that
                // answered. If no root can be derived, the path is returned unchanged, as are
                // relative paths without a leading slash.
                string url_root_path = string.Empty;
                if (OGH_Parser.get_source_url_root_path(source_url_string, out url_root_path)) {
                    imageUrl = string.Format("{0}{1}", url_root_path, imageUrl);
                }
            }

            return imageUrl;
        }


        #region ~[인터넷 Url 소스 긁어오기]
        private static bool get_url_source_string(string inputUrl, out string successHtml, out string urlSourceStr) {
            bool bResult = false;
            successHtml = urlSourceStr = string.Empty;
            if (inputUrl.StartsWith("http://")) {
                WebException webException = null;
                if (get_url_source_string_using_http(inputUrl, out urlSourceStr, out webException)) {
                    successHtml = inputUrl;
                    bResult = true;
                    return bResult;
                }
                else {
                    bool bTryToSSL = false;
                    // When the doubly nested inner exception carries exactly this message
                    // (compared case-insensitively), no retry is made.
                    string connectionErrorMessage = "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond";
                    // A retry is made only for KeepAliveFailure or ReceiveFailure without the
                    // message above. Timeout and every other status give false without a second
                    // attempt.
                    switch (webException?.Status) {
                        case WebExceptionStatus.KeepAliveFailure: {
                            if (webException.InnerException != null
                                && webException.InnerException.InnerException != null
                                && webException.InnerException.InnerException.Message.Equals(connectionErrorMessage, StringComparison.CurrentCultureIgnoreCase)) {
                            }
                            else {
                                bTryToSSL = true;
                            }
                        }
                        break;
                        case WebExceptionStatus.ReceiveFailure: {
                            if (webException.InnerException != null
                                && webException.InnerException.InnerException != null
                                && webException.InnerException.InnerException.Message.Equals(connectionErrorMessage, StringComparison.CurrentCultureIgnoreCase)) {
                            }
                            else {
                                bTryToSSL = true;
                            }
                        }
                        break;
                        case WebExceptionStatus.Timeout: {
                        }
                        break;
                    }

                    if (bTryToSSL) {
                        bResult = get_url_source_string_by_ssl_connection(inputUrl, out urlSourceStr);
                        if (bResult) {
                            successHtml = inputUrl;
                        }
                    }
                }
            }
            else if (inputUrl.StartsWith("https://")) {
                bResult = get_url_source_string_by_ssl_connection(inputUrl, out urlSourceStr);
                if (bResult) {
                    successHtml = inputUrl;
                }
            }
            else {
                bResult = get_url_source_string_for_non_standard_site(inputUrl, out successHtml, out urlSourceStr);
            }
            return bResult;
        }

        /// <summary>
        /// The main point to use http protocal connection
        /// </summary>
        /// <param name="inputUrl">Input string from edit control</param>
        /// <param name="urlSourceStr">outputs source string of url</param>
        /// <param name="webEx">outputs WebException Object for futher use</param>
        /// <returns>success : true, fail : false</returns>
        private static bool get_url_source_string_using_http(string inputUrl, out string urlSourceStr, out WebException webEx) {
            // A WebException is returned to the caller so it can decide whether to retry; any
            // other exception is swallowed and leaves webEx null.
            bool bResult = false;
            urlSourceStr = string.Empty;
            webEx = null;

            Stream recevied_stream = null;
            MemoryStream memeory_stream_source = null;
            string charsetFromResponse = string.Empty;

            try {
                // The whole body is copied into memory so the network stream can be closed in the
                // finally block before decoding.
                WebRequest request = WebRequest.Create(new Uri(inputUrl));
                request.Method = "GET";
                HttpWebResponse response = request.GetResponse() as HttpWebResponse;

                recevied_stream = response.GetResponseStream();
                charsetFromResponse = response.CharacterSet;

                memeory_stream_source = new MemoryStream();
                recevied_stream.CopyTo(memeory_stream_source);
            }
            catch (WebException webException) {
                webEx = webException;
            }
            catch (System.Exception) {
            }
            finally {
                if (recevied_stream != null) {
                    recevied_stream.Close();
                    recevied_stream = null;
                }
            }

            // Decoding happens only when the memory stream was created, that is, when a response
            // stream was obtained.
            if (memeory_stream_source != null) {
                if (get_source_string_from_stream(memeory_stream_source, charsetFromResponse, out urlSourceStr)) {
                    bResult = true;
                }

                try {
                    memeory_stream_source.Close();
                    memeory_stream_source = null;
                }
                catch {
                }
            }

            return bResult;
        }

        /// <summary>
        /// The request sends a fixed user agent, and the response and its stream are both closed in
        /// the finally block. The result is true only when the buffered body decodes to a non-empty
        /// string.
        /// </summary>
        private static bool get_url_source_string_by_ssl_connection(string inputUrl, out string urlSourceStr) {
            bool bResult = false;
            urlSourceStr = string.Empty;


            HttpWebResponse response = null;
            Stream receiveStream = null;
            MemoryStream memoryStreamSource = null;

            string charSetFromResponse = string.Empty;

            // Only WebException is caught here; any other exception propagates to the caller.
            try {
                HttpWebRequest request = WebRequest.Create(inputUrl) as HttpWebRequest;
                request.Method = "GET";
                request.UserAgent = "C# WPF Client";

                response = request.GetResponse() as HttpWebResponse;
                charSetFromResponse = response.CharacterSet;
                receiveStream = response.GetResponseStream();

                memoryStreamSource = new MemoryStream();
                receiveStream.CopyTo(memoryStreamSource);
            }
            catch (WebException webEx) {
            }
            finally {
                if (receiveStream != null) {
                    receiveStream.Close();
                    receiveStream = null;
                }

                if (response != null) {
                    response.Close();
                    response = null;
                }
            }

            if (memoryStreamSource != null) {
                if (get_source_string_from_stream(memoryStreamSource, charSetFromResponse, out urlSourceStr)) {
                    bResult = true;
                }

                try {
                    memoryStreamSource.Close();
                    memoryStreamSource = null;
                }
                catch {
                }
            }
            return bResult;
        }

        private static bool get_url_source_string_for_non_standard_site(string inputUrl, out string successUrl, out string urlSourceStr) {
            bool bResult = false;
            urlSourceStr = string.Empty;
            successUrl = string.Empty;
            Stream receivedStream = null;
            MemoryStream memorySteramSource = null;


            string charsetFromResponse = string.Empty;

            bool bTryToSSL = false;
            string tryToCheckUrl = string.Empty;

            try {
                // Only WebException is caught in this block, so a malformed address or another
                // error type propagates to the caller.
                tryToCheckUrl = string.Format("http://{0}", inputUrl);

                WebRequest request = WebRequest.Create(new Uri(tryToCheckUrl));
                request.Method = "GET";

                HttpWebResponse response = request.GetResponse() as HttpWebResponse;
                charsetFromResponse = response.CharacterSet;

                receivedStream = response.GetResponseStream();

                memorySteramSource = new MemoryStream();
                receivedStream.CopyTo(memorySteramSource);
            }
            catch (WebException webException) {
                string connectionErrorMessage = "A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond";

                switch (webException.Status) {
                    case WebExceptionStatus.KeepAliveFailure: {
                        if (webException.InnerException != null
                            && webException.InnerException.InnerException != null
                            && webException.InnerException.InnerException.Message.Equals(connectionErrorMessage, StringComparison.CurrentCultureIgnoreCase)) {
                        }
                        else {
                            bTryToSSL = true;
                        }
                    }
                    break;
                    case WebExceptionStatus.ReceiveFailure: {
                        if (webException.InnerException != null
                            && webException.InnerException.InnerException != null
                            && webException.InnerException.InnerException.Message.Equals(connectionErrorMessage, StringComparison.CurrentCultureIgnoreCase)) {
                        }
                        else {
                            bTryToSSL = true;
                        }
                    }
                    break;
                    case WebExceptionStatus.Timeout: {
                    }
                    break;
                }
            }
            finally {
                if (receivedStream != null) {
                    receivedStream.Close();
                    receivedStream = null;
                }

            }

            // The https retry takes priority; any buffered http body is then left unused.
            if (bTryToSSL) {
                string sslCheckUrl = string.Format("https://{0}", inputUrl);
                bResult = get_url_source_string_by_ssl_connection(sslCheckUrl, out urlSourceStr);
                if (bResult) {
                    successUrl = sslCheckUrl;
                }
            }
            else if (memorySteramSource != null) {
                // successUrl is set to the http form only when its body decodes to text.
                if (get_source_string_from_stream(memorySteramSource, charsetFromResponse, out urlSourceStr)) {
                    successUrl = tryToCheckUrl;
                    bResult = true;
                }

                try {
                    memorySteramSource.Close();
                    memorySteramSource = null;
                }
                catch {
                }
            }
            return bResult;
        }

        /// <summary>
        /// Using Memory stream, values from web client or response, parsing html source string
        /// </summary>
        /// <param name="memoryStream">data from web client</param>
        /// <param name="charsetFromResponse">CharacterSet from web client Response</param>
        /// <param name="htmlString">Parsed\readed string object</param>
        /// <returns>success : true, fail : false</returns>
        private static bool get_source_string_from_stream(MemoryStream memoryStream, string charsetFromResponse, out string htmlString) {
            // Decodes the buffered body with the response's charset. If the decoded text declares
            // a different charset, it decodes the body again with that one. An empty decode gives
            // false.
            bool bResult = false;
            htmlString = string.Empty;
            StreamReader streamReader = null;
            StreamReader streamReaderCS = null;

            if (memoryStream == null) {
                return bResult;
            }




            // A response without a charset is read as UTF-8 until the page declares its own.
            Encoding encoding = string.IsNullOrEmpty(charsetFromResponse) ? Encoding.UTF8 : System.Text.Encoding.GetEncoding(charsetFromResponse);
            // The stream is rewound because the earlier copy left its position at the end.
            memoryStream.Seek(0, SeekOrigin.Begin);

            string fromMemoryString = string.Empty;

            try {

                streamReader = new StreamReader(memoryStream, encoding);
                fromMemoryString = streamReader.ReadToEnd();



            }
            catch {

            }
            if (!string.IsNullOrEmpty(fromMemoryString)) {
                // The first "charset=" anywhere in the text is used, for example in a meta tag.
                // When there is none, the first decoding is final.
                int charsetTagIndex = fromMemoryString.IndexOf("charset=");
                if (charsetTagIndex == -1) {
                    htmlString = fromMemoryString;
                    bResult = true;
                }
                else {
                    charsetTagIndex += "charset=".Length;

                    // For charset="utf-8" the index lands on the opening quote and is moved past
                    // it. For content="text/html; charset=utf-8" it already points at the 'u'.
                    if (fromMemoryString[charsetTagIndex] == '"' || fromMemoryString[charsetTagIndex] == '\'') {
                        charsetTagIndex++;
                    }

                    // The name runs up to the next space, quote, semicolon, slash or angle bracket,
                    // or to the end of the text, so both forms above and <meta charset=utf-8>
                    // yield "utf-8".
                    int findEndIndex = fromMemoryString.IndexOfAny(new char[] { ' ', '"', ';', '\'', '/', '>' }, charsetTagIndex);
                    if (findEndIndex == -1) {
                        findEndIndex = fromMemoryString.Length;
                    }
                    string charsetFromToken = fromMemoryString.Substring(charsetTagIndex, findEndIndex - charsetTagIndex);

                    // The comparison is exact and case-sensitive, so a response charset "UTF-8"
                    // against a declared "utf-8" still triggers the second decoding.
                    if (charsetFromToken == charsetFromResponse) {
                        htmlString = fromMemoryString;
                        bResult = true;
                    }
                    else {
                        Encoding encodingCS = System.Text.Encoding.GetEncoding(charsetFromToken);
                        memoryStream.Seek(0, SeekOrigin.Begin);

                        try {
                            streamReaderCS = new StreamReader(memoryStream, encodingCS);
                            htmlString = streamReaderCS.ReadToEnd();
                            bResult = true;
                        }
                        catch (Exception e) {
                        }
                    }
                }
            }

            // Closing a StreamReader also closes the MemoryStream under it.
            if (streamReader != null) {
                try {
                    streamReader.Close();
                }
                catch {

                }
                streamReader = null;
            }

            if (streamReaderCS != null) {
                try {
                    streamReaderCS.Close();
                }
                catch {

                }
                streamReaderCS = null;
            }
            return bResult;
        }
        #endregion

        #region ~[HTML 소스 문자열 내의 텍스트 추출]
        /// <summary>
        /// Get readable contents from html source, Using HTMLAgilityPack : https://htmlagilitypack.codeplex.com/
        /// </summary>
        /// <param name="htmlSourceStr">input html source</param>
        /// <param name="builder">extracted contents</param>
        /// <param name="maxLineCount">count number for contents, default 1</param>
        /// <returns></returns>
        public static bool get_html_text(string htmlSourceStr, out StringBuilder builder, int maxLineCount = 1) {
            // Collects up to maxLineCount trimmed, non-blank lines of body text in document order,
            // one per line in builder. Example with maxLineCount 2 and text nodes "Title" and
            // "Line A\nLine B": the result is "Title" then "Line A". A value of 0 or below still
            // yields one line, because the limit is checked only after a line is added.
            builder = null;
            bool bResult = false;
            HtmlAgilityPack.HtmlDocument htmlDoc = new HtmlAgilityPack.HtmlDocument();
            try {
                htmlDoc.LoadHtml(htmlSourceStr);
                builder = new StringBuilder();
                // The XPath keeps only text nodes under body that contain something other than
                // whitespace.
                var results = htmlDoc.DocumentNode.SelectNodes("//body//text()[normalize-space(.) != '']");
                int countLine = 0;

                foreach (var node in results) {
                    // The text is split on "\n" alone; a trailing "\r" left on a piece is removed
                    // by Trim.
                    string[] devidedLinesString = node.InnerText.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (var devidedString in devidedLinesString) {
                        if (!string.IsNullOrEmpty(devidedString.Trim())) {
                            countLine++;
                            builder.AppendLine(devidedString.Trim());
                            if (countLine >= maxLineCount) {
                                break;
                            }
                        }
                    }

                    // This second check is needed because the inner break only leaves the inner
                    // loop.
                    if (countLine >= maxLineCount) {
                        break;
                    }
                }

                // Returns true only if at least one line was written. A parse failure is logged
                // and gives false, with builder null or partly filled.
                if (countLine > 0) {
                    bResult = true;
                }
            }
            catch(Exception e) {
                LogWriter<StaticWebTool>.log_error(e.Message, e.HResult, "get_html_text");
            }
            return bResult;
        }
        #endregion


        #region ~[HTML 소스 문자열 내의 valid 이미지 추출]
        /// <summary>
        /// Get OGP tags on html source, Using HTMLAgilityPack : https://htmlagilitypack.codeplex.com/
        /// </summary>
        /// <param name="htmlSourceStr">input html source</param>
        /// <param name="outputBitmapList">extracted images</param>
        /// <param name="maxOutputCount">count number for images, default 20</param>
        /// <param name="baseAddress">the page's address, against which a relative src is read</param>
        /// <returns></returns>
        public static bool get_valid_html_images(string htmlSourceStr, out List<byte[]> outputBitmapList, int targetWidth = 50, int targetHeigt = 50, int maxOutputCount = 20, string baseAddress = null) {
            // Downloads each img src in document order and keeps the raw bytes of images strictly
            // larger than the target in both dimensions, stopping at maxOutputCount. With the 50
            // by 50 default, a 51 by 51 image is kept, while 50 by 80 is rejected because its
            // width is not above 50.
            outputBitmapList = null;
            bool bResult = false;
            HtmlAgilityPack.HtmlDocument htmlDoc = new HtmlAgilityPack.HtmlDocument();
            List<HtmlNode> nodeList = new List<HtmlNode>();
            try {
                htmlDoc.LoadHtml(htmlSourceStr);

                // A page without img elements leaves outputBitmapList null and the result false.
                nodeList = htmlDoc.DocumentNode.Descendants("img").ToList();

                if (nodeList != null && nodeList.Count > 0) {
                    outputBitmapList = new List<byte[]>();
                    foreach (var nodeItem in nodeList) {
                        int validWidth = -1;
                        int valideHeight = -1;

                        // An img element without a src attribute is skipped.
                        if (nodeItem.Attributes["src"] == null) {
                            continue;
                        }

                        string imageUrl = nodeItem.Attributes["src"].Value;
                        byte[] imageBytes = null;
                        // Each image is fetched synchronously, one after another. A src that can't
                        // be downloaded or decoded as an image is logged and skipped.
                        WebClient wc = new WebClient();
                        try {
                            wc.BaseAddress = baseAddress;
                            imageBytes = wc.DownloadData(imageUrl);

                            using (MemoryStream memoryStream = new MemoryStream(imageBytes)) {
                                // System.Drawing decodes the image here only to read its size; the
                                // bytes that are stored stay exactly as downloaded.
                                using (Bitmap bitmap = (Bitmap) Image.FromStream(memoryStream)) {
                                    validWidth = bitmap.Width;
                                    valideHeight = bitmap.Height;
                                }
                            }
                        }
                        catch (Exception e) {
                            LogWriter<StaticWebTool>.log_error(e.Message, e.HResult, "get_valid_html_images");
                            continue;
                        }
                        finally {
                            wc.Dispose();
                        }
                        if (validWidth > targetWidth && valideHeight > targetHeigt) {
                            outputBitmapList.Add(imageBytes);
                        }

                        // The limit counts only images that were kept, so rejected ones don't use
                        // up the quota.
                        if (outputBitmapList.Count >= maxOutputCount) {
                            break;
                        }
                    }
                    // False means no image passed the size check; the list is then empty rather
                    // than null.
                    if (outputBitmapList != null && outputBitmapList.Count > 0) {
                        bResult = true;
                    }
                }
            }
            catch(Exception e) {
                LogWriter<StaticWebTool>.log_error(e.Message, e.HResult, "get_valid_html_images");
            }

            return bResult;
        }
        #endregion

    }
}
