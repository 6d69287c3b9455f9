using System.Collections.Generic;
using Xamarin.Forms;
using ParentConnectionMobile.MobileUI;

namespace ParentConnectionMobile.Models
{
    /// <summary>
    /// An icon menu as the server sends it (JSON). Sizes left out keep usable defaults: item sizes
    /// must stay above zero for GridViewPages to end; -1 font size keeps the label's own.
    /// </summary>
    public class GridOptions
    {
        public List<GridIcon> Items { get; set; } = new List<GridIcon>();
        public double Spacing { get; set; } = 10;
        public double Padding { get; set; } = 10;
        public double ItemWidth { get; set; } = 90;
        public double ItemHeight { get; set; } = 110;
        public int MinColumns { get; set; }
        public int MaxColumns { get; set; }
        public int MinRows { get; set; }
        public int MaxRows { get; set; }
        public string FontFamily { get; set; }
        public double FontSize { get; set; } = -1;
        public FontAttributes FontAttributes { get; set; }
        public PageInfo PageInfo { get; set; }

        /// <summary>
        /// One carousel page per page that GridViewPages makes of the items for this size, less
        /// the padding.
        /// </summary>
        public IReadOnlyList<GridPageChild> GetChildren(double width, double height)
        {
            GridViewPages pages = new GridViewPages(Items.Count, Spacing, Spacing, width - 2 * Padding, height - 2 * Padding, ItemWidth, ItemHeight, MinColumns, MaxColumns, MinRows, MaxRows);
            List<GridPageChild> children = new List<GridPageChild>();
            foreach (GridViewPage page in pages)
            {
                children.Add(new GridPageChild(this, pages.Rows, pages.Columns, pages.RowHeight, pages.ColumnWidth, pages.ItemsPerPage, page.StartIndex, page.EndIndex));
            }
            return children;
        }
    }

    public class GridIcon
    {
        public string Name { get; set; }
        public string Href { get; set; }
        public string HrefTarget { get; set; }
        public string IconUrl { get; set; }
    }

    /// <summary>
    /// The title and toolbar items a server-described page puts on itself.
    /// </summary>
    public class PageInfo
    {
        public string Title { get; set; }
        public List<ToolbarItemInfo> ToolbarItems { get; set; } = new List<ToolbarItemInfo>();

        public void SetPageInfo(Context context)
        {
            if (!string.IsNullOrEmpty(Title))
            {
                context.Page.Title = Title;
            }
            foreach (ToolbarItemInfo item in ToolbarItems)
            {
                context.Page.ToolbarItems.Add(new ExtendedToolbarItem(context, item));
            }
        }
    }
}
