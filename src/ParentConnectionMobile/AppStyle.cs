using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// Text styles of the labels that AppStyle.BoundLabel builds.
    /// </summary>
    public enum LabelStyle
    {
        LargeTitle,
    }

    /// <summary>
    /// The app's colours as hex strings. A district's branding replaces them (BrandedGradePage).
    /// </summary>
    public static class AppStyle
    {
        public static string HighlightColor { get; set; } = "#FF8500";
        public static string StudentHeaderBackgroundColor { get; set; } = "#2A5788";
        public static string StudentHeaderTextColor { get; set; } = "#FFFFFF";
        public static string LoginMessageTextColor { get; set; } = "#C00000";
        public static string TextColor { get; set; } = "#000000";
        public static string DetailTextColor { get; set; } = "#666666";
        public static string EmailLinkTextColor { get; set; } = "#0066CC";
        public static string ValueTextColor { get; set; } = "#8E8E93";

        /// <summary>
        /// A label in the given style whose text is bound to a property of its binding context.
        /// </summary>
        public static Label BoundLabel(LabelStyle style, string path)
        {
            Label label = new Label();
            label.TextColor = Color.FromHex(TextColor);
            switch (style)
            {
                case LabelStyle.LargeTitle:
                    label.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label));
                    break;
            }
            label.SetBinding(Label.TextProperty, path);
            return label;
        }
    }
}
