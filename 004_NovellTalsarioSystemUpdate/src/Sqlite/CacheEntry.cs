using System;
using Novell.Talsario.SystemUpdate.Sqlite;
using System.IO;
using Novell.Talsario.SystemUpdate;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
    /// <summary>
    /// A representation of a single cache entry
    /// that can be directly used by users of
    /// the cache system.
    /// </summary>
    public class CacheEntry
    {
        private long _entryId = 0;
        private String _key = String.Empty;
        /// <summary>
        /// A new entry belongs to the public user unless an owner is given.
        /// </summary>
        private UserContext _owner = UserContext.PublicUser;
        private System.IO.FileInfo _localPath;
        private EntryMetaData _metaData = new EntryMetaData();

        /// <summary>
        /// Used internally to indicate whether this entry should be updated
        /// when calling PutEntry.
        /// </summary>
        public bool _isDirty = false;

        /// <summary>
        /// Only code in this assembly creates entries. An entry made this way starts not dirty.
        /// </summary>
        internal CacheEntry() 
        { 
        }

        internal CacheEntry(String key, UserContext owner)
        {
            _key = key;
            _owner = owner;
            // A new keyed entry starts dirty, so the first PutEntry stores it.
            _isDirty = true;
        }

        /// <summary>
        /// Returns the internal entry id that identifies this cache entry.
        /// 
        /// Each cache entry will by this have a new unique key that identifies it.
        /// This entry is the primary key of all cache entry data store entries.
        /// </summary>
        public long EntryId
        {
            get { return _entryId; }
        }

        /// <summary>
        /// Write-only and internal so that only the data store assigns the id after storing the
        /// entry.
        /// </summary>
        internal long _EntryId
        {
            set { _entryId = value; }
        }

        /// <summary>
        /// Gets or sets the key of this cache entry
        /// </summary>
        public String Key
        {
            get { return _key; }
            // Setting Key, Owner or LocalPath marks the entry dirty. Replacing MetaData does not.
            set { _key = value; IsDirty = true; }
        }

        /// <summary>
        /// Gets or sets the user context to which
        /// this cache entry belongs. Null means that
        /// the cache entry belongs to the machine.
        /// </summary>
        public UserContext Owner
        {
            get { return _owner; }
            set { _owner = value; IsDirty = true; }
        }

        /// <summary>
        /// Gets or sets the metadata of this entry.
        /// </summary>
        public EntryMetaData MetaData
        {
            get { return _metaData; }
            set { _metaData = value; }
        }

        /// <summary>
        /// Returns the file system path to the file that represents
        /// the cached object.
        /// </summary>
        public FileInfo LocalPath
        {
            set { _localPath = value; IsDirty = true; }
            get { return _localPath; }
        }

        /// <summary>
        /// Returns whether this entry is expired.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                // DateTime.CompareTo compares ticks and ignores Kind, so ExpireTime must be UTC
                // for this test to hold.
                if (this.MetaData.ExpireTime.CompareTo(DateTime.UtcNow) < 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Equivalent to formatting all members; provides a simple debug string
        /// describing its current value.
        /// </summary>
        /// <returns>
        /// The desired debugging string
        /// </returns>
        public override String ToString()
        {
            // Doubled braces are literal braces in String.Format.
            return String.Format(
              "CacheEntry{{_entryId={0}; _key={1}; _owner={2}; _isDirty={3}}}",
              _entryId, _key, _owner == null ? "none" : _owner.ToString(), _isDirty);
        }

        internal bool IsDirty
        {
            get { return _isDirty; }
            set { _isDirty = value; }
        }


    }

}
