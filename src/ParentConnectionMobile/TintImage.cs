using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// An image drawn in one flat colour, TintColor, keeping its shape.
    /// </summary>
    public class TintImage : Image
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.Create("TintColor", typeof(Color), typeof(TintImage), Color.Default);
        public Color TintColor
        {
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }
    }
}
