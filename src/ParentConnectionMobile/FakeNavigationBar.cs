/*
 * A view sized like a navigation bar. On TargetPlatform.Other it pads its top by the status bar
 * height and pins its measured height to the navigation bar height. On every other platform it has
 * no padding and measures normally.
 */
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    public class FakeNavigationBar : ContentView
    {
        private Display display;
        /// <summary>
        /// Status bar height last applied as padding; padding is replaced only when the height
        /// differs from it.
        /// </summary>
        private double lastStatusBarHeight = 0;
        
        public FakeNavigationBar()
        {
            display = new Display();
            this.HeightRequest = display.NavigationBarHeight;

            if (Device.OS == TargetPlatform.Other)
            {
                var spacerHeight = display.StatusBarHeight;
                this.Padding = new Thickness(0, spacerHeight, 0, 0);
                this.lastStatusBarHeight = spacerHeight;
            }
            else
            {
                this.Padding = new Thickness(0, 0, 0, 0);
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            if (Device.OS == TargetPlatform.Other)
            {
                var barHeight = display.NavigationBarHeight;
                var statusBarHeight = display.StatusBarHeight;

                if (statusBarHeight != lastStatusBarHeight)
                {
                    lastStatusBarHeight = statusBarHeight;
                    this.Padding = new Thickness(0, statusBarHeight, 0, 0);
                }

                // Height is fixed to the bar height whatever the parent offers, and the status bar
                // padding lies inside that height. For example, a 64-high bar with a 20-high
                // status bar leaves 44 for content.
                heightConstraint = barHeight;
                var request = base.OnMeasure(widthConstraint, heightConstraint);
                return new SizeRequest(new Size(request.Request.Width, barHeight), new Size(request.Minimum.Width, barHeight));
            }

            return base.OnMeasure(widthConstraint, heightConstraint);
        }
    }
}
