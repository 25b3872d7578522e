/*
 * Collects, by reflection, the types reachable from an object graph, and gets a temporary file
 * path with retries. GetTypes seeds InternalGetTypes with one Hashtable keyed by Type, which is
 * shared through the whole recursion so that each type is expanded only once. InternalGetTypes
 * descends into list items, dictionary keys and values, other collection elements, or else public
 * instance fields and properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	/// <summary>
	/// Utility class containing misc methods
	/// </summary>
	public sealed class Util
	{
		public static bool Is64BitOperatingSystem()
		{
			// IntPtr.Size is 8 in a 64-bit process, so this reports the pointer width of the
			// running process.
			if (IntPtr.Size == 8) {  return true; }
			return false;
		}

		internal static Type[] GetTypes(object o)
		{
			// Stays empty when o is null, since nothing is collected then.
			Type[] types = new Type[0];

			Set<Type> resultTypes = InternalGetTypes(o, new Hashtable());


			if(resultTypes != null && resultTypes.Count > 0)
			{
				// The root type is removed and put back at index 0, so callers find it first.
				Type rootObjectType = o.GetType();
				resultTypes.Remove(rootObjectType);

				types = new Type[resultTypes.Count + 1];

				types[0] = rootObjectType;

				resultTypes.CopyTo(types, 1);
			}

			return types;
		}

		private static Set<Type> InternalGetTypes(object o, Hashtable existingItems)
		{
			Set<Type> resultType = new Set<Type>();

			// The check is on the type, so a second object of an already-seen type is not walked,
			// which also ends cycles.
			if(o != null && existingItems != null && !existingItems.ContainsKey(o.GetType()))
			{
				resultType.Add(o.GetType());
				existingItems.Add(o.GetType(), "true");

				if(o is IList)
				{
					IList list = o as IList;

					foreach(object o2 in list)
					{
						resultType.AddRange(InternalGetTypes(o2, existingItems));
					}
				}
				else if(o is IDictionary)
				{
					IDictionary dic = o as IDictionary;

					foreach(object key in dic.Keys)
					{
						resultType.AddRange(InternalGetTypes(key, existingItems));
					}

					foreach(object val in dic.Values)
					{
						resultType.AddRange(InternalGetTypes(val, existingItems));
					}
				}
				else if(o is ICollection)
				{
					ICollection o2List = o as ICollection;
					
					if(o2List.Count > 0)
					{
						Array objs = new object[o2List.Count];

						o2List.CopyTo(objs, 0);
						
						foreach(object o2 in objs)
						{
							resultType.AddRange(InternalGetTypes(o2, existingItems));
						}

					}
				}
				else 
				{
					Type objType = o.GetType();
					
					FieldInfo[] fieldInfos = objType.GetFields(BindingFlags.Instance | BindingFlags.Public);

					foreach(FieldInfo fieldInfo in fieldInfos)
					{
						resultType.AddRange(InternalGetTypes(fieldInfo.GetValue(o), existingItems));
					}

					PropertyInfo[] propInfos = objType.GetProperties(BindingFlags.Instance | BindingFlags.Public);

					foreach(PropertyInfo propInfo in propInfos)
					{
						// Properties whose declared type is already collected are skipped without
						// calling their getter.
						if(!resultType.Contains(propInfo.PropertyType))
						{
							object val = null;

							try
							{
								val = propInfo.GetValue(o, null);
							}
							catch(Exception)
							{
								// A getter that throws is retried as an indexer with index 0; if
								// that fails too, val stays null and the declared property type is
								// recorded instead.
								try
								{
									object[] passObjs = new object[1];

									passObjs[0] = 0;

									val = propInfo.GetValue(o, passObjs);
								}
								catch(Exception)
								{
									// Just eat it..
								}
							}

							if(val != null)
							{
								resultType.AddRange(InternalGetTypes(val, existingItems));
							}
							else
							{
								resultType.Add(propInfo.PropertyType);
							}
						}
					}
				}
			}

			return resultType;
		}

		public static string GetUniqueTempFilePath()
		{
			string filePath = null;

			// Up to three attempts; an IOException only moves on to the next try, and null is
			// returned if all fail.
			for (int index = 0; index < 3; index++)
			{
				try
				{
					filePath = Path.GetTempFileName();

					if (!string.IsNullOrEmpty(filePath))
					{
						break;
					}
				}
				catch (IOException)
				{
				}
			}

			return filePath;
		}
	}   // END Class
}
