using Android.Content;
using Android.Graphics;
using ParentConnectionMobile.Views;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(RoundedBoxView), typeof(ParentConnectionMobile.Android.RoundedBoxViewRenderer))]

namespace ParentConnectionMobile.Android
{
    /// <summary>
    /// Rounded box view renderer.
    /// </summary>
    public class RoundedBoxViewRenderer: BoxRenderer
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RoundedBoxViewRenderer"/> class.
        /// </summary>
        /// <param name="context">Context.</param>
        public RoundedBoxViewRenderer(Context context) : base(context)
        {
            SetWillNotDraw(false); // Need this to ensure OnDraw gets called
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Called when draw.
        /// </summary>
        /// <param name="canvas">Canvas.</param>
        public override void Draw(Canvas canvas)
        {
            // This fully replaces base drawing: the fill is drawn first, then the outline over it.
            RoundedBoxView box = (RoundedBoxView)Element;
            Rect rect = new Rect();
            GetDrawingRect(rect);
            // Inset shrinks rect itself, so the outline below is drawn on the inset bounds too. For
            // example, a 100x40 view with thickness 2 gives (2,2)-(98,38), and the 2-pixel stroke
            // straddles that edge.
            rect.Inset((int)box.StrokeThickness, (int)box.StrokeThickness);
            Paint paint = new Paint
            {
                Color = box.Color.ToAndroid(),
                AntiAlias = true
            };
            canvas.DrawRoundRect(new RectF(rect), (float)box.CornerRadius, (float)box.CornerRadius, paint);
            paint.Color = box.Stroke.ToAndroid();
            paint.StrokeWidth = (float)box.StrokeThickness;
            paint.SetStyle(Paint.Style.Stroke);
            canvas.DrawRoundRect(new RectF(rect), (float)box.CornerRadius, (float)box.CornerRadius, paint);
        }

        #endregion
    }
}
