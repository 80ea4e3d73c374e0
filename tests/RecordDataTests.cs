/*
 * Runs record data, stored searches and saved user items through SystemClient's DataService and
 * UserProfile. Each test builds a new client from Admin() or Jane(), so no client object is shared
 * between tests. Most tests write to the shared Sample system, and the ones that save items delete
 * them again. The formula test first copies the sample into its own Formulas system.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using DordeLix.Pivotal.Engine.DataServices;
using DordeLix.Pivotal.Engine.DataServices.ServerProxy;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.ClientFiles;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Reports;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.StaticLists;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    // Record data, stored searches and saved user items through SystemClient on the sample system (the in-process stand-in).
    public class RecordDataTests
    {
        /// <summary>
        /// Shared by every client in this class; each call to Admin() or Jane() builds a new
        /// SystemClient on this address.
        /// </summary>
        private static readonly Uri Server = new Uri("http://localhost:8080/");

        /// <summary>
        /// Opens the Sample system with no user name or password, unlike Jane().
        /// </summary>
        private static SystemClient Admin() => new SystemClient(Server, "Sample");

        /// <summary>
        /// Opens Sample as the domain user SAMPLE\jane. The last test shows this user is refused
        /// deleting a company.
        /// </summary>
        private static SystemClient Jane() => new SystemClient(Server, "Sample", "SAMPLE\\jane", "secret");

        [Fact]
        public async Task RecordIsCreatedLoadedChangedSavedAndDeletedThroughAForm()
        {
            // Walks one Company record through add, load, secondary-row insert, change,
            // secondary-row delete and delete, each checked by reloading.
            var client = Admin();
            ClientDataService service = client.DataService;
            DataTemplate form = client.UserProfile.GetMetaItem<DataTemplate>("Company");

            // NewData gives a DataSet holding one new primary row, which is filled in before the
            // add.
            DataSet data = service.NewData(form, null);
            data.Tables["Company"].Rows[0]["Company_Name"] = "Initech";
            // AddDataAsync returns the new id and also writes it back into the row's Company_Id
            // column, as the next assertion checks.
            Id id = await service.AddDataAsync(form, data, null);
            Assert.Equal(id, Id.Create(data.Tables["Company"].Rows[0]["Company_Id"]));

            // The secondary section: a new contact of the company, saved with the company's change.
            DataSet loaded = service.LoadDataDirect(form, id, null);
            Assert.Equal("Initech", loaded.Tables["Company"].Rows[0]["Company_Name"]);
            // The Contacts table of a freshly loaded company starts empty, so the row
            // NewSecondaryData adds is row 0.
            DataTable contacts = loaded.Tables["Contacts"];
            Assert.Empty(contacts.Rows);
            service.NewSecondaryData(form, "Contacts", contacts, null);
            contacts.Rows[0]["Last_Name"] = "Lumbergh";
            loaded.Tables["Company"].Rows[0]["Type"] = "Partner";
            // One save carries both the primary Type change and the new secondary row.
            await service.SaveDataAsync(form, loaded, null);

            // LoadData rather than LoadDataDirect, so both read paths are shown to see the same
            // stored change.
            DataSet again = service.LoadData(form, id, null);
            Assert.Equal("Partner", again.Tables["Company"].Rows[0]["Type"]);
            Assert.Equal("Lumbergh", Assert.Single(again.Tables["Contacts"].Rows.Cast<DataRow>())["Last_Name"]);
            // Delete only marks the row. SaveDataDirect then removes it from storage, so the next
            // load finds no contacts.
            again.Tables["Contacts"].Rows[0].Delete();
            service.SaveDataDirect(form, again, null);
            Assert.Empty(service.LoadData(form, id, null).Tables["Contacts"].Rows);

            service.DeleteData(form, id, null);
            // After DeleteData, loading the id throws ArgumentException rather than returning an
            // empty set.
            Assert.Throws<ArgumentException>(() => service.LoadData(form, id, null));
        }

        [Fact]
        public void FormulaFieldFollowsAChangedFieldInProcessAndIsStoredOnAdd()
        {
            // Works on its own copy named Formulas, so the added Person record stays out of
            // Sample.
            TestSystems.CopySample("Formulas");
            var client = new SystemClient(Server, "Formulas");
            DataTemplate person = client.UserProfile.GetMetaItem<DataTemplate>("Person");
            DataRow grace = client.DataService.LoadData(person, Id.Create("00000000000000D1"), null).Tables["Person"].Rows[0];
            grace["First_Name"] = "Amazing Grace";
            // Full_Name is recalculated in process as soon as First_Name is set, with no save: the
            // new first name, a space, then the stored last name.
            Assert.Equal("Amazing Grace Hopper", grace["Full_Name"]);

            DataSet data = client.DataService.NewData(person, null);
            data.Tables["Person"].Rows[0]["First_Name"] = "Ada";
            data.Tables["Person"].Rows[0]["Last_Name"] = "Lovelace";
            // AddData fills the formula into the DataSet passed in and stores it, as the reload
            // below confirms.
            Id id = client.DataService.AddData(person, data, null);
            Assert.Equal("Ada Lovelace", data.Tables["Person"].Rows[0]["Full_Name"]);
            Assert.Equal("Ada Lovelace", client.DataService.LoadData(person, id, null).Tables["Person"].Rows[0]["Full_Name"]);
        }

        [Fact]
        public void StoredQueryTreeSelectsItsRowsWithTheParameterGiven()
        {
            var client = Admin();
            // Its tree: Last_Name begins with the parameter, or First_Name is Hank.
            SearchCriteria criteria = client.UserProfile.GetMetaItem<SystemSearch>("Contacts By Name Or Hank").CreateSearchCriteria();
            // The one parameter feeds the begins-with branch. The First_Name branch matches
            // without it, so two rows come back: one by the "D" prefix and one by the fixed name.
            criteria.ParameterValues.Add("D");
            // The number of matches comes back through the out argument, separately from the rows.
            DataTable rows = client.DataService.LoadData(criteria, out int matches);
            Assert.Equal(2, matches);
            // The names are sorted before comparing, because row order is not part of what is
            // checked.
            Assert.Equal(new[] { "Doe", "Scorpio" }, rows.Rows.Cast<DataRow>().Select(r => (string)r["Last_Name"]).OrderBy(n => n));
        }

        [Fact]
        public void DescriptorsComeInOrderFromAPrefixOrAStartRecord()
        {
            var client = Admin();
            Table contact = client.UserProfile.GetMetaItem<Table>("Contact");
            // With no start record and the prefix "H", the result starts at the first descriptor
            // from "H" and runs on in order. Only two come back although up to five are allowed.
            DescriptorDictionary fromPrefix = client.DataService.LoadDescriptors(new DescriptorRequest(contact, null, "H", 5));
            Assert.Equal(new[] { "Hank Scorpio", "Jane Doe" }, fromPrefix.Values);
            // With C3 as the start record, descending and a limit of two, C3 itself comes first
            // and C1 follows.
            var backwards = new DescriptorRequest(contact, Id.Create("00000000000000C3"), null, 2) { SortDirection = SortDirection.Descending };
            DescriptorDictionary fromRecord = client.DataService.LoadDescriptors(backwards);
            Assert.Equal(new[] { Id.Create("00000000000000C3"), Id.Create("00000000000000C1") }, fromRecord.Keys);
        }

        [Fact]
        public void AttachmentComesFromASearchColumnAndAFormColumn()
        {
            var client = Admin();
            Id acme = Id.Create("00000000000000B1");
            SystemSearchResultsList list = client.UserProfile.GetMetaItem<SystemSearchResultsList>("Companies");
            // Columns is reached by index, so the range walks every position to find the one Logo
            // column.
            SearchColumn logo = Enumerable.Range(0, list.Columns.Count).Select(i => list.Columns[i]).Single(c => c.Column.Name == "Logo");
            byte[] bytes = client.DataService.LoadAttachment(list, logo, acme);
            // The assertion reads the attachment bytes from offset one to the end.
            Assert.Equal("PNG-acme-logo", System.Text.Encoding.ASCII.GetString(bytes, 1, bytes.Length - 1));

            DataTemplate form = client.UserProfile.GetMetaItem<DataTemplate>("Company");
            DataRow row = client.DataService.LoadData(form, acme, null).Tables["Company"].Rows[0];
            // Loading the form leaves Logo null, so the attachment must be fetched separately.
            Assert.True(row.IsNull("Logo"));
            // With a form column and a row, LoadAttachment writes the bytes straight into the
            // row's Logo column.
            client.DataService.LoadAttachment(form, form.PrimaryDataSection.DataSectionColumns["Logo"], row);
            Assert.Equal(bytes, (byte[])row["Logo"]);
            // The filled row stays Unchanged, so fetching an attachment is not taken as an edit.
            Assert.Equal(DataRowState.Unchanged, row.RowState);
        }

        [Fact]
        public void UserSearchIsSavedDuplicatedAndDeleted()
        {
            var profile = Jane().UserProfile;
            // The Table type argument and "Contact" bind the new search to the Contact table
            // before any conditions are added.
            UserSearch search = profile.NewMetaItem<UserSearch, Table>("Contact");
            search.Name = "Doe Contacts";
            search.DefaultPermissions = AccessType.Private;
            search.Conditions.Add(new SearchCondition(search.Table.Columns["Last_Name"], ConditionOperator.Equal, "Doe"));
            profile.SaveMetaItem(search);

            UserSearch stored = profile.GetMetaItem<UserSearch>("Doe Contacts");
            Assert.Equal(search.Id, profile.GetMetaItem<UserSearch>(search.Id).Id);
            Assert.Equal(AccessType.Private, stored.DefaultPermissions);
            // A second Jane() client runs the stored search, showing that the saved item is read
            // back outside the profile that saved it.
            Assert.Equal("Doe", Assert.Single(Jane().DataService.LoadData(stored.CreateSearchCriteria()).Rows.Cast<DataRow>())["Last_Name"]);

            // NewMetaItem with an existing search duplicates it. Saving the copy gives it an id of
            // its own.
            UserSearch copy = profile.NewMetaItem<UserSearch>(stored);
            copy.Name = "Doe Contacts Copy";
            profile.SaveMetaItem(copy);
            Assert.NotEqual(stored.Id, copy.Id);
            Assert.Equal("Doe", Assert.Single(Jane().DataService.LoadData(profile.GetMetaItem<UserSearch>(copy.Id).CreateSearchCriteria()).Rows.Cast<DataRow>())["Last_Name"]);

            profile.DeleteMetaItem<UserSearch>(stored.Id);
            profile.DeleteMetaItem<UserSearch>(copy.Id);
            // Both items are deleted so Sample keeps neither. A later lookup by name then throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => profile.GetMetaItem<UserSearch>("Doe Contacts"));
        }

        [Fact]
        public void UserReportAndMailMergeAreSavedAndReadBack()
        {
            var profile = Jane().UserProfile;
            UserReport report = profile.NewMetaItem<UserReport>();
            report.Name = "Jane Companies";
            report.Table = profile.GetMetaItem<Table>("Company");
            report.Destination = ReportDestination.Printer;
            profile.SaveMetaItem(report);
            UserReport storedReport = profile.GetMetaItem<UserReport>("Jane Companies");
            Assert.Equal(report.Id, storedReport.Id);
            Assert.Equal(ReportDestination.Printer, storedReport.Destination);
            // The owner's settings for the stored report allow editing.
            Assert.True(profile.GetMetaSettings<UserReportSettings>(storedReport).CanEdit);

            UserMailMerge letter = profile.NewMetaItem<UserMailMerge>();
            letter.Name = "Jane Letter";
            letter.Subject = "Hello";
            letter.Table = profile.GetMetaItem<Table>("Contact");
            profile.SaveMetaItem(letter);
            Assert.Equal("Hello", profile.GetMetaItem<UserMailMerge>(letter.Id).Subject);

            // Removes both items so repeated runs can save the same names again.
            profile.DeleteMetaItem<UserReport>(report.Id);
            profile.DeleteMetaItem<UserMailMerge>(letter.Id);
        }

        [Fact]
        public void ClientFilesComeFromTheMetadataCollectionOfClientSideCodeFiles()
        {
            var profile = Jane().UserProfile;
            // Data is a stream read whole as text. The using block disposes the reader once the
            // text has been read.
            using (var reader = new System.IO.StreamReader(profile.GetMetaItem<ClientFile>("Hello.js").Data))
                Assert.Equal("alert('hello');", reader.ReadToEnd());
            // The collection holds exactly the one client file, by name.
            Assert.Equal(new[] { "Hello.js" }, profile.GetMetaCollection<ClientFileInfoCollection>().Cast<ClientFileInfo>().Select(f => f.Name));
        }

        [Fact]
        public void StaticListIsSavedReadBackAndDeleted()
        {
            var profile = Jane().UserProfile;
            StaticList list = profile.NewMetaItem<StaticList>();
            list.Name = "Call Back";
            list.Table = profile.GetMetaItem<Table>("Contact");
            list.Items.Add(Id.Create("00000000000000C2"));
            list.Items.Add(Id.Create("00000000000000C3"));
            profile.SaveMetaItem(list);

            StaticList stored = profile.GetMetaItem<StaticList>("Call Back");
            // Ids are sorted by their text before comparing, because the order the list keeps is
            // not part of what is checked.
            Assert.Equal(new[] { Id.Create("00000000000000C2"), Id.Create("00000000000000C3") }, stored.Items.Cast<Id>().OrderBy(i => i.ToString()));
            profile.DeleteMetaItem<StaticList>(stored.Id);
            Assert.Throws<ArgumentException>(() => profile.GetMetaItem<StaticList>("Call Back"));
        }

        [Fact]
        public void RecordWorkIsRefusedWhereTheServerOrTheEngineChecks()
        {
            var jane = Jane();
            DataTemplate form = jane.UserProfile.GetMetaItem<DataTemplate>("Company");
            // Jane's groups may not delete companies.
            Assert.Throws<UnauthorizedAccessException>(() => jane.DataService.DeleteData(form, Id.Create("00000000000000B2"), null));
            // An attachment of a record not yet saved (temporary key) is refused by the engine.
            DataSet data = jane.DataService.NewData(form, null);
            // A row from NewData still holds a temporary key, and the engine refuses an attachment
            // for it with ArgumentException.
            Assert.Throws<ArgumentException>(() => jane.DataService.LoadAttachment(form, form.PrimaryDataSection.DataSectionColumns["Logo"], data.Tables["Company"].Rows[0]));
            // Adding needs a new record; a loaded one is saved instead.
            DataSet loaded = jane.DataService.LoadData(form, Id.Create("00000000000000B2"), null);
            // AddData refuses a DataSet that was loaded from storage.
            Assert.Throws<ArgumentException>(() => jane.DataService.AddData(form, loaded, null));
        }
    }
}
