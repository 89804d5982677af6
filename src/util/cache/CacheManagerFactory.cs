using System;
using System.IO;

namespace dramevel.nw.nwbc.util.cache
{
    /// <summary>
    /// Process-wide settings of the browser cache.
    /// </summary>
    public static class CacheManagerFactory
    {
        private static string _cacheLocation;

        /// <summary>
        /// The cache folder. A set value has its environment variables expanded and is made an
        /// absolute path, so what is read back may differ from what was set. Null or empty
        /// means the default, a folder in the user's temporary folder.
        /// </summary>
        public static string CacheLocation
        {
            get
            {
                return _cacheLocation ?? Path.Combine(Path.GetTempPath(), "BrowserCache");
            }

            set
            {
                _cacheLocation = string.IsNullOrEmpty(value) ? null : Path.GetFullPath(Environment.ExpandEnvironmentVariables(value));
            }
        }
    }
}
