/*
 * Shows a grid of icons described by the server as a paged carousel. LoadContextAsync keeps the
 * context and fetches GridOptions from the context's URI; GridOptions splits its items into
 * GridPageChild pages sized for the current width and height. Each page becomes a vertical
 * StackLayout of horizontal rows of icons. The layout is rebuilt when the page size changes and
 * when the page reappears after being hidden, keeping the carousel position. Tapping an icon or
 * its label navigates to the item's href, with absolute web links sent to an in-app browser route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Threading.Tasks;

using Xamarin.Forms;

using ParentConnectionMobile.MobileUI;
using ParentConnectionMobile.Models;

namespace ParentConnectionMobile
{
    public class GridPage
        : ContentPage, INavigationContextPage
    {
        /// <summary>
        /// Holds the tap recognizers of the current layout only; it is cleared on every rebuild.
        /// </summary>
        private List<TapGestureRecognizer> p_gestureRecognizers;
        private Context p_context;
        public Context Context { get { return p_context; } }
        private PageSize p_pageSize;
        /// <summary>
        /// Set when the page disappears so that the next appearance rebuilds the layout.
        /// </summary>
        private bool refreshLayout;

        public GridPage()
        {
            p_pageSize = new PageSize(this);
            // The number of rows and columns per page depends on the size, so any size change
            // rebuilds the layout.
            p_pageSize.OnSizeChanged += (double oldWidth, double oldHeight, double newWidth, double newHeight) =>
            {
                this.RefreshLayout();
            };
            this.p_gestureRecognizers = new List<TapGestureRecognizer>();
        }

        public bool ShouldCreateNavigationPage()
        {
            return true;
        }
        public async Task LoadContextAsync(Context context)
        {
            this.p_context = context;
            await this.OnRetryAsync();
        }

        /// <summary>
        /// Any failure while fetching or building the grid replaces the content with an error view
        /// whose button runs this method again; IsBusy is reset either way because the catch does
        /// not rethrow.
        /// </summary>
        private async Task OnRetryAsync()
        {
            this.IsBusy = true;
            try
            {
                GridOptions gridOptions = await this.p_context.APIClient.GetObjectAsync<GridOptions>(this.p_context.Uri.PathAndQuery);
                this.LoadGrid(gridOptions);
            }
            catch
            {
                this.Content = new ErrorView("Could not connect to the server.  Please try again later.", "Try Again", this.OnRetryAsync);
            }
            this.IsBusy = false;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            if (this.refreshLayout)
            {
                this.RefreshLayout();
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            this.refreshLayout = true;
        }

        private GridOptions p_gridOptions;

        private void LoadGrid(GridOptions gridOptions)
        {
            this.p_gridOptions = gridOptions;
            if (gridOptions.PageInfo != null)
            {
                // Page details from the server are applied to the context before the grid is laid
                // out.
                gridOptions.PageInfo.SetPageInfo(p_context);
            }
            this.RefreshLayout();
        }

        /// <summary>
        /// Does nothing until grid options have arrived, but still clears the flag. The previous
        /// page index is kept and clamped: if page 3 was showing and the new layout has 2 pages,
        /// page 1 is selected; an empty layout gets -1.
        /// </summary>
        private void RefreshLayout()
        {
            if (p_gridOptions != null)
            {
                int selectedIndex = 0;
                if (this.Content != null && this.Content is PagedCarouselLayout)
                {
                    selectedIndex = ((PagedCarouselLayout)this.Content).SelectedIndex;
                }
                this.p_gestureRecognizers.Clear();
                PagedCarouselLayout carouselLayout = GetCarouselLayout(p_context, p_gridOptions, p_pageSize.Width, p_pageSize.Height);
                carouselLayout.SelectedIndex = Math.Min(Math.Max(selectedIndex, 0), carouselLayout.Children.Count - 1);
                this.Content = carouselLayout;
            }
            this.refreshLayout = false;
        }

        /// <summary>
        /// Each GridPageChild becomes one carousel page holding a single grid.
        /// </summary>
        public PagedCarouselLayout GetCarouselLayout(Context context, GridOptions gridOptions, double width, double height)
        {
            PagedCarouselLayout carouselLayout = new PagedCarouselLayout();
            carouselLayout.HorizontalOptions = LayoutOptions.FillAndExpand;
            carouselLayout.VerticalOptions = LayoutOptions.FillAndExpand;
            IReadOnlyList<GridPageChild> gridChildren = gridOptions.GetChildren(width, height);
            foreach (GridPageChild gridChild in gridChildren)
            {
                ContentView contentView = new ContentView();
                StackLayout gridLayout = GetGridLayout(context, gridOptions, gridChild);
                contentView.Content = gridLayout;
                carouselLayout.Children.Add(contentView);
            }
            return carouselLayout;
        }

        /// <summary>
        /// Fills rows left to right and starts a new row when the current one holds Columns icons;
        /// rows beyond Rows are dropped. The last partial row is padded with spacers so icons stay
        /// in their columns. With Columns 3, Rows 3 and 7 icons, the rows hold 3, 3, and 1 icon
        /// plus 2 spacers; with Rows 2 the third row is left out.
        /// </summary>
        public StackLayout GetGridLayout(Context context, GridOptions gridOptions, GridPageChild gridChild)
        {
            StackLayout grid = new StackLayout();
            grid.Spacing = gridOptions.Spacing;
            grid.Padding = new Thickness(gridOptions.Padding);
            grid.VerticalOptions = LayoutOptions.StartAndExpand;

            StackLayout currentRow = GetRowLayout(gridOptions, gridChild);
 
            foreach (GridIcon gridIcon in gridChild.Icons)
            {
                if (currentRow.Children.Count == gridChild.Columns)
                {
                    // A full row is only added when the next icon arrives; the block after the
                    // loop adds the final row.
                    if (grid.Children.Count < gridChild.Rows)
                    {
                        grid.Children.Add(currentRow);
                    }
                    currentRow = GetRowLayout(gridOptions, gridChild);
                }
                currentRow.Children.Add(GetIconLayout(context, gridIcon, gridOptions, gridChild));
            }
            if (currentRow.Children.Count > 0)
            {
                if (currentRow.Children.Count < gridChild.Columns)
                {
                    int loops = gridChild.Columns - currentRow.Children.Count;
                    for (int i = 1; i <= loops; i++)
                    {
                        currentRow.Children.Add(GetSpacer(gridOptions, gridChild));
                    }
                }
                if (grid.Children.Count < gridChild.Rows)
                {
                    grid.Children.Add(currentRow);
                }
            }
            return grid;
        }

        /// <summary>
        /// An empty cell as wide as one column, used to pad the last row.
        /// </summary>
        public StackLayout GetSpacer(GridOptions gridOptions, GridPageChild gridChild)
        {
            StackLayout spacer = new StackLayout();
            spacer.WidthRequest = gridChild.ColumnWidth;
            spacer.Spacing = gridOptions.Padding;
            spacer.HorizontalOptions = LayoutOptions.Center;
            return spacer;
        }

        public StackLayout GetRowLayout(GridOptions gridOptions, GridPageChild gridChild)
        {
            StackLayout row = new StackLayout()
            {
                Spacing = 0
            };
            // Every row gets the same fixed height from the page child.
            row.HeightRequest = gridChild.RowHeight;
            row.Orientation = StackOrientation.Horizontal;
            row.HorizontalOptions = LayoutOptions.CenterAndExpand;
            return row;
        }

        public StackLayout GetIconLayout(Context context, GridIcon gridIcon, GridOptions gridOptions, GridPageChild gridChild)
        {
            int iconWidth = 70;
            int iconHeight = 70;
            string name = gridIcon.Name;
            string href = gridIcon.Href;
            if (!string.IsNullOrEmpty(href))
            {
                if (href.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || href.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    href = "browser:?url=" + HttpUtility.UrlEncode(href) + "&title=" + HttpUtility.UrlEncode(name);
                }
            }
            string hrefTarget = gridIcon.HrefTarget;
            string iconUrl = gridIcon.IconUrl;

            if (!string.IsNullOrEmpty(iconUrl))
            {
                // Icon paths are resolved against the API client's base before the image source is
                // made.
                iconUrl = this.p_context.APIClient.RelativeUrl(iconUrl);
            }

            StackLayout layout = new StackLayout();
            layout.WidthRequest = gridChild.ColumnWidth;
            layout.Spacing = 5;
            layout.HorizontalOptions = LayoutOptions.CenterAndExpand;

            Image icon = new Image();
            icon.HorizontalOptions = LayoutOptions.Center;
            icon.VerticalOptions = LayoutOptions.End;
            ImageSource source = PathUtilities.GetUriImageSource(context, iconUrl);
            icon.Source = source;
            icon.WidthRequest = iconWidth;
            icon.HeightRequest = iconHeight;
            layout.Children.Add(icon);

            Label label = new Label();
            label.Text = name;
            label.HorizontalOptions = LayoutOptions.CenterAndExpand;
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.VerticalOptions = LayoutOptions.Start;
            // Tapping the label or the icon navigates the same way. Each needs its own recognizer.
            // They are also kept in the page's list, which holds the current layout's only.
            TapGestureRecognizer labelTapRecognizer = new TapGestureRecognizer();
            labelTapRecognizer.Tapped += async (s, e) =>
            {
                await ParentConnectionMobile.MobileUI.Navigation.TapNavigateAsync(p_context, href, hrefTarget);
            };
            label.GestureRecognizers.Add(labelTapRecognizer);
            this.p_gestureRecognizers.Add(labelTapRecognizer);
            TapGestureRecognizer iconTapRecognizer = new TapGestureRecognizer();
            iconTapRecognizer.Tapped += async (s, e) =>
            {
                await ParentConnectionMobile.MobileUI.Navigation.TapNavigateAsync(p_context, href, hrefTarget);
            };
            icon.GestureRecognizers.Add(iconTapRecognizer);
            this.p_gestureRecognizers.Add(iconTapRecognizer);

            if (!string.IsNullOrEmpty(gridOptions.FontFamily))
            {
                label.FontFamily = gridOptions.FontFamily;
            }
            // A FontSize of -1 leaves the label at its default size; the family and attributes are
            // likewise only applied when set.
            if (gridOptions.FontSize != -1)
            {
                label.FontSize = gridOptions.FontSize;
            }
            if (gridOptions.FontAttributes != FontAttributes.None)
            {
                label.FontAttributes = gridOptions.FontAttributes;
            }
            layout.Children.Add(label);

            return layout;
        }
    }

    /// <summary>
    /// One carousel page of the grid, with its row and column counts and sizes. It copies items
    /// startIndex to endIndex inclusive, so 6 and 11 give six icons; when the options have no items
    /// the page is empty.
    /// </summary>
    public class GridPageChild
    {
        private GridOptions p_gridOptions;
        public GridOptions GridOptions { get { return p_gridOptions; } }
        public int Rows { get; private set; }
        public int Columns { get; private set; }
        public double RowHeight { get; private set; }
        public double ColumnWidth { get; private set; }
        public int ItemsPerPage { get; private set; }
        private List<GridIcon> p_icons;
        public IReadOnlyList<GridIcon> Icons { get { return this.p_icons; } }
        public GridPageChild(GridOptions gridOptions, int rows, int columns, double rowHeight, double columnWidth, int itemsPerPage, int startIndex, int endIndex)
        {
            this.p_gridOptions = gridOptions;
            this.Rows = rows;
            this.Columns = columns;
            this.ColumnWidth = columnWidth;
            this.RowHeight = rowHeight;
            this.ItemsPerPage = itemsPerPage;
            this.p_icons = new List<GridIcon>();
            if (gridOptions.Items != null)
            {
                for (int i = startIndex; i <= endIndex; i++)
                {
                    this.p_icons.Add(gridOptions.Items[i]);
                }
            }
        }
    }
}
