using Xamarin.Forms;

namespace ParentConnectionMobile.MobileUI
{
    /// <summary>
    /// A toolbar item as the server describes it (JSON), made into an ExtendedToolbarItem.
    /// </summary>
    public class ToolbarItemInfo
    {
        public string Text { get; set; }
        public string Icon { get; set; }
        public string OnClick { get; set; }
        public string Href { get; set; }
        public string HrefTarget { get; set; }
        public int Priority { get; set; }
        public ToolbarItemOrder Order { get; set; }
        public bool IsDestructive { get; set; }
    }
}
