// Stand-in for the business server: running a search; its criteria filter and order the table's rows into a Recordset.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types.Searches;
using Pivotal.Interop.ADODBLib;
using SearchOperator = DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator;

namespace Pivotal.Interop.Com.InMemory
{
    /// <summary>
    /// The criteria of one search. The engine sends the search's conditions (set_Condition) and its parameter values
    /// (Parameter, in order); a condition with no value on a parameter's field takes the next parameter value.
    /// </summary>
    internal sealed class MemSearchCriteria : IRSearchCriteria4, IPrivate_SearchCriteria
    {
        private readonly MemSearch m_search;
        private readonly List<MemCriteriaCondition> m_conditions = new List<MemCriteriaCondition>();
        private readonly List<object> m_parameters = new List<object>();
        private readonly List<byte[]> m_refinements = new List<byte[]>();
        private bool m_or;
        private bool m_orRefinements;
        private bool m_ignorePermissions;
        private byte[] m_queryBlob;
        private int m_count;

        internal MemSearchCriteria(MemSearch search)
        {
            m_search = search;
            ListView = search.ObtainListView();
        }

        /// <summary>The criteria of a stored search as its own rows give them (for refinements).</summary>
        private static MemSearchCriteria Stored(MemSearch search)
        {
            var criteria = new MemSearchCriteria(search) { m_or = search.OrCondition };
            for (int i = 0; i < search.NumberConditions; i++)
            {
                IRSearchCondition c = search.GetCondition(i);
                criteria.set_Condition(((IPrivate_Field)c.Field).FieldId, c.Operation, c.Value);
            }
            for (int i = 0; i < search.private_NumberRefinementSearches; i++)
                criteria.private_AddRefinementSearchId(search.private_GetRefinementSearchId(i));
            criteria.m_orRefinements = search.private_OrRefinements;
            return criteria;
        }

        private MemProfile P => m_search.P;

        public IRSearchConditions Conditions => new MemCriteriaConditions(m_conditions);
        public int CountOfMatchingRecords => m_count;
        public bool CountOfMatchingRecordsRequestFlag { get; set; }
        public string FullTextSearchString { get; set; }
        public int FullTextSearchType { private get; set; }
        public IRListView ListView { get; set; }
        public bool OrCondition { set => m_or = value; }
        public bool OrRefinements { set => m_orRefinements = value; }
        public object Parameter { set => m_parameters.Add(value); }
        public bool private_IgnorePermissions { set => m_ignorePermissions = value; }
        public bool private_IncludeDescriptor { get; set; }
        public bool private_IsActive => m_search.private_IsActive;
        public string private_SelectionList { get; private set; }
        public byte[] QueryBLOB { set => m_queryBlob = value; }
        public string QuickSearchString { get; set; }
        public int QuickSearchType { private get; set; }
        public int ResultsListLimit { get; set; }
        public string SelectionList { set => private_SelectionList = value; }
        public int StartRecord { get; set; }
        public byte[] StaticListId { get; set; }
        public bool UseSearchSource { private get; set; }

        public void set_Condition(byte[] fieldId, object conditionOperator, object value)
        {
            m_conditions.Add(new MemCriteriaCondition(P, fieldId, Convert.ToInt32(conditionOperator, CultureInfo.InvariantCulture), value));
        }

        public void private_AddRefinementSearchId(byte[] refinementId) => m_refinements.Add(refinementId);

        public Recordset LoadSearchResults() => new Recordset(Run());
        public Recordset private_LoadSearchResults(bool disableLockHintReadCommittedLock) => LoadSearchResults();

        // Active searches (notification queues) and criteria text for mail merges belong to their own issues.
        public Recordset LoadSearchResults2(out string queueId) => throw new NotSupportedException();
        public string Serialize() => throw new NotSupportedException();

        /// <summary>The matching rows as a table of the search table's fields, ordered by the list view's sort columns.</summary>
        private DataTable Run()
        {
            var table = (IPrivate_Table)m_search.Table;
            List<MemField> fields = ((MemFields)table.Fields).Items.Cast<MemField>().ToList();
            var result = new DataTable(table.TableName) { Locale = CultureInfo.InvariantCulture };
            foreach (MemField f in fields)
            {
                var type = (MemDataType)f.DataDictionary;
                DataColumn column = result.Columns.Add(f.FieldName, ClrType(type.Type));
                if (column.DataType == typeof(string) && type.Length > 0)
                    column.MaxLength = type.Length;
            }
            List<object[]> rows = Matching(table, fields).ToList();
            m_count = rows.Count;

            IOrderedEnumerable<object[]> ordered = null;
            IRResultsListFields columns = ListView?.Columns;
            foreach (IPrivate_ResultsListField sort in Enumerable.Range(0, columns?.Count ?? 0).Select(i => (IPrivate_ResultsListField)columns[i])
                .Where(c => c.SortOrder != SortType.None).OrderBy(c => c.SortPriority))
            {
                int i = result.Columns.IndexOf(((IPrivate_Field)sort.Field).FieldName);
                if (i < 0)
                    continue;
                Func<object[], object> key = r => r[i];
                bool down = sort.SortOrder == SortType.Descending;
                ordered = ordered == null ? (down ? rows.OrderByDescending(key, CellComparer.Instance) : rows.OrderBy(key, CellComparer.Instance))
                    : (down ? ordered.ThenByDescending(key, CellComparer.Instance) : ordered.ThenBy(key, CellComparer.Instance));
            }
            IEnumerable<object[]> page = (ordered ?? (IEnumerable<object[]>)rows).Skip(Math.Max(0, StartRecord - 1));
            if (ResultsListLimit > 0)
                page = page.Take(ResultsListLimit);
            foreach (object[] values in page)
                result.Rows.Add(values);
            result.AcceptChanges();
            return result;
        }

        private IEnumerable<object[]> Matching(IPrivate_Table table, List<MemField> fields)
        {
            if (m_queryBlob != null)
                throw new NotSupportedException("Running a query tree belongs to the query-tree issue.");
            if (!m_ignorePermissions && !P.CanRead(table.TableId))
                throw new COMException("No permission to read " + table.TableName + ".", MemSystem.E_ACCESSDENIED);
            MemSystem sys = P.System;
            string pk = table.PrimaryKeyField.FieldName;
            IEnumerable<DataRow> rows = sys.Rows(table.TableName);
            if (!string.IsNullOrEmpty(private_SelectionList))
            {
                List<byte[]> ids = private_SelectionList.Split(',').Select(s => Id.Create(s.Trim())?.ToByteArray()).ToList();
                rows = rows.Where(r => ids.Any(id => Bytes.Equal(id, MemSystem.Bin(r, pk))));
            }
            if (StaticListId != null)
            {
                List<byte[]> items = sys.Rows("Saved_List_Items", "Saved_Lists_Id", StaticListId).Select(r => MemSystem.Bin(r, "Record_Id")).ToList();
                rows = rows.Where(r => items.Any(id => Bytes.Equal(id, MemSystem.Bin(r, pk))));
            }
            List<MemCriteriaCondition> conditions = Bound();
            List<HashSet<string>> refinements = m_refinements.Select(id => sys.RowById("Saved_Lookups", id) ?? throw MemSystem.NotFound(id))
                .Select(r => new HashSet<string>(Stored(new MemSearch(P, r)).Run().Rows.Cast<DataRow>().Select(x => Id.Create(x[pk])?.ToString()))).ToList();
            foreach (DataRow row in rows)
            {
                object[] values = fields.Select(f => Cell(row, f)).ToArray();
                Func<MemCriteriaCondition, bool> test = c => c.Test(fields.FindIndex(f => Bytes.Equal(f.FieldId, c.FieldId)) is int i && i >= 0 ? values[i] : null);
                if (conditions.Count > 0 && !(m_or ? conditions.Any(test) : conditions.All(test)))
                    continue;
                string key = Id.Create(MemSystem.Bin(row, pk)).ToString();
                if (refinements.Count > 0 && !(m_orRefinements ? refinements.Any(s => s.Contains(key)) : refinements.All(s => s.Contains(key))))
                    continue;
                if (!string.IsNullOrEmpty(QuickSearchString) && !fields.Where(f => f.Findable).Any(f => Quick(Cell(row, f))))
                    continue;
                if (!string.IsNullOrEmpty(FullTextSearchString) && !values.OfType<string>().Any(v => v.IndexOf(FullTextSearchString, StringComparison.OrdinalIgnoreCase) >= 0))
                    continue;
                yield return values;
            }
        }

        /// <summary>The conditions with parameter values in place; an optional parameter without a value drops out.</summary>
        private List<MemCriteriaCondition> Bound()
        {
            List<DataRow> parameters = m_search.Parameters;
            var bound = new List<MemCriteriaCondition>();
            int next = 0;
            foreach (MemCriteriaCondition c in m_conditions)
            {
                if (c.Value != null || next >= parameters.Count || !Bytes.Equal(c.FieldId, MemSystem.Bin(parameters[next], "Field_Id")))
                {
                    bound.Add(c);
                    continue;
                }
                DataRow p = parameters[next];
                object value = next < m_parameters.Count ? m_parameters[next] : MemSystem.Str(p, "Default");
                next++;
                if (value != null || !MemSystem.Bool(p, "Is_Optional"))
                    bound.Add(new MemCriteriaCondition(P, c.FieldId, c.Operation, value));
            }
            return bound.Where(c => c.FieldId != null).ToList();
        }

        private bool Quick(object cell)
        {
            string text = cell as string;
            if (text == null)
                return false;
            switch ((QuickSearchCompareType)QuickSearchType)
            {
                case QuickSearchCompareType.StartsWith: return text.StartsWith(QuickSearchString, StringComparison.OrdinalIgnoreCase);
                case QuickSearchCompareType.ExactlySameValue: return string.Equals(text, QuickSearchString, StringComparison.OrdinalIgnoreCase);
                default: return text.IndexOf(QuickSearchString, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        internal static Type ClrType(BaseType type)
        {
            switch (type)
            {
                case BaseType.Id: case BaseType.Binary: case BaseType.Graphic: return typeof(byte[]);
                case BaseType.Integer: return typeof(int);
                case BaseType.Currency: case BaseType.Decimal: return typeof(decimal);
                case BaseType.Double: case BaseType.Float: return typeof(double);
                case BaseType.Boolean: return typeof(bool);
                case BaseType.Date: case BaseType.Time: case BaseType.DateTime: return typeof(DateTime);
                default: return typeof(string);
            }
        }

        /// <summary>A cell of the system file as its field's type: ids from hex, binaries from base64.</summary>
        internal static object Cell(DataRow row, MemField field)
        {
            string name = field.FieldName;
            if (MemSystem.Str(row, name) == null)
                return DBNull.Value;
            BaseType type = ((MemDataType)field.DataDictionary).Type;
            if (type == BaseType.Id)
                return MemSystem.Bin(row, name);
            if (type == BaseType.Binary || type == BaseType.Graphic)
                return Convert.FromBase64String(MemSystem.Str(row, name));
            if (type == BaseType.Boolean)
                return MemSystem.Bool(row, name);
            return Convert.ChangeType(MemSystem.Str(row, name), ClrType(type), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>One condition of a criteria: a field, the engine's ConditionOperator less one, and a value.</summary>
    internal sealed class MemCriteriaCondition : IRSearchCondition
    {
        private readonly MemProfile m_profile;

        internal MemCriteriaCondition(MemProfile profile, byte[] fieldId, int operation, object value)
        {
            m_profile = profile;
            FieldId = fieldId;
            Operation = operation;
            Value = value;
        }

        internal byte[] FieldId { get; }
        public IRField Field => m_profile.private_GetFieldInfo(FieldId);
        public int Operation { get; }
        public object Value { get; set; }

        internal bool Test(object cell)
        {
            cell = cell == DBNull.Value ? null : cell;
            string text = Convert.ToString(cell, CultureInfo.InvariantCulture) ?? string.Empty;
            string value = Convert.ToString(Value, CultureInfo.InvariantCulture) ?? string.Empty;
            switch ((SearchOperator)(Operation + 1))
            {
                case SearchOperator.IsEmpty: return text.Length == 0;
                case SearchOperator.IsNotEmpty: return text.Length > 0;
                case SearchOperator.IsDefined: return cell != null;
                case SearchOperator.IsNotDefined: return cell == null;
                case SearchOperator.Contains: return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                case SearchOperator.NotContains: return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) < 0;
                case SearchOperator.StartsWith: return text.StartsWith(value, StringComparison.OrdinalIgnoreCase);
                case SearchOperator.NotStartsWith: return !text.StartsWith(value, StringComparison.OrdinalIgnoreCase);
            }
            object other = Value == null || cell == null ? Value : cell is byte[] ? Id.Create(Value)?.ToByteArray()
                : cell is string ? value : Convert.ChangeType(Value, cell.GetType(), CultureInfo.InvariantCulture);
            int order = CellComparer.Instance.Compare(cell, other);
            switch ((SearchOperator)(Operation + 1))
            {
                case SearchOperator.Equal: return order == 0;
                case SearchOperator.NotEqual: return order != 0;
                case SearchOperator.Greater: return cell != null && other != null && order > 0;
                case SearchOperator.GreaterOrEqual: return cell != null && other != null && order >= 0;
                case SearchOperator.Less: return cell != null && other != null && order < 0;
                case SearchOperator.LessOrEqual: return cell != null && other != null && order <= 0;
                default: throw new COMException("Unknown condition operator " + Operation + ".", MemSystem.E_INVALIDARG);
            }
        }
    }

    internal sealed class MemCriteriaConditions : IRSearchConditions
    {
        private readonly List<MemCriteriaCondition> m_items;

        internal MemCriteriaConditions(List<MemCriteriaCondition> items)
        {
            m_items = items;
        }

        public int Count => m_items.Count;
        public IRSearchCondition this[int index] => m_items[index];
    }

    /// <summary>Orders cells: nulls last, text case-insensitively, ids by their bytes, else by value.</summary>
    internal sealed class CellComparer : IComparer<object>
    {
        internal static readonly CellComparer Instance = new CellComparer();

        public int Compare(object x, object y)
        {
            x = x == DBNull.Value ? null : x;
            y = y == DBNull.Value ? null : y;
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : 1) : -1;
            if (x is string a && y is string b)
                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            if (x is byte[] p && y is byte[] q)
                return string.CompareOrdinal(BitConverter.ToString(p), BitConverter.ToString(q));
            return ((IComparable)x).CompareTo(y);
        }
    }
}
