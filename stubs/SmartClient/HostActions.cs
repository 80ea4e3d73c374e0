// Stands in for the host programs that handle the actions the add-in dispatches (search results and designer, report viewer, letter wizard, static list view): each does its part through the engine and shows a plain view.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Practices.CompositeUI;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Reports;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.StaticLists;
using Pivotal.Interop.Com;

namespace DordeLix.Iaf.SmartClient.Services
{
    // What a handled action shows: a text, and the rows it read or the document it made when there are any.
    public class HostView
    {
        public HostView(string key, string text, DataTable rows, ActionTargetWindow window, string body = null)
        {
            Key = key; Text = text; Rows = rows; Window = window; Body = body;
        }
        public string Key { get; }
        public string Text { get; }
        public DataTable Rows { get; }
        public ActionTargetWindow Window { get; }
        public string Body { get; }

        public Control CreateControl()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Name = Key };
            if (Rows != null)
                panel.Controls.Add(new DataGridView { Dock = DockStyle.Fill, DataSource = Rows, ReadOnly = true, AllowUserToAddRows = false });
            if (Body != null)
                panel.Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = Body });
            panel.Controls.Add(new Label { Dock = DockStyle.Top, Text = Text, AutoSize = false, Height = 40 });
            return panel;
        }
    }

    public class HostActionHandlers
    {
        private const string EditorPrefix = "PivotalCreateNewSearchInternalUseOnly_";
        private readonly WorkItem _workItem;

        public HostActionHandlers(WorkItem workItem) { _workItem = workItem; }

        // The open views; the shell shows each as it opens and closes it when it goes.
        public List<HostView> Views { get; } = new List<HostView>();
        public event Action<HostView> ViewOpened;
        public event Action<HostView> ViewClosed;
        // Where exported reports are written.
        public string ExportFolder { get; set; } = Path.Combine(Path.GetTempPath(), "PivotalExports");

        private SystemClient Client => _workItem.Services.Get<IDataAccessService>().SystemClient;

        public bool Handle(IAction action)
        {
            switch (action.Target)
            {
                case ISearchActionTarget search: Search(action, search); return true;
                case IReportActionTarget report: Report(action, report); return true;
                case ILetterExpressActionTarget letter: Letter(action, letter); return true;
                case IStaticListActionTarget list: StaticList(action, list); return true;
                default: return false;
            }
        }

        private void Search(IAction action, ISearchActionTarget target)
        {
            string key = target.Search?.ToString();
            switch (action.Command)
            {
                case ActionCommand.Run:
                    Search search = Client.UserProfile.GetSearch((Id)target.Search);
                    DataTable rows = Client.DataService.LoadData(search.CreateSearchCriteria());
                    Open(new HostView(key, "Search " + search.Name + ": " + rows.Rows.Count + " rows", rows, action.TargetWindow));
                    break;
                case ActionCommand.New:
                    string from = target.Search is Id id ? " from " + Client.UserProfile.GetSearch(id).Name : "";
                    Open(new HostView(EditorPrefix + key, "New search" + from + " on table " + (TableName(target.Table) ?? "(any table)"), null, action.TargetWindow));
                    break;
                case ActionCommand.Edit:
                    UserSearch edited = Client.UserProfile.GetMetaItem<UserSearch>(Id.Create(key.Substring(EditorPrefix.Length)));
                    Open(new HostView(key, "Edit search " + edited.Name + " on table " + TableName(target.Table), null, action.TargetWindow));
                    break;
                case ActionCommand.Close:
                    foreach (HostView view in Views.Where(v => v.Key == key).ToList()) Close(view);
                    break;
            }
        }

        private void Report(IAction action, IReportActionTarget target)
        {
            string table = target.TableName ?? TableName(target.Table);
            switch (action.Command)
            {
                case ActionCommand.Execute:
                    Report report = Client.UserProfile.GetReport(target.RecordId);
                    byte[] output = RunReport(report, ReportOutputFormat.Text);
                    Open(new HostView(target.RecordId.ToString(), "Report " + report.Name + " on table " + table + ": " + output.Length + " bytes",
                        null, action.TargetWindow, Encoding.UTF8.GetString(output)));
                    break;
                case ActionCommand.Export:
                    Report exported = Client.UserProfile.GetReport(target.RecordId);
                    Directory.CreateDirectory(ExportFolder);
                    string path = Path.Combine(ExportFolder, exported.Name + ".pdf");
                    File.WriteAllBytes(path, RunReport(exported, ReportOutputFormat.Pdf));
                    Open(new HostView(path, "Report " + exported.Name + " exported to " + path, null, action.TargetWindow));
                    break;
                case ActionCommand.Import:
                    Open(new HostView("ImportReport" + table, "Import a report on table " + (table ?? "(any table)"), null, action.TargetWindow));
                    break;
                case ActionCommand.Delete:
                    Client.UserProfile.DeleteMetaItem<UserReport>(target.RecordId);
                    break;
            }
        }

        private void Letter(IAction action, ILetterExpressActionTarget target)
        {
            switch (action.Command)
            {
                case ActionCommand.Edit:
                    MailMerge merge = Client.UserProfile.GetMailMerge(target.RecordId);
                    DataTable data = Client.DataService.LoadData(merge, MailMergeFilterType.None, null, null);
                    MailMerger merger = merge.GetMailMerger();
                    merger.Run(data);
                    Open(new HostView(target.RecordId.ToString(), "Letter " + merge.Name + ": " + data.Rows.Count + " documents merged into "
                        + MergeFolder(merger.Destination), null, action.TargetWindow));
                    break;
                case ActionCommand.EditOrCreate:
                    MailMerge edited = Client.UserProfile.GetMailMerge(target.RecordId);
                    Open(new HostView("EditLetter" + target.RecordId, "Edit letter " + edited.Name + " on table " + edited.Table.Name, null, action.TargetWindow));
                    break;
                case ActionCommand.Create:
                    Open(new HostView("NewLetter" + target.Table, "New letter on table " + (TableName(target.Table) ?? "(any table)"), null, action.TargetWindow));
                    break;
                case ActionCommand.Delete:
                    Client.UserProfile.DeleteMetaItem<UserMailMerge>(target.RecordId);
                    break;
            }
        }

        // Shows the records of a static list.
        private void StaticList(IAction action, IStaticListActionTarget target)
        {
            if (action.Command != ActionCommand.Find) return;
            StaticList list = Client.UserProfile.GetMetaItem<StaticList>(target.StaticList);
            Table table = list.Table;
            DataTable rows = Client.DataService.LoadData(Client.UserProfile.NewMetaItem<UserSearch, Table>(table.Name).CreateSearchCriteria());
            string pk = table.PrimaryKeyColumn.Name;
            foreach (DataRow row in rows.Rows.Cast<DataRow>().ToList())
                if (row.IsNull(pk) || !list.Items.Contains(Id.Create(row[pk]))) row.Delete();
            rows.AcceptChanges();
            Open(new HostView(target.StaticList.ToString(), "Static list " + list.Name + " on table " + table.Name + ": " + rows.Rows.Count + " records", rows, action.TargetWindow));
        }

        // The report viewer runs the report beside the signed-in user's server-side system object, each parameter
        // taking its first default value, as the viewer's parameter prompt offers it.
        private byte[] RunReport(Report report, ReportOutputFormat format)
        {
            var client = Client.IRSysClnt as RSysClntClass ?? throw new NotSupportedException("Running report " + report.Name + " needs the in-process business server.");
            ReportRunner runner = ReportRunner.Create(client.ServerSystem, report.Id);
            runner.ReportOutputFormat = format;
            foreach (ReportParameter parameter in report.ReportParameters)
                if (parameter.DefaultValues.Count > 0)
                    runner.ReportParameterValues.Add(new ReportParameterValue(parameter.ParameterName) { Value = parameter.DefaultValues[0] });
            return runner.Run(ReportFilter.AllRows, null, null);
        }

        // Where the letter server writes a destination's documents: the merge output folder's subfolder of that name.
        private static string MergeFolder(MailMergeDestination destination) => Path.Combine(global::Pivotal.Interop.Com.InMemory.MemOutbox.MergeOutputFolder, destination.ToString());

        private void Open(HostView view)
        {
            // The same window replaces the view of the same item.
            if (view.Window != ActionTargetWindow.NewWindow)
                foreach (HostView open in Views.Where(v => v.Key == view.Key).ToList()) Close(open);
            Views.Add(view);
            ViewOpened?.Invoke(view);
        }

        private void Close(HostView view)
        {
            Views.Remove(view);
            ViewClosed?.Invoke(view);
        }

        private string TableName(Id tableId) => tableId == null ? null : Client.UserProfile.GetMetaItem<Table>(tableId).Name;
    }
}
