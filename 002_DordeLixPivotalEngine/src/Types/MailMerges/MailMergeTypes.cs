using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;

using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.DataServices;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Mail;

namespace DordeLix.Pivotal.Engine.Types.MailMerges
{
    /// <summary>
    /// The email class allows the caller to construct an email.
    /// Compose the email using email stationery.
    /// The stationery is returned as an attachment.
    /// </summary>
    public class EmailMailMergeOptions : MailMergeOptions
    {
        private ICollection<EmailMessageAttachment> m_attachments;
        private ICollection<String> m_replyTo;

        /// <summary>
        /// Creates a new EmailMailMergeOptions which can be used to construct
        /// and email and perform the email mail merge.
        /// </summary>
        public EmailMailMergeOptions()
        {
            m_attachments = new List<EmailMessageAttachment>();
            m_replyTo = new Collection<String>();
        }

        /// <summary>
        /// Gets or sets the subject of the email that will created.
        /// </summary>
        public String Subject
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the sender name of the email that will created.
        /// </summary>
        public String From
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a collection of the email addresses which will be the replyTo
        /// addresses when recipients reply to the email.
        /// </summary>
        public ICollection<String> ReplyTo
        {
            get { return m_replyTo; }
        }

        /// <summary>
        /// Gets or sets the body format of the message.
        /// </summary>
        public MailMergeBodyFormat BodyFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the body of the message that will be stored with the
        /// email.
        /// </summary>
        public String MessageBody
        {
            get;
            set;
        }

        /// <summary>
        /// True if the stationery should be merged to an attachment.
        /// If merged to attachment, all embedded hyperlinks and graphics will no longer be valid.
        /// False if the stationery should be merged to the body.
        /// </summary>
        public Boolean MergeToAttachment
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a collection of the files that will be attached to the email.
        /// </summary>
        /// <remarks>
        /// If empty list is returned, then no attachments will be uploaded to the server by ExecuteMailMerge.
        /// </remarks>
        public ICollection<EmailMessageAttachment> Attachments
        {
            get { return m_attachments; }
        }
    }


    /// <summary>
    /// The fax class allows the user to submit a fax to the fax service providor.
    /// Compose the fax using fax stationery.
    /// The stationery is returned as an attachment.
    /// </summary>
    public class FaxMailMergeOptions : MailMergeOptions
    {
        private ICollection<EmailMessageAttachment> m_attachments;

        /// <summary>
        /// Creates a new FaxMailMergeOptions.
        /// </summary>
        public FaxMailMergeOptions()
        {
            m_attachments = new List<EmailMessageAttachment>();
        }

        /// <summary>
        /// Gets or sets the subject of the fax that will created.
        /// </summary>
        public String Subject
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the sender name of the fax that will created.
        /// </summary>
        public String From
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the body format of the message.
        /// </summary>
        public MailMergeBodyFormat BodyFormat
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the body of the message that will be stored with the
        /// fax.
        /// </summary>
        public String MessageBody
        {
            get;
            set;
        }

        /// <summary>
        /// True if the stationery should be merged to an attachment.
        /// If merged to attachment, all embedded hyperlinks and graphics will no longer be valid.
        /// False if the stationery should be merged to the body.
        /// </summary>
        public Boolean MergeToAttachment
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a collection of the files that will be attached to the email.
        /// </summary>
        /// <remarks>
        /// If empty list is returned, then no attachments will be uploaded to the server by ExecuteMailMerge.
        /// </remarks>
        public ICollection<EmailMessageAttachment> Attachments
        {
            get { return m_attachments; }
        }
    }


    /// <summary>
    /// Defines options applicable to merges performed with the Email, Fax, Print or None MailMergeType.
    /// </summary>
    public abstract class MailMergeOptions
    {
        internal MailMergeOptions()
        {
        }
    }


    /// <summary>
    /// This mail merge column only works against the database of the user in which the xml
    /// file was created.  The corresponding GUIDs only match against the xml file created
    /// to the this database.  An instance of this class contains pivotal objects which render
    /// the class un-serializable.
    /// </summary>
    public class SystemMailMergeColumn : MailMergeColumn
    {
        /// <summary>
        /// Gives one surface over two sources: a live COM field (SystemHelper) or values read from
        /// a saved stream (ProxyHelper).
        /// </summary>
        private interface IHelper
        {
            IRLEField IRLEField { get; }
            Column GetColumn();
            String GetAlias();
            String GetWordAlias();
            IList<Column> GetJoinPath();
            Boolean GetIsCurrentUser();
            Int32 GetSortIndex();
            SortDirection GetSortDirection();
        }

        private class SystemHelper : IHelper
        {
            private IPrivate_LEField m_LEField;
            private IList<Column> m_linkPath;

            internal SystemHelper(IRLEField leField)
            {
                m_LEField = (IPrivate_LEField) leField;
            }

            public IRLEField IRLEField { get { return m_LEField; } }

            public Column GetColumn()
            {
                try
                {
                    return Column.Create(m_LEField.private_Field);
                }
                catch (COMException e)
                {
                    // COM failures are converted so callers see the converted exception instead of
                    // a raw COMException. The other getters follow the same pattern.
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public String GetAlias()
            {
                try
                {
                    return m_LEField.Alias;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public String GetWordAlias()
            {
                try
                {
                    return m_LEField.WordAlias;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public IList<Column> GetJoinPath()
            {
                // The link path is built from the COM object once and cached as a read-only list;
                // later calls return the same list.
                if (m_linkPath == null)
                {
                    try
                    {
                        ColumnCollection cc = ColumnCollection.Create(m_LEField.private_LinkPath);
                        List<Column> columns = new List<Column>();
                        foreach (Column column in cc)
                            columns.Add(column);
                        m_linkPath = columns.AsReadOnly();
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
                return m_linkPath;
            }

            public Boolean GetIsCurrentUser()
            {
                try
                {
                    return m_LEField.private_CurrentUser;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public Int32 GetSortIndex()
            {
                try
                {
                    return m_LEField.private_SortIndex;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public SortDirection GetSortDirection()
            {
                try
                {
                    // A sort index of zero means the column is unsorted, so the descending flag is
                    // not read.
                    if (GetSortIndex() == 0)
                        return SortDirection.Unsorted;

                    return m_LEField.private_SortDescending ? SortDirection.Descending : SortDirection.Ascending;
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        private class ProxyHelper : IHelper
        {
            private Column m_column;
            private String m_alias;
            private String m_wordAlias;
            private IList<Column> m_linkPath;
            private List<Id> m_linkPathIds;
            private Boolean m_isCurrentUser;
            private Int32 m_sortIndex;
            private SortDirection m_sortDirection;
            private UserProfile m_userProfile;

            public ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
            {
                m_userProfile = userProfile;

                // Reads the column id from the first 8 bytes; the column is looked up only when
                // Id.Create gives an id back, so a null id leaves the column null.
                Id id = Id.Create(reader.ReadBytes(Id.IdLength));
                if (id != null)
                    m_column = userProfile.GetColumn(id);

                // These 8 bytes are read only to move the stream position past them; their value
                // is not kept. Dropping this read would shift every later field by 8 bytes.
                reader.ReadBytes(8);
                m_alias = reader.ReadAsCRString();
                m_wordAlias = reader.ReadAsCRString();

                // The link path is stored as a count followed by that many 8-byte ids. For
                // example, a count of 2 consumes 16 more bytes before the current-user flag.
                Int32 linkPathCount = reader.ReadInt();
                m_linkPathIds = new List<Id>(linkPathCount);
                for (Int32 i = 0; i < linkPathCount; i++)
                    m_linkPathIds.Add(Id.Create(reader.ReadBytes(Id.IdLength)));

                // The field order here must match the stream layout: column id, 8 skipped bytes,
                // alias, word alias, link path, current-user flag, sort index, descending flag.
                m_isCurrentUser = reader.ReadBool();
                m_sortIndex = reader.ReadInt();
                // The stored flag only picks Descending or Ascending; Unsorted comes from a sort
                // index of zero in GetSortDirection.
                m_sortDirection = reader.ReadBool() ? SortDirection.Descending : SortDirection.Ascending;
            }

            /// <summary>
            /// A column loaded from a stream has no COM field behind it, so this is always null.
            /// </summary>
            public IRLEField IRLEField { get { return null; } }

            public Column GetColumn()
            {
                return m_column;
            }

            public String GetAlias()
            {
                return m_alias;
            }

            public String GetWordAlias()
            {
                return m_wordAlias;
            }

            /// <summary>
            /// The link path ids are resolved against the user profile on first use and cached, so
            /// the lookups run once per column.
            /// </summary>
            public IList<Column> GetJoinPath()
            {
                if (m_linkPath == null)
                {
                    List<Column> list = new List<Column>(m_linkPathIds.Count);
                    foreach (Id id in m_linkPathIds)
                        list.Add(m_userProfile.GetColumn(id));

                    // Handed out read-only, so callers cannot change the cached path.
                    m_linkPath = list.AsReadOnly();
                }
                return m_linkPath;
            }

            public Boolean GetIsCurrentUser()
            {
                return m_isCurrentUser;
            }

            public Int32 GetSortIndex()
            {
                return m_sortIndex;
            }

            public SortDirection GetSortDirection()
            {
                // A sort index of zero means the column is not sorted, whatever direction was read
                // from the stream.
                return m_sortIndex == 0 ? SortDirection.Unsorted : m_sortDirection;
            }
        }

        private IHelper m_helper;

        private SystemMailMergeColumn()
        {
        }

        private SystemMailMergeColumn(IRLEField leField)
        {
            m_helper = new SystemHelper(leField);
        }

        private SystemMailMergeColumn(StreamReaderHelper reader, UserProfile userProfile)
        {
            m_helper = new ProxyHelper(reader, userProfile);
        }

        internal static SystemMailMergeColumn Create(IRLEField leField)
        {
            if (leField == null)
                return null;
            return new SystemMailMergeColumn(leField);
        }

        internal static SystemMailMergeColumn Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            // Returns null when given no reader or no profile instead of throwing; callers must
            // check the result.
            if (reader == null || userProfile == null)
                return null;
            return new SystemMailMergeColumn(reader, userProfile);
        }

        internal IRLEField IRLEField
        {
            get { return m_helper.IRLEField; }
        }

        internal override Column GetColumn()
        {
            return m_helper.GetColumn();
        }

        internal override String GetAlias()
        {
            return m_helper.GetAlias();
        }

        internal override String GetWordAlias()
        {
            return m_helper.GetWordAlias();
        }

        internal override IList<Column> GetJoinPath()
        {
            return m_helper.GetJoinPath();
        }

        internal override Boolean GetIsCurrentUser()
        {
            return m_helper.GetIsCurrentUser();
        }

        internal override Int32 GetSortIndex()
        {
            return m_helper.GetSortIndex();
        }

        internal override SortDirection GetSortDirection()
        {
            return m_helper.GetSortDirection();
        }
    }


    /// <summary>
    /// A specific type of MailMergeColumnCollection that can add new MailMergeColumn objects.
    /// </summary>
    public class SystemMailMergeColumnCollection : MailMergeColumnCollection, IEnumerable<SystemMailMergeColumn>
    {
        private interface IHelper
        {
            IRLEFields IRLEFields { get; }
            Int32 Count { get; }
            MailMergeColumn GetAt(Int32 index);
            MailMergeColumn ItemByAlias(String aliasName);
            IEnumerator<SystemMailMergeColumn> GetEnumerator();
            IEnumerator<MailMergeColumn> GetMailMergeColumnEnumerator();
        }

        private class SystemHelper : IHelper
        {
            private IRLEFields m_LEFields;

            internal SystemHelper(IRLEFields leFields)
            {
                m_LEFields = leFields;
            }

            public IRLEFields IRLEFields { get { return m_LEFields; } }

            public Int32 Count
            {
                get
                {
                    try
                    {
                        return m_LEFields.Count;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public MailMergeColumn GetAt(Int32 index)
            {
                try
                {
                    return SystemMailMergeColumn.Create(m_LEFields[index]);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public MailMergeColumn ItemByAlias(String aliasName)
            {
                try
                {
                    // A linear ordinal, case-sensitive scan over the COM fields; the first field
                    // whose alias matches wins.
                    foreach (IRLEField field in m_LEFields)
                    {
                        if (String.Equals(field.Alias, aliasName, StringComparison.Ordinal))
                            return SystemMailMergeColumn.Create(field);
                    }
                    // Thrown from inside the try block, but it is not a COMException, so it passes
                    // out unconverted.
                    throw new KeyNotFoundException();
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public IEnumerator<SystemMailMergeColumn> GetEnumerator()
            {
                try
                {
                    return new GenericWrapperEnumerator<SystemMailMergeColumn, IRLEField>(
                        SystemMailMergeColumn.Create,
                        m_LEFields.GetEnumerator());
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public IEnumerator<MailMergeColumn> GetMailMergeColumnEnumerator()
            {
                try
                {
                    return new GenericWrapperEnumerator<MailMergeColumn, IRLEField>(
                        SystemMailMergeColumn.Create,
                        m_LEFields.GetEnumerator());
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        private class ProxyHelper : IHelper
        {
            private List<SystemMailMergeColumn> m_columns;
            private Dictionary<String, Int32> m_alias2index;

            /// <summary>
            /// Reads a column count and then that many columns, one after another from the same
            /// reader.
            /// </summary>
            public ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
            {
                Int32 columnCount = reader.ReadInt();
                m_columns = new List<SystemMailMergeColumn>(columnCount);
                m_alias2index = new Dictionary<String, Int32>(columnCount);
                for (Int32 i = 0; i < columnCount; i++)
                {
                    SystemMailMergeColumn column = SystemMailMergeColumn.Create(reader, userProfile);
                    m_columns.Add(column);
                    // Aliases must be unique in the stream. A duplicate makes Dictionary.Add throw
                    // and the load fails.
                    m_alias2index.Add(column.Alias, i);
                }
            }

            /// <summary>
            /// A collection loaded from a stream has no COM field list, so this is always null.
            /// </summary>
            public IRLEFields IRLEFields { get { return null; } }

            public Int32 Count
            {
                get { return m_columns.Count; }
            }

            public MailMergeColumn GetAt(Int32 index)
            {
                // Checked here so an out-of-range index throws ArgumentOutOfRangeException naming
                // "index".
                if (index < 0 || index >= m_columns.Count)
                    throw new ArgumentOutOfRangeException("index");

                return m_columns[index];
            }

            public MailMergeColumn ItemByAlias(String aliasName)
            {
                // An alias that is not in the collection throws KeyNotFoundException from the
                // dictionary, the same as the SystemHelper lookup.
                return m_columns[m_alias2index[aliasName]];
            }

            public IEnumerator<SystemMailMergeColumn> GetEnumerator()
            {
                return m_columns.GetEnumerator();
            }

            public IEnumerator<MailMergeColumn> GetMailMergeColumnEnumerator()
            {
                return m_columns.GetEnumerator();
            }
        }

        private IHelper m_helper;

        private SystemMailMergeColumnCollection()
        {
        }

        private SystemMailMergeColumnCollection(IRLEFields leFields)
        {
            m_helper = new SystemHelper(leFields);
        }

        private SystemMailMergeColumnCollection(StreamReaderHelper reader, UserProfile userProfile)
        {
            m_helper = new ProxyHelper(reader, userProfile);
        }

        internal static SystemMailMergeColumnCollection Create(IRLEFields leFields)
        {
            if (leFields == null)
                return null;
            return new SystemMailMergeColumnCollection(leFields);
        }

        internal static SystemMailMergeColumnCollection Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            if (reader == null || userProfile == null)
                return null;
            return new SystemMailMergeColumnCollection(reader, userProfile);
        }

        internal IRLEFields IRLEFields
        {
            get { return m_helper.IRLEFields; }
        }

        /// <summary>
        /// Retrieves the number of columns in this collection.
        /// </summary>
        public override Int32 Count
        {
            get { return m_helper.Count; }
        }

        /// <summary>
        /// Gets an item of the collection by it's zero based index.
        /// </summary>
        /// <param name="index">A zero based int value.</param>
        internal override MailMergeColumn GetAt(Int32 index)
        {
            return m_helper.GetAt(index);
        }

        /// <summary>
        /// Gets a specific item of the collection by its alias name.
        /// </summary>
        /// <param name="aliasName">An alias name, generated for use in a mail merge.</param>
        /// <returns>An SystemMailMergeColumn object.</returns>
        /// <exception cref="ArgumentNullException">aliasName is null or empty.</exception>
        /// <exception cref="KeyNotFoundException">An object with that key does not exists in the collection.</exception>
        public override MailMergeColumn ItemByAlias(String aliasName)
        {
            // Both empty and null aliases are rejected with ArgumentNullException before either
            // helper is used.
            if (String.IsNullOrEmpty(aliasName))
                throw new ArgumentNullException("aliasName");

            return m_helper.ItemByAlias(aliasName);
        }

        /// <summary>
        /// Gets an enumerator which enumerates the collection.
        /// </summary>
        public IEnumerator<SystemMailMergeColumn> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        internal override IEnumerator<MailMergeColumn> GetMailMergeColumnEnumerator()
        {
            return m_helper.GetMailMergeColumnEnumerator();
        }
    }


    /// <summary>
    /// This mail merge object only works against the database of the user in which the xml
    /// file was created.  The corresponding GUIDs only match against the xml file created
    /// from the this database.  An instance of this class contains pivotal objects which render
    /// the class un-serializable.
    /// </summary>
    public class SystemMailMergeSettings
    {
        private EnumObjectPermissions m_perms;

        private SystemMailMergeSettings()
        {
        }

        internal SystemMailMergeSettings(EnumObjectPermissions permissions)
        {
            m_perms = permissions;
        }

        /// <summary>
        /// Gets the read permission for the current user in regard to the RTemplate object.
        /// </summary>
        public Boolean CanView
        {
            // Each permission is a bit flag tested on its own, so a user may hold View without
            // Execute or Execute without View.
            get { return (m_perms & EnumObjectPermissions.CanView) != 0; }
        }

        /// <summary>
        /// Gets the execute permission for the current user in regard to the RTemplate object.
        /// </summary>
        public Boolean CanExecute
        {
            get { return (m_perms & EnumObjectPermissions.CanExecute) != 0; }
        }
    }


    /// <summary>
    /// A specific type of MailMergeColumn that can be constructed.
    /// </summary>
    public class UserMailMergeColumn : MailMergeColumn
    {
        private MailMergeChildRNode m_node;

        /// <summary>
        /// Creates a UserMailMergeColumn.
        /// </summary>
        public UserMailMergeColumn()
        {
            // Each column owns one node that points back to it; collections store that node and
            // not the column.
            m_node = new MailMergeChildRNode(this);
        }

        /// <summary>
        /// Creates a UserMailMergeColumn using an existing instance.
        /// </summary>
        /// <param name="mailMergeColumn">The MailMergeColumn whose properties will be copied to the new UserMailMergeColumn instance.</param>
        /// <exception cref="ArgumentNullException">mailMergeColumn is null.</exception>
        public UserMailMergeColumn(MailMergeColumn mailMergeColumn)
        {
            if (mailMergeColumn == null)
                throw new ArgumentNullException("mailMergeColumn");

            m_node = new MailMergeChildRNode(this);

            m_node.Column = mailMergeColumn.Column;
            m_node.IsCurrentUser = mailMergeColumn.IsCurrentUser;
            m_node.SortIndex = mailMergeColumn.SortIndex;
            m_node.SortDirection = mailMergeColumn.SortDirection;

            // The join path columns are copied one by one into the node's own list, so later
            // changes to the source's path do not reach this column.
            foreach (Column column in mailMergeColumn.JoinPath)
                m_node.JoinPath.Add(column);
        }

        /// <summary>
        /// Creates a UserMailMergeColumn using an field.
        /// </summary>
        /// <param name="column">The column whose properties will be copied to the new UserMailMergeColumn instance.</param>
        /// <exception cref="ArgumentNullException">column is null.</exception>
        public UserMailMergeColumn(Column column)
        {
            if (column == null)
                throw new ArgumentNullException("column");

            m_node = new MailMergeChildRNode(this);

            m_node.Column = column;
        }

        /// <summary>
        /// Creates a UserMailMergeColumn using a field and a join.
        /// </summary>
        /// <param name="column">The column whose properties will be copied to the new UserMailMergeColumn instance.</param>
        /// <exception cref="ArgumentNullException">column or joinPath is null.</exception>
        public UserMailMergeColumn(IList<Column> joinPath, Column column)
        {
            if (joinPath == null)
                throw new ArgumentNullException("joinPath");
            if (column == null)
                throw new ArgumentNullException("column");

            m_node = new MailMergeChildRNode(this);

            m_node.Column = column;

            foreach (Column part in joinPath)
                m_node.JoinPath.Add(part);
        }

        internal override Column GetColumn()
        {
            return m_node.Column;
        }

        internal override String GetAlias()
        {
            return m_node.Alias;
        }

        internal override String GetWordAlias()
        {
            return m_node.WordAlias;
        }

        internal override IList<Column> GetJoinPath()
        {
            return m_node.JoinPath;
        }

        internal override Boolean GetIsCurrentUser()
        {
            return m_node.IsCurrentUser;
        }

        internal MailMergeChildRNode Node
        {
            get
            {
                return m_node;
            }
        }

        /// <summary>
        /// Gets or sets if this column should only display rows for the current user.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1044:PropertiesShouldNotBeWriteOnly", Justification = "Completes get/set pair.")]
        public new Boolean IsCurrentUser
        {
            get { return base.IsCurrentUser; }
            // Only the node's value is changed; the getter reads it back through the base class.
            set { m_node.IsCurrentUser = value; }
        }

        /// <summary>
        /// Gets or sets the index used when sorting the result.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1044:PropertiesShouldNotBeWriteOnly", Justification = "Completes get/set pair.")]
        public new Int32 SortIndex
        {
            get { return base.SortIndex; }
            set { m_node.SortIndex = value; }
        }

        internal override Int32 GetSortIndex()
        {
            return m_node.SortIndex;
        }

        /// <summary>
        /// Gets or sets the direction used when sorting the result.  The direction is overridden if the SortIndex is zero.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1044:PropertiesShouldNotBeWriteOnly", Justification = "Completes get/set pair.")]
        public new SortDirection SortDirection
        {
            get { return base.SortDirection; }
            set { m_node.SortDirection = value; }
        }

        internal override SortDirection GetSortDirection()
        {
            return m_node.SortDirection;
        }
    }


    /// <summary>
    /// A specific type of MailMergeColumnCollection that can add new MailMergeColumn objects.
    /// </summary>
    public class UserMailMergeColumnCollection : MailMergeColumnCollection, IList<UserMailMergeColumn>
    {
        private IList<ChildRNode> m_nodes;

        private UserMailMergeColumnCollection()
        {
        }

        internal UserMailMergeColumnCollection(IList<ChildRNode> nodes)
        {
            if (nodes == null)
                throw new ArgumentNullException("nodes");

            foreach (ChildRNode rnode in nodes)
            {
                // A debug build asserts as well; a release build still throws. Only the exact node
                // type is accepted; derived types are rejected.
                Debug.Assert(rnode.GetType() == typeof(MailMergeChildRNode));
                if (rnode.GetType() != typeof(MailMergeChildRNode))
                    throw new ArgumentException(CoreResource.MailMergeIncorrectNodeType, "nodes");
            }

            m_nodes = nodes;
        }

        internal UserMailMergeColumnCollection(IList<ChildRNode> nodes, MailMergeColumnCollection mailMergeColumns)
        {
            if (nodes == null)
                throw new ArgumentNullException("nodes");
            if (mailMergeColumns == null)
                throw new ArgumentNullException("mailMergeColumns");

            foreach (ChildRNode rnode in nodes)
            {
                Debug.Assert(rnode.GetType() == typeof(MailMergeChildRNode));
                if (rnode.GetType() != typeof(MailMergeChildRNode))
                    throw new ArgumentException(CoreResource.MailMergeIncorrectNodeType, "nodes");
            }

            // The node list is shared and not copied, so changes made through this collection
            // change the caller's list.
            m_nodes = nodes;

            // Each source column is copied into a new user column and appended after any nodes
            // already in the list.
            foreach (MailMergeColumn mailMergeColumn in mailMergeColumns)
                Add(new UserMailMergeColumn(mailMergeColumn));
        }

        internal override MailMergeColumn GetAt(Int32 index)
        {
            return ((MailMergeChildRNode) m_nodes[index]).MailMergeColumn;
        }

        public override MailMergeColumn ItemByAlias(String aliasName)
        {
            if (String.IsNullOrEmpty(aliasName))
                throw new ArgumentNullException("aliasName");
            // A user alias must be exactly 5 characters; the part after the first two characters
            // is taken as the index. For example, a 5-character alias ending in "003" gives index
            // 3.
            if (aliasName.Length != 5)
                throw new ArgumentException(CoreResource.MailMergeIncorrectAliasName, "aliasName");

            // Int32.Parse throws FormatException when the last three characters are not digits,
            // and the indexer throws when the index is out of range.
            Int32 index = Int32.Parse(aliasName.Substring(2), CultureInfo.InvariantCulture);
            return this[index];
        }

        internal override IEnumerator<MailMergeColumn> GetMailMergeColumnEnumerator()
        {
            return new GenericWrapperEnumerator<MailMergeColumn, MailMergeChildRNode>(
                MailMergeChildRNode.GetMailMergeColumn,
                m_nodes.GetEnumerator());
        }


        /// <summary>
        /// Gets an enumerator which enumerates the collection.
        /// </summary>
        public IEnumerator<UserMailMergeColumn> GetEnumerator()
        {
            return new GenericWrapperEnumerator<UserMailMergeColumn, MailMergeChildRNode>(
                MailMergeChildRNode.GetMailMergeColumn,
                m_nodes.GetEnumerator());
        }

        #region IList<UserMailMergeColumn> Members

        /// <summary>
        /// Gets or sets the column at the specified index.
        /// </summary>
        /// <param name="index">The zero based index of the column to get or set.</param>
        /// <returns>The column at the specified index.</returns>
        /// <exception cref="ArgumentOutOfRangeException">index is not a valid index in the queries collection.</exception>
        public UserMailMergeColumn this[Int32 index]
        {
            get { return ((MailMergeChildRNode) m_nodes[index]).MailMergeColumn; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");
                m_nodes[index] = value.Node;
            }
        }

        /// <summary>
        /// Returns the index of a column in the expressions collection.
        /// </summary>
        /// <param name="item">The column to look for in the query collection.</param>
        /// <returns>The index of the column specified.  If the item is not found in the collection, -1 is returned.</returns>
        public Int32 IndexOf(UserMailMergeColumn item)
        {
            Int32 result = -1;
            for (Int32 i = 0; i < m_nodes.Count && result == -1; i++)
            {
                // Matches by reference, not by value, so an equal but separate column is not
                // found.
                if ((Object) this[i] == (Object) item)
                    result = i;
            }
            return result;
        }

        /// <summary>
        /// Inserts a column in the collection at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which column should be inserted.</param>
        /// <param name="item">The column to insert into the expressions collection.</param>
        /// <exception cref="ArgumentNullException">item is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">index is not a valid index in the queries collection.</exception>
        public void Insert(Int32 index, UserMailMergeColumn item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            m_nodes.Insert(index, item.Node);
        }

        /// <summary>
        /// Removes the column at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the column to remove.</param>
        /// <exception cref="ArgumentOutOfRangeException">index is not a valid index in the queries collection.</exception>
        public void RemoveAt(Int32 index)
        {
            m_nodes.RemoveAt(index);
        }

        #endregion

        #region ICollection<UserMailMergeColumn> Members

        /// <summary>
        /// Adds a column onto the collection.
        /// </summary>
        /// <param name="item">The column to add.</param>
        /// <exception cref="ArgumentNullException">item is null.</exception>
        public void Add(UserMailMergeColumn item)
        {
            if (item == null)
                throw new ArgumentNullException("item");

            m_nodes.Add(item.Node);
        }

        /// <summary>
        /// Removes all columns from the collection.
        /// </summary>
        public void Clear()
        {
            m_nodes.Clear();
        }

        /// <summary>
        /// Gets if a column exists in the collection.
        /// </summary>
        /// <param name="item">The column searched for.</param>
        /// <returns>True if the column exists in the collection, False if it does not.</returns>
        public Boolean Contains(UserMailMergeColumn item)
        {
            return IndexOf(item) != -1;
        }

        /// <summary>
        /// Copies the columns in the collection into an UserMailMergeColumn array.
        /// </summary>
        /// <param name="array">The array to copy the columns into.</param>
        /// <param name="arrayIndex">The index at which to start copying to the array.</param>
        public void CopyTo(UserMailMergeColumn[] array, Int32 arrayIndex)
        {
            if (array == null)
                throw new ArgumentNullException("array");

            // No bounds check is made on the array; too small an array throws
            // IndexOutOfRangeException partway through the copy.
            foreach (MailMergeChildRNode node in m_nodes)
                array[arrayIndex++] = node.MailMergeColumn;
        }

        /// <summary>
        /// Gets the number of columns in the collection.
        /// </summary>
        public override Int32 Count
        {
            get { return m_nodes.Count; }
        }

        /// <summary>
        /// Gets if the UserMailMergeColumnCollection can be modified.
        /// </summary>
        public Boolean IsReadOnly
        {
            // Read-only status comes from the shared node list, not from this wrapper.
            get { return m_nodes.IsReadOnly; }
        }

        /// <summary>
        /// Removes a column from the collection.
        /// </summary>
        /// <param name="item">The column to remove from the collection.</param>
        /// <returns>If the column specified is not found in the collection, False is returned.  Otherwise True.</returns>
        public Boolean Remove(UserMailMergeColumn item)
        {
            Int32 index = IndexOf(item);
            if (index == -1)
                return false;
            RemoveAt(index);
            return true;
        }

        #endregion
    }


    /// <summary>
    /// This mail merge object only works against the database of the user in which the xml
    /// file was created.  The corresponding GUIDs only match against the xml file created
    /// from the this database.  An instance of this class contains pivotal objects which render
    /// the class un-serializable.
    /// </summary>
    public sealed class SystemMailMerge : MailMerge
    {
        private SystemMailMerge()
            : base()
        {
        }

        private SystemMailMerge(IRLetterExpress letterExpress)
            : base()
        {
            IRLetterExpress = letterExpress;
        }

        private SystemMailMerge(StreamReaderHelper reader, UserProfile userProfile)
            : base()
        {
            // A merge loaded from a stream is filled by the base class's loader with the given
            // profile.
            LoadFromStream(reader, userProfile);
        }

        internal static SystemMailMerge Create(IRLetterExpress letterExpress)
        {
            if (letterExpress == null)
                return null;
            return new SystemMailMerge(letterExpress);
        }

        internal static SystemMailMerge Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            // Returns null when given no reader or no profile instead of throwing; callers must
            // check the result.
            if (reader == null || userProfile == null)
                return null;
            return new SystemMailMerge(reader, userProfile);
        }
    }
}
