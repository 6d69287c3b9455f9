/*
 * Tints the native toolbar's controls in the navigation page's BarTextColor each time the
 * navigation page lays out. After the base layout runs, it finds the toolbar in the main activity
 * and walks the toolbar's direct children. Image buttons get a color filter, text items inside an
 * action menu view get the text color and tinted icons, and plain text views get the text color.
 * Because this runs on every layout pass, items the toolbar gains later are tinted on the next
 * pass.
 */
using Xamarin.Forms;
using Android.Support.V7.Widget;
using Android.Content;
using Xamarin.Forms.Platform.Android.AppCompat;
using Xamarin.Forms.Platform.Android;
using Android.Graphics;
using Android.Widget;
using Android.Views;

[assembly: ExportRenderer(typeof(ParentConnectionMobile.ExtendedNavigationPage), typeof(ParentConnectionMobile.Android.ExtendedNavigationPageRenderer))]

namespace ParentConnectionMobile.Android
{
	/// <summary>
	/// Extended navigation page renderer.
	/// </summary>
    public class ExtendedNavigationPageRenderer: Xamarin.Forms.Platform.Android.AppCompat.NavigationPageRenderer
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ExtendedNavigationPageRenderer"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        public ExtendedNavigationPageRenderer(global::Android.Content.Context context) : base(context)
		{
		}

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Raises the layout event.
        /// </summary>
        /// <param name="changed">If set to <c>true</c> changed.</param>
        /// <param name="left">Left.</param>
        /// <param name="top">Top.</param>
        /// <param name="right">Right.</param>
        /// <param name="bottom">Bottom.</param>
        protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
        {
            // Any exception, whether from the base layout or from the tinting, is discarded, so
            // this override never throws.
            try
            {
                base.OnLayout(changed, left, top, right, bottom);

                var tintColor = this.Element.BarTextColor.ToAndroid();
                // When the main activity is null or has no view with the toolbar id, toolbar is
                // null and nothing is tinted.
                var toolbar = AndroidWindow.MainActivity?.FindViewById<global::Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
                if (toolbar != null)
                {
                    for (int i = 0; i < toolbar.ChildCount; i++)
                    {
                        var view = toolbar.GetChildAt(i);
                        // Only direct children are checked; the action menu view is the one
                        // container whose own children are visited, and only one level deep.
                        if (view is global::Android.Widget.ImageButton)
                        {
                            global::Android.Widget.ImageButton button = (global::Android.Widget.ImageButton)view;
                            // SrcAtop paints the tint over the icon's opaque pixels and keeps its
                            // alpha, so the icon keeps its shape but takes the bar text color.
                            button.SetColorFilter(tintColor, PorterDuff.Mode.SrcAtop);
                            button.Invalidate();
                        }
                        else if (view is global::Android.Support.V7.Widget.ActionMenuView)
                        {
                            global::Android.Support.V7.Widget.ActionMenuView actionView = (global::Android.Support.V7.Widget.ActionMenuView)view;
                            for (int j = 0; j < actionView.ChildCount; j++)
                            {
                                var menuItemView = actionView.GetChildAt(j);
                                if (menuItemView is AppCompatTextView)
                                {
                                    var button = (AppCompatTextView)menuItemView;
                                    button.SetTextColor(tintColor);
                                    // The compound drawables come back as four slots (left, top,
                                    // right and bottom), with null for each side that has no
                                    // drawable.
                                    var drawables = button.GetCompoundDrawables();
                                    foreach (var drawable in drawables)
                                    {
                                        if (drawable != null)
                                        {
                                            drawable.SetColorFilter(tintColor, PorterDuff.Mode.SrcAtop);
                                        }
                                    }
                                    button.Invalidate();
                                }
                            }
                        }
                        else if (view is TextView)
                        {
                            TextView button = (TextView)view;
                            // Any other text view among the toolbar's children only has its text
                            // color set.
                            button.SetTextColor(tintColor);
                            button.Invalidate();
                        }
                    }
                }
            }
            catch { }
        }

        #endregion
    }
}
