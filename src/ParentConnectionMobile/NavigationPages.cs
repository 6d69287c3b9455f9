using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// A navigation page whose bar title font can be set.
    /// </summary>
    public class ExtendedNavigationPage : NavigationPage
    {
        public string FontFamily { get; set; }
        public double FontSize { get; set; } = -1;
        public FontAttributes FontAttributes { get; set; }

        public ExtendedNavigationPage(Page root) : base(root)
        {
        }
    }

    /// <summary>
    /// The app's own navigation page: the title is shown on the root page when it has none.
    /// </summary>
    public class LogoNavigationPage : ExtendedNavigationPage
    {
        public LogoNavigationPage(Page root, string title) : base(root)
        {
            Title = title;
            if (string.IsNullOrEmpty(root.Title))
            {
                root.Title = title;
            }
        }
    }
}
