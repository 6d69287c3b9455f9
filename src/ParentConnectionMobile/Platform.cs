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

namespace Xamarin.Forms
{
    /// <summary>
    /// The platform the app runs on, as a TargetPlatform (Device.RuntimePlatform gives a string).
    /// </summary>
    public static class PlatformInfo
    {
        public static TargetPlatform OS
        {
            get
            {
                TargetPlatform platform;
                return System.Enum.TryParse(Device.RuntimePlatform, out platform) ? platform : TargetPlatform.Other;
            }
        }
    }

    /// <summary>
    /// TargetPlatform values usable as switch constants against PlatformInfo.OS.
    /// </summary>
    public static class RuntimePlatform
    {
        public const TargetPlatform iOS = TargetPlatform.iOS;
        public const TargetPlatform Android = TargetPlatform.Android;
    }
}
