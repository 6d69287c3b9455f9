/*
 * Renders tint images by laying the element's TintColor over the native image view as a color
 * filter. The filter is applied when the renderer first gets an element. It is applied again each
 * time the image finishes loading with a drawable, so the tint follows each image that is loaded.
 */
using Android.Content;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(ParentConnectionMobile.TintImage), typeof(ParentConnectionMobile.Android.TintImageRenderer))]

namespace ParentConnectionMobile.Android
{
    /// <summary>
    /// Tint image renderer.
    /// </summary>
    public class TintImageRenderer : ImageRenderer
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TintImageRenderer"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        public TintImageRenderer(Context context) : base(context)
        {
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Raises the element changed event.
        /// </summary>
        /// <param name="e">The <see cref="ElementChangedEventArgs<Image>"/> instance containing the event data.</param>
        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);

            // OldElement is null on first attachment; when the renderer moves from one element to
            // another, the tint is not applied again here.
            if (e.OldElement == null)
            {
                SetImage();
            }
        }

        /// <summary>
        /// Raises the element property changed event.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Both conditions are needed: the changed property must be IsLoading and its new value
            // false, meaning loading has just ended.
            if (e.PropertyName == Image.IsLoadingProperty.PropertyName && !Element.IsLoading)
            {
                // With no drawable there is nothing to tint, so the filter is left as it was.
                if (Control.Drawable != null)
                {
                    SetImage();
                }
            }
        }

        #endregion

        #region Methods

        private void SetImage()
        {
            // The cast assumes the element is a TintImage, which the export attribute ties this
            // renderer to.
            var image = (TintImage)Element;
            var control = Control;

            // SrcAtop keeps the image's alpha and replaces its color. For example, an opaque red
            // tint over a pixel at half alpha gives red at half alpha, and transparent pixels stay
            // transparent.
            control.SetColorFilter(image.TintColor.ToAndroid(), global::Android.Graphics.PorterDuff.Mode.SrcAtop);
            // Invalidate asks the view to redraw, so the new filter shows without waiting for
            // another change.
            control.Invalidate();
        }

        private global::Android.Graphics.ColorFilter GetColorFilter(global::Android.Graphics.Color color)
        {
            var r = (float)color.R / 255;
            var b = (float)color.B / 255;
            var g = (float)color.G / 255;

            return new global::Android.Graphics.ColorMatrixColorFilter(
                                        new float[] {
                                                r,
                                                 0,
                                                 0,
                                                 0,
                                                 1,
                                                 0,
                                                 g,
                                                 0,
                                                 0,
                                                 1,
                                                 0,
                                                 0,
                                                 b,
                                                 0,
                                                 1,
                                                 0,
                                                 0,
                                                 0,
                                                 1,
                                                 0
                                        });
        }

        #endregion
    }
}
