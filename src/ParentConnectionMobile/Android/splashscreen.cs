using Android.App;
using Android.Content;
using Android.OS;

namespace ParentConnectionMobile.Android
{
    /// <summary>
    /// The launcher activity. A tapped notification opens it too; its LaunchUrl extra is handed on to
    /// the app, which opens it once the main page shows.
    /// </summary>
    [Activity(Label = "Syvilio CISD", MainLauncher = true)]
    public class splashscreen : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            App.LaunchUrl = Intent.GetStringExtra("LaunchUrl");
            StartActivity(new Intent(this, typeof(MainActivity)));
            Finish();
        }
    }
}
