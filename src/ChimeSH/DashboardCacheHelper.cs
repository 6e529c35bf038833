/*
 * Wraps one named MemoryCache, reached through a lazily created singleton, for values that expire
 * after a few seconds. Write stores a value with an absolute expiry, 15 seconds by default, unless
 * the web server settings disable caching, in which case nothing is stored. Read returns the raw
 * object or null, and TryRead casts it to a requested reference type.
 */
using System;
using System.Runtime.Caching;
using System.Reflection;
using log4net;
using Chime.Settings;

namespace ChimeSH
{
    public sealed class DashboardCacheHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly MemoryCache _memoryCache;
        private static object syncRoot = new Object();

        // lazy initializes the DashboardCacheHelper once and only once per app domain
        private static readonly Lazy<DashboardCacheHelper> Lazy = new Lazy<DashboardCacheHelper>(() => new DashboardCacheHelper());
        public static DashboardCacheHelper Instance => Lazy.Value;

        private DashboardCacheHelper()
        {
            _memoryCache = new MemoryCache("DashboardCache");
        }

        public void Write(string key, Object value, double timeoutSeconds = 15)
        {
            // MemoryCache.Add keeps an existing entry instead of replacing it, so Write("k", a)
            // then Write("k", b) within 15 seconds leaves Read("k") returning a until it expires.
            if (!ChimeSettings.WebServer.CacheDisabled)
                _memoryCache.Add(key, value, DateTimeOffset.Now.AddSeconds(timeoutSeconds));
        }

        public Object Read(string key)
        {
            return _memoryCache.Get(key);
        }
        public T TryRead<T>(string key) where T : class
        {
            try
            {
                // The as cast gives null both for a missing key and for a value of another type.
                return _memoryCache.Get(key) as T;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
