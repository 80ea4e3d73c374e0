using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.DataServices;
using DordeLix.Pivotal.Engine.DataServices.ServerProxy;
using DordeLix.Pivotal.Engine.SecurityServices;
using DordeLix.Pivotal.Engine.Server;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Localization;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using DordeLix.Pivotal.Engine.Types.StaticLists;
using Pivotal.ProxyServer;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    // SystemProxy and the engine's other HTTP clients against the loopback stand-in, over a copy of the shipped sample
    // system named "Proxy" (its "All Companies" search active, its Auditors group without a description), so that its
    // writes stay apart from other tests.
    public class ProxyTests
    {
        // One stand-in for the class: a port freed by a disposed one could come back with the client's stale connections to it.
        private static readonly SystemProxyServer Server = new SystemProxyServer(TestSystems.FreePort());

        /// <summary>
        /// This runs after the Server field's initializer, because C# runs static field
        /// initializers before the static constructor's body. Inserting Is_Active true after the
        /// "All Companies" name lets the notification test watch that search;
        /// ErrorPaths_TheEngineChecks_OverHttp shows that a search that isn't active is refused for
        /// notifications. Each Replace is a plain text match, so a sample whose text differs in any
        /// way is left unchanged by it.
        /// </summary>
        static ProxyTests() => TestSystems.CopySample("Proxy", xml => xml.Replace("<Saved_Lookup_Name>All Companies</Saved_Lookup_Name>",
            "<Saved_Lookup_Name>All Companies</Saved_Lookup_Name><Is_Active>true</Is_Active>").Replace("<Description>No rights of their own</Description>", ""));

        /// <summary>
        /// Builds a three-part, JWT-shaped access token in which only the middle part varies: the
        /// base64 of {"sub":"&lt;user&gt;"} with its padding trimmed. For "jane" the payload is 14
        /// bytes, which base64 turns into 20 characters ending in one "="; trimming leaves 19. The
        /// user comes only from sub, so Token("nobody") names a user the system refuses.
        /// </summary>
        private static TokenCredential Token(string user) =>
            TokenCredential.Create(new Uri("http://localhost:9000/"), "h." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"" + user + "\"}")).TrimEnd('=') + ".s", "refresh", false);

        /// <summary>
        /// Each call builds a new SystemProxy, which signs in while it is constructed, so a refused
        /// sign-in throws from this constructor.
        /// </summary>
        private SystemProxy Proxy(UserInfo user) => new SystemProxy(Server.Url, "Proxy", user);

        [Fact]
        public void StartUp_SignsInWithEachUserInfoForm_AndGivesTheSystemsTables()
        {
            // The process's own account maps to admin (Windows_Account "*"); jane signs in by password (NTLM) and by token.
            Assert.Equal("admin", Proxy(UserInfo.CreateUser("Client")).UserProfile.UserName);
            Assert.Equal("jane", Proxy(UserInfo.CreateUser("Client", new NetworkCredential("jane", "secret"))).UserProfile.UserName);
            // Signs in by token and keeps the proxy so that the metadata checks below read from
            // the same profile.
            SystemProxy proxy = Proxy(UserInfo.CreateUser("Client", Token("jane")));
            Assert.Equal("jane", proxy.UserProfile.UserName);
            Assert.Equal("Company", proxy.UserProfile.GetMetaItem<Table>("Company").Name);
            // The keys referencing a table are the other tables' keys to it.
            Assert.Equal("Contact", Assert.Single(proxy.UserProfile.GetMetaItem<Table>("Company").ReferencingForeignKeys).Column.Table.Name);
        }

        [Fact]
        public void StartUp_WrongPasswordOrUnknownTokenUser_IsRefused()
        {
            // Both refusals come up while the proxy is being built, since the lambda does nothing
            // else. ThrowsAny also accepts types derived from UnauthorizedAccessException.
            Assert.ThrowsAny<UnauthorizedAccessException>(() => Proxy(UserInfo.CreateUser("Client", new NetworkCredential("jane", "wrong"))));
            Assert.ThrowsAny<UnauthorizedAccessException>(() => Proxy(UserInfo.CreateUser("Client", Token("nobody"))));
        }

        [Fact]
        public void DelegatedSecurity_LoadsGroups_AddsAndRemovesAUser_AndSaves()
        {
            // The delegated security calls run as admin, who signs in by token.
            DelegatedSecurityService security = Proxy(UserInfo.CreateUser("Client", Token("admin"))).DelegatedSecurityService;
            // This set is loaded before the membership changes below and is never reloaded, so the
            // later save works from this snapshot plus one added row.
            DataSet data = security.LoadDelegateSecurityData(SecurityType.Intranet);
            Assert.Contains(data.Tables["Group_Membership"].Rows.Cast<DataRow>(), r => (string)r["User_Name"] == "jane" && (string)r["Group_Name"] == "Everyone");

            security.AddUserToGroup(SecurityType.Intranet, "jane", "Auditors");
            Assert.Equal(GroupMember.Member, security.IsUserInGroup(SecurityType.Intranet, "jane", "Auditors"));
            security.RemoveUserFromGroup(SecurityType.Intranet, "jane", "Auditors");
            Assert.Equal(GroupMember.NotMember, security.IsUserInGroup(SecurityType.Intranet, "jane", "Auditors"));
            // A group that does not exist gives Unknown, not NotMember.
            Assert.Equal(GroupMember.Unknown, security.IsUserInGroup(SecurityType.Intranet, "jane", "No Such Group"));

            // A save sets the memberships as the data set holds them.
            data.Tables["Group_Membership"].Rows.Add("jane", "Auditors");
            // The saved set had no jane/Auditors row until the one just added, and the check after
            // the save shows that the server applied it. Rows.Add fills the columns by position.
            security.SaveDelegateSecurityData(SecurityType.Intranet, data);
            Assert.Equal(GroupMember.Member, security.IsUserInGroup(SecurityType.Intranet, "jane", "Auditors"));
            // Takes jane out of Auditors again, so the membership this test made does not outlast
            // it.
            security.RemoveUserFromGroup(SecurityType.Intranet, "jane", "Auditors");
        }

        [Fact]
        public void WebPing_EchoComesBack()
        {
            // The test requires only a non-negative result.
            Assert.True(new SystemClient(Server.Url, "Proxy").DiagnosticsService.WebPing.Send(4096) >= 0);
        }

        [Fact]
        public void InsightSearch_ReturnsTheMatchingRows()
        {
            // Sends a GET for the Company resource with the query text=acme. The reply's "rows"
            // entry must hold exactly one row.
            var result = new InsightSearchSystemClient(new SystemClient(Server.Url, "Proxy")).DoRequest("/Company", "text=acme", "GET");
            Assert.Equal("Acme Ltd", (string)result["rows"].Single()["Company_Name"]);
        }

        [Fact]
        public void FormData_RecordAddedSavedAndDeletedOverHttp_ReadsBack()
        {
            SystemProxy proxy = Admin();
            DataTemplate person = proxy.UserProfile.GetMetaItem<DataTemplate>("Person");
            // NewData gives a set with one new Person row. The next two lines fill it, and AddData
            // then stores it and returns the new record's Id.
            DataSet data = proxy.DataService.NewData(person, null, false);
            data.Tables["Person"].Rows[0]["First_Name"] = "Alan";
            data.Tables["Person"].Rows[0]["Last_Name"] = "Turing";
            Id id = proxy.DataService.AddData(person, data, null, false);

            // Reloads the record by its Id; the edit and the save work on this loaded set.
            DataSet saved = proxy.DataService.LoadData(person, id, null, false);
            saved.Tables["Person"].Rows[0]["First_Name"] = "Alan M.";
            proxy.DataService.SaveData(person, saved, null, false);
            Assert.Equal("Alan M.", proxy.DataService.LoadData(person, id, null, false).Tables["Person"].Rows[0]["First_Name"]);

            proxy.DataService.DeleteData(person, id, null, false);
            // Once the record is deleted, loading its Id must fail, and any exception type passes.
            Assert.ThrowsAny<Exception>(() => proxy.DataService.LoadData(person, id, null, false));

            // A new contact added to a company through its secondary section, read back.
            DataTemplate company = proxy.UserProfile.GetMetaItem<DataTemplate>("Company");
            DataSet globex = proxy.DataService.LoadData(company, Id.Create("00000000000000B2"), null, false);
            // NewSecondaryData adds a row to the Contacts table passed in. The next line edits the
            // table's last row, taking that row to be the new one.
            proxy.DataService.NewSecondaryData(company, "Contacts", globex.Tables["Contacts"], null, false);
            globex.Tables["Contacts"].Rows.Cast<DataRow>().Last()["Last_Name"] = "Lumbergh";
            proxy.DataService.SaveData(company, globex, null, false);
            // Calling "Lumbergh".Equals instead of casting keeps a DBNull Last_Name on another
            // contact from throwing.
            Assert.Contains(proxy.DataService.LoadData(company, Id.Create("00000000000000B2"), null, false).Tables["Contacts"].Rows.Cast<DataRow>(), r => "Lumbergh".Equals(r["Last_Name"]));

            // An attachment, loaded into a form's row and from a results list's column.
            DataRow acme = proxy.DataService.LoadData(company, Id.Create("00000000000000B1"), null, false).Tables["Company"].Rows[0];
            // LoadAttachment fills the Logo cell of this row itself, and the comparison below
            // reads the bytes from that row.
            proxy.DataService.LoadAttachment(company, company.PrimaryDataSection.DataSectionColumns["Logo"], acme);
            SystemSearchResultsList list = proxy.UserProfile.GetMetaItem<SystemSearchResultsList>("Companies");
            // Walks the results list's columns by index and requires exactly one whose column is
            // Logo.
            SearchColumn logo = Enumerable.Range(0, list.Columns.Count).Select(i => list.Columns[i]).Single(c => c.Column.Name == "Logo");
            // Assert.Equal compares the two byte arrays element by element, so both routes must
            // give the same content.
            Assert.Equal((byte[])acme["Logo"], proxy.DataService.LoadAttachment(list, logo, Id.Create("00000000000000B1")));
        }

        [Fact]
        public void Descriptors_OverHttp_ComeInTheOrderTheyDoInProcess()
        {
            SystemProxy proxy = Admin();
            var client = new SystemClient(Server.Url, "Proxy");
            // Makes four runs: each sort direction, once with Company and no prefix and once with
            // Contact and the prefix "H".
            foreach (SortDirection direction in new[] { SortDirection.Ascending, SortDirection.Descending })
                foreach (var (table, prefix) in new[] { ("Company", (string)null), ("Contact", "H") })
                {
                    // The request is built from a profile argument, so each client resolves the
                    // Table from its own metadata instead of sharing one object.
                    Func<UserProfile, DescriptorRequest> request = p => new DescriptorRequest(p.GetMetaItem<Table>(table), null, prefix, 5) { SortDirection = direction };
                    // Values must match in order, so this checks the sorting as well as which
                    // descriptors come back.
                    Assert.Equal(client.DataService.LoadDescriptors(request(client.UserProfile)).Values, proxy.DataService.LoadDescriptors(request(proxy.UserProfile)).Values);
                }
        }

        [Fact]
        public void LastSecondaryRow_DeletedAndSavedOverHttp_IsGone()
        {
            SystemProxy proxy = Admin();
            DataTemplate company = proxy.UserProfile.GetMetaItem<DataTemplate>("Company");
            DataSet data = proxy.DataService.NewData(company, null, false);
            data.Tables["Company"].Rows[0]["Company_Name"] = "Initrode";
            // The edit on the next line goes to row 0, which is taken to be the row just added.
            proxy.DataService.NewSecondaryData(company, "Contacts", data.Tables["Contacts"], null, false);
            data.Tables["Contacts"].Rows[0]["Last_Name"] = "Bolton";
            // AddData stores the company together with its one contact, and the returned Id is the
            // company's.
            Id id = proxy.DataService.AddData(company, data, null, false);
            DataSet loaded = proxy.DataService.LoadData(company, id, null, false);
            // Single requires that exactly one contact came back. Delete only marks the row, and
            // the save below sends that deletion.
            loaded.Tables["Contacts"].Rows.Cast<DataRow>().Single().Delete();
            proxy.DataService.SaveData(company, loaded, null, false);
            Assert.Empty(proxy.DataService.LoadData(company, id, null, false).Tables["Contacts"].Rows);
        }

        [Fact]
        public void ContactForm_OverHttp_LoadsAndSaves()
        {
            SystemProxy proxy = Admin();
            DataTemplate contact = proxy.UserProfile.GetMetaItem<DataTemplate>("Contact");
            Id hank = Id.Create("00000000000000C3");
            DataSet data = proxy.DataService.LoadData(contact, hank, null, false);
            // The new address stays in the copied system, because this test does not restore it.
            data.Tables["Contact"].Rows[0]["Email"] = "hank@cypress.example";
            proxy.DataService.SaveData(contact, data, null, false);
            Assert.Equal("hank@cypress.example", proxy.DataService.LoadData(contact, hank, null, false).Tables["Contact"].Rows[0]["Email"]);
        }

        /// <summary>
        /// Signs in again as admin by token on each call, so a test that calls it twice gets two
        /// separate sessions.
        /// </summary>
        private static SystemProxy Admin() => new SystemProxy(Server.Url, "Proxy", UserInfo.CreateUser("Client", Token("admin")));

        /// <summary>
        /// Turns each row's first cell into an Id and then into its string, which gives keys that
        /// can be compared in row order. This relies on every row's first column holding a key.
        /// </summary>
        private static string[] Keys(DataTable rows) => rows.Rows.Cast<DataRow>().Select(r => Id.Create(r[0]).ToString()).ToArray();

        [Fact]
        public void Search_OverHttp_GivesTheSameRowsAsThroughSystemClient()
        {
            SystemProxy proxy = Admin();
            var client = new SystemClient(Server.Url, "Proxy");
            // A stored query tree with its parameter, a stored search with its default, a new search with a condition.
            Func<UserProfile, SearchCriteria>[] searches =
            {
                p => { SearchCriteria c = p.GetMetaItem<SystemSearch>("Contacts By Name Or Hank").CreateSearchCriteria(); c.ParameterValues.Add("D"); return c; },
                p => p.GetMetaItem<SystemSearch>("Contacts By Last Name").CreateSearchCriteria(),
                p =>
                {
                    UserSearch s = p.NewMetaItem<UserSearch, Table>("Contact");
                    s.Conditions.Add(new SearchCondition(s.Table.Columns["Company_Id"], ConditionOperator.Equal, Id.Create("00000000000000B1")));
                    return s.CreateSearchCriteria();
                },
            };
            foreach (Func<UserProfile, SearchCriteria> search in searches)
            {
                // The in-process results are the reference, and each search is rebuilt from the
                // client's own profile.
                string[] expected = Keys(client.DataService.LoadData(search(client.UserProfile)));
                // Without this check, two empty results would pass the comparison.
                Assert.NotEmpty(expected);
                Assert.Equal(expected, Keys(proxy.DataService.LoadData(search(proxy.UserProfile))));
            }
        }

        [Fact]
        public void SavedUserItems_OverHttp_ReadBack()
        {
            // One profile serves every save and read below, while the saved search is run through
            // a second, freshly signed-in proxy.
            UserProfile profile = Admin().UserProfile;
            UserSearch search = profile.NewMetaItem<UserSearch, Table>("Contact");
            search.Name = "Doe Over Http";
            search.Conditions.Add(new SearchCondition(search.Table.Columns["Last_Name"], ConditionOperator.Equal, "Doe"));
            profile.SaveMetaItem(search);
            UserSearch stored = profile.GetMetaItem<UserSearch>("Doe Over Http");
            Assert.Equal("Doe", Assert.Single(Admin().DataService.LoadData(stored.CreateSearchCriteria()).Rows.Cast<DataRow>())["Last_Name"]);
            // The saved search also appears, under the same Id, in the profile's collection of
            // user search descriptions.
            Assert.Contains(profile.GetMetaCollection<UserSearchDescriptionCollection>(), d => d.Id == stored.Id);

            StaticList list = profile.NewMetaItem<StaticList>();
            list.Name = "Http List";
            list.Table = profile.GetMetaItem<Table>("Contact");
            // A new list starts out writable.
            Assert.False(list.IsReadOnly);
            list.Items.Add(Id.Create("00000000000000C3"));
            profile.SaveMetaItem(list);
            list.Items.Add(Id.Create("00000000000000C1"));
            profile.SaveMetaItem(list);
            // The list was saved twice, and the second save has to store the item added after the
            // first, so the list read back holds 2.
            Assert.Equal(2, profile.GetMetaItem<StaticList>("Http List").Items.Count);
            // An item removed, or all cleared, before the list's items load stays out.
            StaticList removed = profile.GetMetaItem<StaticList>("Http List");
            removed.Items.Remove(Id.Create("00000000000000C1"));
            // Only the C3 item is left after the removal.
            Assert.Equal(new[] { Id.Create("00000000000000C3") }, removed.Items);
            StaticList cleared = profile.GetMetaItem<StaticList>("Http List");
            cleared.Items.Clear();
            Assert.Empty(cleared.Items);

            UserMailMerge letter = profile.NewMetaItem<UserMailMerge>();
            letter.Name = "Http Letter";
            letter.Subject = "Hi";
            letter.Table = profile.GetMetaItem<Table>("Contact");
            profile.SaveMetaItem(letter);
            Assert.Equal("Hi", profile.GetMetaItem<UserMailMerge>("Http Letter").Subject);

            Table contact = profile.GetMetaItem<Table>("Contact");
            // The new view is made from the system list "Contacts", so it starts with that list's
            // columns.
            UserSearchResultsList view = profile.NewMetaItem<UserSearchResultsList>(profile.GetMetaItem<SystemSearchResultsList>("Contacts"));
            view.Columns[1].SortType = SortType.Descending;
            // The view is saved for the Contact table and read back by that table rather than by
            // name.
            profile.SaveMetaItemForItem(view, contact);
            Assert.Equal(SortType.Descending, profile.GetMetaItemForItem<UserSearchResultsList>(contact).Columns[1].SortType);

            // Cleanup removes the four saved items by Id. Reading the deleted list by name then
            // throws the same ArgumentException as an unknown name does.
            profile.DeleteMetaItem<UserSearch>(stored.Id);
            profile.DeleteMetaItem<StaticList>(list.Id);
            profile.DeleteMetaItem<UserSearchResultsList>(view.Id);
            profile.DeleteMetaItem<UserMailMerge>(letter.Id);
            Assert.Throws<ArgumentException>(() => profile.GetMetaItem<StaticList>("Http List"));
        }

        [Fact]
        public void ServerTask_OverHttp_RunsByNameAndTyped()
        {
            SystemProxy proxy = Admin();
            Assert.Equal("Company Task", proxy.UserProfile.GetMetaItem<ServerTask>("Company").DisplayName);
            // The untyped form of the task takes a record Id as bytes and a type name.
            var parameters = new ParameterList(new object[] { Id.Create("00000000000000B2").ToByteArray(), "Partner" });
            proxy.ExecuteServerTask("Company", "SetType", parameters);
            // The list is replaced inside the call, so the assertion reads the second call's list.
            // Its third slot holds "Partner", the type the first call set, while the record now
            // has "Prospect".
            proxy.ExecuteServerTask("Company", "SetType", parameters = new ParameterList(new object[] { Id.Create("00000000000000B2").ToByteArray(), "Prospect" }));
            Assert.Equal("Partner", parameters[2]);
            object[] arguments = { Id.Create("00000000000000B2"), "Globex Inc", null };
            // The by-ref string type marks the third argument as one that the task writes back
            // into the arguments array.
            Type[] types = { typeof(Id), typeof(string), typeof(string).MakeByRefType() };
            proxy.ExecuteServerTask("Company", "Rename", types, arguments);
            // The second call renames the record back to "Globex", and arguments[2] then holds
            // "Globex Inc", the name the first call gave it.
            proxy.ExecuteServerTask("Company", "Rename", types, arguments = new object[] { Id.Create("00000000000000B2"), "Globex", null });
            Assert.Equal("Globex Inc", arguments[2]);
        }

        [Fact]
        public void MailMergeData_OverHttp_ComesFromTheLettersFilterAndFromCriteria()
        {
            SystemProxy proxy = Admin();
            var client = new SystemClient(Server.Url, "Proxy");
            SystemMailMerge letter = proxy.UserProfile.GetMetaItem<SystemMailMerge>("Welcome Letter");
            Id keyContacts = Id.Create("0000000000000011");
            // Reads the letter's rows over the static list whose Id is keyContacts, first through
            // the proxy and then through the in-process client as the reference.
            DataTable rows = proxy.DataService.LoadData(letter, MailMergeFilterType.StaticList, keyContacts, null);
            DataTable expected = client.DataService.LoadData(client.UserProfile.GetMetaItem<SystemMailMerge>("Welcome Letter"), MailMergeFilterType.StaticList, keyContacts, null);
            Assert.Equal(2, rows.Rows.Count);
            // Flattens each row into its cells joined with "|", taking the column names from the
            // proxy's table for both sides. Convert.ToString turns DBNull into an empty string, so
            // nulls compare equal.
            Func<DataTable, IEnumerable<string>> cells = t => t.Rows.Cast<DataRow>().Select(r => string.Join("|", rows.Columns.Cast<DataColumn>().Select(c => Convert.ToString(r[c.ColumnName]))));
            Assert.Equal(cells(expected), cells(rows));
            // A search's rows; an unsaved letter's rows over a static list.
            SearchCriteria criteria = proxy.UserProfile.GetMetaItem<SystemSearch>("Contacts By Last Name").CreateSearchCriteria();
            criteria.ParameterValues.Add("S");
            // The stored search takes one parameter, here "S". Exactly one row must come back,
            // holding "Scorpio" in some cell.
            Assert.Contains("Scorpio", Assert.Single(proxy.DataService.LoadData(letter, criteria).Rows.Cast<DataRow>()).ItemArray);
            UserMailMerge unsaved = proxy.UserProfile.NewMetaItem<UserMailMerge>();
            unsaved.Table = proxy.UserProfile.GetMetaItem<Table>("Contact");
            unsaved.MailMergeColumns.Add(new UserMailMergeColumn(unsaved.Table.Columns["Last_Name"]));
            // The unsaved letter has only Last_Name added, and the values of its first column must
            // come back in exactly this order.
            Assert.Equal(new object[] { "Admin", "Scorpio" }, proxy.DataService.LoadData(unsaved, MailMergeFilterType.StaticList, keyContacts, null).Rows.Cast<DataRow>().Select(r => r[0]));
            // Its key columns hold only Contact_Id, although no key column was added to it.
            Assert.Equal("Contact_Id", Assert.Single(unsaved.KeyColumns).Column.Name);
        }

        [Fact]
        public void Tickle_ReachesEachNotificationRequestsHandler()
        {
            Id acme = Id.Create("00000000000000B1");
            var updated = new List<string>();
            var both = new CountdownEvent(2);
            // The handler serves both requests and may be called from other threads, hence the
            // lock around the shared list and counter.
            EventHandler<NotificationEventArgs> handler = (sender, e) =>
            {
                lock (updated)
                    if (e.UpdatedRows != null && Keys(e.UpdatedRows).Contains(acme.ToString()))
                    {
                        updated.Add((string)e.UpdatedRows.Rows[0]["Company_Name"]);
                        // Signal throws on a CountdownEvent that is already set, so this check
                        // stops the count at zero. The wait needs one matching notification per
                        // request.
                        if (!both.IsSet)
                            both.Signal();
                    }
            };
            // One watcher over HTTP, one through the in-process client (its queue polled at the same stand-in).
            // The requests' operations never complete: no test context may wait for them.
            SynchronizationContext.SetSynchronizationContext(null);
            var overHttp = new NotificationRequest(handler);
            var inProcess = new NotificationRequest(handler);
            // The two Admin calls are two separate sign-ins: one reads the search, and the other's
            // data service registers overHttp.
            Admin().DataService.LoadData(Admin().UserProfile.GetMetaItem<SystemSearch>("All Companies").CreateSearchCriteria(), overHttp);
            var client = new SystemClient(Server.Url, "Proxy");
            client.DataService.LoadData(client.UserProfile.GetMetaItem<SystemSearch>("All Companies").CreateSearchCriteria(), inProcess);

            // Opens the copied system's server side directly as admin and tickles the acme row in
            // Company, which should reach both watchers.
            SystemServer server = SystemServer.Create(TestSystems.ServerSystem("Proxy", "admin"));
            server.NotificationService.TickleRows(server.UserProfile.GetMetaItem<Table>("Company"), acme);
            // Waits up to 20 seconds for both requests to report acme. Both requests are cancelled
            // before the list is checked.
            Assert.True(both.Wait(TimeSpan.FromSeconds(20)));
            overHttp.Cancel();
            inProcess.Cancel();
            // Expects one "Acme Ltd" per request.
            Assert.Equal(new[] { "Acme Ltd", "Acme Ltd" }, updated);
        }

        [Fact]
        public void ErrorPaths_TheEngineChecks_OverHttp()
        {
            SystemProxy proxy = Admin();
            UserProfile profile = proxy.UserProfile;
            // Notifications only for an active search.
            Assert.Throws<ArgumentException>(() => proxy.DataService.LoadData(profile.GetMetaItem<SystemSearch>("Contacts By Last Name").CreateSearchCriteria(), new NotificationRequest((s, e) => { })));
            // No such language group reads as none; a static list or server task of no such name.
            Assert.Null(profile.GetMetaItem<ResourceBundle>("No Such Group"));
            // GetString fills its one argument, "Contact", into the resource's message text.
            Assert.Equal("You have no permission to read Contact.", profile.GetMetaItem<ResourceBundle>("SC_FORM").GetString("Error_NoReadPermission", new[] { "Contact" }));
            Assert.Throws<ArgumentException>(() => profile.GetMetaItem<StaticList>("No Such List"));
            // An unknown list name throws, but an unknown task name gives null.
            Assert.Null(profile.GetMetaItem<ServerTask>("No Such Task"));
            // A user search needs a name; another user's private list is not found.
            UserSearch unnamed = profile.NewMetaItem<UserSearch, Table>("Contact");
            // An unnamed user search is refused when it is saved.
            Assert.Throws<ArgumentException>(() => profile.SaveMetaItem(unnamed));
            Assert.Throws<ArgumentException>(() => Proxy(UserInfo.CreateUser("Client", Token("jane"))).UserProfile.GetMetaItem<StaticList>("Target Companies"));
            // After ReloadCache a new proxy starts up again.
            proxy.ReloadCache();
            // Admin builds a new proxy, so this checks that a fresh sign-in works after
            // ReloadCache.
            Assert.Equal("admin", Admin().UserProfile.UserName);
        }
    }
}
