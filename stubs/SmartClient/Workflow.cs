// Stands in for the smart-client shell's framework: the client workflow store, runtime, properties dialog and designer window.
using System;
using System.Activities;
using System.Activities.XamlIntegration;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DordeLix.Iaf.SmartClient.Cab;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using DordeLix.Pivotal.Engine.UI;
using DordeLix.Pivotal.Engine.UI.Infrastructure;

namespace DordeLix.Pivotal.Engine.Client.Workflow.UserWorkflow
{
    // User workflows (table User_Workflows) read and written through the system client's data service: rows are read by
    // a search over the table, written through the table's data template (form User_Workflows). The definition is kept as
    // XAML text; callers get and give it compressed.
    public class Workflow
    {
        private const string TableName = "User_Workflows";
        private readonly SystemClient _systemClient;

        public Workflow(SystemClient systemClient) { _systemClient = systemClient; }

        // One row: Rn_Descriptor (the title), Comments and Name.
        public DataTable GetWorkflowProperties(Id workflowId)
        {
            var properties = new DataTable(TableName);
            properties.Columns.Add("Rn_Descriptor");
            properties.Columns.Add("Comments");
            properties.Columns.Add("Name");
            DataRow row = LoadRow(workflowId);
            if (row != null) properties.Rows.Add(row["Rn_Descriptor"], row["Comments"], row["Workflow_Name"]);
            return properties;
        }

        public byte[] LoadWorkflowDefinition(Id workflowId)
        {
            DataRow row = LoadRow(workflowId);
            return row == null || row.IsNull("Definition") ? null : ClientUtils.ConvertStringToCompressedByteArray((string)row["Definition"]);
        }

        // A null definition leaves the stored one as it is.
        public bool ModifyWorkflow(Id workflowId, string title, string description, byte[] xaml)
        {
            DataTemplate template = Template;
            DataSet data = _systemClient.DataService.LoadData(template, workflowId, new ParameterList());
            Fill(data.Tables[0].Rows[0], title, description, xaml);
            _systemClient.DataService.SaveData(template, data, new ParameterList());
            return true;
        }

        public Id AddWorkflow(string title, string description, byte[] xaml)
        {
            DataTemplate template = Template;
            DataSet data = _systemClient.DataService.NewData(template, new ParameterList());
            DataRow row = data.Tables[0].Rows.Count > 0 ? data.Tables[0].Rows[0] : data.Tables[0].Rows.Add();
            Fill(row, title, description, xaml);
            row["Workflow_Name"] = title;
            return _systemClient.DataService.AddData(template, data, new ParameterList());
        }

        public bool DeleteWorkflow(Id workflowId)
        {
            _systemClient.DataService.DeleteData(Template, workflowId, new ParameterList());
            return true;
        }

        private DataTemplate Template => _systemClient.UserProfile.GetMetaItem<DataTemplate>(TableName);

        private static void Fill(DataRow row, string title, string description, byte[] xaml)
        {
            row["Rn_Descriptor"] = title;
            row["Comments"] = description;
            if (xaml != null) row["Definition"] = ClientUtils.ConvertCompressedByteArrayToString(xaml);
        }

        private DataRow LoadRow(Id workflowId)
        {
            UserSearch search = _systemClient.UserProfile.NewMetaItem<UserSearch, Table>(TableName);
            return _systemClient.DataService.LoadData(search.CreateSearchCriteria()).Rows.Cast<DataRow>()
                .FirstOrDefault(r => !r.IsNull(TableName + "_Id") && Id.Create(r[TableName + "_Id"]) == workflowId);
        }

        internal static Workflow ForRootWorkItem() => new Workflow(CabContext.RootWorkItem.Services.Get<IDataAccessService>().SystemClient);
    }

    public static class WorkflowRuntime
    {
        // Runs the activity of the XAML to completion where System.Activities is there; Mono has none, which the user is told.
        public static void RunWorkflow(string xaml)
        {
            if (Type.GetType("System.Activities.WorkflowInvoker, System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") == null)
            {
                PivotalMessageBox.Show("Running a workflow needs System.Activities, which this runtime does not have.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Invoke(xaml);
        }

        private static void Invoke(string xaml)
        {
            using (var reader = new StringReader(xaml))
            {
                Activity activity = ActivityXamlServices.Load(reader);
                WorkflowInvoker.Invoke(activity);
            }
        }
    }

    // Edits a workflow's name and description; when given a new Name it saves a copy instead.
    public class WorkflowProperties : Form
    {
        private readonly Id _workflowId;
        private readonly TextBox _nameBox = new TextBox { Dock = DockStyle.Top };
        private readonly TextBox _descriptionBox = new TextBox { Dock = DockStyle.Fill, Multiline = true };
        private bool _duplicate;

        public WorkflowProperties(Id workflowId, string name, string description)
        {
            _workflowId = workflowId;
            Text = "Properties";
            ListName = name;
            ListDescription = description;
            _nameBox.Text = name;
            _descriptionBox.Text = description;
            ClientSize = new Size(360, 160);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            ok.Click += (s, e) => { if (!Apply()) DialogResult = DialogResult.None; };
            Controls.Add(_descriptionBox);
            Controls.Add(_nameBox);
            Controls.Add(ok);
            AcceptButton = ok;
        }

        public new string Name
        {
            get { return _nameBox.Text; }
            set { _nameBox.Text = value; _duplicate = true; }
        }

        // A test's answer (ModalAnswers) stands in for the user: a name and description, or a DialogResult.
        public new DialogResult ShowDialog() => ModalAnswers.AnswerNameDialog(Text, _nameBox, _descriptionBox, Apply) ?? base.ShowDialog();

        public string ListName { get; private set; }
        public string ListDescription { get; private set; }
        public bool IsDuplicateSucessful { get; private set; }

        private bool Apply()
        {
            string name = _nameBox.Text.Trim();
            if (name.Length == 0) return false;
            Workflow workflow = Workflow.ForRootWorkItem();
            if (_duplicate)
            {
                IsDuplicateSucessful = workflow.AddWorkflow(name, _descriptionBox.Text, workflow.LoadWorkflowDefinition(_workflowId)) != null;
                return IsDuplicateSucessful;
            }
            if (!workflow.ModifyWorkflow(_workflowId, name, _descriptionBox.Text, null)) return false;
            ListName = name;
            ListDescription = _descriptionBox.Text;
            return true;
        }
    }
}

namespace DordeLix.Pivotal.Engine.Client.Workflow.UserWorkflow.Designer
{


    // A plain XAML editor for a workflow: Save writes the definition back (or adds a new workflow).
    public class DesignerWindow : Form
    {
        private Id _workflowId;
        private readonly TextBox _xamlBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        private readonly string _description;

        private DesignerWindow(Id workflowId, string title, string xaml, string name, string description, string helpUrl)
        {
            _workflowId = workflowId;
            _description = description;
            Text = title;
            Tag = helpUrl;
            _xamlBox.Text = xaml;
            ClientSize = new Size(640, 480);
            var save = new Button { Text = "Save", Dock = DockStyle.Bottom };
            save.Click += (s, e) => Save();
            Controls.Add(_xamlBox);
            Controls.Add(save);
        }

        public static DesignerWindow GetInstance(Id workflowId, string title, string xaml, string name, string description, string helpUrl)
        {
            var window = new DesignerWindow(workflowId, title, xaml, name, description, helpUrl);
            window.Show();
            return window;
        }

        // The XAML as shown and edited.
        public string Xaml
        {
            get { return _xamlBox.Text; }
            set { _xamlBox.Text = value; }
        }

        public Id WorkflowId => _workflowId;

        public void Save()
        {
            Workflow workflow = Workflow.ForRootWorkItem();
            byte[] xaml = ClientUtils.ConvertStringToCompressedByteArray(_xamlBox.Text);
            if (_workflowId == null) _workflowId = workflow.AddWorkflow(Text, _description, xaml);
            else workflow.ModifyWorkflow(_workflowId, Text, _description, xaml);
        }
    }
}
