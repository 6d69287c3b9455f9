using System;
using Galmeza.WebAPIClient.Utilities;
using HtmlAgilityPack;

namespace Galmeza.WebParsing
{
    /// <summary>
    /// A parsed page and the URL it came from.
    /// </summary>
    public class Html
    {
        private string p_rawHtml;
        private HtmlDocument p_document;

        public Html(string url, string rawHtml)
        {
            Url = url;
            RawHtml = rawHtml;
        }

        public string Url { get; private set; }

        internal HtmlDocument Document
        {
            get { return p_document; }
        }

        /// <summary>
        /// Setting the markup parses it again, so later queries see the rewritten page.
        /// </summary>
        public string RawHtml
        {
            get { return p_rawHtml; }
            set
            {
                p_rawHtml = value ?? "";
                p_document = new HtmlDocument();
                p_document.LoadHtml(p_rawHtml);
            }
        }

        public HtmlNodes Find(string css)
        {
            return p_document.Find(css);
        }

        /// <summary>
        /// Built on every call, so a form taken from here can be changed without changing the page.
        /// </summary>
        public HtmlForms Forms
        {
            get { return new HtmlForms(this); }
        }

        /// <summary>
        /// The absolute URL of href, resolved against the page URL.
        /// </summary>
        public string RelativeUrl(string href)
        {
            return UrlUtilities.GetRelativeUrl(Url, href);
        }

        public string GetStringInBetween(int start, string from, string to, bool excludeDelimiters, StringComparison comparison)
        {
            return StringUtilities.GetStringInBetween(start, RawHtml, from, to, excludeDelimiters, comparison);
        }
    }
}
