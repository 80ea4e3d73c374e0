/*
 * Represents one merge field under a mail merge root node. It holds the field's sort settings and
 * whether it refers to the current user, and it derives the names used for the field. Alias is a
 * positional name based on the node's index among its siblings. WordAlias is a readable field name
 * built from table and column names, numbered so it stays distinct among siblings. SerializeInts
 * writes the flags and sort settings in a fixed binary layout, and the node cannot have children
 * of its own.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DataServices = DordeLix.Pivotal.Engine.DataServices;
using Pivotal.Private.Core;

namespace Pivotal.Private.Common
{
    internal class MailMergeChildRNode : ChildRNode
    {
        protected const string LE_CURRENT_USER = "Current_User";

        private bool m_isCurrentUser;
        private int m_sortIndex;
        private DataServices.SortDirection m_sortDirection;
        private UserMailMergeColumn m_mailMergeColumn;

        internal MailMergeChildRNode() { }

        internal MailMergeChildRNode(UserMailMergeColumn mailMergeColumn)
        {
            m_mailMergeColumn = mailMergeColumn;
        }

        internal UserMailMergeColumn MailMergeColumn => m_mailMergeColumn;

        internal static UserMailMergeColumn GetMailMergeColumn(MailMergeChildRNode node)
        {
            return node.MailMergeColumn;
        }

        internal bool IsCurrentUser
        {
            get => m_isCurrentUser;
            set => m_isCurrentUser = value;
        }

        /// <summary>
        /// Capped at 15 because SerializeInts packs the index into the low four bits of one int.
        /// </summary>
        internal int SortIndex
        {
            get => m_sortIndex;
            set
            {
                if (value > 15)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), Pivotal.Core.CoreResource.SortIndexBeyondMax);
                }
                m_sortIndex = value;
            }
        }

        internal DataServices.SortDirection SortDirection
        {
            get => m_sortDirection;
            set => m_sortDirection = value;
        }

        /// <summary>
        /// Formats the node's index among its parent's children as the literal le plus three
        /// digits, so index 4 gives le004. Returns null when the node has no parent.
        /// </summary>
        internal string Alias
        {
            get
            {
                if (ParentNode == null)
                {
                    return null;
                }
                return ParentNode.ChildNodes.IndexOf(this).ToString("'le'000", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Requires a parent, and every sibling must be a MailMergeChildRNode. Counts earlier
        /// siblings with the same base name. The # format writes nothing for 0, so three siblings
        /// with base Contact_Phone get Contact_Phone, Contact_Phone1 and Contact_Phone2.
        /// </summary>
        internal string WordAlias
        {
            get
            {
                int count = 0;
                string baseAlias = WordAliasBase;
                foreach (MailMergeChildRNode node in ParentNode.ChildNodes)
                {
                    if (node == this) break;

                    if (baseAlias == node.WordAliasBase)
                    {
                        count += 1;
                    }
                }

                return baseAlias + count.ToString("#", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// For an ordinary column, strips the listed characters from the column name and prefixes
        /// the table names, each without a leading Rn_ and each followed by an underscore. Example:
        /// root table Rn_Contact, an empty join path and column First_Name give Contact_FirstName,
        /// because the underscore is one of the removed characters.
        /// </summary>
        internal string WordAliasBase
        {
            get
            {
                string name = "";

                if (m_isCurrentUser == false)
                {
                    //Remove restricted characters.  See Word 2000's documentation for details.
                    string aliasBase = Column.Name;
                    const string invalidCharacters = ",.!#$%&()*+-/:;<=>\\?@[]^_`{}|~";
                    int invalid;
                    while ((invalid = aliasBase.IndexOfAny(invalidCharacters.ToCharArray())) != -1)
                    {
                        aliasBase = aliasBase.Remove(invalid, 1);
                    }

                    //Join tables on the path to this node followed by the node itself.
                    if (JoinPath.Count > 0)
                    {
                        // Only entries at odd positions (1, 3, 5 and so on) contribute their table
                        // names, in path order.
                        for (int i = 1; i < JoinPath.Count; i += 2)
                        {
                            if (JoinPath[i].Table.Name.StartsWith("Rn_", StringComparison.OrdinalIgnoreCase))
                            {
                                name = name + JoinPath[i].Table.Name.Substring(3) + "_";
                            }
                            else
                            {
                                name = name + JoinPath[i].Table.Name + "_";
                            }
                        }
                    }
                    else
                    {
                        if (RootNode.Table.Name.StartsWith("Rn_", StringComparison.OrdinalIgnoreCase))
                        {
                            name = RootNode.Table.Name.Substring(3) + "_";
                        }
                        else
                        {
                            name = RootNode.Table.Name + "_";
                        }
                    }

                    name = name + aliasBase;
                }
                else
                {
                    // For the current user, the untranslated display name is used instead. This
                    // character list leaves out the period, so periods and spaces become
                    // underscores: Full Name.Ext gives Current_User_Full_Name_Ext.
                    string untransDisplayName = Column.UntranslatedDisplayName;
                    var builder = new StringBuilder(untransDisplayName.Length);

                    for (int i = 0; i < untransDisplayName.Length; i++)
                    {
                        char c = untransDisplayName[i];
                        // Remove invalid characters.  See Word's documentation for details.
                        if (",!#$%&()*+-/:;<=>\\?@[]^_`{}|~".IndexOf(c) < 0)
                        {
                            // Replace period and space characters with underscore.
                            if (c == '.' || c == ' ')
                            {
                                builder.Append('_');
                            }
                            else
                            {
                                builder.Append(c);
                            }

                        }
                    }

                    name = LE_CURRENT_USER + "_" + builder.ToString();
                }

                return name;
            }
        }

        internal override void SerializeInts(CArchiveWriter writer)
        {
            // This function cannot be changed unless you also increment the version of
            // the tree plus document serialization functions (and perform all the testing
            // necessary for such a change).

            // Version Number:
            ((BinaryWriter)writer).Write(3); // 1
            // Reserved:
            ((BinaryWriter)writer).Write(0); // 2

            ((BinaryWriter)writer).Write(m_isCurrentUser ? 1 : 0);  // 3 // new to Version 3

            // Only serialize sort descriptions here so we don't break interop with legacy lookup
            // results.
            int sortDescription = 0;
            // The sort value is 0 when unsorted. Otherwise the direction's numeric value sits
            // above the low four bits and the index fills them, so direction 2 with index 5 writes
            // (2 << 4) + 5 = 37.
            if (m_sortDirection != DataServices.SortDirection.Unsorted)
            {
                sortDescription = (int)m_sortDirection;
                sortDescription <<= 4;
                if (m_sortIndex > 15)
                {
                    throw new InvalidOperationException(Pivotal.Core.CoreResource.SortIndexBeyondMax);
                }
                sortDescription += m_sortIndex;
            }
            ((BinaryWriter)writer).Write(sortDescription);
        }

        /// <summary>
        /// A current-user field joins only its own column's table, followed by SQL_DELIM, instead
        /// of the join path that the base class builds.
        /// </summary>
        internal override string BuildJoinString()
        {
            if (m_isCurrentUser)
            {
                return m_mailMergeColumn.Column.Table.Name + SQL_DELIM;
            }
            else
            {
                return base.BuildJoinString();
            }
        }

        /// <summary>
        /// Merge fields are leaves, so reading a child for this node from the archive always
        /// throws.
        /// </summary>
        internal override ChildRNode LoadChildNode(CArchiveReader reader, UserProfile profile)
        {
            throw new InvalidOperationException(Pivotal.Core.CoreResource.MailMergeChildRNodesHaveNoChildren);
        }
    }
}
