/*
 * Declares the cache interface: objects stored and fetched by key and owning UserContext, batch
 * deletion that reports which pairs were removed, enumeration of objects or their metadata by
 * constraint string, and credentials kept per URI prefix and authentication type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	public interface IZenCache
	{
		void AddCredentials(Uri uriPrefix, String authType, NetworkCredential credentials);
		
		bool DeleteObject(String key, UserContext owner);
		
		bool DeleteObjects(List<KeyValuePair<string, UserContext>> keyOwnerPairs, out List<KeyValuePair<string, UserContext>> deletedEntries);
		
		ICollection EnumerateObjects(String constraints);

		ICollection EnumerateObjectsMetaData(String constraints);
		
		NetworkCredential GetCredential(Uri uri, String authType);
		
		ObjectCacheEntry GetObject(String key, UserContext owner);
		
		Object InitializeLifetimeService();
		
		ObjectCacheEntry PutObject(ObjectCacheEntry entry);
		
		ObjectCacheEntry PutObject(String key, UserContext owner, Object data);
		
		void RemoveCredentials(Uri uriPrefix, String authType);

		void setUpdateObjectTimeStampFlag(bool flag);
		
		bool TouchObject(String key, UserContext owner);
	}
	
	public enum Platforms
	{
		/// <summary>
		/// Numbering starts at 1, so zero matches no member.
		/// </summary>
		LINUX=1,
		WINDOWS=2
	}
}
