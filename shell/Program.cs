// The start: the host's part of the smart client, hosting the action-objects add-in (001) and the conversion service (003).
using System;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Practices.CompositeUI;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Iaf.SmartClient.Cab;
using DordeLix.Iaf.SmartClient.Framework.WorkItems;
using DordeLix.Iaf.SmartClient.Services;
using DordeLix.Pivotal.Engine.Client.Services.Conversion;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.UI.ActionObjects;

namespace DordeLix.Shell
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            string url = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["ServerUrl"];
            string system = args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["SystemName"];
            Application.EnableVisualStyles();
            Application.ThreadException += (s, e) => MessageBox.Show(e.Exception.Message, "Pivotal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            ShellHost host = ShellHost.Start(new SystemClient(new Uri(url), system));
            Application.Run(new ShellForm(host));
        }
    }

    // The root work item, its services and the loaded modules.
    public class ShellHost
    {
        public WorkItem RootWorkItem { get; } = new WorkItem();
        public SystemClient SystemClient { get; private set; }
        public ActionService ActionService { get; } = new ActionService();
        public NotificationService NotificationService { get; } = new NotificationService();
        public PivotalApplicationAddin AddIn { get; private set; }
        public PivotalWinFormPanel LastPanel { get; private set; }
        public event Action<PivotalWinFormPanel, ActionTargetWindow> PanelRequested;

        public static ShellHost Start(SystemClient systemClient)
        {
            var host = new ShellHost { SystemClient = systemClient };
            WorkItem root = host.RootWorkItem;
            CabContext.RootWorkItem = root;
            ClientContext.ClientAPIService = new ClientAPIService(root);
            var dataAccess = new DataAccessService(systemClient);
            root.Services.Add<IDataAccessService>(dataAccess);
            root.Services.Add<ILanguageDictionaryService>(new LanguageDictionaryService(dataAccess));
            root.Services.Add<INotificationService>(host.NotificationService);
            root.Services.Add<IActionService>(host.ActionService);
            root.Services.Add<ISearchInternalService>(new SearchInternalService(dataAccess));
            ModuleLoader.Load(root, typeof(ActionObjectsModuleInit).Assembly);
            ModuleLoader.Load(root, typeof(ConversionService).Assembly);
            host.AddIn = PivotalApplicationAddin.Addins.Last(a => a.WorkItem == root);
            host.AddIn.PanelRequested += (panel, window) => { host.LastPanel = panel; host.PanelRequested?.Invoke(panel, window); };
            return host;
        }

        // Opens the list of one kind of action object for every table, as the shell's navigation does.
        public PivotalWinFormPanel OpenList(MetaQueryTarget target)
        {
            LastPanel = null;
            var actionTarget = ActionService.CreateActionTarget<IMetaQueryActionTarget>();
            actionTarget.TargetType = target;
            actionTarget.AdditionalFilter = MetaQueryAdditionalFilter.AllActionObjects;
            IAction action = ActionService.CreateAction(target.ToString(), ActionCommand.Show, ActionContent.PivotalObject, actionTarget);
            action.TargetWindow = ActionTargetWindow.Content;
            ActionService.ExecuteAction(action);
            if (LastPanel != null) AddIn.ActivatePanel(LastPanel.Name);
            return LastPanel;
        }
    }

    public class ShellForm : Form
    {
        private static readonly (string Text, MetaQueryTarget Target)[] Lists =
        {
            ("Searches", MetaQueryTarget.Filters), ("Reports", MetaQueryTarget.Reports), ("Letters", MetaQueryTarget.LetterExpress),
            ("Static Lists", MetaQueryTarget.Actions), ("Workflows", MetaQueryTarget.Workflows),
        };
        private readonly ShellHost _host;

        public ShellForm(ShellHost host)
        {
            _host = host;
            Text = "Pivotal";
            ClientSize = new Size(1000, 650);
            Content = new TabControl { Dock = DockStyle.Fill };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 130, FlowDirection = FlowDirection.TopDown };
            foreach (var list in Lists)
            {
                var target = list.Target;
                var button = new Button { Text = list.Text, Name = target.ToString(), Width = 120 };
                button.Click += (s, e) => OpenList(target);
                buttons.Controls.Add(button);
            }
            Controls.Add(Content);
            Controls.Add(buttons);
            host.PanelRequested += ShowPanel;
        }

        public TabControl Content { get; }

        public PivotalWinFormPanel OpenList(MetaQueryTarget target)
        {
            try { return _host.OpenList(target); }
            catch (Exception e) { MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return null; }
        }

        // Content panels become tabs of the window; others get a window of their own.
        private void ShowPanel(PivotalWinFormPanel panel, ActionTargetWindow window)
        {
            if (panel.Parent != null) { if (panel.Parent is TabPage open) Content.SelectedTab = open; return; }
            if (window != ActionTargetWindow.Content)
            {
                var form = new Form { Text = panel.Name, ClientSize = new Size(800, 500) };
                form.Controls.Add(panel);
                form.FormClosed += (s, e) => _host.AddIn.ClosePanel(panel.Name);
                form.Show(this);
                return;
            }
            var page = new TabPage(panel.Name);
            panel.TextChanged += (s, e) => page.Text = panel.Text;
            page.Controls.Add(panel);
            Content.TabPages.Add(page);
            Content.SelectedTab = page;
        }
    }
}
