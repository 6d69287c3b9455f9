using System.IO;

namespace ParentConnectionMobile
{
    /// <summary>
    /// The app's cache of server content: the folder the backend's API clients keep responses
    /// in, inside the platform's cache folder.
    /// </summary>
    public static class ContentCache
    {
        public static readonly string CachePath = Path.Combine(Path.GetTempPath(), "ParentConnectionMobile", "ContentCache");

        /// <summary>
        /// Deletes every cached file and gives how many there were.
        /// </summary>
        public static int ClearContentCache()
        {
            if (!Directory.Exists(CachePath))
            {
                return 0;
            }
            string[] files = Directory.GetFiles(CachePath, "*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                File.Delete(file);
            }
            return files.Length;
        }
    }
}
