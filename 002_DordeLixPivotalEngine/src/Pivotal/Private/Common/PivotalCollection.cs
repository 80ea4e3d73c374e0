using System;
using System.Collections.Generic;
using Pivotal.Core;
using DordeLix.Pivotal.Engine;

namespace Pivotal.Private.Common
{
	#region PivotalCollection<T>
	/// <summary>Defines a Pivotal collection whose values can be accessed by an Id, a name, or by index.</summary>
	/// <typeparam name="T">Type of object in the collection.</typeparam>
	internal class PivotalCollection<T> : System.Collections.Generic.IEnumerable<T>
	{
		#region Constructors and Statics
		/// <summary>Creates an instance of a Pivotal Collection.</summary>
		internal PivotalCollection()
			: this((IEqualityComparer<string>)null)
		{
		}

		/// <summary>Creates an instance of a Pivotal Collection with a specified string comparer for derived building of string hash table.</summary>
		/// <param name="comparer">The comparer to be used when building the hash table of strings.</param>
		internal PivotalCollection(IEqualityComparer<string> comparer)
		{
			m_items = new System.Collections.Generic.List<T>();
			m_name2index = new Dictionary<string, int>(comparer);
			m_id2index = new Dictionary<Id, int>();
		}

		/// <summary>Creates an instance of a Pivotal Collection with specified initial capacity.</summary>
		/// <param name="itemCount">The number of items in the collection.</param>
		internal PivotalCollection(int itemCount)
			: this(itemCount, (IEqualityComparer<string>)null)
		{
			//this constructor is exposed in order to optimize the deserialization of collections
			//for the size of each collection to be known in advance (typical) so that the collection doesn't have to resize dynamically as objects are being added
		}

		/// <summary>Creates an instance of a Pivotal Collection with specified initial capacity.</summary>
		/// <param name="itemCount">The number of items in the collection.</param>
		/// <param name="comparer">The comparer to be used when building the hash table of strings.</param>
		internal PivotalCollection(int itemCount, IEqualityComparer<string> comparer)
		{
			//this constructor is exposed in order to optimize the deserialization of collections
			//for the size of each collection to be known in advance (typical) so that the collection doesn't have to resize dynamically as objects are being added
			m_items = new System.Collections.Generic.List<T>(itemCount);
			m_name2index = new Dictionary<string, int>(itemCount, comparer);
			m_id2index = new Dictionary<Id, int>(itemCount);
		}
		#endregion

		#region Public methods
		/// <summary>Adds an collection itewm with corresponding string name and Id identifiers.</summary>
		/// <param name="item">The item to be added.</param>
		/// <param name="name">The item's name by which it will be able to be retrieved.</param>
		/// <param name="id">The item's Id by which it will be able to be retrieved.</param>
		internal void Add(T item, string name, Id id)
		{
			m_items.Add(item);
			int index = (m_items.Count - 1);
			// If the name or id is a duplicate, the item has already been appended to m_items, and
			// for a duplicate id the name entry has already been added too, so the three
			// structures fall out of sync.
			m_name2index.Add(name, index);
			m_id2index.Add(id, index);
		}

		internal bool Contains(Id id)
		{
			return (m_id2index.ContainsKey(id));
		}

		internal bool Contains(string name)
		{
			return (m_name2index.ContainsKey(name));
		}
		#endregion

		#region Properties
		public int Count
		{
			get
			{
				return (m_items.Count);
			}
		}
		#endregion

		#region Indexers

		public T this[int index]
		{
			get
			{
				if (index < 0 || index >= m_items.Count)
					throw new System.ArgumentOutOfRangeException("index");
				return (m_items[index]);
			}
		}

		public T this[Id id]
		{
			get
			{
				if (id == null)
					throw new System.ArgumentNullException("id");
				int index;
				if (!m_id2index.TryGetValue(id, out index))
					throw new System.ArgumentException(CoreResource.ItemIdNotFound, "id");
				return (m_items[index]);
			}
		}

		public T this[String name]
		{
			get
			{
				// Names that look like an id hex string are rejected, so callers must use the Id
				// indexer for those.
				if (Id.IsIdHexString(name))
					throw new System.ArgumentException(CoreResource.NameMustBeName, "name");
				int index;
				if (!m_name2index.TryGetValue(name, out index))
					throw new System.ArgumentException(CoreResource.ItemNameNotFound, "name");
				return (m_items[index]);
			}
		}

		/// <summary>
		/// Returns default(T) when the id is missing instead of throwing; a null id still throws.
		/// </summary>
		public T TryGetValue(Id id)
		{
			if (id == null)
				throw new System.ArgumentNullException("id");
			int index;
			if (m_id2index.TryGetValue(id, out index))
				return (m_items[index]);
			else
				return (default(T));
		}

		#endregion

		#region IEnumerable<T> Members

		public IEnumerator<T> GetEnumerator()
		{
			return (m_items.GetEnumerator());
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return (m_items.GetEnumerator());
		}

		#endregion

		#region Private member variables
		private System.Collections.Generic.List<T> m_items;
		private Dictionary<string, int> m_name2index;
		private Dictionary<Id, int> m_id2index;
		#endregion
	}
	#endregion PivotalCollection<T>
}
