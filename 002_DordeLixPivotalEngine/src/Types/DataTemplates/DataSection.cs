/*
 * Exposes a data section as one read-only object whose properties all forward to a private helper
 * chosen when it is built. SystemHelper reads each value from a live COM segment on every access
 * and rethrows any COMException after passing it through COMExceptionConverter. ProxyHelper reads
 * a whole serialized record from a stream once, in a fixed field order, resolving table and column
 * ids through a UserProfile, and from then on only returns stored fields. The Create factories
 * return null when an input is null, while the constructors throw, so callers choose whether a
 * missing source is an error. A stream-backed section has no COM segment, so its IRSegment is
 * null.
 */
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.DataServices;
using DordeLix.Pivotal.Engine.Types.Database;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;

namespace DordeLix.Pivotal.Engine.Types.DataTemplates
{
    /// <summary>
    /// Read-only representation of a data section.
    /// </summary>
    public class DataSection
    {
        /// <summary>
        /// Assigned only by the two internal constructors and never replaced afterwards, so which
        /// helper kind backs an instance is fixed for its lifetime.
        /// </summary>
        private IHelper m_helper;

        private DataSection()
        {
        }

        /// <summary>
        /// Wraps a live segment; unlike Create, a null segment raises ArgumentNullException instead
        /// of yielding null.
        /// </summary>
        internal DataSection(IRSegment segment)
        {
            if (segment == null)
            {
                throw new ArgumentNullException("segment");
            }

            m_helper = new SystemHelper(segment);
        }

        /// <summary>
        /// Deserializes right away: the ProxyHelper constructor consumes this section's whole
        /// record, leaving the reader positioned just past it for whatever the caller reads next.
        /// </summary>
        internal DataSection(StreamReaderHelper reader, UserProfile userProfile)
        {
            if (reader == null)
            {
                throw new ArgumentNullException("reader");
            }

            if (userProfile == null)
            {
                throw new ArgumentNullException("userProfile");
            }

            m_helper = new ProxyHelper(reader, userProfile);
        }

        /// <summary>
        /// Null-tolerant entry point: a null segment gives a null section, so callers can pass an
        /// absent segment straight through without checking first.
        /// </summary>
        internal static DataSection Create(IRSegment segment)
        {
            if (segment == null)
            {
                return null;
            }

            return new DataSection(segment);
        }

        /// <summary>
        /// If either argument is null, nothing is read and the stream position is left unchanged.
        /// </summary>
        internal static DataSection Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            if (reader == null || userProfile == null)
            {
                return null;
            }

            return new DataSection(reader, userProfile);
        }

        /// <summary>
        /// Returns the underlying COM segment for the live variant and null for a section read from
        /// a stream.
        /// </summary>
        internal IRSegment IRSegment
        {
            get
            {
                return m_helper.IRSegment;
            }
        }

        internal bool IsSecondary
        {
            get
            {
                return m_helper.IsSecondary;
            }
        }

        internal bool ReadOnly
        {
            get
            {
                return m_helper.ReadOnly;
            }
        }

        internal bool AddProhibited
        {
            get
            {
                return m_helper.AddProhibited;
            }
        }

        internal bool DeleteProhibited
        {
            get
            {
                return m_helper.DeleteProhibited;
            }
        }

        internal bool LogSecondary
        {
             get
            {
                return m_helper.LogSecondary;
            }
        }

        /// <summary>
        /// Gives the column that links this section to its parent. On the COM path, every call
        /// builds a new Column from the segment's LinkField.
        /// </summary>
        internal Column GetForeignKeyColumn()
        {
            return m_helper.ForeignKeyColumn;
        }
        /// <summary>
        /// Stream-backed sections return the table resolved during deserialization, or null when
        /// the stored id was empty.
        /// </summary>
        internal Table LogSecondaryTable
        {
            get
            {
                return m_helper.LogSecondaryTable;
            }
        }
        /// <summary>
        /// A database-independent, read-only identifier of this object.
        /// </summary>
        public Id Id
        {
            get
            {
                return m_helper.Id;
            }
        }

        /// <summary>
        /// Gets the name of the data section.
        /// </summary>
        public string Name
        {
            get
            {
                return m_helper.Name;
            }
        }

        /// <summary>
        /// Gets the table this data section refers to.
        /// </summary>
        public Table Table
        {
            get
            {
                return m_helper.Table;
            }
        }
        /// <summary>
        /// Provides access to a read-only list of <see cref="DataSectionColumn" /> objects.
        /// </summary>
        public DataSectionColumnCollection DataSectionColumns
        {
            get
            {
                return m_helper.DataSectionColumns;
            }
        }
        /// <summary>
        /// Gets a read-only collection of columns with sort directions (0..1) to be applied against the data section
        /// (in addition to any search sort spec).
        /// </summary>
        public IList<SortingColumn> SortingColumns
        {
            get
            {
                // On the COM path, the list is built on first access and cached. On the stream
                // path, it is built during deserialization. Either way it holds zero or one entry.
                return this.m_helper.SortingColumns;
            }
        }

        /// <summary>
        /// Live variant: every getter queries the COM segment at call time, so results track the
        /// segment's current state. The only cached value is the sorting list.
        /// </summary>
        private class SystemHelper : IHelper
        {
            /// <summary>
            /// The single COM object every getter reads from. It is set once in the constructor.
            /// </summary>
            private IPrivate_Segment m_segment;
            private ReadOnlyCollection<SortingColumn> m_sortingColumns = null;
            internal SystemHelper(IRSegment segment)
            {
                // Explicit interface cast: a segment that does not implement IPrivate_Segment
                // raises InvalidCastException here, before any property is used.
                m_segment = (IPrivate_Segment)segment;
            }

            public IRSegment IRSegment
            {
                get
                {
                    return m_segment;
                }
            }

            public bool IsSecondary
            {
                get
                {
                    try
                    {
                        return m_segment.IsSecondary;
                    }
                    catch (COMException exception)
                    {
                        // Convert builds the exception that is thrown in place of the raw COM
                        // error; the same pattern repeats in every getter below.
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public bool ReadOnly
            {
                get
                {
                    try
                    {
                        return m_segment.ReadOnly;
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public bool AddProhibited
            {
                get
                {
                    try
                    {
                        return m_segment.AddProhibited;
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public bool DeleteProhibited
            {
                get
                {
                    try
                    {
                        return m_segment.DeleteProhibited;
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public bool LogSecondary
            {
                get
                {
                    try
                    {
                        // The facade name LogSecondary maps to the segment's IsLogSecondary
                        // member.
                        return m_segment.IsLogSecondary;
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public Column ForeignKeyColumn
            {
                get 
                {
                    try
                    {
                        // A new Column wrapper is created on every call rather than cached.
                        return Column.Create(m_segment.LinkField);
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }
            public Table LogSecondaryTable
            {
                get 
                {
                    try
                    {
                        // Goes through the IRSegment property, which returns the same m_segment,
                        // and casts it to IRSegment4 on each call to reach LogSecondaryTable.
                        return Table.Create(((IRSegment4)IRSegment).LogSecondaryTable);
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public Id Id
            {
                get
                {
                    try
                    {
                        return Id.Create(m_segment.SegmentId, false);
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public string Name
            {
                get
                {
                    try
                    {
                        return m_segment.SegmentName;
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public Table Table
            {
                get
                {
                    try
                    {
                        return Table.Create(m_segment.Table);
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public DataSectionColumnCollection DataSectionColumns
            {
                get
                {
                    try
                    {
                        // Builds a fresh collection wrapper from the segment's column list on each
                        // access.
                        return DataSectionColumnCollection.Create(m_segment.private_DataSectionColumns);
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }

            public IList<SortingColumn> SortingColumns
            {
                get 
                {
                    try
                    {
                        // The cache is checked on each call; once built, the same
                        // ReadOnlyCollection instance is returned, so later changes to the
                        // segment's sort settings are not reflected.
                        if (this.m_sortingColumns == null) 
                        {
                            Collection<SortingColumn> list = new Collection<SortingColumn>();
                            // Column.Create may yield null for the sort field, which the next
                            // check handles by leaving the list empty.
                            Column column = Column.Create(m_segment.SortField);
                            if (column != null)
                            {
                                // For example, SortDescending true gives one entry with
                                // SortDirection.Descending, and false gives Ascending.
                                list.Add(new SortingColumn(column, m_segment.SortDescending ? SortDirection.Descending : SortDirection.Ascending));
                            }

                            // Wrapped read-only so callers cannot add to or remove from the cached
                            // list.
                            this.m_sortingColumns = new ReadOnlyCollection<SortingColumn>(list);
                        }

                        return this.m_sortingColumns;
                    }
                    catch (COMException exception)
                    {
                        throw COMExceptionConverter.Convert(exception);
                    }
                }
            }
        }

        /// <summary>
        /// Snapshot variant: the constructor reads every value from the stream, and each getter
        /// afterwards just returns a field, with no further I/O or COM calls.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            /// <summary>
            /// Record format version expected as the first short of each serialized section. Any
            /// other value aborts before anything else is read.
            /// </summary>
            private const short SEGMENT_VERSION = 2;

            private Id m_id;
            private string m_name;
            private bool m_secondarySegment;
            private Table m_table;
            private DataSectionColumnCollection m_dataSectionColumns;
            private bool m_readOnly;
            private bool m_addProhibited;
            private bool m_deleteProhibited;
            private bool m_logSecondary;
            private Column m_foreignKeyColumn;
            private Table m_logSecondaryTable;
            private ReadOnlyCollection<SortingColumn> m_sortingColumns = null;
            /// <summary>
            /// Field order read: version, id, name, secondary flag, table id, column records,
            /// foreign-key column id, sort column id, log-secondary flag, sort-descending flag,
            /// add-prohibited, delete-prohibited, read-only, log-secondary table id. The writer
            /// must use the same order, because one misplaced field shifts every read after it.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile)
            {
                short requestedVersion = reader.ReadShort();
                if (requestedVersion != SEGMENT_VERSION)
                {
                    throw new InvalidDataException(global::Pivotal.Core.CoreResource.InvalidSerializedVersion);
                }

                // Every id occupies exactly Id.IdLength bytes in the stream, so ids are read with
                // a fixed-size ReadBytes.
                m_id = Id.Create(reader.ReadBytes(Id.IdLength));
                m_name = reader.ReadAsCRString();

                m_secondarySegment = reader.ReadBool();

                // Id.Create can yield null for these bytes, as the check shows; in that case
                // m_table stays null and no lookup is made.
                Id tableId = Id.Create(reader.ReadBytes(Id.IdLength));
                if (tableId != null)
                {
                    m_table = userProfile.GetTable(tableId);
                }

                // The column collection reads its own nested records from the same reader, so it
                // must come between the table id and the foreign-key id.
                m_dataSectionColumns = DataSectionColumnCollection.Create(reader, userProfile);

                Id fkColumnId = Id.Create(reader.ReadBytes(Id.IdLength));
                if (fkColumnId != null)
                {
                    m_foreignKeyColumn = userProfile.GetColumn(fkColumnId);
                }

                // The sort column id is read here but only used after the next two booleans, which
                // keeps the stream order intact.
                Id sortColumnId = Id.Create(reader.ReadBytes(Id.IdLength));
                
                m_logSecondary = reader.ReadBool();

                // The direction flag is always consumed, even when there is no sort column, so
                // that the following fields stay aligned.
                SortDirection sortDirection = (reader.ReadBool() ? SortDirection.Descending : SortDirection.Ascending);
                Collection<SortingColumn> sortingCol = new Collection<SortingColumn>();
                // With no sort column id, the list stays empty, matching the COM variant's empty
                // result.
                if (sortColumnId != null)
                {
                    sortingCol.Add(new SortingColumn(userProfile.GetColumn(sortColumnId), sortDirection));
                }
                this.m_sortingColumns = new ReadOnlyCollection<SortingColumn>(sortingCol);

                // The three permission flags are stored as add, delete, then read-only, which
                // differs from the order of the property declarations.
                m_addProhibited = reader.ReadBool();
                m_deleteProhibited = reader.ReadBool();
                m_readOnly = reader.ReadBool();
    
                // Last field of the record; a null id leaves m_logSecondaryTable null.
                Id logSecondaryTableId = Id.Create(reader.ReadBytes(Id.IdLength));
                if (logSecondaryTableId != null)
                {
                    m_logSecondaryTable = userProfile.GetTable(logSecondaryTableId);
                }
            }

            /// <summary>
            /// A deserialized section has no live segment, so this is always null.
            /// </summary>
            public IRSegment IRSegment
            {
                get
                {
                    return null;
                }
            }

            public bool IsSecondary
            {
                get
                {
                    return m_secondarySegment;
                }
            }

            public bool ReadOnly
            {
                get
                {
                    return m_readOnly;
                }
            }

            public bool AddProhibited
            {
                get
                {
                    return m_addProhibited;
                }
            }

            public bool DeleteProhibited
            {
                get
                {
                    return m_deleteProhibited;
                }
            }

            public bool LogSecondary
            {
                get
                {
                    return m_logSecondary;
                }
            }

            public Column ForeignKeyColumn
            {
                get 
                {
                    return m_foreignKeyColumn;
                }
            }

            public Table LogSecondaryTable
            {
                get
                {
                    return m_logSecondaryTable;
                }
            }

            public Id Id
            {
                get
                {
                    return m_id;
                }
            }

            public string Name
            {
                get
                {
                    return m_name;
                }
            }

            public Table Table
            {
                get
                {
                    return m_table;
                }
            }

            public DataSectionColumnCollection DataSectionColumns
            {
                get
                {
                    return m_dataSectionColumns;
                }
            }

            public IList<SortingColumn> SortingColumns
            {
                get 
                {
                    return this.m_sortingColumns;
                }
            }
        }

        /// <summary>
        /// The contract both variants fulfil; each DataSection property maps one-to-one onto a
        /// member here.
        /// </summary>
        private interface IHelper
        {
            IRSegment IRSegment { get; }
            bool IsSecondary { get; }
            bool ReadOnly { get; }
            bool AddProhibited { get; }
            bool DeleteProhibited { get; }
            bool LogSecondary { get; }
            Column ForeignKeyColumn { get; }
            Table LogSecondaryTable { get; }
            Id Id { get; }
            string Name { get; }
            Table Table { get; }
            DataSectionColumnCollection DataSectionColumns { get; }
            IList<SortingColumn> SortingColumns { get; }
        }
    }
}
