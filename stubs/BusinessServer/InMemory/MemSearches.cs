// Stand-in for the business server: searches (Saved_Lookups rows), their conditions and results lists.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Searches;

namespace Pivotal.Interop.Com.InMemory
{
    internal sealed class MemSearches : MemItems<IRSearch>, IRSearches
    {
        internal MemSearches(IEnumerable<IRSearch> items) : base(items) { }
    }

    internal sealed class MemSearchDescriptions : MemItems<IRSearchDescription>, IPrivate_SearchDescriptions
    {
        internal MemSearchDescriptions(IEnumerable<IRSearchDescription> items) : base(items) { }
        public IRSearchDescription private_GetSearchDescription(string name) => Find(name);
    }

    internal sealed class MemSearchResultsLists : MemItems<IRSearchResultsList>, IRSearchResultsLists
    {
        internal MemSearchResultsLists(IEnumerable<IRSearchResultsList> items) : base(items) { }
    }

    internal sealed class MemResultsListFields : MemItems<IRResultsListField_>, IPrivate_ResultsListFields
    {
        internal MemResultsListFields(IEnumerable<IRResultsListField_> items) : base(items) { }
    }

    /// <summary>A search, also serving as its own description; conditions come from Search_Conditions.</summary>
    internal sealed class MemSearch : MemItem, IRSearch4, IPrivate_Search, IPrivate_SearchDescription
    {
        private IRTable m_table;

        internal MemSearch(MemProfile profile, DataRow row) : base(profile, row, "Saved_Lookups_Id", "Saved_Lookup_Name") { }

        private List<DataRow> Conditions => Sys.Rows("Search_Conditions", "Saved_Lookups_Id", MemId).OrderBy(r => MemSystem.Int(r, "Ordinal")).ToList();
        internal List<DataRow> Parameters => Conditions.Where(r => MemSystem.Bool(r, "Is_Parameter")).ToList();

        public byte[] SearchId => MemId;
        public byte[] Id => MemId;
        public string SearchName => MemName;
        public string private_Name => MemName;
        public string SearchTitle => Str("Title") ?? MemName;
        public string private_DisplayName => SearchTitle;
        public SearchBehaviorEnum Behavior => Str("Behavior") == null ? 0 : (SearchBehaviorEnum)Enum.Parse(typeof(SearchBehaviorEnum), Str("Behavior"), true);
        public AccessTypeEnum AccessType => (AccessTypeEnum)(int)MemProfile.Access(Row);
        public AccessType private_AccessType => MemProfile.Access(Row);
        public bool IsOwnedByCurrentUser => P.IsOwner(Row);
        public byte[] private_CreatedByUserId => Bin("Rn_Create_User");
        public string private_CreatedByEmployeeName => UserName("Rn_Create_User");
        public string private_EditedByEmployeeName => UserName("Rn_Edit_User");
        public bool private_IsActive => Bool("Is_Active");
        public bool private_IsRefinement => Bool("Is_Refinement");
        public int private_NumberRefinementSearches => Refinements.Length;
        public bool private_OrRefinements => Bool("Or_Refinements");
        public byte[] private_GetRefinementSearchId(int i) => Refinements[i];
        private byte[][] Refinements => (Str("Refinements") ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => DordeLix.Pivotal.Engine.Id.Create(s).ToByteArray()).ToArray();
        public bool OrCondition => Bool("Or_Conditions");
        public int NumberConditions => Conditions.Count;
        public IRSearchCondition GetCondition(int i) => new MemSearchCondition(P, Conditions[i]);
        public int NumberParameters => Parameters.Count;
        public object GetParameter(int ix) => new MemSearchCondition(P, Parameters[ix]);
        public IRUserSecurity private_UserProfile => P;
        public IRQuery Query => new MemQuery(MemId);

        public IRTable Table
        {
            get => m_table ?? new MemTable(P, Sys.RowById("Tables", Bin("Table_Id")));
            set => m_table = value;
        }

        internal byte[] QueryTree => string.IsNullOrEmpty(Str("Query_Tree")) ? null : Convert.FromBase64String(Str("Query_Tree"));

        /// <summary>The stored query tree (base64 in Query_Tree), or null when the search has none.</summary>
        public object private_GetBlob(byte[] searchId)
        {
            string blob = MemSystem.Str(Sys.RowById("Saved_Lookups", searchId), "Query_Tree");
            return string.IsNullOrEmpty(blob) ? null : Convert.FromBase64String(blob);
        }

        public QuickSearchSetting GetQuickSetting() => new QuickSearchSetting { Type = (QuickSearchCompareType)Int("Quick_Search_Type"), Value = Str("Quick_Search_Value") };

        public FullTextSearchSetting GetFullTextSetting() => new FullTextSearchSetting { Type = (FullTextSearchCompareType)Int("Full_Text_Search_Type"), Value = Str("Full_Text_Search_Value"), UsesSearchSource = Bool("Uses_Search_Source") };

        /// <summary>The search's results list: its Results_List_Id, else the table's default list.</summary>
        public IRListView ObtainListView()
        {
            DataRow list = Sys.RowById("Results_Lists", Bin("Results_List_Id"));
            return list != null ? new MemSearchResultsList(P, list) : (IRListView)P.get_SearchResultsList(((IPrivate_Table)Table).TableId);
        }

        /// <summary>The refinement permissions: one node per refinement search (its Is_Visible/Is_Scriptable, default true).</summary>
        public string private_XMLSettings(bool arg0)
        {
            var root = new System.Xml.Linq.XElement("refinementPermissions");
            foreach (byte[] id in Refinements)
            {
                DataRow r = Sys.RowById("Saved_Lookups", id);
                root.Add(new System.Xml.Linq.XElement("refinementPermission",
                    new System.Xml.Linq.XElement("rid", DordeLix.Pivotal.Engine.Id.Create(id).ToString()),
                    new System.Xml.Linq.XElement("searchName", MemSystem.Str(r, "Saved_Lookup_Name")),
                    new System.Xml.Linq.XElement("isVisible", MemSystem.Str(r, "Is_Visible") == null || MemSystem.Bool(r, "Is_Visible") ? "true" : "false"),
                    new System.Xml.Linq.XElement("isScriptable", MemSystem.Str(r, "Is_Scriptable") == null || MemSystem.Bool(r, "Is_Scriptable") ? "true" : "false")));
            }
            return root.ToString();
        }

        public IRSearchCriteria private_CreateSearchCriteria() => new MemSearchCriteria(this);
    }

    internal sealed class MemQuery : IRQuery, IRQuery2
    {
        internal MemQuery(byte[] id)
        {
            QueryId = id;
        }

        public byte[] QueryId { get; }
    }

    /// <summary>A condition row: Field_Id, Operation (the engine's ConditionOperator name), Value; parameters also Optional/Default.</summary>
    internal sealed class MemSearchCondition : MemItem, IRSearchCondition, IPrivate_SearchParameter
    {
        private object m_value;

        internal MemSearchCondition(MemProfile profile, DataRow row) : base(profile, row, "Field_Id", "Value")
        {
            m_value = Str("Value");
        }

        public IRField Field => new MemField(P, Sys.RowById("Table_Fields", Bin("Field_Id")));
        public int Operation => (int)(DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator)Enum.Parse(typeof(DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator), Str("Operation"), true) - 1; // the engine adds 1 back
        public ParameterOperator Operator => (ParameterOperator)Enum.Parse(typeof(ParameterOperator), Str("Parameter_Operator") ?? "Equal", true);
        public object Value { get => m_value; set => m_value = value; }
        public object Setting => m_value;
        public bool HasDefault => Str("Default") != null;
        public object DefaultSetting => Str("Default");
        public bool IsOptional => Bool("Is_Optional");
        public private_SearchParameterType private_SearchParameterType => (private_SearchParameterType)Int("Parameter_Type");
    }

    /// <summary>A results list (Results_Lists row), also serving as its list view.</summary>
    internal sealed class MemSearchResultsList : MemItem, IRSearchResultsList3, IPrivate_SearchResultsList, IPrivate_ListView
    {
        private IRResultsListFields m_columns;

        internal MemSearchResultsList(MemProfile profile, DataRow row) : base(profile, row, "Results_Lists_Id", "Results_List_Name") { }

        public byte[] SearchResultsListId => MemId;
        public string SearchResultsListName => MemName;
        public byte[] private_ListViewId => MemId;
        public IRTable Table => new MemTable(P, Sys.RowById("Tables", Bin("Table_Id")));
        public bool RestrictSearchFields => Bool("Restrict_Search_Fields");
        public IRListView private_ListView => this;
        public bool IsSystem => (MemId[0] & 0x80) != 0;
        public IRSearchResultsList BaseSRL => IsSystem ? this : new MemSearchResultsList(P, Sys.RowById("Results_Lists", Bin("Base_Results_List_Id")));
        public bool SortByFTSRank { get => Bool("Sort_By_FTS_Rank"); set => MemSystem.Set(Row, "Sort_By_FTS_Rank", value); }
        public byte[] private_SearchId { set => MemSystem.Set(Row, "Saved_Lookups_Id", value); }
        public byte[] private_StaticListId { set => MemSystem.Set(Row, "Saved_Lists_Id", value); }
        public IRTable private_Table { set => MemSystem.Set(Row, "Table_Id", ((IPrivate_Table)value).TableId); }

        public IRResultsListFields AvailableColumns => Fields(false);

        public IRResultsListFields Columns
        {
            get => m_columns ?? Fields(true);
            set => m_columns = value;
        }

        private IRResultsListFields Fields(bool visibleOnly)
        {
            return new MemResultsListFields(Sys.Rows("Results_List_Fields", "Results_Lists_Id", MemId)
                .Where(r => !visibleOnly || MemSystem.Str(r, "Visible") == null || MemSystem.Bool(r, "Visible"))
                .OrderBy(r => MemSystem.Int(r, "Ordinal")).Select(r => new MemResultsListField(P, r, this)));
        }

        /// <summary>Marks this list as the user's default for its table.</summary>
        public void MakeDefault()
        {
            lock (Sys.SyncRoot)
            {
                foreach (DataRow r in Sys.Rows("Results_Lists", "Table_Id", Bin("Table_Id")).Where(P.IsOwner))
                    MemSystem.Set(r, "Is_Default", Bytes.Equal(MemSystem.Bin(r, "Results_Lists_Id"), MemId));
            }
        }

        /// <summary>A report definition laying out the list's visible columns, in the form the report renderer stand-in reads (see CompanyList.rpt).</summary>
        public object private_MakeReportBlob()
        {
            var report = new System.Xml.Linq.XElement("Report", new System.Xml.Linq.XAttribute("Title", MemName));
            foreach (IPrivate_ResultsListField column in ((MemResultsListFields)Columns).Items)
            {
                var field = (MemField)column.Field;
                report.Add(new System.Xml.Linq.XElement("Column", new System.Xml.Linq.XAttribute("Name", column.private_IsMultiTable ? ((MemTable)field.Table).TableName + "." + field.FieldName : field.FieldName)));
            }
            return System.Text.Encoding.UTF8.GetBytes(report.ToString());
        }

        /// <summary>The bytes of an attachment column of one row of the list's table.</summary>
        public object private_LoadSearchAttachmentForField(IRResultsListField_ iRResultsListField, byte[] rowId)
        {
            var field = (MemField)((IPrivate_ResultsListField)iRResultsListField).Field;
            var table = (MemTable)field.Table;
            P.Demand(table);
            DataRow row = Sys.RowById(table.TableName, rowId, table.PrimaryKeyField.FieldName) ?? throw MemSystem.NotFound(rowId);
            object cell = MemSearchCriteria.Cell(row, field);
            return cell == DBNull.Value ? null : cell;
        }
    }

    internal sealed class MemResultsListField : MemItem, IPrivate_ResultsListField
    {
        internal MemResultsListField(MemProfile profile, DataRow row, IRSearchResultsList list) : base(profile, row, "Results_List_Fields_Id", "Field_Name")
        {
            ResultsList = list;
            MemName = MemName ?? Field?.FieldName;
        }

        public IRSearchResultsList ResultsList { get; }
        public byte[] ResultsListFieldId => MemId;
        public IRField Field => new MemField(P, Sys.RowById("Table_Fields", Bin("Field_Id")));
        public IRField private_RealSourceField => Field;
        public string private_Name => MemName;
        public string private_DisplayName => Str("Display_Name") ?? ((IPrivate_Field)Field).FieldLabel;
        public bool private_IsMultiTable => !Bytes.Equal(MemSystem.Bin(Field is MemField f ? f.Row : null, "Table_Id"), ((IPrivate_Table)ResultsList.Table).TableId);
        public byte[] private_StyleId => Bin("Style_Id");
        public bool Visible => Str("Visible") == null || Bool("Visible");
        public bool Default { get => Bool("Default"); set => MemSystem.Set(Row, "Default", value); }
        public int Ordinal { get => Int("Ordinal"); set => MemSystem.Set(Row, "Ordinal", value); }
        public int private_Width { get => Int("Width"); set => MemSystem.Set(Row, "Width", value); }
        public SortType SortOrder { get => Str("Sort_Order") == null ? 0 : (SortType)Enum.Parse(typeof(SortType), Str("Sort_Order"), true); set => MemSystem.Set(Row, "Sort_Order", value); }
        public int SortPriority { get => Int("Sort_Priority"); set => MemSystem.Set(Row, "Sort_Priority", value); }
    }
}
