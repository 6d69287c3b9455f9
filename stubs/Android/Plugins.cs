// Stand-ins for the Android plugins the app calls: Plugin.CurrentActivity, Plugin.Permissions, Acr.UserDialogs,
// and SegmentedControls' Android SegmentButton.
using Android.App;
using Android.Content.PM;

namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();

        /// <summary>Tracked only once an app calls Init, which this app does not do.</summary>
        public Activity Activity { get; set; }
    }
}

namespace Plugin.Permissions
{
    public class PermissionsImplementation
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        /// <summary>Completes pending permission requests; the app makes none.</summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}

namespace Acr.UserDialogs
{
    public static class UserDialogs
    {
        public static Activity Activity { get; private set; }

        public static void Init(Activity activity) => Activity = activity;
    }
}

namespace SegmentedControls.Android
{
    /// <summary>One segment of a segmented control: a button.</summary>
    public class SegmentButton : Xamarin.Forms.Button
    {
    }
}
