// The start: the host's part of the smart client, hosting the action-objects add-in (001) and the conversion service (003).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Practices.CompositeUI;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Iaf.SmartClient.Cab;
using DordeLix.Iaf.SmartClient.Core;
using DordeLix.Iaf.SmartClient.Framework.WorkItems;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Iaf.SmartClient.Services;
using DordeLix.Pivotal.Engine.Client.Services.Conversion;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.UI.ActionObjects;
using DordeLix.Pivotal.Engine.UI.DataTypes.Navigation;

namespace DordeLix.Shell
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            // Command-line arguments take precedence: the first is the server URL and the second
            // the system name, and each missing one falls back to the ServerUrl or SystemName app
            // setting.
            string url = args.Length > 0 ? args[0] : ConfigurationManager.AppSettings["ServerUrl"];
            string system = args.Length > 1 ? args[1] : ConfigurationManager.AppSettings["SystemName"];
            Application.EnableVisualStyles();
            // Exceptions raised on the UI thread are shown in a message box and the message loop
            // keeps running.
            Application.ThreadException += (s, e) => MessageBox.Show(e.Exception.Message, "Pivotal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The host is fully started, with services registered and modules loaded, before the
            // form is built, because the ShellForm constructor subscribes to host events and reads
            // the add-in.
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
        /// <summary>
        /// Set by the add-in's PanelRequested handler wired up in Start; OpenList clears it first,
        /// so null afterwards means the action requested no panel.
        /// </summary>
        public PivotalWinFormPanel LastPanel { get; private set; }
        /// <summary>
        /// Raised after LastPanel is updated, passing the panel and the window it was asked for;
        /// ShellForm places the panel in response.
        /// </summary>
        public event Action<PivotalWinFormPanel, ActionTargetWindow> PanelRequested;

        // The user's sign-in settings file, read back at each start.
        public static string SignInSettingsPath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DordeLix", "SignIn.txt");

        /// <summary>
        /// CabContext, ClientContext and every service are put on the root work item before any
        /// module is loaded into it. A single DataAccessService instance is shared by the language,
        /// search, static list and action object services.
        /// </summary>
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
            root.Services.Add<IStaticListInternalService>(new StaticListInternalService(dataAccess));
            root.Services.Add<IActionObjectInternalService>(new ActionObjectInternalService(dataAccess));
            root.Services.Add<IAuthenticationServiceInternal>(new AuthenticationService(Environment.UserName, SignInSettingsPath));
            ModuleLoader.Load(root, typeof(ActionObjectsModuleInit).Assembly);
            ModuleLoader.Load(root, typeof(ConversionService).Assembly);
            // Takes the last add-in whose work item is this root; Last throws
            // InvalidOperationException if loading the modules registered none.
            host.AddIn = PivotalApplicationAddin.Addins.Last(a => a.WorkItem == root);
            // The panel is stored before the host event fires, so OpenList can read it once
            // ExecuteAction returns.
            host.AddIn.PanelRequested += (panel, window) => { host.LastPanel = panel; host.PanelRequested?.Invoke(panel, window); };
            return host;
        }

        // Opens the list of one kind of action object for every table, as the shell's navigation does; the filter names the tab it opens on.
        public PivotalWinFormPanel OpenList(MetaQueryTarget target, MetaQueryAdditionalFilter filter = MetaQueryAdditionalFilter.AllActionObjects)
        {
            // Cleared so that a panel from an earlier action is not returned as this action's
            // result.
            LastPanel = null;
            var actionTarget = ActionService.CreateActionTarget<IMetaQueryActionTarget>();
            actionTarget.TargetType = target;
            actionTarget.AdditionalFilter = filter;
            // The action's name is the target's enum name, for example "Reports" for
            // MetaQueryTarget.Reports.
            IAction action = ActionService.CreateAction(target.ToString(), ActionCommand.Show, ActionContent.PivotalObject, actionTarget);
            action.TargetWindow = ActionTargetWindow.Content;
            ActionService.ExecuteAction(action);
            // Only a panel requested during ExecuteAction is seen here; it is activated by name
            // and returned, otherwise null is returned.
            if (LastPanel != null) AddIn.ActivatePanel(LastPanel.Name);
            return LastPanel;
        }

        // The button bar of the active panel.
        public ButtonBar ActiveButtonBar => AddIn.GetPanelWorkItem(AddIn.ActivePanelName)?.ButtonBar;

        // The options dialog's Save: each page applies, then the add-ins are told to save.
        public void SaveOptions()
        {
            // With no options page, only the SaveOptions message is sent.
            AddIn.OptionsPage?.OnOK();
            AddIn.FireMessage(new ControlMessage("SaveOptions"));
        }
    }

    public class ShellForm : Form
    {
        /// <summary>
        /// Each entry becomes one navigation button, labelled with Text and named after the
        /// target's enum name.
        /// </summary>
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
            // Docking runs from the last-added control back, so the menu takes the top edge and
            // the buttons the left side. The button bar strip then takes the top of what remains,
            // and the tab control fills the rest.
            Controls.Add(Content);
            Controls.Add(ButtonBarStrip);
            Controls.Add(buttons);
            Controls.Add(CreateMenu());
            host.PanelRequested += ShowPanel;
            host.ActionService.Handlers.ViewOpened += ShowView;
            host.ActionService.Handlers.ViewClosed += CloseView;
            Content.SelectedIndexChanged += (s, e) => ActivateSelected();
            // Command states are refreshed on every idle pass; the handler is removed on close
            // because Application.Idle is static and would otherwise keep referencing this form.
            Application.Idle += OnIdle;
            FormClosed += (s, e) => Application.Idle -= OnIdle;
        }

        public TabControl Content { get; }
        public ToolStrip ButtonBarStrip { get; } = new ToolStrip { Dock = DockStyle.Top };
        /// <summary>
        /// The item names are the keys looked up in the add-in's MainMenuStates, and the Refresh
        /// name matches the command sent with Refresh.
        /// </summary>
        public ToolStripMenuItem RefreshItem { get; } = new ToolStripMenuItem("Refresh") { Name = "SC_Refresh" };
        public ToolStripMenuItem CopyItem { get; } = new ToolStripMenuItem("Copy") { Name = "SC_Copy" };
        public ToolStripMenuItem DeleteItem { get; } = new ToolStripMenuItem("Delete") { Name = "SC_Delete" };
        /// <summary>
        /// The bar whose buttons are currently in ButtonBarStrip, compared by reference to decide
        /// whether to rebuild the strip.
        /// </summary>
        private ButtonBar _shownBar;
        // While a requested panel is placed: the add-in has not filled it yet, so it is activated once the action is done.
        private bool _placing;

        private MenuStrip CreateMenu()
        {
            RefreshItem.Click += (s, e) => Run(() => _host.AddIn.SendRefresh(new CommandMessage(_host.AddIn.Name, "SC_Refresh")));
            CopyItem.Click += (s, e) => Run(_host.AddIn.SendCopy);
            DeleteItem.Click += (s, e) => Run(_host.AddIn.SendDelete);
            var edit = new ToolStripMenuItem("Edit");
            edit.DropDownItems.AddRange(new ToolStripItem[] { RefreshItem, CopyItem, DeleteItem });
            var options = new ToolStripMenuItem("Options...");
            options.Click += (s, e) => ShowOptions();
            var tools = new ToolStripMenuItem("Tools");
            tools.DropDownItems.Add(options);
            var menu = new MenuStrip { Dock = DockStyle.Top };
            menu.Items.AddRange(new ToolStripItem[] { edit, tools });
            return menu;
        }

        /// <summary>
        /// Shows any exception from a menu or button command in a message box owned by this form,
        /// so a failing command leaves the window open.
        /// </summary>
        private void Run(Action command)
        {
            try { command(); }
            catch (Exception e) { MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void ActivateSelected()
        {
            // The index checks cover -1 when there are no tabs. Tabs holding a host view have no
            // PivotalWinFormPanel and leave the add-in's active panel unchanged.
            if (!_placing && Content.SelectedIndex >= 0 && Content.SelectedIndex < Content.TabCount
                && Content.TabPages[Content.SelectedIndex].Controls.OfType<PivotalWinFormPanel>().FirstOrDefault() is PivotalWinFormPanel panel)
                _host.AddIn.ActivatePanel(panel.Name);
        }

        // Shows the active panel's button bar, and follows the enabled states the add-in sets.
        public void UpdateCommands()
        {
            TabPage selected = Content.SelectedIndex >= 0 && Content.SelectedIndex < Content.TabCount ? Content.TabPages[Content.SelectedIndex] : null;
            // A bar is shown only while the selected tab holds a panel; for a host view, a
            // separate window or no tab, bar is null and the strip empties.
            ButtonBar bar = selected?.Controls.OfType<PivotalWinFormPanel>().Any() == true ? _host.ActiveButtonBar : null;
            // The strip is rebuilt only when a different bar object becomes active, while the
            // enabled states below are copied on every call.
            if (bar != _shownBar)
            {
                _shownBar = bar;
                ButtonBarStrip.Items.Clear();
                foreach (ButtonBarButton button in bar?.Buttons ?? Enumerable.Empty<ButtonBarButton>())
                    ButtonBarStrip.Items.Add(CreateButton(button));
            }
            foreach (ToolStripItem item in ButtonBarStrip.Items)
            {
                // Separators are created without a Tag and are skipped.
                if (!(item.Tag is ButtonBarButton button)) continue;
                item.Enabled = button.Enabled;
                if (item is ToolStripSplitButton split)
                    foreach (ToolStripItem choice in split.DropDownItems) choice.Enabled = ((ButtonBarButtonChoice)choice.Tag).Enabled;
            }
            IDictionary<string, bool> states = _host.AddIn.MainMenuStates;
            foreach (ToolStripMenuItem item in new[] { RefreshItem, CopyItem, DeleteItem })
                item.Enabled = bar != null && (!states.TryGetValue(item.Name, out bool enabled) || enabled);
        }

        private ToolStripItem CreateButton(ButtonBarButton button)
        {
            // A separator ignores any choices. A button without choices sends its own action, and
            // a split button's main part sends the button's action while each drop-down item sends
            // its choice's action.
            if (button.IsSeparator) return new ToolStripSeparator();
            if (button.ButtonChoices.Count == 0)
                return new ToolStripButton(button.DisplayName, null, (s, e) => Run(() => _host.AddIn.SendCommand(button.Action))) { Name = button.Name, Tag = button };
            var split = new ToolStripSplitButton(button.DisplayName) { Name = button.Name, Tag = button };
            split.ButtonClick += (s, e) => Run(() => _host.AddIn.SendCommand(button.Action));
            foreach (ButtonBarButtonChoice choice in button.ButtonChoices)
                split.DropDownItems.Add(new ToolStripMenuItem(choice.DisplayName, null, (s, e) => Run(() => _host.AddIn.SendCommand(choice.Action))) { Name = choice.Name, Tag = choice });
            return split;
        }

        private void OnIdle(object sender, EventArgs e) => UpdateCommands();

        // The options dialog: the add-in's options page, its panels, and Save.
        public Form CreateOptionsDialog()
        {
            ISmartClientAddInOptionsPage page = _host.AddIn.OptionsPage;
            // The title falls back to the page's Name when FriendlyName is null.
            var dialog = new Form { Text = page.FriendlyName ?? page.Name, ClientSize = new Size(420, 240), StartPosition = FormStartPosition.CenterParent };
            foreach (AddInOptionsPanel panel in page.OptionsPagePanels)
            {
                // Each panel's control fills the dialog; the label and Save button are added
                // later, so they dock first at the top and bottom and the panels fill the space
                // between.
                Control control = panel.OptionsPanel.Control;
                control.Dock = DockStyle.Fill;
                dialog.Controls.Add(control);
            }
            dialog.Controls.Add(new Label { Text = page.Description, Dock = DockStyle.Top });
            var save = new Button { Text = "Save", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            // Save applies the options through the host before the dialog closes with OK; closing
            // the dialog any other way saves nothing.
            save.Click += (s, e) => _host.SaveOptions();
            dialog.Controls.Add(save);
            dialog.AcceptButton = save;
            return dialog;
        }

        private void ShowOptions()
        {
            // The dialog is modal and disposed on close, so a fresh one is built each time Options
            // is chosen.
            using (Form dialog = CreateOptionsDialog()) dialog.ShowDialog(this);
        }

        // A host program's view: a tab of the window, or a window of its own.
        private void ShowView(HostView view)
        {
            // A NewWindow view gets an owned form and any other target gets a tab page; both are
            // named by the view's key, which CloseView matches on.
            Control control = view.CreateControl();
            if (view.Window == ActionTargetWindow.NewWindow)
            {
                var form = new Form { Text = view.Text, Name = view.Key, ClientSize = new Size(700, 450) };
                form.Controls.Add(control);
                form.Show(this);
                return;
            }
            var page = new TabPage(view.Text) { Name = view.Key };
            page.Controls.Add(control);
            Content.TabPages.Add(page);
            Content.SelectedTab = page;
        }

        private void CloseView(HostView view)
        {
            // The matches are copied with ToList before any page is removed from the collection
            // being searched. Every tab with the key is removed and disposed together with its
            // control.
            foreach (TabPage page in Content.TabPages.Cast<TabPage>().Where(p => p.Name == view.Key).ToList()) { Content.TabPages.Remove(page); page.Dispose(); }
            // OwnedForms returns a new array, so closing forms does not disturb the loop.
            foreach (Form form in OwnedForms.Where(f => f.Name == view.Key)) form.Close();
        }

        public PivotalWinFormPanel OpenList(MetaQueryTarget target, MetaQueryAdditionalFilter filter = MetaQueryAdditionalFilter.AllActionObjects)
        {
            // Failures from the host are reported here, and null is returned instead of an
            // exception reaching the button handler.
            try { return _host.OpenList(target, filter); }
            catch (Exception e) { MessageBox.Show(this, e.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); return null; }
        }

        // Content panels become tabs of the window; others get a window of their own.
        private void ShowPanel(PivotalWinFormPanel panel, ActionTargetWindow window)
        {
            // A panel that already has a parent is not placed again: if it sits in a tab, that tab
            // is selected; otherwise nothing happens.
            if (panel.Parent != null) { if (panel.Parent is TabPage open) Content.SelectedTab = open; return; }
            if (window != ActionTargetWindow.Content)
            {
                var form = new Form { Text = panel.Name, ClientSize = new Size(800, 500) };
                form.Controls.Add(panel);
                // Focusing the window makes its panel the add-in's active panel, and closing the
                // window closes the panel in the add-in.
                form.Activated += (s, e) => _host.AddIn.ActivatePanel(panel.Name);
                form.FormClosed += (s, e) => _host.AddIn.ClosePanel(panel.Name);
                // The add-in closes a picking panel itself once a row is picked.
                panel.Disposed += (s, e) => { if (!form.IsDisposed) form.Close(); };
                form.Show(this);
                return;
            }
            var page = new TabPage(panel.Name);
            // The tab is first titled with the panel's Name, then follows the panel's Text
            // whenever that changes.
            panel.TextChanged += (s, e) => page.Text = panel.Text;
            page.Controls.Add(panel);
            // _placing is set only while the page is added and selected, and the finally block
            // resets it even if that throws. Activation of the new panel is left to OpenList after
            // the action returns.
            _placing = true;
            try
            {
                Content.TabPages.Add(page);
                Content.SelectedTab = page;
            }
            finally { _placing = false; }
        }
    }
}
