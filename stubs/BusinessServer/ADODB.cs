// Stand-in for the business server's ADO type library (Pivotal.Interop.ADODBLib): called members only, a Recordset over a DataTable.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Pivotal.Interop.ADODBLib
{
    /// <summary>
    /// A disconnected recordset over the rows of a DataTable; a bookmark is a record's 1-based place among all records ever held.
    /// Its batch (added, changed and deleted rows, and the ids of deleted records) is what the server saves.
    /// </summary>
    public class Recordset : Pivotal.Interop.Com.IPrivate_Recordset
    {
        private readonly DataTable m_table;
        private readonly List<DataRow> m_rows;
        private readonly List<object> m_deletedIds = new List<object>();
        private readonly List<object[]> m_fieldChanged = new List<object[]>();
        private int m_current;

        public Recordset(DataTable table)
        {
            m_table = table;
            m_rows = table.Rows.Cast<DataRow>().ToList();
            Fields = new Fields(this, table);
            m_current = m_rows.Count > 0 ? 0 : -1;
        }

        private static bool Live(DataRow row) => row.RowState != DataRowState.Deleted && row.RowState != DataRowState.Detached;
        private List<int> LiveIndexes => Enumerable.Range(0, m_rows.Count).Where(i => Live(m_rows[i])).ToList();

        internal DataTable Table => m_table;

        /// <summary>Computes a record's formula columns from its other cells, as the server does; none when not set.</summary>
        internal Action<DataRow> Recalculate;

        internal DataRow Current => m_current >= 0 && m_current < m_rows.Count && Live(m_rows[m_current]) ? m_rows[m_current] : throw new InvalidOperationException("No current record.");

        public PositionEnum AbsolutePosition
        {
            get
            {
                if (BOF) return PositionEnum.adPosBOF;
                if (EOF) return PositionEnum.adPosEOF;
                int place = LiveIndexes.IndexOf(m_current);
                return place < 0 ? PositionEnum.adPosUnknown : (PositionEnum)(place + 1);
            }
            set
            {
                List<int> live = LiveIndexes;
                int place = (int)value;
                m_current = value == PositionEnum.adPosBOF ? -1 : place >= 1 && place <= live.Count ? live[place - 1] : m_rows.Count;
            }
        }

        public bool BOF => m_current < 0 || LiveIndexes.Count == 0;
        public bool EOF => m_current >= m_rows.Count || LiveIndexes.Count == 0;

        public object Bookmark
        {
            get => Current == null ? null : (object)(double)(m_current + 1);
            set => m_current = (int)Convert.ToDouble(value) - 1;
        }

        public Fields Fields { get; }
        public int RecordCount => LiveIndexes.Count;

        public int Status
        {
            get
            {
                switch (Current.RowState)
                {
                    case DataRowState.Added: return (int)RecordStatusEnum.adRecNew;
                    case DataRowState.Modified: return (int)RecordStatusEnum.adRecModified;
                    default: return (int)RecordStatusEnum.adRecUnmodified;
                }
            }
        }

        public void AddNew() => AddNew(Type.Missing, Type.Missing);

        public void AddNew(object fieldList, object values)
        {
            DataRow row = m_table.NewRow();
            if (fieldList is object[] names)
                for (int i = 0; i < names.Length; i++)
                    row[(string)names[i]] = ((object[])values)[i] ?? DBNull.Value;
            m_table.Rows.Add(row);
            m_rows.Add(row);
            m_current = m_rows.Count - 1;
        }

        public void Delete(AffectEnum affectRecords) => Current.Delete();

        /// <summary>The values of the next rows from the current one, as [field, row]; moves past them.</summary>
        public object GetRows(int rows, BookmarkEnum start, object fields)
        {
            var taken = new List<DataRow>();
            for (; taken.Count < rows && !EOF; MoveNext())
                taken.Add(Current);
            var result = new object[m_table.Columns.Count, taken.Count];
            for (int r = 0; r < taken.Count; r++)
                for (int f = 0; f < m_table.Columns.Count; f++)
                    result[f, r] = taken[r][f];
            return result;
        }

        public void MoveFirst() => m_current = LiveIndexes.DefaultIfEmpty(-1).First();
        public void MoveLast() => m_current = LiveIndexes.DefaultIfEmpty(-1).Last();
        public void MoveNext() => m_current = LiveIndexes.Where(i => i > m_current).DefaultIfEmpty(m_rows.Count).First();
        public void MovePrevious() => m_current = LiveIndexes.Where(i => i < m_current).DefaultIfEmpty(-1).Last();

        /// <summary>Commits the current record's values into the batch as its baseline: later assignments are its changes.</summary>
        public void UpdateBatch(AffectEnum affectRecords) => Current.AcceptChanges();

        public System.Collections.ICollection DeletedRecordIds => m_deletedIds;

        public void AddDeletedRecordId(object id)
        {
            if (!m_deletedIds.Any(d => ((byte[])d).SequenceEqual((byte[])id)))
                m_deletedIds.Add(id);
        }

        /// <summary>The batch is saved: its changes become the records' values and no deleted ids remain.</summary>
        internal void ClearBatch()
        {
            m_table.AcceptChanges();
            m_deletedIds.Clear();
        }

        // The formula columns a field's change recomputed, as [column, bookmark] entries, until read.
        public void private_GetFieldChanged(out object[] fieldChanged)
        {
            fieldChanged = m_fieldChanged.Count > 0 ? m_fieldChanged.ToArray() : null;
            m_fieldChanged.Clear();
        }

        /// <summary>Sets a field of the current record, then recomputes the record's formula columns (Recalculate), noting those that change.</summary>
        internal void SetValue(DataColumn column, object value)
        {
            object[] before = Current.ItemArray;
            Current[column] = value;
            Recalculate?.Invoke(Current);
            foreach (DataColumn c in m_table.Columns)
                if (c != column && !Equals(before[c.Ordinal], Current[c]))
                    m_fieldChanged.Add(new object[] { c.ColumnName, Bookmark });
        }
    }

    public class Fields
    {
        private readonly List<Field> m_fields;

        internal Fields(Recordset recordset, DataTable table)
        {
            m_fields = table.Columns.Cast<DataColumn>().Select(c => new Field(recordset, c)).ToList();
        }

        public int Count => m_fields.Count;

        public Field this[object index] => index is string name
            ? m_fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new IndexOutOfRangeException(name)
            : m_fields[Convert.ToInt32(index)];
    }

    /// <summary>A column of the recordset; its ADO type code comes from the column's type.</summary>
    public class Field
    {
        private readonly Recordset m_recordset;
        private readonly DataColumn m_column;

        internal Field(Recordset recordset, DataColumn column)
        {
            m_recordset = recordset;
            m_column = column;
        }

        public int DefinedSize => m_column.MaxLength > 0 ? m_column.MaxLength : 0;
        public string Name => m_column.ColumnName;
        public object OriginalValue => m_recordset.Current.HasVersion(DataRowVersion.Original) ? m_recordset.Current[m_column, DataRowVersion.Original] : Value;

        public int Type
        {
            get
            {
                System.Type t = m_column.DataType;
                return t == typeof(byte[]) ? (m_column.MaxLength > 0 ? 128 : 205)
                    : t == typeof(string) ? (m_column.MaxLength > 0 ? 202 : 203)
                    : t == typeof(int) ? 3 : t == typeof(short) ? 2 : t == typeof(long) ? 20
                    : t == typeof(double) ? 5 : t == typeof(float) ? 4 : t == typeof(decimal) ? 131
                    : t == typeof(DateTime) ? 135 : t == typeof(bool) ? 11 : t == typeof(Guid) ? 72 : 12;
            }
        }

        public object Value
        {
            get => m_recordset.Current[m_column];
            set => m_recordset.SetValue(m_column, value ?? DBNull.Value);
        }
    }

    public enum PositionEnum
    {
        adPosUnknown = -1,
        adPosBOF = -2,
        adPosEOF = -3
    }

    public enum BookmarkEnum
    {
        adBookmarkCurrent = 0
    }

    public enum AffectEnum
    {
        adAffectCurrent = 1
    }

    public enum RecordStatusEnum
    {
        adRecNew = 1,
        adRecModified = 2,
        adRecUnmodified = 8
    }
}
