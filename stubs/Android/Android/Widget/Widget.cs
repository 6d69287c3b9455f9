// Stand-in for the Android.Widget views the app touches: text views, buttons and image views.
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        /// <summary>
        /// Never filled, so every slot stays null, and callers get this shared array; Android hands
        /// out a fresh array each call.
        /// </summary>
        readonly Drawable[] compoundDrawables = new Drawable[4];

        public TextView(Context context) : base(context)
        {
        }

        public string Text { get; set; }
        public Typeface Typeface { get; set; }
        public Color CurrentTextColor { get; private set; }

        public void SetTextColor(Color color) => CurrentTextColor = color;

        /// <summary>The drawables at the start, top, end and bottom; any may be null.</summary>
        public Drawable[] GetCompoundDrawables() => compoundDrawables;
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public Drawable Drawable { get; set; }
        public ColorFilter ColorFilter { get; private set; }

        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = new PorterDuffColorFilter(color, mode);

        protected override void OnDraw(Canvas canvas)
        {
            if (Drawable != null)
            {
                if (ColorFilter != null)
                {
                    Drawable.SetColorFilter(ColorFilter);
                }
                Drawable.Draw(canvas);
            }
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }
}
