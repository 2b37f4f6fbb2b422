/*
 * Set built on a Dictionary whose values are always null. Uniqueness follows the dictionary key
 * comparer, default or supplied. Enumeration returns the keys in Dictionary order.
 */
using System.Collections;
using System.Collections.Generic;

namespace HelmMigrator.Helm3Dumpers
{
	public class Set<T> : IEnumerable<T>
	{
		private Dictionary<T, object> objects;
		
		public Set()
		{
			objects = new Dictionary<T, object>();
		}

		public Set(IEqualityComparer<T> comparer)
		{
			objects = new Dictionary<T, object>(comparer);
		}

		/// <summary>
		/// Values go through Add, so duplicates in the input are dropped silently.
		/// </summary>
		public Set(IEnumerable<T> values) : this()
		{
			AddRange(values);
		}

		public Set(IEnumerable<T> values, IEqualityComparer<T> comparer) : this(comparer)
		{
			AddRange(values);
		}

		/// <summary>
		/// Returns false on a duplicate and keeps the element already stored.
		/// </summary>
		public bool Add(T value)
		{
			if (objects.ContainsKey(value))
			{
				return false;
			}
			else
			{
				objects.Add(value, null);
				return true;
			}
		}

		public void AddRange(IEnumerable<T> values)
		{
			foreach (T value in values)
			{
				Add(value);
			}
		}

		public bool Remove(T value)
		{
			return objects.Remove(value);
		}

		public bool Contains(T value)
		{
			return objects.ContainsKey(value);
		}

		public int Count
		{
			get { return objects.Count; }
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return objects.Keys.GetEnumerator();
		}

		IEnumerator<T> IEnumerable<T>.GetEnumerator()
		{
			return objects.Keys.GetEnumerator();
		}

		/// <summary>
		/// Copies through the key enumerator into a List, then into a new array.
		/// </summary>
		public T[] ToArray()
		{
			List<T> list = new List<T>(this);
			return list.ToArray();
		}
	}
}
