using Xamarin.Forms;

namespace ParentConnectionMobile
{
    #region Enumarations

    /// <summary>
    /// App path types.
    /// </summary>
    public enum AppPathTypes: int
    {
        /// <summary>
        /// The cache.
        /// </summary>
        Cache = 1,

        /// <summary>
        /// The documents.
        /// </summary>
        Documents,

        /// <summary>
        /// The app root.
        /// </summary>
        AppRoot,

        /// <summary>
        /// The bundle path.
        /// </summary>
        BundlePath
    }

    #endregion
}
