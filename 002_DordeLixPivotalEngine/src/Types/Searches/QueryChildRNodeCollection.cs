/*
 * Presents the engine's ChildRNodeList as a typed IList<QueryChildRNode> and stores no items
 * itself. Writes pass each item's InternalNode to the list, and reads wrap stored nodes back
 * through QueryChildRNode.CreateConcrete.
 */
using System;
using System.Collections;
using System.Collections.Generic;


namespace DordeLix.Pivotal.Engine.Types.Searches
{
	public class QueryChildRNodeCollection : IList<QueryChildRNode>
	{
		#region QueryChildRNodeCollection implementation
		private global::Pivotal.Private.Common.ChildRNodeList m_collection;
		private QueryChildRNodeCollection() { }
		private QueryChildRNodeCollection(global::Pivotal.Private.Common.ChildRNodeList collection) { m_collection = collection; }
		/// <summary>
		/// Returns null for a null list, so callers must check the result rather than expect an
		/// empty collection.
		/// </summary>
		internal static QueryChildRNodeCollection Create(global::Pivotal.Private.Common.ChildRNodeList collection)
		{
			if (collection == null) { return null; }
			return new QueryChildRNodeCollection(collection);
		}
		#endregion

		#region Internal interface
		/// <summary>
		/// Setting this repoints every later operation at the new list.
		/// </summary>
		internal global::Pivotal.Private.Common.ChildRNodeList ChildNodes
		{
			get { return m_collection; }
			set { m_collection = value; }
		}
		#endregion
	
		#region IList< QueryChildRNode > implementation
		/// <summary>
		/// Null items are never stored: IndexOf gives -1, Contains and Remove give false, and
		/// Insert, Add and the indexer setter do nothing.
		/// </summary>
		public int IndexOf(QueryChildRNode item) { return (item == null) ? -1 : m_collection.IndexOf(item.InternalNode); }
		public void Insert(int index, QueryChildRNode item) { if (item != null) { m_collection.Insert(index, item.InternalNode); } }
		public void RemoveAt(int index) { m_collection.RemoveAt(index); }
		public QueryChildRNode this[int index]
		{
			// Stored nodes are cast to QueryChildRNodeInternal before wrapping, so the list is
			// expected to hold only that type.
			get { return QueryChildRNode.CreateConcrete((QueryChildRNodeInternal) m_collection[index]); }
			set { if (value != null) { m_collection[index] = value.InternalNode; } }
		}
		#endregion

		#region ICollection< QueryChildRNode > implementation
		public void Add(QueryChildRNode item) { if (item != null) { m_collection.Add(item.InternalNode); } }
		public void Clear() { m_collection.Clear(); }
		public bool Contains(QueryChildRNode item) { return (item == null) ? false : m_collection.Contains(item.InternalNode); }
		public void CopyTo(QueryChildRNode[] array, int arrayIndex)
		{
			// Copies through the indexer with no bounds check of its own. With Count 3 and
			// arrayIndex 2 it writes slots 2 to 4, so the array needs length 5 or more or the
			// array access throws.
			for (int i = 0; i < Count; i++) { array[arrayIndex + i] = this[i]; }
		}
		public int Count { get { return m_collection.Count; } }
		public bool IsReadOnly { get { return m_collection.IsReadOnly; } }
		public bool Remove(QueryChildRNode item) { return (item == null) ? false : m_collection.Remove(item.InternalNode); }
		#endregion

		#region IEnumerable< QueryChildRNode > implementation
		/// <summary>
		/// Both enumerator forms build the same wrapper, so generic and non-generic loops see the
		/// same items.
		/// </summary>
		public IEnumerator< QueryChildRNode > GetEnumerator() { return new global::Pivotal.Private.Common.GenericWrapperEnumerator<QueryChildRNode, QueryChildRNodeInternal>(QueryChildRNode.CreateConcrete, m_collection.GetEnumerator()); }
		#endregion

		#region IEnumerable implementation
		IEnumerator IEnumerable.GetEnumerator() { return new global::Pivotal.Private.Common.GenericWrapperEnumerator<QueryChildRNode, QueryChildRNodeInternal>(QueryChildRNode.CreateConcrete, m_collection.GetEnumerator()); }
		#endregion
	}
}
