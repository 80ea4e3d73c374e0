/*
 * Describes one column of a mail merge: its database column, alias, Word alias, join path,
 * current-user flag and sort settings. Each public read-only property forwards to an internal
 * abstract getter, so every value comes from a subclass.
 */
using System.Collections.Generic;

using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.DataServices;


namespace DordeLix.Pivotal.Engine.Types.MailMerges
{
	public abstract class MailMergeColumn
	{
		#region Abstracts

		internal abstract Database.Column GetColumn();

		internal abstract string GetAlias();
		internal abstract string GetWordAlias();

		internal abstract IList<Database.Column> GetJoinPath();
		internal abstract bool GetIsCurrentUser();
		internal abstract int GetSortIndex();
		internal abstract SortDirection GetSortDirection();

		#endregion

		/// <summary>
		/// Being internal, this lets only this assembly define subclasses, while outside callers
		/// can still read the public properties.
		/// </summary>
		internal MailMergeColumn()
		{
		}

		public Database.Column Column
		{
			get
			{
				return GetColumn();
			}
		}

		public string Alias
		{
			get
			{
				return GetAlias();
			}
		}

		public string WordAlias
		{
			get
			{
				return GetWordAlias();
			}
		}

		public IList<Database.Column> JoinPath
		{
			get
			{
				return GetJoinPath();
			}
		}

		public bool IsCurrentUser
		{
			get
			{
				return GetIsCurrentUser();
			}
		}

		public int SortIndex
		{
			get
			{
				return GetSortIndex();
			}
		}

		public SortDirection SortDirection
		{
			get
			{
				return GetSortDirection();
			}
		}

	}
}
