using System;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Practices.CompositeUI;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Iaf.SmartClient.Cab;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Pivotal.Engine.Client.Logging;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.UI.Resources;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects {
  /// <summary>
  /// Root work item that keeps one action object work item per panel name and routes commands to
  /// it.
  /// </summary>
  public class ActionObjectsRootWorkItem : PivotalRootWorkItem
  {
    /// <summary>
    /// Logs under the add-in's type, so its entries appear with the add-in's log.
    /// </summary>
    private static log4net.ILog _log = PivotalLogManager.GetLogger(typeof(ActionObjectsApplicationAddin));

    private IMetaQueryView metaQueryView;

    public string TableName { get; private set; }

    public IMetaQueryView MetaQueryView
    {
      get { return metaQueryView; }
    }

    public ActionObjectsRootWorkItem()
    {
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="panelName"></param>
    public override void OnPanelClosed(string panelName)
    {
      // If the panel has returned a modal action result.
      ActionObjectBaseWorkItem workItem = this.Items.Get<ActionObjectBaseWorkItem>(panelName);
      // Stores the selected item as the return value only when the closing panel served a modal
      // action; a legacy modal pick has already set its own.
      if (workItem != null)
      {
        IAction action = this.AppAddin.ActiveCommand as IAction;
        if (action != null && action.TargetWindow == ActionTargetWindow.Modal && !((Client.Services.InternalInterfaces.IActionInternal)action).IsLegacyModal && workItem.GetSelectedItem() != null)
        {
          action.ModalReturnValue = workItem.GetSelectedItem().ToString();
        }
      }

      base.OnPanelClosed(panelName);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="panelName"></param>
    /// <param name="firstActivation"></param>
    public override void OnPanelActivated(string panelName, bool firstActivation)
    {
      base.OnPanelActivated(panelName, firstActivation);

      // Tab selection and menu state are set only on the first activation of a panel.
      if (firstActivation)
      {
        ActionObjectBaseWorkItem workItem = this.Items.Get<ActionObjectBaseWorkItem>(panelName);
        if (workItem != null)
        {
          // Even though we call SelectDefaultTab() in SetUpActionObject(), PerformInitialLoading() may override the tab we want.
          if (workItem.DefaultTabIsSet != true)
          {
            // Assumes the panel's stored command is an action with a meta query target.
            IAction action = GetCommandMessage(panelName) as IAction;
            IMetaQueryActionTarget target = action.Target as IMetaQueryActionTarget;
            workItem.SelectDefaultTab(target.AdditionalFilter);
          }

          UpdateMenuItemStates(panelName);
        }
      }
    }

    /// <summary>
    /// Gets the panel name from the ApplicationAction. The name is used to look up
    /// existing panels and to distinguish the new panel name from active panel names.
    /// </summary>
    /// <param name="action">The action to use to get the name.</param>
    /// <returns></returns>
    public string GetPanelName(IAction action)
    {
      IMetaQueryActionTarget metaQueryActionTarget = action.Target as IMetaQueryActionTarget;
      if (metaQueryActionTarget == null)
      {
        return string.Empty;
      }

      string panelName = string.Empty;
      if (metaQueryActionTarget.Table != null)
      {
        // Names are the target type plus the table, e.g. "Reports" followed by the table's text,
        // or the type alone when there is no table.
        panelName = metaQueryActionTarget.TargetType.ToString() + metaQueryActionTarget.Table.ToString();
      }
      else
      {
        panelName = metaQueryActionTarget.TargetType.ToString();
      }

      // If this action is going to open in a new window or modal dialog and we already have
      // an existing panel opened for this target type, we cannot use the target type name
      // as the key or we will overwrite the existing panel, so we need to generate a unique
      // name.
      ActionTargetWindow actionTargetWindow = action.TargetWindow;
      // Content panels reuse their name so an open panel is found again; other windows, or an
      // active modal or modeless panel, get a random suffix to avoid replacing an open one.
      if (actionTargetWindow != ActionTargetWindow.Content || 
          AppAddin.IsActivePanelModal() || AppAddin.IsActivePanelModeless())
      {
        // A new Random is seeded from the clock, so two calls in quick succession may give the
        // same suffix.
        Random rand = new Random();
        panelName += rand.Next().ToString(CultureInfo.InvariantCulture);
      }

      return panelName;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="action"></param>
    /// <returns></returns>
    public string ShowActionObject(IAction action)
    {
      ActionObjectBaseWorkItem workItem = null;
      PivotalWinFormPanel actionObjectPanel = null;
      IMetaQueryActionTarget metaQueryActionTarget = action.Target as IMetaQueryActionTarget;
      string panelName = this.GetPanelName(action);
      // Null means no panel could be got for the target window, and the caller treats the empty
      // name as nothing shown.
      actionObjectPanel = this.AppAddin.GetPanel(panelName, action.TargetWindow);
      if (actionObjectPanel == null)
      {
        return string.Empty;
      }

      // If the panel was previously created, don't create another user control.
      foreach (Control panelControl in actionObjectPanel.Controls)
      {
        TabControlWithStyle tabControl = panelControl as TabControlWithStyle;
        if (tabControl != null)
        {
          // Note: the panel may already be open on another tab.
          ActionObjectBaseWorkItem existingWorkItem = this.Items.Get<ActionObjectBaseWorkItem>(panelName);
          if (existingWorkItem != null)
          {
            // Cleared so the default tab is chosen again for the new filter.
            existingWorkItem.DefaultTabIsSet = false;

            existingWorkItem.RefreshResultViewControls();
            existingWorkItem.SelectDefaultTab(metaQueryActionTarget.AdditionalFilter);
          }
          return panelName;
        }
      }

      var service = CabContext.RootWorkItem.Services.Get<ILanguageDictionaryService>();
      // Each target type maps to its own work item, stored under the panel name so later commands
      // can find it.
      if (metaQueryActionTarget.TargetType == MetaQueryTarget.Actions)
      {
        workItem = this.Items.AddNew<StaticListActionObjectWorkItem>(panelName);
      }
      else if (metaQueryActionTarget.TargetType == MetaQueryTarget.Workflows)
      {
        workItem = this.Items.AddNew<WorkflowWorkItem>(panelName);
      }
      else if (metaQueryActionTarget.TargetType == MetaQueryTarget.Filters)
        workItem = this.Items.AddNew<FilterActionObjectWorkItem>(panelName);
      else if (metaQueryActionTarget.TargetType == MetaQueryTarget.LetterExpress)
        workItem = this.Items.AddNew<LetterExpressActionObjectWorkItem>(panelName);
      else if (metaQueryActionTarget.TargetType == MetaQueryTarget.Reports)
      {
        workItem = this.Items.AddNew<ReportActionObjectWorkItem>(panelName);
      }
      // A target type not listed above would leave workItem null here.
      workItem.Run();

      IDataAccessService dataService = this.AppAddin.Services.Get<IDataAccessService>();
      if (dataService == null)
      {
        return string.Empty;
      }

      // Only an Id table is resolved to a name; otherwise the list is shown with a null table
      // name.
      Id id = metaQueryActionTarget.Table as Id;
      string tableName = null;
      if (id != null)
      {
        try
        {
          Table table = dataService.SystemClient.UserProfile.GetMetaItem<Table>(id);
          if (table != null)
          {
            tableName = table.Name;
          }
        }
        catch (Exception e)
        {
          _log.Error(ResourceLibrary.GetString("Error_GettingTableMetadata"), e);
          return string.Empty;
        }
      }

      // Stored before showing, so OnPanelActivated can read the action back for this panel.
      this.SetCommandMessage(panelName, action as CommandMessage);
      this.metaQueryView = workItem.ShowActionObject(actionObjectPanel, tableName);

      // Set after showing, so it belongs to the most recently shown list, not to each panel.
      TableName = tableName;
      return panelName;
    }

    internal void HandleButtonClick(string panelName, CommandMessage btnMsg)
    {
      ActionObjectBaseWorkItem workItem = this.Items.Get<ActionObjectBaseWorkItem>(panelName);
      if (workItem != null)
      {
        workItem.HandleButtonClick(btnMsg);
      }
    }

    internal void HandleCopyCommand(string panelName)
    {
      ActionObjectBaseWorkItem workItem;
      if ((workItem = this.Items.Get<ActionObjectBaseWorkItem>(panelName)) != null)
      {
        workItem.CopyObject();
      }
    }

    /// <summary>
    /// Only search panels take control messages; other panel types ignore them.
    /// </summary>
    internal void HandleControlMessage(string panelName, ControlMessage msg)
    {
      FilterActionObjectWorkItem filterActionObject;
      if ((filterActionObject = this.Items.Get<FilterActionObjectWorkItem>(panelName)) != null)
      {
        filterActionObject.HandleControlMessage(panelName, msg);
      };
    }
  }
}
