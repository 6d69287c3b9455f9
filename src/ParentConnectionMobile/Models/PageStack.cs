using System.Collections.Generic;
using System.Threading.Tasks;
using Galmeza.WebAPIClient;
using ParentConnectionMobile.MobileUI;

namespace ParentConnectionMobile.Models
{
    /// <summary>
    /// Pages the server opens one over another (JSON: the hrefs in order).
    /// </summary>
    public class PageStack
    {
        public List<string> Pages { get; set; } = new List<string>();

        /// <summary>
        /// The first page opens in the given target, each later one over the page before; gives
        /// the last page's context.
        /// </summary>
        public async Task<Context> NavigateAsync(Context parentContext, APIClient apiClient, string defaultTarget)
        {
            Context context = parentContext;
            string target = defaultTarget;
            foreach (string href in Pages)
            {
                context = await Navigation.NavigateAsync(context, Navigation.GetChildAPIClient(context, apiClient), href, target, false);
                target = "";
            }
            return context;
        }
    }
}
