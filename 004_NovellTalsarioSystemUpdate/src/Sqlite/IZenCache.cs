using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
    /// <summary>
    /// The IZenCache is the interface to the actual ZenCache object.
    /// </summary>
    public interface IZenCache
    {
        /// <summary>
        /// Adds network credentials to the ZenCache.
        /// </summary>
        /// <param name="uriPrefix">The prefix of the URI's that these credentials should be used for.</param>
        /// <param name="authType">The authentication type.</param>
        /// <param name="credentials">The credentials.</param>
        void AddCredentials(Uri uriPrefix, String authType, NetworkCredential credentials);

        /// <summary>
        /// Deletes an object from the cache.
        /// </summary>
        /// <param name="key">The object key. (May not be null.)</param>
        /// <param name="owner">The object owner. (May not be null.)</param>
        /// <returns>True if object was deleted from cache, false otherwise.</returns>
        bool DeleteObject(String key, UserContext owner);

        /// <summary>
        /// Deletes every key/owner pair it can. deletedEntries lists the ones actually removed,
        /// which may be a subset.
        /// </summary>
        bool DeleteObjects(List<KeyValuePair<string, UserContext>> keyOwnerPairs,
                out List<KeyValuePair<string, UserContext>> deletedEntries);

        /// <summary>
        /// Enumerates all (metadata and data) objects of the cache. Each enumerated entry
        /// is of type <see cref="ObjectCacheEntry"/>.
        /// </summary>
        /// <param name="constraints">SQL constraints for the enumeration query</param>
        /// <returns>A collection of <see cref="ObjectCacheEntry"/>.</returns>
        /// <remarks>When ZenCache is running in Client-Mode, the collection is frozen (i.e. its not just an enumerator!)</remarks>
        ICollection EnumerateObjects(String constraints);

        /// <summary>
        /// Enumerates all Meta data of the cache. Each enumerated entry
        /// is of type <see cref="ObjectCacheEntry"/>.
        /// </summary>
        /// <param name="constraints">SQL constraints for the enumeration query</param>
        /// <returns>A collection of <see cref="ObjectCacheEntry"/>.</returns>
        ICollection EnumerateObjectsMetaData(String constraints);


        /// <summary>
        /// Returns the credential for the specified uri and auth type.
        /// </summary>
        /// <param name="uri">The uri.</param>
        /// <param name="authType">The auth type.</param>
        /// <returns>The credential.</returns>
        NetworkCredential GetCredential(Uri uri, String authType);

        /// <summary>
        /// Returns the specified object from the cache (along with its meta data), may return null.
        /// </summary>
        /// <param name="key">The object's unique key. (May not be null.)</param>
        /// <param name="owner">The owner of the object. (May not be null.)</param>
        /// <returns>The cached object or null.</returns>
        ObjectCacheEntry GetObject(String key, UserContext owner);

        /// <summary>
        /// For .Net remoting: Because this object is a MarshalByRefObject, we must override the
        /// MarshalByRefObject InitializeLifetimeService to returns a null lifetime. This means that
        /// the object will never expire.
        /// </summary>
        /// <returns>An object that represents the contract response.</returns>
        Object InitializeLifetimeService();

        /// <summary>
        /// Tries to put an object (entry) into the cache. This call may overwrite existing entries.
        /// If the entry has been written to the cache (Store was successful) the entry object will
        /// get filled with some meta data like Created, LastAccessedTime etc. Before this call, these
        /// fields are all zero.
        /// </summary>
        /// <param name="entry">The entry to put into the cache.</param>
        /// <returns>The entry that was passed in or the servers instance of the entry.</returns>
        ObjectCacheEntry PutObject(ObjectCacheEntry entry);

        /// <summary>
        /// Wraps the data into a new entry under this key and owner, and may overwrite an existing
        /// entry.
        /// </summary>
        ObjectCacheEntry PutObject(String key, UserContext owner, object data);

        /// <summary>
        /// Removes network credentials from the ZenCache.
        /// </summary>
        /// <param name="uriPrefix">The prefix of the URI's that these credentials were used for.</param>
        /// <param name="authType">The authentication type.</param>
        void RemoveCredentials(Uri uriPrefix, String authType);

        /// <summary>
        /// The flag controls whether writes refresh an object's timestamp.
        /// </summary>
        void setUpdateObjectTimeStampFlag(bool flag);

        /// <summary>
        /// Touches an object in the cache by updating the LastAccessTime field.
        /// </summary>
        /// <param name="key">The unique key of the object.</param>
        /// <param name="owner">The owner of the object.</param>
        /// <returns>True if object has been touched successfully, false otherwise.</returns>
        bool TouchObject(String key, UserContext owner);
    }
}
