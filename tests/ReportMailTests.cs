/*
 * Runs reports out of process through ReportManagerOutProc and in process through ReportRunner
 * beside TestSystems.ServerSystem. It also merges letters to text documents or mail, and sends
 * e-mail to an outbox folder. Folder() points an environment setting at a new, unique temp path
 * before a test produces output, so each test counts only its own files. Tests that save user
 * items either delete them again or first copy the sample into a separately named system.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using DordeLix.Pivotal.Engine.Mail;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Reports;
using DordeLix.Pivotal.Engine.Types.Searches;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    // Reports (out of process, and in process through the server-side system object), letters and e-mail on the
    // sample system; the stand-in's outbox and merge output go to fresh folders through their environment settings.
    public class ReportMailTests
    {
        private static SystemClient Jane() => new SystemClient(new Uri("http://localhost:8080/"), "Sample", "SAMPLE\\jane", "secret");

        /// <summary>
        /// Each call gives a new unique path and sets it process-wide in the named variable,
        /// replacing whatever a previous test set. The folder itself is not created here.
        /// </summary>
        private static string Folder(string setting)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(setting, folder);
            return folder;
        }

        // The "Company List" report, its definition file selecting rows by the Type parameter.
        private static ReportContext CompanyList(ReportManagerOutProc manager, string password, params string[] types)
        {
            // The password goes into context creation, so a wrong one fails here, before any
            // report is opened.
            ReportContext context = manager.CreateReportContext("Sample", "jane", password, "Client", string.Empty, "8000000000000A01");
            var parameters = new List<ReportParameterValue>();
            // With no types given, no Type parameter is added at all, and OpenReport then refuses
            // the report, naming 'Type'.
            if (types.Length > 0)
            {
                var type = new ReportParameterValue("Type");
                // Each given type becomes one value of the single Type parameter.
                types.ToList().ForEach(type.Values.Add);
                parameters.Add(type);
            }
            context.SetContextInformation(ReportDestination.Window, ReportFilter.AllRows, ReportJoinType.Inner, null, null, parameters);
            return context;
        }

        [Fact]
        public void RunsAReportToBytesHoldingItsRows()
        {
            ReportManagerOutProc manager = ReportManagerOutProc.Create("Sample");
            // Filtering on Customer: the export starts with the report title, has a tab-joined
            // header, and contains only rows of that type.
            byte[] bytes = manager.OpenReport(CompanyList(manager, "secret", "Customer")).Export(ReportOutputFormat.TabSeparatedText);
            string text = Encoding.UTF8.GetString(bytes);
            Assert.StartsWith("Company List", text);
            Assert.Contains("Company_Name\tType", text);
            Assert.Contains("Acme Ltd\tCustomer", text);
            Assert.DoesNotContain("Globex", text);
        }

        [Fact]
        public void ReportRunnerRunsAUserReportMadeFromAResultsList()
        {
            SystemClient client = Jane();
            // Building a UserReport from a results list takes over the list's columns, which is
            // why the header below includes Logo.
            UserReport report = client.UserProfile.NewMetaItem<UserReport>(client.UserProfile.GetMetaItem<SystemSearchResultsList>("Companies"));
            report.Name = "Jane Company Names";
            client.UserProfile.SaveMetaItem(report);
            // The runner takes the report by id as the jane user on the server side, so the report
            // must be saved first.
            ReportRunner runner = ReportRunner.Create(TestSystems.ServerSystem("Sample", "jane"), report.Id);
            runner.ReportOutputFormat = ReportOutputFormat.TabSeparatedText;
            string text = Encoding.UTF8.GetString(runner.Run(ReportFilter.AllRows, null, null));
            // Deleted before the assertions, so a failing assertion still leaves no report behind.
            client.UserProfile.DeleteMetaItem<UserReport>(report.Id);
            Assert.StartsWith("Jane Company Names", text);
            Assert.Contains("Acme Ltd", text);
            Assert.Contains("Globex", text);
            Assert.Contains("Company_Name\tType\tLogo", text);
        }

        // A report runs beside the user's server-side system object, each parameter taking its first default value, as the shell runs it.
        private static string Run(string system, Report report)
        {
            ReportRunner runner = ReportRunner.Create(TestSystems.ServerSystem(system, "jane"), report.Id);
            runner.ReportOutputFormat = ReportOutputFormat.TabSeparatedText;
            foreach (ReportParameter parameter in report.ReportParameters)
                runner.ReportParameterValues.Add(new ReportParameterValue(parameter.ParameterName) { Value = parameter.DefaultValues[0] });
            return Encoding.UTF8.GetString(runner.Run(ReportFilter.AllRows, null, null));
        }

        [Fact]
        public void RunsTheSampleReportOfContacts()
        {
            string text = Run("Sample", Jane().UserProfile.GetMetaItem<SystemReport>("Contact Phone List"));
            Assert.StartsWith("Contact Phone List", text);
            // The header names the joined column as Company.Company_Name.
            Assert.Contains("First_Name\tLast_Name\tEmail\tCompany.Company_Name", text);
            Assert.Contains("Hank\tScorpio\thank@globex.example\tGlobex", text);
        }

        [Fact]
        public void CopiedReportRunsWithItsSourcesParameter()
        {
            // A separate Reports system keeps the saved copy out of Sample.
            TestSystems.CopySample("Reports");
            var profile = new SystemClient(new Uri("http://localhost:8080/"), "Reports", "SAMPLE\\jane", "secret").UserProfile;
            UserReport copy = profile.NewMetaItem<UserReport>(profile.GetMetaItem<SystemReport>("Company List"));
            copy.Name = "Company Sheet";
            profile.SaveMetaItem(copy);
            Report stored = profile.GetMetaItem<UserReport>(copy.Id);
            // The copy carries over its source's single Type parameter.
            Assert.Equal("Type", Assert.Single(stored.ReportParameters.Cast<ReportParameter>()).ParameterName);
            string text = Run("Reports", stored);
            // The default value of that parameter selects only Customer rows.
            Assert.Contains("Acme Ltd\tCustomer", text);
            Assert.DoesNotContain("Globex", text);
        }

        [Fact]
        public void AnExternalReportKeepsItsOwnFileAndRunsAgain()
        {
            // The transform inserts a Report_Origin element of 1 ahead of Definition_File in the
            // system's XML. The copy's folder is returned.
            string folder = TestSystems.CopySample("External", xml => xml.Replace("<Definition_File>ContactPhoneList.rpt", "<Report_Origin>1</Report_Origin><Definition_File>ContactPhoneList.rpt"));
            var profile = new SystemClient(new Uri("http://localhost:8080/"), "External", "SAMPLE\\jane", "secret").UserProfile;
            Report report = profile.GetMetaItem<SystemReport>("Contact Phone List");
            Assert.Contains("Hank\tScorpio", Run("External", report));
            // After a run the definition file is still in the system folder, and a second run
            // succeeds from it.
            Assert.True(File.Exists(Path.Combine(folder, "ContactPhoneList.rpt")));
            Assert.Contains("Hank\tScorpio", Run("External", report));
        }

        [Fact]
        public void MergesALetterForTwoRecordsIntoTwoDocuments()
        {
            string output = Folder("BusinessServer_MergeOutput");
            SystemClient client = Jane();
            SystemMailMerge letter = client.UserProfile.GetMetaItem<SystemMailMerge>("Welcome Letter");
            // The static list "Key Contacts": Ada Admin and Hank Scorpio.
            DataTable rows = client.DataService.LoadData(letter, MailMergeFilterType.StaticList, Id.Create("0000000000000011"), null);
            MailMerger merger = letter.GetMailMerger();
            merger.Destination = MailMergeDestination.TextDocument;
            merger.Run(rows);
            // Documents land in a TextDocument subfolder and are sorted by file name, so the
            // assertions can index them.
            string[] documents = Directory.GetFiles(Path.Combine(output, "TextDocument")).OrderBy(f => f).Select(File.ReadAllText).ToArray();
            Assert.Equal(2, documents.Length);
            Assert.StartsWith("Dear Ada Admin,", documents[0]);
            Assert.Contains("write to you at hank@globex.example.", documents[1]);
        }

        // Jane's copy of "Welcome Letter", saved as "Welcome Copy" in a fresh copy of the sample system, as she reads it back.
        private static MailMerge CopyOfWelcomeLetter(string system, out SystemClient client)
        {
            // Copies the sample under the given name so each caller saves its copy apart. It
            // returns the item read back by id, so callers see what was stored rather than the
            // in-memory copy.
            TestSystems.CopySample(system);
            client = new SystemClient(new Uri("http://localhost:8080/"), system, "SAMPLE\\jane", "secret");
            UserMailMerge copy = client.UserProfile.NewMetaItem<UserMailMerge>(client.UserProfile.GetMetaItem<SystemMailMerge>("Welcome Letter"));
            copy.Name = "Welcome Copy";
            client.UserProfile.SaveMetaItem(copy);
            return client.UserProfile.GetMetaItem<UserMailMerge>(copy.Id);
        }

        [Fact]
        public void DuplicatedLetterMergesWithItsFields()
        {
            MailMerge stored = CopyOfWelcomeLetter("Letters", out SystemClient client);
            DataTable rows = client.DataService.LoadData(stored, MailMergeFilterType.SingleRow, Id.Create("00000000000000C2"), null);
            // Each merge column's alias names its column in the loaded table. This checks that the
            // copied merge maps each field to the record's value.
            Assert.Equal(new[] { "First_Name=Jane", "Last_Name=Doe", "Email=jane@sample.example" }, stored.MailMergeColumns.Cast<MailMergeColumn>().Select(c => c.Column.Name + "=" + rows.Rows[0][c.Alias]));
            string output = Folder("BusinessServer_MergeOutput");
            MailMerger merger = stored.GetMailMerger();
            merger.Destination = MailMergeDestination.TextDocument;
            merger.Run(rows);
            Assert.StartsWith("Dear Jane Doe,", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(output, "TextDocument")))));
        }

        [Fact]
        public void DuplicatedLetterMergedToEmailSendsToItsAddress()
        {
            MailMerge stored = CopyOfWelcomeLetter("Mailing", out SystemClient client);
            string outbox = Folder("BusinessServer_Outbox");
            MailMerger merger = stored.GetMailMerger();
            merger.Destination = MailMergeDestination.Mail;
            // Options matching the Mail destination; the last test shows that options for another
            // destination are refused.
            merger.MailMergeOptions = new EmailMailMergeOptions();
            merger.Run(client.DataService.LoadData(stored, MailMergeFilterType.SingleRow, Id.Create("00000000000000C2"), null));
            // A single-row merge to Mail leaves exactly one .eml file in the outbox.
            string mail = File.ReadAllText(Assert.Single(Directory.GetFiles(outbox, "*.eml")));
            Assert.Contains("To: jane@sample.example", mail);
            Assert.Contains("write to you at jane@sample.example.", mail);
        }

        [Fact]
        public void FollowUpMergesWithEachLastName()
        {
            string output = Folder("BusinessServer_MergeOutput");
            // Follow Up is a user item of the admin user, so it is read through an admin client.
            var client = new SystemClient(new Uri("http://localhost:8080/"), "Sample", "SAMPLE\\admin", "admin");
            MailMerge letter = client.UserProfile.GetMetaItem<UserMailMerge>("Follow Up");
            MailMerger merger = letter.GetMailMerger();
            merger.Destination = MailMergeDestination.TextDocument;
            // The None filter loads every row for the merge, which gives three documents.
            merger.Run(client.DataService.LoadData(letter, MailMergeFilterType.None, null, null));
            string[] documents = Directory.GetFiles(Path.Combine(output, "TextDocument")).Select(File.ReadAllText).ToArray();
            Assert.Equal(3, documents.Length);
            // The Follow Up letter greets by last name only.
            Assert.Contains(documents, d => d.StartsWith("Dear Scorpio,", StringComparison.Ordinal));
        }

        [Fact]
        public void SendsAnEmailWithAnAttachmentToTheOutbox()
        {
            string outbox = Folder("BusinessServer_Outbox");
            string messageId;
            // MessageId is read inside the using block, before the message is disposed.
            using (EmailMessage message = Jane().CreateMessage())
            {
                message.To.Add("hank@globex.example");
                message.To.Add("ada@sample.example");
                message.Subject = "Price list";
                message.Body = "The price list is attached.";
                message.Attachments.Add(new EmailMessageAttachment(Encoding.UTF8.GetBytes("Widget;9.99"), "prices.csv"));
                message.Send();
                messageId = message.MessageId;
            }
            string mail = File.ReadAllText(Assert.Single(Directory.GetFiles(outbox, "*.eml")));
            Assert.Contains("From: jane@sample.example", mail);
            // Recipients appear on one To line, comma-separated, in the order they were added.
            Assert.Contains("To: hank@globex.example, ada@sample.example", mail);
            Assert.Contains("Subject: Price list", mail);
            Assert.Contains("Message-ID: " + messageId, mail);
            Assert.Contains("The price list is attached.", mail);
            Assert.Contains("filename=prices.csv", mail);
            // The attachment content appears Base64-encoded in the message.
            Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Widget;9.99")), mail);
        }

        [Fact]
        public void RefusesABadPasswordAndAReportParameterWithoutValue()
        {
            ReportManagerOutProc manager = ReportManagerOutProc.Create("Sample");
            // The expected code does not fit a positive int, so it is cast with unchecked to
            // compare against ErrorCode.
            Assert.Equal(unchecked((int)0x80070005), Assert.Throws<COMException>(() => CompanyList(manager, "wrong", "Customer")).ErrorCode);
            // The context is built with no Type value, and OpenReport refuses it with a message
            // naming the parameter.
            COMException missing = Assert.Throws<COMException>(() => manager.OpenReport(CompanyList(manager, "secret")));
            Assert.Contains("'Type'", missing.Message);
        }

        [Fact]
        public void RefusesMergeOptionsOfAnotherDestination()
        {
            SystemClient client = Jane();
            SystemMailMerge letter = client.UserProfile.GetMetaItem<SystemMailMerge>("Welcome Letter");
            DataTable rows = client.DataService.LoadData(letter, MailMergeFilterType.SingleRow, Id.Create("00000000000000C2"), null);
            MailMerger merger = letter.GetMailMerger();
            merger.Destination = MailMergeDestination.Mail;
            merger.MailMergeOptions = new FaxMailMergeOptions();
            // The refusal comes from Run, and its message names the 'Mail' destination.
            Assert.Contains("'Mail'", Assert.Throws<InvalidOperationException>(() => merger.Run(rows)).Message);
        }
    }
}
