/*
 * Keeps the last known width and height of one page, updated from its SizeChanged event, and
 * raises OnSizeChanged with the old and new sizes only when they differ.
 */
using Xamarin.Forms;

namespace ParentConnectionMobile.MobileUI
{
    public delegate void PageSizeChangedHandler(double oldWidth, double oldHeight, double newWidth, double newHeight);

    /// <summary>
    /// Follows a page's size; OnSizeChanged fires only when the width or height really changes.
    /// </summary>
    public class PageSize
    {
        public double Width { get; private set; }
        public double Height { get; private set; }
        public event PageSizeChangedHandler OnSizeChanged;

        public PageSize(Page page)
        {
            // These start as whatever the page reports now. Forms uses -1 before the first layout,
            // so that first layout counts as a change.
            Width = page.Width;
            Height = page.Height;
            page.SizeChanged += (sender, e) => SetSize(page.Width, page.Height);
        }

        /// <summary>
        /// Public so that sizes can be fed in directly under the same filter. Calling 320×480 twice
        /// fires once, and 480×320 then fires with (320, 480, 480, 320).
        /// </summary>
        public void SetSize(double width, double height)
        {
            if (width != Width || height != Height)
            {
                // The old values are saved before they are overwritten so that handlers receive
                // both sizes; Width and Height already read as the new size while the handlers
                // run.
                double oldWidth = Width, oldHeight = Height;
                Width = width;
                Height = height;
                OnSizeChanged?.Invoke(oldWidth, oldHeight, width, height);
            }
        }
    }
}
