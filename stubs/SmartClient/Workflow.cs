// Stands in for the smart-client shell's framework: the client workflow store, runtime, properties dialog and designer window.
using System;
using System.Activities;
using System.Activities.XamlIntegration;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DordeLix.Iaf.SmartClient.Cab;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.UI.Infrastructure;

namespace DordeLix.Pivotal.Engine.Client.Workflow.UserWorkflow
{
    // User workflows (table User_Workflows) read and written through the system client.
    public class Workflow
    {
        private readonly SystemClient _systemClient;

        public Workflow(SystemClient systemClient) { _systemClient = systemClient; }

        // Not written yet: these need the User_Workflows records read and written through a data template.
        public DataTable GetWorkflowProperties(Id workflowId) => throw new NotSupportedException("Workflow records are not written yet.");
        public byte[] LoadWorkflowDefinition(Id workflowId) => throw new NotSupportedException("Workflow records are not written yet.");
        public bool ModifyWorkflow(Id workflowId, string title, string description, byte[] xaml) => throw new NotSupportedException("Workflow records are not written yet.");
        public Id AddWorkflow(string title, string description, byte[] xaml) => throw new NotSupportedException("Workflow records are not written yet.");
        public bool DeleteWorkflow(Id workflowId) => throw new NotSupportedException("Workflow records are not written yet.");

        internal static Workflow ForRootWorkItem() => new Workflow(CabContext.RootWorkItem.Services.Get<IDataAccessService>().SystemClient);
    }

    public static class WorkflowRuntime
    {
        // Loads the activity from its XAML and runs it to completion.
        public static void RunWorkflow(string xaml)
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

        private void Save()
        {
            Workflow workflow = Workflow.ForRootWorkItem();
            byte[] xaml = ClientUtils.ConvertStringToCompressedByteArray(_xamlBox.Text);
            if (_workflowId == null) _workflowId = workflow.AddWorkflow(Text, _description, xaml);
            else workflow.ModifyWorkflow(_workflowId, Text, _description, xaml);
        }
    }
}
