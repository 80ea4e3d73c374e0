/*
 * Drives the shell's list panels for searches, reports, letters, static lists and workflows as a
 * user would: each test opens a list through Tab, selects a row by name, sends commands to the
 * add-in and checks the views, files and rows that result. Dialogs are answered from
 * ModalAnswers.Pending and their prompts read from ModalAnswers.Asked, so a test queues an answer
 * before the command that asks. Handlers.Views records each view a command opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DordeLix.Iaf.DomainObjects;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Iaf.SmartClient.Services;
using DordeLix.Pivotal.CommonControls;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Client.Workflow.UserWorkflow.Designer;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.UI;
using DordeLix.Shell;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    // The lists' commands driven as the shell drives them, each test on its own copy of the sample system, signed in as admin.
    [Collection("Shell")]
    public class ListCommandTests : IDisposable
    {
        private readonly ShellHost _host;
        private readonly ShellForm _form;
        /// <summary>
        /// Opened lazily by Tab and reused afterwards; the legacy pick test assigns it so Tab
        /// reuses the panel the action opened.
        /// </summary>
        private PivotalWinFormPanel _panel;

        /// <summary>
        /// xUnit builds a new instance per test and the Shell collection keeps these tests from
        /// running in parallel, so each gets its own copy of the sample under a unique name. The
        /// sign-in path is set before Start, and the shared static answer queues are cleared.
        /// </summary>
        public ListCommandTests()
        {
            string system = "T" + Guid.NewGuid().ToString("N");
            ShellHost.SignInSettingsPath = Path.Combine(TestSystems.CopySample(system), "SignIn.txt");
            _host = ShellHost.Start(new SystemClient(new Uri("http://localhost:8080/"), system));
            _form = new ShellForm(_host);
            _form.Show();
            ModalAnswers.Pending.Clear();
            ModalAnswers.Asked.Clear();
        }

        public void Dispose() => _form.Dispose();

        private HostActionHandlers Handlers => _host.ActionService.Handlers;

        /// <summary>
        /// DoEvents lets the tab change take effect before its results control is looked up; Single
        /// fails unless there is exactly one.
        /// </summary>
        private ResultsViewControl Tab(MetaQueryTarget target, int tab)
        {
            _panel = _panel ?? _form.OpenList(target);
            TabControl tabs = _panel.Controls.OfType<TabControlWithStyle>().Single();
            tabs.SelectedIndex = tab;
            Application.DoEvents();
            return tabs.TabPages[tab].Controls.OfType<ResultsViewControl>().Single();
        }

        private static string[] Names(ResultsViewControl grid, string field) => grid.AllCurrentlyLoadedItems.Select(o => (string)o.GetAttribute(field).Value).ToArray();

        /// <summary>
        /// A missing name gives index -1, and Rows[-1] throws. Selection is cleared first so only
        /// this row is selected, and UpdateCommands brings button states up to date before callers
        /// check them.
        /// </summary>
        private IDomainObject Select(ResultsViewControl grid, string field, string name)
        {
            DataGridView rows = grid.Controls.OfType<DataGridView>().Single();
            int i = Array.IndexOf(Names(grid, field), name);
            rows.CurrentCell = rows.Rows[i].Cells[0];
            rows.ClearSelection();
            rows.Rows[i].Selected = true;
            Application.DoEvents();
            _form.UpdateCommands();
            return grid.SelectedItems.Single();
        }

        /// <summary>
        /// Sends the command to the add-in under the CRMActionObjectsApplication target, as a
        /// button or menu would.
        /// </summary>
        private void Command(string name) => _host.AddIn.SendCommand(new CommandMessage("CRMActionObjectsApplication", name));

        private ToolStripItem Button(string name) => _form.ButtonBarStrip.Items[name];

        [Fact]
        public void SearchesRunEditRefreshCopyAndDelete()
        {
            ResultsViewControl all = Tab(MetaQueryTarget.Filters, 2);
            IDomainObject mine = Select(all, "Saved_Lookup_Name", "My Prospects");
            Assert.True(Button("_SC_Delete").Enabled);
            Assert.True(_form.DeleteItem.Enabled);
            // For the user's own search, delete is enabled on both the button bar and the menu,
            // and the run button offers one drop-down entry.
            Assert.Equal(1, ((ToolStripSplitButton)Button("_SC_RunSearch")).DropDownItems.Count);

            Command("OpenRecord");
            HostView run = Handlers.Views.Single();
            // Running opens one view whose title carries its row count, and the view's tab becomes
            // the selected one.
            Assert.Equal("Search My Prospects: " + run.Rows.Rows.Count + " rows", run.Text);
            Assert.Same(run.Key, _form.Content.SelectedTab.Name);

            // The run view took the selected tab, so the list's page is brought back before
            // selecting again.
            _form.Content.SelectedTab = (TabPage)_panel.Parent;
            Select(all, "Saved_Lookup_Name", "My Prospects");
            Command("AO_Edit");
            Assert.Equal("Edit search My Prospects on table Company", Handlers.Views.Last().Text);

            _host.AddIn.SendCopy();
            // Copy writes a shortcut file named after the search's id into the temp folder.
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "PivotalShortcuts", "Search_0000000000000902.si")));

            // Delete from the main menu, confirmed: the row goes and the search's views close.
            _form.Content.SelectedTab = (TabPage)_panel.Parent;
            Select(all, "Saved_Lookup_Name", "My Prospects");
            ModalAnswers.Pending.Enqueue(DialogResult.Yes);
            _form.DeleteItem.PerformClick();
            // Asked holds the prompt text, checked to be the only prompt.
            Assert.Equal("Delete the selected search?", Assert.Single(ModalAnswers.Asked));
            Assert.DoesNotContain("My Prospects", Names(all, "Saved_Lookup_Name"));
            Assert.Empty(Handlers.Views);

            // Refresh by context finds the panel of all tables.
            _host.SystemClient.UserProfile.DeleteMetaItem<Types.Searches.UserSearch>(Id.Create("0000000000000901"));
            var refresh = new CommandMessage("CRMActionObjectsApplication", "SC_Refresh");
            refresh.Properties["Context"] = "Filters";
            _host.AddIn.SendRefresh(refresh);
            Assert.DoesNotContain("Acme Contacts", Names(all, "Saved_Lookup_Name"));
        }

        [Fact]
        public void SearchOfAnotherUserIsNotDeleted()
        {
            ResultsViewControl all = Tab(MetaQueryTarget.Filters, 2);
            Select(all, "Saved_Lookup_Name", "Acme Contacts");
            // Another user's search: delete is disabled, and a click on the menu item anyway asks
            // nothing and keeps the row.
            Assert.False(Button("_SC_Delete").Enabled);
            Assert.False(_form.DeleteItem.Enabled);
            _form.DeleteItem.PerformClick();
            Assert.Empty(ModalAnswers.Asked);
            Assert.Contains("Acme Contacts", Names(all, "Saved_Lookup_Name"));
        }

        [Fact]
        public void FindTabFindsByNameAndRefusesAnEmptyFind()
        {
            Tab(MetaQueryTarget.Filters, 0);
            TabControl tabs = _panel.Controls.OfType<TabControlWithStyle>().Single();
            // The fourth tab holds the find criteria with one button and one text box.
            tabs.SelectedIndex = 3;
            Control criteria = tabs.TabPages[3].Controls["TabLayoutPanel"];
            ButtonWithStyle find = criteria.Controls.OfType<ButtonWithStyle>().Single();

            // With empty text the find shows one message, answered OK, and creates no result view;
            // the text prosp then finds My Prospects.
            ModalAnswers.Pending.Enqueue(DialogResult.OK);
            find.PerformClick();
            Assert.Single(ModalAnswers.Asked);
            Assert.Null(criteria.Controls["SearchResultView"]);

            criteria.Controls.OfType<TextBox>().Single().Text = "prosp";
            find.PerformClick();
            Application.DoEvents();
            var results = (DordeLix.Pivotal.Engine.UI.ActionObjects.Units.WorkUnits.FindSearchResultView)criteria.Controls["SearchResultView"];
            Assert.Equal(new[] { "My Prospects" }, Names(results.ResultViewControl, "Saved_Lookup_Name"));
        }

        [Fact]
        public void ReportsImport()
        {
            ResultsViewControl all = Tab(MetaQueryTarget.Reports, 2);
            Select(all, "Report_Name", "Company List");
            Command("ImportReport");
            Assert.Equal("Import a report on table (any table)", Handlers.Views.Single().Text);
        }

        [Fact]
        public void ReportsRunAndExport()
        {
            ResultsViewControl all = Tab(MetaQueryTarget.Reports, 2);
            Select(all, "Report_Name", "Company List");
            Command("OpenRecord");
            // The Type parameter takes its first default value, Customer.
            HostView shown = Handlers.Views.Single();
            Assert.StartsWith("Report Company List on table Company", shown.Text);
            Assert.Contains("Acme Ltd", shown.Body);
            Assert.DoesNotContain("Globex", shown.Body);
            Command("ExportReport");
            // Export writes a file whose path is the key of the view it adds.
            Assert.True(File.Exists(Handlers.Views.Last().Key));
        }

        [Fact]
        public void LettersNewEditAndDelete()
        {
            ResultsViewControl all = Tab(MetaQueryTarget.LetterExpress, 2);
            Select(all, "Mail_Merge_Name", "Follow Up");
            Command("AO_New");
            Command("AO_Edit");
            // New and Edit each open one view, in command order.
            Assert.Equal(new[] { "New letter on table (any table)", "Edit letter Follow Up on table Contact" }, Handlers.Views.Select(v => v.Text));

            // Start merge: one document per contact, in the folder the view names.
            Command("OpenRecord");
            // The merge view's title splits into the letter's name, the document count and the
            // output folder; the file checked is named from the letter and that count.
            string[] merged = Handlers.Views.Last().Text.Split(new[] { ": ", " documents merged into " }, StringSplitOptions.None);
            Assert.Equal("Letter Follow Up", merged[0]);
            Assert.True(File.Exists(Path.Combine(merged[2], "Follow Up " + merged[1] + ".rtf")));

            ModalAnswers.Pending.Enqueue(DialogResult.Yes);
            Command("AO_Delete");
            Assert.DoesNotContain("Follow Up", Names(all, "Mail_Merge_Name"));
        }

        [Fact]
        public void StaticListsShowAndDelete()
        {
            // Static lists are shown under the Actions target.
            ResultsViewControl all = Tab(MetaQueryTarget.Actions, 2);
            Select(all, "Saved_List_Name", "Target Companies");
            Command("OpenRecord");
            Assert.StartsWith("Static list Target Companies on table Company", Handlers.Views.Single().Text);

            ModalAnswers.Pending.Enqueue(DialogResult.Yes);
            Command("AO_Delete");
            Assert.DoesNotContain("Target Companies", Names(all, "Saved_List_Name"));
        }

        // Duplicate and properties of each list go through the user profile's saves; the copy is the user's to delete.
        [Theory]
        [InlineData(MetaQueryTarget.Filters, "Saved_Lookup_Name", "My Prospects")]
        [InlineData(MetaQueryTarget.Reports, "Report_Name", "Company List")]
        [InlineData(MetaQueryTarget.LetterExpress, "Mail_Merge_Name", "Follow Up")]
        [InlineData(MetaQueryTarget.Actions, "Saved_List_Name", "Target Companies")]
        public void DuplicateAndProperties(MetaQueryTarget target, string field, string name)
        {
            ResultsViewControl all = Tab(target, 2);
            Select(all, field, name);
            // The queued string pair answers the command's dialog; the first string becomes the
            // new item's name.
            ModalAnswers.Pending.Enqueue(new[] { "Copy of it", "copied" });
            Command("AO_Duplicate");
            Assert.Contains("Copy of it", Names(all, field));
            Select(all, field, "Copy of it");
            ModalAnswers.Pending.Enqueue(new[] { "Renamed", "described" });
            // Properties renames the copy: the new name appears and the old one is gone.
            Command("AO_Properties");
            Assert.Contains("Renamed", Names(all, field));
            Assert.DoesNotContain("Copy of it", Names(all, field));
            Select(all, field, "Renamed");
            ModalAnswers.Pending.Enqueue(DialogResult.Yes);
            Command("AO_Delete");
            Assert.DoesNotContain("Renamed", Names(all, field));
        }

        // A legacy caller's modal pick: Enter on a row hands back the row's id and closes the panel.
        [Fact]
        public void LegacyModalPickReturnsThePickedId()
        {
            // Builds the action a legacy caller would: show the Filters list in a modal window
            // flagged legacy. ExecuteAction opens a panel, kept as _panel so Tab reuses it.
            var target = _host.ActionService.CreateActionTarget<IMetaQueryActionTarget>();
            target.TargetType = MetaQueryTarget.Filters;
            var pick = (PivotalAction)_host.ActionService.CreateAction("Pick", ActionCommand.Show, ActionContent.PivotalObject, target);
            pick.TargetWindow = ActionTargetWindow.Modal;
            pick.IsLegacyModal = true;
            _host.ActionService.ExecuteAction(pick);
            _panel = _host.LastPanel;
            _host.AddIn.ActivatePanel(_panel.Name);
            ResultsViewControl all = Tab(MetaQueryTarget.Filters, 2);
            Select(all, "Saved_Lookup_Name", "My Prospects");

            DataGridView rows = all.Controls.OfType<DataGridView>().Single();
            // OnKeyDown is protected, so reflection invokes it to simulate Enter; the pick returns
            // the row id's bytes with false and disposes the panel.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(rows, new object[] { new KeyEventArgs(Keys.Enter) });
            Assert.Equal(new object[] { Id.Create("0000000000000902").ToByteArray(), false }, (object[])pick.ModalReturnValue);
            Assert.True(_panel.IsDisposed);
        }

        [Fact]
        public void WorkflowsEditSaveFromTheDesignerRunAndDelete()
        {
            ResultsViewControl all = Tab(MetaQueryTarget.Workflows, 1);
            Select(all, "Workflow_Name", "Assign Company");
            Command("OpenRecord");
            // Last takes the designer just opened, should others still be open.
            DesignerWindow designer = Application.OpenForms.OfType<DesignerWindow>().Last();
            Assert.Equal("Assign Company", designer.Text);
            Assert.Contains("x:Class=\"AssignCompany\"", designer.Xaml);
            designer.Xaml = "<Activity x:Class=\"Changed\" />";
            designer.Save();
            designer.Close();
            // The saved definition is read back compressed through Workflow and turned into text,
            // showing Save stored the new XAML.
            Assert.Contains("Changed", DordeLix.Pivotal.Engine.UI.Infrastructure.ClientUtils.ConvertCompressedByteArrayToString(
                new DordeLix.Pivotal.Engine.Client.Workflow.UserWorkflow.Workflow(_host.SystemClient).LoadWorkflowDefinition(designer.WorkflowId)));

            // Running says what is missing.
            ModalAnswers.Pending.Enqueue(DialogResult.OK);
            Command("WF_Run");
            // Running shows a message naming System.Activities, dismissed with OK.
            Assert.Contains("System.Activities", ModalAnswers.Asked.Single());

            ModalAnswers.Pending.Enqueue(DialogResult.Yes);
            Command("AO_Delete");
            Assert.DoesNotContain("Assign Company", Names(all, "Workflow_Name"));
        }

        [Fact]
        public void SignInPageTurnsAutomaticLogonOffForTheNextStart()
        {
            using (Form options = _form.CreateOptionsDialog())
            {
                options.Show();
                // The dialog's only check box sits one level below its top controls.
                CheckBox autoLogon = options.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<CheckBox>().Single();
                Assert.True(autoLogon.Enabled);
                autoLogon.Checked = true;
                _host.SaveOptions();
            }
            // A new AuthenticationService reading the same settings file sees AutoLogin off after
            // the box was checked and the options saved.
            var next = new AuthenticationService("admin", ShellHost.SignInSettingsPath);
            Assert.False(next.LoggedInUser.AutoLogin);
        }
    }
}
