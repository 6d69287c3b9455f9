/*
 * A toolbar item built from a ToolbarItemInfo: it copies the display settings and keeps the
 * OnClick, Href and HrefTarget strings. When clicked, it runs the base handling and then passes
 * those strings and itself to the context's ProcessElementClick.
 */
using Xamarin.Forms;
using ParentConnectionMobile.MobileUI;

namespace ParentConnectionMobile
{
    public class ExtendedToolbarItem : ToolbarItem
    {
        public string OnClick;
        public string Href;
        public string HrefTarget;

        private Context p_context = null;
        public Context Context
        {
            get
            {
                return p_context;
            }
        }

        public ExtendedToolbarItem(Context context, ToolbarItemInfo item)
        {
            p_context = context;

            if (!string.IsNullOrEmpty(item.Text))
            {
                Text = item.Text;
            }

            if (!string.IsNullOrEmpty(item.Icon))
            {
                Icon = (FileImageSource)item.Icon;
            }

            // A priority of 0 or a false IsDestructive leaves the base defaults in place; Order is
            // copied in every case.
            if (item.Priority != 0)
            {
                Priority = item.Priority;
            }

            Order = item.Order;

            if (item.IsDestructive)
            {
                IsDestructive = item.IsDestructive;
            }

            OnClick = item.OnClick;
            Href = item.Href;
            HrefTarget = item.HrefTarget;
        }

        protected override void OnClicked()
        {
            base.OnClicked();

            p_context.Scripting.ProcessElementClick(p_context, Href, HrefTarget, OnClick, this);
        }
    }
}
