using System;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Content.PM;
using Android.Views;

[assembly: ExportRenderer(typeof(ParentConnectionMobile.ExtendedContentPage), typeof(ParentConnectionMobile.Android.ExtendedContentPageRenderer))]

namespace ParentConnectionMobile.Android
{
	/// <summary>
	/// Extended content page renderer.
	/// </summary>
	public class ExtendedContentPageRenderer: PageRenderer
	{
        #region Private Fields

        /// <summary>
        /// The current activity.
        /// </summary>
        private global::Android.App.Activity currentActivity;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtendedContentPageRenderer"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        public ExtendedContentPageRenderer(global::Android.Content.Context context) : base(context)
		{
		}

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Called when the element was changed.
        /// </summary>
        /// <param name="e">E.</param>
        protected override void OnElementChanged(ElementChangedEventArgs<Page> e)
		{
			base.OnElementChanged(e);
		
            if (e.OldElement != null)
            {
                var oldPage = (ContentPage)e.OldElement;
                oldPage.Disappearing -= OnDisappearing;
                oldPage.Appearing -= OnAppearing;
            }

            // The page must be a ContentPage, or this cast throws.
            if (e.NewElement != null) 
            {
                var page = (ContentPage)e.NewElement;
                page.Disappearing += OnDisappearing;
                page.Appearing += OnAppearing;
			}
		}

        /// <summary>
        /// Called when apppearing.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        protected void OnAppearing(object sender, EventArgs e)
        {
            // Errors here, including a failed cast, are swallowed so page appearance is never
            // interrupted.
            try
            {
                // currentActivity is set only after the window first becomes visible. Until then,
                // Appearing does nothing, and OnWindowVisibilityChanged applies the orientation
                // instead.
                if (currentActivity != null)
                {
                    var activity = this.currentActivity;
                    // The element must be an ExtendedContentPage. Any orientation other than
                    // Landscape or Portrait leaves the current request unchanged.
                    switch (((ExtendedContentPage)this.Element).Orientation)
                    {
                        case PageOrientation.Landscape:
                            activity.RequestedOrientation = ScreenOrientation.Landscape;
                            break;

                        case PageOrientation.Portrait:
                            activity.RequestedOrientation = ScreenOrientation.Portrait;
                            break;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Called when disappearing.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">E.</param>
        protected void OnDisappearing(object sender, EventArgs e)
        {
            try
            {
                if (currentActivity != null)
                {
                    var activity = this.currentActivity;
                    // Unspecified returns orientation to the system, so the next page is not
                    // locked to this page's orientation.
                    activity.RequestedOrientation = ScreenOrientation.Unspecified;
                }
            }
            catch { }
        }

        /// <summary>
        /// Raises the window visibility changed event.
        /// </summary>
        /// <param name="visibility">View States.</param>
        protected override void OnWindowVisibilityChanged(ViewStates visibility)
        {
            base.OnWindowVisibilityChanged(visibility);

            // A page with orientation None never locks or unlocks orientation and never stores
            // currentActivity.
            var orientation = ((ExtendedContentPage)this.Element).Orientation;
            if (orientation != PageOrientation.None)
            {
                // If the view is being hidden, set the current activity to
                // non-orientated mode.
                var activity = (Activity)this.Context;

                // Only Gone releases the lock. Invisible leaves the requested orientation as it
                // is.
                if (visibility == ViewStates.Gone)
                {
                    activity.RequestedOrientation = ScreenOrientation.Unspecified;
                }
                else if (visibility == ViewStates.Visible)
                {
                    // Store a reference to this activity for later clean up.
                    currentActivity = activity;

                    // Set the screen orientation.
                    switch (orientation)
                    {
                        case PageOrientation.Landscape:
                            activity.RequestedOrientation = ScreenOrientation.Landscape;
                            break;

                        case PageOrientation.Portrait:
                            activity.RequestedOrientation = ScreenOrientation.Portrait;
                            break;
                    }
                }
            }
        }

        #endregion
    }
}
