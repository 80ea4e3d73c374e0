// Stands in for the business server's HTTP endpoint: the streams of the user's searches, results lists, reports, letters, static lists, server tasks and language groups, and the search criteria stream the client sends.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Reports;
using DordeLix.Pivotal.Engine.Types.Searches;
using Pivotal.Interop.Com;
using Pivotal.Interop.Com.InMemory;
using Pivotal.Private.Core;

namespace Pivotal.ProxyServer
{
    /// <summary>Each stream in the order the engine's proxy reader of that item reads it, with what its COM reader takes from the same object.</summary>
    internal static class ProxyItems
    {
        private static void Id(StreamWriterHelper w, byte[] id) => ProxyStreams.Id(w, id);

        private static byte[] Bin(StreamReaderHelper r) => DordeLix.Pivotal.Engine.Id.Create(r.ReadBytes(DordeLix.Pivotal.Engine.Id.IdLength))?.ToByteArray();

        /// <summary>A count, then each item.</summary>
        internal static byte[] List<T>(IEnumerable<T> items, Action<StreamWriterHelper, T> item)
        {
            var w = new StreamWriterHelper();
            List<T> list = items.ToList();
            w.Write(list.Count);
            foreach (T i in list)
                item(w, i);
            return ProxyStreams.Done(w);
        }

        internal static byte[] One<T>(T item, Action<StreamWriterHelper, T> write)
        {
            var w = new StreamWriterHelper();
            write(w, item);
            return ProxyStreams.Done(w);
        }

        // Search.ProxyHelper (SEARCH_VERSION 3) with its SearchSandbox.
        internal static void Search(StreamWriterHelper w, MemSearch s)
        {
            w.Write((short)3);
            Id(w, s.SearchId);
            Id(w, null);
            w.WriteAsCRString(s.SearchName);
            w.WriteAsCRString(s.private_DisplayName);
            Id(w, ((IPrivate_Table)s.Table).TableId);
            w.Write(true);
            Id(w, ((MemQuery)s.Query).QueryId);
            w.WriteAsCRString(s.private_CreatedByEmployeeName);
            w.WriteAsCRString(s.private_EditedByEmployeeName);
            Id(w, ((s.ObtainListView() as MemSearchResultsList)?.BaseSRL as MemSearchResultsList)?.MemId);
            w.Write((short)s.Int("Results_Limit"));
            w.Write(s.NumberParameters);
            for (int i = 0; i < s.NumberParameters; i++)
            {
                var p = (MemSearchCondition)s.GetParameter(i);
                w.Write((int)p.Operator);
                w.WriteAsVariant(p.Setting, false);
                w.Write(p.IsOptional);
                w.Write(p.HasDefault);
                if (p.HasDefault)
                    w.WriteAsVariant(p.DefaultSetting, false);
                Id(w, ((IPrivate_Field)p.Field).FieldId);
            }
            bool quick = s.Behavior == SearchBehaviorEnum.SearchQuick, fullText = s.Behavior == SearchBehaviorEnum.SearchInclude;
            w.Write(quick);
            if (quick)
            {
                w.WriteAsCRString(s.GetQuickSetting().Value);
                w.Write((int)s.GetQuickSetting().Type);
            }
            w.Write(fullText);
            if (fullText)
            {
                w.WriteAsCRString(s.GetFullTextSetting().Value);
                w.Write(s.GetFullTextSetting().UsesSearchSource);
                w.Write((int)s.GetFullTextSetting().Type);
            }
            w.Write(s.private_OrRefinements);
            w.Write(0);
            w.Write(s.private_NumberRefinementSearches);
            for (int i = 0; i < s.private_NumberRefinementSearches; i++)
                Id(w, s.private_GetRefinementSearchId(i));
            w.Write(s.OrCondition);
            w.Write(s.NumberConditions);
            for (int i = 0; i < s.NumberConditions; i++)
            {
                IRSearchCondition c = s.GetCondition(i);
                Id(w, ((IPrivate_Field)c.Field).FieldId);
                w.Write(c.Operation);
                w.WriteAsVariant(c.Value, false);
            }
            List<XElement> permissions = XElement.Parse(s.private_XMLSettings(true)).Elements("refinementPermission").ToList();
            w.Write(permissions.Count);
            foreach (XElement p in permissions)
            {
                Id(w, DordeLix.Pivotal.Engine.Id.Create((string)p.Element("rid")).ToByteArray());
                w.WriteAsCRString((string)p.Element("searchName"));
                w.Write((string)p.Element("isVisible") == "true");
                w.Write((string)p.Element("isScriptable") == "true");
            }
            w.Write((int)s.Behavior);
            w.Write(s.private_IsActive);
            w.Write((int)s.private_AccessType);
            w.Write(s.IsOwnedByCurrentUser);
            Id(w, s.private_CreatedByUserId);
            w.Write(s.private_IsRefinement);
        }

        // SearchDescription.ProxyHelper.
        internal static void SearchDescription(StreamWriterHelper w, MemSearch s)
        {
            Id(w, s.Id);
            w.WriteAsCRString(s.private_Name);
            w.WriteAsCRString(s.private_Name);
            w.WriteAsCRString(s.private_DisplayName);
            w.Write(true);
            w.Write(false);
            w.Write((int)s.Behavior);
            w.Write(s.private_AccessType != AccessType.Private);
            w.Write((int)s.private_AccessType);
            w.Write(s.IsOwnedByCurrentUser);
            Id(w, s.private_CreatedByUserId);
            w.WriteAsCRString(s.private_CreatedByEmployeeName);
            w.Write(s.private_IsRefinement);
            Id(w, s.Id);
        }

        private static IEnumerable<MemResultsListField> Columns(MemSearchResultsList list) => ((MemResultsListFields)list.AvailableColumns).Items.Cast<MemResultsListField>();

        // SystemSearchResultsList.ProxyHelper (SEARCH_RESULTS_LIST_VERSION 3) with its SearchColumn records (version 2).
        internal static void ResultsList(StreamWriterHelper w, MemSearchResultsList l)
        {
            w.Write((short)3);
            Id(w, l.MemId);
            w.WriteAsCRString(l.SearchResultsListName);
            Id(w, l.Bin("Table_Id"));
            w.WriteAsCRString(l.SearchResultsListName);
            List<MemResultsListField> columns = Columns(l).ToList();
            w.Write(columns.Count);
            foreach (MemResultsListField c in columns)
            {
                w.Write((short)2);
                Id(w, c.ResultsListFieldId);
                w.Write(c.Ordinal);
                w.Write(c.Visible);
                w.Write(c.Default);
                w.Write(c.private_IsMultiTable);
                w.Write((byte)c.SortOrder);
                w.Write(c.SortPriority);
                w.WriteAsCRString(c.private_DisplayName);
                w.WriteAsCRString(c.private_Name);
                Id(w, ((IPrivate_Field)c.private_RealSourceField).FieldId);
                w.Write(c.private_Width);
                Id(w, c.private_StyleId);
                Id(w, l.MemId);
            }
            w.Write(l.RestrictSearchFields);
        }

        /// <summary>A list view's columns as the columns of its base list (by field) with the view's settings.</summary>
        private static IEnumerable<KeyValuePair<MemResultsListField, MemResultsListField>> Matched(MemSearchResultsList view)
        {
            List<MemResultsListField> own = Columns(view).ToList();
            return Columns((MemSearchResultsList)view.BaseSRL).Select(b => new KeyValuePair<MemResultsListField, MemResultsListField>(b, own.FirstOrDefault(o => o.Bin("Field_Id").SequenceEqual(b.Bin("Field_Id")))))
                .Where(p => p.Value != null);
        }

        // UserSearchResultsList.ProxyHelper (LIST_VIEW_VERSION 1): a user's list view over its base list.
        internal static void ListView(StreamWriterHelper w, MemSearchResultsList v)
        {
            w.Write((short)1);
            Id(w, ((MemSearchResultsList)v.BaseSRL).MemId);
            Id(w, v.Bin("Saved_Lookups_Id"));
            Id(w, v.Bin("Saved_Lists_Id"));
            w.Write(false);
            w.Write(false);
            w.Write(false);
            w.Write(v.SortByFTSRank);
            w.Write(false);
            List<KeyValuePair<MemResultsListField, MemResultsListField>> columns = Matched(v).ToList();
            w.Write(columns.Count);
            foreach (KeyValuePair<MemResultsListField, MemResultsListField> c in columns)
            {
                Id(w, c.Key.ResultsListFieldId);
                w.Write(c.Value.Ordinal);
                w.Write(c.Value.Visible);
                w.Write(c.Value.Default || !c.Value.Visible);
                w.Write((byte)c.Value.SortOrder);
                w.Write(c.Value.SortPriority);
                w.Write(c.Value.private_Width);
            }
            Id(w, v.MemId);
        }

        /// <summary>A list view stream: its base system list, search and static list, and its columns as copies of the base list's field rows with the view's settings.</summary>
        internal sealed class ListViewRecord
        {
            internal MemSearchResultsList Base;
            internal byte[] SearchId, StaticListId;
            internal bool SortByFtsRank;
            internal List<DataRow> Columns = new List<DataRow>();

            internal ListViewRecord(MemProfile user, StreamReaderHelper r)
            {
                r.ReadShort();
                Base = (MemSearchResultsList)user.private_GetSystemSearchResultsList(r.ReadBytes(8));
                SearchId = Bin(r);
                StaticListId = Bin(r);
                r.ReadBool();
                r.ReadBool();
                r.ReadBool();
                SortByFtsRank = r.ReadBool();
                if (r.ReadBool())
                {
                    r.ReadAsObject();
                    r.ReadByte();
                }
                for (int n = r.ReadInt(); n > 0; n--)
                {
                    byte[] columnId = r.ReadBytes(8);
                    DataRow column = Base.Sys.RowById("Results_List_Fields", columnId) ?? throw MemSystem.NotFound(columnId);
                    DataRow copy = column.Table.NewRow();
                    copy.ItemArray = column.ItemArray;
                    MemSystem.Set(copy, "Ordinal", r.ReadInt());
                    bool visible = r.ReadBool();
                    MemSystem.Set(copy, "Visible", visible);
                    MemSystem.Set(copy, "Default", r.ReadBool() && visible);
                    MemSystem.Set(copy, "Sort_Order", (SortType)r.ReadByte());
                    MemSystem.Set(copy, "Sort_Priority", r.ReadInt());
                    MemSystem.Set(copy, "Width", r.ReadInt());
                    Columns.Add(copy);
                }
                r.ReadBytes(8); // the view's own id
            }

            /// <summary>The base list showing these columns (the system's rows untouched).</summary>
            internal MemSearchResultsList View(MemProfile user)
            {
                Base.Columns = new MemResultsListFields(Columns.Select(c => new MemResultsListField(user, c, Base)));
                return Base;
            }

            /// <summary>Stores the view as the user's own list (for the table, the search or the static list) and makes it the default.</summary>
            internal byte[] Save(MemProfile user)
            {
                MemSystem sys = user.System;
                DataRow row = sys.Rows("Results_Lists").FirstOrDefault(l => user.IsOwner(l) && (MemSystem.Bin(l, "Results_Lists_Id")[0] & 0x80) == 0
                    && MemSystem.Same(l, "Base_Results_List_Id", Base.MemId) && Bytes.Equal(MemSystem.Bin(l, "Saved_Lookups_Id") ?? new byte[0], SearchId ?? new byte[0])
                    && Bytes.Equal(MemSystem.Bin(l, "Saved_Lists_Id") ?? new byte[0], StaticListId ?? new byte[0]));
                if (row == null)
                {
                    row = sys.Table("Results_Lists").NewRow();
                    MemSystem.Set(row, "Results_Lists_Id", sys.NewRecordId("Results_Lists"));
                    MemSystem.Set(row, "Rn_Create_User", user.MemId);
                    MemSystem.Set(row, "Access_Type", AccessType.Private);
                    MemSystem.Set(row, "Results_List_Name", Base.SearchResultsListName);
                    sys.Table("Results_Lists").Rows.Add(row);
                }
                byte[] id = MemSystem.Bin(row, "Results_Lists_Id");
                MemSystem.Set(row, "Table_Id", Base.Bin("Table_Id"));
                MemSystem.Set(row, "Base_Results_List_Id", Base.MemId);
                MemSystem.Set(row, "Saved_Lookups_Id", SearchId);
                MemSystem.Set(row, "Saved_Lists_Id", StaticListId);
                MemSystem.Set(row, "Sort_By_FTS_Rank", SortByFtsRank);
                foreach (DataRow old in sys.Rows("Results_List_Fields", "Results_Lists_Id", id).ToList())
                    old.Delete();
                foreach (DataRow column in Columns)
                {
                    MemSystem.Set(column, "Results_List_Fields_Id", sys.NewRecordId("Results_List_Fields"));
                    MemSystem.Set(column, "Results_Lists_Id", id);
                    column.Table.Rows.Add(column);
                }
                new MemSearchResultsList(user, row).MakeDefault();
                return id;
            }
        }

        /// <summary>
        /// The criteria stream of SearchCriteria.WriteToStream (SEARCH_CRITERIA_VERSION 4) as the criteria of its search (a
        /// new search of its table when it has no stored one), set as the client's COM path sets them.
        /// </summary>
        internal static MemSearchCriteria Criteria(MemProfile user, byte[] bytes)
        {
            using (var r = new StreamReaderHelper(bytes))
            {
                r.ReadShort();
                byte[] searchId = Bin(r), staticListId = Bin(r);
                string selection = r.ReadAsCRString();
                bool or = r.ReadBool();
                r.ReadBool(); // active notifications: the stored search's flag decides
                object[] parameters = Enumerable.Range(0, r.ReadInt()).Select(i => r.ReadAsObject()).ToArray();
                var conditions = Enumerable.Range(0, r.ReadInt()).Select(i => new object[] { r.ReadBytes(8), r.ReadInt(), r.ReadAsObject() }).ToList();
                r.ReadInt();
                List<byte[]> refinements = Enumerable.Range(0, r.ReadInt()).Select(i => r.ReadBytes(8)).ToList();
                byte[] tableId = r.ReadBytes(8);
                if (r.ReadBool())
                    r.ReadBytes(8);
                var view = new ListViewRecord(user, r);

                DataRow stored = searchId == null ? null : user.System.RowById("Saved_Lookups", searchId);
                if (stored != null && !user.Sees(stored))
                    throw MemSystem.NotFound(searchId);
                MemSearch search = stored != null ? new MemSearch(user, stored) : (MemSearch)user.private_CreateNewSearch();
                if (stored == null)
                    search.Table = user.private_GetTable(tableId);
                var criteria = new MemSearchCriteria(search) { ListView = view.View(user) };
                criteria.ResultsListLimit = r.ReadInt();
                criteria.FullTextSearchString = r.ReadAsCRString();
                criteria.FullTextSearchType = r.ReadInt();
                criteria.UseSearchSource = r.ReadBool();
                criteria.StartRecord = r.ReadInt();
                r.ReadInt();
                criteria.CountOfMatchingRecordsRequestFlag = r.ReadShort() != 0;
                criteria.QuickSearchString = r.ReadAsCRString();
                criteria.QuickSearchType = r.ReadInt();
                r.ReadBool();
                r.ReadAsCRString();
                r.ReadBool();
                r.ReadBool();
                criteria.OrRefinements = r.ReadBool();
                if (r.ReadAsObject() is byte[] tree)
                    criteria.QueryBLOB = tree;
                criteria.private_IncludeDescriptor = r.ReadBool();

                criteria.SelectionList = string.IsNullOrEmpty(selection) ? null : selection;
                criteria.StaticListId = staticListId;
                foreach (object value in parameters)
                    criteria.Parameter = value;
                foreach (object[] c in conditions)
                    criteria.set_Condition((byte[])c[0], c[1], c[2]);
                criteria.OrCondition = or;
                foreach (byte[] refinement in refinements)
                    criteria.private_AddRefinementSearchId(refinement);
                return criteria;
            }
        }

        private static readonly ReportDestination[] Destinations = { ReportDestination.Prompt, ReportDestination.Window, ReportDestination.DefaultPrinter, ReportDestination.Printer };
        private static readonly ReportFilter[] Sources = { ReportFilter.AllRows, ReportFilter.QueryResult, ReportFilter.StaticList, ReportFilter.Prompt, ReportFilter.SingleRow, ReportFilter.Search };

        // ReportDescription.ProxyHelper.
        internal static void ReportDescription(StreamWriterHelper w, MemReport r)
        {
            Id(w, r.MemId);
            Id(w, r.Bin("Table_Id"));
            w.WriteAsCRString(r.private_Name);
            w.WriteAsCRString(r.GetDisplayName());
            w.WriteAsCRString(r.GetDescription());
            Id(w, r.private_CreatedByUserId);
            w.Write((int)(AccessType)r.private_AccessType);
            w.WriteAsCRString(r.private_CreatedByEmployeeName);
        }

        // Report.ProxyHelper with its ReportParameter records; the codes of the report row as the COM reader maps them.
        internal static void Report(StreamWriterHelper w, MemReport r)
        {
            Id(w, r.MemId);
            Id(w, r.Bin("Table_Id"));
            Id(w, r.GetRecordId());
            w.WriteAsCRString(r.GetTitle());
            w.Write((int)Destinations["AWDP".IndexOf(r.GetDestination(), StringComparison.Ordinal)]);
            w.Write((int)Sources["EQSAIR".IndexOf(r.GetSource(), StringComparison.Ordinal)]);
            w.Write(r.GetJoinType() == "O" ? (int)ReportJoinType.Outer : (int)ReportJoinType.Inner);
            w.Write((int)(AccessType)r.private_AccessType);
            Id(w, r.private_CreatedByUserId);
            w.Write(r.ReportOrigin == global::Pivotal.Metadata.Database.ReportOrigin.ExternalReport ? 1 : 0);
            w.WriteAsCRString(r.GetDisplayName());
            w.WriteAsCRString(r.GetDescription());
            List<MemCrystalParameter> parameters = ((MemCrystalParameters)r.CrystalParameters).Items.Cast<MemCrystalParameter>().ToList();
            w.Write(parameters.Count);
            foreach (MemCrystalParameter p in parameters)
            {
                w.Write((int)p.ParameterType);
                w.WriteAsCRString(p.ParameterName);
                w.WriteAsCRString(p.Prompt);
                w.Write(p.EnableMultipleValues);
                w.Write(p.EnableDiscrete);
                w.Write(p.EnableRanges);
                w.Write(p.HasRangeLimit);
                w.Write(p.DisallowEditing);
                w.Write(p.private_IsOptional);
                w.WriteAsVariant(p.Minimum, false);
                w.WriteAsVariant(p.Maximum, false);
                w.Write(p.NumberOfDefaultValues);
                for (int i = 0; i < p.NumberOfDefaultValues; i++)
                    w.WriteAsVariant(p.GetNthDefaultValue(i), false);
            }
            w.WriteAsCRString(r.private_CreatedByEmployeeName);
            w.WriteAsCRString(r.private_EditedByEmployeeName);
        }

        /// <summary>
        /// MailMerge.ProxyHelper in full (not basic): the letter's header (blank for no letter), join type, filter, its
        /// template, descriptor and key columns, then the e-mail and fax columns.
        /// </summary>
        internal static void Letter(StreamWriterHelper w, MemLetterExpress l, byte[] tableId, IRLEFields template, IRLEFields descriptors, IRLEFields keys)
        {
            w.Write(false);
            Id(w, l?.MemId);
            w.WriteAsCRString(l?.private_Name);
            w.WriteAsCRString(l?.Title);
            w.WriteAsCRString(l?.MergeSubject);
            Id(w, tableId);
            w.Write((int)(l?.private_Permissions ?? 0));
            Id(w, l?.private_CreatedByUserId);
            w.Write((int)(l?.private_AccessType ?? AccessType.Private));
            w.WriteAsCRString(l?.private_EditedByEmployeeName);
            w.WriteAsCRString(l?.private_CreatedByEmployeeName);
            w.Write(l?.FilterType == (int)DordeLix.Pivotal.Engine.Types.MailMerges.MailMergeJoinType.Outer ? 1 : 0);
            Id(w, l?.FilterId);
            foreach (IRLEFields fields in new[] { template, descriptors, keys })
            {
                List<IRLEField> items = ((MemLEFields)fields).Items;
                w.Write(items.Count);
                foreach (IRLEField f in items)
                    LetterField(w, (MemLEField)f);
            }
            LetterField(w, (MemLEField)l?.EmailField);
            LetterField(w, (MemLEField)l?.FaxField);
        }

        internal static void Letter(StreamWriterHelper w, MemLetterExpress l) => Letter(w, l, l.Bin("Table_Id"), l.TemplateFields, l.DescriptorFields, l.IdFields);

        // SystemMailMergeColumn.ProxyHelper; no field gives an empty column.
        private static void LetterField(StreamWriterHelper w, MemLEField f)
        {
            Id(w, ((MemField)f?.private_Field)?.FieldId);
            Id(w, null);
            w.WriteAsCRString(f?.Alias);
            w.WriteAsCRString(f?.WordAlias);
            List<MemField> path = f == null ? new List<MemField>() : ((MemFields)f.private_LinkPath).Items.Cast<MemField>().ToList();
            w.Write(path.Count);
            foreach (MemField link in path)
                Id(w, link.FieldId);
            w.Write(f != null && f.private_CurrentUser);
            w.Write(f?.private_SortIndex ?? 0);
            w.Write(f != null && f.private_SortDescending);
        }

        /// <summary>The static lists the user sees (GetStaticListsRecordSet): all, or the one of an id or a name; of one table or all.</summary>
        internal static DataTable StaticLists(MemProfile user, object list, byte[] tableId)
        {
            var result = new DataTable("Saved_Lists");
            foreach (string column in new[] { "Saved_Lists_Id", "Table_Id", "Saved_List_Name", "Rn_Create_Date", "Rn_Edit_Date", "Rn_Create_User", "Rn_Edit_User", "Access_Type",
                "Comments", "Item_Count", "Rn_Create_User@Rn_Descriptor", "Rn_Edit_User@Rn_Descriptor" })
                result.Columns.Add(column, column.EndsWith("_Id", StringComparison.Ordinal) || column.EndsWith("_User", StringComparison.Ordinal) ? typeof(byte[])
                    : column.EndsWith("_Date", StringComparison.Ordinal) ? typeof(DateTime) : column == "Access_Type" || column == "Item_Count" ? typeof(int) : typeof(string));
            foreach (MemStaticList l in ((MemStaticLists)user.private_GetAllStaticLists()).Items)
            {
                byte[] table = ((IPrivate_Table)l.private_IRTable).TableId;
                if ((list is byte[] id && !Bytes.Equal(id, l.StaticListId)) || (list is string name && !string.Equals(name, l.StaticListName, StringComparison.OrdinalIgnoreCase))
                    || (tableId != null && !Bytes.Equal(tableId, table)))
                    continue;
                result.Rows.Add(l.StaticListId, table, l.StaticListName, l.CreateDate ?? DBNull.Value, l.EditDate ?? DBNull.Value, l.CreatedBy, (object)l.EditedBy ?? DBNull.Value,
                    (int)l.AccessType, l.Comments, l.SavedMemberCount, l.private_CreatedByEmployeeName, l.private_EditedByEmployeeName);
            }
            return result;
        }

        // StaticList.ProxyHelper's stream, as a saved list reads back (no pending items).
        internal static byte[] StaticList(MemStaticList l)
        {
            var w = new StreamWriterHelper();
            var table = (IPrivate_Table)l.private_IRTable;
            Id(w, l.StaticListId);
            w.WriteAsCRString(l.StaticListName);
            w.WriteAsCRString(l.StaticListName);
            Id(w, table.TableId);
            w.WriteAsCRString(table.TableName);
            w.Write((int)l.AccessType);
            w.Write((int)l.AccessType);
            w.WriteAsCRString(l.Comments ?? string.Empty);
            w.WriteAsCRString(l.Comments ?? string.Empty);
            w.WriteAsVariant(l.CreateDate, false);
            Id(w, l.CreatedBy);
            w.WriteAsCRString(l.Descriptor);
            w.WriteAsVariant(l.EditDate, false);
            Id(w, l.EditedBy);
            w.Write(0);
            w.Write(l.SavedMemberCount);
            w.Write(false);
            w.WriteAsCRString(l.private_CreatedByEmployeeName);
            w.WriteAsCRString(l.private_EditedByEmployeeName);
            w.Write(0);
            w.Write(0);
            w.Write(0);
            w.Write(false);
            return ProxyStreams.Done(w);
        }

        /// <summary>SaveStaticList: the client's list stream applied to the stored list (name, comments, access, items), saved.</summary>
        internal static MemStaticList SaveStaticList(MemProfile user, byte[] bytes)
        {
            using (var r = new StreamReaderHelper(bytes))
            {
                var list = (MemStaticList)user.private_GetStaticList(r.ReadBytes(8));
                list.StaticListName = r.ReadAsCRString();
                r.ReadAsCRString();
                r.ReadBytes(8);
                r.ReadAsCRString();
                list.AccessType = (StaticListAccessTypeEnum)r.ReadInt();
                r.ReadInt();
                list.Comments = r.ReadAsCRString();
                r.ReadAsCRString();
                r.ReadAsObject();
                r.ReadBytes(8);
                r.ReadAsCRString();
                r.ReadAsObject();
                r.ReadBytes(8);
                r.ReadInt();
                r.ReadInt();
                r.ReadBool();
                r.ReadAsCRString();
                r.ReadAsCRString();
                List<byte[]> added = Enumerable.Range(0, r.ReadInt()).Select(i => r.ReadBytes(8)).ToList();
                List<byte[]> removed = Enumerable.Range(0, r.ReadInt()).Select(i => r.ReadBytes(8)).ToList();
                r.ReadInt();
                if (r.ReadBool())
                    list.private_Clear();
                added.ForEach(list.private_Add);
                removed.ForEach(list.private_Remove);
                list.private_Save();
                return (MemStaticList)user.private_GetStaticList(list.StaticListId);
            }
        }

        // ServerTask.ProxyHelper (extended): id, name, description, transaction, display name, path, type name.
        internal static void ServerTask(StreamWriterHelper w, MemServerScript t)
        {
            Id(w, t.ServerScriptId);
            w.WriteAsCRString(t.ServerScriptName);
            w.WriteAsCRString(string.Empty);
            w.Write(t.ExecuteUsesTransaction);
            w.WriteAsCRString(t.private_DisplayName);
            w.WriteAsVariant(t.private_Path, false);
            w.WriteAsVariant(t.private_TypeName, false);
        }

        /// <summary>ResourceBundle.ProxyHelper (LDGROUP_VERSION 2): the group's strings in the user's language, by id and by name.</summary>
        internal static void Bundle(StreamWriterHelper w, MemLangDict group)
        {
            w.Write((short)2);
            Id(w, group.MemId);
            w.WriteAsCRString(group.MemName ?? string.Empty);
            List<IGrouping<string, DataRow>> names = group.Sys.Rows("LD_Strings", "LD_Groups_Id", group.MemId).GroupBy(r => MemSystem.Str(r, "String_Name")).ToList();
            Func<IGrouping<string, DataRow>, byte[]> idOf = g => MemSystem.Bin(g.FirstOrDefault(r => MemSystem.Str(r, "Language") == null) ?? g.First(), "LD_Strings_Id");
            w.Write(names.Count);
            foreach (IGrouping<string, DataRow> name in names)
            {
                Id(w, idOf(name));
                w.WriteAsCRString((string)group.GetText(name.Key));
            }
            w.Write(names.Count);
            foreach (IGrouping<string, DataRow> name in names)
            {
                w.WriteAsCRString(name.Key);
                Id(w, idOf(name));
            }
        }
    }
}
