using System.Threading.Tasks;
using Xamarin.Forms;
using ParentConnectionMobile.MobileUI;

namespace ParentConnectionMobile
{
    /// <summary>
    /// A place from "map:latitude,longitude?q=label" or "map:?q=address", handed to the phone's
    /// map app as a geo: URL when the page opens and again from its button.
    /// </summary>
    public class MapPage : ContentPage, INavigationContextPage
    {
        Label p_placeLabel = new Label { HorizontalTextAlignment = TextAlignment.Center };
        Button p_openButton = new Button { Text = "Open in Maps" };
        string p_geoUrl;

        public MapPage()
        {
            Title = "Map";
            p_openButton.Clicked += (sender, e) => OpenMap();
            Content = new StackLayout { Padding = 20, Children = { p_placeLabel, p_openButton } };
        }

        public async Task LoadContextAsync(Context context)
        {
            string place = context.Uri.PathAndQuery;
            p_geoUrl = "geo:" + (place.StartsWith("?") ? "0,0" + place : place);
            p_placeLabel.Text = context.Uri.QueryString["q"] ?? context.Uri.Path;
            OpenMap();
        }

        void OpenMap()
        {
            Launcher launcher = new Launcher();
            if (launcher.CanOpenURL(p_geoUrl))
            {
                launcher.OpenURL(p_geoUrl);
            }
        }
    }
}
