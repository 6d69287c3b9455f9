/*
 * Builds a list row from two labels side by side in a horizontal stack, with the name label
 * expanding into the free width so the value sits at the right edge. The labels get their text
 * only from bindings set after construction, as an item template does.
 */
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// A list row with a name on the left and its value on the right.
    /// </summary>
    public class NameValueCell : ViewCell
    {
        Label p_nameLabel;
        Label p_valueLabel;

        public NameValueCell()
        {
            p_nameLabel = new Label { TextColor = Color.FromHex(AppStyle.TextColor), HorizontalOptions = LayoutOptions.StartAndExpand, VerticalTextAlignment = TextAlignment.Center };
            p_valueLabel = new Label { TextColor = Color.FromHex(AppStyle.ValueTextColor), HorizontalOptions = LayoutOptions.End, VerticalTextAlignment = TextAlignment.Center };
            View = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(15, 0, 15, 0),
                Children = { p_nameLabel, p_valueLabel },
            };
        }

        public void SetNameBinding(string path)
        {
            // The path is resolved against the row's binding context, so an indexer path such as
            // "[Name]" reads a keyed entry of the item.
            p_nameLabel.SetBinding(Label.TextProperty, path);
        }

        public void SetValueBinding(string path)
        {
            p_valueLabel.SetBinding(Label.TextProperty, path);
        }
    }
}
