using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Reflection;

using Novell.Talsario.Common;
using Novell.Talsario.Common.TALSARIO_22_8;
using Novell.Talsario.Common.ZCM_11_4_0;
using Novell.Talsario.Xplat.Aei.Core;
using Novell.Talsario.Resolver;
using Novell.Talsario.Resolver.Config;
using Novell.Talsario.SystemUpdate.Shared;
using Novell.Talsario.Zmd;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	/// <summary>
	/// Singleton store for object cache entries in a SQLite file. Every public operation takes the
	/// machine-wide object mutex first, so threads and other processes using the same file are
	/// serialized. On a mutex timeout a method returns its failure value instead of throwing.
	/// </summary>
	internal class SqliteEntryInfoProvider : IEntryInfoProvider
	{
		/// <summary>
		/// Every public method waits at most this long for the mutex before giving up.
		/// </summary>
		protected const int WAIT_TIME_OUT = 10000; //10 seconds
        private static SqliteEntryInfoProvider instance;
		private static object syncRoot = new Object(); 
		
		protected static Mutex fileAccessMutex;
		protected static Mutex objectAccessMutex;

		/// <summary>
		/// Both mutexes are named with the Global\ prefix, so processes in other sessions open the
		/// same kernel objects. All methods shown here use only the object mutex.
		/// </summary>
		static SqliteEntryInfoProvider()
		{
			MutexSecurity mutexSecurity = null;
			try
			{
				// The rule grants the world SID full control, so a process running under another
				// account can open a mutex that this process created first.
				MutexAccessRule rule = new MutexAccessRule(
					new SecurityIdentifier(WellKnownSidType.WorldSid, null),
					MutexRights.FullControl,
					AccessControlType.Allow);
				mutexSecurity = new MutexSecurity();
				mutexSecurity.AddAccessRule(rule);
			}
			catch (Exception)
			{
				// If building the access rule throws, the mutexes are created below with default
				// security rather than failing type initialization.
				mutexSecurity = null;
			}
			if (mutexSecurity != null)
			{
				bool createdNew;
				// createdNew is not read. Whichever process creates the mutex first decides its
				// security; later opens just attach to it.
				fileAccessMutex = new Mutex(false, @"Global\TalsarioFileCacheMutex", out createdNew, mutexSecurity);
				objectAccessMutex = new Mutex(false, @"Global\TalsarioObjectCacheMutex", out createdNew, mutexSecurity);
			}
			else
			{
				fileAccessMutex = new Mutex(false, @"Global\TalsarioFileCacheMutex");
				objectAccessMutex = new Mutex(false, @"Global\TalsarioObjectCacheMutex");
			}
		}

        public static SqliteEntryInfoProvider Instance
        {
            get
            {
                if (instance == null)
                {
					// Double-checked locking: the outer test skips the lock once the instance
					// exists, and the inner test stops two threads that both saw null from
					// creating two instances.
					lock (syncRoot)
					{
	                    if (instance == null)
	                    {
							instance = new SqliteEntryInfoProvider();
	                    }
					}
                }
                return instance;
            }
        }		
		
		protected SqliteEntryInfoProvider()
		{
		}

		/// <summary>
		/// Returns true when the caller now owns the mutex and must release it. Returns false only
		/// when the wait times out.
		/// </summary>
		private bool acquireMutex(Mutex mutex, out bool waitReturnVal)
		{
			try
			{
				waitReturnVal = mutex.WaitOne(WAIT_TIME_OUT);
			}
			catch(AbandonedMutexException)
			{
				// An abandoned mutex means the previous owner exited while holding it. The wait
				// still hands ownership to this thread, so it counts as acquired and must be
				// released like any other.
				waitReturnVal = true;
			}
			return waitReturnVal;
		}

        /// <summary>
        /// Returns null on mutex timeout, when no matching row exists, or on any error, because all
        /// exceptions are swallowed here. Callers cannot tell a miss from a failure.
        /// </summary>
        public virtual ObjectCacheEntry GetObjectEntry(string key, UserContext owner)
        {
            ObjectCacheEntry cacheEntry = null;
            bool retry;
            bool retryExhausted = false;
			bool mutexAcquired = false;
            try
            {
				mutexAcquired = acquireMutex(objectAccessMutex, out mutexAcquired);
				if (!mutexAcquired)
				{
					return null;
				}
				for (int i = 0; (i == 0) || (i == 1 && retryExhausted != false); i++)
				{
					retry = false;
					using (IDbConnection conn = new SqliteConnection(ObjectsConnStr))
					{
						try 
						{
							conn.Open();
							// GetCacheEntry may also refresh the entry's last access time in the
							// database, so this read can write.
							cacheEntry = GetCacheEntry(conn, key, owner, typeof(ObjectCacheEntry)) as ObjectCacheEntry;
							conn.Close();						
						}
						catch(SqliteException sqlEx)
						{
							//
							// rudimentary recovery logic
							// if we detected database corruption, we will try to recover by deleting the database file and
							// attempt to load the entry again
							//
							if (i == 0 && (sqlEx.Error == SqliteError.ERROR || sqlEx.Error == SqliteError.NOTADB))
							{
								retry = true;
							}
						}
						catch(Exception)
						{
							cacheEntry = null;
						}
					}
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				if (mutexAcquired)
				{
					objectAccessMutex.ReleaseMutex();
				}
			}

            return cacheEntry;
        }
		
		/// <summary>
		/// Attempts to write the object cache entry to the file system.  In the case that another thread
		/// makes the same request at the same time, we attempt to honor the call but there is no guarantee
		/// that there is no contention
		/// </summary>
		/// <param name="objectEntry">cache entry object to put</param>
		/// <returns>function status</returns>
		public virtual bool PutObjectEntry(ref ObjectCacheEntry objectEntry)
		{
			bool result = true;
			bool retry;
			bool retryExhausted = false;
			bool mutexAcquired = false;
            try
            {
				mutexAcquired = acquireMutex(objectAccessMutex, out mutexAcquired);
				if (!mutexAcquired)
				{
					return false;
				}
				for (int i = 0; (i == 0) || (i == 1 && retryExhausted != false); i++)
				{
					retry = false;
					using (IDbConnection conn = new SqliteConnection(ObjectsConnStr))
					{
						IDbTransaction sqliteTransaction = null;
						try 
						{
							conn.Open();
							// The schema script runs before every write, so the tables are in
							// place even when the database file is new.
							new SqliteCommand(ObjectDbSchema, (SqliteConnection)conn).ExecuteNonQuery();
							sqliteTransaction = conn.BeginTransaction();
							CacheEntry ce = (CacheEntry)objectEntry;
							PutCacheEntry(conn, sqliteTransaction, ce);
							sqliteTransaction.Commit();
							// Cleared after commit so that if Close throws, the catch blocks do
							// not try to roll back a transaction that has already been committed.
							sqliteTransaction = null;
							conn.Close();						
						}
						catch(SqliteException sqlEx)
						{
							RollbackTransaction(sqliteTransaction);
							//
							// rudimentary recovery logic
							// if we detected database corruption, we will try to recover by deleting the database file and
							// attempt to load the entry again
							//
							if (i == 0 && (sqlEx.Error == SqliteError.ERROR || sqlEx.Error == SqliteError.NOTADB))
							{
								retry = true;
								result = false;
							}
							else
							{
								result =false;
							}
						}
						catch(Exception)
						{
							RollbackTransaction(sqliteTransaction);
							result = false;
						}
					}
				}
			}
			catch(Exception)
			{
			}
			finally
			{
				if (mutexAcquired)
				{
					objectAccessMutex.ReleaseMutex();
				}
			}
			
			return result;
		}
		
		/// <summary>
		/// Null-tolerant, and it swallows its own errors, so a failed rollback never hides the
		/// exception that led to it.
		/// </summary>
		protected void RollbackTransaction(IDbTransaction dbTransaction)
		{
			if (dbTransaction != null)
			{
				try
				{
					dbTransaction.Rollback();
				}
				catch(Exception)
				{
				}
			}
		}
		
		/// <summary>
		/// Given an instance of database connection and a cache entry, attempt to write the entry out
		/// to the database.  This function should be used by the parent (non-excluded) ObjectCacheEntry class
		/// 
		/// PRE_COND: The caller of this function should have already obtained the appopriate lock/mutex
		///			  and should only call this fn within the critical section
		/// </summary>
		/// <param name="dbConn">a database connection pointing to the object database</param>
		/// <param name="entry">object cache entry instance that need to be write out to cache</param>
		protected void PutCacheEntry(IDbConnection dbConn, IDbTransaction dbTransaction, CacheEntry entry)
		{
			// An EntryId of 0 means this object has never been stored. A row with the same key and
			// owner is still looked up, so such an entry updates that row instead of adding a
			// duplicate.
			long entryId = entry.EntryId;
			bool insertAction = false;
			if (entryId == 0)
			{
				insertAction = true;		
				long otherId = LookupEntryId(dbConn, entry.Key, entry.Owner);
				if (otherId != 0)
				{
					insertAction = false;
					entryId = otherId;
				}			
			}
			
			IDbCommand cmd = dbConn.CreateCommand();
            cmd.Transaction = dbTransaction;
			
			if (entry.IsDirty)
			{
				if (insertAction)
				{
					// Values are embedded as literals, and EscapeString doubles single quotes so
					// they stay inside their quotes.
					cmd.CommandText =	String.Format("insert into Entry (key, owner, localPath) " +
														" values ('{0}', '{1}', '{2}')", 
														EscapeString(entry.Key), 
														EscapeString(entry.Owner.RemoteId),
                                                        EscapeString(entry.LocalPath.FullName));
				}
				else
				{
					cmd.CommandText =	String.Format("update Entry set key='{0}', owner='{1}', localPath='{2}'" + 
														" where id={3}", 
														EscapeString(entry.Key), 
														EscapeString(entry.Owner.RemoteId),
                                                        EscapeString(entry.LocalPath.FullName),
														entryId);
				}
				cmd.ExecuteNonQuery();
				if (insertAction)
				{
					// last_insert_rowid is per connection, so it returns the row just inserted on
					// dbConn even though this command is not enlisted in the transaction.
					entryId = (long)new SqliteCommand("select last_insert_rowid()", (SqliteConnection)dbConn).ExecuteScalar();
				}
			}
			
			// Metadata is replaced as a whole: every descriptor row of the entry is deleted and
			// the current set is inserted again. Each descriptor therefore gets a new id on every
			// save.
			if (entry.MetaData.IsDirty)
			{
				//we always overwrite all the metadata
				//first delete all existing ones
				cmd.CommandText = String.Format("delete from EntryDescriptor where entryId={0}", entryId);
				cmd.ExecuteNonQuery();
				
				//then repopulate
				foreach (EntryDescriptor ed in entry.MetaData)
				{
					cmd.CommandText =	String.Format("insert into EntryDescriptor (entryId, name, value, owner)" +
														" values ({0}, '{1}', '{2}', '{3}')", 
														entryId,
														EscapeString(ed.Name), 
														EscapeString(ed.Value), 
														EscapeString(ed.Owner.RemoteId));
					cmd.ExecuteNonQuery();
					ed._Id = (long)new SqliteCommand("select last_insert_rowid()", (SqliteConnection)dbConn).ExecuteScalar();
				}
			}
			// Storing the id back means the next put of this object goes straight to the update
			// path.
			entry._EntryId = entryId;
			entry.IsDirty = false;
		}
		
		/// <summary>
		/// Returns 0 for a null key or owner, when no row matches, and when the query fails.
		/// Callers treat 0 as "no row".
		/// </summary>
		protected long LookupEntryId(IDbConnection dbConn, string key, UserContext owner)
		{
			if (key == null)
			{
				return 0;
			}
			if (owner == null)
			{
				return 0;
			}
			
			IDbCommand cmd = dbConn.CreateCommand();
			// Key and owner together identify an entry. The same key under two owners gives two
			// rows.
			cmd.CommandText = String.Format("select id from Entry where key='{0}' and owner='{1}'", 
												EscapeString(key),
												EscapeString(owner.RemoteId));
			try
			{
				Object result = cmd.ExecuteScalar();
				if (result != null)
				{
					return Convert.ToInt32(result);
				}
				return 0;
			}
			catch(Exception)
			{
			}
			return 0;
		}
		
		/// <summary>
		/// Given an instance of SqliteConnection, look for the cache entry based on the input key and owner
		/// and delete it from the database if it exits
		/// 
		/// PRE_COND: The caller of this function should have already obtained the appopriate lock/mutex
		///			  and should only call this fn within the critical section
		/// </summary>
		/// <param name="dbConn">SqliteConnection instance that represents the connection to the object database of the cache</param>
		/// <param name="key">the lookup key</param>
		/// <param name="owner">the user context associated with the key</param>
		/// <returns>a database entry id if deletion succeeded, otherwise 0 is returned</returns>
		protected long DeleteCacheEntry(IDbConnection dbConn, IDbTransaction dbTransaction, string key, UserContext owner)
		{
			long entryId = 0;
			IDbCommand cmd = dbConn.CreateCommand();
			cmd.Transaction = dbTransaction;
			cmd.CommandText = String.Format("select id from Entry where key='{0}' and owner='{1}'",
												EscapeString(key),
												EscapeString(owner.RemoteId));
			// The reader is disposed before the same command object is reused for the deletes
			// below. A command cannot run while its own reader is still open.
			using (IDataReader rs = cmd.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.KeyInfo | CommandBehavior.SingleRow))
			{
				if (rs.Read())
				{
					entryId = rs.GetInt32(rs.GetOrdinal("id"));
				}
			}
			
			// Both deletes run in the caller's transaction, so the entry and its descriptors are
			// removed together or not at all.
			if (entryId != 0)
			{
				cmd.CommandText = String.Format("delete from Entry where id={0}", entryId);
				cmd.ExecuteNonQuery();
				cmd.CommandText = String.Format("delete from EntryDescriptor where entryId={0}", entryId);
				cmd.ExecuteNonQuery();
			}
			return entryId;
		}
		
		/// <summary>
		/// Returns true only if the single entry existed and was deleted.
		/// </summary>
		public virtual bool DeleteObjectEntry(string key, UserContext owner)
		{
			List<KeyValuePair<string, UserContext>> succeededEntries;
			return this.DeleteObjectEntries(
                    new List<KeyValuePair<string, UserContext>>() { new KeyValuePair<string, UserContext>(key, owner) },
                    out succeededEntries);
		}
		
        /// <summary>
        /// Deletes the specific object entries
        /// </summary>
        /// <param name="keyOwnerPairs">The key owner pairs.</param>
        /// <param name="deletedEntries">The deleted entries.</param>
        /// <returns>bool</returns>
        public virtual bool DeleteObjectEntries(List<KeyValuePair<string, UserContext>> keyOwnerPairs, out List<KeyValuePair<string, UserContext>> deletedEntries)
		{
			bool? deleted = null;
			bool deletedEntry;
			bool retry;
			bool retryExhausted = false;
			bool mutexAcquired = false;
            SqliteConnection sqlConnection = null;
            IDbTransaction sqliteTransaction = null;
            deletedEntries = new List<KeyValuePair<string, UserContext>>();
            try
            {
				mutexAcquired = acquireMutex(objectAccessMutex, out mutexAcquired);
				if (!mutexAcquired)
				{
					return false;
				}
                sqlConnection = new SqliteConnection(ObjectsConnStr);
                sqlConnection.Open();
                foreach (KeyValuePair<string, UserContext> entry in keyOwnerPairs)
                {
                    deletedEntry = false;
                    for (int i = 0; (i == 0) || (i == 1 && retryExhausted != false); i++)
                    {
                        deletedEntry = false;
                        retry = false;
                        retryExhausted = false;
                        try
                        {
                            sqliteTransaction = sqlConnection.BeginTransaction();
                            long dbEntryId = DeleteCacheEntry(sqlConnection, sqliteTransaction, entry.Key, entry.Value);
                            if (dbEntryId != 0)
                            {
                                sqliteTransaction.Commit();
                                deletedEntry = true;
                                deletedEntries.Add(new KeyValuePair<string, UserContext>(entry.Key, entry.Value));
                            }
                            else
                            {
                                // Rolling back closes this pair's transaction before the next pair
                                // opens a new one on the same connection.
                                sqliteTransaction.Rollback();
                            }
                        }
                        catch (SqliteException sqlEx)
                        {
                            RollbackTransaction(sqliteTransaction);
                            //
                            // rudimentary recovery logic
                            // if we detected database corruption, we will try to recover by deleting the database file and
                            // attempt to load the entry again
                            //
                            if (i == 0 && (sqlEx.Error == SqliteError.ERROR || sqlEx.Error == SqliteError.NOTADB))
                            {
                                retry = true;
                            }
                        }
                        catch (Exception)
                        {
                            RollbackTransaction(sqliteTransaction);
                        }
                    }

                    // deleted stays null until the first pair is processed, then becomes the AND
                    // of every result. For pairs [found, missing, found] it goes true, false,
                    // false: the call returns false while deletedEntries holds two pairs. An empty
                    // list returns false.
                    deleted = (deleted == null) ? deletedEntry : deleted.Value ? deletedEntry : false;
                }
            }
            catch(Exception)
            {
            }
            finally
			{
                if (null != sqlConnection)
                {
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                }

				if (mutexAcquired)
				{
					objectAccessMutex.ReleaseMutex();
				}
			}

			if (deleted == null)
			{
				return false;
			}
			return deleted.Value;
		}

        /// <summary>
        /// Enums the object entries.
        /// </summary>
        /// <param name="constraints">The constraints.</param>
        /// <returns>An array list</returns>
        public virtual ArrayList EnumObjectEntries(string constraints)
        {
            ArrayList cacheEntries = new ArrayList();
            bool retry;
            bool retryExhausted = false;
			bool mutexAcquired = false;
            Exception ex;
            try
            {
				mutexAcquired = acquireMutex(objectAccessMutex, out mutexAcquired);
				if (!mutexAcquired)
				{
					return cacheEntries;
				}
				for (int i = 0; (i == 0) || (i == 1 && retryExhausted != false); i++)
				{
					retry = false;
					ex = null;
					using (IDbConnection conn = new SqliteConnection(ObjectsConnStr))
					{
						try 
						{
							conn.Open();
							cacheEntries = EnumCacheEntries(conn, typeof(ObjectCacheEntry), constraints);
							conn.Close();						
						}
						catch(SqliteException sqlEx)
						{
							//
							// rudimentary recovery logic
							// if we detected database corruption, we will try to recover by deleting the database file and
							// attempt to load the entry again
							//
							if (i == 0 && (sqlEx.Error == SqliteError.ERROR || sqlEx.Error == SqliteError.NOTADB))
							{
								retry = true;
							}
							ex = sqlEx;
							throw sqlEx;
						}
						catch(Exception genEx)
						{
							throw genEx;
						}
					}
					if (retry)
					{
						throw ex;
					}
				}
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if (mutexAcquired)
				{
					objectAccessMutex.ReleaseMutex();
				}
			}

            return cacheEntries;
        }
		
		/// <summary>
		/// Given an instance of database connection and a type of cache entry, look for the optional constraints
		/// and return results in an array list of cache entries
		/// 
		/// PRE_COND: The caller of this function should have already obtained the appopriate lock/mutex
		///			  and should only call this fn within the critical section
		/// </summary>
		/// <param name="dbConn">database connection instance</param>
		/// <param name="type">type of the cache entry enum, must be derived from CacheEntry class</param>
		/// <param name="constraints">constraints that will be used to filter the results, can be empty</param>
		/// <returns>an array list of cache entries</returns>
		protected ArrayList EnumCacheEntries(IDbConnection dbConn, Type type, string constraints)
		{
			return EnumCacheEntries(dbConn, type, constraints, false);
        }

		/// <summary>
		/// Given an instance of database connection and a type of cache entry, look for the optional constraints
		/// and return results in an array list of cache entries
		/// 
		/// PRE_COND: The caller of this function should have already obtained the appopriate lock/mutex
		///			  and should only call this fn within the critical section
		/// </summary>
		/// <param name="dbConn">database connection instance</param>
		/// <param name="type">type of the cache entry enum, must be derived from CacheEntry class</param>
		/// <param name="constraints">constraints that will be used to filter the results, can be empty</param>
		/// <param name="updateLastAccessTime">if specified, the last access time field *may* be updated for each entry</param>
		/// <returns>an array list of cache entries</returns>
		protected ArrayList EnumCacheEntries(IDbConnection dbConn, Type type, string constraints, bool updateLastAccessTime)
        {
            ArrayList entries = new ArrayList();
			bool lastAccessTimeUpdated = false;
			IDbCommand cmd = dbConn.CreateCommand();
            // constraints is appended verbatim after the table name, so it must be empty or a
            // complete clause such as "where ..." or "order by ...".
            cmd.CommandText ="select * from entry " + constraints;
			// A second command is used for descriptors because the outer reader keeps cmd busy
			// while rows are read.
			IDbCommand descCmd = dbConn.CreateCommand();
			using (IDataReader rs = cmd.ExecuteReader())
			{
				while (rs.Read())
				{
					CacheEntry ce = Activator.CreateInstance(type, true) as CacheEntry;
					ce._EntryId = rs.GetInt32(rs.GetOrdinal("id"));
					ce.Key = rs.GetString(rs.GetOrdinal("key"));
					ce.Owner = new UserContext(null, rs.GetString(rs.GetOrdinal("owner")));
					ce.LocalPath = new FileInfo(rs.GetString(rs.GetOrdinal("localPath")));
					descCmd.CommandText =	String.Format("select * from EntryDescriptor where entryId = {0}", ce.EntryId);
					using (IDataReader desc_rs = descCmd.ExecuteReader())
					{
						lastAccessTimeUpdated = false;
						while (desc_rs.Read())
						{
							EntryDescriptor ed = new EntryDescriptor();
							ed._Id = desc_rs.GetInt32(desc_rs.GetOrdinal("id"));
							ed.Name = desc_rs.GetString(desc_rs.GetOrdinal("name"));
							ed.Value = desc_rs.GetString(desc_rs.GetOrdinal("value"));
							
							ed._Owner = new UserContext(null, desc_rs.GetString(desc_rs.GetOrdinal("owner")));
							ce.MetaData.AddDescriptor(ed);
							// Only the first last-access-time descriptor of each entry is touched.
							// The loaded descriptor keeps the value it had before the update.
							if (updateLastAccessTime && !lastAccessTimeUpdated && ed.Name.Equals(EntryMetaData.LastAccessTimeKey))
							{
								lastAccessTimeUpdated = true;
								UpdateLastAccessTime(dbConn, ed.Id);
							}
						}
						// Objects built from rows already match the database, so both dirty flags
						// are cleared. A later put then writes nothing unless something changes.
						ce.MetaData.IsDirty = false;
					}
					ce.IsDirty = false;
					entries.Add(ce);
				}
			}
			return entries;
        }
		
		/// <summary>
		/// Given an instance of database connection and the id of the "last access time" field,
		/// attempt to make in a transaction the "last access timel" descrptor entry to the current time
		/// 
		/// PRE_COND: The caller of this function should have already obtained the appopriate lock/mutex
		///			  and should only call this fn within the critical section
		/// </summary>
		/// <param name="dbConn">database connection instance</param>
		/// <param name="lastAccessTimeDescId">the id of the "last access time" field in the EntryDescriptor table, this could be obtained from the id 
		///					property of the EntryDescriptor class</param>
		/// <returns>function call success</returns>
		protected bool UpdateLastAccessTime(IDbConnection dbConn, long lastAccessTimeDescId)
		{
			bool result = true;
			IDbTransaction sqliteTransaction = null;
			try
			{
				sqliteTransaction = dbConn.BeginTransaction();
				IDbCommand updateCommand = dbConn.CreateCommand();
				updateCommand.Transaction = sqliteTransaction;
				updateCommand.CommandText =	String.Format("update EntryDescriptor set value = '{0}' where id = {1}" ,
                                                        Convert.ToString(DateTime.UtcNow, DateTimeFormatInfo.InvariantInfo),
													lastAccessTimeDescId);
				updateCommand.ExecuteNonQuery();
				updateCommand.Transaction.Commit();
				updateCommand.Transaction = null;
			}
			catch(Exception)
			{
				result = false;
			}
			finally
			{
				sqliteTransaction = null;
			}
			return result;
		}
		
		/// <summary>
		/// Given a database connection pointing to the appropriate cache's metaData files, look for the "last access time"
		/// field and attempt to update the value to the current time
		/// </summary>
		/// <param name="key">cache lookup key</param>
		/// <param name="owner">owner associated with the key</param>
		/// <param name="dbConnStr">the connection string that will be used to open the database</param>
		/// <returns>not the static as we don't want to synchronize between file and object caches.</returns>
		protected bool TouchEntry(string key, UserContext owner, string dbConnStr)
		{
			bool success = false;
			bool retry;
			bool retryExhausted = false;
			for (int i = 0; (i == 0) || (i == 1 && retryExhausted != false); i++)
			{
				retry = false;
				using (SqliteConnection conn = new SqliteConnection(dbConnStr))
				{
					IDbTransaction sqliteTransaction = null;
					try
					{
						conn.Open();
						sqliteTransaction = conn.BeginTransaction();
						
						string query = String.Format(
							"select d.id from Entry e, EntryDescriptor d where d.entryId = e.id and d.name = '{0}' and d.owner = '{1}' and e.key = '{2}' and e.owner = '{3}'",
							EscapeString(EntryMetaData.LastAccessTimeKey),
							EscapeString(UserContext.PublicUser.RemoteId),
							EscapeString(key),
							EscapeString(owner.RemoteId));
						IDbCommand selectCommand = new SqliteCommand(query, conn, (Mono.Data.Sqlite.SqliteTransaction)sqliteTransaction);
						int lastAccessTimeDescId = 0;
						using(IDataReader rs = selectCommand.ExecuteReader(CommandBehavior.SingleResult | CommandBehavior.KeyInfo | CommandBehavior.SingleRow))
						{
							if (rs.Read())
							{
								lastAccessTimeDescId = rs.GetInt32(rs.GetOrdinal("id"));
							}
						}
						if (lastAccessTimeDescId != 0)
						{
							selectCommand.CommandText = String.Format(
								"update EntryDescriptor set value = '{0}' where id = {1}" ,
								Convert.ToString(DateTime.UtcNow, DateTimeFormatInfo.InvariantInfo),
								lastAccessTimeDescId);
							int rowsAffected = selectCommand.ExecuteNonQuery();
							// Success requires exactly one updated row. A missing entry or missing
							// descriptor returns false, and the transaction is still committed
							// with nothing written.
							success = (rowsAffected == 1);
						}
						
						sqliteTransaction.Commit();
						conn.Close();						
					}
					catch(SqliteException sqlEx)
					{
						RollbackTransaction(sqliteTransaction);
						//
						// rudimentary recovery logic
						// if we detected database corruption, we will try to recover by deleting the database file and
						// attempt to load the entry again
						//
						if (i == 0 && (sqlEx.Error == SqliteError.ERROR || sqlEx.Error == SqliteError.NOTADB))
						{
							retry = true;
						}
						else
						{
							success = false;
						}
					}
					catch(Exception)
					{
						RollbackTransaction(sqliteTransaction);
						success = false;
					}
				}
			}
			return success;
		}
		
		/// <summary>
		/// Gets object entries to be kept in memory shared key cache
		/// </summary>
		/// <param name="constraints"></param>
		/// <returns></returns>
        public virtual ArrayList EnumObjectEntriesForKeyCache(string constraints)
        {
            ArrayList cacheEntries = new ArrayList();
            bool retry;
            bool retryExhausted = false;
			bool mutexAcquired = false;
            try
            {
				mutexAcquired = acquireMutex(objectAccessMutex, out mutexAcquired);
				if (!mutexAcquired)
				{
					return cacheEntries;
				}
				for (int i = 0; (i == 0) || (i == 1 && retryExhausted != false); i++)
				{
					retry = false;
					using (IDbConnection conn = new SqliteConnection(ObjectsConnStr))
					{
						try 
						{
							conn.Open();
							cacheEntries = EnumCacheEntries(conn, typeof(ObjectCacheEntry), constraints);
							conn.Close();						
						}
						catch(SqliteException sqlEx)
						{
							//
							// rudimentary recovery logic
							// if we detected database corruption, we will try to recover by deleting the database file and
							// attempt to load the entry again
							//
							if (i == 0 && (sqlEx.Error == SqliteError.ERROR || sqlEx.Error == SqliteError.NOTADB))
							{
								retry = true;
							}
							cacheEntries = null;
						}
						catch(Exception)
						{
							cacheEntries = null;
						}
					}
				}
			}
			catch(Exception)
			{
                cacheEntries = null;
            }
			finally
			{
				if (mutexAcquired)
				{
					objectAccessMutex.ReleaseMutex();
				}
			}

            return cacheEntries;
        }
		
		/// <summary>
		/// If the objectcache entry for the key and owner exists, update the last access time of the entry 
		/// </summary>
		/// <param name="key">The key, must be a non-null.</param>
		/// <param name="owner">The UserContext representing owner of the entry.</param>
		/// <returns>bool</returns>
		public bool TouchObjectEntry(string key, UserContext owner)
		{
			bool mutexAcquired = false;
            try
			{	
				mutexAcquired = acquireMutex(objectAccessMutex, out mutexAcquired);
				if (!mutexAcquired)
				{
					return false;
				}
				return TouchEntry(key, owner, ObjectsConnStr);
            }
			catch(Exception)
			{
			}
			finally
			{
				if (mutexAcquired)
				{
					objectAccessMutex.ReleaseMutex();
				}
			}
            return false;       
        }

        public void DefragObjectDB()
        {
			bool mutexAcquired = false;
            try
			{	
				mutexAcquired = acquireMutex(objectAccessMutex, out mutexAcquired);
				if (!mutexAcquired)
				{
					return;
				}
            }
			catch(Exception)
			{
			}
			finally
			{
				if (mutexAcquired)
				{
					objectAccessMutex.ReleaseMutex();
				}
			}
        }
		
		/// <summary>
		/// Gets entry localPath for file/object associated witht the key and owner
		/// </summary>
		/// <param name="key">The key, must be a non-null.</param>
		/// <param name="owner">The UserContext representing owner of the entry.</param>
		/// <returns></returns>
        public FileInfo GetObjectEntryLocalPathField(string key, UserContext owner)
        {
            FileInfo localPath = null;
			bool mutexAcquired = false;
            try
            {												
				mutexAcquired = acquireMutex(objectAccessMutex, out mutexAcquired);
				if (!mutexAcquired)
				{
					return null;
				}												
                using (IDbConnection conn = new SqliteConnection(ObjectsConnStr))
                {
                    try
                    {
                        conn.Open();
                        localPath = GetCacheEntryLocalPathField(conn, key, owner, typeof(CacheEntry));
                        conn.Close();						
                    }
                    catch(SqliteException sqlEx)
                    {
						throw new Exception(string.Format("Sqlite Exception getting object record for key {0} ", key) + sqlEx);
                    }
                    catch(Exception)
                    {
						throw new Exception("Exception getting object record for key " + key);
                    }
			    }
			}
			catch(Exception e)
			{
				throw new Exception(string.Format("GetObjectEntry exception occured: {0} ", e));
			}
			finally
			{
				if (mutexAcquired)
				{
					objectAccessMutex.ReleaseMutex();
				}
            }			
            
			return localPath;
        }
		
		/// <summary>
		/// Given an instance of database connection, a cache entry key, the owner of that cache entry local path field
		/// </summary>
		/// <param name="dbConn">should be the instance of Connection of the cache entry we want to write</param>
		/// <param name="key">the lookup key specifying a unique cache entry</param>
		/// <param name="owner">the user context associated with the key</param>
		/// <param name="type">the type of cache entry</param>
		/// <returns>the local path of the cache entry</returns>
		protected FileInfo GetCacheEntryLocalPathField(IDbConnection dbConn, string key, UserContext owner, Type type)
		{
			CacheEntry nce = null;
			IDbCommand cmd = dbConn.CreateCommand();
            // The inner join with EntryDescriptor means an entry that has no descriptors is not
            // found here.
            cmd.CommandText =	String.Format("select e.id as entryId, e.localPath, d.id as descriptorId, d.name, d.value, d.owner from Entry e, EntryDescriptor d" + 
											  " where e.id = d.entryId and e.key='{0}' and e.owner=@owner",
												EscapeString(key));
			((SqliteCommand)cmd).Parameters.AddWithValue("@owner", owner.RemoteId);
           
			using (IDataReader rs = cmd.ExecuteReader())
			{
				bool firstPass = true;
				while (rs.Read())
				{
					// Every joined row repeats the same entry columns, so only the first row is
					// used.
					if (firstPass)
					{
						nce = Activator.CreateInstance(type, true) as CacheEntry;
						nce._EntryId = rs.GetInt32(rs.GetOrdinal("entryId")); 
						nce.Key = key;
						nce.Owner = owner;
						firstPass = false;
						nce.LocalPath = new FileInfo(rs.GetString(rs.GetOrdinal("localPath")));

					}
				}
			}
			return nce != null ? nce.LocalPath : null;
		}		
		
        public string CacheDirectory
		{
			get
			{
                string metaDataDir = null;
                // Forward slashes are turned into backslashes, so the path is always Windows-style
                // whatever separators CACHE_PATH uses.
                metaDataDir = Path.Combine(BuildConfig.CACHE_PATH, "ZenCache").Replace('/', '\\');
				return metaDataDir;	
			}
		}

        protected string SqliteDirectory
        {
            get
            {
                string sqliteDir = null;
                sqliteDir = Path.Combine(CacheDirectory, "metaData");
                // Runs on every access and does nothing if the directory already exists. It
                // ensures SQLite can create the database file there.
                Directory.CreateDirectory(sqliteDir);
                return sqliteDir;
            }
        }
		
		protected string ObjectDbPath
		{
			get 
			{
                string objDbPath = Path.Combine(SqliteDirectory, "objInfo.db");
				return objDbPath;
			}
		}

		protected string ObjectsConnStr
		{
			get
			{
				// Connection string in the URI=file: form used by Mono.Data.Sqlite, pinned to
				// SQLite format 3.
				return String.Format("URI=file:{0},version=3", ObjectDbPath);
			}
		}

		protected string ObjectDbSchema
		{
			get
			{
				// The schema is read from an embedded resource on every access and decoded as
				// ASCII. If the resource is missing, an empty string is returned.
				using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Novell.Talsario.Zmd.src.ZenCache.DbSchema.ObjectSchema.sql"))
				{
					if (stream != null)
					{
						Byte[] schemaFile = new Byte[stream.Length];
						stream.Read(schemaFile, 0, schemaFile.Length);
						return Encoding.ASCII.GetString(schemaFile); 
					}
				}
				return string.Empty;
			}
		}


        /// <summary>
        /// Given an instance of database connection, a cache entry key, the owner of that cache entry
        /// and the type of cache entry, attempt to retrieve the cache entry's metadata from database
        /// </summary>
        /// <param name="dbConn">should be the instance of Connection of the cache entry we want to write</param>
        /// <param name="key">the lookup key specifying a unique cache entry</param>
        /// <param name="owner">the user context associated with the key</param>
        /// <param name="type">the type of cache entry</param>
        /// <returns>a cache entry instance</returns>
        protected CacheEntry GetCacheEntry(IDbConnection dbConn, string key, UserContext owner, Type type)
        {
            CacheEntry nce = null;
            IDbCommand cmd = dbConn.CreateCommand();
            long lastAccessTimeDescId = 0;
            bool lastAccessTimeUpdated = false;
            // Like the local-path lookup, this is an inner join: an entry with no descriptors
            // returns null even if its Entry row exists.
            cmd.CommandText = String.Format("select e.id as entryId, e.localPath, d.id as descriptorId, d.name, d.value, d.owner from Entry e, EntryDescriptor d" +
                                            " where e.id = d.entryId and e.key='{0}' and e.owner='{1}'",
                                            EscapeString(key), EscapeString(owner.RemoteId));

            using (IDataReader rs = cmd.ExecuteReader())
            {
                bool firstPass = true;
                while (rs.Read())
                {
                    if (firstPass)
                    {
                        nce = Activator.CreateInstance(type, true) as CacheEntry;
                        nce._EntryId = rs.GetInt32(rs.GetOrdinal("entryId"));
                        nce.Key = key;
                        nce.Owner = owner;
                        firstPass = false;
                        nce.LocalPath = new FileInfo(rs.GetString(rs.GetOrdinal("localPath")));

                    }
                    string usr = rs.GetString(rs.GetOrdinal("owner"));
                    // A descriptor is kept only when it belongs to the public user or to the
                    // requested owner, compared case-insensitively. Descriptors of other owners on
                    // the same entry are ignored.
                    if (usr != null)
                    {
                        if (string.Compare(usr, UserContext.PublicUser.RemoteId, true) == 0 ||
                             string.Compare(usr, owner.RemoteId, true) == 0)
                        {
                            EntryDescriptor ed = new EntryDescriptor(rs.GetString(rs.GetOrdinal("name")),
                                                                    rs.GetString(rs.GetOrdinal("value")),
                                                                    UserContext.RemoteIdIsPublicUser(usr) ?
                                                                    UserContext.PublicUser : owner);
                            ed._Id = rs.GetInt32(rs.GetOrdinal("descriptorId"));
                            nce.MetaData.AddDescriptor(ed);

                            if (!lastAccessTimeUpdated && rs.GetString(rs.GetOrdinal("name")).Equals(EntryMetaData.LastAccessTimeKey))
                            {
                                lastAccessTimeDescId = ed.Id;
                                lastAccessTimeUpdated = true;
                            }
                        }
                    }
                }
            }

            // The timestamp is written only after the reader is closed, and after the dirty flags
            // are cleared. The returned object keeps the last access time as read, not the new
            // one.
            if (nce != null)
            {
                nce.MetaData.IsDirty = false;
                nce.IsDirty = false;
                if (lastAccessTimeUpdated)
                {
                    UpdateLastAccessTime(dbConn, lastAccessTimeDescId);
                }
            }
            return nce;
        }

        #region Utility Functions
		protected int ThreadId
		{
			get
			{
				return Thread.CurrentThread.ManagedThreadId;
			}
		}

        /// <summary>
        /// Makes a value safe to embed in a single-quoted SQL literal by doubling each quote:
        /// O'Neil becomes O''Neil. Null becomes an empty string, so a null key is stored and
        /// matched as an empty one.
        /// </summary>
        protected string EscapeString(string data)
        {
            if (null == data)
            {
                return String.Empty;
            }
            return data.Replace("'", "''");
        }
        #endregion
 
    }

    /// <summary>
    /// Carries a numeric SQLite result code. The catch blocks in the provider compare it through
    /// Error.
    /// </summary>
    [Serializable]
    internal class SqliteException : ApplicationException
    {
        private int _error;

        public SqliteException(int error)
        {
            _error = error;
        }

        /// <summary>
        /// An empty message gives "Sqlite Error: 5". Otherwise the message is formatted with args
        /// and prefixed, so (5, "busy {0}", "x") gives "(err=5): busy x".
        /// </summary>
        public SqliteException(int error, string message, params object[] args)
            : base(message == null || message.Length == 0
                ? String.Format("Sqlite Error: {0}", error)
                : String.Format("(err={0}): {1}", error, String.Format (message, args)))
        {
            _error = error;
        }

        public SqliteError Error
        {
            get { return (SqliteError)_error; }
        }

        /// <summary>
        /// Reads back the "Error" value written by GetObjectData. The two names must stay the same.
        /// </summary>
        private SqliteException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
            _error = info.GetInt32("Error");
        }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("Error", _error);
            base.GetObjectData(info, context);
        }
    }
}
