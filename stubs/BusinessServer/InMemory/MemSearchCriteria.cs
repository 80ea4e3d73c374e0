// Stand-in for the business server: running a search; its criteria filter and order the table's rows into a Recordset.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Searches;
using Pivotal.Interop.ADODBLib;
using Pivotal.Private.Core;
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
            // A stored query tree applies unless the engine sends its own (QueryBLOB).
            m_queryBlob = search.QueryTree;
        }

        /// <summary>The criteria of a stored search as its own rows give them (for refinements, descriptors, datasets, reports and letters).</summary>
        internal static MemSearchCriteria Stored(MemSearch search)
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

        /// <summary>The ids (as Id text) of the rows a stored search selects with the parameter values given.</summary>
        internal static HashSet<string> Ids(MemProfile profile, byte[] searchId, object[] parameters)
        {
            DataRow row = profile.System.RowById("Saved_Lookups", searchId) ?? throw MemSystem.NotFound(searchId);
            return Values(profile, row, ((IPrivate_Table)new MemSearch(profile, row).Table).PrimaryKeyField.FieldName, parameters);
        }

        /// <summary>The values (as text, ids as Id text) of one column over the rows a stored search selects.</summary>
        internal static HashSet<string> Values(MemProfile profile, DataRow search, string column, object[] parameters)
        {
            MemSearchCriteria criteria = Stored(new MemSearch(profile, search));
            criteria.m_parameters.AddRange(parameters ?? new object[0]);
            return new HashSet<string>(criteria.Run().Rows.Cast<DataRow>().Select(x => Text(x[column])), StringComparer.OrdinalIgnoreCase);
        }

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

        /// <summary>Stores the criteria into a search row (Saved_Lookups) and its Search_Conditions rows.</summary>
        internal void Store(DataRow search)
        {
            MemSystem sys = P.System;
            byte[] id = MemSystem.Bin(search, "Saved_Lookups_Id");
            MemSystem.Set(search, "Table_Id", ((IPrivate_Table)m_search.Table).TableId);
            MemSystem.Set(search, "Results_List_Id", (ListView as IPrivate_ListView)?.private_ListViewId);
            MemSystem.Set(search, "Or_Conditions", m_or);
            MemSystem.Set(search, "Or_Refinements", m_orRefinements);
            MemSystem.Set(search, "Refinements", m_refinements.Count == 0 ? null : string.Join("|", m_refinements.Select(r => Id.Create(r).ToString("H"))));
            MemSystem.Set(search, "Query_Tree", m_queryBlob == null ? null : Convert.ToBase64String(m_queryBlob));
            MemSystem.Set(search, "Quick_Search_Type", string.IsNullOrEmpty(QuickSearchString) ? (object)null : QuickSearchType);
            MemSystem.Set(search, "Quick_Search_Value", QuickSearchString);
            MemSystem.Set(search, "Full_Text_Search_Type", string.IsNullOrEmpty(FullTextSearchString) ? (object)null : FullTextSearchType);
            MemSystem.Set(search, "Full_Text_Search_Value", FullTextSearchString);
            foreach (DataRow old in sys.Rows("Search_Conditions", "Saved_Lookups_Id", id).ToList())
                old.Delete();
            DataTable conditions = sys.Table("Search_Conditions");
            for (int i = 0; i < m_conditions.Count; i++)
            {
                DataRow c = conditions.NewRow();
                MemSystem.Set(c, "Saved_Lookups_Id", id);
                MemSystem.Set(c, "Ordinal", i);
                MemSystem.Set(c, "Field_Id", m_conditions[i].FieldId);
                MemSystem.Set(c, "Operation", ((SearchOperator)(m_conditions[i].Operation + 1)).ToString());
                MemSystem.Set(c, "Value", m_conditions[i].Value);
                conditions.Rows.Add(c);
            }
        }

        /// <summary>An active search's results, with the id of a new notification queue for its later changes.</summary>
        public Recordset LoadSearchResults2(out string queueId)
        {
            if (!private_IsActive)
                throw new COMException("The search " + m_search.SearchName + " is not active.", MemSystem.E_INVALIDARG);
            queueId = P.System.Watch(((IPrivate_Table)m_search.Table).TableId);
            return LoadSearchResults();
        }

        /// <summary>The criteria as text (for reports and letters): the search, its conditions, parameters and options as XML.</summary>
        public string Serialize()
        {
            var root = new XElement("searchCriteria", new XAttribute("searchId", Id.Create(m_search.MemId).ToString()), new XAttribute("or", m_or),
                new XAttribute("orRefinements", m_orRefinements));
            root.Add(m_conditions.Select(c => new XElement("condition", new XAttribute("fieldId", Id.Create(c.FieldId).ToString()), new XAttribute("operation", c.Operation), Text(c.Value))));
            root.Add(m_parameters.Select(v => new XElement("parameter", Text(v))));
            root.Add(m_refinements.Select(r => new XElement("refinement", Id.Create(r).ToString())));
            if (m_queryBlob != null)
                root.Add(new XElement("queryTree", Convert.ToBase64String(m_queryBlob)));
            if (!string.IsNullOrEmpty(private_SelectionList))
                root.Add(new XElement("selection", private_SelectionList));
            if (StaticListId != null)
                root.Add(new XElement("staticList", Id.Create(StaticListId).ToString()));
            if (!string.IsNullOrEmpty(QuickSearchString))
                root.Add(new XElement("quick", new XAttribute("type", QuickSearchType), QuickSearchString));
            if (!string.IsNullOrEmpty(FullTextSearchString))
                root.Add(new XElement("fullText", new XAttribute("type", FullTextSearchType), FullTextSearchString));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        internal static string Text(object value)
        {
            return value == DBNull.Value ? null : value is byte[] b ? Id.Create(b).ToString() : value is DateTime d ? d.ToString("s", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>The matching rows as a table of the search table's fields, ordered by the list view's sort columns.</summary>
        private DataTable Run()
        {
            var table = (IPrivate_Table)m_search.Table;
            List<MemField> fields = ((MemFields)table.Fields).Items.Cast<MemField>().ToList();
            var result = new DataTable(table.TableName) { Locale = CultureInfo.InvariantCulture };
            foreach (MemField f in fields)
                AddColumn(result, f.FieldName, f);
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
            if (!m_ignorePermissions)
                P.Demand(table);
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
            Func<Func<byte[], object>, bool> tree = m_queryBlob == null ? null : MemQueryTree.Compile(P, m_queryBlob, new Queue<object>(m_parameters));
            List<HashSet<string>> refinements = m_refinements.Select(id => sys.RowById("Saved_Lookups", id) ?? throw MemSystem.NotFound(id))
                .Select(r => new HashSet<string>(Stored(new MemSearch(P, r)).Run().Rows.Cast<DataRow>().Select(x => Id.Create(x[pk])?.ToString()))).ToList();
            foreach (DataRow row in rows)
            {
                object[] values = fields.Select(f => Cell(row, f)).ToArray();
                Func<MemCriteriaCondition, bool> test = c => c.Test(fields.FindIndex(f => Bytes.Equal(f.FieldId, c.FieldId)) is int i && i >= 0 ? values[i] : null);
                if (conditions.Count > 0 && !(m_or ? conditions.Any(test) : conditions.All(test)))
                    continue;
                if (tree != null && !tree(id => fields.FindIndex(f => Bytes.Equal(f.FieldId, id)) is int i && i >= 0 ? values[i] : null))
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

        /// <summary>Adds a column of the field's type, text no longer than the field's length.</summary>
        internal static void AddColumn(DataTable table, string name, MemField field)
        {
            var type = (MemDataType)field.DataDictionary;
            DataColumn column = table.Columns.Add(name, ClrType(type.Type));
            if (column.DataType == typeof(string) && type.Length > 0)
                column.MaxLength = type.Length;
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

    /// <summary>
    /// A stored query tree (the engine's CArchive form), read back by the engine's own classes over the user's profile and
    /// made a row test. Nodes join their preceding sibling by their And/Or, a node's children follow its own test; a
    /// condition other than Fixed takes the next parameter value (in the engine's parameter order), else its stored
    /// value, and drops out when optional and given none.
    /// </summary>
    internal static class MemQueryTree
    {
        internal static Func<Func<byte[], object>, bool> Compile(MemProfile profile, byte[] blob, Queue<object> parameters)
        {
            QueryRootRNode root;
            using (var stream = new System.IO.MemoryStream(blob))
                root = new QueryRootRNode(new CArchiveReader(stream), UserProfile.Create(profile, null, null, null));
            return Fold(profile, root.ChildNodes, parameters);
        }

        private static Func<Func<byte[], object>, bool> Fold(MemProfile profile, QueryChildRNodeCollection nodes, Queue<object> parameters)
        {
            var tests = new List<KeyValuePair<LogicalOperatorType, Func<Func<byte[], object>, bool>>>();
            foreach (QueryChildRNode node in nodes)
            {
                Func<Func<byte[], object>, bool> own = Node(profile, node, parameters);
                Func<Func<byte[], object>, bool> children = node.ChildNodes.Count == 0 ? null : Fold(profile, node.ChildNodes, parameters);
                Func<Func<byte[], object>, bool> test = own == null ? children : children == null ? own : cell => own(cell) && children(cell);
                if (test != null)
                    tests.Add(new KeyValuePair<LogicalOperatorType, Func<Func<byte[], object>, bool>>(node.NodeType, test));
            }
            return cell =>
            {
                bool? result = null;
                foreach (var t in tests)
                    result = result == null ? t.Value(cell) : t.Key == LogicalOperatorType.Or ? result.Value || t.Value(cell) : result.Value && t.Value(cell);
                return result ?? true;
            };
        }

        private static Func<Func<byte[], object>, bool> Node(MemProfile profile, QueryChildRNode node, Queue<object> parameters)
        {
            if (node is FunctionChildRNode function)
            {
                byte[] column = function.Column.Id.ToByteArray();
                switch (function.Operation)
                {
                    case FunctionChildRNodeOperation.Empty: return Condition(profile, column, SearchOperator.IsEmpty, null);
                    case FunctionChildRNodeOperation.NotEmpty: return Condition(profile, column, SearchOperator.IsNotEmpty, null);
                    case FunctionChildRNodeOperation.Defined: return Condition(profile, column, SearchOperator.IsDefined, null);
                    case FunctionChildRNodeOperation.NotDefined: return Condition(profile, column, SearchOperator.IsNotDefined, null);
                    case FunctionChildRNodeOperation.CurrentUser: return Condition(profile, column, SearchOperator.Equal, profile.UserId);
                    case FunctionChildRNodeOperation.NotCurrentUser: return Condition(profile, column, SearchOperator.NotEqual, profile.UserId);
                    case FunctionChildRNodeOperation.CurrentContact: return Condition(profile, column, SearchOperator.Equal, profile.ContactId);
                    case FunctionChildRNodeOperation.NotCurrentContact: return Condition(profile, column, SearchOperator.NotEqual, profile.ContactId);
                    default: throw new COMException("Unknown function " + function.Operation + ".", MemSystem.E_INVALIDARG);
                }
            }
            var condition = node as ConditionChildRNode;
            if (condition == null)
                return null;
            object value = condition.ParameterValue;
            ConditionChildRNodeParameterType type = condition.ParameterType;
            if (type != ConditionChildRNodeParameterType.Fixed)
            {
                object given = parameters.Count > 0 ? parameters.Dequeue() : null;
                bool takesDefault = type == ConditionChildRNodeParameterType.Default || type == ConditionChildRNodeParameterType.OptionalWithDefault;
                value = given ?? (takesDefault ? value : null);
                if (value == null && (type == ConditionChildRNodeParameterType.Optional || type == ConditionChildRNodeParameterType.OptionalWithDefault))
                    return null;
            }
            if (value is ConditionChildRNodeParameter && (ConditionChildRNodeParameter)value == ConditionChildRNodeParameter.Today)
                value = DateTime.Today;
            byte[] id = condition.Column.Id.ToByteArray();
            switch (condition.Operation)
            {
                case ConditionChildRNodeOperation.Equal: return Condition(profile, id, SearchOperator.Equal, value);
                case ConditionChildRNodeOperation.NotEqual: return Condition(profile, id, SearchOperator.NotEqual, value);
                case ConditionChildRNodeOperation.LessThan: return Condition(profile, id, SearchOperator.Less, value);
                case ConditionChildRNodeOperation.LessThanOrEqual: return Condition(profile, id, SearchOperator.LessOrEqual, value);
                case ConditionChildRNodeOperation.GreaterThan: return Condition(profile, id, SearchOperator.Greater, value);
                case ConditionChildRNodeOperation.GreaterThanOrEqual: return Condition(profile, id, SearchOperator.GreaterOrEqual, value);
                case ConditionChildRNodeOperation.BeginsWith: return Condition(profile, id, SearchOperator.StartsWith, value);
                case ConditionChildRNodeOperation.NotBeginsWith: return Condition(profile, id, SearchOperator.NotStartsWith, value);
                case ConditionChildRNodeOperation.Contains: return Condition(profile, id, SearchOperator.Contains, value);
                case ConditionChildRNodeOperation.NotContains: return Condition(profile, id, SearchOperator.NotContains, value);
                case ConditionChildRNodeOperation.In:
                case ConditionChildRNodeOperation.NotIn:
                    // The values of the reference's column over its search's rows.
                    var reference = value as SearchReferenceParameter ?? throw new COMException("An In condition needs a search reference.", MemSystem.E_INVALIDARG);
                    DataRow search = profile.System.RowById("Saved_Lookups", reference.Search.Id.ToByteArray()) ?? throw MemSystem.NotFound(reference.Search.Id.ToByteArray());
                    HashSet<string> values = MemSearchCriteria.Values(profile, search, reference.Column.Name, null);
                    bool inside = condition.Operation == ConditionChildRNodeOperation.In;
                    return cell => values.Contains(MemSearchCriteria.Text(cell(id) ?? DBNull.Value) ?? string.Empty) == inside;
                default:
                    throw new COMException("Unknown condition " + condition.Operation + ".", MemSystem.E_INVALIDARG);
            }
        }

        private static Func<Func<byte[], object>, bool> Condition(MemProfile profile, byte[] column, SearchOperator operation, object value)
        {
            var test = new MemCriteriaCondition(profile, column, (int)operation - 1, value);
            return cell => test.Test(cell(column));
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
