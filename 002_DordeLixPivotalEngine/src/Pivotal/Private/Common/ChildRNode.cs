/*
 * Links a child node to a column of the table its root node refers to, or of a table reached from
 * it through a chain of joins, and stores that link as two Ids and one join string. The join path
 * is a flat list of columns taken in pairs, and each pair is one equality join. BuildJoinString
 * turns the path into aliases and conditions, and ExtractJoinPathFromJoinString, JoinCondition and
 * GetTableFromAlias parse such a string back into columns. On load, LoadIds must run before
 * LoadStrings, because ProcessJoinString looks up the column by the Id that LoadIds stored.
 * ExceptionHelper, in the same file, reapplies an exception's serialized state to the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;
using Pivotal.Core;
using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types;

namespace Pivotal.Private.Common
{
	#region ChildRNode
	/// <summary>Defines the base class of a child node of an RNode.  Child nodes represent columns in tables to which an RNode refers.</summary>
	internal abstract class ChildRNode : RNodeBase
	{
		/// <summary>
		/// Separates the alias prefix from the condition clause in a join string. Its surrounding
		/// spaces are part of the marker, and parsing finds it with an ordinal search.
		/// </summary>
		internal const string SQL_DELIM = " __SQL_DELIM__ ";
		/// <summary>
		/// Marks an alias built from a table Id; GetTableFromAlias treats an alias without it as a
		/// plain table name.
		/// </summary>
		private const string TTID = "TTID_";
		#region Private member variables
		private RNodeBase m_parent;
		private DordeLix.Pivotal.Engine.Types.Database.Column m_column;
		private Id m_columnId;
		/// <summary>
		/// Columns in pairs: each even index is a column on the side already reached, and the next
		/// index is the matching column of the table joined to it. An empty list means the column
		/// belongs to the root table.
		/// </summary>
		private IList<DordeLix.Pivotal.Engine.Types.Database.Column> m_joinPath = new List<DordeLix.Pivotal.Engine.Types.Database.Column>();
		#endregion

		#region Constructors and statics
		/// <summary>Protected constructor to avoid users referring to this class directly.</summary>
		protected ChildRNode()
		{
		}
		#endregion

		#region Properties
		/// <summary>The Column of this ChildRNode.  Must be set before serializing this RNode.</summary>
		internal DordeLix.Pivotal.Engine.Types.Database.Column Column
		{
			get
			{
				return m_column;
			}

			set
			{
				m_column = value;
			}
		}

		/// <summary>The parent node of this ChildRNode in the current RNode definition.</summary>
		internal RNodeBase ParentNode
		{
			get
			{
				return m_parent;
			}

			set
			{
				m_parent = value;
			}
		}

		/// <summary>
		/// Delegates up the parent chain, so ParentNode must be set before this is read.
		/// </summary>
		internal override RootRNode RootNode
		{
			get
			{
				return this.m_parent.RootNode;
			}
		}

		internal IList<DordeLix.Pivotal.Engine.Types.Database.Column> JoinPath
		{
			get
			{
				return m_joinPath;
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Writes a slot count of 2, fills slot 0 with Id.IdLength zero bytes and puts the column
		/// Id in slot 1. LoadIds reads Id.IdLength bytes per slot, so the column Id must serialize
		/// to exactly that length to round-trip.
		/// </summary>
		internal override void SerializeIds(Private.Core.CArchiveWriter writer)
		{
			if (this.m_column == null)
				throw new InvalidOperationException(CoreResource.ColumnNotSet);

			writer.Write(2); //ID count
								  //m_parent will be serialized at the parent level
			for (int i = 0; i < Id.IdLength; ++i) //the first byte is the type of the ID, it must be zeros (RootNode implies TableIds - can potentially save 7 bytes if enough RNodes are serialized)
				writer.Write((byte)0);
			writer.Write(this.m_column.Id.ToByteArray());
		}

		internal override void SerializeStrings(Private.Core.CArchiveWriter writer)
		{
			writer.Write(1); //String count
			writer.Write(this.BuildJoinString());
		}

		/// <summary>
		/// Reads as many slots as the stream declares but keeps only slot 1, as the column Id; the
		/// column itself is resolved later in ProcessJoinString.
		/// </summary>
		internal override void LoadIds(Private.Core.CArchiveReader reader, UserProfile profile)
		{
			int IDcount = reader.ReadInt32();
			for (int i = 0; i < IDcount; ++i)
			{
				byte[] id = reader.ReadBytes(Id.IdLength);
				//m_parent will be loaded in the parent deserialization routine
				if (i == 1)
					this.m_columnId = Id.Create(id);
			}
		}

		/// <summary>
		/// Only the first string is used, as the join string; any further strings are still read so
		/// the reader stays aligned.
		/// </summary>
		internal override void LoadStrings(Private.Core.CArchiveReader reader, UserProfile profile)
		{
			int stringCount = reader.ReadInt32();
			for (int i = 0; i < stringCount; ++i)
			{
				string str = reader.ReadString();
				if (i == 0)
					this.ProcessJoinString(str, profile);
			}
		}

		/// <summary>
		/// Walks the path one pair per pass, since the index advances twice. If the first column is
		/// the foreign key, the hop tag is "R" plus that column's number; otherwise it is "L" plus
		/// the second column's number. Each tag is put in front of the tags built so far, so a
		/// deeper table's alias carries its whole route and stays distinct when a table is reached
		/// twice. Example: root Account and the pair (Account.Owner_Id as FK, Employee.Employee_Id)
		/// give alias TTID_{Employee number}R{Owner_Id number} and the condition "Account.Owner_Id
		/// = {that alias}.Employee_Id".
		/// </summary>
		internal virtual string BuildJoinString()
		{
			string prefix = "";
			string clause = "";
			string alias = "";

			DordeLix.Pivotal.Engine.Types.Database.Table prevTable = this.RootNode.Table;
			string prevAlias = prevTable.Name;
			for (int i = 0; i < this.m_joinPath.Count; ++i)
			{
				DordeLix.Pivotal.Engine.Types.Database.Column prevColumn = this.m_joinPath[i++];
				DordeLix.Pivotal.Engine.Types.Database.Column nextColumn = this.m_joinPath[i];

				DordeLix.Pivotal.Engine.Types.Database.Table nextTable = nextColumn.Table;

				if (prevColumn.IsForeignKey)
					alias = "R" + IdToJoinString(prevColumn.Id) + alias;
				else if (nextColumn.IsForeignKey)
					alias = "L" + IdToJoinString(nextColumn.Id) + alias;
				else
					throw new InvalidOperationException(CoreResource.NonFKInPath);

				string nextAlias = TTID + IdToJoinString(nextTable.Id) + alias;
				if (prefix.Length == 0)
					prefix = nextAlias;
				else
					prefix = prefix + "." + nextAlias;
				string condition = prevAlias + "." + prevColumn.Name + " = " + nextAlias + "." + nextColumn.Name;
				if (clause.Length == 0)
					clause = condition;
				else
					clause = clause + " AND " + condition;

				prevAlias = nextAlias;
				prevTable = nextTable;
			}
			// The last table reached must be the table of Column; with an empty path, this is the
			// root table.
			if (this.Column.Table.Id != prevTable.Id)
			{
				throw new InvalidOperationException(CoreResource.PathDoesNotReachTarget);
			}

			// With no hops, the prefix is the root table name and the clause after the delimiter
			// is empty.
			if (prefix.Length == 0)
				prefix = prevTable.Name;
			return prefix + ChildRNode.SQL_DELIM + clause;
		}

		/// <summary>
		/// Packs bytes 4 to 7 of the Id into an integer, most significant first, and writes it in
		/// decimal; JoinStringToId turns such a number back into an Id.
		/// </summary>
		private static string IdToJoinString(Id id)
		{
			byte[] buf = id.ToByteArray();
			int num = 0x0;
			for (int i = 4; i <= 7; ++i)
			{
				num <<= 8;
				num += (int)buf[i];
			}
			return num.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A missing delimiter gives null and an empty clause gives an empty list. In both cases
		/// the column is looked up in the root table; otherwise it is looked up in the table of the
		/// last column in the path.
		/// </summary>
		internal virtual void ProcessJoinString(string joinString, UserProfile profile)
		{
			this.m_joinPath = ChildRNode.ExtractJoinPathFromJoinString(joinString, this.RootNode.Table, profile);
			if (m_joinPath != null && m_joinPath.Count > 0)
				this.m_column = this.m_joinPath[this.m_joinPath.Count - 1].Table.Columns[this.m_columnId];
			else
				this.m_column = this.RootNode.Table.Columns[this.m_columnId];
		}

		/// <summary>
		/// Rebuilds the path by chaining conditions, starting from the root table name. Each pass
		/// finds a condition that names the current alias on either side, appends the column on
		/// that side and then the far column, and moves on to the far alias. Conditions may
		/// therefore come in any order and either orientation. If a pass finds no link while
		/// conditions remain, the string is rejected.
		/// </summary>
		internal static IList<DordeLix.Pivotal.Engine.Types.Database.Column> ExtractJoinPathFromJoinString(string joinString, DordeLix.Pivotal.Engine.Types.Database.Table startTable, UserProfile profile)
		{
			int index = joinString.IndexOf(ChildRNode.SQL_DELIM, StringComparison.Ordinal);
			if (index == -1)
				return null;

			joinString = joinString.Substring(index + ChildRNode.SQL_DELIM.Length).Trim();

			string[] conditions = joinString.Split(new string[] { " AND " }, StringSplitOptions.RemoveEmptyEntries);
			IList<JoinCondition> joinConditions = new List<JoinCondition>();

			foreach (string condition in conditions)
			{
				JoinCondition cond = new JoinCondition(condition, profile);
				joinConditions.Add(cond);
			}
			IList<DordeLix.Pivotal.Engine.Types.Database.Column> joinPath = new List<DordeLix.Pivotal.Engine.Types.Database.Column>();

			string alias = startTable.Name;
			bool anyMatch = true;

			while (joinConditions.Count > 0 & anyMatch)
			{
				anyMatch = false;
				foreach (JoinCondition cond in joinConditions)
				{
					if (cond.LeftTableAlias == alias || cond.RightTableAlias == alias)
					{
						anyMatch = true;
						if (cond.LeftTableAlias == alias)
						{
							joinPath.Add(cond.LeftColumn);
							joinPath.Add(cond.RightColumn);
							alias = cond.RightTableAlias;
						}
						else if (cond.RightTableAlias == alias)
						{
							joinPath.Add(cond.RightColumn);
							joinPath.Add(cond.LeftColumn);
							alias = cond.LeftTableAlias;
						}
						// Removing changes the list being enumerated, so the break that follows is
						// needed to restart the scan with a fresh enumerator.
						joinConditions.Remove(cond);
						break;
					}
				}
			}
			if (!anyMatch)
				throw new ArgumentException(CoreResource.InvalidJoinString, "joinString");
			return joinPath;
		}

		/// <summary>
		/// An alias without the TTID_ marker is looked up as a table name. Otherwise, the digits
		/// between the marker and the first following 'L' or 'R' are turned back into a table Id.
		/// Both lookups use the profile's metadata when no COM profile is attached; otherwise they
		/// go through the COM interface, and its errors are converted.
		/// </summary>
		internal static DordeLix.Pivotal.Engine.Types.Database.Table GetTableFromAlias(string alias, UserProfile profile)
		{
			alias = alias.Trim();
			int index = alias.IndexOf(ChildRNode.TTID, StringComparison.Ordinal);
			if (index == -1)
			{
				if (profile.IRUserProfile == null)
					return profile.GetMetaItem<DordeLix.Pivotal.Engine.Types.Database.Table>(alias);
				else
				{
					try
					{
						return DordeLix.Pivotal.Engine.Types.Database.Table.Create(((IPrivate_UserProfile)profile.IRUserProfile).private_GetTable(alias));
					}
					catch (System.Runtime.InteropServices.COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}
			else
			{
				int i = alias.IndexOfAny(new char[] { 'L', 'R' }, index + ChildRNode.TTID.Length);
				Id id = ChildRNode.JoinStringToId(alias.Substring(index + ChildRNode.TTID.Length, i - (index + ChildRNode.TTID.Length)));
				if (profile.IRUserProfile == null)
					return profile.GetMetaItem<DordeLix.Pivotal.Engine.Types.Database.Table>(id);
				else
				{
					try
					{
						return DordeLix.Pivotal.Engine.Types.Database.Table.Create(((IPrivate_UserProfile)profile.IRUserProfile).private_GetTable(id.ToByteArray()));
					}
					catch (System.Runtime.InteropServices.COMException ex)
					{
						throw COMExceptionConverter.Convert(ex);
					}
				}
			}
		}

		/// <summary>
		/// Reverses IdToJoinString by putting the number's four bytes into positions 4 to 7, most
		/// significant first. Byte 0 is set to a fixed value and bytes 1 to 3 stay zero.
		/// </summary>
		internal static Id JoinStringToId(string str)
		{
			uint num = System.UInt32.Parse(str, System.Globalization.CultureInfo.InvariantCulture);
			byte[] buf = new byte[] { 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0, 0x0 };
			buf[0] = 0x80;
			for (int i = 7; i > 3; --i)
			{
				buf[i] = (byte)num;
				num >>= 8;
			}
			return Id.Create(buf);
		}
		#endregion

		#region JoinCondition
		internal class JoinCondition
		{
			#region Private member variables
			private string m_leftTableAlias;
			private DordeLix.Pivotal.Engine.Types.Database.Column m_leftColumn;
			private string m_rightTableAlias;
			private DordeLix.Pivotal.Engine.Types.Database.Column m_rightColumn;
			#endregion

			/// <summary>
			/// Expects "alias.column = alias.column". Splitting on '.' and '=' must give exactly
			/// four parts, so a name containing either character is rejected. Each alias is
			/// resolved to a table, and the column is looked up there by name.
			/// </summary>
			internal JoinCondition(string condition, UserProfile profile)
			{
				string[] strs = condition.Split(new char[] { '.', '=' }, StringSplitOptions.RemoveEmptyEntries);
				if (strs.Length != 4)
					throw new ArgumentException(CoreResource.InvalidConditionString, "condition");

				this.LeftTableAlias = strs[0].Trim();
				DordeLix.Pivotal.Engine.Types.Database.Table table = ChildRNode.GetTableFromAlias(this.LeftTableAlias, profile);
				this.LeftColumn = table.Columns[strs[1].Trim()];
				this.RightTableAlias = strs[2].Trim();
				table = ChildRNode.GetTableFromAlias(this.RightTableAlias, profile);
				this.RightColumn = table.Columns[strs[3].Trim()];
			}

			internal string LeftTableAlias
			{
				get
				{
					return m_leftTableAlias;
				}
				set
				{
					m_leftTableAlias = value;
				}
			}

			internal DordeLix.Pivotal.Engine.Types.Database.Column LeftColumn
			{
				get
				{
					return m_leftColumn;
				}
				set
				{
					m_leftColumn = value;
				}
			}

			internal string RightTableAlias
			{
				get
				{
					return m_rightTableAlias;
				}
				set
				{
					m_rightTableAlias = value;
				}
			}

			internal DordeLix.Pivotal.Engine.Types.Database.Column RightColumn
			{
				get
				{
					return m_rightColumn;
				}
				set
				{
					m_rightColumn = value;
				}
			}
		}
		#endregion
	}
	#endregion ChildRNode

	#region ExceptionHelper
	internal static class ExceptionHelper
	{
		private static Type[] s_constructorTypes =
			new Type[] {
				typeof(System.Runtime.Serialization.SerializationInfo),
				typeof(System.Runtime.Serialization.StreamingContext)
				};

		/// <summary>
		/// Preserves the original call stack of an exception.
		/// </summary>
		internal static void PreserveCallStack(Exception ex)
		{
			// Types without a (SerializationInfo, StreamingContext) constructor are left
			// untouched, because the fixup step needs that constructor.
			if (ex.GetType().GetConstructor(
				System.Reflection.BindingFlags.Public
				| System.Reflection.BindingFlags.NonPublic
				| System.Reflection.BindingFlags.Instance,
				null,
				s_constructorTypes,
				null) == null)
			{
				return;
			}

			System.Runtime.Serialization.StreamingContext ctx =
				new System.Runtime.Serialization.StreamingContext(
					System.Runtime.Serialization.StreamingContextStates.CrossAppDomain);

			System.Runtime.Serialization.ObjectManager mgr =
				new System.Runtime.Serialization.ObjectManager(null, ctx);

			System.Runtime.Serialization.FormatterConverter fconv =
				new System.Runtime.Serialization.FormatterConverter();

			System.Runtime.Serialization.SerializationInfo info =
				new System.Runtime.Serialization.SerializationInfo(
					ex.GetType(), fconv);

			// Captures the exception's current state, including its stack trace, into info.
			ex.GetObjectData(info, ctx);

			mgr.RegisterObject(ex, 1, info);
			// DoFixups runs the type's serialization constructor on the registered existing
			// instance, so the captured state is written back onto the same object.
			mgr.DoFixups();
		}
	}
	#endregion ExceptionHelper
}
