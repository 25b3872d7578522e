using System;
using System.Collections;
using System.Collections.Generic;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
    internal interface IEntryInfoProvider
    {
        /// <summary>
        /// Returns an entry with the specified key and owner. (May return null if entry doesn't exists.)
        /// </summary>
        /// <param name="key">The key that is associated with the entry.</param>
        /// <param name="owner">The logged in user</param>
        /// <returns>The entry or null.</returns>
        ObjectCacheEntry GetObjectEntry(string key, UserContext owner);

        /// <summary>
        /// Inserts or updates the specified entry.
        /// </summary>
        /// <param name="entry">The entry to insert or update.</param>
        /// <returns>True if entry has been inserted (or updated), false otherwise.</returns>
        bool PutObjectEntry(ref ObjectCacheEntry entry);

        /// <summary>
        /// Deletes the object entry with the specified key and owner,
        /// </summary>
        /// <param name="key">The key of the entry.</param>
        /// <param name="owner">The logged in user.</param>
        /// <returns>True if entry has been deleted, false otherwise.</returns>
        bool DeleteObjectEntry(string key, UserContext owner);

        /// <summary>
        /// Deletes all the entries in the list of KeyOwnerPairs
        /// </summary>
        /// <param name="keyOwnerPairs"></param>
        /// <returns></returns>
        bool DeleteObjectEntries(List<KeyValuePair<string, UserContext>> keyOwnerPairs,
                out List<KeyValuePair<string, UserContext>> deletedEntries);

        /// <summary>
        /// Returns all the objects in the cache. The returned Object
        /// is an ArrayList of ObjectCacheWrapper's
        /// </summary>
        /// <param name="constraints">SQL constraints for the enumeration query</param>
        /// <returns>Resultset</returns>
        ArrayList EnumObjectEntries(string constraints);

        /// <summary>
        /// Same constraint rules as EnumObjectEntries; the constraints text is put into SQL, so
        /// callers must build it themselves.
        /// </summary>
        ArrayList EnumObjectEntriesForKeyCache(string constraints);


        /// <summary>
        /// Updates the LastAccessTime of the specified entry.
        /// </summary>
        /// <param name="key">The key that is associated with the entry.</param>
        /// <param name="owner">The logged in user</param>
        /// <returns>True if so (entry exists) otherwise false.</returns>
        bool TouchObjectEntry(string key, UserContext owner);
    }
}
