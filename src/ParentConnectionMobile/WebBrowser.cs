using System.Threading.Tasks;
using Xamarin.Forms;
using ParentConnectionMobile.MobileUI;

namespace ParentConnectionMobile
{
    /// <summary>
    /// The in-app browser: a web view at the href's URL, from "browser:?url=..&amp;title=.." or a
    /// plain http(s) link.
    /// </summary>
    public class WebBrowser : ContentPage, INavigationContextPage
    {
        WebView p_webView = new WebView();

        public WebBrowser()
        {
            Content = p_webView;
        }

        public async Task LoadContextAsync(Context context)
        {
            FormsUri uri = context.Uri;
            if (uri.Protocol == "browser:")
            {
                Title = uri.QueryString["title"] ?? "";
                p_webView.Source = uri.QueryString["url"];
            }
            else
            {
                p_webView.Source = uri.Protocol + uri.PathAndQuery;
            }
        }
    }
}
