// The app's resource ids, as the Android build generates them from Resources/ (the numbers the code uses stay).
namespace ParentConnectionMobile.Android
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int icon = 2130837834;
        }

        public partial class Id
        {
            public const int toolbar = 2131427542;
        }

        public partial class Layout
        {
            public const int Tabbar = 2130903040;
            public const int Toolbar = 2130903041;
        }
    }
}
