using System.Text.RegularExpressions;
using SmartClipboardBRIVERIA.Data;
using Xunit;

public class ConstantsTests
{
    private const string Html = "<html><body>hi</body></html>";

    /// <summary>Text as Windows puts "Html Format" on the clipboard: a header whose StartHTML is the offset of the HTML.</summary>
    private static string clipboard_html(string html)
    {
        string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nSourceURL:https://example.com/page\r\n";
        int start = string.Format(header, 0, 0).Length;
        return string.Format(header, start, start + html.Length) + html;
    }

    [Theory]
    [InlineData("SourceURL:https://example.com/page\r\nanything", true)]
    [InlineData("  " + Html + "\r\n", true)]
    [InlineData("x" + Html, false)]
    [InlineData("<HTML><body>hi</body></HTML>", false)]
    [InlineData("plain text", false)]
    public void IsHtmlStr_knows_a_header_or_text_that_is_exactly_an_html_element(string text, bool expected)
    {
        Assert.Equal(expected, Constants.IsHtmlStr(text));
    }

    [Fact]
    public void IsHtmlStr_gives_the_source_url_of_the_header_only()
    {
        string sourceUrl;
        Assert.True(Constants.IsHtmlStr(clipboard_html(Html), out sourceUrl));
        Assert.Equal("https://example.com/page", sourceUrl);

        Assert.True(Constants.IsHtmlStr("before </html> and <html> after", out sourceUrl));
        Assert.Equal(string.Empty, sourceUrl);

        Assert.False(Constants.IsHtmlStr("plain text", out sourceUrl));
    }

    [Fact]
    public void IsHtmlStr2_cuts_the_html_from_the_start_offset_or_from_the_html_element()
    {
        string html;
        Assert.True(Constants.IsHtmlStr2(clipboard_html(Html + "<!--tail-->"), out html));
        Assert.Equal(Html + "<!--tail-->", html);

        Assert.True(Constants.IsHtmlStr2("before " + Html + " after", out html));
        Assert.Equal(Html, html);

        Assert.False(Constants.IsHtmlStr2("plain <b>bold</b> text", out html));
        Assert.Equal(string.Empty, html);
    }

    [Fact]
    public void ParseHtmlRange_adds_a_utf8_meta_to_the_head_or_to_a_new_header()
    {
        string withHead = Constants.ParseHtmlRange("junk <html><head><title>t</title></head>\r\n<body>x</body></html> junk");
        Assert.StartsWith("<html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\"><title>t</title></head>", withHead);
        Assert.EndsWith("<body>x</body></html>", withHead);

        string withoutHead = Constants.ParseHtmlRange("<html><body>x</body></html>");
        Assert.Equal("<html><head><meta http-equiv=\"content-type\" content=\"text/html; charset=UTF-8\"></head><body>x</body></html>", withoutHead);

        string withMeta = Constants.ParseHtmlRange("<html><head><meta http-equiv='content-type' content='text/html; charset=big5'></head></html>");
        Assert.Single(Regex.Matches(withMeta, "<meta"));

        Assert.Equal("<HTML></HTML>", Constants.ParseHtmlRange("no html element"));
    }

    [Theory]
    [InlineData("png", true)]
    [InlineData("JPG", true)]
    [InlineData("Gif", true)]
    [InlineData("bmp", true)]
    [InlineData("jpeg", false)]
    [InlineData("txt", false)]
    public void is_supported_image_type_takes_four_types_in_any_case(string type, bool expected)
    {
        Assert.Equal(expected, Constants.is_supported_image_type(type));
    }

    [Theory]
    [InlineData("http://example.com", true)]
    [InlineData("https://example.com/a?b=c", true)]
    [InlineData(" https://example.com", false)]
    [InlineData("www.example.com", false)]
    [InlineData(null, false)]
    public void IsWebLink_takes_http_and_https_addresses(string text, bool expected)
    {
        Assert.Equal(expected, Constants.IsWebLink(text));
    }

    [Fact]
    public void FilePattern2_reads_back_the_file_name_an_item_is_uploaded_under()
    {
        ClipboardItemViewModel item = new ClipboardItemViewModel { DeviceUniqueID = "3f2b9c1e-0d4a-4b8e-9f00-123456789abc", MacAddress = "00-1A-2B-3C-4D-5E", DataType = "png" };

        Match match = Regex.Match(item.GetFileName(false), Constants.FilePattern2);

        Assert.True(match.Success);
        Assert.Equal(item.DeviceUniqueID, match.Groups[Constants.UUID_Keyword].Value);
        Assert.Equal(item.MacAddress, match.Groups[Constants.MAC_ADDRESS_Keyword].Value);
        Assert.Equal("png", match.Groups[Constants.EXT_Keyword].Value);

        item.MacAddress = "00:1A:2B:3C:4D:5E";
        Assert.DoesNotMatch(Constants.FilePattern2, item.GetFileName(false));
    }
}
