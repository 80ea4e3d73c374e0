using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace DordeLix.Pivotal.Engine.Types
{
	/// <summary>
	/// 	Provides common functionality for all Metadata Collection types.
	/// 	Parameterized with a generic type, TMetadata, the MDC base
	/// 	class provides functions for containts, counting, geting items, etc.
	/// 	The provides subset function invokes a generic constructor and is returned
	/// 	by the overriden single parameter virtul "BuildSubset" function<br></br><br></br>
	/// 	Functionality, such as for the various ways to subset the data should be
	/// 	performed at a higher level if need be.
	/// </summary>
	[Serializable]
	public abstract class MetadataCollectionBase<T> : IMetadataCollection, IEnumerable<T>
		where T : IMetadataItem
	{
		/// <summary>
		/// Not serialized; it is reassigned after load through GetUserProfileDelegate.
		/// </summary>
		[NonSerialized]
		private GetUserProfile m_getUserProfile;

		/// <summary>
		/// Both maps hold the same items, and AddItem keeps them in step. Enumeration and the int
		/// indexer follow the sorted name order, not insertion order.
		/// </summary>
		private SortedList<String, T> m_nameMap = new SortedList<String, T>();
		private Dictionary<Id, T> m_idMap = new Dictionary<Id, T>();

		#region Interface

		/// <summary>
		/// This is the virtual function which is returned by all derived classes, but
		/// they may substitute their own types (via the override modifier) that will
		/// be returned. We have to make this function public by having it derive from
		/// ICollection
		/// </summary>
		/// <returns>Subset of collection</returns>
		protected virtual IMetadataCollection BuildSubset(ICollection<Id> itemIds)
		{
			// Needs a parameterless constructor, public or not, on the concrete type. Without one
			// GetConstructor returns null and the Invoke call throws. Otherwise it yields an empty
			// collection of the same derived type.
			var newCollection =
				(MetadataCollectionBase<T>)GetType().GetConstructor(
															   BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
															   System.Type.EmptyTypes, null).Invoke(null);
			PopulateSubset(newCollection, itemIds);
			return newCollection;
		}

		/// <summary>
		/// This fucntion takes the newly created collection and the list of item ids. It
		/// then cycles through the list, adding the matching items from this collection to
		/// the new collection.
		/// </summary>
		/// <param name="newCollection"></param>
		/// <param name="itemIds"></param>
		protected virtual void PopulateSubset(MetadataCollectionBase<T> newCollection, ICollection<Id> itemIds)
		{
			// validate input
			if (newCollection == null)
			{
				throw new ArgumentNullException("newCollection");
			}

			if (itemIds == null)
			{
				throw new ArgumentNullException("itemIds");
			}

			// add items
			foreach (Id currId in itemIds)
			{
				// Ids not in this collection are skipped silently, so the subset can be smaller
				// than itemIds.
				if (Contains(currId))
				{
					newCollection.AddItem(this[currId]);
				}
			}
		}

		/// <summary>
		/// Used to add an item. It updates both maps
		/// </summary>
		/// <param name="item">Item to add</param>
		protected virtual void AddItem(T item)
		{
			// Assigning by key overwrites. A duplicate name or id replaces the earlier entry in
			// that map only, so the two maps can then differ in count.
			m_nameMap[item.Name] = item;
			m_idMap[item.Id] = item;
		}
		#endregion
		#region ICollection Implementation

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Required in order to support the collection interface. <br></br>
		/// We don't provide copyTo as we don't want to alter the collection and
		/// don't support add or remmove.
		/// </summary>
		public virtual IEnumerator<T> GetEnumerator()
		{
			return m_nameMap.Values.GetEnumerator();
		}
		#endregion
		#region IMetadataCollection Implementation
		IMetadataItem IMetadataCollection.GetMetadataItem(String name)
		{
			return GetMetadataItem(name);
		}
		IMetadataItem IMetadataCollection.GetMetadataItem(Id id)
		{
			return GetMetadataItem(id);
		}
		Type IMetadataCollection.MetadataType
		{
			get { return MetadataType; }
		}
		IMetadataCollection IMetadataCollection.BuildSubset(ICollection<Id> itemIds)
		{
			return BuildSubset(itemIds);
		}

		GetUserProfile IMetadataCollection.GetUserProfileDelegate
		{
			set { GetUserProfileDelegate = value; }
		}
		#endregion
		#region Properties

		/// <summary>
		/// Returns indexer (zero based) for accessing the item. Works like the System.Collections <br></br>
		/// we can't override the "this" property so must provide GetItem. We don't support
		/// setting.
		/// </summary>
		/// <param name="name">name of enitiyt </param>
		protected virtual IMetadataItem GetMetadataItem(String name)
		{
			// Throws KeyNotFoundException for an unknown name; use Contains first.
			return m_nameMap[name];
		}
		/// <summary>
		/// The GetItem version of the index by name feature. Must be done this way as we
		/// can't return multiple types from the "this" property -- we'd get a compiler error.
		/// </summary>
		protected virtual IMetadataItem GetMetadataItem(Id id)
		{
			return m_idMap[id];
		}
		/// <summary>
		/// We must have the MetadataType, which is the {MetadataBase
		/// derived} type of the items contained in this collection.
		/// </summary>
		protected virtual Type MetadataType
		{
			get { return typeof (T); }
		}



		/// <summary>
		/// Can be used by derived classes to support Index Property.
		/// </summary>
		public virtual int Count
		{
			get { return m_nameMap.Count; }
		}

		/// <summary>
		/// Returns indexer (zero based) for accessing the item.
		/// </summary>
		public virtual T this[int index]
		{
			get { return m_nameMap.Values[index]; }
		}

		/// <summary>
		/// Returns indexer by name
		/// </summary>
		public virtual T this[String name]
		{
			get { return m_nameMap[name]; }
		}

		/// <summary>
		/// Returns indexer by Id
		/// </summary>
		public virtual T this[Id id]
		{
			get { return m_idMap[id]; }
		}

		protected virtual GetUserProfile GetUserProfileDelegate
		{
			get { return m_getUserProfile; }
			set
			{
				m_getUserProfile = value;
				// Only MetadataBase-derived items carry a delegate. Items already present get it
				// here; items added later do not get it from this setter.
				if (typeof (T).IsSubclassOf(typeof (MetadataBase)))
				{
					foreach (T item in m_idMap.Values)
					{
						((MetadataBase)(Object)item).GetUserProfileDelegate = m_getUserProfile;
					}
				}
			}
		}
		#endregion
		#region Contains

		/// <summary>
		/// Checks for enitity name in member collection.
		/// </summary>
		/// <param name="item">Item to chcek</param>
		/// <returns>True if found</returns>
		public bool Contains(T item)
		{
			// Matches by Id only, so a different item with the same Id counts as contained.
			return m_idMap.ContainsKey(item.Id);
		}

		/// <summary>
		/// Checks for enitity name in member collection.
		/// </summary>
		/// <param name="name">Name of entity</param>
		/// <returns>True if found</returns>
		public bool Contains(String name)
		{
			return m_nameMap.ContainsKey(name);
		}

		/// <summary>
		/// Checks for enitity id in member collection
		/// </summary>
		/// <param name="id">Id of entity</param>
		/// <returns>True if found</returns>
		public bool Contains(Id id)
		{
			return m_idMap.ContainsKey(id);
		}
		#endregion
	}
}
