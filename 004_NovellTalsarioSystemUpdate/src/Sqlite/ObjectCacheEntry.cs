namespace Novell.Talsario.SystemUpdate.Sqlite
{
    /// <summary>
    /// CacheEntry object used for storing managed class objects as Cache items.
    /// </summary>
    public class ObjectCacheEntry : CacheEntry
    {
        #region Fields
        /// <summary>
        /// Lives only in memory. ObjectCache fills it from the entry's file on Get and writes it to
        /// a file on Put.
        /// </summary>
        object _value;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructs a ObjectCacheEntry
        /// </summary>
        public ObjectCacheEntry()
        {
        }
        /// <summary>
        /// Constructs a ObjectCacheEntry from the key, owner arguments
        /// </summary>
        /// <param name="key">key for the file (typically the absolute URI)</param>
        /// <param name="owner">owner GUID of the cache entry</param>
        public ObjectCacheEntry(string key, UserContext owner)
        {
            Key = key;
            Owner = owner;
            // Marked dirty explicitly because no value is set here. The three-argument constructor
            // gets the flag from the Value setter.
            IsDirty = true;
        }

        /// <summary>
        /// Constructs a ObjectCacheEntry from the key, owner and data of the entry.
        /// </summary>
        /// <param name="key">key for the file (typically the absolute URI)</param>
        /// <param name="owner">owner GUID of the cache entry</param>
        /// <param name="data">value of the cache entry</param>
        public ObjectCacheEntry(string key, UserContext owner, object data)
        {
            Key = key;
            Owner = owner;
            Value = data;
        }
        #endregion Constructors

        /// <summary>
        /// CacheEntry is value replacement for ObjectCache
        /// </summary>
        public object Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Any assignment marks the entry dirty, even when the same object is assigned
                // again.
                _value = value;
                IsDirty = true;
            }
        }
    }
}
