using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using Microsoft.Win32;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	#region ZenCache class
	/// <summary>
	/// A class that provides access to ZenCache functionality.
	/// Currently the implementation stores cache contents in a SQLite db on disk.
	/// </summary>
	public class ZenCache : MarshalByRefObject, ICredentials, IZenCache
	{
		#region Constants

        /// <summary>
        /// Alias for null object values, place holder in cache db.
        /// </summary>
        /// 
        /// <remarks>The particular string BITS-{UUID} is reserved for cache db internal purposes for any activity.</remarks>
        public const string NullObjectValueAlias = "{E669860C-B7E3-4b35-B31F-5DB14A5C794C}::{A36E346D-DBE1-440e-8C1B-2710AC04934D}";

		/// <summary>Stores the component name</summary>
		internal static readonly string ComponentName = "ZenCache";

		#endregion


		#region Private Fields
		
		/// <summary>
		/// Credentials are keyed by exact Uri. Despite the parameter name uriPrefix, there is no
		/// prefix matching.
		/// </summary>
		private Hashtable _credentialCache = new Hashtable();
		private NetworkCredential _defaultCredentials;

		private string _cacheDirectory = CacheSettings.Instance.CacheDirectory;

		private ObjectCache _objectCache;

		#endregion

		private static Object _instanceLock = new Object();
		private static volatile ZenCache _instance = null;

		/// <summary>
		/// Singleton private constructor.
		/// </summary>
		private ZenCache()
		{
            // The elapsed time is measured but never read.
            Stopwatch s = Stopwatch.StartNew();
			_objectCache = new ObjectCache(_cacheDirectory);
			s.Stop();
			
            updateTimeStampFlag = GetUpdateTimeStampFlag();	
		}

		public bool updateTimeStampFlag;
		private bool GetUpdateTimeStampFlag()
		{
			try
			{	RegistryKey regKey = null;
				bool cacheUpdateTimeStampFlag = false;
                // A 64-bit process is taken to mean the Wow6432Node view. The check looks at
                // process pointer size, so a 32-bit process on a 64-bit OS reads the non-Wow path.
                if (!Util.Is64BitOperatingSystem())
				{
					regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Novell\ZCM\AgentSettings", RegistryKeyPermissionCheck.ReadSubTree);
				}
                else
				{
					regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Novell\ZCM\AgentSettings", RegistryKeyPermissionCheck.ReadSubTree);
				}
				

				if(regKey != null)
				{
					// A missing value defaults to "False". A non-string or unparsable value throws
					// and is mapped to false by the catch below.
					cacheUpdateTimeStampFlag = bool.Parse((string)regKey.GetValue(@"CacheUpdateTimeStampFlag", "False"));

					regKey.Close();
				}

				return cacheUpdateTimeStampFlag;
			}
			catch(Exception)
			{
				return false;
			}
		}

        #region Methods

		/// <summary>
		/// Internal Accessor for the cache singleton instance.
		/// </summary>
		internal static ZenCache Instance
		{
			get
			{
				// The field is volatile, so the unlocked first check sees a fully built instance.
				// The second check under the lock stops two threads from both constructing.
				if (_instance == null)
				{
					lock (_instanceLock)
					{
						if (_instance == null)
							_instance = new ZenCache();
					}
				}

				return _instance;
			}
		}


		/// <summary>
		/// Overridden to prevent the remoting lifetime lease from eventually expiring.
		/// </summary>
		public override Object InitializeLifetimeService()
		{
			// Returning null gives an infinite lease, so the remoted singleton is never collected
			// by the remoting lifetime service.
			return null;
		}

		/// <summary>
		/// Adds or replaces an item in the cache.
		/// </summary>
		/// <param name="key">The key under which to store the value.</param>
		/// <param name="owner">The <see cref="UserContext"/> of the owner of the object.</param>
		/// <param name="data">The object to store in the cache.</param>
		/// <returns>The <see cref="ObjectCacheEntry"/> inserted into the cache.</returns>
		public ObjectCacheEntry PutObject(string key, UserContext owner, Object data)
		{
			ObjectCacheEntry entry = new ObjectCacheEntry(key, owner, data);
			return PutObject(entry);
		}

		//Need this method in order to select object (when we retrieve from hierarchy and not from cache).
		public void setUpdateObjectTimeStampFlag(bool flag)
		{
			updateTimeStampFlag = flag;
		}
		/// <summary>
		/// Adds or replaces an item in the cache.
		/// </summary>
		/// <param name="entry">The entry to store in the cache.</param>
		/// <returns>The <see cref="ObjectCacheEntry"/> inserted into the cache.</returns>
		public ObjectCacheEntry PutObject(ObjectCacheEntry entry)
		{
			if (entry == null) { return null; }
			if (entry.Key == null) { return null; }

            // We cannot store null values in the db, since we cannot specify non-NULLness.
            if (entry.Value == null) 
            {
                entry.Value = NullObjectValueAlias;
            }

			try
			{
				Stopwatch s = Stopwatch.StartNew();
				ObjectCacheEntry oce = _objectCache.Put(entry);
				s.Stop();

                // Unpack the null value
                if ( oce != null && oce.Value.Equals(NullObjectValueAlias) ) {
                    oce = GetNewObjectCacheEntry(oce);
                }

                return oce;
			}
			catch (Exception)
			{				
				throw;
			}
		}

		/// <summary>
		/// Retrieves an entry from the cache, as an <see cref="ObjectCacheEntry"/>.
		/// </summary>
		/// <param name="key">The key of the entry to retrieve.</param>
		/// <param name="owner">The <see cref="UserContext"/> of the owner.</param>
		/// <returns>An <see cref="ObjectCacheEntry"/> or null, if no item is present.</returns>
		public ObjectCacheEntry GetObject(string key, UserContext owner)
		{
			if (key == null) { return null; }
			ObjectCacheEntry entry = null;
            
            try
			{
				Stopwatch s = Stopwatch.StartNew();
				entry = _objectCache.Get(key, owner);
				s.Stop();

                // Unpack the null value.
                if (entry != null && entry.Value.Equals(NullObjectValueAlias))
                {
                    entry = GetNewObjectCacheEntry(entry);
                }

                return entry;
			}
			catch (Exception)
			{
				throw;
			}
		}

		public ObjectCacheEntry GetObject(string key, UserContext owner, Type[] type)
		{
			if (key == null) { return null; }
			ObjectCacheEntry entry = null;

			try
			{
                Stopwatch s = Stopwatch.StartNew();
				entry = _objectCache.Get(key, owner, type);
				s.Stop();

                // Unpack the null value.
                if (entry != null && entry.Value.Equals(NullObjectValueAlias))
                {
                    entry = GetNewObjectCacheEntry(entry);
                }

                return entry;
			}
			catch (Exception)
			{
				throw;
			}
		}

        // A null object value can be both the client of the cache, or an internal representation
        // to the cache implementation. Make sure passing the aliased empty value does not leak 
        // out into the client code.
        internal static ObjectCacheEntry GetNewObjectCacheEntry( ObjectCacheEntry entry )
        {
            // A new entry is built instead of clearing Value, so the entry returned by the object
            // cache is left unchanged.
            return new ObjectCacheEntry() 
            { 
                IsDirty = entry.IsDirty, LocalPath = entry.LocalPath, MetaData = entry.MetaData, 
                Value = null, Key = entry.Key, Owner = entry.Owner
            };
        }

		/// <summary>
		/// Deletes an item in the cache.
		/// </summary>
		/// <param name="key">The key of the item to delete.</param>
		/// <param name="owner">The owner of the item to delete.</param>
		/// <returns>true if the item was deleted, false otherwise.</returns>
		public bool DeleteObject(string key, UserContext owner)
		{
			List<KeyValuePair<string, UserContext>> deletedEntries;
			// The result reflects only this single pair; the deleted-entries list is dropped.
			return DeleteObjects(
				new List<KeyValuePair<string, UserContext>>()
					{  new KeyValuePair<string, UserContext>(key, owner) },
				out deletedEntries);
		}

		/// <summary>
		/// Deletes one or more items in the cache.
		/// </summary>
		/// <param name="keyOwnerPairs">
		/// A list of key name-value pairs, where the key is the
		/// name of the entry, and 
		/// the value is an UserContext that represents the entry's owner.
		/// </param>
		/// <param name="deletedEntries">
		/// Since the Cache tries to continue after a failure, the entries that were successfully
		/// deleted are also returned in a parallel array that is either null or the same (and in the
		/// same order) as the parameter pairs list.
		/// </param>
		/// <returns>true if all items were deleted. false -- check errors in deletedEntries</returns>
		public bool DeleteObjects(List<KeyValuePair<string, UserContext>> keyOwnerPairs, out List<KeyValuePair<string, UserContext>> deletedEntries)
		{
			try
			{
				Stopwatch s = Stopwatch.StartNew();
				bool retVal = _objectCache.Delete(keyOwnerPairs, out deletedEntries);
				s.Stop();

				return retVal;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Returns a collection of key/value pairs on which a given set of constraints passed in as string __have__ been applied.
		/// Keys are strings, and values are the actual objects stored in the cache when they were stored using StoreObject.  
		/// </summary>
		/// <param name="constraints">String containing one or more constraints split by a ';' if multiple constraints exist.</param>
		/// <returns>A set of key/value pairs that satisfy the given constraints.</returns>
		public ICollection EnumerateObjects(string constraints)
		{
			try
			{
				Stopwatch s = Stopwatch.StartNew();
				ICollection retVal = _objectCache.Enumerate(constraints);
				s.Stop();

				return retVal;
			}
			catch (Exception)
			{
				throw;
			}
		}

		public ICollection EnumerateObjectsMetaData(string constraints)
		{
			try
			{
				Stopwatch s = Stopwatch.StartNew();
				ICollection retVal = _objectCache.EnumerateMetaData(constraints);
				s.Stop();

				return retVal;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Touches the object with the given key and owner.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="owner">The owner.</param>
		/// <returns>True is the item is found and touched, false otherwise.</returns>
		public bool TouchObject(string key, UserContext owner)
		{
			if (key == null) { return false; }

			try
			{
				Stopwatch s = Stopwatch.StartNew();
				bool retVal = _objectCache.Touch(key, owner);
				s.Stop();

				return retVal;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Returns a cached credential for the given URI.
		/// </summary>
		public NetworkCredential GetCredential(Uri uri, string authType)
		{
			NetworkCredential nc = _credentialCache[uri] as NetworkCredential;
			if (nc != null) { return nc; }
			// Any URI not found, including a null one, falls back to the default credentials,
			// which may be null. authType is ignored.
			return _defaultCredentials;
		}

		/// <summary>
		/// Adds credentials to the credential cache.
		/// </summary>
		public void AddCredentials(Uri uriPrefix, string authType, NetworkCredential credentials)
		{
			// Hashtable.Add throws ArgumentException if the URI is already present; call
			// RemoveCredentials first to replace it.
			_credentialCache.Add(uriPrefix, credentials);
		}

		/// <summary>
		/// Removes the given uri entry from the cache.
		/// </summary>
		public void RemoveCredentials(Uri uriPrefix, string authType)
		{
			_credentialCache.Remove(uriPrefix);
		}

        #endregion

    }   // END Class

	#endregion

}
