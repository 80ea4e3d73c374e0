/*
 * xUnit facts that sign in to the system "Sample" through a SystemClient at one local address and
 * check what comes back: the signed-in user, table metadata and rights, searches run into rows, a
 * stored report and static lists. Each fact builds its own client, mostly through Jane, so none
 * relies on another's state or running order. The expected names, ids and counts are the sample
 * data's, so changing that data means changing these assertions.
 */
using System;
using System.Linq;
using System.Text;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.Reports;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.Security;
using DordeLix.Pivotal.Engine.Types.StaticLists;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    // Connects to the shipped sample system (stubs/BusinessServer/SampleSystem.xml).
    public class SystemClientTests
    {
        /// <summary>
        /// Every fact connects here, so a business server must be answering at this address for any
        /// of them to pass.
        /// </summary>
        private static readonly Uri Server = new Uri("http://localhost:8080/");

        /// <summary>
        /// The domain-qualified name signs in, yet the profile reports the bare "jane", as
        /// ConnectsWithUserNameAndPassword asserts.
        /// </summary>
        private static SystemClient Jane() => new SystemClient(Server, "Sample", "SAMPLE\\jane", "secret");

        [Fact]
        public void ConnectsAsTheProcessUser()
        {
            // No credential is passed; the fact expects the server to identify this caller as
            // "admin".
            var client = new SystemClient(Server, "Sample");
            Assert.Equal("admin", client.UserProfile.UserName);
            Assert.Equal("Sample", client.SystemInformation.SystemName);
        }

        [Fact]
        public void ConnectsWithUserNameAndPassword()
        {
            var profile = Jane().UserProfile;
            Assert.Equal("jane", profile.UserName);
            Assert.Equal("Jane Doe", profile.EmployeeName);
            Assert.Equal(Id.Create("00000000000000A2"), profile.UserId);
            Assert.Equal(1036, profile.CultureInfo.LCID);
        }

        [Fact]
        public void ConnectsWithATokenCredential()
        {
            // The middle token segment is the UTF-8 claims in Base64 with '=' padding trimmed; the
            // fact expects the user name to follow from the sub claim.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"jane\"}")).TrimEnd('=');
            var credential = TokenCredential.Create(new Uri("http://localhost:9000/"), "h." + payload + ".s", "refresh", false);
            Assert.Equal("jane", new SystemClient(Server, "Sample", credential).UserProfile.UserName);
        }

        [Fact]
        public void RefusesAWrongPassword()
        {
            // A wrong password fails in the constructor itself, as UnauthorizedAccessException,
            // not on a later call.
            Assert.Throws<UnauthorizedAccessException>(() => new SystemClient(Server, "Sample", "jane", "wrong"));
        }

        [Fact]
        public void LooksUpATableWithItsColumnsAndRights()
        {
            var profile = Jane().UserProfile;
            Table contact = profile.GetMetaItem<Table>("Contact");
            // Lookup by name and lookup by id must resolve to the same table.
            Assert.Equal(contact.Id, profile.GetMetaItem<Table>(contact.Id).Id);
            // Order is asserted, so columns must come back in this exact sequence.
            Assert.Equal(new[] { "Contact_Id", "First_Name", "Last_Name", "Email", "Company_Id", "Rn_Descriptor" }, contact.Columns.Cast<Column>().Select(c => c.Name));
            Assert.True(contact.Columns["Contact_Id"].IsPrimaryKey);
            Assert.Equal(BaseType.Id, contact.Columns["Company_Id"].DataType.BaseType);
            Assert.Equal("Company", contact.Columns["Company_Id"].ForeignKey.ReferencedColumn.Table.Name);
            // Jane's rights on Company: read, update and quick search allowed, delete refused.
            var company = profile.GetMetaSettings<TableSettings, Table>("Company");
            Assert.True(company.CanRead && company.CanUpdate && company.CanQuickSearch);
            Assert.False(company.CanDelete);
            // A name the profile does not resolve throws ArgumentException rather than yielding
            // null.
            Assert.Throws<ArgumentException>(() => profile.GetMetaItem<Table>("Users"));
        }

        [Fact]
        public void RunsASearchIntoRows()
        {
            var client = Jane();
            UserSearch search = client.UserProfile.NewMetaItem<UserSearch, Table>("Contact");
            // Only contacts whose Company_Id equals this id match.
            search.Conditions.Add(new SearchCondition(search.Table.Columns["Company_Id"], ConditionOperator.Equal, Id.Create("00000000000000B1")));
            System.Data.DataTable rows = client.DataService.LoadData(search.CreateSearchCriteria());
            Assert.Equal("Contact", rows.TableName);
            // Names are sorted before comparing, so the order the server returns rows in does not
            // matter.
            Assert.Equal(new[] { "Admin", "Doe" }, rows.Rows.Cast<System.Data.DataRow>().Select(r => (string)r["Last_Name"]).OrderBy(n => n));
            // A stored search, looked up by name and by id; its parameter takes the value given.
            SystemSearch stored = client.UserProfile.GetMetaItem<SystemSearch>("Contacts By Last Name");
            Assert.Equal(Id.Create("8000000000000902"), stored.Id);
            SearchCriteria criteria = client.UserProfile.GetMetaItem<SystemSearch>(stored.Id).CreateSearchCriteria();
            // The stored search's one parameter takes "S"; Assert.Single then fails on zero or
            // several matching rows.
            criteria.ParameterValues.Add("S");
            Assert.Equal("Scorpio", Assert.Single(client.DataService.LoadData(criteria).Rows.Cast<System.Data.DataRow>())["Last_Name"]);
        }

        [Fact]
        public void LooksUpAReportByNameAndById()
        {
            var profile = Jane().UserProfile;
            SystemReport report = profile.GetMetaItem<SystemReport>("Company List");
            Assert.Equal("Every company with its type", report.Description);
            Assert.Equal(ReportDestination.Window, report.Destination);
            Assert.Equal("Company", report.Table.Name);
            Assert.Equal(report.Name, profile.GetMetaItem<SystemReport>(report.Id).Name);
        }

        [Fact]
        public void LooksUpAStaticListByNameAndById()
        {
            var profile = Jane().UserProfile;
            StaticList list = profile.GetMetaItem<StaticList>("Key Contacts");
            Assert.Equal("Contact", list.Table.Name);
            // The list holds exactly two contact ids.
            Assert.Equal(2, list.Items.Count);
            Assert.Contains(Id.Create("00000000000000C3"), list.Items);
            // Fetching by id must give back the list found by name.
            Assert.Equal(list.Name, profile.GetMetaItem<StaticList>(list.Id).Name);
            // Private lists of other users stay hidden.
            Assert.Throws<ArgumentException>(() => profile.GetMetaItem<StaticList>("Target Companies"));
        }
    }
}
