/*
 * Splits a count of items into pages of a grid. GridViewPages finds how many fixed-size columns
 * and rows fit the area, clamps them to optional limits, and stretches the cells to fill the area.
 * It then adds one GridViewPage per page, holding that page's first and last item index.
 * PageInfoValues is a separate list of name/value pairs, looked up by name ignoring case.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using ParentConnectionMobile.MobileUI;

namespace ParentConnectionMobile
{
    public class PageInfoValue
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public PageInfoValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public PageInfoValue()
        {

        }
    }

    public class PageInfoValues : List<PageInfoValue>
    {
        public string GetValue(string name)
        {
            return GetValue(name, null);
        }

        public string GetValue(string name, string defaultValue)
        {
            int index = IndexOf(name);

            if (index > -1)
            {
                return this[index].Value;
            }

            return defaultValue;
        }

        /// <summary>
        /// Updates the matching entry in place and adds one only when the name is absent. AddValue,
        /// by contrast, adds duplicates.
        /// </summary>
        public void SetValue(string name, string value)
        {
            int index = IndexOf(name);

            if (index > -1)
            {
                this[index].Value = value;
            }
            else
            {
                AddValue(name, value);
            }
        }

        public void AddValue(string name, string value)
        {
            Add(new PageInfoValue(name, value));
        }

        public bool Contains(string name)
        {
            return IndexOf(name) > -1;
        }

        /// <summary>
        /// Searches from the end, so with duplicate names GetValue and SetValue act on the entry
        /// added last.
        /// </summary>
        public int IndexOf(string name)
        {
            for (int index = this.Count - 1; index >= 0; index--)
            {
                if (string.Equals(name, this[index].Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }
    }

    public class GridViewPage
    {
        public GridViewPages Pages { get; private set; }
        public int PageIndex { get; private set; }
        public int StartIndex { get; private set; }
        /// <summary>
        /// Inclusive index. With zero items the single page has StartIndex 0 and EndIndex -1.
        /// </summary>
        public int EndIndex { get; private set; }
        public GridViewPage(GridViewPages pages, int pageIndex, int startIndex, int endIndex)
        {
            Pages = pages;
            PageIndex = pageIndex;
            StartIndex = startIndex;
            EndIndex = endIndex;
        }
    }

    public class GridViewPages : List<GridViewPage>
    {
        public int ItemsPerPage { get; private set; }
        public double RowHeight { get; private set; }
        public double ColumnWidth { get; private set; }
        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public double HorizontalSpacing { get; private set; }
        public double VerticalSpacing { get; private set; }

        public GridViewPages(int itemCount, double horizontalSpacing, double verticalSpacing, double width, double height, double itemWidth, double itemHeight, int minColumns, int maxColumns, int minRows, int maxRows)
        {
            HorizontalSpacing = horizontalSpacing;
            VerticalSpacing = verticalSpacing;

            int columns = 1;
            Columns = columns;
            double totalWidth = 0;
            // Counts columns whose total width stays strictly below width, and is at least 1 even
            // when a single item is wider. For example, width 100, itemWidth 30 and spacing 5 give
            // totals of 30, 65 and then 100, so Columns is 2.
            do
            {
                totalWidth = (columns * itemWidth) + ((columns - 1) * horizontalSpacing);

                if (totalWidth < width)
                {
                    Columns = columns;
                    columns++;
                }

            } while (totalWidth < width);

            int rows = 1;
            Rows = rows;
            double totalHeight = 0;
            do
            {
                totalHeight = (rows * itemHeight) + ((rows - 1) * verticalSpacing);

                if (totalHeight < height)
                {
                    Rows = rows;
                    rows++;
                }

            } while (totalHeight < height);

            // Each limit applies only when positive. Max is checked after min, so it wins when min
            // exceeds max.
            if (minColumns > 0 && Columns < minColumns)
            {
                Columns = minColumns;
            }

            if (maxColumns > 0 && Columns > maxColumns)
            {
                Columns = maxColumns;
            }

            if (minRows > 0 && Rows < minRows)
            {
                Rows = minRows;
            }

            if (maxRows > 0 && Rows > maxRows)
            {
                Rows = maxRows;
            }

            // Cells are stretched to fill the area; in the example above, (100 - 5) / 2 = 47.5.
            ColumnWidth = (width - (((Columns - 1) * horizontalSpacing))) / Columns;
            RowHeight = (height - (((Rows - 1) * verticalSpacing))) / Rows;
            ItemsPerPage = Rows * Columns;

            int pages = 1;

            // Ceiling division: 10 items at 2x2 = 4 per page give 3 pages.
            if (itemCount > ItemsPerPage && ItemsPerPage > 0)
            {
                pages = (int)Math.Ceiling((decimal)itemCount / (decimal)ItemsPerPage);
            }

            for (int pageIndex = 0; pageIndex < pages; pageIndex++)
            {
                int startIndex = pageIndex * ItemsPerPage;
                // The last page is cut at the last item, so those 10 items split into 0-3, 4-7 and
                // 8-9.
                int endIndex = Math.Min(startIndex + (ItemsPerPage - 1), itemCount - 1);
                Add(new GridViewPage(this, pageIndex, startIndex, endIndex));
            }
        }
    }
}
