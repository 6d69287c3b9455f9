using Galmeza.WebParsing;

namespace Telranix.Grades
{
    /// <summary>
    /// A fetched page with how it was fetched: the redirect it asked for (null or "" for none),
    /// whether it came from following one, and the text as received, which the cache stores.
    /// </summary>
    public class HtmlResponse : Html
    {
        public string RedirectUrl { get; }
        public bool FromRedirect { get; }
        public CacheInfo CacheInfo { get; }
        public bool AllowRedirect { get; }
        public string OriginalString { get; }

        public HtmlResponse(string url, string html, string redirectUrl, bool fromRedirect, CacheInfo cacheInfo, bool allowRedirect)
            : base(url, html)
        {
            OriginalString = html;
            RedirectUrl = redirectUrl;
            FromRedirect = fromRedirect;
            CacheInfo = cacheInfo;
            AllowRedirect = allowRedirect;
        }
    }
}
