using System;

namespace Galmeza.WebAPIClient.Utilities
{
    public static class UrlUtilities
    {
        /// <summary>
        /// url made absolute against baseUrl (an absolute url keeps its own host). A null or empty
        /// url gives baseUrl; a missing or invalid base gives url unchanged.
        /// </summary>
        public static string GetRelativeUrl(string baseUrl, string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return baseUrl;
            }
            Uri baseUri;
            Uri result;
            if (Uri.TryCreate(baseUrl, UriKind.Absolute, out baseUri) && Uri.TryCreate(baseUri, url, out result))
            {
                return result.AbsoluteUri;
            }
            return url;
        }
    }
}
