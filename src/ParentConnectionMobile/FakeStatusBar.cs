/*
 * A spacer as tall as the status bar on TargetPlatform.Other and zero height on every other
 * platform.
 */
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    public class FakeStatusBar : ContentView
    {
        private Display display;
        
        public FakeStatusBar()
        {
            display = new Display();

            if (Device.OS == TargetPlatform.Other)
            {
                var spacerHeight = display.StatusBarHeight;
                this.HeightRequest = spacerHeight;
            }
            else
            {
                this.HeightRequest = 0;
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            if (Device.OS == TargetPlatform.Other)
            {
                // Read on each measure so a changed status bar height is picked up; the requested
                // and minimum heights are both pinned to it.
                var statusBarHeight = display.StatusBarHeight;

                heightConstraint = statusBarHeight;
                var request = base.OnMeasure(widthConstraint, heightConstraint);
                return new SizeRequest(new Size(request.Request.Width, statusBarHeight), new Size(request.Minimum.Width, statusBarHeight));
            }

            return base.OnMeasure(widthConstraint, heightConstraint);
        }
    }
}
