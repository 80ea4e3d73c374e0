// Stand-in for the business server: the signed-in user's profile and security over the in-memory system.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine.Types;

namespace Pivotal.Interop.Com.InMemory
{
    internal sealed class MemProfile : MemItem, IRUserSecurity, IPrivate_UserProfile
    {
        internal readonly MemSystem System;
        internal readonly List<byte[]> GroupIds;
        // The server-side system when this profile is a server task's (MemServer); its scripts run on it.
        internal IPrivate_System Server;

        internal MemProfile(MemSystem system, DataRow user)
            : base(null, user, "Users_Id", "Login_Name")
        {
            P = this;
            System = system;
            GroupIds = system.Rows("Group_Members", "Users_Id", MemId).Select(r => MemSystem.Bin(r, "Security_Groups_Id")).ToList();
        }

        /// <summary>Finds the user by login name ("DOMAIN\user" or "user@domain" match by the user part).</summary>
        internal static DataRow FindUser(MemSystem system, string login)
        {
            string name = login ?? string.Empty;
            int i = name.IndexOf('\\');
            if (i >= 0)
                name = name.Substring(i + 1);
            i = name.IndexOf('@');
            if (i > 0)
                name = name.Substring(0, i);
            return system.Row("Users", "Login_Name", name);
        }

        /// <summary>The user that a Windows account maps to: by its Windows_Account, else the row marked "*".</summary>
        internal static DataRow FindWindowsUser(MemSystem system, string domain, string user)
        {
            return system.Row("Users", "Windows_Account", domain + "\\" + user)
                ?? system.Row("Users", "Windows_Account", user)
                ?? system.Row("Users", "Windows_Account", "*");
        }

        // Rights: the union of the user's groups' rows in Table_Rights.
        private IEnumerable<DataRow> Rights(byte[] tableId)
        {
            return System.Rows("Table_Rights", "Table_Id", tableId).Where(r => GroupIds.Any(g => Bytes.Equal(g, MemSystem.Bin(r, "Security_Groups_Id"))));
        }

        private byte[] TableIdOf(object idOrName)
        {
            return Bytes.Of(idOrName) ?? MemSystem.Bin(System.Row("Tables", "Table_Name", idOrName), "Tables_Id");
        }

        internal EnumTablePermissions Permissions(byte[] tableId)
        {
            EnumTablePermissions p = 0;
            foreach (DataRow r in Rights(tableId))
            {
                if (MemSystem.Bool(r, "Can_Query")) p |= EnumTablePermissions.igtPerm_Query;
                if (MemSystem.Bool(r, "Can_Insert")) p |= EnumTablePermissions.igtPerm_Insert;
                if (MemSystem.Bool(r, "Can_Update")) p |= EnumTablePermissions.igtPerm_Update;
                if (MemSystem.Bool(r, "Can_Delete")) p |= EnumTablePermissions.igtPerm_Delete;
            }
            return p;
        }

        internal bool CanRead(byte[] tableId) => (Permissions(tableId) & EnumTablePermissions.igtPerm_Query) != 0;

        /// <summary>Refuses (access denied) what the user has no permission for on the table.</summary>
        internal void Demand(IPrivate_Table table, EnumTablePermissions permission = EnumTablePermissions.igtPerm_Query)
        {
            if ((Permissions(table.TableId) & permission) != 0)
                return;
            string verb = permission == EnumTablePermissions.igtPerm_Insert ? "add to" : permission == EnumTablePermissions.igtPerm_Update ? "change"
                : permission == EnumTablePermissions.igtPerm_Delete ? "delete from" : "read";
            throw new COMException("No permission to " + verb + " " + table.TableName + ".", MemSystem.E_ACCESSDENIED);
        }

        /// <summary>Whether the user sees an item: its table is readable and it is public or the user's own.</summary>
        internal bool Sees(DataRow row)
        {
            byte[] table = MemSystem.Bin(row, "Table_Id");
            return (table == null || CanRead(table)) && (IsOwner(row) || Access(row) != AccessType.Private);
        }

        internal bool IsOwner(DataRow row) => Bytes.Equal(MemSystem.Bin(row, "Rn_Create_User"), MemId);

        internal static AccessType Access(DataRow row)
        {
            string s = MemSystem.Str(row, "Access_Type");
            return string.IsNullOrEmpty(s) ? AccessType.PublicReadWrite : (AccessType)Enum.Parse(typeof(AccessType), s, true);
        }

        /// <summary>System items (id byte 0 = 0x80) or user items of an internal table that the user sees.</summary>
        internal IEnumerable<DataRow> Items(string table, bool system)
        {
            return System.Rows(table).Where(r => (MemSystem.Bin(r, table + "_Id")[0] & 0x80) == (system ? 0x80 : 0) && Sees(r));
        }

        private EnumObjectPermissions ObjectPermissions(DataRow row)
        {
            if (row == null || !Sees(row))
                return 0;
            AccessType access = Access(row);
            return IsOwner(row) || access == AccessType.PublicReadWrite
                ? EnumObjectPermissions.CanView | EnumObjectPermissions.CanEdit | EnumObjectPermissions.CanExecute
                : EnumObjectPermissions.CanView | EnumObjectPermissions.CanExecute;
        }

        private DataRow ItemRow(string table, string nameColumn, object idOrName)
        {
            byte[] id = Bytes.Of(idOrName);
            return id != null ? System.RowById(table, id) : System.Row(table, nameColumn, idOrName);
        }

        public byte[] UserId => MemId;
        public string UserName => MemName;
        public byte[] EmployeeId => Bin("Employee_Id");
        public byte[] ContactId => Bin("Contact_Id");
        public string private_EmployeeName => Str("Employee_Name");
        public string private_EmailAddress => Str("Email");
        public string TimeZone => Str("Time_Zone");
        public string LoginType => Str("Login_Type");
        public int private_LoginTypeIndex => Int("Login_Type_Index");
        public object GetLocale() => Int("Locale");

        public IRTables Tables => new MemTables(System.Rows("Tables").Where(r => CanRead(MemSystem.Bin(r, "Tables_Id"))).Select(r => new MemTable(this, r)));
        public IRForms Forms => new MemForms(System.Rows("Forms").Where(r => CanRead(MemSystem.Bin(r, "Table_Id"))).Select(r => new MemForm(this, r)));
        public IRMailStores MailStores => new MemMailStores(System.Rows("Mail_Stores").Select(r => new MemMailStore(this, r)));
        public IRServerScripts private_ServerTasks => new MemServerScripts(System.Rows("Server_Tasks").Select(r => new MemServerScript(this, r)));
        public IRLetterExpresses private_SystemMailMerges => new MemLetterExpresses(Items("Mail_Merges", true).Select(r => new MemLetterExpress(this, r)));
        public IRLetterExpresses private_UserMailMerges => new MemLetterExpresses(Items("Mail_Merges", false).Select(r => new MemLetterExpress(this, r)));
        public IRReports private_SystemReports => new MemReports(Items("Reports", true).Select(r => new MemReport(this, r)));
        public IRReports private_UserReports => new MemReports(Items("Reports", false).Select(r => new MemReport(this, r)));
        public IRSearchResultsLists private_SystemSearchResultLists => new MemSearchResultsLists(System.Rows("Results_Lists").Where(Sees).Select(r => new MemSearchResultsList(this, r)));
        public IRSearches Searches => new MemSearches(Items("Saved_Lookups", true).Select(r => new MemSearch(this, r)));
        public IRGroups SecurityGroups => new MemGroups(GroupIds.Select(g => System.RowById("Security_Groups", g)).Where(r => r != null).Select(r => new MemGroup(this, r)));

        public bool get_FullTextSearchAllowed(object id) => Rights(TableIdOf(id)).Any(r => MemSystem.Bool(r, "Full_Text_Search"));
        public bool get_QuickSearchAllowed(object id) => Rights(TableIdOf(id)).Any(r => MemSystem.Bool(r, "Quick_Search"));
        public EnumTablePermissions get_TablePermissions(object id) => Permissions(TableIdOf(id));
        public EnumObjectPermissions get_LetterExpressPermissions(object id) => ObjectPermissions(ItemRow("Mail_Merges", "Mail_Merge_Name", id));
        public EnumObjectPermissions get_ReportPermissions(object id) => ObjectPermissions(ItemRow("Reports", "Report_Name", id));

        /// <summary>The table's default results list: Tables.Default_Results_List_Id, else its first list.</summary>
        public IRSearchResultsList get_SearchResultsList(byte[] id)
        {
            DataRow table = System.RowById("Tables", id) ?? throw MemSystem.NotFound(id);
            DataRow list = System.RowById("Results_Lists", MemSystem.Bin(table, "Default_Results_List_Id"))
                ?? System.Rows("Results_Lists", "Table_Id", id).FirstOrDefault(r => (MemSystem.Bin(r, "Results_Lists_Id")[0] & 0x80) != 0);
            return list == null ? null : new MemSearchResultsList(this, list);
        }

        public IRListView private_GetDefaultListViewForTable(byte[] id)
        {
            DataRow list = System.Rows("Results_Lists", "Table_Id", id).FirstOrDefault(r => IsOwner(r) && MemSystem.Bool(r, "Is_Default"));
            return list == null ? null : new MemSearchResultsList(this, list);
        }

        public IRListView private_GetUserSearchResultList(byte[] id)
        {
            DataRow list = System.RowById("Results_Lists", id);
            return list == null || (id[0] & 0x80) != 0 || !Sees(list) ? throw MemSystem.NotFound(id) : new MemSearchResultsList(this, list);
        }

        public IRSearchResultsList private_GetSystemSearchResultsList(object id)
        {
            return ((MemSearchResultsLists)private_SystemSearchResultLists)[id];
        }

        public IRField private_GetFieldInfo(byte[] columnId)
        {
            DataRow field = System.RowById("Table_Fields", columnId);
            return field == null || !CanRead(MemSystem.Bin(field, "Table_Id")) ? throw MemSystem.NotFound(columnId) : new MemField(this, field);
        }

        public IRTable private_GetTable(object idToLoad)
        {
            DataRow table = ItemRow("Tables", "Table_Name", idToLoad);
            return table == null ? throw MemSystem.NotFound(idToLoad) : new MemTable(this, table);
        }

        public object private_GetClientFile(byte[] id)
        {
            string data = MemSystem.Str(System.RowById("Code_File", id) ?? throw MemSystem.NotFound(id), "Data");
            return data == null ? null : Convert.FromBase64String(data);
        }

        /// <summary>A language-dictionary group by id or name; null asks for the unnamed (global) group.</summary>
        public ILangDict private_GetLDGroup(object name)
        {
            DataRow group = name == null ? System.Rows("LD_Groups").FirstOrDefault(r => string.IsNullOrEmpty(MemSystem.Str(r, "Group_Name"))) : ItemRow("LD_Groups", "Group_Name", name);
            return group == null ? throw new COMException("No language dictionary group.", unchecked((int)0x80004C10)) : new MemLangDict(this, group);
        }

        public IRReportDescriptions private_GetSystemReportDescriptions() => new MemReportDescriptions(Items("Reports", true).Select(r => new MemReport(this, r)));
        public IRReportDescriptions private_GetUserReportDescriptions() => new MemReportDescriptions(Items("Reports", false).Select(r => new MemReport(this, r)));
        public IRSearchDescriptions private_GetSystemSearchDescriptions(RetrievalTypeEnum retrieval) => new MemSearchDescriptions(Items("Saved_Lookups", true).Select(r => new MemSearch(this, r)));
        public IRSearchDescriptions private_GetUserSearchDescriptions(RetrievalTypeEnum retrieval) => new MemSearchDescriptions(Items("Saved_Lookups", false).Select(r => new MemSearch(this, r)));

        public IRSearch private_GetSystemSearch(byte[] idBytes) => Searches[idBytes];

        public IRSearch private_GetUserSearch(object id)
        {
            return new MemSearches(Items("Saved_Lookups", false).Select(r => new MemSearch(this, r)))[id];
        }

        public object private_GetAllStaticLists() => new MemStaticLists(Items("Saved_Lists", false).Select(r => new MemStaticList(this, r)));

        public object private_GetStaticLists(byte[] id, StaticListRetrievalEnum retrieval)
        {
            return new MemStaticLists(Items("Saved_Lists", false).Where(r => MemSystem.Same(r, "Table_Id", id)).Select(r => new MemStaticList(this, r)));
        }

        public object private_GetStaticList(object id) => ((MemStaticLists)private_GetAllStaticLists())[id];

        public object private_CreateEmptyStaticList() => new MemStaticList(this, null);

        // Deleting user metadata: only the owner's own rows; system items (byte 0 = 0x80) never.
        private void DeleteOwn(string table, byte[] id)
        {
            lock (System.SyncRoot)
            {
                DataRow row = System.RowById(table, id);
                if (row == null || (id[0] & 0x80) != 0)
                    throw MemSystem.NotFound(id);
                if (!IsOwner(row) && Access(row) != AccessType.PublicReadWrite)
                    throw new COMException("Only the owner may delete this item.", MemSystem.E_ACCESSDENIED);
                row.Delete();
                if (table == "Saved_Lists")
                    foreach (DataRow item in System.Rows("Saved_List_Items", "Saved_Lists_Id", id).ToList())
                        item.Delete();
            }
        }

        public void private_DeleteSearch(byte[] id) => DeleteOwn("Saved_Lookups", id);
        public void private_DeleteStaticList(byte[] id) => DeleteOwn("Saved_Lists", id);
        public void private_DeleteUserMailMerge(byte[] id) => DeleteOwn("Mail_Merges", id);
        public void private_DeleteUserReport(byte[] id) => DeleteOwn("Reports", id);
        public void private_DeleteUserSearchResultsList(byte[] id) => DeleteOwn("Results_Lists", id);

        /// <summary>A new user search of the signed-in user: a Saved_Lookups row not yet in the file.</summary>
        public IRSearch private_CreateNewSearch()
        {
            DataRow row = System.Table("Saved_Lookups").NewRow();
            MemSystem.Set(row, "Rn_Create_User", MemId);
            return new MemSearch(this, row);
        }

        /// <summary>A new user report of the signed-in user: a Reports row not yet in the file.</summary>
        public IRReport private_CreateNewUserReport()
        {
            DataRow row = System.Table("Reports").NewRow();
            MemSystem.Set(row, "Rn_Create_User", MemId);
            return new MemReport(this, row);
        }

        /// <summary>An unsaved copy of a search: its row's values and, once saved, its conditions come with the criteria.</summary>
        public IRSearch private_DuplicateSearch(IRSearch iRSearch)
        {
            var source = (MemSearch)iRSearch;
            DataRow row = System.Table("Saved_Lookups").NewRow();
            foreach (DataColumn c in source.Row.Table.Columns)
                if (c.ColumnName != "Saved_Lookups_Id" && row.Table.Columns.Contains(c.ColumnName))
                    row[c.ColumnName] = source.Row[c];
            MemSystem.Set(row, "Rn_Create_User", MemId);
            return new MemSearch(this, row);
        }

        /// <summary>
        /// Stores a user item of the signed-in user: the user's own item of that id (or, with no id, of that name) is
        /// replaced, else a new row (id byte 0 = 0x00) is added; another user's item is changed only when public read-write.
        /// </summary>
        private DataRow SaveOwn(string table, string nameColumn, string name, byte[] id)
        {
            DataRow row = id != null ? System.RowById(table, id)
                : System.Rows(table, nameColumn, name).FirstOrDefault(r => IsOwner(r) && (MemSystem.Bin(r, table + "_Id")[0] & 0x80) == 0);
            if (id != null && (row == null || (id[0] & 0x80) != 0))
                throw MemSystem.NotFound(id);
            if (row != null && !IsOwner(row) && Access(row) != AccessType.PublicReadWrite)
                throw new COMException("Only the owner may change this item.", MemSystem.E_ACCESSDENIED);
            if (row == null)
            {
                row = System.Table(table).NewRow();
                MemSystem.Set(row, table + "_Id", System.NewRecordId(table));
                MemSystem.Set(row, "Rn_Create_User", MemId);
                MemSystem.Set(row, "Rn_Create_Date", DateTime.Now);
                System.Table(table).Rows.Add(row);
            }
            MemSystem.Set(row, nameColumn, name);
            MemSystem.Set(row, "Rn_Edit_User", MemId);
            MemSystem.Set(row, "Rn_Edit_Date", DateTime.Now);
            return row;
        }

        private static void RequireName(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new COMException("An item needs a name.", MemSystem.E_INVALIDARG);
        }

        public object private_SaveUserMailMerge(string name, byte[] id, byte[] tableId, byte[] definition, string subject, int joinType, byte[] filterId, AccessType defaultPermissions)
        {
            RequireName(name);
            lock (System.SyncRoot)
            {
                DataRow row = SaveOwn("Mail_Merges", "Mail_Merge_Name", name, id);
                MemSystem.Set(row, "Title", name);
                MemSystem.Set(row, "Display_Title", name);
                MemSystem.Set(row, "Table_Id", tableId);
                MemSystem.Set(row, "Definition", definition == null ? null : Convert.ToBase64String(definition));
                MemSystem.Set(row, "Subject", subject);
                MemSystem.Set(row, "Join_Type", joinType);
                MemSystem.Set(row, "Filter_Id", filterId);
                MemSystem.Set(row, "Access_Type", defaultPermissions);
                return MemSystem.Bin(row, "Mail_Merges_Id");
            }
        }

        /// <summary>A user report; "source" packs destination*4096 + join*256 + filter, stored as the letters the reports read.</summary>
        public byte[] private_SaveUserReport(string name, object idBytes, object tableBytes, bool loaded, byte[] definition, string packedSource, object sourceIdBytes, AccessType defaultPermissions, int reportDefinitionType, string description, object editDate)
        {
            RequireName(name);
            int packed = int.Parse(packedSource, global::System.Globalization.CultureInfo.InvariantCulture);
            lock (System.SyncRoot)
            {
                DataRow row = SaveOwn("Reports", "Report_Name", name, Bytes.Of(idBytes));
                MemSystem.Set(row, "Title", name);
                MemSystem.Set(row, "Display_Title", name);
                MemSystem.Set(row, "Description", description);
                MemSystem.Set(row, "Table_Id", Bytes.Of(tableBytes));
                MemSystem.Set(row, "Destination", "AWDP".Substring(packed / 4096 % 4, 1));
                MemSystem.Set(row, "Join_Type", "IO".Substring(packed / 256 % 2, 1));
                MemSystem.Set(row, "Source", "EQSAIR".Substring(packed % 256 % 6, 1));
                MemSystem.Set(row, "Source_Id", Bytes.Of(sourceIdBytes));
                if (definition != null)
                    MemSystem.Set(row, "Report_Definition", Convert.ToBase64String(definition));
                MemSystem.Set(row, "Report_Definition_Type", reportDefinitionType);
                MemSystem.Set(row, "Access_Type", defaultPermissions);
                return MemSystem.Bin(row, "Reports_Id");
            }
        }

        /// <summary>A user search from criteria: its table, conditions, refinements, query tree and options (see MemSearchCriteria.Store).</summary>
        public IRSearch private_SaveUserSearch(string name, AccessType defaultPermissions, IRSearchCriteria criteriaComObj)
        {
            RequireName(name);
            lock (System.SyncRoot)
            {
                DataRow row = SaveOwn("Saved_Lookups", "Saved_Lookup_Name", name, null);
                MemSystem.Set(row, "Title", name);
                MemSystem.Set(row, "Access_Type", defaultPermissions);
                ((MemSearchCriteria)criteriaComObj).Store(row);
                return new MemSearch(this, row);
            }
        }
    }
}
