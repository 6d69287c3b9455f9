using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// The cell caching strategy of the app's list views.
    /// </summary>
    public static class CachingStrategy
    {
        /// <summary>
        /// Cells are reused as rows scroll; the app's cells take all their content from bindings.
        /// </summary>
        public static ListViewCachingStrategy DefaultCachingStrategy
        {
            get { return ListViewCachingStrategy.RecycleElement; }
        }
    }
}
