/*
 * Wraps one table's metadata behind a private IHelper strategy picked at construction.
 * SystemHelper reads each property live from a COM IRTable, while ProxyHelper decodes every value
 * once from a serialized stream and caches it. The public Table properties only forward to
 * m_helper, so callers see the same API either way. The static Create overloads are the entry
 * points and return null instead of a Table when their input is null. On the stream path, columns
 * get the parent Table, and referencing keys are found by scanning the user profile's table
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.ServerProxy;
using Pivotal.Core;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using System.Diagnostics.CodeAnalysis;
using Pivotal.Interop.Com;

namespace DordeLix.Pivotal.Engine.Types.Database
{
    /// <summary>
    /// The table class represents a persistent object. The type of a persistent object determines its structure, the
    /// state that is to be retained between access sessions, the kinds of services that can be provided through it, and
    /// the process by which such services are provided. Persistent object types are listed in appendix A of
    /// "Customizing Pivotal CRM". Every table must have a unique identification number — a 64-bit GUID.
    /// </summary>
    public class Table : IMetadataItem
    {
        /// <summary>
        /// Contract both back ends fulfil; each public Table property maps one-to-one onto a member
        /// here, so a new property needs a member here and an implementation in both helpers.
        /// </summary>
        private interface IHelper
        {
            IRTable IRTable
            {
                get;
            }
            Id Id
            {
                get;
            }
            string Name
            {
                get;
            }
            string DisplayName
            {
                get;
            }
            string PluralDisplayName
            {
                get;
            }
            ColumnCollection Columns
            {
                get;
            }
            Column PrimaryKeyColumn
            {
                get;
            }
            bool IsDeleteAllowed
            {
                get;
            }
            bool IsReplicated
            {
                get;
            }
            bool IsLogged
            {
                get;
            }
            ForeignKeyCollection ForeignKeys
            {
                get;
            }
            ForeignKeyCollection ReferencingForeignKeys
            {
                get;
            }
            bool DisplayInPickList
            {
                get;
            }
            bool IsFullTextIndexed
            {
                get;
            }
            TableType TableType
            {
                get;
            }
        }

        /// <summary>
        /// Live back end over a COM table: each getter calls into COM again on every access, and
        /// nothing is cached in this helper.
        /// </summary>
        private class SystemHelper : IHelper
        {
            /// <summary>
            /// Held as IPrivate_Table so the private_* members are reachable; the IRTable property
            /// hands back this same object.
            /// </summary>
            private IPrivate_Table m_table;

            internal SystemHelper(IRTable table)
            {
                // Direct cast: an IRTable that doesn't also implement IPrivate_Table throws
                // InvalidCastException here, at construction, not on the first property read.
                m_table = (IPrivate_Table)table;
            }

            public IRTable IRTable
            {
                get { return m_table; }
            }

            public Id Id
            {
                get
                {
                    // Every getter in this helper follows the same pattern: a COMException is
                    // passed to COMExceptionConverter.Convert and the result is thrown in its
                    // place, while other exception types pass through unchanged.
                    try
                    {
                        // The raw table id from COM is wrapped by Id.Create on each call.
                        return Id.Create(m_table.TableId);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string Name
            {
                get
                {
                    try
                    {
                        return m_table.TableName;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string DisplayName
            {
                get
                {
                    try
                    {
                        return m_table.private_DisplayName;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string PluralDisplayName
            {
                get
                {
                    try
                    {
                        return m_table.private_PluralDisplayName;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public ColumnCollection Columns
            {
                get
                {
                    try
                    {
                        // ColumnCollection.Create is called again over the COM Fields collection
                        // on every read.
                        return ColumnCollection.Create(m_table.Fields);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Column PrimaryKeyColumn
            {
                get
                {
                    try
                    {
                        return Column.Create(m_table.PrimaryKeyField);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }

                }
            }

            public bool IsDeleteAllowed
            {
                get
                {
                    try
                    {
                        return m_table.DeleteOK;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public bool IsReplicated
            {
                get
                {
                    try
                    {
                        // The COM flag is inverted: DontSync true gives IsReplicated false, and
                        // DontSync false gives true.
                        return !m_table.DontSync;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public bool IsLogged
            {
                get
                {
                    try
                    {
                        return m_table.JournalAdd;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public ForeignKeyCollection ForeignKeys
            {
                get
                {
                    try
                    {
                        // Built from the COM foreign key column list on each read; ProxyHelper
                        // instead derives this from its columns and caches it.
                        return ForeignKeyCollection.Create(m_table.private_ForeignKeyColumns);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public ForeignKeyCollection ReferencingForeignKeys
            {
                get
                {
                    try
                    {
                        return ForeignKeyCollection.Create(m_table.private_ReferencingForeignKeyColumns);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public bool DisplayInPickList
            {
                get
                {
                    try
                    {
                        return m_table.private_DisplayInPickList;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public bool IsFullTextIndexed
            {
                get
                {
                    try
                    {
                        return m_table.private_FullTextIndexed;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public TableType TableType
            {
                get
                {
                    try
                    {
                        // Raw COM codes sit one below TableType: raw 0 gives 1 (Table), raw 1
                        // gives SystemView, raw 2 gives ReadOnlyView. ProxyHelper applies the same
                        // shift.
                        return (TableType)(m_table.private_TableType + 1);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }
        }

        /// <summary>
        /// Offline back end: the constructor consumes one serialized table record from the reader
        /// in a fixed order, and later getters return cached fields without touching the stream
        /// again. The two foreign key collections are the only members computed later, on first
        /// read.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            private Id m_tableId;
            private ColumnCollection m_columns;
            private string m_tableName;
            private string m_displayName;
            private string m_pluralDisplayName;
            private bool m_deleteAllowed;
            private bool m_replicated;
            private bool m_logged;
            private bool m_displayInPickList;
            private bool m_fullTextSearchEnabled;
            private Column m_primaryKeyColumn;
            private TableType m_tableType;
            private ForeignKeyCollection m_foreignKeys;
            private ForeignKeyCollection m_referencingForeignKeys;
            /// <summary>
            /// Kept only for ReferencingForeignKeys, which needs the profile's full table
            /// collection.
            /// </summary>
            private UserProfile m_userProfile;
            /// <summary>
            /// The Table being built. It is passed to ColumnCollection.Create while the Table's own
            /// constructor is still running, so the parent's m_helper is not yet assigned and code
            /// reached from here can't read the parent's properties.
            /// </summary>
            private Table m_parent;

            internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile, Table parent)
            {
                m_parent = parent;
                m_userProfile = userProfile;

                short version = reader.ReadShort();

                // The record starts with a short version number; any value outside
                // SERVER_VERSION_SP11 to SERVER_VERSION inclusive is rejected with
                // InvalidDataException before anything else is read.
                if ((version < SystemProxyHelper.SERVER_VERSION_SP11) || (version > SystemProxyHelper.SERVER_VERSION))
                {
                    throw new InvalidDataException(CoreResource.InvalidSerializedVersion);
                }

                // Id.IdLength bytes of table id follow the version.
                m_tableId = Id.Create(reader.ReadBytes(Id.IdLength));

                // The column records come next and are consumed by ColumnCollection.Create, which
                // has to leave the reader at the primary key id.
                m_columns = ColumnCollection.Create(reader, userProfile, m_parent);

                Id primaryKeyColumnId = Id.Create(reader.ReadBytes(Id.IdLength));
                // The primary key id is resolved against the columns just read; when Id.Create
                // yields null, m_primaryKeyColumn stays null.
                if (primaryKeyColumnId != null)
                {
                    m_primaryKeyColumn = m_columns[primaryKeyColumnId];
                }

                // Six 8-byte fields are read and discarded; they must still be consumed so the
                // name and flags after them are read from the right offsets.
                reader.ReadBytes(8);
                reader.ReadBytes(8);
                reader.ReadBytes(8);
                reader.ReadBytes(8);
                reader.ReadBytes(8);
                reader.ReadBytes(8);

                // The remaining fields are strictly ordered; adding, removing or reordering a read
                // shifts every later value.
                m_tableName = reader.ReadAsCRString();
                m_deleteAllowed = reader.ReadBool();
                // The stored flag is inverted, matching SystemHelper's inversion of DontSync.
                m_replicated = !reader.ReadBool();
                m_logged = reader.ReadBool();
                // One more 8-byte field and three strings are skipped to keep the reader aligned.
                reader.ReadBytes(8);
                reader.ReadAsCRString();
                reader.ReadAsCRString();
                reader.ReadAsCRString();
                m_displayInPickList = reader.ReadBool();
                m_fullTextSearchEnabled = reader.ReadBool();
                m_displayName = reader.ReadAsCRString();
                m_pluralDisplayName = reader.ReadAsCRString();
                // A single byte plus one, as in SystemHelper: byte 0 becomes TableType.Table and
                // byte 2 becomes ReadOnlyView.
                m_tableType = (TableType)(reader.ReadByte() + 1);
            }

            public IRTable IRTable
            {
                // No COM object exists on this path, so Table.IRTable is null for tables built
                // from a stream.
                get { return null; }
            }

            public Id Id
            {
                get { return m_tableId; }
            }

            public string Name
            {
                get { return m_tableName; }
            }

            public string DisplayName
            {
                get { return m_displayName; }
            }

            public string PluralDisplayName
            {
                get { return m_pluralDisplayName; }
            }

            public ColumnCollection Columns
            {
                get { return m_columns; }
            }

            public Column PrimaryKeyColumn
            {
                get { return m_primaryKeyColumn; }
            }

            public bool IsDeleteAllowed
            {
                get { return m_deleteAllowed; }
            }

            public bool IsReplicated
            {
                get { return m_replicated; }
            }

            public bool IsLogged
            {
                get { return m_logged; }
            }

            public ForeignKeyCollection ForeignKeys
            {
                get
                {
                    // Built on first read from the cached columns and kept, so later reads return
                    // the same collection. Columns whose IsForeignKey is false are skipped; a
                    // table with no foreign keys passes an empty list to
                    // ForeignKeyCollection.Create.
                    if (m_foreignKeys == null)
                    {
                        List<ForeignKey> fkCollection = new List<ForeignKey>();
                        foreach(Column c in this.m_columns)
                        {
                            if(c.IsForeignKey)
                            {
                                fkCollection.Add(c.ForeignKey);
                            }
                        }
                        m_foreignKeys = ForeignKeyCollection.Create(fkCollection);
                    }
                    return m_foreignKeys;
                }
            }

            public ForeignKeyCollection ReferencingForeignKeys
            {
                get
                {
                    // Built lazily from the foreign keys of every table the user sees whose
                    // referenced column is in this table, then cached.
                    if (m_referencingForeignKeys == null)
                    {
                        List<ForeignKey> fkCollection = new List<ForeignKey>();
                        foreach (Table t in m_userProfile.GetMetaCollection<TableCollection>())
                        {
                            foreach (ForeignKey fk in t.ForeignKeys)
                            {
                                // Matching is by table Id, so a key of this table that points back
                                // at this table is included too. This first call reads ForeignKeys
                                // of every table in the profile. The result is then fixed, and
                                // tables added to the profile later are not seen.
                                if (fk.ReferencedColumn.Table.Id == m_tableId)
                                {
                                    fkCollection.Add(fk);
                                }
                            }
                        }
                        m_referencingForeignKeys = ForeignKeyCollection.Create(fkCollection);
                    }
                    return m_referencingForeignKeys;
                }
            }

            public bool DisplayInPickList
            {
                get { return m_displayInPickList; }
            }

            public bool IsFullTextIndexed
            {
                get { return m_fullTextSearchEnabled; }
            }

            public TableType TableType
            {
                get { return m_tableType; }
            }
        }

        /// <summary>
        /// Chosen by the constructor and never reassigned; each public member forwards to it.
        /// </summary>
        private IHelper m_helper;

        private Table()
        {
        }

        private Table(IRTable table)
        {
            m_helper = new SystemHelper(table);
        }

        private Table(StreamReaderHelper reader, UserProfile userProfile)
        {
            // Passing this gives the proxy's columns their Table; see m_parent for why the parent
            // can't be read yet.
            m_helper = new ProxyHelper(reader, userProfile, this);
        }

        internal static Table Create(IRTable table)
        {

            // A null COM table yields null, not an exception, so callers must check the result.
            if (table == null) return null;
            return new Table(table);
        }

        internal static Table Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            // Both arguments are required; if either is null, the method returns null without
            // reading from the stream.
            if (userProfile == null || reader == null) return null;
            return new Table(reader, userProfile);
        }

        /// <summary>
        /// Null for tables built from a stream.
        /// </summary>
        internal IRTable IRTable
        {
            get
            {
                return m_helper.IRTable;
            }
        }

        /// <summary>
        /// The Id of this table.
        /// </summary>
        public Id Id
        {
            get
            {
                return m_helper.Id;
            }
        }

        /// <summary>
        /// The logical name of this table.
        /// </summary>
        public string Name
        {
            get
            {
                return m_helper.Name;
            }
        }

        /// <summary>
        /// Gets the user-defined display name of this table.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return m_helper.DisplayName;
            }
        }

        /// <summary>
        /// The user-defined plural display name for this table.
        /// </summary>
        public string PluralDisplayName
        {
            get
            {
                return m_helper.PluralDisplayName;
            }
        }

        /// <summary>
        /// Collection of columns belonging to this table.
        /// </summary>
        public ColumnCollection Columns
        {
            get
            {
                return m_helper.Columns;
            }
        }

        /// <summary>
        /// Primary key column for this table.
        /// </summary>
        public Column PrimaryKeyColumn
        {
            get
            {
                return m_helper.PrimaryKeyColumn;
            }
        }

        /// <summary>
        /// Indicates whether the Delete action is allowed for this table.
        /// </summary>
        public bool IsDeleteAllowed
        {
            get
            {
                return m_helper.IsDeleteAllowed;
            }
        }

        /// <summary>
        /// Indicates whether this table is replicated.
        /// </summary>
        /// <remarks>
        /// If this table represents a view, this property returns <code>False</code>.
        /// </remarks>
        public bool IsReplicated
        {
            get
            {
                return m_helper.IsReplicated;
            }
        }

        /// <summary>
        /// Indicates whether this table is logged to replication.
        /// </summary>
        /// <remarks>
        /// If this table represents a view, this property returns <code>False</code>.
        /// </remarks>
        public bool IsLogged
        {
            get
            {
                return m_helper.IsLogged;
            }
        }

        /// <summary>
        /// Collection of foreign key columns belonging to this table.
        /// </summary>
        /// <remarks>
        /// If this table represents a view, this property returns <code>Null</code>.
        /// </remarks>
        public ForeignKeyCollection ForeignKeys
        {
            get
            {
                return m_helper.ForeignKeys;
            }
        }

        /// <summary>
        /// Collection of foreign keys which reference this table.
        /// </summary>
        /// <remarks>
        /// If this table represents a view, this property returns <code>Null</code>.
        /// </remarks>
        public ForeignKeyCollection ReferencingForeignKeys
        {
            get
            {
                return m_helper.ReferencingForeignKeys;
            }
        }

        /// <summary>
        /// Indicates whether this table is displayed in a choice list.
        /// </summary>
        /// <remarks>
        /// If this table represents a view, this property returns <code>False</code>.
        /// </remarks>
        public bool DisplayInPickList
        {
            get
            {
                return m_helper.DisplayInPickList;
            }
        }

        /// <summary>
        /// Indicates whether this table is flagged for full-text searching.
        /// </summary>
        /// <remarks>
        /// If this table represents a view, this property returns <code>False</code>.
        /// </remarks>
        public bool IsFullTextIndexed
        {
            get
            {
                return m_helper.IsFullTextIndexed;
            }
        }

        /// <summary>
        /// The type of table.
        /// </summary>
        public TableType TableType
        {
            get
            {
                return m_helper.TableType;
            }
        }
    }
}
