using Xamarin.Forms;

namespace ParentConnectionMobile
{
    public enum StatusBarStyle
    {
        Unknown = 0,
        Light,
        Dark,
    }

    /// <summary>
    /// Orientation a page asks for; the Android ExtendedContentPageRenderer locks to it.
    /// </summary>
    public enum PageOrientation
    {
        None = 0,
        Any,
        Landscape,
        Portrait,
    }

    public interface IPageOrientation
    {
        PageOrientation Orientation { get; }
    }

    /// <summary>
    /// The phone's status bar. The Android head leaves it as the app's theme sets it, so what the
    /// pages ask for changes nothing there.
    /// </summary>
    public class StatusBar
    {
        public void SetBackgroundColor(Color color)
        {
        }

        public void SetTextColor(Color color)
        {
        }

        public void SetStatusBarStyle(StatusBarStyle style)
        {
        }
    }

    /// <summary>
    /// Screen metrics in device-independent units. Android lays pages out below its own bars, so
    /// there is no safe area to keep clear; the bar heights are Android's standard ones.
    /// </summary>
    public class Display
    {
        public Thickness SafeArea { get { return new Thickness(0); } }
        public double StatusBarHeight { get { return 24; } }
        public double NavigationBarHeight { get { return 56; } }
    }
}
