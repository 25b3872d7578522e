/*
 * Declares storage operations for object cache entries keyed by a string plus an owning
 * UserContext: get, put, delete one or many, enumerate by constraint string, and touch.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	interface IEntryInfoProvider
	{
		ObjectCacheEntry GetObjectEntry(String key, UserContext owner);
		
		bool PutObjectEntry(ref ObjectCacheEntry entry);
		
		bool DeleteObjectEntry(String key, UserContext owner);
		
		bool DeleteObjectEntries(List<KeyValuePair<string, UserContext>> keyOwnerPairs, out List<KeyValuePair<string, UserContext>> deletedEntries);
		
		ArrayList EnumObjectEntries(String constraints);
		
		ArrayList EnumObjectEntriesForKeyCache(String constraints);
		
		bool TouchObjectEntry(String key, UserContext owner);
	}
}
