using System;
using HtmlAgilityPack;

namespace SmartClipboardBRIVERIA
{
    /// <summary>Reads a page's Open Graph meta tags.</summary>
    public static class OGH_Parser
    {
        /// <summary>Fills the og:site_name, og:description, og:title and og:image values; true when an image URL was found.</summary>
        public static bool ogp_get_data(string html, out string site_name, out string description, out string site_title, out string imageUrl)
        {
            site_name = description = site_title = imageUrl = string.Empty;
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html ?? string.Empty);
            HtmlNodeCollection metas = doc.DocumentNode.SelectNodes("//meta[@property]");
            if (metas == null)
                return false;
            foreach (HtmlNode meta in metas)
            {
                string content = HtmlEntity.DeEntitize(meta.GetAttributeValue("content", string.Empty)).Trim();
                switch (meta.GetAttributeValue("property", string.Empty).ToLowerInvariant())
                {
                    case "og:site_name":
                        site_name = content;
                        break;
                    case "og:description":
                        description = content;
                        break;
                    case "og:title":
                        site_title = content;
                        break;
                    case "og:image":
                        imageUrl = content;
                        break;
                }
            }
            return !string.IsNullOrEmpty(imageUrl);
        }

        /// <summary>Gives scheme://host[:port] of an absolute URL.</summary>
        public static bool get_source_url_root_path(string url, out string root)
        {
            root = string.Empty;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return false;
            root = uri.GetLeftPart(UriPartial.Authority);
            return true;
        }
    }
}
