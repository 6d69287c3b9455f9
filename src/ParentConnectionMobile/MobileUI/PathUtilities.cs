using System;
using Xamarin.Forms;

namespace ParentConnectionMobile.MobileUI
{
    public static class PathUtilities
    {
        /// <summary>
        /// An image loaded from the URL and cached as the context's pages say; none for an empty
        /// URL.
        /// </summary>
        public static ImageSource GetUriImageSource(Context context, string url)
        {
            if (String.IsNullOrEmpty(url))
            {
                return null;
            }
            return new UriImageSource { Uri = new Uri(url), CachingEnabled = context.ImageCachingEnabled, CacheValidity = context.ImageCacheValidity };
        }
    }
}
