// Stands in for the business server's HTTP endpoint: each method of rmtre.dll dispatched to the in-memory system's member that does the work.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Types;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com;
using Pivotal.Interop.Com.InMemory;
using Pivotal.Private.Core;

namespace Pivotal.ProxyServer
{
    /// <summary>
    /// Arguments arrive in wire order (the reverse of the matching COM method's), the connection info last; a by-ref
    /// argument is answered by writing its slot, the slots go back as they stand.
    /// </summary>
    internal static class ProxyCalls
    {
        /// <summary>
        /// Each method name is answered from the in-memory system reached through the user's
        /// profile, so no business server is called, and a name with no case here throws
        /// NotSupportedException.
        /// </summary>
        internal static object Call(MemProfile user, string method, object[] args)
        {
            switch (method)
            {
                case "GetServerVersion":
                    return MemSystem.Int(user.System.Info, "Server_Version");
                case "GetProxyStartupInfo":
                    return ProxyStreams.StartupInfo(user);
                case "GetUserProfile":
                    return ProxyStreams.UserProfile(user);
                case "GetTable":
                    return ProxyStreams.Table((MemTable)((MemTables)user.Tables)[args[0]]);
                case "GetForm":
                    return ProxyStreams.Form(Form(user, args[0]));
                case "GetSecurityGroups":
                    return ProxyItems.List(((MemGroups)user.SecurityGroups).Items.Cast<MemGroup>(), ProxyStreams.SecurityGroup);
                case "GetClientFile":
                    return user.private_GetClientFile((byte[])args[0]);
                case "DeleteSearch":
                    user.private_DeleteSearch((byte[])args[0]);
                    return null;
                case "DeleteUserMailMerge":
                    user.private_DeleteUserMailMerge((byte[])args[0]);
                    return null;
                case "DeleteListView":
                    user.private_DeleteUserSearchResultsList((byte[])args[0]);
                    return null;
                case "DeleteStaticLists":
                    foreach (byte[] id in (object[])args[0])
                        user.private_DeleteStaticList(id);
                    return null;

                case "GetMetaCollection":
                    // (typeIsCollection, type.FullName): the COM client sends "{FullName} {ModuleVersionId}".
                    return RSysClntClass.GetMetaCollection(user, args[1] + " " + ModuleVersionId((string)args[1]), (bool)args[0]);
                case "LoadDescriptors":
                    // (params, searchId, succeeding, sortDir (1 ascending, 2 descending), maxCount, prefix, priorId, tableId)
                    return ProxyStreams.Descriptors(RSysClntClass.LoadDescriptors(user, (byte[])args[7], args[6], (string)args[5], (int)args[4],
                        (int)args[3] == (int)DordeLix.Pivotal.Engine.DataServices.SortDirection.Descending ? SortDirectionEnum.SortDirectionDescending : SortDirectionEnum.SortDirectionAscending, (bool)args[2], args[1], args[0] as object[]));

                case "Execute2":
                    // (*exception, *parameters, method, templateId)
                    RSysClntClass.ExecuteFormTask(user, Form(user, args[3]), (string)args[2], ref args[1], ref args[0]);
                    return null;
                case "ExecuteServerScript2":
                    // (*exception, *parameters, method, task)
                    RSysClntClass.ExecuteServerScript(user, (string)args[3], (string)args[2], ref args[1], ref args[0]);
                    return null;
                case "ExecuteServerTask2":
                    // (*canExecuteWithTriggers, *instanceResult, method, task, payload)
                    args[1] = RSysClntClass.ExecuteServerTask2(user, (byte[])args[4], (string)args[3], (string)args[2]);
                    return null;
                case "ExecuteServerExtension2":
                    // (*, *instanceResult, method, class, file, payload)
                    args[1] = RSysClntClass.ExecuteServerExtension2(user, (byte[])args[5], (string)args[4], (string)args[3], (string)args[2]);
                    return null;
                case "RetrieveDataAndTemplate2":
                    // (*hasException, *templateId, method, task, *formParameters, *calculationParameters)
                    {
                        IRForm form = null;
                        bool hasException = false;
                        object recordsets = RSysClntClass.RetrieveDataAndTemplate2(user, ref args[5], ref args[4], (string)args[3], (string)args[2], ref form, ref hasException);
                        args[0] = hasException;
                        args[1] = ((MemForm)form)?.FormId;
                        return hasException ? null : Recordsets((MemForm)form, recordsets);
                    }

                case "NewFormData2":
                    // (*direct/exception, *parameters, templateId)
                    {
                        MemForm form = Form(user, args[2]);
                        return Recordsets(form, FormCall(args, 0, (ref object p, ref object e) => form.private_NewData(ref p, ref e)));
                    }
                case "LoadFormData2":
                    // (*direct/exception, *parameters, rowId, templateId)
                    {
                        MemForm form = Form(user, args[3]);
                        return Recordsets(form, FormCall(args, 0, (ref object p, ref object e) => form.private_LoadData((byte[])args[2], ref p, ref e)));
                    }
                case "DeleteFormData2":
                    {
                        MemForm form = Form(user, args[3]);
                        FormCall(args, 0, (ref object p, ref object e) => { form.private_DeleteData((byte[])args[2], ref p, ref e); return null; });
                        return null;
                    }
                case "NewSecondaryData2":
                    // (*direct/exception, *parameters, secondaryName, templateId) → the new rows of the secondary.
                    {
                        MemForm form = Form(user, args[3]);
                        DataTable table = ProxyStreams.EmptySection(MemRecords.Section(form, (string)args[2]));
                        FormCall(args, 0, (ref object p, ref object e) => { form.private_NewSecondaryData((string)args[2], ref p, new Recordset(table), ref e); return null; });
                        return table;
                    }
                case "AddFormData2":
                    // SP13: (isLegacyDataSet, *direct, *parameters, tables, templateId) → the new record's id.
                    {
                        MemForm form = Form(user, args[4]);
                        object recordsets = ProxyStreams.ToRecordsets(form, (object[])args[3], null);
                        return FormCall(args, 1, (ref object p, ref object e) => form.private_AddData(recordsets, ref p, ref e));
                    }
                case "SaveFormData2":
                    // SP13: (isLegacyDataSet, *direct, *parameters, deletedSecondaryIds, tables, templateId)
                    {
                        MemForm form = Form(user, args[5]);
                        object recordsets = ProxyStreams.ToRecordsets(form, (object[])args[4], (byte[])args[3]);
                        FormCall(args, 1, (ref object p, ref object e) => { form.private_SaveData(recordsets, ref p, ref e); return null; });
                        return null;
                    }
                case "BuildLERecordset":
                    // (params, rowId, filterType, mailMergeId)
                    return ProxyStreams.ToTable(LetterExpress(user, args[3]).BuildRecordset(args[2], args[1] as byte[], args[0]), "Data");
                case "BuildLERecordset2":
                    // (criteria, mailMergeId)
                    return ProxyStreams.ToTable(LetterExpress(user, args[1]).BuildRecordset2(ProxyItems.Criteria(user, (byte[])args[0])), "Data");
                case "BuildLERecordset3":
                    // (*letter columns, params, rowId, filterType, criteria, filterId, tableId, joinType, definition): an unsaved letter's rows;
                    // its descriptor and key columns come back in the first slot as a letter stream.
                    {
                        Recordset rows = RSysClntClass.BuildLERecordset3(user, (byte[])args[8], (int)args[7], (byte[])args[6], args[5] as byte[],
                            args[4] is byte[] criteria ? ProxyItems.Criteria(user, criteria) : null, args[3], args[2] as byte[], args[1] as object[], out IRLEFields descriptors, out IRLEFields keys);
                        args[0] = ProxyItems.One(user, (w, u) => ProxyItems.Letter(w, null, (byte[])args[6], new MemLEFields(Enumerable.Empty<IRLEField>()), descriptors, keys));
                        return ProxyStreams.ToTable(rows, "Data");
                    }
                case "LoadLetterExpressDocument":
                    return LetterExpress(user, args[0]).WordDocument;
                case "GetLetterExpress":
                    return ProxyItems.One(LetterExpress(user, args[0]), ProxyItems.Letter);
                case "GetSystemMailMerges":
                case "GetUserMailMerges":
                    // (tableId or null)
                    {
                        bool system = method == "GetSystemMailMerges";
                        IRLetterExpresses letters = args[0] == null ? (system ? user.private_SystemMailMerges : user.private_UserMailMerges)
                            : system ? Table(user, args[0]).private_GetSystemMailMerges() : Table(user, args[0]).private_GetUserMailMerges();
                        return ProxyItems.List(((MemLetterExpresses)letters).Items.Cast<MemLetterExpress>(), ProxyItems.Letter);
                    }
                case "SaveUserMailMerge":
                    // (access, filterId, joinType, subject, definition, tableId, id, name) → the saved letter's id.
                    return ProxyItems.One((byte[])user.private_SaveUserMailMerge((string)args[7], args[6] as byte[], args[5] as byte[], args[4] as byte[], (string)args[3],
                        (int)args[2], args[1] as byte[], (AccessType)(int)args[0]), (w, id) => w.Write(id));

                case "GetSystemReportDescriptions":
                case "GetUserReportDescriptions":
                    {
                        bool system = method == "GetSystemReportDescriptions";
                        IRReportDescriptions reports = args[0] == null ? (system ? user.private_GetSystemReportDescriptions() : user.private_GetUserReportDescriptions())
                            : system ? Table(user, args[0]).private_GetSystemReportDescriptions(0) : Table(user, args[0]).private_GetUserReportDescriptions(0);
                        return ProxyItems.List(((MemReportDescriptions)reports).Items.Cast<MemReport>(), ProxyItems.ReportDescription);
                    }
                case "GetReport":
                    // (*, isSystem, id or name)
                    return ProxyItems.One((MemReport)((MemReports)((bool)args[1] ? user.private_SystemReports : user.private_UserReports))[args[2]], ProxyItems.Report);

                case "GetSearch":
                    return ProxyItems.One((MemSearch)((MemSearches)user.Searches)[args[0]], ProxyItems.Search);
                case "GetUserSearch":
                    return ProxyItems.One((MemSearch)user.private_GetUserSearch(args[0]), ProxyItems.Search);
                case "GetSystemSearches":
                    return ProxyItems.List(((MemSearches)user.Searches).Items.Cast<MemSearch>(), ProxyItems.Search);
                case "GetSystemSearchDescriptions":
                case "GetUserSearchDescriptions":
                    {
                        bool system = method == "GetSystemSearchDescriptions";
                        IRSearchDescriptions searches = args[0] == null ? (system ? user.private_GetSystemSearchDescriptions(0) : user.private_GetUserSearchDescriptions(0))
                            : system ? Table(user, args[0]).private_GetSystemSearchDescriptions(0) : Table(user, args[0]).private_GetUserSearchDescriptions(0);
                        return ProxyItems.List(((MemSearchDescriptions)searches).Items.Cast<MemSearch>(), ProxyItems.SearchDescription);
                    }
                case "SaveUserSearch":
                    // (access, criteria, name) → the saved search.
                    return ProxyItems.One((MemSearch)user.private_SaveUserSearch((string)args[2], (AccessType)(int)args[0], ProxyItems.Criteria(user, (byte[])args[1])), ProxyItems.Search);
                case "LoadSearchResults":
                    return Rows(ProxyItems.Criteria(user, (byte[])args[0]).LoadSearchResults());
                case "LoadSearchResults2":
                    // (*queueId, *count, criteria): an active search's results open a notification queue on its table.
                    {
                        MemSearchCriteria criteria = ProxyItems.Criteria(user, (byte[])args[2]);
                        string queueId = null;
                        Recordset rows = criteria.private_IsActive ? criteria.LoadSearchResults2(out queueId) : criteria.LoadSearchResults();
                        args[0] = queueId;
                        args[1] = criteria.CountOfMatchingRecords;
                        return Rows(rows);
                    }
                case "SQLSearch":
                    // (returnColumnId, value, searchColumnId): the return column of the first row whose search column holds the value
                    // (an empty Rn_Descriptor: the row's descriptor, as the descriptors are made).
                    {
                        var column = (MemField)user.private_GetFieldInfo((byte[])args[2]);
                        var table = (MemTable)column.Table;
                        var result = (MemField)user.private_GetFieldInfo((byte[])args[0]);
                        DataRow row = user.System.Rows(table.TableName).FirstOrDefault(r => MemSystem.Same(r, column.FieldName, args[1]));
                        return row == null ? null : Cell(row, result) ?? (result.FieldName == "Rn_Descriptor" ? RSysClntClass.Descriptor(table, row) : null);
                    }
                case "LoadSearchAttachment":
                    // (columnId, rowId, tableId)
                    return Attachment(user, (byte[])args[0], (byte[])args[1]);
                case "LoadFormAttachment":
                    // (secondaryRowId, columnId, primaryRowId, templateId)
                    Form(user, args[3]);
                    return Attachment(user, (byte[])args[1], args[0] as byte[] ?? (byte[])args[2]);

                case "GetSearchResultsList":
                    return ProxyItems.One((MemSearchResultsList)user.private_GetSystemSearchResultsList(args[0]), ProxyItems.ResultsList);
                case "GetSystemSearchList":
                    return ProxyItems.List(((MemSearchResultsLists)user.private_SystemSearchResultLists).Items.Cast<MemSearchResultsList>(), ProxyItems.ResultsList);
                case "GetSearchResultsListForTable":
                    return user.get_SearchResultsList((byte[])args[0]) is MemSearchResultsList srl ? ProxyItems.One(srl, ProxyItems.ResultsList) : new byte[0];
                case "GetUserListView":
                    return ProxyItems.One((MemSearchResultsList)user.private_GetUserSearchResultList((byte[])args[0]), ProxyItems.ListView);
                case "GetUserListViewForTable":
                    return UserListView(user.private_GetDefaultListViewForTable((byte[])args[0]));
                case "GetUserListViewForSearch":
                    return UserListView(new MemSearch(user, user.System.RowById("Saved_Lookups", (byte[])args[0]) ?? throw MemSystem.NotFound(args[0])).ObtainListView());
                case "GetUserListViewForStaticList":
                    return UserListView(((MemStaticList)user.private_GetStaticList(args[0])).private_ObtainListView());
                case "SaveListViewAsDefault":
                    using (var reader = new StreamReaderHelper((byte[])args[0]))
                        return ProxyItems.One(new ProxyItems.ListViewRecord(user, reader).Save(user), (w, id) => w.Write(id));

                case "GetStaticListsRecordSet":
                    // (retrieval, DBNull or id or name, tableId or null)
                    return ProxyItems.StaticLists(user, args[1], args[2] as byte[]);
                case "LoadStaticListItems":
                    {
                        var list = (MemStaticList)user.private_GetStaticList(args[0]);
                        return Enumerable.Range(0, list.private_Count).Select(i => (object)list.private_ElementAt(i)).ToArray();
                    }
                case "CreateStaticList":
                    // (items, comments, access, tableId, name)
                    {
                        var list = (MemStaticList)user.private_CreateEmptyStaticList();
                        list.StaticListName = (string)args[4];
                        list.Comments = (string)args[1];
                        list.AccessType = (StaticListAccessTypeEnum)(int)args[2];
                        list.private_SetTable((byte[])args[3], null);
                        foreach (byte[] item in (object[])args[0])
                            list.private_Add(item);
                        return ProxyItems.StaticList((MemStaticList)list.private_SaveCreatedList());
                    }
                case "SaveStaticList":
                    // (*, *, *, *, *list): the list stream in, the saved list back in the same slot.
                    args[4] = ProxyItems.StaticList(ProxyItems.SaveStaticList(user, (byte[])args[4]));
                    return null;

                case "GetServerTasks":
                    return ProxyItems.List(((MemServerScripts)user.private_ServerTasks).Items.Cast<MemServerScript>(), ProxyItems.ServerTask);
                case "GetTablesAndSearchResults":
                    // (searches, tableIds): the tables' streams.
                    return ((object[])args[1]).Select(id => (object)ProxyStreams.Table((MemTable)((MemTables)user.Tables)[id])).ToArray();
                case "GetLDGroup":
                    {
                        MemLangDict group;
                        try
                        {
                            group = (MemLangDict)user.private_GetLDGroup(args[0]);
                        }
                        catch (COMException e)
                        {
                            throw new COMException(e.Message, NoGroup); // the engine reads this code as "no such group"
                        }
                        return ProxyItems.One(group, ProxyItems.Bundle);
                    }
                case "GetUserChoices":
                    // A user choices list: User_Choices rows (List_Name, Value, Ordinal).
                    {
                        List<DataRow> choices = user.System.Rows("User_Choices", "List_Name", args[0]).OrderBy(r => MemSystem.Int(r, "Ordinal")).ToList();
                        if (choices.Count == 0)
                            throw new COMException("No user choices list " + args[0] + ".", NoUserChoices);
                        return ProxyItems.One(choices, (w, rows) =>
                        {
                            w.Write((short)1);
                            w.WriteAsCRString((string)args[0]);
                            w.Write(rows.Count);
                            foreach (DataRow r in rows)
                            {
                                w.WriteAsCRString(MemSystem.Str(r, "Value"));
                                w.Write(MemSystem.Int(r, "Ordinal"));
                            }
                        });
                    }

                case "GetConfigurationVersion":
                    return ProxyStreams.ConfigurationVersion(user.System);
                case "GetDelegatedSecurityData":
                    return ProxySecurity.Load(user.System, (string)args[0]);
                case "SaveDelegatedSecurityData":
                    ProxySecurity.Save(user.System, (string)args[1], (object[])args[0]);
                    return null;
                case "AddUserToGroup":
                    ProxySecurity.SetMember(user.System, (string)args[2], (string)args[1], (string)args[0], true);
                    return null;
                case "RemoveUserFromGroup":
                    ProxySecurity.SetMember(user.System, (string)args[2], (string)args[1], (string)args[0], false);
                    return null;
                case "IsUserInGroup":
                    return ProxySecurity.IsMember(user.System, (string)args[2], (string)args[1], (string)args[0]);
            }
            throw new NotSupportedException("The stand-in server does not serve " + method + ".");
        }

        private const int NoGroup = -2147172336, NoUserChoices = unchecked((int)0x80131509);

        private static MemForm Form(MemProfile user, object idOrName) => (MemForm)((MemForms)user.Forms)[idOrName];

        private static MemTable Table(MemProfile user, object id) => (MemTable)user.private_GetTable(id);

        private static object Cell(DataRow row, MemField field)
        {
            object cell = MemSearchCriteria.Cell(row, field);
            return cell == DBNull.Value ? null : cell;
        }

        /// <summary>An attachment: the cell of a column (that the user may read) in one row of its table.</summary>
        private static object Attachment(MemProfile user, byte[] columnId, byte[] rowId)
        {
            var column = (MemField)user.private_GetFieldInfo(columnId);
            var table = (MemTable)column.Table;
            return Cell(user.System.RowById(table.TableName, rowId, table.PrimaryKeyField.FieldName) ?? throw MemSystem.NotFound(rowId), column);
        }

        /// <summary>A search's rows as the table variant LoadDataRequest reads.</summary>
        private static byte[] Rows(Recordset rows) => ProxyItems.One(rows, (w, r) => w.WriteAsVariant(ProxyStreams.ToTable(r, null), false));

        /// <summary>A user's list view, or nothing when there is none or it is the system's list.</summary>
        private static byte[] UserListView(IRListView view)
        {
            var list = view as MemSearchResultsList;
            return list == null || list.IsSystem ? new byte[0] : ProxyItems.One(list, ProxyItems.ListView);
        }

        private static MemLetterExpress LetterExpress(MemProfile user, object id)
        {
            return ((MemLetterExpresses)user.private_SystemMailMerges).Find(id) as MemLetterExpress ?? (MemLetterExpress)((MemLetterExpresses)user.private_UserMailMerges)[id];
        }

        private delegate object FormMethod(ref object parameters, ref object exception);

        /// <summary>
        /// A form call with its slots: "DIRECT" in the first asks for the form without its server task (the stand-in's
        /// form has one path); the task's serialized exception comes back in that slot, the parameters in the next.
        /// </summary>
        private static object FormCall(object[] args, int slot, FormMethod method)
        {
            object exception = null;
            object result = method(ref args[slot + 1], ref exception);
            if (exception != null)
                args[slot] = exception;
            return result;
        }

        private static object Recordsets(MemForm form, object recordsets)
        {
            if (recordsets == null)
                return null; // the task's exception is in its slot
            List<MemSegment> sections = MemRecords.Sections(form);
            var w = new StreamWriterHelper();
            object[] all = (object[])recordsets;
            for (int i = 0; i < all.Length; i++)
            {
                // A new row gets a temporary key, as the client's own new rows do.
                DataTable table = ProxyStreams.ToTable((Recordset)all[i], null);
                string key = i < sections.Count ? ((MemTable)sections[i].Table).PrimaryKeyField.FieldName : null;
                foreach (DataRow row in table.Rows.Cast<DataRow>().Where(r => key != null && table.Columns.Contains(key) && r.IsNull(key)))
                    row[key] = Id.CreateTemporaryIdByteArray();
                w.WriteAsVariant(table, false);
            }
            return ProxyStreams.Done(w);
        }

        private static Guid ModuleVersionId(string typeName)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
            return type == null ? Guid.Empty : type.Module.ModuleVersionId;
        }
    }
}
