/*
 * Supplies a browser-style navigator object to the scripting engine, so page scripts can read app
 * name and version strings, language, platform, connectivity and user agent. Most values are fixed
 * strings. geolocation is created on first use and bound to the same Context, onLine queries the
 * network service on every read, and userAgent reads the context's APIClient, which therefore must
 * be set before a script asks for it.
 */
using Jint.Native;

namespace ParentConnectionMobile.MobileUI
{
    public class Navigator
    {
        Context p_context;

        AppInfo p_appInfo;
        NavigatorGeolocation p_geolocation;

        public Context Context
        {
            get
            {
                return p_context;
            }
        }

        public Navigator(Context context)
        {
            p_context = context;
        }

        public string appCodeName
        {
            get
            {
                return "Telranix";
            }
        }

        public string appName
        {
            get
            {
                return "E-notes for Sample School District";
            }
        }

        private AppInfo AppInfo
        {
            get
            {
                if (p_appInfo == null)
                {
                    p_appInfo = new AppInfo();
                }
                return p_appInfo;
            }
        }

        public string appVersion
        {
            get
            {
                return "1.2";
            }
        }

        public string baseVersion
        {
            get
            {
                return "1.7.0";
            }
        }

        public bool cookieEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Returns a geolocation object with support for the geolocation API
        /// </summary>
        public NavigatorGeolocation geolocation
        {
            // One NavigatorGeolocation per Navigator, so a watch that a script starts can be
            // cleared later through the same object.
            get
            {
                if (p_geolocation == null)
                {
                    p_geolocation = new NavigatorGeolocation(p_context);
                }
                return p_geolocation;
            }
        }

        public string language
        {
            get
            {
                return "en-US";
            }
        }

        public bool onLine
        {
            get
            {
                // A new Network service is created on every read, so each check reflects
                // reachability at that moment.
                XLabs.Platform.Services.IConnectivity connectivity = new XLabs.Platform.Services.Network();
                return connectivity.IsReachable();
            }
        }

        public string platform
        {
            get
            {
                // Reports the Xamarin.Forms platform name taken from Device.OS.
                return Xamarin.Forms.Device.OS.ToString();
            }
        }

        public string userAgent
        {
            get
            {
                return p_context.APIClient.UserAgent;
            }
        }

        public bool javaEnabled()
        {
            return false;
        }
    }
}
