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
            return new APIClient() { SiteRootUrl = root };
        }
    }
}
