using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SmartClipboardBRIVERIA;
using Xunit;

public class StaticWebToolTests
{
    [Fact]
    public void get_html_text_keeps_at_most_the_asked_number_of_non_blank_body_lines()
    {
        const string html = "<html><head><title>not body</title></head><body><p>one</p><p> \r\n </p><div>two\r\nthree</div><p>four</p></body></html>";
        StringBuilder builder;

        Assert.True(StaticWebTool.get_html_text(html, out builder, 2));
        Assert.Equal(new[] { "one", "two" }, builder.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));

        Assert.True(StaticWebTool.get_html_text(html, out builder, 10));
        Assert.Equal(new[] { "one", "two", "three", "four" }, builder.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Serves a page on 127.0.0.1 whose og:image is the given value, or a page without one for null, after the given head text.</summary>
    private sealed class PageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public PageServer(string ogImage, string head = "")
        {
            Address = "http://127.0.0.1:" + free_port() + "/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            string meta = ogImage == null ? string.Empty : "<meta property=\"og:image\" content=\"" + ogImage + "\">";
            byte[] page = Encoding.UTF8.GetBytes("<html><head>" + head + "<meta property=\"og:description\" content=\"A page\">" + meta + "</head><body>x</body></html>");
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = _listener.GetContext();
                        context.Response.ContentType = "text/html; charset=utf-8";
                        context.Response.OutputStream.Write(page, 0, page.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
        }

        public string Address { get; private set; }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    private static int free_port()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public void GetWebImageLink_gives_the_og_image_and_description()
    {
        using (PageServer server = new PageServer("https://images.example.com/a.png"))
        {
            string description;
            Assert.Equal("https://images.example.com/a.png", StaticWebTool.GetWebImageLink(server.Address, out description));
            Assert.Equal("A page", description);
        }
    }

    [Theory]
    [InlineData("<meta charset=utf-8>")]
    [InlineData("<meta charset='utf-8'/>")]
    public void GetWebImageLink_reads_a_page_whose_charset_name_ends_at_the_tag(string head)
    {
        using (PageServer server = new PageServer("https://images.example.com/a.png", head))
        {
            string description;
            Assert.Equal("https://images.example.com/a.png", StaticWebTool.GetWebImageLink(server.Address, out description));
        }
    }

    [Fact]
    public void GetWebImageLink_makes_relative_image_addresses_absolute()
    {
        string description;
        using (PageServer server = new PageServer("//images.example.com/a.png"))
        {
            Assert.Equal("http://images.example.com/a.png", StaticWebTool.GetWebImageLink(server.Address, out description));
        }
        using (PageServer server = new PageServer("/img/a.png"))
        {
            Assert.Equal(server.Address + "img/a.png", StaticWebTool.GetWebImageLink(server.Address, out description));
        }
    }

    [Fact]
    public void GetWebImageLink_gives_nothing_without_og_image_or_without_an_answer()
    {
        string description;
        using (PageServer server = new PageServer(null))
        {
            Assert.Equal(string.Empty, StaticWebTool.GetWebImageLink(server.Address, out description));
        }
        Assert.Equal(string.Empty, StaticWebTool.GetWebImageLink("http://127.0.0.1:" + free_port() + "/", out description));
    }
}
