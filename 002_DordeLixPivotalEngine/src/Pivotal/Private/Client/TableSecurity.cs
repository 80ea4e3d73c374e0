/*
 * Decodes per-table security records from a StreamReaderHelper and indexes them both by position
 * and by table Id. The collection reads a count and then that many records. Each record is a fixed
 * sequence of an Id, a permissions int, two booleans and a second Id. A list and an Id-to-index
 * dictionary are filled together, so both lookups stay aligned.
 */
using System.Collections;
using System.Collections.Generic;

using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine;
using Id = DordeLix.Pivotal.Engine.Id;

namespace Pivotal.Private.Client
{
    internal class TableSecurity
    {
        private Id m_tableId;
        private Pivotal.Interop.Com.EnumTablePermissions m_tablePermissions;
        private bool m_quickSearchAllowed;
        private bool m_fullTextSearchAllowed;
        private Id m_defaultSrlId;

        /// <summary>
        /// Reads Id.IdLength bytes for each Id, so the reader must be positioned exactly at a
        /// record start.
        /// </summary>
        private TableSecurity(StreamReaderHelper reader)
        {
            m_tableId = Id.Create(reader.ReadBytes(Id.IdLength));
            m_tablePermissions = (Pivotal.Interop.Com.EnumTablePermissions)reader.ReadInt();
            m_quickSearchAllowed = reader.ReadBool();
            m_fullTextSearchAllowed = reader.ReadBool();
            m_defaultSrlId = Id.Create(reader.ReadBytes(Id.IdLength));
        }

        internal static TableSecurity Create(StreamReaderHelper reader)
        {
            // A null reader yields null instead of throwing.
            return (reader == null) ? null : new TableSecurity(reader);
        }

        public Id TableId
        {
            get { return m_tableId; }
        }

        public Pivotal.Interop.Com.EnumTablePermissions TablePermissions
        {
            get { return m_tablePermissions; }
        }

        public bool QuickSearchAllowed
        {
            get { return m_quickSearchAllowed; }
        }

        public bool FullTextSearchAllowed
        {
            get { return m_fullTextSearchAllowed; }
        }

        public Id DefaultSearchResultsListId
        {
            get { return m_defaultSrlId; }
        }
    }

    internal class TableSecurityCollection : IEnumerable<TableSecurity>
    {
        private List<TableSecurity> m_tables;
        private Dictionary<Id, int> m_id2index;

        private TableSecurityCollection(StreamReaderHelper reader)
        {
            // A count of zero gives an empty collection; a negative count makes the List capacity
            // argument throw.
            int count = reader.ReadInt();
            m_tables = new List<TableSecurity>(count);
            m_id2index = new Dictionary<Id, int>();
            for (int i = 0; i < count; i++)
            {
                TableSecurity ts = TableSecurity.Create(reader);
                m_tables.Add(ts);
                // The dictionary index matches the list position because both are filled in the
                // same pass; a repeated TableId makes Dictionary.Add throw, aborting construction.
                m_id2index.Add(ts.TableId, i);
            }
        }

        internal static TableSecurityCollection Create(StreamReaderHelper reader)
        {
            return (reader == null) ? null : new TableSecurityCollection(reader);
        }

        internal int Count
        {
            get { return m_tables.Count; }
        }

        internal TableSecurity this[int index]
        {
            get { return m_tables[index]; }
        }

        internal TableSecurity this[Id id]
        {
            // Throws KeyNotFoundException when the Id is absent; call Contains first when that is
            // possible.
            get { return m_tables[m_id2index[id]]; }
        }

        internal bool Contains(Id id)
        {
            return m_id2index.ContainsKey(id);
        }

        #region IEnumerable Members

        public IEnumerator<TableSecurity> GetEnumerator()
        {
            return m_tables.GetEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return m_tables.GetEnumerator();
        }

        #endregion IEnumerable Members
    }
}
