/*
 * Supplies the static-list variant of the action-objects workspace: it builds the button bar and
 * the per-row context menu, keeps their enabled and visible states in step with the current
 * selection, and carries out open, duplicate, properties, delete and copy on the selected static
 * lists. Commands reach the class in two ways. Button bar commands arrive through
 * HandleSpecificCommand, and row context menu clicks arrive through
 * ResultsViewDataRowContextMenuClicked. Both dispatch to the same private workers, which all read
 * the list id from the row's "Saved_Lists_Id" attribute. The button names given in CreateButtonBar
 * ("_SC_...") are the keys that SelectionChanged and ContextMenuDisplaying later look up, so the
 * three must stay in agreement.
 */
#pragma warning disable 1591

namespace DordeLix.Pivotal.Engine.UI.ActionObjects
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    using DordeLix.Pivotal.CommonControls;
    using DordeLix.Pivotal.Engine.Client.Logging;
    using DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces;
    using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
    using DordeLix.Pivotal.Engine.Client.Workflow.UserWorkflow;
    using DordeLix.Pivotal.Engine.Diagnostics;
    using DordeLix.Pivotal.Engine.Types.StaticLists;
    using DordeLix.Pivotal.Engine.UI.DataTypes;
    using DordeLix.Pivotal.Engine.UI.DataTypes.ActionObjects;
    using DordeLix.Pivotal.Engine.UI.DataTypes.Navigation;
    using DordeLix.Pivotal.Engine.UI.Resources;
    using DordeLix.Iaf.DomainObjects;
    using DordeLix.Iaf.DomainObjects.Metadata;
    using DordeLix.Iaf.SmartClient.Message;
    using DordeLix.Iaf.Ios.UI;
    using DordeLix.Iaf.Ios.UI.Messages;

    /// <summary>
    /// Represents the Action Objects functionality for Static Lists, providing commands and view controls for the various actions a user can
    /// perform within the Action Objects module. All of the commands are initiated in the base class.
    /// OpenRecord - <see cref="StaticListActionObjectWorkItem.ShowStaticList"/>
    /// OpenRecordInNewWindow - <see cref="StaticListActionObjectWorkItem.ShowStaticList"/>
    /// Duplicate - <see cref="StaticListActionObjectWorkItem.DuplicateStaticList"/>
    /// Properties - <see cref="StaticListActionObjectWorkItem.ShowStaticListProperties"/>
    /// Delete - <see cref="StaticListActionObjectWorkItem.DeleteStaticList"/>
    /// </summary>
    [CLSCompliant(false)]
    internal class StaticListActionObjectWorkItem : ActionObjectBaseWorkItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StaticListActionObjectWorkItem" /> class.
        /// </summary>
        public StaticListActionObjectWorkItem()
            : base()
        {
        }

        /// <summary>
        /// Gets the static list internal service.
        /// </summary>
        /// <value>The static list internal service.</value>
        private IStaticListInternalService StaticListInternalService
        {
            // The service is fetched from the container on every access rather than held in a
            // field, so each delete asks Services for it again.
            get { return Services.Get<IStaticListInternalService>(); }
        }

        /// <summary>
        /// When the data row context menu is clicked the commands are handled accordingly to the command selected.
        /// </summary>
        /// <param name="sender"> Requests a action from tool bar</param> 
        /// <param name="eventArgs"> This contains list of Domain Objects.</param> 
        private void ResultsViewDataRowContextMenuClicked(object sender, DataRowContextMenuCommandEventArguments eventArgs)
        {
            try
            {
                // Set by the worker of the chosen command; only the properties, duplicate and
                // delete branches can turn it on, so opening in a new window never triggers a
                // refresh.
                bool isRefreshRequired = false;
                // The sender is expected to be the grid that raised the event; the as-cast yields
                // null for any other sender.
                var resultsViewControl = sender as ResultsViewControl;
                ContextMenuCommandMessage commandMsg = eventArgs.SelectedCommand;

                // Command names here are the identifiers given to the ContextMenuCommandMessage
                // objects in AddContextMenuToGrid.
                switch (commandMsg.Name)
                {
                    // This literal equals the value SetSpecificLDStrings assigns to
                    // AO_OPEN_IN_NEW_BTN, the name the context menu item is created with.
                    case "AO_ShowStaticListInNewWindow":
                        if (resultsViewControl != null)
                        {
                            foreach (IDomainObject domainObject in resultsViewControl.SelectedItems)
                            {
                                ShowStaticList(domainObject, true);
                            }
                        }

                        break;

                    // Each worker below shows its own dialog, once per selected row, and reports
                    // whether the list data changed.
                    case ActionObjectBaseWorkItem.AO_PROPERTIES_BTN:
                        foreach (IDomainObject domainObject in resultsViewControl.SelectedItems)
                        {
                            isRefreshRequired = ShowStaticListProperties(domainObject);
                        }

                        break;

                    case ActionObjectBaseWorkItem.AO_DUPLICATE_BTN:
                        foreach (IDomainObject domainObject in resultsViewControl.SelectedItems)
                        {
                            isRefreshRequired = DuplicateStaticList(domainObject);
                        }

                        break;

                    case ActionObjectBaseWorkItem.AO_DELETE_BTN:
                        foreach (IDomainObject domainObject in resultsViewControl.SelectedItems)
                        {
                            isRefreshRequired = DeleteStaticList(domainObject, resultsViewControl);
                        }

                        break;
                }

                // The grids are reloaded once after the loop instead of after every row, so
                // several rows cost only one refresh.
                if (isRefreshRequired)
                {
                    RefreshResultViewControls();
                }
            }
            catch (Exception ex)
            {
                // Any exception from a worker or the refresh stops here and is logged, so a
                // failing command never escapes into the grid's event handler.
                _log.Error(ex.Message + "Failed to handle Data Row Context Menu selected.", ex);
            }
        }

        /// <summary>
        /// Maintain context menu items state.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="eventArgs">ContextMenuDisplayingEventArguments event argument.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "High value, low risk")]
        private void ContextMenuDisplaying(object sender, ResultsViewControl.ContextMenuDisplayingEventArguments eventArgs)
        {
            // ignore the request for the header row... only want to process the datarows.
            if (eventArgs.HeaderRow)
            {
                // The header row has no list behind it, so its menu is left as the grid built it.
                return;
            }

            ContextMenuStrip contextMenuStrip = eventArgs.ContextMenu;
            ButtonBarButton buttonBarButton = null;
            ToolStripItem item = null;
            bool isVisible = true;
            // Maps each command name to its menu item so that the visibility rules below can find
            // items by name instead of by position.
            Dictionary<string, ToolStripMenuItem> itemsByMessage = new Dictionary<string, ToolStripMenuItem>();
            int itemCount = contextMenuStrip.Items.Count;
            if (itemCount > 0)
            {
                // Only items whose Tag holds a ContextMenuCommandMessageTagStructure are indexed;
                // other items keep their default visibility.
                foreach (ToolStripMenuItem menuItem in contextMenuStrip.Items)
                {
                    if (menuItem.Tag is ResultsViewControl.ContextMenuCommandMessageTagStructure)
                    {
                        var tagStructure = (ResultsViewControl.ContextMenuCommandMessageTagStructure)menuItem.Tag;
                        itemsByMessage.Add(tagStructure.CommandMessage.Name, menuItem);
                    }
                }
            }
            else
            {
                // An empty menu has nothing to show or hide.
                return;
            }

            // The "open in new window" item mirrors a choice nested under the show button, not the
            // button itself. It stays visible only if the button exists, has choices, and one of
            // those choices is named "_SC_ShowStaticListInNewWindow" and is enabled. For example,
            // a button with no choices hides the item.
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_ShowStaticList");
            if (buttonBarButton != null)
            {
                // The loop stops at the first choice with the matching name, so that choice's
                // Enabled flag decides the visibility.
                if (buttonBarButton.ButtonChoices.Count > 0)
                {
                    bool choiceFound = false;
                    foreach (ButtonBarButtonChoice choice in buttonBarButton.ButtonChoices)
                    {
                        if (choice.Name.Equals("_SC_ShowStaticListInNewWindow"))
                        {
                            choiceFound = true;
                            isVisible = choice.Enabled;
                            break;
                        }
                    }

                    // A show button whose choices do not include the new-window entry hides the
                    // item, just as a missing button does.
                    if (!choiceFound)
                    {
                        isVisible = false;
                    }
                }
                else
                {
                    isVisible = false;
                }
            }
            else
            {
                isVisible = false;
            }

            // The remaining items each copy the Enabled state of the button bar button with the
            // same role, so the menu offers no more than the bar does.
            item = itemsByMessage[AO_OPEN_IN_NEW_BTN];
            if (item != null)
            {
                item.Visible = isVisible;
            }

            // A missing properties button hides the Properties item; otherwise the item follows
            // the button's Enabled flag.
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_Properties");
            if (buttonBarButton == null)
            {
                isVisible = false;
            }
            else
            {
                isVisible = buttonBarButton.Enabled;
            }

            item = itemsByMessage[ActionObjectBaseWorkItem.AO_PROPERTIES_BTN];
            if (item != null)
            {
                item.Visible = isVisible;
            }

            buttonBarButton = GetButtonBarButtonFromCollection("_SC_Duplicate");
            if (buttonBarButton == null)
            {
                isVisible = false;
            }
            else
            {
                isVisible = buttonBarButton.Enabled;
            }

            // The key is checked first because AddContextMenuToGrid leaves the Duplicate item out
            // of the recent-lists grid, so that menu has no entry to index.
            if (itemsByMessage.ContainsKey(ActionObjectBaseWorkItem.AO_DUPLICATE_BTN))
            {
                item = itemsByMessage[ActionObjectBaseWorkItem.AO_DUPLICATE_BTN];
                if (item != null)
                {
                    item.Visible = isVisible;
                }
            }

            // Delete follows the bar's delete button, whose state SelectionChanged sets from the
            // ownership and permission test.
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_Delete");
            if (buttonBarButton == null)
            {
                isVisible = false;
            }
            else
            {
                isVisible = buttonBarButton.Enabled;
            }

            item = itemsByMessage[ActionObjectBaseWorkItem.AO_DELETE_BTN];
            if (item != null)
            {
                item.Visible = isVisible;
            }
        }

        /// <summary>
        /// Maintain button states.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <param name="currentListView">The current list view.</param>
        private void SelectionChanged(IDomainObject domainObject, ResultsViewControl currentListView)
        {
            // No bar means there are no states to keep; this can happen when selection events
            // arrive before the bar exists.
            if (ButtonBar == null)
            {
                return;
            }

            // Notifications are held back while several buttons change, then released in one batch
            // at the end. Both paths must reach ResumeNotifications, so any early return added
            // between the two calls would leave notifications suspended.
            ButtonBar.SuspendNotifications();
            // An empty selection disables every record command but leaves Refresh enabled, because
            // Refresh needs no selected row.
            if (domainObject == null)
            {
                SetButtonStatus("_SC_ShowStaticList", false);
                SetButtonStatus("_SC_Duplicate", false);
                SetButtonStatus("_SC_Properties", false);
                SetButtonStatus("_SC_Delete", false);
                SetButtonStatus("_SC_Refresh", true);
            }
            else
            {
                // Without insert permission the Duplicate button keeps the disabled state it was
                // created with in CreateButtonBar.
                if (_userHasInsertPermission)
                {
                    // Duplicating is withheld in the recent-lists view, matching the context menu,
                    // which omits Duplicate there.
                    if (currentListView.Equals(_recentListResultsView))
                    {
                        SetButtonStatus("_SC_Duplicate", false);
                    }
                    else
                    {
                        SetButtonStatus("_SC_Duplicate", true);
                    }
                }

                // The same ownership test drives both the bar button and the application's main
                // menu entry, so the two agree.
                bool canDeleteSelectedStaticList = CanDeleteSelectedStaticList(domainObject);

                SetButtonStatus("_SC_Delete", canDeleteSelectedStaticList);
                // The main menu id lacks the leading underscore that the button bar names carry.
                AppAddin.EnableMainMenuItem("SC_Delete", canDeleteSelectedStaticList);
                SetButtonStatus("_SC_ShowStaticList", true);
                SetButtonStatus("_SC_Properties", true);
            }

            // Resuming at this point lets the bar show all the state changes made above together.
            ButtonBar.ResumeNotifications();
        }

        /// <summary>
        /// Determines whether this instance [can delete selected static list] the specified domain object.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <returns>True - if static list can be deleted. False-user can not delete static lists.</returns>
        private bool CanDeleteSelectedStaticList(IDomainObject domainObject)
        {
            // Delete permission on the table is necessary but not sufficient; the list must also
            // have been created by the current user.
            if (!_userHasDeletePermission)
            {
                return false;
            }

            bool canDeleteSelectedStaticList = false;
            object staticListId = ((DomainObjectAttribute)domainObject.GetAttribute("Saved_Lists_Id")).Value;
            Id.Create(staticListId);

            try
            {
                // The creator's id is read from "Rn_Create_User" and wrapped in an Id so it can be
                // compared with the profile's UserId.
                object createdBy = ((DomainObjectAttribute)domainObject.GetAttribute("Rn_Create_User")).Value;
                Id createdById = Id.Create(createdBy);
                
                // Only the creator may delete. For example, a list created by another user returns
                // false even when the delete permission is present.
                if (createdById == DataAccessService.SystemClient.UserProfile.UserId)
                {
                    canDeleteSelectedStaticList = true;
                }
            }
            catch (Exception e)
            {
                // A missing or unreadable creator attribute is logged, and the method answers
                // false rather than throwing.
                _log.Error(ResourceLibrary.GetString("Error_UnabletoDelete_StaticList"), e);
            }

            return canDeleteSelectedStaticList;
        }

        /// <summary>
        /// Deletes the static list.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <param name="currentListView">The current list view.</param>
        /// <returns>True - if static list is sucessfully deleted else false</returns>
        private bool DeleteStaticList(IDomainObject domainObject, ResultsViewControl currentListView)
        {
            // The second button, No, is the default, so pressing Enter at the prompt keeps the
            // list.
            DialogResult result = PivotalMessageBox.Show(DeleteConfirmationQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
            
            if (result == DialogResult.Yes)
            {
                try
                {
                    ProfilerService profilerService = DataAccessService.SystemClient.ProfilerService;
                    // A profiler operation is opened only when none is already running. The using
                    // statement accepts null, so inside an outer operation this delete runs
                    // without starting a nested one.
                    using (profilerService.HasActiveOperation ? null : profilerService.CreateOperation("Delete Static List"))
                    {
                        // The row's id attribute is converted with Id.Create; a null result is
                        // treated as an invalid id and logged.
                        object staticListId = (domainObject.GetAttribute("Saved_Lists_Id") as DomainObjectAttribute).Value;
                        Id theStaticListId = Id.Create(staticListId);
                        if (theStaticListId != null)
                        {
                            if (!StaticListInternalService.DeleteStaticList(theStaticListId))
                            {
                                _log.Error(ResourceLibrary.GetString("Error_UnabletoDelete_StaticList"));
                            }
                            else
                            {
                                // After a successful server delete, the row is dropped from the
                                // selection of all three grids, because the same list can appear
                                // in the recent, my and all views at once.
                                _recentListResultsView.RemoveSelection(domainObject);
                                _myListResultsView.RemoveSelection(domainObject);
                                _allListResultsView.RemoveSelection(domainObject);
                                return true;
                            }
                        }
                        else
                        {
                            _log.Error(ResourceLibrary.GetString("Error_InvalidStaticList_Id"));
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception during the delete is logged and the method returns false, so
                    // the caller does not refresh.
                    _log.Error(ResourceLibrary.GetString("Error_UnabletoDelete_StaticList"), e);
                }
            }

            return false;
        }

        /// <summary>
        /// Duplicates the static list.
        /// </summary>
        /// <param name="domainObject">The domain object selected.</param>
        /// <returns>True-If static list is cloned successfully else false.</returns>
        private static bool DuplicateStaticList(IDomainObject domainObject)
        {
            // The duplicate dialog receives the list id and MetaQueryTarget.Actions and performs
            // the copy itself.
            object staticListId = ((DomainObjectAttribute)domainObject.GetAttribute("Saved_Lists_Id")).Value;
            Id theStaticListId = Id.Create(staticListId);

            if (theStaticListId != null)
            {
                var duplicateDialog = new ActionObjectsDuplicateDialog(MetaQueryTarget.Actions, theStaticListId);
                // Both conditions must hold: the user confirmed with OK and the dialog reports
                // that the copy succeeded. A cancelled dialog or a failed copy returns false.
                if (duplicateDialog.ShowDialog() == DialogResult.OK && duplicateDialog.IsDuplicateSucessful)
                {
                    return true;
                }
            }
            else
            {
                _log.Error(ResourceLibrary.GetString("Error_InvalidStaticList_Id"));
            }

            return false;
        }

        /// <summary>
        /// Shows the static list properties.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <returns>True-if static list properties are modified. False-No modifications in static list properties.</returns>
        private static bool ShowStaticListProperties(IDomainObject domainObject)
        {
            // The dialog is opened only for a valid id; an invalid id is logged and returns false.
            object staticListId = ((DomainObjectAttribute)domainObject.GetAttribute("Saved_Lists_Id")).Value;
            Id theStaticListId = Id.Create(staticListId);

            if (theStaticListId == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_InvalidStaticList_Id"));
            }
            else
            {
                var propertiesDialog = new StaticListPropertiesDialog(theStaticListId);
                // OK is taken to mean the properties changed, which makes the caller refresh the
                // grids.
                if (DialogResult.OK == propertiesDialog.ShowDialog())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the static list.
        /// </summary>
        /// <param name="domainObject">The domain object.</param>
        /// <param name="inNewWindow">option for open record in new window.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "High value, low risk")]
        private void ShowStaticList(IDomainObject domainObject, bool inNewWindow)
        {
            // Opening depends on the action service; if it is not registered, the failure is
            // logged and nothing opens.
            IActionService actionService = Services.Get<IActionService>();
            if (actionService == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_ActionService_NotLoaded"));
                return;
            }

            object staticListId = ((DomainObjectAttribute)domainObject.GetAttribute("Saved_Lists_Id")).Value;
            Id theStaticListId = Id.Create(staticListId);
            
            if (theStaticListId == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_InvalidStaticList_Id"));
                return;
            }

            IStaticListActionTarget target = actionService.CreateActionTarget<IStaticListActionTarget>();

            // The target table comes from _tableName when one is set. Otherwise it is looked up
            // from the list's own metadata through the user profile.
            if (!String.IsNullOrEmpty(_tableName))
            {
                target.Table = _tableName;
            }
            else
            {
                StaticList staticList;
                try
                {
                    // A failed metadata lookup aborts the open after logging the list id, whereas
                    // a null result lets the open continue.
                    staticList = DataAccessService.SystemClient.UserProfile.GetMetaItem<StaticList>(theStaticListId);
                }
                catch (Exception ex)
                {
                    _log.Error(ResourceLibrary.GetString("Error_FailedtoGet_StaticList") + theStaticListId.ToString(), ex);
                    return;
                }

                // If the metadata lookup returns null, target.Table is left unset and the action
                // still runs.
                if (staticList != null)
                {
                    target.Table = staticList.Table.Id;
                }
            }

            // The list id is set on every path, whether the table came from _tableName or from
            // metadata.
            target.StaticList = theStaticListId;

            IAction action;
            // The list is opened as a Find action with an empty name, using the target's own
            // content type.
            action = actionService.CreateAction(string.Empty, ActionCommand.Find, target.ActionContentType, target);

            // The open is recorded in history. This is what can place the list among the recent
            // target.
            action.SaveInHistory = true;
            // When no new window is requested, TargetWindow is left at whatever CreateAction set.
            if (inNewWindow)
            {
                action.TargetWindow = ActionTargetWindow.NewWindow;
            }

            actionService.ExecuteAction(action);
        }

        /// <summary>
        /// Copies the object.
        /// </summary>
        /// <param name="selectedItems">The selected items.</param>
        private void CopyObject(System.Collections.Generic.IEnumerable<IDomainObject> selectedItems)
        {
            // Copying needs the search service to build the drop data; without that service the
            // copy silently does nothing.
            var searchInternalService = Services.Get<ISearchInternalService>();
            if (searchInternalService != null)
            {
                var dataObject = searchInternalService.CreateDropFileForSelections(selectedItems, ActionContent.StaticList);
                if (dataObject != null)
                {
                    // The clipboard is cleared before the new data object is placed, so stale
                    // content is not left alongside it.
                    Clipboard.Clear();
                    Clipboard.SetDataObject(dataObject);

                    // Each file in the drop list is passed to AddShortcutFilePath. The cast
                    // assumes the service returned a WinForms DataObject.
                    var filesPath = ((DataObject)dataObject).GetFileDropList();
                    foreach (string file in filesPath)
                    {
                        AddShortcutFilePath(file);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the AO-Specific LDStrings.
        /// </summary>
        protected override void SetSpecificLDStrings()
        {
            // These names are read by the base work item and by this class. AO_OPEN_IN_NEW_BTN
            // must equal the literal case in ResultsViewDataRowContextMenuClicked.
            AO_OPEN_BTN = "AO_ShowStaticList";
            AO_OPEN_IN_NEW_BTN = "AO_ShowStaticListInNewWindow";
            AO_TITLE_DESC = "StaticList";
            RECENT_LIST = "RecentLists";
            MY_LIST = "MyLists";
            ALL_LIST = "AllLists";
            NAME_FIELD = "Saved_List_Name";

            // The delete prompt shown by DeleteStaticList is resolved here from the localization
            // service.
            DeleteConfirmationQuestion = LDService.GetText("SC_ACTIONOBJECTDELETECONFIRMDLG", "StaticListQuestion");
        }

        /// <summary>
        /// Gets the Selected item.
        /// </summary>
        /// <param name="selectedItems">The selected items.</param>
        /// <returns>returns the id from the domain object.</returns>
        protected override object GetSelectedItem(IEnumerable<IDomainObject> selectedItems)
        {
            // Only the first selected row counts: its list id is returned on the first pass
            // through the loop.
            foreach (IDomainObject domainObject in selectedItems)
            {
                return ((DomainObjectAttribute)domainObject.GetAttribute("Saved_Lists_Id")).Value;
            }

            // An empty selection yields null.
            return null;
        }

        /// <summary>
        /// Gets the type of the action content for opening the ActionObject in the Scope view module. 
        /// </summary>
        /// <returns>Returns the action content type.</returns>
        protected override ActionContent GetActionContentType()
        {
            return ActionContent.StaticList;
        }

        /// <summary>
        /// Handle the action object type specific commands.
        /// </summary>
        /// <param name="btnMsg">The button context menu command.</param>
        /// <param name="selectedItems">The selected items.</param>
        /// <param name="currentListView">The current list view.</param>
        /// <returns>True if command is handled else false.</returns>
        protected override bool HandleSpecificCommand(CommandMessage btnMsg, IEnumerable<IDomainObject> selectedItems, ResultsViewControl currentListView)
        {
            int selectedItemCount = 0;

            // Refresh returns true at once, before the selection is looked at, so it works even
            // with nothing selected.
            if (btnMsg.Name.Equals("SC_Refresh", StringComparison.Ordinal))
            {
                return true;
            }

            // Counting happens inside the loop so the checks below can tell an empty selection
            // from a non-empty one.
            foreach (IDomainObject domainObject in selectedItems)
            {
                ++selectedItemCount;
                // Every case below returns during the first pass, so these commands act only on
                // the first selected row.
                switch (btnMsg.Name)
                {
                    case AO_SELECTION_CHANGED:
                        SelectionChanged(domainObject, currentListView);
                        // Open and selection change report false, because they do not alter any
                        // list data.
                        return false;
                    case "OpenRecord":

                        ShowStaticList(domainObject, false);
                        return false;
                    case "OpenRecordInNewWindow":
                        ShowStaticList(domainObject, true);
                        return false;
                    case ActionObjectBaseWorkItem.AO_PROPERTIES_BTN:
                        // Properties, delete and duplicate return their worker's result, which
                        // reports whether the list data changed.
                        return ShowStaticListProperties(domainObject);
                    case ActionObjectBaseWorkItem.AO_DELETE_BTN:
                    case "SC_Delete":
                        return DeleteStaticList(domainObject, currentListView);
                    case ActionObjectBaseWorkItem.AO_DUPLICATE_BTN:
                        return DuplicateStaticList(domainObject);
                }
            }

            // With no rows selected the loop body never runs, so a selection change is turned into
            // SelectionChanged(null), which disables the record buttons.
            if (selectedItemCount == 0 && btnMsg.Name.Equals(AO_SELECTION_CHANGED, StringComparison.Ordinal))
            {
                SelectionChanged(null, currentListView);
                return false;
            }

            // Copy is reached only when the first row's command matched none of the cases above.
            // It copies every selected row, not just the first.
            if (selectedItemCount > 0 && btnMsg.Name.Equals(ActionObjectBaseWorkItem.AO_COPY_OBJECT, StringComparison.Ordinal))
            {
                this.CopyObject(selectedItems);
                return false;
            }

            // Any other command falls through to false.
            return false;
        }

        /// <summary>
        /// Creates the Static List button bar menu items.
        /// </summary>
        /// <returns>A ButtonBar object containing the standard menu tree.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "High value, low risk")]
        protected override ButtonBar CreateButtonBar()
        {
            // The Name set on each button is the key used by SetButtonStatus and
            // GetButtonBarButtonFromCollection elsewhere in this class.
            var buttonBar = new ButtonBar();
            string buttonName = string.Empty;

            buttonName = OPEN_BTN_NAME;
            var openCommand = new CommandMessage("CRMActionObjectsApplication", "OpenRecord");
            openCommand.Properties.Add("Type", "StaticList");
            // Open, properties, delete and refresh start enabled; SelectionChanged adjusts them
            // once a selection is known.
            var primaryButton = ActionObjectBaseWorkItem.CreateButton(buttonName, true, openCommand);
            primaryButton.Name = "_SC_ShowStaticList";
            primaryButton.ImageName = "StaticList";
            // add the show static list in new window button
            var choice = new ButtonBarButtonChoice();
            choice.DisplayName = OPEN_IN_NEW_BTN_NAME;
            // The new-window choice hangs under the primary open button. ContextMenuDisplaying
            // reads this choice's Name and Enabled to show or hide the matching menu item.
            choice.Action = new DordeLix.Iaf.SmartClient.Message.CommandMessage("CRMActionObjectsApplication", "OpenRecordInNewWindow");
            choice.Enabled = true;
            choice.ImageName = "OpenInNewWindow";
            choice.Name = "_SC_ShowStaticListInNewWindow";
            primaryButton.Items.Add(choice);
            buttonBar.Buttons.Add(primaryButton);

            ButtonBarButton button;
            buttonName = DUPLICATE_BTN_NAME;
            // Duplicate uses CreateButtonEx and starts enabled only when the user has insert
            // permission.
            button = ActionObjectBaseWorkItem.CreateButtonEx(buttonName, _userHasInsertPermission, new CommandMessage("CRMActionObjectsApplication", AO_DUPLICATE_BTN));
            button.Name = "_SC_Duplicate";
            buttonBar.Buttons.Add(button);

            buttonName = PROPERTIES_BTN_NAME;
            button = ActionObjectBaseWorkItem.CreateButton(buttonName, true, new CommandMessage("CRMActionObjectsApplication", ActionObjectBaseWorkItem.AO_PROPERTIES_BTN));
            button.Name = "_SC_Properties";
            buttonBar.Buttons.Add(button);

            buttonName = DELETE_BTN_NAME;
            button = ActionObjectBaseWorkItem.CreateButton(buttonName, true, new CommandMessage("CRMActionObjectsApplication", AO_DELETE_BTN));
            button.ImageName = "Delete";
            button.Name = "_SC_Delete";
            buttonBar.Buttons.Add(button);

            // The separator keeps Refresh apart from the record-level buttons above it.
            buttonBar.AddSeparatorButton();

            buttonName = REFRESH_BTN_NAME;
            button = ActionObjectBaseWorkItem.CreateButton(buttonName, true, new CommandMessage("CRMActionObjectsApplication", "SC_Refresh"));
            button.ImageName = "Refresh";
            button.Name = "_SC_Refresh";
            buttonBar.Buttons.Add(button);
            // Button order in the bar follows the Add calls: open, duplicate, properties, delete,
            // separator, refresh.
            return buttonBar;
        }

        /// <summary>
        /// Gets the entity meta data.
        /// </summary>
        /// <param name="metadataCatalog">The metadata catalog.</param>
        /// <returns>Static list Entity metadata.</returns>
        protected override EntityMetadata GetEntityMetaData(MetadataCatalog metadataCatalog)
        {
            // The static-list grid is driven by the "Saved_ListsPivotalInternalUseOnly" entity
            // metadata.
            return metadataCatalog.GetEntityMetadata("Saved_ListsPivotalInternalUseOnly");
        }

        /// <summary>
        /// Modifies the display column properties.
        /// </summary>
        /// <param name="displayColumnList">The display column list.</param>
        /// <param name="actionObjectFilter">The action object filter.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "High value, low risk")]
        protected override void ModifyDisplayColumnProperties(ref DisplayColumnList displayColumnList, ActionObjectsFilter actionObjectFilter)
        {
            // Every column starts visible with percentage width. A column matching none of the
            // rules below is hidden with fixed width 0.
            foreach (DisplayColumn displayColumn in displayColumnList.Columns)
            {
                // Reset for every column so that a column hidden by an earlier filter can reappear
                // under another.
                displayColumn.IsVisible = true;
                displayColumn.WidthOption = DisplayColumn.DisplayColumnWidth.Percentage;

                #region Set the width of the grid view columns

                // The list name column is always shown, with the largest value, 300.
                if (displayColumn.Name.Equals("Saved_List_Name"))
                {
                    // Widths here are values under the Percentage width option.
                    displayColumn.Width = 300;
                }
                else if (displayColumn.Name.Equals("Permissions") && actionObjectFilter != ActionObjectsFilter.My)
                {
                    // Permissions and the creator's name are hidden in the My view. For example,
                    // with filter My the Permissions column reaches the final branch and gets
                    // width 0.
                    displayColumn.Width = 95;
                }
                else if (displayColumn.Name.Equals("Table_Name") && _tableName == null)
                {
                    // The table column appears only when no table is fixed; this test is for null,
                    // while ShowStaticList tests for null or empty.
                    displayColumn.Width = 175;
                }
                else if (displayColumn.Name.Equals("Last_Run_Date") && actionObjectFilter == ActionObjectsFilter.Recent)
                {
                    // Last run date is shown only in the Recent view.
                    displayColumn.Width = 100;
                }
                else if (displayColumn.Name.Equals("CreatedByEmplyeeName") && actionObjectFilter != ActionObjectsFilter.My)
                {
                    displayColumn.Width = 125;
                }
                else if (displayColumn.Name.Equals("Rn_Edit_User"))
                {
                    displayColumn.Width = 125;
                }
                else if (displayColumn.Name.Equals("Rn_Create_Date") || displayColumn.Name.Equals("Rn_Edit_Date"))
                {
                    displayColumn.Width = 100;
                }
                else
                {
                    // Unmatched columns are hidden, set to fixed width and given zero width so
                    // they take no space in the grid.
                    displayColumn.IsVisible = false;
                    displayColumn.WidthOption = DisplayColumn.DisplayColumnWidth.FixedWidth;
                    displayColumn.Width = 0;
                }

                #endregion
            }
        }

        /// <summary>
        /// Sets the up user permissions.
        /// </summary>
        protected override void SetUpUserPermissions()
        {
            // Permissions are taken from the "Saved_Lists" table.
            SetUpUserPermissionsForAOTable("Saved_Lists");
        }

        /// <summary>
        /// Determines whether this instance [can delete selected ao] the specified selected items.
        /// </summary>
        /// <param name="selectedItems">The selected items.</param>
        /// <returns>True-if Ao can be deleted. False-user is not authorized to deleted AO.</returns>
        protected override bool CanDeleteSelectedAO(IEnumerable<IDomainObject> selectedItems)
        {
            // Only the first selected row decides, through the same ownership and permission test
            // that SelectionChanged uses.
            foreach (IDomainObject domainObject in selectedItems)
            {
                return CanDeleteSelectedStaticList(domainObject);
            }

            // With nothing selected, the base class decides.
            return base.CanDeleteSelectedAO(selectedItems);
        }

        /// <summary>
        /// Adds the context menu to grid.
        /// </summary>
        /// <param name="listView">The list view.</param>
        /// <param name="isRecentItems">if set to <c>true</c> [is recent items].</param>
        protected override void AddContextMenuToGrid(ResultsViewControl listView, bool isRecentItems)
        {
            // The order of the Add calls below is the order of the menu items: open in new window,
            // duplicate, properties, delete.
            IList<ContextMenuCommandMessage> messages = new List<ContextMenuCommandMessage>();

            var contextMenuCommandMessage = new ContextMenuCommandMessage(AO_OPEN_IN_NEW_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_OPEN_IN_NEW_BTN));
            messages.Add(contextMenuCommandMessage);

            // The recent-lists grid gets no Duplicate item; ContextMenuDisplaying checks for the
            // key before touching it.
            if (!isRecentItems)
            {
                contextMenuCommandMessage = new ContextMenuCommandMessage(AO_DUPLICATE_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_DUPLICATE_BTN));
                messages.Add(contextMenuCommandMessage);
            }

            contextMenuCommandMessage = new ContextMenuCommandMessage(AO_PROPERTIES_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_PROPERTIES_BTN));
            messages.Add(contextMenuCommandMessage);

            contextMenuCommandMessage = new ContextMenuCommandMessage(AO_DELETE_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_DELETE_BTN));
            messages.Add(contextMenuCommandMessage);

            // The click handler and the displaying handler are wired together with the commands,
            // so each grid built here routes its menu through this class.
            listView.SetCustomSingleDataRowContextMenuCommands(messages, ResultsViewDataRowContextMenuClicked, ContextMenuDisplaying);
            listView.EnableContextMenu = true;
        }
    }
}
