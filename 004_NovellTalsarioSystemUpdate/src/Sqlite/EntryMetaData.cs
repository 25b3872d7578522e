using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
    /// <summary>
    /// Wraps several access methods to important metadata the cache maintains
    /// for every cached element.
    /// </summary>
    public class EntryMetaData : MarshalByRefObject, IEnumerable
    {
        #region Fields

        private bool _isDirty;
        private static readonly string CreationTimeKey = "CreationTime";
        private static readonly string ExpireTimeKey = "ExpireTime";
        internal static readonly string LastAccessTimeKey = "LastAccessTime";
        private static readonly string LastSynchTimeKey = "LastSynchTime";
        private static readonly string HitCountKey = "HitCount";
        private static readonly string ChecksumKey = "Checksum";
        private static readonly string LastModifiedTimeKey = "LastModifiedTime";
        private static readonly string ObjectValueTypesKey = "ObjectValueTypes";
        /// <summary>
        /// Maps an owner's RemoteId to that owner's table of descriptors keyed by name. Both levels
        /// ignore case. All built-in fields live under the public user.
        /// </summary>
        Hashtable _userValues = CollectionsUtil.CreateCaseInsensitiveHashtable();
        #endregion Fields

        #region Constructors

        public EntryMetaData()
        {
            // CreationTime is set first because ExpireTime and the access time are derived by
            // reading it back.
            CreationTime = DateTime.UtcNow;
            // 336 hours is 14 days, so an entry created at hour 0 expires at hour 336.
            ExpireTime = CreationTime.AddHours(336d);
            _LastAccessTime = CreationTime;
            // MinValue marks an entry that was never synchronized. It is also what the getter
            // returns when the key is absent.
            _LastSynchTime = DateTime.MinValue;
            _HitCount = 0;
            // Null stores nothing, so Checksum later reads back with null bytes.
            _Checksum = null;
            IsDirty = true;
        }

        #endregion Constructors

        #region Properties
        /// <summary>
        /// Retrieves the CreationTime of the item from the metadata 
        /// </summary>
        public DateTime CreationTime
        {
            // creation time should be the same for all the publishers of this value, so it doesn't
            // make sense for this be a user data item.
            get
            {
                return GetDateTime(CreationTimeKey, UserContext.PublicUser, DateTime.MinValue);
            }
            set
            {
                // Times are stored as invariant-culture strings with whole-second precision. A
                // value read back loses fractions of a second and is no longer marked as UTC.
                InternalPutString(CreationTimeKey, Convert.ToString(value, System.Globalization.DateTimeFormatInfo.InvariantInfo), UserContext.PublicUser);
                IsDirty = true;
            }
        }
        /// <summary>
        /// Retrieves the timeout of the item from the metadata
        /// </summary>
        public DateTime ExpireTime
        {
            get
            {
                return GetDateTime(ExpireTimeKey, UserContext.PublicUser, DateTime.MinValue);
            }
            set
            {
                InternalPutString(ExpireTimeKey, Convert.ToString(value, System.Globalization.DateTimeFormatInfo.InvariantInfo), UserContext.PublicUser);
                IsDirty = true;
            }
        }
        /// <summary>
        /// Retrieves the LastAccessTime of the item from the metadata
        /// </summary>
        public DateTime LastAccessTime
        {
            get
            {
                return GetDateTime(LastAccessTimeKey, UserContext.PublicUser, DateTime.MinValue);
            }
        }
        internal DateTime _LastAccessTime
        {
            set
            {
                InternalPutString(LastAccessTimeKey,
                    Convert.ToString(value, System.Globalization.DateTimeFormatInfo.InvariantInfo), UserContext.PublicUser);
                IsDirty = true;
            }
        }
        /// <summary>
        /// Retrieves the LastSynchTime of the item from the metadata 
        /// </summary>
        public DateTime LastSynchTime
        {
            get
            {
                return GetDateTime(LastSynchTimeKey, UserContext.PublicUser, DateTime.MinValue);
            }
        }
        internal DateTime _LastSynchTime
        {
            set
            {
                // last sync time should be the same for all publishers of one entry, so it doesn't make
                // sense for this be a user data item.
                InternalPutString(LastSynchTimeKey,
                    Convert.ToString(value, System.Globalization.DateTimeFormatInfo.InvariantInfo), UserContext.PublicUser);
                IsDirty = true;
            }
        }
        /// <summary>
        /// Retrieves the HitCount of the item from the metadata 
        /// </summary>
        public int HitCount
        {
            get
            {
                return GetInt32(HitCountKey, UserContext.PublicUser, 0);
            }
        }
        internal int _HitCount
        {
            set
            {
                InternalPutString(HitCountKey, System.Convert.ToString(value), UserContext.PublicUser);
                IsDirty = true;
            }
        }
        /// <summary>
        /// Retrieves the Checksum of the file from the metadata 
        /// </summary>
        public Checksum Checksum
        {
            get
            {
                // Never returns null. When no checksum is stored, the result has null Bytes and an
                // empty ToString.
                Checksum checksum = new Checksum(GetString(ChecksumKey, UserContext.PublicUser));
                return checksum;
            }
        }
        internal Checksum _Checksum
        {
            set
            {
                // Null keeps any earlier stored checksum but still marks the metadata dirty.
                if (value != null)
                {
                    InternalPutString(ChecksumKey, value.ToString(), UserContext.PublicUser);
                }
                IsDirty = true;
            }
        }
        internal DateTime LastModifiedServerTime
        {
            get
            {
                return GetDateTime(LastModifiedTimeKey, UserContext.PublicUser, DateTime.MinValue);
            }
            set
            {
                InternalPutString(LastModifiedTimeKey, Convert.ToString(value, System.Globalization.DateTimeFormatInfo.InvariantInfo), UserContext.PublicUser);
                IsDirty = true;
            }
        }
        internal Type[] ObjectValueTypes
        {
            get
            {
                //arr[0] will hold the type of the object if that type is serializable.
                //if the type is not serializable the array might hold the types of all the
                //members comprising the object.
                Type[] arr = null;
                // The setter stores an empty string for serializable types or on failure, and that
                // reads back as null.
                string encodedString = GetString(ObjectValueTypesKey, UserContext.PublicUser);
                if (encodedString != null && encodedString.Length > 0)
                {
                    byte[] buffer = Convert.FromBase64String(encodedString);
                    using (MemoryStream ms = new MemoryStream(buffer))
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        arr = bf.Deserialize(ms) as Type[];
                    }
                }
                return arr;
            }
            set
            {
                bool successful = false;
                // value must be non-null and have at least one element, because value[0] is read
                // before any check.
                Type typeOfObjectBeingCached = value[0];
                // A type list is stored only when the cached type is not binary-serializable.
                // GetObjectValue uses it to rebuild the XML form.
                if (typeOfObjectBeingCached != null &&
                    !typeOfObjectBeingCached.IsSerializable)
                {
                    try
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            BinaryFormatter bf = new BinaryFormatter();
                            bf.Serialize(ms, value);
                            string encodedString = Convert.ToBase64String(ms.GetBuffer());
                            InternalPutString(ObjectValueTypesKey, encodedString, UserContext.PublicUser);
                            IsDirty = true;
                            successful = true;
                        }
                    }
                    catch (Exception)
                    {
                        successful = false;
                    }
                }
                // A serializable type or any failure clears the stored list to an empty string
                // instead of leaving an older list in place.
                if (!successful)
                {
                    InternalPutString(ObjectValueTypesKey, string.Empty, UserContext.PublicUser);
                    IsDirty = true;
                }
            }
        }
        #endregion Properties

        #region Public Methods
        /// <summary>
        /// Adds a custom meta data item.
        /// </summary>
        /// <param name="descriptor">EntryDescriptor object</param>
        public void AddDescriptor(EntryDescriptor descriptor)
        {
            // Descriptors are grouped by the owner's RemoteId. A later descriptor with the same
            // name for that owner, compared ignoring case, replaces the earlier one.
            Hashtable values = _userValues[descriptor.Owner.RemoteId] as Hashtable;
            if (values == null)
            {
                values = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                _userValues.Add(descriptor.Owner.RemoteId, values);
            }
            values[descriptor.Name] = descriptor;
            IsDirty = true;
        }
        /// <summary>
        /// Retrieves a custom meta data item.
        /// </summary>
        /// <param name="name">name of the descriptor to be retrieved</param>
        /// <param name="owner">owner of the descriptor to be retrieved</param>
        /// <returns>string value of the descriptor</returns>
        public string GetDescriptor(string name, UserContext owner)
        {
            return GetString(name, owner);
        }
        /// <summary>
        /// Gets the DateTime value of the descriptor identified by the key and owner.
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="owner">owner</param>
        /// <param name="defaultValue">datetime value to be returned when there's no value set associated with the key and owner</param>
        /// <returns>DateTime object</returns>
        public DateTime GetDateTime(string key, UserContext owner, DateTime defaultValue)
        {
            string strVal = GetString(key, owner);
            if (strVal == null)
            {
                return defaultValue;
            }
            else
            {
                // Parsed with the invariant culture to match how the setters format. A string in
                // another format throws FormatException.
                return Convert.ToDateTime(strVal, System.Globalization.DateTimeFormatInfo.InvariantInfo);
            }
        }
        /// <summary>
        /// Gets the int value of the descriptor identified by the key and owner.
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="owner">owner</param>
        /// <param name="defaultValue">int value to be returned when there's no value set associated with the key and owner</param>
        /// <returns>int value</returns>
        public int GetInt32(string key, UserContext owner, int defaultValue)
        {
            string strVal = GetString(key, owner);
            if (strVal == null)
            {
                return defaultValue;
            }
            else
            {
                // Parsed with the current culture, like the setter's Convert.ToString.
                return Convert.ToInt32(strVal);
            }
        }
        /// <summary>
        /// Gets the string value of the descriptor identified by the key and owner.
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="owner">owner</param>
        /// <returns>string value of the descriptor; null if there isn't any value associated with the key and owner</returns>
        public string GetString(string key, UserContext owner)
        {
            // A null owner reads the public user's values, where all the built-in fields live.
            if (owner == null)
            {
                owner = UserContext.PublicUser;
            }
            Hashtable values = _userValues[owner.RemoteId] as Hashtable;
            if (values != null)
            {
                EntryDescriptor desc = values[key] as EntryDescriptor;
                if (desc != null)
                {
                    return desc.Value;
                }
            }
            return null;
        }
        #endregion Public Methods

        /// <summary>
        /// Does not set IsDirty; every caller sets it after writing.
        /// </summary>
        internal bool InternalPutString(string key, string value, UserContext owner)
        {
            // Rejects null values and owners with an empty RemoteId, returning false without any
            // change. A null owner is not mapped to the public user here as it is in GetString.
            if (value == null || owner.RemoteId.Length == 0)
            {
                return false;
            }

            Hashtable values = _userValues[owner.RemoteId] as Hashtable;
            if (values == null)
            {
                values = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                _userValues.Add(owner.RemoteId, values);
            }
            // An existing descriptor is updated in place, keeping its Id and owner. Only a new key
            // creates a descriptor.
            EntryDescriptor desc = values[key] as EntryDescriptor;
            if (desc != null)
            {
                desc.Value = value;
            }
            else
            {
                desc = new EntryDescriptor(key, value, owner);
                values[key] = desc;
            }
            return true;
        }

        internal bool IsDirty
        {
            get
            {
                return _isDirty;
            }
            set
            {
                _isDirty = value;
            }
        }
        /// <summary>
        /// Enumerates all the metadata key, value pairs for the object entry
        /// </summary>
        /// <returns>IEnumerator interface</returns>
        public IEnumerator GetEnumerator()
        {
            ArrayList values = new ArrayList();
            // Flattens every owner's descriptors into one snapshot list, so later changes do not
            // disturb an enumeration in progress. The order follows hashtable order and is not
            // defined.
            foreach (Hashtable value in _userValues.Values)
            {
                values.AddRange(value.Values);
            }
            return values.GetEnumerator();
        }
        /// <summary>
        /// Returns a string representation of the EntryMetaData
        /// </summary>
        /// <returns>string respresentation of metadata</returns>
        public override string ToString()
        {
            return string.Format("EntryMetaData{{CreationTime={0}; _ExpireTime={1}; _LastAccessTime={2}; _LastSyncTime={3}; _HitCount={4}; Checksum={5}}}",
                CreationTime, ExpireTime, LastAccessTime, LastSynchTime, HitCount, this.Checksum);
        }
    }
}
