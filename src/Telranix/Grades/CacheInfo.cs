using System;

namespace Telranix.Grades
{
    /// <summary>
    /// How a page may be cached: under a name, fresh until a mark in time or for a span of time.
    /// With no name it is not cached.
    /// </summary>
    public class CacheInfo
    {
        public string CacheName { get; }
        public DateTime ExpirationDateUtc { get; }
        public TimeSpan TimeSpan { get; }
        public bool HasExpirationDateUtc { get; }
        public bool HasTimeSpan { get; }

        public CacheInfo()
        {
        }

        public CacheInfo(string cacheName, DateTime expirationDateUtc)
        {
            CacheName = cacheName;
            ExpirationDateUtc = expirationDateUtc;
            HasExpirationDateUtc = true;
        }

        public CacheInfo(string cacheName, TimeSpan timeSpan)
        {
            CacheName = cacheName;
            TimeSpan = timeSpan;
            HasTimeSpan = true;
        }

        public bool HasCacheName
        {
            get { return !string.IsNullOrEmpty(CacheName); }
        }
    }
}
