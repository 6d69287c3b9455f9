using System;
using System.Collections.Specialized;
using System.Web;

namespace ParentConnectionMobile.MobileUI
{
    /// <summary>
    /// An href split into its protocol ("form:", "mailto:", or "https://" with its slashes), the
    /// rest (PathAndQuery), the path before "?" and the decoded query values.
    /// </summary>
    public class FormsUri
    {
        public string Protocol { get; private set; }
        public string PathAndQuery { get; private set; }
        public string Path { get; private set; }
        public NameValueCollection QueryString { get; private set; }

        public FormsUri(string href)
        {
            int colon = href.IndexOf(':');
            int end = colon + 1;
            if (colon > -1 && href.Substring(end).StartsWith("//"))
            {
                end += 2;
            }
            Protocol = href.Substring(0, end).ToLower();
            PathAndQuery = href.Substring(end);
            int question = PathAndQuery.IndexOf('?');
            Path = Uri.UnescapeDataString(question > -1 ? PathAndQuery.Substring(0, question) : PathAndQuery);
            QueryString = HttpUtility.ParseQueryString(question > -1 ? PathAndQuery.Substring(question + 1) : "");
        }
    }
}
