/*
 * Builds the report-specific parts of an action-object work item: a button bar, row context menus
 * for the report grids, column layout, and command handling for reports. Commands come in two
 * ways: button-bar messages reach HandleSpecificCommand, and row context-menu clicks reach
 * ResultsViewDataRowContextMenuClicked. Both routes lead to the same per-report operations, which
 * either build and run an IActionService action or open a modal duplicate or properties dialog.
 * Selection changes toggle buttons through SelectionChanged, and ContextMenuDisplaying reads those
 * button states to show or hide the matching menu items. Several pieces of state are shared across
 * the methods: the insert and delete permission flags, _tableName, and the three result views
 * (recent, my and all).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using System.Collections.Specialized;

using Microsoft.Practices.CompositeUI;

using DordeLix.Iaf.DomainObjects;
using DordeLix.Iaf.DomainObjects.Metadata;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Iaf.Ios.UI.Messages;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Pivotal.CommonControls;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Types.Reports;
using DordeLix.Pivotal.Engine.UI.DataTypes.ActionObjects;
using DordeLix.Pivotal.Engine.UI.DataTypes.Navigation;
using DordeLix.Pivotal.Engine.UI.Infrastructure;
using DordeLix.Pivotal.Engine.UI.Resources;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects
{
    /// <summary>
    /// Work item for the ReportActionObjects. This work item supports the following ActionObjects.
    ///     KW:     Most Recent     KW:     My Reports      KW:     All Reports  
    /// </summary>
    internal class ReportActionObjectWorkItem : ActionObjectBaseWorkItem
    {
        /// <summary>
        /// The import.
        /// </summary>
        private const string REPORT_IMPORT = "ImportReport";

        /// <summary>
        /// The exportation.
        /// </summary>
        private const string REPORT_EXPORT = "ExportReport";

        /// <summary>
        /// Constructor for ReportActionObjectWorkItem
        /// </summary>
        public ReportActionObjectWorkItem()
        {
        }

        /// <summary>
        /// Handle context menu request for selected work item.
        /// </summary>
        /// <param name="sender">.</param>
        /// <param name="eventArgs">.</param>
        private void ResultsViewDataRowContextMenuClicked(object sender, DataRowContextMenuCommandEventArguments eventArgs)
        {
            try
            {
                // This flag takes whatever the operation returned for the last processed selected
                // item. The grids are refreshed only when it ends up true.
                bool refreshGrids = false;
                // The sender is null here when the event is not raised by a ResultsViewControl.
                ResultsViewControl rsltGrid = sender as ResultsViewControl;
                string action = eventArgs.SelectedCommand.Name;

                // The selected command name comes from the ContextMenuCommandMessage names
                // registered in AddContextMenuToGrid, so each case label must match one of those
                // names.
                switch (action)
                {
                    // AO_OPEN_IN_NEW_BTN is assigned at runtime in SetSpecificLDStrings, so it
                    // cannot be a case label. This literal must stay equal to the value assigned
                    // there.
                    case "AO_RunReportInNewWindow":
                        if (rsltGrid != null)
                        {
                            foreach (IDomainObject domainObject in rsltGrid.SelectedItems)
                            {
                                ShowReport(domainObject, true);
                            }
                        }

                        break;

                    // Properties
                    case AO_PROPERTIES_BTN:
                        // Each selected row opens its own modal properties dialog in turn.
                        foreach (IDomainObject domainObject in rsltGrid.SelectedItems)
                        {
                            refreshGrids = ShowReportProperties(domainObject);
                        }
                        break;

                    // Duplicate
                    case AO_DUPLICATE_BTN:
                        foreach (IDomainObject domainObject in rsltGrid.SelectedItems)
                        {
                            refreshGrids = DuplicateReport(domainObject);
                        }

                        break;
                    // Delete
                    case AO_DELETE_BTN:
                        foreach (IDomainObject domainObject in rsltGrid.SelectedItems)
                        {
                            refreshGrids = DeleteReport(domainObject, rsltGrid);
                        }

                        break;
                    default:
                        break;
                }

                // Refreshing reloads every result grid, so that a changed, duplicated or removed
                // report shows up in all lists.
                if (refreshGrids == true)
                {
                    RefreshResultViewControls();
                }
            }
            catch (Exception ex)
            {
                // Any exception raised by a handler or a dialog ends here and is only logged, so
                // the click fails without anything being shown to the user.
                _log.Error(ex.Message + "Failed to handle Data Row Context Menu selected.", ex);
            }
        }

        /// <summary>
        /// Disable/enable context menu based on the selected row.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void ContextMenuDisplaying(object sender, ResultsViewControl.ContextMenuDisplayingEventArguments eventArgs)
        {
            // If this is the header, do not evaluate business rules.
            if (eventArgs.HeaderRow)
            {
                // Header rows get the menu unchanged, because no report is attached to them.
                return;
            }

            // Get the context menu.
            ContextMenuStrip contextMenu = eventArgs.ContextMenu;

            // Set initial values.
            ButtonBarButton buttonBarMenu = null;
            ToolStripItem menuItem = null;
            bool enabled = true;
            // Maps each command name to its menu item, so the items can be looked up below by the
            // same constants used in AddContextMenuToGrid.
            Dictionary<string, ToolStripMenuItem> commands = new Dictionary<string, ToolStripMenuItem>();

            // Stash a list of commands.
            int count = contextMenu.Items.Count;
            // An empty menu has nothing to toggle, so the method returns early in that case.
            if (count > 0)
            {
                foreach (ToolStripMenuItem item in contextMenu.Items)
                {
                    // Only items whose Tag carries the command structure are indexed. Any other
                    // items keep their current visibility.
                    if (item.Tag is ResultsViewControl.ContextMenuCommandMessageTagStructure)
                    {
                        ResultsViewControl.ContextMenuCommandMessageTagStructure tagItems =
                            (ResultsViewControl.ContextMenuCommandMessageTagStructure)item.Tag;
                        // Dictionary.Add throws on a repeated key, so each command name may appear
                        // only once in the menu.
                        commands.Add(tagItems.CommandMessage.Name, item);
                    }
                }
            }
            else
            {
                // This is the early return for a menu with no items.
                return;
            }

            // RunReport
            buttonBarMenu = GetButtonBarButtonFromCollection("_SC_RunReport");
            // The new-window entry is shown only when the run button exists, has choices, and its
            // "_SC_RunReportInNewWindow" choice is enabled. For example, if the button exists with
            // one unrelated choice, foundChoice stays false and the entry is hidden.
            if (buttonBarMenu != null)
            {
                if (buttonBarMenu.ButtonChoices.Count > 0)
                {
                    // find the RunReportInNewWindow choice.
                    bool foundChoice = false;
                    foreach (ButtonBarButtonChoice choice in buttonBarMenu.ButtonChoices)
                    {
                        if (choice.Name.Equals("_SC_RunReportInNewWindow"))
                        {
                            foundChoice = true;
                            enabled = choice.Enabled;
                            break;
                        }
                    }

                    // Choices exist but none has the new-window name, so the entry stays hidden.
                    if (foundChoice == false)
                    {
                        // error: not found!
                        enabled = false;
                    }
                }
                else
                {
                    enabled = false;
                }
            }
            else
            {
                enabled = false;
            }

            // AO_OPEN_IN_NEW_BTN context menu
            menuItem = commands[AO_OPEN_IN_NEW_BTN];
            // Items are hidden rather than greyed out. The menu therefore mirrors the button bar
            // by leaving out the actions that are disabled there.
            if (menuItem != null)
            {
                menuItem.Visible = enabled;
            }

            // Properties
            buttonBarMenu = GetButtonBarButtonFromCollection("_SC_Properties");
            // The value of enabled is recomputed for each section, so nothing carries over from
            // the run-report check.
            if (buttonBarMenu == null)
            {
                enabled = false;
            }
            else
            {
                enabled = buttonBarMenu.Enabled;
            }

            menuItem = commands[AO_PROPERTIES_BTN];
            if (menuItem != null)
            {
                menuItem.Visible = enabled;
            }

            // Duplicate
            buttonBarMenu = GetButtonBarButtonFromCollection("_SC_Duplicate");
            if (buttonBarMenu == null)
            {
                enabled = false;
            }
            else
            {
                enabled = buttonBarMenu.Enabled;
            }

            // The Duplicate entry is only registered for grids that are not the recent list (see
            // AddContextMenuToGrid), so this key is checked before it is looked up.
            if (commands.ContainsKey(AO_DUPLICATE_BTN))
            {
                menuItem = commands[AO_DUPLICATE_BTN];
                if (menuItem != null)
                {
                    menuItem.Visible = enabled;
                }
            }

            // Delete
            buttonBarMenu = GetButtonBarButtonFromCollection("_SC_Delete");
            if (buttonBarMenu == null)
            {
                enabled = false;
            }
            else
            {
                enabled = buttonBarMenu.Enabled;
            }

            // Delete visibility follows the "_SC_Delete" button, which SelectionChanged sets from
            // CanDeleteSelectedReport.
            menuItem = commands[AO_DELETE_BTN];
            if (menuItem != null)
            {
                menuItem.Visible = enabled;
            }
        }

        /// <summary>
        /// Set button status based on a selected row. 
        /// </summary>
        /// <param name="domainObject"></param>
        /// <param name="currentListView"></param>
        private void SelectionChanged(IDomainObject domainObject, ResultsViewControl currentListView)
        {
            // There are no buttons to update until a button bar has been created.
            if (ButtonBar == null)
            {
                return;
            }

            // Notifications are suspended so the several status changes below are applied as one
            // batch. ResumeNotifications at the end must run to match this call.
            ButtonBar.SuspendNotifications();
            // With no selection, every report action is turned off. Refresh stays on, and Import
            // stays on only for users who may insert and are not viewing the recent list.
            if (domainObject == null)
            {
                SetButtonStatus("_SC_RunReport", false);
                SetButtonStatus("_SC_ExportReports", false);
                SetButtonStatus("_SC_Duplicate", false);
                SetButtonStatus("_SC_Properties", false);
                SetButtonStatus("_SC_Delete", false);

                // The recent list never offers Import, which matches the missing Duplicate entry
                // in its context menu.
                if (_userHasInsertPermission && !currentListView.Equals(_recentListResultsView))
                {
                    SetButtonStatus("_SC_ImportReports", true);
                }
                else
                {
                    SetButtonStatus("_SC_ImportReports", false);
                }

                SetButtonStatus("_SC_Refresh", true);
            }
            else
            {
                // Without insert permission, Import and Duplicate are left in whatever state they
                // were created or last set to.
                if (_userHasInsertPermission)
                {
                    if (currentListView.Equals(_recentListResultsView))
                    {
                        SetButtonStatus("_SC_ImportReports", false);
                        SetButtonStatus("_SC_Duplicate", false);
                    }
                    else
                    {
                        SetButtonStatus("_SC_ImportReports", true);
                        SetButtonStatus("_SC_Duplicate", true);
                    }
                }

                // Delete is allowed only for reports that the current user created, and never for
                // system reports.
                bool canDelete = CanDeleteSelectedReport(domainObject);
                SetButtonStatus("_SC_Delete", canDelete);
                // The main-menu delete item is kept in step with the button-bar delete button.
                AppAddin.EnableMainMenuItem("SC_Delete", canDelete);

                SetButtonStatus("_SC_RunReport", true);
                SetButtonStatus("_SC_ExportReports", true);
                SetButtonStatus("_SC_Properties", true);
            }

            // This releases the batch started by SuspendNotifications above.
            ButtonBar.ResumeNotifications();
        }

        /// <summary>
        /// Determines whether the report can be deleted.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can delete report] the specified domain object; otherwise, <c>false</c>.
        /// </returns>
        private bool CanDeleteSelectedReport(IDomainObject domainObject)
        {
            // A user without delete permission never gets past this check, whatever the report.
            if (_userHasDeletePermission == false)
            {
                return false;
            }

            bool canDelete = false;
            // Reports_Id must be present on the row, because GetAttribute(...).Value is read
            // without a null check.
            object objReportId = domainObject.GetAttribute("Reports_Id").Value;
            Id reportId = Id.Create(objReportId);
            // System reports are excluded, so canDelete stays false for them.
            if (ClientUtils.IsSystemId(reportId) == false)
            {
                try
                {
                    object objCreatedByUserId = domainObject.GetAttribute("Rn_Create_User").Value;
                    Id createdByUserId = Id.Create(objCreatedByUserId);
                    // The creator id is compared with the logged-on user's id. A report created by
                    // anyone else stays undeletable.
                    if (createdByUserId == DataAccessService.SystemClient.UserProfile.UserId)
                    {
                        canDelete = true;
                    }
                }
                catch (Exception exc)
                {
                    // A failure while reading the creator is logged, and the report is treated as
                    // not deletable.
                    _log.Error(ResourceLibrary.GetString("Error_UnabletoDelete_Report"), exc);
                }
            }

            return canDelete;
        }

        /// <summary>
        /// Creates the and executes the client OBI action.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <param name="command">The command.</param>
        /// <param name="targetWindow">If report will be opened in the existing window, then set to ActionTargetWindow.Content
        /// Else in new window set this to  ActionTargetWindow.NewWindow 
        /// </param>
        /// <returns>
        /// True if successfull else false
        /// </returns>
        private bool CreateAndExecuteAction(IDomainObject domainObject,
                                     ActionCommand command,
                                     ActionTargetWindow targetWindow)
        {
            try
            {
                // Without the action service no action can be built, so the failure is logged and
                // false is returned before anything runs.
                IActionService actionService = Services.Get<IActionService>();
                if (actionService == null)
                {
                    _log.Error(ResourceLibrary.GetString("Error_ActionService_NotLoaded"));
                    return false;
                }

                // The report's Id is taken from the Reports_Id column. A null Id aborts the call
                // with false.
                object objid = domainObject.GetAttribute("Reports_Id").Value;
                Id reportId = Id.Create(objid);
                if (reportId == null)
                {
                    _log.Error(ResourceLibrary.GetString("Error_Invalid_Report_Id"));
                    return false;
                }

                // The target carries everything the action service needs: the report's table, the
                // record id, an empty parameter list and the work item's table name.
                IReportActionTarget target = actionService.CreateActionTarget<IReportActionTarget>();

                Report report = null;
                try
                {
                    // System and user reports are fetched through different metadata types. Either
                    // way, the report's table id becomes the target's Table.
                    if (ClientUtils.IsSystemId(reportId))
                    {
                        report = DataAccessService.SystemClient.UserProfile.GetMetaItem<SystemReport>(reportId);
                        target.Table = report.Table.Id;
                    }
                    else
                    {
                        report = DataAccessService.SystemClient.UserProfile.GetMetaItem<UserReport>(reportId);
                        target.Table = report.Table.Id;
                    }
                }
                catch (Exception ex)
                {
                    // If the report metadata cannot be loaded, the failure is logged and false is
                    // returned before any action is created.
                    _log.Error(ResourceLibrary.GetString("Error_FailedtoGet_Report"), ex);
                    return false;
                }

                // The record id is the report's own Id, so the action addresses that report.
                target.RecordId = reportId;
                // A new, empty parameter list is created for every call.
                target.ParameterList = new Types.ServerTasks.ParameterList();
                target.TableName = _tableName;

                // always setting save in history to be true, since it trickles
                // down later on and causes to launch OBI report in new
                // instance of browser.
                IAction actionRunReport = actionService.CreateAction(string.Empty, command, target.ActionContentType, target);
                actionRunReport.SaveInHistory = true;
                actionRunReport.TargetWindow = targetWindow;
                actionService.ExecuteAction(actionRunReport);
            }
            catch (Exception e)
            {
                // Engine errors with known codes show a message box. Every error is logged.
                HandleException(e, string.Empty);
            }

            return true;
        }

        /// <summary>
        /// Runs the report.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <param name="inNewWindow">if set to <c>true</c> [in new window].</param>
        private void ShowReport(IDomainObject domainObject, bool inNewWindow)
        {
            // aoResultsGrid and domainObject are known to be non null since we know the menu must be on and selecting a particular row.
            if (inNewWindow == true)
            {
                // The return value is discarded, so run failures only appear in the log or in a
                // message box.
                CreateAndExecuteAction(domainObject, ActionCommand.Execute, ActionTargetWindow.NewWindow);
            }
            else
            {
                CreateAndExecuteAction(domainObject, ActionCommand.Execute, ActionTargetWindow.Content);
            }
        }

        /// <summary>
        /// Imports the report.
        /// </summary>
        /// <returns>True if successfull else false</returns>
        private bool ImportReport()
        {
            try
            {
                // Import has no selected report, so the target gets no RecordId or Table, only the
                // table name and an empty parameter list.
                IActionService actionService = Services.Get<IActionService>();
                if (actionService == null)
                {
                    _log.Error(ResourceLibrary.GetString("Error_ActionService_NotLoaded"));
                    return false;
                }

                // The action service creates the target that the import action is built on.
                IReportActionTarget target = actionService.CreateActionTarget<IReportActionTarget>();
                target.ParameterList = new Types.ServerTasks.ParameterList();
                target.TableName = _tableName;
                // The Import command is always run in the content window.
                IAction actionImportReport = actionService.CreateAction(string.Empty, ActionCommand.Import, target.ActionContentType, target);
                actionImportReport.SaveInHistory = true;
                actionImportReport.TargetWindow = ActionTargetWindow.Content;
                actionService.ExecuteAction(actionImportReport);
            }
            catch (Exception e)
            {
                // Unlike CreateAndExecuteAction, this method returns false after handling an
                // exception.
                HandleException(e, string.Empty);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Exports the report.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <returns>True if successfull else false</returns>
        private bool ExportReport(IDomainObject domainObject)
        {
            // Export reuses the shared action path with the Export command. The result is the
            // value returned by CreateAndExecuteAction.
            return CreateAndExecuteAction(domainObject, ActionCommand.Export, ActionTargetWindow.Content);
        }

        /// <summary>
        /// Deletes the report.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <param name="currentListView">The current list view.</param>
        /// <returns>True if successfull else false</returns>
        private bool DeleteReport(IDomainObject domainObject, ResultsViewControl currentListView)
        {
            bool deleted = false;
            // Button2 (No) is the default button, so pressing Enter does not delete anything.
            DialogResult result = PivotalMessageBox.Show(DeleteConfirmationQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes)
            {
                // Delete goes through the action service, like run and export. No local removal of
                // the row happens here.
                deleted = CreateAndExecuteAction(domainObject, ActionCommand.Delete, ActionTargetWindow.Content);
                // The deleted object is removed from the selection of all three grids, so none of
                // them keeps a stale selected row.
                _recentListResultsView.RemoveSelection(domainObject);
                _myListResultsView.RemoveSelection(domainObject);
                _allListResultsView.RemoveSelection(domainObject);
            }

            return deleted;
        }

        /// <summary>
        /// Duplicates the report.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <returns>True if successfull else false</returns>
        private static bool DuplicateReport(IDomainObject domainObject)
        {
            // As in the other report operations, the Id comes from the Reports_Id column.
            object objId = domainObject.GetAttribute("Reports_Id").Value;

            Id id = Id.Create(objId);

            if (id == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_Invalid_LetterExpress_Id"));
                return false;
            }

            // The dialog receives the Reports query target and the Id of the report to copy.
            ActionObjectsDuplicateDialog actionObjectsDuplicateDialog = new ActionObjectsDuplicateDialog(MetaQueryTarget.Reports, id);
            // True is returned only when the user confirms and the dialog reports a successful
            // copy. Cancel or a failed copy gives false, and then no refresh follows.
            if (actionObjectsDuplicateDialog.ShowDialog() == DialogResult.OK &&
                actionObjectsDuplicateDialog.IsDuplicateSucessful == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles the exception.
        /// </summary>
        /// <param name="ex">The exception</param>
        /// <param name="reportName">The name of the list</param>
        private void HandleException(Exception ex, string reportName)
        {
            // Only EngineException errors can produce a message box. Any other exception is only
            // logged.
            if (ex is EngineException)
            {
                string userFriendlyMessage = string.Empty;
                string errorDesc = string.Empty;
                EngineException engineException = ex as EngineException;

                // Each of four specific engine error codes shows its own localized message box. An
                // engine error with any other code shows nothing and logs ex.Message.
                if (engineException.ErrorCode == -2147172281)
                {
                    string template = LDService.GetText("SC_STATICLIST", "Error_DuplicatedListName");
                    userFriendlyMessage = string.Format(CultureInfo.CurrentCulture, template, reportName);
                    // The text shown to the user uses the current culture, while the logged
                    // description uses the invariant culture. reportName fills the template's
                    // placeholder in both.
                    errorDesc = string.Format(CultureInfo.InvariantCulture, ResourceLibrary.GetString("Error_DuplicatedListName"), reportName);
                    PivotalMessageBox.Show(userFriendlyMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (engineException.ErrorCode == -2147172271)
                {
                    userFriendlyMessage = LDService.GetText("SC_STATICLIST", "Error_InvalidName");
                    errorDesc = ResourceLibrary.GetString("Error_InvalidStaticList_Name");

                    PivotalMessageBox.Show(userFriendlyMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (engineException.ErrorCode == -2147172283)
                {
                    userFriendlyMessage = LDService.GetText("SC_STATICLIST", "Error_NameNotUnique");
                    errorDesc = ResourceLibrary.GetString("Error_NameNotUnique");

                    PivotalMessageBox.Show(userFriendlyMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else if (engineException.ErrorCode == -2147172282)
                {
                    userFriendlyMessage = LDService.GetText("SC_STATICLIST", "Error_NameNotUniqueCannotOverwrite");
                    errorDesc = ResourceLibrary.GetString("Error_NameNotUniqueCannotOverwrite");

                    PivotalMessageBox.Show(userFriendlyMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // The mapped description is logged when one exists, otherwise the exception
                // message.
                _log.Error(string.IsNullOrEmpty(errorDesc) ? ex.Message : errorDesc);
            }
            else
            {
                // Non-engine exceptions are logged together with the exception object.
                _log.Error(ex.Message, ex);
            }
        }

       /// <summary>
       /// Shows the report properties.
       /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <returns>True if successfull else false</returns>
        private static bool ShowReportProperties(IDomainObject domainObject)
        {
            // A null Id aborts the call with false before any dialog opens.
            object objId = domainObject.GetAttribute("Reports_Id").Value;

            Id id = Id.Create(objId);

            if (id == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_Invalid_Report_Id"));
                return false;
            }

            ActionObjectPropertiesDialog actionObjectPropertiesDialog = new ActionObjectPropertiesDialog(id, MetaQueryTarget.Reports);
            // True is returned only when the user confirms and the dialog reports that it saved,
            // which is what lets the callers refresh the grids.
            if (actionObjectPropertiesDialog.ShowDialog() == DialogResult.OK && actionObjectPropertiesDialog.IsPropertiesSaved == true)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Invoked when Copy context menu clicked.
        /// </summary>
        /// <param name="selectedItems"></param>
        private void CopyObject(IEnumerable<IDomainObject> selectedItems)
        {
            // Without the search service, copying silently does nothing.
            ISearchInternalService searchService = Services.Get<ISearchInternalService>();
            if (searchService != null)
            {
                // The search service builds a file-drop data object of shortcuts for the selected
                // reports.
                IDataObject shortcutDataObject = searchService.CreateDropFileForSelections(selectedItems, ActionContent.Report);
                if (shortcutDataObject != null)
                {
                    Clipboard.Clear();
                    Clipboard.SetDataObject(shortcutDataObject);
                    // The data object is cast to DataObject so its file-drop list can be read.
                    // This relies on CreateDropFileForSelections returning that type.
                    StringCollection copiedPaths = ((DataObject)shortcutDataObject).GetFileDropList();
                    foreach (string fullName in copiedPaths)
                    {
                        // Each copied shortcut path is recorded through AddShortcutFilePath.
                        AddShortcutFilePath(fullName);
                    }
                }
            }
        }

        /// <summary>
        /// Definition of method.
        /// </summary>
        protected override void SetSpecificLDStrings()
        {
            // These names feed the base work item: the command names for open and
            // open-in-new-window, the keys of the three lists, and the column used as the display
            // name.
            AO_OPEN_BTN = "AO_RunReport";
            AO_OPEN_IN_NEW_BTN = "AO_RunReportInNewWindow";
            AO_TITLE_DESC = "Report";
            RECENT_LIST = "RecentReports";
            MY_LIST = "MyReports";
            ALL_LIST = "AllReports";
            NAME_FIELD = "Display_Title";
            // The delete confirmation text is loaded here, and DeleteReport later shows it.
            DeleteConfirmationQuestion = LDService.GetText("SC_ACTIONOBJECTDELETECONFIRMDLG", "ReportQuestion");
        }

        /// <summary>
        /// Create a button bar for Report Action Objects.
        /// </summary>
        /// <returns>Returns a button bar.</returns>
        protected override ButtonBar CreateButtonBar()
        {
            // Several button names below are fixed ("_SC_RunReport", "_SC_Delete" and others).
            // SelectionChanged and ContextMenuDisplaying look buttons up by these names, so they
            // must stay in sync.
            ButtonBar buttonBar = new ButtonBar();

            // Run Report 
            string btnName = string.Empty;
            ButtonBarButton btn = null;

            // Run Report sends "OpenRecord", which HandleSpecificCommand turns into ShowReport in
            // the content window.
            btnName = OPEN_BTN_NAME;
            CommandMessage btnMsg = new CommandMessage("CRMActionObjectsApplication", "OpenRecord");
            ButtonBarButton runReport = CreateButton(btnName, true, btnMsg);
            runReport.ImageName = "Report";
            runReport.Name = "_SC_RunReport";

            // Also, support the run report in another window option
            ButtonBarButtonChoice runReportInNewWindowChoice = new ButtonBarButtonChoice();
            // Open-in-new-window is a choice under the run button rather than a separate button.
            // ContextMenuDisplaying looks for it by the name "_SC_RunReportInNewWindow".
            runReportInNewWindowChoice.DisplayName = OPEN_IN_NEW_BTN_NAME;
            runReportInNewWindowChoice.ImageName = "OpenInNewWindow";
            CommandMessage runReportInNewWindowMessage = new CommandMessage("CRMActionObjectsApplication", "OpenRecordInNewWindow");
            runReportInNewWindowChoice.Action = runReportInNewWindowMessage;
            runReportInNewWindowChoice.Enabled = true;
            // The choice starts enabled, so the context-menu entry is visible unless this choice
            // is disabled later.
            runReportInNewWindowChoice.Name = "_SC_RunReportInNewWindow";

            // The choice is attached to the run button before that button is added to the bar.
            runReport.Items.Add(runReportInNewWindowChoice);

            buttonBar.Buttons.Add(runReport);

            // Import Report
            btnName = string.Format(CultureInfo.CurrentCulture, LDService.GetText("SC_ACTIONOBJECTS", REPORT_IMPORT), GetTableDisplayName());
            // REPORT_IMPORT is both the text key and the message name that HandleSpecificCommand
            // matches, and the label is formatted with the table display name.
            btnMsg = new CommandMessage("CRMActionObjectsApplication", REPORT_IMPORT);
            // Import is created with _userHasInsertPermission passed in, so its starting state
            // depends on the user's insert right.
            btn = CreateButton(btnName, _userHasInsertPermission, btnMsg);
            btn.Name = "_SC_ImportReports";
            buttonBar.Buttons.Add(btn);

            // Export Report
            btnName = LDService.GetText("SC_ACTIONOBJECTS", REPORT_EXPORT);
            btnMsg = new CommandMessage("CRMActionObjectsApplication", REPORT_EXPORT);
            // Export is built with CreateButtonEx and then forced enabled straight after it is
            // added.
            btn = CreateButtonEx(btnName, true, btnMsg);
            btn.Name = "_SC_ExportReports";
            buttonBar.Buttons.Add(btn);

            // Enable Export Report Button 
            btn.Enabled = true;

            // Duplicate
            btnName = DUPLICATE_BTN_NAME;
            btnMsg = new CommandMessage("CRMActionObjectsApplication", AO_DUPLICATE_BTN);
            // Duplicate is created with the insert permission, like Import, since it also creates
            // a new report.
            btn = CreateButton(btnName, _userHasInsertPermission, btnMsg);
            btn.Name = "_SC_Duplicate";
            buttonBar.Buttons.Add(btn);

            // Properties
            btnName = PROPERTIES_BTN_NAME;
            btnMsg = new CommandMessage("CRMActionObjectsApplication", AO_PROPERTIES_BTN);
            btn = CreateButton(btnName, true, btnMsg);
            btn.Name = "_SC_Properties";
            buttonBar.Buttons.Add(btn);

            // Delete
            btnName = DELETE_BTN_NAME;
            btnMsg = new CommandMessage("CRMActionObjectsApplication", AO_DELETE_BTN);
            btn = CreateButton(btnName, true, btnMsg);
            btn.ImageName = "Delete";
            btn.Name = "_SC_Delete";
            buttonBar.Buttons.Add(btn);

            // A separator divides the report actions from Refresh.
            buttonBar.AddSeparatorButton();

            // Refresh
            btnName = REFRESH_BTN_NAME;
            // HandleSpecificCommand answers "SC_Refresh" with true without doing any work of its
            // own.
            btnMsg = new CommandMessage("CRMActionObjectsApplication", "SC_Refresh");
            btn = CreateButton(btnName, true, btnMsg);
            btn.ImageName = "Refresh";
            btn.Name = "_SC_Refresh";
            buttonBar.Buttons.Add(btn);

            // The bar holds seven buttons: run (with the new-window choice), import, export,
            // duplicate, properties, delete and refresh.
            return buttonBar;
        }

        /// <summary>
        /// Definition of method.
        /// </summary>
        /// <param name="metadataCatalog">The metadata catalog.</param>
        /// <returns>Entity metadata.</returns>
        protected override EntityMetadata GetEntityMetaData(MetadataCatalog metadataCatalog)
        {
            // Report rows are described by the "ReportsPivotalInternalUseOnly" entity metadata.
            return metadataCatalog.GetEntityMetadata("ReportsPivotalInternalUseOnly");
        }

        /// <summary>
        /// Modified Display Column Property, for Report
        /// </summary>
        /// <param name="displayColumnList">Display column list.</param>
        /// <param name="actionObjectFilter">The action object filter.</param>
        protected override void ModifyDisplayColumnProperties(ref DisplayColumnList displayColumnList, ActionObjectsFilter actionObjectFilter)
        {
            // Each column starts out visible and filling the remaining width. Any column that
            // matches none of the rules below is then hidden with fixed width 0.
            foreach (DisplayColumn column in displayColumnList.Columns)
            {
                column.IsVisible = true;
                column.WidthOption = DisplayColumn.DisplayColumnWidth.FillRemaining;

                // Display_Title is always shown, 300 wide. The other columns depend on the filter,
                // for example under the My filter, Permissions and CreatedByEmplyeeName are
                // hidden.
                if (column.Name.Equals("Display_Title"))
                {
                    column.Width = 300;                    
                }
                else if (column.Name.Equals("Permissions") && actionObjectFilter != ActionObjectsFilter.My)
                {
                    // Permissions is hidden in My lists.
                    column.Width = 95;                    
                }
                else if (column.Name.Equals("Table_Name") && _tableName == null)
                {
                    // Table_Name appears only when _tableName is null, so it shows only when
                    // reports from every table are listed together.
                    column.Width = 175;                   
                }
                else if (column.Name.Equals("Last_Run_Date") && actionObjectFilter == ActionObjectsFilter.Recent)
                {
                    // Last_Run_Date appears only in the Recent list.
                    column.Width = 100;                   
                }
                else if (column.Name.Equals("CreatedByEmplyeeName") && actionObjectFilter != ActionObjectsFilter.My)
                {
                    // The creator's name is hidden in My lists.
                    column.Width = 175;                    
                }
                else
                {
                    // Hidden columns are also set to fixed width 0 so they take no space in the
                    // grid.
                    column.IsVisible = false;
                    column.WidthOption = DisplayColumn.DisplayColumnWidth.FixedWidth;
                    column.Width = 0;
                    continue;
                }
            }
        }

        /// <summary>
        /// The command handler methods for the action objects having a Selection and a Document mode projections.
        /// The methods are executed in the context of the particular action object.
        /// </summary>
        /// <param name="btnMsg">Button message.</param>
        /// <param name="selectedItems">Selected items.</param>
        /// <param name="currentListView">ListView.</param>
        /// <returns>Indicates if the command was successfully handled; true if it was handled successfully, false otherwise.</returns>
        protected override bool HandleSpecificCommand(CommandMessage btnMsg, IEnumerable<IDomainObject> selectedItems, ResultsViewControl currentListView)
        {
            // The count only grows for commands the switch does not handle, such as the copy
            // command, because every handled case returns while processing the first item.
            int selectedObjectsCount = 0;
            // Import and Refresh are handled before the selection is looked at, so they work with
            // nothing selected.
            if (btnMsg.Name.Equals(REPORT_IMPORT, StringComparison.Ordinal))
            {
                return ImportReport();
            }
            else if (btnMsg.Name.Equals("SC_Refresh", StringComparison.Ordinal))
            {
                // Refresh returns true without doing any work of its own here.
                return true;
            }
            else
            {
                // Only the first selected item is used by each handled case, since every case
                // returns. For example, Export with three rows selected exports just the first
                // one.
                foreach (IDomainObject domainObject in selectedItems)
                {
                    selectedObjectsCount++;
                    // In all cases just opens the selected Information
                    switch (btnMsg.Name)
                    {
                        // The selection-changed case updates the buttons from the first selected
                        // row and returns false.
                        case AO_SELECTION_CHANGED:
                            SelectionChanged(domainObject, currentListView);
                            return false;
                        // Opening runs the report in the content window. The open cases always
                        // return false, whatever happened in ShowReport.
                        case "OpenRecord":
                            ShowReport(domainObject, false);
                            return false;
                        case "OpenRecordInNewWindow":
                            ShowReport(domainObject, true);
                            return false;
                        case REPORT_EXPORT:
                            // Export, duplicate, properties and delete pass their operation's
                            // result back to the caller.
                            return ExportReport(domainObject);
                        case AO_DUPLICATE_BTN:
                            return DuplicateReport(domainObject);
                        case AO_PROPERTIES_BTN:
                            return ShowReportProperties(domainObject);
                        case AO_DELETE_BTN:
                        // "SC_Delete" is the main-menu delete item that SelectionChanged enables,
                        // so it is routed to the same delete path as the button.
                        case "SC_Delete":
                            return DeleteReport(domainObject, currentListView);
                        default:
                            break;
                    }
                }

                // When a selection-changed message arrives with an empty selection, the buttons
                // are reset through SelectionChanged(null).
                if (selectedObjectsCount == 0 && btnMsg.Name.Equals(AO_SELECTION_CHANGED, StringComparison.Ordinal))
                {
                    SelectionChanged(null, currentListView);
                    return false;
                }
                else if (selectedObjectsCount > 0 && btnMsg.Name.Equals(AO_COPY_OBJECT, StringComparison.Ordinal))
                {
                    // Copy runs only when at least one item is selected, and it covers all
                    // selected items, not just the first.
                    CopyObject(selectedItems);
                    return false;
                }
            }

            // Every other command falls through to false.
            return false;
        }

        /// <summary>
        /// Get selected item.
        /// </summary>
        /// <param name="selectedItems"></param>
        /// <returns></returns>
        protected override object GetSelectedItem(IEnumerable<IDomainObject> selectedItems)
        {
            // Only the first item is used, and its Reports_Id is returned as an Id.
            foreach (IDomainObject domainObject in selectedItems)
            {
                object objId = domainObject.GetAttribute("Reports_Id").Value;
                Id id = Id.Create(objId);
                return id;
            }

            // An empty selection gives null.
            return null;
        }

        /// <summary>
        /// Retruns the Content type
        /// </summary>
        /// <returns></returns>
        protected override ActionContent GetActionContentType()
        {
            // Every action this work item creates has Report content.
            return ActionContent.Report;
        }

        /// <summary>
        /// Loads the action object permission information.
        /// </summary>
        protected override void SetUpUserPermissions()
        {
            // The insert and delete permission flags used throughout come from the "Reports"
            // table.
            SetUpUserPermissionsForAOTable("Reports");
        }

        /// <summary>
        /// Determines whether the currently selected AO can be deleted.
        /// </summary>
        /// <param name="selectedItems">The selected items.</param>
        /// <returns>
        ///   <c>true</c> if this instance [can delete selected AO] the specified selected items; otherwise, <c>false</c>.
        /// </returns>
        protected override bool CanDeleteSelectedAO(IEnumerable<IDomainObject> selectedItems)
        {
            // Only the first selected item decides whether delete is allowed.
            foreach (IDomainObject selectedObj in selectedItems)
            {
                return CanDeleteSelectedReport(selectedObj);
            }

            // With an empty selection, the base class decides.
            return base.CanDeleteSelectedAO(selectedItems);
        }

        /// <summary>
        /// Adds the context menu to grid.
        /// </summary>
        /// <param name="listView">The list view.</param>
        /// <param name="isRecentItems">if set to <c>true</c> [is recent items].</param>
        protected override void AddContextMenuToGrid(ResultsViewControl listView, bool isRecentItems)
        {
            // The order of the entries here sets the menu order: open in new window, duplicate
            // (omitted on the recent list), properties, delete.
            IList<ContextMenuCommandMessage> messageList = new List<ContextMenuCommandMessage>();
            // Each entry's name is the command constant, which ContextMenuDisplaying and
            // ResultsViewDataRowContextMenuClicked use as their key. The display text comes from
            // the SC_ACTIONOBJECTS strings.
            ContextMenuCommandMessage contextMenuInNewWindowCommandMessage = new ContextMenuCommandMessage(AO_OPEN_IN_NEW_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_OPEN_IN_NEW_BTN));
            messageList.Add(contextMenuInNewWindowCommandMessage);

            // Duplicate
            if (!isRecentItems)
            {
                // The recent list gets no Duplicate entry, which is why ContextMenuDisplaying
                // checks for that key before looking it up.
                ContextMenuCommandMessage contextMenuDuplicateCommandMessage = new ContextMenuCommandMessage(AO_DUPLICATE_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_DUPLICATE_BTN));
                messageList.Add(contextMenuDuplicateCommandMessage);
            }

            // Properties
            ContextMenuCommandMessage contextMenuPropertiesCommandMessage = new ContextMenuCommandMessage(AO_PROPERTIES_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_PROPERTIES_BTN));
            messageList.Add(contextMenuPropertiesCommandMessage);

            // Delete
            ContextMenuCommandMessage contextMenuDeleteCommandMessage = new ContextMenuCommandMessage(AO_DELETE_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_DELETE_BTN));
            messageList.Add(contextMenuDeleteCommandMessage);

            // The click handler runs the commands, and the displaying handler shows or hides
            // entries whenever the menu is about to open.
            listView.SetCustomSingleDataRowContextMenuCommands(messageList, ResultsViewDataRowContextMenuClicked, ContextMenuDisplaying);
            // The menu takes effect only once it is enabled on the grid.
            listView.EnableContextMenu = true;
        }
    }
}
