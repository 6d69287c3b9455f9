using Android.Content;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer (typeof(FontAwesomeIcon), typeof(ParentConnectionMobile.Android.FontAwesomeIconRenderer))]

namespace ParentConnectionMobile.Android
{
    /// <summary>
    /// FontAwesomeIcon renderer.
    /// </summary>
    public class FontAwesomeIconRenderer : LabelRenderer
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="FontAwesomeIconRenderer"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        public FontAwesomeIconRenderer(Context context) : base(context)
        {
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Raises the element changed event.
        /// </summary>
        /// <param name="e">The <see cref="ElementChangedEventArgs<Label>"/> instance containing the event data.</param>
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            // Only on first attachment, when there is no old element, so the typeface is set once
            // per native control and not again when the element is swapped.
            if (e.OldElement == null)
            {
                var activity = AndroidWindow.CurrentActivity;
                // Looked up in the current activity's assets, so FontAwesome.ttf must ship there
                // under exactly this name.
                Control.Typeface = global::Android.Graphics.Typeface.CreateFromAsset(activity.Assets, "FontAwesome.ttf");
            }
        }

        #endregion
    }
}
