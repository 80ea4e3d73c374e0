/*
 * Hosts the action-object panels (actions, reports, letter templates, workflows and searches) and
 * the sign-in options page for this application. HandleAction only accepts Pivotal-object actions
 * whose target is a meta-query. It opens a panel through the root work item and then fires a
 * list-loaded notification for that panel. Command, refresh, copy, delete and "FindSearch" control
 * messages go to the root work item, keyed by panel name. OnInitialized builds the options page.
 * The AuthenticationPage property is filled in later by the options panel, and a "SaveOptions"
 * control message saves it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Practices.CompositeUI;
using DordeLix.Iaf.SmartClient.Cab;
using DordeLix.Iaf.SmartClient.Core;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Pivotal.Engine.Client.Logging;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Diagnostics;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.UI.Infrastructure;
using DordeLix.Pivotal.Engine.UI.Resources;
using DordeLix.Shared;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects 
{
  public class ActionObjectsApplicationAddin : PivotalApplicationAddinGeneric<ActionObjectsRootWorkItem>
  {
    #region Fields

    private static log4net.ILog _log = PivotalLogManager.GetLogger(typeof(ActionObjectsApplicationAddin));
    private ISmartClientAddInOptionsPage _optionsPage;

    private const string APPLICATION_NAME = "CRMActionObjectsApplication";
    /// <summary>
    /// Stays null unless the language dictionary service was injected by the time OnInitialized
    /// runs. It becomes the name of the options page.
    /// </summary>
    private string _AuthenticationTopic = null;
    #endregion Fields

    /// <summary>
    /// Looked up from the CAB root work item on every access rather than cached.
    /// </summary>
    private INotificationService NotificationService
    {
      get
      {
        return CabContext.RootWorkItem.Services.Get<INotificationService>();
      }
    }


    /// <summary>
    /// Assigned by AuthenticationOptionsAddInOptionsPanel each time it builds its WinForms panel,
    /// and read when a "SaveOptions" control message arrives.
    /// </summary>
    internal AuthenticationPage AuthenticationPage { get; set; }

    public ActionObjectsApplicationAddin() : base(APPLICATION_NAME)
    {
    }

    #region Protected Methods

		protected override void HandleCommandMessage(CommandMessage msg)
		{
			PivotalRootWorkItem.HandleButtonClick(ActivePanelName, msg);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="action"></param>
		/// <returns></returns>
		protected override bool HandleAction(IAction action) 
		{
      // Returning false declines the action; returning true at the end claims it, even when no
      // panel could be shown.
      if (action.ContentType != ActionContent.PivotalObject)
      {
        return false;
      }

      IMetaQueryActionTarget metaQueryActionTarget = action.Target as IMetaQueryActionTarget;
      if (metaQueryActionTarget == null)
      {
        return false;
      }

      // Before going to the metatype, check that we have permissions. We need permissions at this level
      // because the action object will want the cache and we may be jumping from another form type to here
      if (metaQueryActionTarget.TargetType == MetaQueryTarget.Workflows)
      {
        try
        {
          // The lookup result is discarded, because only whether it throws matters. On failure, a
          // localized message naming the table is shown and the exception is rethrown, so no
          // workflow panel opens.
          this.PivotalRootWorkItem.Services.Get<IDataAccessService>().SystemClient.UserProfile.GetMetaItem<Table>("User_Workflows");
        }
        catch (Exception)
        {
          string errMsg = string.Empty;
          List<string> subs = new List<string>();
          subs.Add("User_Workflows");
          errMsg = this.PivotalRootWorkItem.Services.Get<ILanguageDictionaryService>().GetTextSub("SC_FORM", "Error_NoReadPermission", subs);
          PivotalMessageBox.Show(errMsg, MessageBoxButtons.OK, MessageBoxIcon.Hand);
          throw;
        }
      }

      // Builds the profiler operation name. For example, a target text of "Filters" becomes
      // "Search", giving the command text followed by " Search List".
      string targetTypeText = metaQueryActionTarget.ToString();
      if (targetTypeText == "Filters")
      {
        targetTypeText = "Search";
      }
      string operationName = action.Command.ToString() + " " + targetTypeText + " List";
      
      string panelName;
      ProfilerService profiler = this.PivotalRootWorkItem.Services.Get<IDataAccessService>().SystemClient.ProfilerService;
      // Starts a profiler operation only when none is active. Otherwise the using statement gets
      // null and does nothing, so the panel opening is timed under the outer operation.
      using (profiler.HasActiveOperation ? null : profiler.CreateOperation(operationName))
      {
        panelName = this.PivotalRootWorkItem.ShowActionObject(action);
      }

      // An empty name means ShowActionObject showed nothing, so no notification is fired.
      if (!panelName.IsNullOrEmpty())
      {      
        string listLoadedNotificationName = string.Empty;
        // For example, Reports gives "OnReportsLoaded" and Filters gives "OnSearchesLoaded". Any
        // other target type leaves the name empty and nothing is fired.
        switch (metaQueryActionTarget.TargetType)
        {
          case MetaQueryTarget.Actions:
          case MetaQueryTarget.Reports:
          case MetaQueryTarget.LetterExpress:
          case MetaQueryTarget.Workflows:
            listLoadedNotificationName = "On" + metaQueryActionTarget.TargetType.ToString() + "Loaded";
            break;
          case MetaQueryTarget.Filters:
            listLoadedNotificationName = "OnSearchesLoaded";
            break;
        }

        if (!string.IsNullOrEmpty(listLoadedNotificationName))
        {
          using (ClientUtilsTempHelper helper = new ClientUtilsTempHelper(this, panelName))
          {
            IMetaQueryView metaQueryView = this.PivotalRootWorkItem.MetaQueryView;
            object[] args = new object[] { metaQueryView };
            // The only argument is the view that ShowActionObject just stored. The table name is
            // null when the target has no table.
            NotificationService.FireNotification(listLoadedNotificationName, PivotalRootWorkItem.TableName, "", args);
          }
        }
      }

      return true;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="msg"></param>
    protected override void HandleRefreshCommand(CommandMessage msg)
    {
      string panelNameWithContext = GetRefreshPanelNameFromContext(msg);
      // Falls back to the active panel when the message carries no "Context" or when resolving the
      // scope table failed.
      string panelName = panelNameWithContext == null ? this.ActivePanelName : panelNameWithContext;

      PivotalRootWorkItem.HandleButtonClick(panelName, msg);

      return;
    }
    
    protected override void HandleCopyCommand()
    {
      this.PivotalRootWorkItem.HandleCopyCommand(ActivePanelName);
    }

    protected override void HandleDeleteCommand()
    {
      // Delete is sent as a synthetic "SC_Delete" button click, using the same path as toolbar
      // buttons.
      PivotalRootWorkItem.HandleButtonClick(ActivePanelName, new CommandMessage(string.Empty, "SC_Delete"));
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="msg"></param>
    protected override void HandleControlMessage(ControlMessage msg)
    {
      if (this.PivotalRootWorkItem != null)
      {
        // Only "FindSearch" is forwarded. Every other control message, and any message arriving
        // while the root work item is null, is ignored here.
        if (msg.Action == "FindSearch")
        {
          this.PivotalRootWorkItem.HandleControlMessage(ActivePanelName, msg);

          return;
        }
      }
    }

    #endregion Protected Methods

    #region Private Methods

    /// <summary>
    /// Called for a Refresh Command.
    /// </summary>
    /// <param name="msg"></param>
    /// <returns></returns>
    private string GetRefreshPanelNameFromContext(CommandMessage msg)
    {
      string panelName = null;

      // Rebuilds the panel key in the same way GetPanelName does, as the context text plus the
      // table id. For example, Context "Filters" with a scope table gives "Filters" followed by
      // that table's id.
      if (msg.Properties.Contains("Context"))
      {
        panelName = msg.Properties["Context"] as string;

        if (msg.Properties.Contains("ContextScopeTable"))
        {
          var value = msg.Properties["ContextScopeTable"] as string;
          if (value != null)
          {
            // A table name is resolved to its id; a value that is already a hex id is appended as
            // it is.
            if (!ClientUtils.IsIdHexString(value))
            {
              try
              {
                var service = this.PivotalRootWorkItem.Services.Get<IDataAccessService>(true);
                Table table = service.SystemClient.UserProfile.GetMetaItem<Table>(value);
                value = table.Id.ToString();
              }
              catch (Exception e)
              {
                _log.Error(ResourceLibrary.GetString("Error_ConnectionFailed"), e);
                // A failed lookup returns null rather than a partial name, so the refresh goes to
                // the active panel instead.
                return null;
              }
            }
            panelName += value;
          }
        }
      }

      return panelName;
    }

    #endregion Private Methods

    #region Settings Page APIs

    [ServiceDependency(Type = typeof(ILanguageDictionaryService))]
    public ILanguageDictionaryService LanguageDictionaryService { get; set; }
    protected override void OnInitialized()
    {
      base.OnInitialized();

      if (LanguageDictionaryService != null)
      {
        // The topic is only set when the dictionary service is present; otherwise the page is
        // created with a null name.
        _AuthenticationTopic = "Sign In";
      }
      
      // Created once here; OptionsPage returns null until initialization has run.
      _optionsPage = new AuthenticationOptionsPage(this, _AuthenticationTopic);

    }

    protected override void OnControlMessageReceived(object sender, ControlMessage m)
    {
      // The sign-in choice is saved before the base class handles the same message.
      if (m.Action.Equals("SaveOptions"))
      {
        AuthenticationPage.SaveOptions();
      }
      base.OnControlMessageReceived(sender, m);
    }
    


    /// <summary>
    /// The options page of this application in the product options.
    /// </summary>
    public override ISmartClientAddInOptionsPage OptionsPage
    {
      get { return _optionsPage; }
    }

    #endregion Settings Page APIs

  }
}
