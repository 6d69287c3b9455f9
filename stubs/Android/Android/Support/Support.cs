// Stand-in for the Android support library (v7 AppCompat) members the app touches.
using Android.App;
using Android.Content;

namespace Android.Support.V7.App
{
    public class ActionBar : Java.Lang.Object
    {
    }

    public class AppCompatActivity : Activity
    {
        /// <summary>Null until an activity sets one; the app never does.</summary>
        public ActionBar SupportActionBar { get; private set; }
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }
    }

    public class ActionMenuView : Android.Views.ViewGroup
    {
        public ActionMenuView(Context context) : base(context)
        {
        }
    }

    public class AppCompatTextView : Android.Widget.TextView
    {
        public AppCompatTextView(Context context) : base(context)
        {
        }
    }
}
