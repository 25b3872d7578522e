using System;
using System.IO;
using Novell.Talsario.SystemUpdate.Sqlite.Services;
using Novell.Talsario.Resolver;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
    /// <summary>
    /// Represents an accessor interface for the cache's settings.
    /// 
    /// This class provides access to properties and so on which
    /// are labeled like e.g. zencache-ttl-hours in managed.config.
    /// 
    /// It is used to control certain things inside the caching
    /// infrastructure.
    /// </summary>
    public sealed class CacheSettings
    {
        private const string TTL_SETTING = "zencache-ttl-hours";
        private const string ORPHAN_SETTING = "zencache-orphan-days";
        /// <summary>
        /// Single shared instance; the private constructor prevents others.
        /// </summary>
        public static readonly CacheSettings Instance = new CacheSettings();

        private CacheSettings() { }

        /// <summary>
        /// Represents the directory in which the cache controllers
        /// store their files. They can store stuff below this directory
        /// which is why this is just a parent directory for the cache
        /// controllers.
        /// 
        /// The default value for this is c:\novell\talsario\cache or
        /// /var/opt/novell/talsario/cache respectively.
        /// </summary>
        public String CacheDirectory
        {
            get
            {
                String dir = null;
                // Cache was sharing worker's directory earlier but it
                // was causing problems with the paths like
                // %CacheDirectory%/Novell/TalsaRio/... being > 255 in Vista. 
                // The efefctive way of dealing with problem was not to use the
                // Novell/Talsario sub-directory structure but have something simple
                // for example "cache/ZenCache".
                dir = Path.Combine(BuildConfig.CACHE_PATH, "ZenCache").Replace('/', Path.DirectorySeparatorChar);

                return dir;
            }
        }

        /// <summary>
        /// Represents the directory in which leftovers that are used by the
        /// the the cache can be put.
        /// 
        /// This directory is not bound to life scope, so this is the perfect
        /// place to e.g. store files that are transfered over the wire and that
        /// are not acutally cached (i.e. fetched)
        /// 
        /// Controllers will always pass their working directory as work directory
        /// to files for download.
        /// 
        /// The value is derived from the cache directory, so that empty
        /// caches will always be cleared off of this directory.
        /// </summary>
        public String WorkingDirectory
        {
            get
            {
                // Always the "work" folder directly below CacheDirectory.
                return Path.Combine(this.CacheDirectory, "work");
            }
        }
    }
}
