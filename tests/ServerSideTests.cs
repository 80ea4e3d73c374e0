/*
 * Exercises the server-side services (data, server tasks and extensions, licences, notifications,
 * security, workflow expressions and formulas) on a copy of the sample named ServerSide. The
 * static constructor makes that copy once, before any test here runs. Server() builds a
 * SystemServer per call over TestSystems.ServerSystem for a given user, and Client() a
 * SystemClient as jane. Tests that insert or move rows use company ids no other test uses, so
 * their rows do not mix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using DordeLix.Pivotal.Engine.DataServices;
using DordeLix.Pivotal.Engine.DataServices.Server;
using DordeLix.Pivotal.Engine.Server;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.SecurityServices;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Formulas;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using DordeLix.Pivotal.Engine.Types.Workflow;
using Pivotal.Interop.Com.InMemory;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    // The server side on a copy of the shipped sample system named "ServerSide", so that its writes stay apart from other tests.
    public class ServerSideTests
    {
        /// <summary>
        /// Shared keys of the two sample companies most tests read from or change.
        /// </summary>
        private static readonly Id Acme = Id.Create("00000000000000B1");
        private static readonly Id Globex = Id.Create("00000000000000B2");

        /// <summary>
        /// Runs once per test run of this class, before the first test, so every test sees the same
        /// copy.
        /// </summary>
        static ServerSideTests() => TestSystems.CopySample("ServerSide");

        /// <summary>
        /// Each call creates a new server object; tests may mix several for the same user.
        /// </summary>
        private static SystemServer Server(string user) => SystemServer.Create(TestSystems.ServerSystem("ServerSide", user));

        private static SystemClient Client() => new SystemClient(new Uri("http://localhost:8080/"), "ServerSide", "jane", "secret");

        /// <summary>
        /// The result columns are looked up by name on the request's own table.
        /// </summary>
        private static TableDataRequest Request(SystemServer server, string table, Condition condition, params string[] columns)
        {
            var request = new TableDataRequest(server.UserProfile.GetMetaItem<Table>(table)) { Condition = condition };
            foreach (string column in columns)
                request.ResultColumns.Add(request.Table.Columns[column]);
            return request;
        }

        /// <summary>
        /// A company with no row makes Rows[0] throw.
        /// </summary>
        private static string CompanyName(SystemServer server, Id company)
        {
            Table table = server.UserProfile.GetMetaItem<Table>("Company");
            return (string)server.DataService.LoadData(Request(server, "Company", new ColumnCondition(table.Columns["Company_Id"], company), "Company_Name")).Rows[0]["Company_Name"];
        }

        [Fact]
        public void LoadsRowsByAKeyAndByASearchSortedPagedAndCounted()
        {
            SystemServer server = Server("jane");
            Column companyId = server.UserProfile.GetMetaItem<Table>("Contact").Columns["Company_Id"];
            TableDataRequest request = Request(server, "Contact", new ColumnCondition(companyId, Acme), "Last_Name", "Company_Id");
            // Sorting descending by Last_Name. StartRow 2 then skips the first match, so the total
            // count is 2 while only one row comes back.
            request.SortingColumns.Add(new SortingColumn(request.Table.Columns["Last_Name"], SortDirection.Descending));
            // The supplementary column adds a Company_Id@Rn_Descriptor column holding the
            // company's descriptor.
            request.SupplementaryResultColumns.Add(new SupplementaryResultColumn(companyId));
            request.StartRow = 2;
            int count;
            DataTable rows = server.DataService.LoadData(request, out count);
            Assert.Equal(2, count);
            Assert.Equal("Admin", Assert.Single(rows.Rows.Cast<DataRow>())["Last_Name"]);
            Assert.Equal("Acme Ltd", rows.Rows[0]["Company_Id@Rn_Descriptor"]);

            var byName = new FilterCondition(server.GetMetaItem<SystemSearch>("Contacts By Last Name"));
            // The parameter "Sc" leaves exactly one contact matching the stored search.
            byName.ParameterValues.Add("Sc");
            Assert.Equal("Scorpio", Assert.Single(server.DataService.LoadData(Request(server, "Contact", byName, "Last_Name")).Rows.Cast<DataRow>())["Last_Name"]);
        }

        // The contacts of a company id that no other test uses.
        private static TableDataRequest ContactsOf(SystemServer server, Id company, params string[] columns)
        {
            Column companyId = server.UserProfile.GetMetaItem<Table>("Contact").Columns["Company_Id"];
            // Without column names, the key, both name columns and Company_Id are loaded.
            return Request(server, "Contact", new ColumnCondition(companyId, company), columns.Length > 0 ? columns : new[] { "Contact_Id", "First_Name", "Last_Name", "Company_Id" });
        }

        private static void AddContact(TableDataRequest request, DataTable contacts, string lastName)
        {
            DataRow added = contacts.NewRow();
            added["Last_Name"] = lastName;
            // The new row takes the company from the request's condition as a byte array, or null
            // if that value is not an Id.
            added["Company_Id"] = ((ColumnCondition)request.Condition).Value is Id company ? company.ToByteArray() : null;
            contacts.Rows.Add(added);
        }

        [Fact]
        public void SavesAChangeAnInsertAndADeleteAndReadsThemBack()
        {
            SystemServer server = Server("jane");
            TableDataRequest request = ContactsOf(server, Id.Create("00000000000000BA"));
            DataTable contacts = server.DataService.LoadData(request);
            AddContact(request, contacts, "Nguyen");
            AddContact(request, contacts, "Okafor");
            // Saving replaces the new rows' temporary keys with permanent ones in the table passed
            // in.
            server.DataService.SaveData(request, contacts);
            Assert.All(contacts.Rows.Cast<DataRow>(), r => Assert.False(Id.IsIdTemporary(r["Contact_Id"])));

            contacts = server.DataService.LoadData(request);
            contacts.Rows[0]["First_Name"] = "Linh";
            // The second row is deleted while the first is changed, and one save writes both.
            contacts.Rows[1].Delete();
            server.DataService.SaveData(request, contacts);
            DataRow kept = Assert.Single(server.DataService.LoadData(request).Rows.Cast<DataRow>());
            Assert.Equal("Linh", kept["First_Name"]);

            // DeleteRows with the row's id empties the company, leaving no trace for the next run.
            server.DataService.DeleteRows(request.Table, false, Id.Create(kept["Contact_Id"]));
            Assert.Empty(server.DataService.LoadData(request).Rows);
        }

        [Fact]
        public void RunsTheSampleTaskFromTheClientByNameByFormAndTyped()
        {
            SystemClient client = Client();
            var parameters = new ParameterList(new object[] { Acme.ToByteArray(), "Partner" });
            // The task sets the given type and writes the previous one into a third parameter
            // slot. Calling with Partner returns the old Customer.
            client.ExecuteServerTask("Company", "SetType", parameters);
            Assert.Equal("Customer", parameters[2]);

            // The second call, through the form, restores Customer and returns Partner.
            parameters = new ParameterList(new object[] { Acme.ToByteArray(), "Customer" });
            client.ExecuteServerTask(client.UserProfile.GetMetaItem<DataTemplate>("Company"), "SetType", parameters);
            Assert.Equal("Partner", parameters[2]);

            // The contact count is read first, because Rename is expected to return it.
            int contacts = Server("jane").DataService.LoadData(ContactsOf(Server("jane"), Globex)).Rows.Count;
            object[] arguments = { Globex, "Globex Corp", null };
            // The typed call passes the old name back through the by-ref third argument. Globex's
            // name stays changed in this copy afterwards.
            Assert.Equal(contacts, client.ExecuteServerTask("Company", "Rename", new[] { typeof(Id), typeof(string), typeof(string).MakeByRefType() }, arguments));
            Assert.Equal("Globex", arguments[2]);
            Assert.Equal("Globex Corp", CompanyName(Server("jane"), Globex));
        }

        [Fact]
        public void RunsAnExtensionInATransactionThatAFailureRollsBack()
        {
            SystemServer server = Server("jane");
            TableDataRequest moving = ContactsOf(server, Id.Create("00000000000000BB"));
            DataTable contacts = server.DataService.LoadData(moving);
            AddContact(moving, contacts, "Mover");
            server.DataService.SaveData(moving, contacts);
            SystemClient client = Client();
            Type[] types = { typeof(Id), typeof(Id) };

            // Moving to the unknown company BF fails with ParamName toCompanyId, and the added
            // contact is still under BB.
            var failure = Assert.Throws<ArgumentException>(() => client.ExecuteServerExtension("DordeLix.Pivotal.Engine.dll", "Sample.CompanyExtension", "MoveContacts", types, new object[] { Id.Create("00000000000000BB"), Id.Create("00000000000000BF") }));
            Assert.Equal("toCompanyId", failure.ParamName);
            Assert.Single(server.DataService.LoadData(moving).Rows.Cast<DataRow>());

            // A valid target moves the one contact and returns 1.
            Assert.Equal(1, client.ExecuteServerExtension("DordeLix.Pivotal.Engine.dll", "Sample.CompanyExtension", "MoveContacts", types, new object[] { Id.Create("00000000000000BB"), Globex }));
            Assert.Empty(server.DataService.LoadData(moving).Rows);
        }

        [Fact]
        public void RetrievesDataAndTemplateThroughTheTask()
        {
            // Passed by ref; after the call index 1 holds 2, which matches the loaded Contacts
            // rows.
            object[] calculation = { Acme.ToByteArray() };
            DataTemplate template;
            DataSet data = Client().DataService.RetrieveDataAndTemplate("Company", "Overview", ref calculation, null, out template);
            Assert.Equal("Company", template.Name);
            Assert.Equal(new[] { "Company", "Contacts" }, data.Tables.Cast<DataTable>().Select(t => t.TableName));
            Assert.Equal(2, calculation[1]);
            Assert.Equal(2, data.Tables["Contacts"].Rows.Count);
        }

        [Fact]
        public void TheLicenceServerRefuses()
        {
            LicenseService licences = Server("admin").LicenseService;
            // Even the admin server is refused assigning; the code is compared through an
            // unchecked int cast.
            Assert.Equal(unchecked((int)0x8004C020), Assert.Throws<EngineException>(() => licences.AssignLicense("jane")).ErrorCode);
            Assert.Throws<EngineException>(() => licences.UnassignLicense("jane"));
            // An empty user name fails with ArgumentNullException before any licence check.
            Assert.Throws<ArgumentNullException>(() => licences.AssignLicense(""));
        }

        [Fact]
        public void TicklesReachTheSystemsQueue()
        {
            SystemServer server = Server("jane");
            Table contact = server.UserProfile.GetMetaItem<Table>("Contact");
            // The system's queue is drained first, so only this test's tickles are compared.
            var queue = MemSystem.Open("ServerSide").Notifications;
            while (queue.TryDequeue(out _)) { }
            server.NotificationService.TickleRows(contact, Acme);
            server.NotificationService.TickleTable(contact);
            server.NotificationService.TicklePartialTable(contact, Acme, Globex);
            // Each entry is its kind and row id, with "?" added when the table id differs. A
            // whole-table tickle has no row id, so it yields "Table " with an empty id.
            Assert.Equal(new[] { "Row " + Acme, "Table ", "PartialTable " + Acme, "PartialTable " + Globex },
                queue.Select(t => t.Kind + " " + Id.Create(t.RowId) + (Id.Create(t.TableId) == contact.Id ? "" : "?")));
            // TickleRows with no row ids throws ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => server.NotificationService.TickleRows(contact));
        }

        [Fact]
        public void GivesAUsersGroupsByNameAndById()
        {
            SecurityService security = Server("jane").SecurityService;
            Assert.Equal(new[] { "Administrators", "Everyone" }, security.GetGroupsForUser(SecurityType.Intranet, "admin").Select(g => g.Name).OrderBy(n => n));
            // The same lookup by user id returns one group.
            Assert.Equal("Everyone", Assert.Single(security.GetGroupsForUser(SecurityType.Intranet, Id.Create("00000000000000A2"))).Name);
            Assert.Throws<ArgumentException>(() => security.GetGroupsForUser(SecurityType.Extranet, "jane"));
            // An id written as a name string is refused like an unknown user.
            Assert.Throws<ArgumentException>(() => security.GetGroupsForUser(SecurityType.Intranet, "00000000000000A2"));
        }

        [Fact]
        public void EvaluatesAWorkflowExpressionWithItsVariables()
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream, Encoding.Unicode))
            {
                // A ushort and a uint are written ahead of the nodes, in Unicode encoding.
                writer.Write((ushort)1);
                writer.Write(0u);
                // Nodes are written operands first, then the operator: the variable Qty, the
                // constant 3, then times.
                foreach (FormulaNode node in new FormulaNode[] { new WorkflowVariableNode { VariableName = "Qty" }, new IntegerNode { Integer = 3 }, new TimesOperatorNode() })
                    node.Write(writer);
            }
            string expression = Convert.ToBase64String(stream.ToArray());
            WorkflowExpressionEvaluator.SetContext(Client());
            try
            {
                // With Qty = 4 the client overload returns 12.
                Assert.Equal(12, WorkflowExpressionEvaluator.EvaluateExpression(expression, BaseType.Integer, "Qty", 4));
                // The server overload takes raw bytes and a variable dictionary: Qty = 7 gives 21,
                // returned as the string "21".
                Assert.Equal("21", WorkflowExpressionEvaluator.EvaluateExpression(Server("jane"), Convert.FromBase64String(expression), new Dictionary<string, object> { ["Qty"] = 7 }, BaseType.String));
                // Leaving out the Qty variable raises ArgumentException.
                Assert.Throws<ArgumentException>(() => WorkflowExpressionEvaluator.EvaluateExpression(expression, BaseType.Integer));
            }
            finally
            {
                // The evaluator context is static, so it is removed even when an assertion fails.
                WorkflowExpressionEvaluator.RemoveContext();
            }
        }

        [Fact]
        public void RecalculatesAFormulaField()
        {
            SystemServer server = Server("jane");
            Table person = server.UserProfile.GetMetaItem<Table>("Person");
            TableDataRequest request = Request(server, "Person", new ColumnCondition(person.Columns["Person_Id"], Id.Create("00000000000000D1")), "First_Name", "Full_Name");
            DataTable rows = server.DataService.LoadData(request);
            rows.Rows[0]["First_Name"] = "Amazing Grace";
            server.DataService.SaveData(request, rows);
            // After the save, RecalculateRows is called, and the reload then shows the
            // recalculated Full_Name.
            server.DataService.RecalculateRows(person, Id.Create("00000000000000D1"));
            Assert.Equal("Amazing Grace Hopper", server.DataService.LoadData(request).Rows[0]["Full_Name"]);
        }

        [Fact]
        public void LoadsTheRowsOfAUserSearchWhoseOnlyConditionIsNotEmpty()
        {
            // A copy in which Jane Doe has no e-mail.
            TestSystems.CopySample("NoMail", xml => xml.Replace("<Email>jane@sample.example</Email>", string.Empty));
            // The server is built for the NoMail copy, not through Server(), which always opens
            // ServerSide.
            SystemServer server = SystemServer.Create(TestSystems.ServerSystem("NoMail", "jane"));
            UserSearch search = server.UserProfile.NewMetaItem<UserSearch, Table>("Contact");
            search.Conditions.Add(new SearchCondition(search.Table.Columns["Email"], ConditionOperator.IsNotEmpty, null));
            DataTable rows = server.DataService.LoadData(Request(server, "Contact", new FilterCondition(search), "Last_Name"));
            // With the IsNotEmpty condition, the contact whose e-mail was removed is left out.
            Assert.Equal(new[] { "Admin", "Scorpio" }, rows.Rows.Cast<DataRow>().Select(r => (string)r["Last_Name"]).OrderBy(n => n));
        }

        [Fact]
        public void RefusesAStaleSaveAndUnpermittedOrUnsupportedRequests()
        {
            SystemServer jane = Server("jane");
            Table company = jane.UserProfile.GetMetaItem<Table>("Company");
            TableDataRequest request = Request(jane, "Company", new ColumnCondition(company.Columns["Company_Id"], Globex), "Company_Id", "Type");
            // A plain table is saved through a scratch recordset; the loaded one straight.
            var first = new DataTable("Company");
            first.Merge(jane.DataService.LoadData(request));
            DataTable second = jane.DataService.LoadData(request);
            first.Rows[0]["Type"] = "Partner";
            // The first save sets Partner. The second table still holds the row as first loaded,
            // so saving it is refused with the code below.
            jane.DataService.SaveData(request, first);
            second.Rows[0]["Type"] = "Customer";
            Assert.Equal(unchecked((int)0x8004C021), Assert.Throws<EngineException>(() => jane.DataService.SaveData(request, second)).ErrorCode);
            // The refused save leaves the first save's value in place.
            Assert.Equal("Partner", jane.DataService.LoadData(request).Rows[0]["Type"]);

            Assert.Throws<UnauthorizedAccessException>(() => jane.DataService.DeleteRows(company, false, Globex));
            Assert.Throws<ArgumentNullException>(() => jane.DataService.DeleteRows(company, false));
            // A condition on the Type column holding an Id value is refused.
            Assert.Throws<ArgumentException>(() => jane.DataService.LoadData(Request(jane, "Company", new ColumnCondition(company.Columns["Type"], Globex), "Type")));
            // A row with a RowError set makes SaveData throw ArgumentException.
            first.Rows[0].RowError = "bad";
            Assert.Throws<ArgumentException>(() => jane.DataService.SaveData(request, first));
        }

        [Fact]
        public void TaskFailuresComeBackToTheClient()
        {
            SystemClient client = Client();
            // The task's ArgumentException for an unknown company reaches the client unchanged.
            Assert.Throws<ArgumentException>(() => client.ExecuteServerTask("Company", "SetType", new ParameterList(new object[] { Id.Create("00000000000000BF").ToByteArray(), "Partner" })));
            // An unknown method on a known task comes back as MissingMethodException.
            Assert.Throws<MissingMethodException>(() => client.ExecuteServerTask("Company", "Vanish", new ParameterList()));
            Assert.Throws<ArgumentException>(() => client.ExecuteServerTask("No Such Task", "Rename", new[] { typeof(Id) }, new object[] { Acme }));
            // ToString counts as a missing method for an extension call.
            Assert.Throws<MissingMethodException>(() => client.ExecuteServerExtension("DordeLix.Pivotal.Engine.dll", "Sample.CompanyExtension", "ToString", new Type[0], new object[0]));
        }
    }
}
