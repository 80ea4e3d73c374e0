using System;
using System.Collections.Generic;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;

namespace Pivotal.Private.Common
{
	#region MetaItemDictionary<TMetaItem>
	/// <summary>
	/// Defines the dictionary class for MetadataItem objects.
	/// </summary>
	/// <typeparam name="TMetaItem">
	/// The Type of MetadataItem stored in this dictionary.
	/// </typeparam>
	/// <remarks>
	/// <para>This dictionary is optimized for retrieval by Id and by Name.</para>
	/// <para>All items are required to have Id and Name value.</para>
	/// </remarks>
	internal class MetaItemDictionary<TMetaItem> : ICollection<TMetaItem>
		where TMetaItem : IMetadataItem
	{
		#region MetaIdKeyedCollection<TItem>
		/// <summary>
		/// Defines the Id-keyed dictionary collection to be used by the MetaItemDictionary.
		/// </summary>
		/// <typeparam name="TItem">
		/// The Type of MetadataItem stored in this dictionary.
		/// </typeparam>
		private class MetaIdKeyedCollection<TItem> : System.Collections.ObjectModel.KeyedCollection<Id, TItem>
			where TItem : IMetadataItem
		{
			#region KeyedCollection<Id,TItem> Methods
			protected override Id GetKeyForItem(TItem item)
			{
				return (item.Id);
			}
			#endregion
		}
		#endregion MetaIdKeyedCollection<TItem>

		#region MetaNameKeyedCollection<TItem>
		/// <summary>
		/// Defines the Name-keyed dictionary collection to be used by the MetaItemDictionary.
		/// </summary>
		/// <typeparam name="TItem">
		/// The Type of MetadataItem stored in this dictionary.
		/// </typeparam>
		private class MetaNameKeyedCollection<TItem> : System.Collections.ObjectModel.KeyedCollection<string, TItem>
			where TItem : IMetadataItem
		{
			#region Constructors and Statics
			internal MetaNameKeyedCollection(StringComparer comparer)
				: base(comparer)
			{
			}
			#endregion

			#region KeyedCollection<string,TItem> Methods
			protected override String GetKeyForItem(TItem item)
			{
				return (item.Name);
			}
			#endregion
		}
		#endregion MetaNameKeyedCollection<TItem>

		#region Constructors and Statics
		/// <summary>
		/// Creates a new instance of a dictionary with default comparison of names for hashing.
		/// </summary>
		internal MetaItemDictionary()
			: this(StringComparer.Ordinal)
		{
		}

		/// <summary>
		/// Creates a new instance of a dictionary with custom comparison of names for hashing.
		/// </summary>
		/// <param name="comparer">An instance of a StringComparer to use for comparison of names for hashing.</param>
		internal MetaItemDictionary(StringComparer comparer)
		{
			m_itemsById = new MetaIdKeyedCollection<TMetaItem>();
			m_itemsByName = new MetaNameKeyedCollection<TMetaItem>(comparer);
		}
		#endregion

		#region Methods
		internal bool Contains(Id id)
		{
			return (m_itemsById.Contains(id));
		}

		internal bool Contains(String name)
		{
			return (m_itemsByName.Contains(name));
		}
		#endregion

		#region Indexers
		internal TMetaItem this[Id id]
		{
			get
			{
				return (m_itemsById[id]);
			}
		}

		internal TMetaItem this[String name]
		{
			get
			{
				return (m_itemsByName[name]);
			}
		}
		#endregion

		#region ICollection<TMetaItem> Methods
		/// <summary>
		/// When an Id is a duplicate, the first Add throws before the name index changes, so the
		/// two collections stay in sync. A duplicate name, however, throws after the Id insert has
		/// already happened.
		/// </summary>
		public void Add(TMetaItem item)
		{
			// Insert it into Id dictionary first in case duplicate Id is added.
			m_itemsById.Add(item);
			m_itemsByName.Add(item);
		}

		public void Clear()
		{
			m_itemsById.Clear();
			m_itemsByName.Clear();
		}

		/// <summary>
		/// Returns true only if the item is present under both its Id and its Name.
		/// </summary>
		public bool Contains(TMetaItem item)
		{
			bool inIds = m_itemsById.Contains(item);
			bool inNames = m_itemsByName.Contains(item);
			return (inIds && inNames);
		}

		/// <summary>
		/// Copying, Count and enumeration all use the Id collection, which keeps insertion order.
		/// </summary>
		public void CopyTo(TMetaItem[] array, int arrayIndex)
		{
			m_itemsById.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get
			{
				return (m_itemsById.Count);
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return (false);
			}
		}

		/// <summary>
		/// Always tries both removals, even when the first one fails.
		/// </summary>
		public bool Remove(TMetaItem item)
		{
			bool removedFromIds = m_itemsById.Remove(item);
			bool removedFromNames = m_itemsByName.Remove(item);
			return (removedFromIds && removedFromNames);
		}
		#endregion

		#region IEnumerable<TMetaItem> Methods
		public System.Collections.Generic.IEnumerator<TMetaItem> GetEnumerator()
		{
			return (m_itemsById.GetEnumerator());
		}
		#endregion

		#region IEnumerable Methods
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return (m_itemsById.GetEnumerator());
		}
		#endregion

		#region Private member variables
		private MetaIdKeyedCollection<TMetaItem> m_itemsById;
		private MetaNameKeyedCollection<TMetaItem> m_itemsByName;
		#endregion
	}
	#endregion MetaItemDictionary<TMetaItem>
}
