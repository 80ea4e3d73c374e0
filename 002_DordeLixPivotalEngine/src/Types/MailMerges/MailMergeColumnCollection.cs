/*
 * Abstract, read-only collection of mail merge columns, reachable by position, by alias or by
 * enumeration. The indexer and both enumerator forms forward to internal abstract members, so a
 * subclass supplies the storage and lookup.
 */
using System.Collections.Generic;
using System.Collections;

using DordeLix.Pivotal.Engine.DataServices;


namespace DordeLix.Pivotal.Engine.Types.MailMerges
{
	public abstract class MailMergeColumnCollection : IEnumerable<MailMergeColumn>
	{
		public MailMergeColumn this[int index]
		{
			get
			{
				return GetAt(index);
			}
		}

		public abstract MailMergeColumn ItemByAlias(string aliasName);

		public abstract int Count
		{ get; }

		internal abstract MailMergeColumn GetAt(int index);
		internal abstract IEnumerator<MailMergeColumn> GetMailMergeColumnEnumerator();

		#region IEnumerable<MailMergeColumn> Members

		/// <summary>
		/// Both the generic and non-generic enumerators come from the same subclass method, so they
		/// yield the same sequence.
		/// </summary>
		IEnumerator<MailMergeColumn> IEnumerable<MailMergeColumn>.GetEnumerator()
		{
			return GetMailMergeColumnEnumerator();
		}

		#endregion

		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetMailMergeColumnEnumerator();
		}

		#endregion

		internal MailMergeColumnCollection()
		{
		}
	}
}
