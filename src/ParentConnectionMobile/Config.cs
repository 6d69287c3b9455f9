using System;
using Galmeza.WebAPIClient;

namespace ParentConnectionMobile
{
    /// <summary>
    /// App settings. The backend's root URL comes from the PARENTCONNECTION_API_URL setting.
    /// </summary>
    public static partial class Config
    {
        public static APIClient GetAPIClient()
        {
            string root = Environment.GetEnvironmentVariable("PARENTCONNECTION_API_URL") ?? "";
            if (!root.EndsWith("/"))
            {
                root += "/";
            }
            return new APIClient(ContentCache.CachePath) { SiteRootUrl = root };
        }

        /// <summary>
        /// The push registration token, kept in the platform's store.
        /// </summary>
        public static string NotificationToken
        {
            get { return UserPrefs.GetValue("NotificationToken"); }
            set { UserPrefs.SetValue("NotificationToken", value); }
        }

        /// <summary>
        /// Forgets the token once the push service reports it unregistered; an empty report
        /// clears nothing.
        /// </summary>
        public static void UnregisterNotifications(string unregistered)
        {
            if (!string.IsNullOrEmpty(unregistered))
            {
                NotificationToken = null;
            }
        }
    }
}
