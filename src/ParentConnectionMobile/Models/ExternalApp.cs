using System.Threading.Tasks;
using Galmeza.WebAPIClient;

namespace ParentConnectionMobile.Models
{
    /// <summary>
    /// Another app as the server names it (JSON): its URL scheme, its store id, and a URL to show
    /// in this app when neither can be opened.
    /// </summary>
    public class ExternalApp
    {
        public string UrlScheme { get; set; }
        public string AppId { get; set; }
        public string Url { get; set; }

        public static async Task<ExternalApp> Create(APIClient apiClient, string url)
        {
            return await apiClient.GetObjectAsync<ExternalApp>(url);
        }
    }
}
