using System;
using System.Collections.Generic;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	/// <summary>
	/// An unordered collection that holds each item once; adding an item already held does nothing.
	/// </summary>
	internal class Set<T>
	{
		private Dictionary<T, bool> items = new Dictionary<T, bool>();

		public int Count
		{
			get { return items.Count; }
		}

		public void Add(T item)
		{
			items[item] = true;
		}

		public void AddRange(Set<T> other)
		{
			foreach (T item in other.items.Keys)
			{
				Add(item);
			}
		}

		public bool Remove(T item)
		{
			return items.Remove(item);
		}

		public bool Contains(T item)
		{
			return items.ContainsKey(item);
		}

		public void CopyTo(T[] array, int index)
		{
			items.Keys.CopyTo(array, index);
		}
	}
}
