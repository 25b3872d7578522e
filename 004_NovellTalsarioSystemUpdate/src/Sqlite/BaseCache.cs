using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using Novell.Talsario.SystemUpdate.Sqlite.Services;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
    /// <summary>
    /// BaseCache contains a set of tools that CacheFile and CacheObject
    /// both use. Most things like e.g. row locking are implemented here
    /// to make sure locking is consistent within cache controllers as
    /// well as the base class for all controllers.
    /// </summary>
    public abstract class BaseCache
    {
        /// <summary>
        ///  The directory to this cache controller's files
        /// </summary>
        private String _cacheDirectory;

        /// <summary>
        ///  This data structure holds cache entries that might be big enough to stay
        ///  in memory such as cached objects (whole cache entry object information, not
        /// the actual object that is cached) and file cache keys (i.e. jut
        /// about all file cache keys and never the actual files).
        /// </summary>
        protected Hashtable memCache = new Hashtable(1000);

        /// <summary>
        ///  This hashtable is used to guarantee that write operations to memCache happen serialized
        ///  and correctly.
        /// </summary>
        protected Hashtable memCacheRowLocks = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        ///  This hashtable is used to guarantee that write operations to files
        ///  happen serialized and correctly.
        /// </summary>
        protected Hashtable cacheRowLocks = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// All caches share the same singleton data store.
        /// </summary>
        private readonly IEntryInfoProvider _dataStore = SqliteEntryInfoProvider.Instance;

        public BaseCache(String directory)
        {
            _cacheDirectory = directory;
        }

        /// <summary>
        ///  Returns an object that can be used in lock (syncObj) {} for the
        ///  given key. This should only be used on the memCache
        /// </summary>
        /// <param name="key">
        /// Key to insert, i.e. "file://somepath"
        /// </param>
        /// <returns>
        /// Returns a mutext object that can be used to synchronize access to a
        /// set of operations that should all only happen once and in a certain
        /// order.
        /// </returns>
        protected object GetRowLockSyncObject(String key)
        {
            object syncObj = null;

            // Synchronized for the row lock Hashtable of the memCache
            // Tables. Since multiple controllers can be active at the same time
            // for multiple users, this is necessary to prevent a
            // KeyNotFoundException when trying to access the memCacheRowLocks
            // data structure concurrently.
            lock (memCacheRowLocks)
            {
                // look for the row lock sync object
                syncObj = memCacheRowLocks[key];

                // Once created, the object stays under the key. Every caller locking on the same
                // key gets the same object.
                if (syncObj == null)
                {
                    // not found - create a new sync object and insert it
                    syncObj = new Object();
                    memCacheRowLocks[key] = syncObj;
                }
            }
            return syncObj;
        }

        /// <summary>
        ///  Returns an object that can be used in lock (syncObj) {} for the
        ///  given key. This should only be used for the local file cache.
        /// </summary>
        /// <param name="key">
        /// Key to insert, i.e. "file://somepath"
        /// </param>
        /// <returns>
        /// Returns a mutext object that can be used to synchronize access to a
        /// set of operations that should all only happen once and in a certain
        /// order.
        /// </returns>
        protected object GetCacheRowLockSyncObject(String key)
        {
            object syncObj = null;

            // Synchronized for the row lock Hashtable of the Cache
            // Tables. Since multiple controllers can be active at the same time
            // for multiple users, this is necessary to prevent a
            // KeyNotFoundException when trying to access the cacheRowLocks
            // data structure concurrently.
            lock (cacheRowLocks)
            {
                // look for the row lock sync object
                syncObj = cacheRowLocks[key];

                if (syncObj == null)
                {
                    // Not found - create a new sync object and insert it
                    // in the cache row locks
                    syncObj = new Object();
                    cacheRowLocks[key] = syncObj;
                }
            }
            return syncObj;
        }

        /// <summary>
        ///  Removes the given key from the cacheRowLocks Hashtable
        /// </summary>
        /// <param name="key">
        /// Key to remove
        /// </param>
        protected void RemoveCacheRowLockSyncObject(String key)
        {
            // After removal, the next request creates a new object. A thread still locking the old
            // one does not exclude a thread using the new one, so remove a key only when nobody
            // else is using it.
            cacheRowLocks.Remove(key);
        }


        /// <summary>
        ///  Creates cached objects key
        /// </summary>
        /// <param name="entry">
        /// Key for which this will be created
        /// </param>
        protected String GetMemCacheKey(CacheEntry entry)
        {
            return GetMemCacheKey(entry.Key, entry.Owner);
        }

        /// <summary>
        ///  Creates cached objects key
        /// </summary>
        /// <param name="key">
        /// Key for which this will be created
        /// </param>
        /// <param name="context">
        /// User context to be used
        /// </param>
        protected String GetMemCacheKey(String key, UserContext context)
        {
            if (context.RemoteId != null)
            {
                return key.ToLowerInvariant() + context.RemoteId.ToLowerInvariant();

            }
            else
            {
                return key.ToLowerInvariant() + context.RemoteId;
            }
        }

        /// <summary>
        ///  Puts the given entry into the database. This might update the columns of the given
        ///  entry such as the EntryId. CacheObject and CacheFileImpl overload this class
        /// since for them, there are specific checks to be performed if necessary (CacheFile),
        /// such as whether there already is enough space to put that entry in there (i.e. with
        /// respect to quota etc.)
        /// </summary>
        /// <param name="entry">
        /// Entry to put into the database
        /// </param>
        /// <returns>
        /// Returns whether it was successful
        /// </returns>
        protected virtual bool PutEntry(CacheEntry entry)
        {
            // The base implementation stores nothing and reports failure; caches override it.
            return false;
        }
        protected String CacheDirectory
        {
            get { return _cacheDirectory; }
            set { _cacheDirectory = value; }
        }


        internal IEntryInfoProvider DataStore
        {
            get { return _dataStore; }
        }

        /// <summary>
        ///  Moves a given file from the given path into the cache
        /// </summary>
        /// <param name="file">
        /// File to copy, i.e. "/tmp/some/file.tar.gz"
        /// </param>
        /// <param name="modTime">
        /// Time to set as modification date for the cached file
        /// </param>
        /// <returns>
        /// Local file path of the copy that was created inside the
        /// cache directory
        /// </returns>
        protected String MoveFileToCache(String file, DateTime modTime)
        {
            return MoveFileToCache(file, modTime, null);
        }

        /// <summary>
        ///  Moves a given file from the given path into the cache
        /// </summary>
        /// <param name="file">
        /// File to copy, i.e. "/tmp/some/file.tar.gz"
        /// </param>
        /// <param name="modTime">
        /// Time to set as modification date for the cached file
        /// </param>
        /// <param name="filename">
        /// Name to use for the file; this is used so that caches can set the
        /// proper filename so that e.g. running "zenworker http://somefile" will
        /// also keep .zip
        /// </param>
        /// <returns>
        /// Local file path of the copy that was created inside the
        /// cache directory
        /// </returns>
        protected String MoveFileToCache(String file, DateTime modTime, String filename)
        {
            return MoveFileToCache(file, modTime, filename, null);
        }

        /// <summary>
        ///  Moves a given file from the given path into the cache
        /// </summary>
        /// <param name="file">
        /// File to copy, i.e. "/tmp/some/file.tar.gz"
        /// </param>
        /// <param name="modTime">
        /// Time to set as modification date for the cached file
        /// </param>
        /// <param name="filename">
        /// Name to use for the file; this is used so that caches can set the
        /// proper filename so that e.g. running "zenworker http://somefile" will
        /// also keep .zip
        /// </param>
        /// <param name="parentDirectory">
        /// The parent directory to use for this file. This is for the few cases
        /// where a precise mapping from file to local file is required; usually
        /// this is used so that CacheFile can servfile:// with the correct path.
        /// </param>
        /// <returns>
        /// Local file path of the copy that was created inside the
        /// cache directory
        /// </returns>
        protected String MoveFileToCache(String file, DateTime modTime, String filename, String parentDirectory)
        {
            // Stays null when the source is missing or the move fails. Callers must check for
            // null.
            String localPath = null;

            // a unique folder name
            Guid cacheDirName = Guid.NewGuid();
            // Set when the file goes into its own GUID directory. The directory, not the file, is
            // then returned.
            bool addParentDirectory = false;

            if (String.IsNullOrEmpty(file))
            {
                return null;
            }

            String intendedPath = null;
            // If the output path is given explicitly by the caller,
            // use it, otherwise go with the hash algorithm

            if (String.IsNullOrEmpty(parentDirectory))
            {
                // Normal case: local path has no significance
                if (!string.IsNullOrEmpty(filename))
                {
                    addParentDirectory = true;
                    // Create a random cache directory that will host this file
                    // This allows us to have proper filenames in the local
                    // cache file so that e.g. /tmp/guid/file.tar.gz maps on
                    // <server>/talsario/file.tar.gz
                    String parentDir = Path.Combine(this.CacheDirectory, cacheDirName.ToString());

                    // check that no directory or file with that name exists already
                    // fix for bug# 138300
                    while (Directory.Exists(parentDir))
                    {
                        parentDir = Path.Combine(this.CacheDirectory, Guid.NewGuid().ToString());
                    }

                    // This will fail on file.exists, but let's
                    // ensure consistent behavior on weird filesystems...
                    Directory.CreateDirectory(parentDir);

                    // Example: CacheDirectory/<guid>/file.tar.gz. The value returned is
                    // CacheDirectory/<guid>.
                    intendedPath = Path.Combine(parentDir, filename);
                }
                else
                {
                    // Without a file name, the cached file itself is named by the GUID.
                    intendedPath = Path.Combine(this.CacheDirectory, cacheDirName.ToString());
                    //fix for bug# 138300
                    while (File.Exists(intendedPath))
                    {
                        intendedPath = Path.Combine(this.CacheDirectory, Guid.NewGuid().ToString());
                    }
                }
            }
            else
            {
                // Special case NNSF cache: we need to respect
                // the exact location and cannot replace the local
                // path of the cached file themselves.

                // Ensure parent directory exists (experience shows that
                // if this isn't done CreateFile() throws exceptions in
                // version 1.4 but not in version 2.0
                Directory.CreateDirectory(parentDirectory);
                // filename must not be null on this path. Path.Combine throws
                // ArgumentNullException, which is outside the try below.
                intendedPath = Path.Combine(parentDirectory, filename);
            }

            try
            {
                if (File.Exists(file))
                {
                    // File.Move throws if intendedPath already exists. The catch below turns that
                    // into a null return.
                    File.Move(file, intendedPath);

                    // Mono has problems setting the write time of a directory if there
                    // is a file within the directory.  Since intendedPath is a file within
                    //	addParentDirectory
                    try
                    {
                        // The move has already succeeded, so failing to set the time still returns
                        // the path.
                        File.SetLastWriteTimeUtc(intendedPath, modTime);
                    }
                    catch (Exception e) { }

                    if (!addParentDirectory)
                    {
                        localPath = intendedPath;
                    }
                    else
                    {
                        localPath = Directory.GetParent(intendedPath).FullName;
                    }
                }
            }
            catch (Exception e)
            {
                // Do nothing -- this is a cache, after all
            }

            return localPath;
        }



    }

}
