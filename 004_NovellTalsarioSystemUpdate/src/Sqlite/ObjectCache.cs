/*
 * Stores arbitrary objects as files under the cache directory and keeps their metadata rows in the
 * data store reached through DataStore. A put writes the value to a unique temp file with
 * BinaryFormatter, first turning non-serializable types into an XML string. It then moves that
 * file into the cache, reusing the old file name and folder when an entry is replaced, and records
 * the row. A get reads the row, bumps access time and hit count, and deserializes the file; rows
 * whose file is missing or unreadable are removed. Per key/owner row locks order operations on one
 * entry, and a static per-path lock table guards file reads and writes. PutAsynchronously only
 * queues entries, and PersistToBeWrittenObjectsIfNeeded drains the queue through PutSynchronously.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Xml.Serialization;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
    /// <summary>
    /// ObjectCache is the cache for any CLI serializable type. 
    /// </summary>
    public class ObjectCache : BaseCache
    {
        #region Fields
        //Dictionary to hold all object value locks associated with all the files currently cached.
        //These object value locks are used to control access to the local filesystem path associated with a particular
        //Object Cache Entry.
        private static Hashtable _objectValueLockList = Hashtable.Synchronized(new Hashtable());
        //Hashtable to hold all object entries that need to be written to disk.
        //Unlike, during Put() where there's a possibility of pure object value being associated with
        //the newly cached ObjectCacheEntry, the PutAsynchronously() below always serializes the ObjectCacheEntry.Value
        //to its associated local filesystem path.
        Hashtable objectsToBeWritten = new Hashtable();
        //Cached types of the top level Value member of ObjectCacheEntry.
        Type[] types = new Type[0];
        //Number of milliseconds the Asynchronous writer thread should wait before waking up to
        //write the ObjectCacheEntries to disk.
        private const int ASYNC_WRITER_THREAD_WAIT_TIME = 60000;

        /// <summary>
        /// Guards objectsToBeWritten. The Pulse in PutAsynchronously wakes one thread waiting on
        /// this object, if any is waiting.
        /// </summary>
        private readonly object _objectToBeWrittenSyncRoot = new object();
        #endregion Fields

        #region Constructors

        internal ObjectCache(string directory)
            : base(directory)
        {
        }
        #endregion Constructors

        #region Overriden Methods

        /// <summary>
        /// Overriden method to handle ObjectCacheEntry specific entry commit to the cache
        /// </summary>
        /// <param name="entry">base CacheEntry object</param>
        /// <returns>true if the entry successfully put into cache, false otherwise</returns>
        protected override bool PutEntry(CacheEntry entry)
        {
            // Only ObjectCacheEntry instances are stored. Any other CacheEntry subtype returns
            // false without touching the data store.
            bool success = false;
            ObjectCacheEntry objectCacheEntry = entry as ObjectCacheEntry;
            if (objectCacheEntry != null)
            {
                success = DataStore.PutObjectEntry(ref objectCacheEntry);
            }
            return success;
        }

        /// <summary>
        /// Reads the row straight from the store without locking of its own. The callers in this
        /// class call it while they hold the row lock for the same key and owner.
        /// </summary>
        protected ObjectCacheEntry GetEntry(string key, UserContext owner)
        {
            ObjectCacheEntry entry = null;
            entry = DataStore.GetObjectEntry(key, owner);
            return entry;
        }

        #endregion Overriden Methods

        #region Asynchronous Write Operations

        /// <summary>
        /// Writes the object entry pairs to disk and clears the objectEntries entry.
        /// </summary>
        /// <param name="objectEntries">objectEntries containing HashTable of KeyOwner Pair Value ObjectCacheEntry pairs</param>
        protected void WriteObjectEntriesToDisk(Hashtable objectEntries)
        {
            // Each queued entry goes through PutSynchronously, so each one takes its own row lock.
            // The return value is ignored, so an entry whose write fails is simply dropped when
            // the table is cleared.
            ObjectCacheEntry objEntry;
            foreach (DictionaryEntry objEntryPair in objectEntries)
            {
                objEntry = (ObjectCacheEntry)objEntryPair.Value;
                PutSynchronously(objEntry);
            }
            objectEntries.Clear();
        }

        /// <summary>
        /// The Put(Asynchronously) method adds an object entry to the objectsToBeWritten hashtable.
        /// Since, the hashtable can hold only one entry for any unique key/owner pair,
        /// if the hashtable already contains an entry with the same key/owner pair, then
        /// the existing entry is replaced with the entry being added.
        /// The object is then accessed asynchronously by the writer thread and written to disk.
        /// </summary>
        /// <param name="obj">Object Cache Entry</param>
        /// <returns>the object cache entry queued for writing</returns>
        internal ObjectCacheEntry PutAsynchronously(ObjectCacheEntry obj)
        {

            // The queue key joins Key with the owner's string form. A later entry for the same
            // pair overwrites an earlier one still waiting, so only the latest value reaches disk.
            string key = obj.Key + obj.Owner;
            lock (_objectToBeWrittenSyncRoot)
            {
                objectsToBeWritten[key] = obj;
                Monitor.Pulse(_objectToBeWrittenSyncRoot);
            }
            return obj;
        }
        #endregion Asynchronous Write Operations 

        #region Synchronous Operations

        internal ObjectCacheEntry PutSynchronously(ObjectCacheEntry obj)
        {
            // A null entry returns null at once and takes no lock.
            ObjectCacheEntry retVal = null;
            if (obj == null)
            {
                return retVal;
            }
            // The row lock makes this put exclusive with Get, Enumerate and other puts for the
            // same key and owner.
            string memCacheKey = GetMemCacheKey(obj.Key, obj.Owner);
            object syncRoot;
            syncRoot = GetCacheRowLockSyncObject(memCacheKey);
            lock (syncRoot)
            {
                retVal = GetEntry(obj.Key, obj.Owner);
                // The old file's path is remembered so the new file can take the same name and
                // folder. Failures while deleting it are swallowed so the replacement can go on.
                string previousFilePath = null;
                if (retVal != null)
                {
                    // Now we need to delete the file that was held by this previous entry.
                    try
                    {
                        previousFilePath = retVal.LocalPath.FullName;
                        File.Delete(retVal.LocalPath.FullName);
                    }
                    catch (IOException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                }
                // the object has to be stored in the file system.
                bool putObjValueResult = false;
                string tempFile;
                tempFile = null;
                // When no temp path is available, or the value cannot be written, retVal still
                // holds the previously stored entry, or null if there was none, and that is what
                // the method returns.
                tempFile = Util.GetUniqueTempFilePath();
                if (tempFile != null)
                {
                    putObjValueResult = PutObjectValue(tempFile, ref obj);
                    if (putObjValueResult)
                    {
                        retVal = obj;
                        // The sync time is stamped on the new entry's metadata before the move, so
                        // the row written by PutEntry carries it.
                        retVal.MetaData._LastSynchTime = DateTime.UtcNow;
                        string movedCachedFilePath= null;
                        // A brand new entry gets a fresh file placed by MoveFileToCache. A
                        // replacement keeps the old file's name and directory.
                        if (string.IsNullOrEmpty(previousFilePath))
                        {
                            movedCachedFilePath = MoveFileToCache(tempFile, DateTime.UtcNow);
                        }
                        else
                        {
                            FileInfo fileInfo = new FileInfo(previousFilePath);
                            movedCachedFilePath = MoveFileToCache(tempFile, DateTime.UtcNow,fileInfo.Name, fileInfo.DirectoryName);
                        }
                      
                        // An empty or null path from the move counts as failure. The entry is
                        // dropped, and no row is written.
                        if (string.IsNullOrEmpty(movedCachedFilePath))
                        {
                            retVal = null;
                        }
                        else
                        {
                            retVal.LocalPath = new FileInfo(movedCachedFilePath);
                            // If the store rejects the row, the moved file is deleted so no file
                            // is left without a row.
                            bool putEntryResult = PutEntry(retVal);
                            if (!putEntryResult)
                            {
                                File.Delete(retVal.LocalPath.FullName);
                                retVal = null;
                            }
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Puts are always synchronous here. Queued writes go through PutAsynchronously instead.
        /// </summary>
        internal ObjectCacheEntry Put(ObjectCacheEntry obj)
        {
            return PutSynchronously(obj);
        }

        internal ObjectCacheEntry Get(string key, UserContext owner)
        {
            ObjectCacheEntry retVal = null;
            // now lets look inside the cache's database.
            string memCacheKey = GetMemCacheKey(key, owner);
            object syncRoot;
            syncRoot = GetCacheRowLockSyncObject(memCacheKey);
            lock (syncRoot)
            {
                if (retVal == null)
                {
                    retVal = GetEntry(key, owner);
                }
                if (retVal != null)
                {
                    // A row whose file has vanished is deleted from the store, and the lookup
                    // returns null.
                    if (!retVal.LocalPath.Exists)
                    {
                        DataStore.DeleteObjectEntry(key, owner);
                        retVal = null;
                    }
                    else
                    {
                        // Access time and hit count change only on the in-memory metadata. They
                        // are saved only when PutEntry runs below, which needs a loaded value and
                        // the updateTimeStampFlag.
                        retVal.MetaData._LastAccessTime = DateTime.UtcNow;
                        int hitCount = retVal.MetaData.HitCount;
                        hitCount++;
                        retVal.MetaData._HitCount = hitCount;

                        // The stored types tell GetObjectValue whether the file holds an XML
                        // string that needs a second deserialization step.
                        retVal.Value = GetObjectValue(retVal.LocalPath.FullName,
                                                      retVal.MetaData.ObjectValueTypes);
                        if (retVal.Value != null)
                        {
                            //Re enabled updating the time stamp
                            if (ZenCache.Instance.updateTimeStampFlag)
                            {
                                PutEntry(retVal);
                            }
                        }
                        else
                        {
                            // A file that cannot be read back is deleted along with its row, so
                            // later lookups miss cleanly.
                            File.Delete(retVal.LocalPath.FullName);
                            Delete(key, owner);
                            retVal = null;
                        }
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Same flow as the other Get, except that the caller's types decide the XML step instead
        /// of the types stored in the metadata.
        /// </summary>
        internal ObjectCacheEntry Get(string key, UserContext owner, Type[] type)
        {
            ObjectCacheEntry retVal = null;
            // now lets look inside the cache's database.
            string memCacheKey = GetMemCacheKey(key, owner);
            object syncRoot;
            syncRoot = GetCacheRowLockSyncObject(memCacheKey);
            lock (syncRoot)
            {
                if (retVal == null)
                {
                    retVal = GetEntry(key, owner);
                }
                if (retVal != null)
                {
                    if (!retVal.LocalPath.Exists)
                    {
                        DataStore.DeleteObjectEntry(key, owner);
                        retVal = null;
                    }
                    else
                    {
                        retVal.MetaData._LastAccessTime = DateTime.UtcNow;
                        int hitCount = retVal.MetaData.HitCount;
                        hitCount++;
                        retVal.MetaData._HitCount = hitCount;

                        retVal.Value = GetObjectValue(retVal.LocalPath.FullName, type); 
                        if (retVal.Value != null)
                        {
                            //Re enabled updating the time stamp
                            if (ZenCache.Instance.updateTimeStampFlag)
                            {
                                PutEntry(retVal);
                            }
                        }
                        else
                        {
                            File.Delete(retVal.LocalPath.FullName);
                            Delete(key, owner);
                            retVal = null;
                        }
                    }
                }
            }
            return retVal;
        }

        internal bool Delete(string key, UserContext owner)
        {
            List<KeyValuePair<string, UserContext>> deletedEntries;
            // Wraps the single pair in a list. The list of deleted entries is discarded.
            return Delete(new List<KeyValuePair<string, UserContext>>()
                                            {
                                                new KeyValuePair<string, UserContext>(key,owner)
                                            },
                          out deletedEntries);
        }

        internal bool Delete(List<KeyValuePair<string, UserContext>> keyOwnerPairs, out List<KeyValuePair<string, UserContext>> deletedEntries)
        {
            // first take the one at the store.
            bool storeRetVal = DataStore.DeleteObjectEntries(keyOwnerPairs, out deletedEntries);
            return storeRetVal;
        }

        internal ICollection Enumerate(string constraints)
        {
            // Each matching row has its value loaded under its own row lock. Entries whose value
            // cannot be loaded lose their file inside the loop.
            ArrayList retVal = DataStore.EnumObjectEntries(constraints);
            ArrayList removeEntries = new ArrayList();
            string memCacheKey;
            object syncRoot;
            foreach (ObjectCacheEntry cacheEntry in retVal)
            {
                memCacheKey = GetMemCacheKey(cacheEntry.Key, cacheEntry.Owner);
                syncRoot = GetCacheRowLockSyncObject(memCacheKey);
                lock (syncRoot)
                {
                    cacheEntry.Value = GetObjectValue(cacheEntry.LocalPath.FullName,
                                            cacheEntry.MetaData.ObjectValueTypes);
                    if (cacheEntry.Value == null)
                    {
                        if (cacheEntry.LocalPath.Exists)
                        {
                            File.Delete(cacheEntry.LocalPath.FullName);
                        }
                        removeEntries.Add(cacheEntry);
                    }
                }
            }
            // Rows are deleted and dropped from the result only after the first loop. Removing
            // items from retVal while iterating over it would make the enumerator throw.
            foreach (ObjectCacheEntry cacheEntry in removeEntries)
            {
                Delete(cacheEntry.Key, cacheEntry.Owner);
                retVal.Remove(cacheEntry);
            }
            return retVal;
        }

        private void PersistToBeWrittenObjectsIfNeeded()
        {
            Hashtable objs = null;
            bool didIt = false;
            // The queue is copied and cleared under the lock, then written outside it. This keeps
            // PutAsynchronously callers from blocking during disk I/O.
            lock (_objectToBeWrittenSyncRoot)
            {
                if (objectsToBeWritten.Count > 0)
                {
                    objs =
                        Hashtable.Synchronized(new Hashtable(
                                                   objectsToBeWritten));
                    objectsToBeWritten.Clear();
                    didIt = true;
                }
            }
            if (didIt)
            {
                WriteObjectEntriesToDisk(objs);
            }
        }
        #endregion Synchronous Operations

        /// <summary>
        /// Returns rows without loading any values, so no files are opened and no locks are taken.
        /// </summary>
        internal ICollection EnumerateMetaData(string constraints)
        {
            ArrayList retVal = DataStore.EnumObjectEntries(constraints);
            return retVal;
        }

        internal bool Touch(string key, UserContext owner)
        {
            return DataStore.TouchObjectEntry(key, owner);
        }

        private object GetObjectValue(string localPath, Type[] types)
        {
            bool successfullyDeserialized = false;
            object value = null;
            // Any failure to open or deserialize the file gives a null value. The callers treat
            // null as a corrupt entry.
            lock (GetObjectValueLock(localPath))
            {
                try
                {
                    using (Stream fp = File.OpenRead(localPath))
                    {
                        BinaryFormatter bf = new BinaryFormatter();
                        value = bf.Deserialize(fp);
                        successfullyDeserialized = true;
                    }
                }
                catch (FileNotFoundException)
                {
                    value = null;
                }
                catch (Exception)
                {
                    value = null;
                }
            }
            if (successfullyDeserialized)
            {
                // lets deserialize the XML-serialized object, if the value is not binary serializable
                if (types != null && types.Length > 0 && !types[0].IsSerializable)
                {
                    try
                    {
                        value = XmlUtil.DeSerializeXML(value as string, types[0]);
                    }
                    catch (Exception)
                    {
                        XmlSerializer xmlSerializer = XmlUtil.GetSerializerForType(types[0], types);
                        using (StringReader reader = new StringReader(value as string))
                        {
                            value = xmlSerializer.Deserialize(reader);
                        }
                    }
                }
            }
            return value;
        }

        private bool PutObjectValue(string localPath, ref ObjectCacheEntry entry)
        {
            bool persisted = false;
            object obj = entry.Value;
            // entry.Value must be non-null, because its runtime type decides the storage format.
            Type typeOfObject = entry.Value.GetType();
            // Non-serializable values are converted to an XML string first, trying the value's own
            // type and then the member types from Util.GetTypes. If both fail, the raw value is
            // kept, and BinaryFormatter may then reject it, so the method returns false. The
            // ObjectValueTypes setter records types only for non-serializable types, so
            // serializable values store an empty string and skip the XML step on read.
            if (!typeOfObject.IsSerializable)
            {
                try
                {
                    Type[] types = new Type[]
                                                          {
                                                               typeOfObject
                                                          };
                    entry.MetaData.ObjectValueTypes = types;
                    obj = XmlUtil.SerializeXMLObject(entry.Value, typeOfObject);
                }
                catch (Exception)
                {
                    try
                    {
                        Type[] types = Util.GetTypes(entry.Value);
                        entry.MetaData.ObjectValueTypes = types;
                        XmlSerializer xmlSerializer = XmlUtil.GetSerializerForType(typeOfObject, types);
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            xmlSerializer.Serialize(memStream, entry.Value);
                            obj = System.Text.Encoding.UTF8.GetString(memStream.ToArray());
                        }
                    }
                    catch (Exception)
                    {
                        obj = entry.Value;
                    }
                }
            }
            // Holding the per-path lock keeps a read of the same file from running while it is
            // being written.
            lock (GetObjectValueLock(localPath))
            {
                try
                {
                    using (Stream fp = File.OpenWrite(localPath))
                    {
                        BinaryFormatter bf = new BinaryFormatter();

                        bf.Serialize(fp, obj);
                        // persisted becomes true only after Serialize returns. Any exception
                        // leaves it false, and the caller abandons the temp file.
                        persisted = true;
                    }
                }
                catch (Exception)
                {
                    // do nothing here.
                }
            }
            return persisted;
        }

        private static object GetObjectValueLock(string filePath)
        {
            object syncRoot = null;
            // Locking the table makes the lookup and the insert one atomic step, so two threads
            // asking for the same path always get the same lock object. Entries are never removed,
            // and the table is static, so all ObjectCache instances share it.
            lock (_objectValueLockList)
            {
                syncRoot = _objectValueLockList[filePath];
                if (syncRoot == null)
                {
                    syncRoot = new object();
                    _objectValueLockList[filePath] = syncRoot;
                }
            }
            return syncRoot;
        }
    }
}
