// Stands in for the smart-client shell's framework: add-in base classes, root work item, messages and options pages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Practices.CompositeUI;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Iaf.SmartClient.Core;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.UI;
using DordeLix.Pivotal.Engine.UI.Infrastructure;

namespace DordeLix.Iaf.SmartClient.Message
{
    public class MessageProperties
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public bool Contains(string key) => _values.ContainsKey(key);
        public void Add(string key, object value) => _values.Add(key, value);
        public object this[string key]
        {
            get { return _values.TryGetValue(key, out object v) ? v : null; }
            set { _values[key] = value; }
        }
    }

    public class CommandMessage
    {
        public CommandMessage() { }
        public CommandMessage(string application, string name) { Application = application; Name = name; }
        public string Application { get; set; }
        public string Name { get; set; }
        public MessageProperties Properties { get; } = new MessageProperties();
    }

    public class ControlMessage
    {
        public ControlMessage(string action) { Action = action; }
        public string Action { get; }
        public MessageProperties Properties { get; } = new MessageProperties();
    }
}

namespace DordeLix.Iaf.SmartClient.Cab
{
    public static class CabContext
    {
        public static WorkItem RootWorkItem { get; set; }
    }

    // The shell-facing part of an add-in: panels, active panel, menu states and message routing.
    public abstract class PivotalApplicationAddin
    {
        private static readonly List<PivotalApplicationAddin> _addins = new List<PivotalApplicationAddin>();
        private readonly Dictionary<string, PivotalWinFormPanel> _panels = new Dictionary<string, PivotalWinFormPanel>();
        private readonly Dictionary<string, ActionTargetWindow> _panelWindows = new Dictionary<string, ActionTargetWindow>();
        private readonly HashSet<string> _activated = new HashSet<string>();

        protected PivotalApplicationAddin(string name) { Name = name; }

        public static IList<PivotalApplicationAddin> Addins => _addins.AsReadOnly();
        public string Name { get; }
        [ServiceDependency]
        public WorkItem WorkItem { get; set; }
        public ServiceCollection Services => WorkItem.Services;
        public string ActivePanelName { get; private set; }
        public object ActiveCommand => RootWorkItem?.GetCommandMessage(ActivePanelName);
        public IDictionary<string, PivotalWinFormPanel> Panels => _panels;
        internal abstract PivotalRootWorkItem RootWorkItem { get; }

        public virtual void Run()
        {
            if (!_addins.Contains(this)) _addins.Add(this);
            OnInitialized();
        }

        protected virtual void OnInitialized() { }
        protected virtual bool HandleAction(IAction action) => false;
        protected virtual void HandleCommandMessage(CommandMessage msg) { }
        protected virtual void HandleRefreshCommand(CommandMessage msg) { }
        protected virtual void HandleCopyCommand() { }
        protected virtual void HandleDeleteCommand() { }
        protected virtual void HandleControlMessage(ControlMessage msg) { }
        protected virtual void OnControlMessageReceived(object sender, ControlMessage m) => HandleControlMessage(m);
        public virtual ISmartClientAddInOptionsPage OptionsPage => null;

        // Shell entry points: actions, button-bar and context commands, and the main menu's Refresh, Copy and Delete.
        public bool ExecuteAction(IAction action) => HandleAction(action);
        public void SendCommand(CommandMessage msg) => HandleCommandMessage(msg);
        public void SendRefresh(CommandMessage msg) => HandleRefreshCommand(msg);
        public void SendCopy() => HandleCopyCommand();
        public void SendDelete() => HandleDeleteCommand();

        // The work item that serves a panel, whose ButtonBar the shell shows.
        public PivotalWorkItem GetPanelWorkItem(string panelName) => panelName == null ? null : RootWorkItem?.Items.Get(panelName) as PivotalWorkItem;

        // Sends a control message to every running add-in of the same shell.
        public void FireMessage(ControlMessage msg)
        {
            foreach (PivotalApplicationAddin addin in _addins.ToArray())
                if (addin.WorkItem == WorkItem) addin.OnControlMessageReceived(this, msg);
        }

        // Raised each time an add-in asks for a panel, so the shell shows it.
        public event Action<PivotalWinFormPanel, ActionTargetWindow> PanelRequested;

        public PivotalWinFormPanel GetPanel(string panelName, ActionTargetWindow targetWindow)
        {
            if (!_panels.TryGetValue(panelName, out PivotalWinFormPanel panel))
            {
                panel = new PivotalWinFormPanel { Name = panelName, Dock = DockStyle.Fill };
                _panels.Add(panelName, panel);
            }
            _panelWindows[panelName] = targetWindow;
            PanelRequested?.Invoke(panel, targetWindow);
            return panel;
        }

        public void ActivatePanel(string panelName)
        {
            ActivePanelName = panelName;
            ClientUtils.SetActive(Name, panelName);
            RootWorkItem?.OnPanelActivated(panelName, _activated.Add(panelName));
        }

        public void ClosePanel(string panelName)
        {
            if (!_panels.TryGetValue(panelName, out PivotalWinFormPanel panel)) return;
            RootWorkItem?.OnPanelClosed(panelName);
            _panels.Remove(panelName);
            _panelWindows.Remove(panelName);
            _activated.Remove(panelName);
            if (ActivePanelName == panelName) ActivePanelName = null;
            panel.Dispose();
        }

        public bool IsActivePanelModal() => ActiveWindow(ActionTargetWindow.Modal, ActionTargetWindow.Form);
        public bool IsActivePanelModeless() => ActiveWindow(ActionTargetWindow.NewWindow);

        private bool ActiveWindow(params ActionTargetWindow[] windows)
        {
            return ActivePanelName != null && _panelWindows.TryGetValue(ActivePanelName, out ActionTargetWindow w) && Array.IndexOf(windows, w) >= 0;
        }

        // The main-menu states the add-in sets (SC_Refresh, SC_Copy, SC_Delete, ...); the shell's menu follows them.
        public IDictionary<string, bool> MainMenuStates { get; } = new Dictionary<string, bool>();
        public void EnableMainMenuItem(string name, bool enabled) => MainMenuStates[name] = enabled;
    }

    public abstract class PivotalApplicationAddinGeneric<TRootWorkItem> : PivotalApplicationAddin where TRootWorkItem : PivotalRootWorkItem
    {
        protected PivotalApplicationAddinGeneric(string applicationName) : base(applicationName) { }

        public TRootWorkItem PivotalRootWorkItem { get; private set; }
        internal override PivotalRootWorkItem RootWorkItem => PivotalRootWorkItem;

        public override void Run()
        {
            PivotalRootWorkItem = WorkItem.Items.AddNew<TRootWorkItem>(Name);
            PivotalRootWorkItem.AppAddin = this;
            PivotalRootWorkItem.Run();
            base.Run();
        }
    }

    public class PivotalRootWorkItem : WorkItem
    {
        private readonly Dictionary<string, CommandMessage> _commands = new Dictionary<string, CommandMessage>();

        public PivotalApplicationAddin AppAddin { get; internal set; }

        public CommandMessage GetCommandMessage(string panelName)
        {
            return panelName != null && _commands.TryGetValue(panelName, out CommandMessage m) ? m : null;
        }

        public void SetCommandMessage(string panelName, CommandMessage msg) => _commands[panelName] = msg;

        public void UpdateMenuItemStates(string panelName) => Items.Get<PivotalWorkItem>(panelName)?.UpdateMenuItemStates();

        public virtual void OnPanelActivated(string panelName, bool firstActivation) { }

        // The panel's work item ends with its panel.
        public virtual void OnPanelClosed(string panelName)
        {
            WorkItem workItem = Items.Get<WorkItem>(panelName);
            if (workItem != null)
            {
                Items.Remove(workItem);
                workItem.Dispose();
            }
            _commands.Remove(panelName);
        }
    }
}

namespace DordeLix.Iaf.SmartClient.Core
{
    public interface ISmartClientAddInOptionsPage
    {
        string Name { get; }
        string FriendlyName { get; }
        string Description { get; }
        string ImagePath { get; }
        IList<AddInOptionsPanel> OptionsPagePanels { get; }
        void OnApply();
        void OnOK();
    }

    public class AddInOptionsPage : ISmartClientAddInOptionsPage
    {
        public AddInOptionsPage(string name) { Name = name; }
        public string Name { get; }
        public string FriendlyName { get; set; }
        public string Description { get; set; }
        public string ImagePath { get; set; }
        public IList<AddInOptionsPanel> OptionsPagePanels { get; } = new List<AddInOptionsPanel>();
        public virtual void OnApply() { }
        public virtual void OnOK() { }
    }

    public abstract class AddInOptionsPanel
    {
        protected AddInOptionsPanel(string name) { Name = name; }
        public string Name { get; }
        public abstract SccHandle OptionsPanel { get; }
    }

    // Hands a WinForms control to the shell's options dialog.
    public class SccHandle
    {
        public SccHandle(Control control) { Control = control; }
        public Control Control { get; }
        public bool IsDisposed => Control == null || Control.IsDisposed;
    }
}
