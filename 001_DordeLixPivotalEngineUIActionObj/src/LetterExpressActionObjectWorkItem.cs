/*
 * Drives the Letter Express list module: a button bar, a row context menu and command handling
 * over mail merge records shown in recent, my and all results views. Overrides of the base work
 * item supply strings, buttons, columns, permissions and command dispatch, and
 * HandleSpecificCommand routes commands to per-record helpers that act on the first selected item.
 * Most record helpers read the Mail_Merges_Id attribute, turn it into an Id, and then either build
 * an action for the action service or open a modal dialog. Button states set in SelectionChanged
 * are later mirrored into the context menu by ContextMenuDisplaying, so the button names given in
 * CreateButtonBar must match the names looked up in both places.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.UI.DataTypes.ActionObjects;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Iaf.Ios.UI.Messages;
using DordeLix.Pivotal.Engine.UI.Infrastructure;
using DordeLix.Pivotal.Engine.UI.DataTypes.Navigation;
using DordeLix.Iaf.DomainObjects.Metadata;
using DordeLix.Iaf.DomainObjects;
using DordeLix.Pivotal.CommonControls;
using DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces;
using DordeLix.Pivotal.Engine.UI.Resources;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using DordeLix.Pivotal.Engine.Types.MailMerges;
#endregion                                           

namespace DordeLix.Pivotal.Engine.UI.ActionObjects
{
    ///<summary>
    ///
    /// Work item for the Action Objects module.
    /// 
    /// File Name: LetterExpressActionObjectWorkItem.cs
    /// 
    /// </summary>
    internal class LetterExpressActionObjectWorkItem : ActionObjectBaseWorkItem
    {
        public LetterExpressActionObjectWorkItem()
        {
        }

        #region private methods

        /// <summary>
        /// Syncs the button bar with the current selection. With no record, Refresh stays enabled,
        /// and New stays enabled outside the recent list when insert is allowed. With a record, the
        /// buttons follow permissions, the read-only flag and deletability. The changes are
        /// bracketed by SuspendNotifications and ResumeNotifications, and the early return for a
        /// missing bar comes before the suspend, so the pair stays balanced.
        /// </summary>
        private void SelectionChanged(IDomainObject domainObject, ResultsViewControl currentListView)
        {
            if (this.ButtonBar == null)
            {
                return;
            }

            this.ButtonBar.SuspendNotifications();

            if (domainObject == null)
            {
                SetButtonStatus("_SC_StartMerge", false);
                
                // Creation is refused in the recent list even for users with insert permission;
                // currentListView is only compared once the permission check has passed.
                if ((this._userHasInsertPermission) &&
                    (!currentListView.Equals(this._recentListResultsView)))
                {
                    SetButtonStatus("_SC_New", true);
                }
                else
                {
                    SetButtonStatus("_SC_New", false);
                }

                SetButtonStatus("_SC_Edit", false);
                
                SetButtonStatus("_SC_Duplicate", false);

                SetButtonStatus("_SC_Properties", false);

                SetButtonStatus("_SC_Delete", false);

                SetButtonStatus("_SC_Refresh", true);
            }
            else
            {
                // Without insert permission, New and Duplicate keep their earlier state, which for
                // such users is disabled both by CreateButtonBar and by the empty-selection
                // branch.
                if (_userHasInsertPermission)
                {
                    if (currentListView.Equals(_recentListResultsView))
                    {
                        SetButtonStatus("_SC_New", false);
                        SetButtonStatus("_SC_Duplicate", false);
                    }
                    else
                    {
                        SetButtonStatus("_SC_New", true);
                        SetButtonStatus("_SC_Duplicate", true);
                    }
                }

                // Likewise, without update permission Edit keeps its earlier state.
                if (_userHasUpdatePermission)
                {
                    // Is_ReadOnly is unboxed straight to bool, so the attribute must hold a
                    // boolean; a read-only letter keeps Edit disabled even for users with update
                    // permission.
                    bool isLetterReadOnly = (bool)domainObject.GetAttribute("Is_ReadOnly").Value;
                    SetButtonStatus("_SC_Edit", !isLetterReadOnly);
                }
                
                bool isDeletable = CanDeleteSelectedLE(domainObject);
                SetButtonStatus("_SC_Delete", isDeletable);
                // The main menu Delete item is kept in step with the bar button under the name
                // SC_Delete, which HandleSpecificCommand also routes to DeleteLetterExpress.
                this.AppAddin.EnableMainMenuItem("SC_Delete", isDeletable);

                SetButtonStatus("_SC_StartMerge", true);
                SetButtonStatus("_SC_Properties", true);
            }

            this.ButtonBar.ResumeNotifications();
        }

        /// <summary>
        /// This function determines whether a seleted LE can be deleted or not. A user generated LE can be deleted only by its author.
        /// System generated LE must not be deletabled by anyone.
        /// </summary>
        /// <param name="domainObject"></param>
        /// <returns></returns>
        private bool CanDeleteSelectedLE(IDomainObject domainObject)
        {
            // Delete permission is checked first, so a user without it never reaches the attribute
            // reads below.
            if (!_userHasDeletePermission)
            {
                return false;
            }

            bool deletable = false;

            //Get the Mail_Merges Id
            object valueMailMergeId = domainObject.GetAttribute("Mail_Merges_Id").Value;
            // This Id.Create call sits outside the try block, so a failure here propagates to the
            // caller instead of being logged.
            Id objMailMergeId = Id.Create(valueMailMergeId);

            // Check for a system Letter Express
            if (!ClientUtils.IsSystemId(objMailMergeId))
            {
                try
                {
                    object value = domainObject.GetAttribute("Rn_Create_User").Value;
                    Id objCreateUser = Id.Create(value);

                    // Compare the Current User ID to that of the created user to determine whether the 
                    // user can Delete the LE
                    if (objCreateUser == this.DataAccessService.SystemClient.UserProfile.UserId)
                    {
                        deletable = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while reading or comparing the creator is logged, and
                    // deletable stays false.
                    _log.Error(ResourceLibrary.GetString("Error_UnabletoDelete_LE"), ex);
                }
            }

            return deletable;
        }

        /// <summary>
        /// Builds and runs an action for an existing letter. It resolves the action service, turns
        /// Mail_Merges_Id into an Id, and looks up the mail merge metadata to learn its table. It
        /// then fills an ILetterExpressActionTarget with that table, the record Id and an empty
        /// parameter list. It returns false when the service, the Id or the metadata is missing,
        /// and true once ExecuteAction has been called; it gets no result back from the action
        /// itself.
        /// </summary>
        private bool CreateAndExecuteAction(IDomainObject domainObject, ActionCommand command, ActionTargetWindow targetWindow)
        {
            IActionService actionService = this.Services.Get<IActionService>();

            if (actionService == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_ActionService_NotLoaded"));
                return false;
            }
            
            object value = domainObject.GetAttribute("Mail_Merges_Id").Value;
            Id id = Id.Create(value);

            // A null Id stops here, before any action target is created.
            if (id == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_Invalid_LetterExpress_Id"));
                return false;
            }

            ILetterExpressActionTarget actionTarget = actionService.CreateActionTarget<ILetterExpressActionTarget>();

            SystemMailMerge systemMailMerge;
            UserMailMerge userMailMerge;

            try
            {
                //Check for a system mail merge AO
                if (ClientUtils.IsSystemId(id))
                {
                    // System and user mail merges are separate metadata types, so the Id decides
                    // which GetMetaItem type is requested; both expose the table the merge is
                    // based on. Any lookup failure lands in the catch and returns false.
                    systemMailMerge = this.DataAccessService.SystemClient.UserProfile.GetMetaItem<SystemMailMerge>(id);
                    actionTarget.Table = systemMailMerge.Table.Id;
                }
                else
                {
                    userMailMerge = 
                        this.DataAccessService.SystemClient.UserProfile.GetMetaItem<UserMailMerge>(id);
                    actionTarget.Table = userMailMerge.Table.Id;                     
                }
            }
            catch (Exception ex)
            {
                _log.Error(ResourceLibrary.GetString("Error_FailedtoGet_MailMerge"), ex);
                return false;
            }
            
            actionTarget.RecordId = id;

            actionTarget.ParameterList = new ParameterList();

            // The action gets an empty name and takes its content type from the target; every
            // action built here is marked SaveInHistory.
            IAction action = actionService.CreateAction("", command, actionTarget.ActionContentType, actionTarget);
            action.SaveInHistory = true;
            action.TargetWindow = targetWindow;
            actionService.ExecuteAction(action);

            return true;
        }

        /// <summary>
        /// Opens the letter with the Edit command, either in a new window or in the content area.
        /// The bool from CreateAndExecuteAction is dropped, so callers get no failure signal.
        /// </summary>
        private void ShowLetterExpress(IDomainObject domainObject, bool inNewWindow)
        {
            if (inNewWindow)
            {
                CreateAndExecuteAction(domainObject, ActionCommand.Edit, ActionTargetWindow.NewWindow);
            }
            else
            {
                CreateAndExecuteAction(domainObject, ActionCommand.Edit, ActionTargetWindow.Content);
            }
        }

        private bool EditLetterExpress(IDomainObject domainObject)
        {
            // Unlike ShowLetterExpress, this uses EditOrCreate, always targets the content area,
            // and passes the success flag back to HandleSpecificCommand.
            return CreateAndExecuteAction(domainObject, ActionCommand.EditOrCreate, ActionTargetWindow.Content);
        }

        /// <summary>
        /// Starts the wizard for a new letter. Every path returns false, including one where
        /// ExecuteAction succeeds. Exceptions from any step are logged by the outer catch.
        /// </summary>
        private bool NewLetterExpress()
        {
            try
            {
                IActionService actionService = this.Services.Get<IActionService>();

                if (actionService == null)
                {
                    _log.Error(ResourceLibrary.GetString("Error_ActionService_NotLoaded"));
                    return false;
                }

                ILetterExpressActionTarget actionTarget = actionService.CreateActionTarget<ILetterExpressActionTarget>();

                Table table = null;

                // Get this module context, i.e. Contacts for the Mail Merge wizard context.
                if (!string.IsNullOrEmpty(this.TableName))
                {
                    try
                    {
                        // A failed metadata lookup aborts creation rather than falling back to the
                        // unrestricted wizard; only an empty TableName leads to that wizard.
                        table = this.DataAccessService.SystemClient.UserProfile.GetMetaItem<Table>(this.TableName);
                    }
                    catch (Exception ex)
                    {
                        _log.Error(ResourceLibrary.GetString("Error_GettingTableMetadata"), ex);
                        return false;
                    }
                }

                // If the ID of the module context came back, then pass it in to the wizard.
                // This will create a wizard that is limited to the context of a specific module, i.e. Contacts, where the user
                // can select attributes belonging only to that module for their Mail Merge.
                // A null will return a full wizard with all attributes available to the user based on the UI Element Id.
                if (table != null)
                    actionTarget.Table = table.Id;

                // The parameter list starts empty, as it does for actions on existing letters.
                actionTarget.ParameterList = new ParameterList();

                IAction action = actionService.CreateAction("", ActionCommand.Create, actionTarget.ActionContentType, actionTarget);
                action.SaveInHistory = true;
                action.TargetWindow = ActionTargetWindow.Content;
                actionService.ExecuteAction(action);
            }
            catch (Exception ex)
            {
                _log.Error(ResourceLibrary.GetString("Error_NewLetterExpress"), ex);
            }

            return false;
        }

        /// <summary>
        /// Static, so it can use only static members such as _log. The modal dialog performs the
        /// copy itself. True needs both an OK close and the dialog's own success flag, so a cancel
        /// and a failed copy both return false.
        /// </summary>
        private static bool DuplicateLetterExpress(IDomainObject domainObject)
        {
            object value = domainObject.GetAttribute("Mail_Merges_Id").Value;
            Id id = Id.Create(value);

            if (id == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_Invalid_LetterExpress_Id"));
                return false;
            }

            ActionObjectsDuplicateDialog duplicateDialog =
                new ActionObjectsDuplicateDialog(MetaQueryTarget.LetterExpress, id);
            if (duplicateDialog.ShowDialog() == DialogResult.OK && duplicateDialog.IsDuplicateSucessful)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks for confirmation with Button2 of YesNo as the default, so pressing Enter declines.
        /// On Yes, the delete action runs and the record is removed from all three results views
        /// whatever the action returned. The method returns the action's result, or false when the
        /// user declines.
        /// </summary>
        private bool DeleteLetterExpress(IDomainObject domainObject, ResultsViewControl currentListView)
        {
            bool aoDeleted = false;

            // DeleteConfirmationQuestion is filled by SetSpecificLDStrings, which has to have run
            // before this prompt can show its text.
            DialogResult result = PivotalMessageBox.Show(DeleteConfirmationQuestion,
                                                   MessageBoxButtons.YesNo,
                                                   MessageBoxIcon.Warning,
                                                   MessageBoxDefaultButton.Button2);

            if (result == DialogResult.Yes)
            {
                aoDeleted = CreateAndExecuteAction(domainObject, ActionCommand.Delete, ActionTargetWindow.Content);

                // Remove the LE entry from recent, my, all lists, irrespective of whether this LE is present in all the results views 
                _recentListResultsView.RemoveSelection(domainObject);
                _myListResultsView.RemoveSelection(domainObject);
                _allListResultsView.RemoveSelection(domainObject);
            }

            return aoDeleted;
        }

        /// <summary>
        /// Uses the same Id check as DuplicateLetterExpress and returns true only when the
        /// properties dialog closes with OK and reports the properties saved.
        /// </summary>
        private static bool ShowLetterExpressProperties(IDomainObject domainObject)
        {
            object value = domainObject.GetAttribute("Mail_Merges_Id").Value;
            Id id = Id.Create(value);

            if (id == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_Invalid_LetterExpress_Id"));
                return false;
            }

            ActionObjectPropertiesDialog propertiesForm = 
                new ActionObjectPropertiesDialog(id, MetaQueryTarget.LetterExpress);

            if (propertiesForm.ShowDialog() == DialogResult.OK && propertiesForm.IsPropertiesSaved)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the selected LE(s) from this view to the Clipboard, i.e. shortcuts are added to the
        /// cutom folders.
        /// </summary>
        /// <param name="selectedItems">Selected LE(s)</param>
        private void CopyObject(IEnumerable<IDomainObject> selectedItems)
        {
            // Without the search service nothing is copied and the Clipboard is left untouched.
            ISearchInternalService searchService = this.Services.Get<ISearchInternalService>();
            if (searchService != null)
            {
                // Drop data is built as DocServerTask content, the same type GetActionContentType
                // returns.
                IDataObject data = searchService.CreateDropFileForSelections(selectedItems, ActionContent.DocServerTask);
                if (data != null)
                {
                    // Clear the Clipboard object inorder to start with a clean state
                    Clipboard.Clear();

                    // Add our data to the Clipboard
                    Clipboard.SetDataObject(data);

                    // The cast requires the returned IDataObject to be a DataObject; each file
                    // path in its drop list is then registered through AddShortcutFilePath, in
                    // list order.
                    System.Collections.Specialized.StringCollection fileList = ((DataObject)data).GetFileDropList();
                    foreach (string LeFilePath in fileList)
                    {
                        AddShortcutFilePath(LeFilePath);
                    }
                }
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Handles the Properties, Duplicate and Delete row menu commands by running the matching
        /// helper for each selected row. It then refreshes the result views once if the last helper
        /// returned true. Any exception, including one raised when sender is not a
        /// ResultsViewControl and the as-cast yields null, is logged and ends the handler.
        /// </summary>
        void ResultsViewDataRowContextMenuClicked(object sender, DataRowContextMenuCommandEventArguments eventArgs)
        {
            try
            {
                bool isRefreshRequired = false;

                ResultsViewControl currentListView = sender as ResultsViewControl;

                ContextMenuCommandMessage command = eventArgs.SelectedCommand;

                // Command names outside these three fall through with isRefreshRequired false.
                switch (command.Name)
                {
                    case AO_PROPERTIES_BTN:
                        // For multiple selected rows, isRefreshRequired keeps only the last item's
                        // result. An earlier success followed by a failure therefore skips the
                        // refresh.
                        foreach (IDomainObject domainObject in currentListView.SelectedItems)
                        {
                            isRefreshRequired = ShowLetterExpressProperties(domainObject);
                        }
                        break;
                    case AO_DUPLICATE_BTN:
                        foreach (IDomainObject domainObject in currentListView.SelectedItems)
                        {
                            isRefreshRequired = DuplicateLetterExpress(domainObject);
                        }
                        break;
                    case AO_DELETE_BTN:
                        foreach (IDomainObject domainObject in currentListView.SelectedItems)
                        {
                            isRefreshRequired = DeleteLetterExpress(domainObject, currentListView);
                        }
                        break;
                }

                if (isRefreshRequired)
                {
                    this.RefreshResultViewControls();
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message + "Failed to handle Data Row Context Menu selected.", ex);
                return;
            }
        }

        /// <summary>
        /// Before a row menu opens, shows or hides the Properties, Duplicate and Delete items to
        /// match whether the bar buttons _SC_Properties, _SC_Duplicate and _SC_Delete are enabled.
        /// The menu thus reflects the last SelectionChanged, and a missing button counts as
        /// disabled, which hides its item.
        /// </summary>
        void ContextMenuDisplaying(object sender, ResultsViewControl.ContextMenuDisplayingEventArguments eventArgs)
        {
            // do not modify column header context menu
            if (eventArgs.HeaderRow)
            {
                return;
            }

            ContextMenuStrip gridContextMenuStrip = eventArgs.ContextMenu;
            ButtonBarButton buttonBarButton = null;
            ToolStripItem menuItem = null;
            bool isEnabled = true;
            Dictionary<string, ToolStripMenuItem> menuItemsByCommand = new Dictionary<string, ToolStripMenuItem>();

            // build dictionary of current menu commands
            int menuItemCount = gridContextMenuStrip.Items.Count;
            if (menuItemCount > 0)
            {
                // The foreach casts every item of the strip to ToolStripMenuItem. Only items
                // tagged with a command structure enter the map, keyed by command name, and Add
                // throws on a repeated name.
                foreach (ToolStripMenuItem menuStripItem in gridContextMenuStrip.Items)
                {
                    if (menuStripItem.Tag is ResultsViewControl.ContextMenuCommandMessageTagStructure)
                    {
                        ResultsViewControl.ContextMenuCommandMessageTagStructure cmdMsgStruct =
                             (ResultsViewControl.ContextMenuCommandMessageTagStructure)(menuStripItem.Tag);

                        menuItemsByCommand.Add(cmdMsgStruct.CommandMessage.Name, menuStripItem);
                    }
                }
            }
            else
            {
                // An empty menu has nothing to adjust.
                return;
            }

            //PROPERTIES
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_Properties");
            if (buttonBarButton != null)
            {
                isEnabled = buttonBarButton.Enabled;
            }
            else
            {
                isEnabled = false;
            }
            // Properties and Delete are indexed directly because AddContextMenuToGrid always
            // registers them; the indexer would throw KeyNotFoundException if either were absent.
            menuItem = menuItemsByCommand[AO_PROPERTIES_BTN];
            if (menuItem != null)
            {
                menuItem.Visible = isEnabled;
            }

            //DUPLICATE
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_Duplicate");
            if (buttonBarButton != null)
            {
                isEnabled = buttonBarButton.Enabled;
            }
            else
            {
                isEnabled = false;
            }
            // Duplicate needs the ContainsKey guard because AddContextMenuToGrid leaves it out of
            // the recent list's menu.
            if (menuItemsByCommand.ContainsKey(AO_DUPLICATE_BTN))
            {
                menuItem = menuItemsByCommand[AO_DUPLICATE_BTN];
                if (menuItem != null)
                {
                    menuItem.Visible = isEnabled;
                }
            }

            //DELETE
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_Delete");
            if (buttonBarButton != null)
            {
                isEnabled = buttonBarButton.Enabled;
            }
            else
            {
                isEnabled = false;
            }
            menuItem = menuItemsByCommand[AO_DELETE_BTN];
            if (menuItem != null)
            {
                menuItem.Visible = isEnabled;
            }
        }

        #endregion

        #region Protected Methods

        // This method sets the LD Strings for the LetterExpress OToolbar options
        protected override void SetSpecificLDStrings()
        {
            // These are base work item fields; here they name the open command, the title, the
            // three list names and the display-name column for Letter Express. The delete prompt
            // comes from the localized text service under the LEQuestion key.
            AO_OPEN_BTN = "AO_StartMerge";
            AO_TITLE_DESC = "LetterExpress";
            RECENT_LIST = "RecentLetterExpress";
            MY_LIST = "MyLetterExpress";
            ALL_LIST = "AllLetterExpress";
            NAME_FIELD = "Display_Title";
            DeleteConfirmationQuestion = base.LDService.GetText("SC_ACTIONOBJECTDELETECONFIRMDLG", "LEQuestion");
        }

        /// <summary>
        /// The button Name values set here are the keys that SelectionChanged and
        /// ContextMenuDisplaying look up, so renaming one breaks both. New and Duplicate start
        /// enabled per insert permission and Edit per update permission. The rest start enabled
        /// until the first SelectionChanged.
        /// </summary>
        protected override ButtonBar CreateButtonBar()
        {
            ButtonBar buttonBar = new ButtonBar();

            string btnName = string.Empty;
            ButtonBarButton button = null;

            //Start Mail Merge
            btnName = OPEN_BTN_NAME;
            // Start Mail Merge sends OpenRecord, which HandleSpecificCommand routes to
            // ShowLetterExpress in the content area.
            CommandMessage cmdMsg = new CommandMessage("CRMActionObjectsApplication", "OpenRecord");
            button = CreateButton(btnName, true, cmdMsg);
            button.ImageName = "LetterExpress";
            button.Name = "_SC_StartMerge";
            buttonBar.Buttons.Add(button);

            //New
            btnName = NEW_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", AO_NEW_BTN);
            button = CreateButton(btnName, this._userHasInsertPermission, cmdMsg);
            button.Name = "_SC_New";
            buttonBar.Buttons.Add(button);

            btnName = EDIT_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", AO_EDIT_BTN);
            button = CreateButton(btnName, this._userHasUpdatePermission, cmdMsg);
            button.Name = "_SC_Edit";
            buttonBar.Buttons.Add(button);

            //Duplicate
            btnName = DUPLICATE_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", AO_DUPLICATE_BTN);
            button = CreateButton(btnName, this._userHasInsertPermission, cmdMsg);
            button.Name = "_SC_Duplicate";
            buttonBar.Buttons.Add(button);

            //Properties
            btnName = PROPERTIES_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", AO_PROPERTIES_BTN);
            button = CreateButton(btnName, true, cmdMsg);
            button.Name = "_SC_Properties";
            buttonBar.Buttons.Add(button);

            //Delete
            btnName = DELETE_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", AO_DELETE_BTN);
            button = CreateButton(btnName, true, cmdMsg);
            button.ImageName = "Delete";
            button.Name = "_SC_Delete";
            buttonBar.Buttons.Add(button);

            buttonBar.AddSeparatorButton();

            // Refresh
            btnName = REFRESH_BTN_NAME;
            // Refresh sends SC_Refresh, for which HandleSpecificCommand returns true without
            // reading the selection.
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", "SC_Refresh");
            button = CreateButton(btnName, true, cmdMsg);
            button.ImageName = "Refresh";
            button.Name = "_SC_Refresh";
            buttonBar.Buttons.Add(button);

            return buttonBar;
        }

        protected override EntityMetadata GetEntityMetaData(MetadataCatalog metadataCatalog)
        {
            // Retrieve the entity metadata associated with the entity that we drill into for the record data.
            return metadataCatalog.GetEntityMetadata("Mail_MergesPivotalInternalUseOnly");
        }

        /// <summary>
        /// With the Percentage width option, the widths below are relative values. Columns not matched
        /// are hidden with width 0 and an unspecified width option.
        /// </summary>
        protected override void ModifyDisplayColumnProperties(ref DisplayColumnList displayColumnList,
            ActionObjectsFilter actionObjectFilter)
        {
            // Modify column list here for user visibility 
            foreach (DisplayColumn column in displayColumnList.Columns)
            {
                // Every column is first made visible with a percentage width, and the else branch
                // undoes that for unwanted columns. With the Recent filter and no _tableName,
                // Display_Title 300, Permissions 95, Table_Name 175, Last_Run_Date 100 and
                // CreatedByEmplyeeName 175 are shown, 845 in total. With the My filter and
                // _tableName set, only Display_Title stays visible.
                column.IsVisible = true;
                column.WidthOption = DisplayColumn.DisplayColumnWidth.Percentage;
                // Names are compared with case-sensitive Equals, so they must match the metadata
                // column names exactly.
                if (column.Name.Equals("Display_Title"))
                {
                    column.Width = 300;
                }
                else if (column.Name.Equals("Permissions") && actionObjectFilter != ActionObjectsFilter.My)
                {
                    column.Width = 95;
                }
                else if (column.Name.Equals("Table_Name") && _tableName == null)
                {
                    column.Width = 175;
                }
                else if (column.Name.Equals("Last_Run_Date") && actionObjectFilter == ActionObjectsFilter.Recent)
                {
                    column.Width = 100;
                }
                else if (column.Name.Equals("CreatedByEmplyeeName") && actionObjectFilter != ActionObjectsFilter.My)
                {
                    column.Width = 175;
                }
                else
                {
                    column.IsVisible = false;
                    column.WidthOption = DisplayColumn.DisplayColumnWidth.Unspecified;
                    column.Width = 0;
                }
            }
        }
        
        #region abstract methods to be overriden

        /// <summary>
        /// Dispatches bar and menu commands. New and Refresh are answered before the selection is
        /// read. The other record commands act only on the first selected item, because every case
        /// in the switch returns during the first pass. Commands the switch does not know let the
        /// loop run to the end, which leaves itemCount equal to the number of selected items.
        /// </summary>
        protected override bool HandleSpecificCommand(CommandMessage btnMsg, IEnumerable<IDomainObject> selectedItems, ResultsViewControl currentListView)
        {
            int itemCount = 0;

            // Optimistic submission.
            if (btnMsg.Name.Equals(AO_NEW_BTN, StringComparison.Ordinal))
            {
                // NewLetterExpress returns false on every path, so New always reports false here.
                return NewLetterExpress();
            }
            else if (btnMsg.Name.Equals("SC_Refresh", StringComparison.Ordinal))
            {
                return true;
            }

            // Evaluate on a one-by-one detail-by-detail basis.
            foreach (IDomainObject domainObject in selectedItems)
            {
                itemCount++;
                switch (btnMsg.Name)
                {
                    // A selection change with at least one item updates the buttons for the first
                    // item only.
                    case AO_SELECTION_CHANGED:
                        this.SelectionChanged(domainObject, currentListView);
                        return false;
                    case "OpenRecord":
                        this.ShowLetterExpress(domainObject, false);
                        return false;
                    case AO_EDIT_BTN:
                        return this.EditLetterExpress(domainObject);
                    case AO_DUPLICATE_BTN:
                        return DuplicateLetterExpress(domainObject);
                    case AO_PROPERTIES_BTN:
                        return ShowLetterExpressProperties(domainObject);
                    case AO_DELETE_BTN:
                    case "SC_Delete":
                        return DeleteLetterExpress(domainObject, currentListView);
                }
            }

            // An empty selection change still updates the bar by passing null, which sends
            // SelectionChanged down its no-record branch. Copy works on the whole selection: three
            // rows with AO_COPY_OBJECT pass the loop unmatched, itemCount becomes 3, and all three
            // go to CopyObject.
            if (itemCount == 0 && btnMsg.Name.Equals(AO_SELECTION_CHANGED, StringComparison.Ordinal))
            {
                this.SelectionChanged(null, currentListView);
                return false;
            }
            else if (itemCount > 0 && btnMsg.Name.Equals(AO_COPY_OBJECT, StringComparison.Ordinal))
            {
                CopyObject(selectedItems);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the Mail_Merges_Id of the first selected item, or null when nothing is selected;
        /// the loop exits on its first pass.
        /// </summary>
        protected override object GetSelectedItem(IEnumerable<IDomainObject> selectedItems)
        {
            foreach (IDomainObject domainObject in selectedItems)
            {
                object value = domainObject.GetAttribute("Mail_Merges_Id").Value;
                return value;
            }

            return null;
        }

        protected override ActionContent GetActionContentType()
        {
            // CopyObject uses the same DocServerTask content type for Clipboard drop data.
            return ActionContent.DocServerTask;
        }

        protected override void SetUpUserPermissions()
        {
            // Permissions are set up against the Mail_Merges table, the same table whose Id
            // attribute the helpers read.
            SetUpUserPermissionsForAOTable("Mail_Merges");
        }

        /// <summary>
        /// Only the first selected item is checked with CanDeleteSelectedLE; an empty selection
        /// falls back to the base class decision.
        /// </summary>
        protected override bool CanDeleteSelectedAO(IEnumerable<IDomainObject> selectedItems)
        {
            foreach (IDomainObject domainObject in selectedItems)
            {
                return (CanDeleteSelectedLE(domainObject));
            }
            return base.CanDeleteSelectedAO(selectedItems);
        }

        /// <summary>
        /// Recent lists get Properties and Delete only, while other lists also get Duplicate.
        /// Labels come from the SC_ACTIONOBJECTS text group keyed by each command constant, and the
        /// command name stays that constant, which ResultsViewDataRowContextMenuClicked switches on
        /// and ContextMenuDisplaying looks up.
        /// </summary>
        protected override void AddContextMenuToGrid(ResultsViewControl listView, bool isRecentItems)
        {
            IList<ContextMenuCommandMessage> contextMenuCommands = new List<ContextMenuCommandMessage>(5);

            if (!isRecentItems)
            {
                ContextMenuCommandMessage duplicateLEContextMenu =
                    new ContextMenuCommandMessage(AO_DUPLICATE_BTN,
                                                      base.LDService.GetText("SC_ACTIONOBJECTS",
                                                                             AO_DUPLICATE_BTN));
                contextMenuCommands.Add(duplicateLEContextMenu);
            }

            ContextMenuCommandMessage propertiesLEContextMenu =
                new ContextMenuCommandMessage(AO_PROPERTIES_BTN,
                                                  base.LDService.GetText("SC_ACTIONOBJECTS",
                                                                         AO_PROPERTIES_BTN));
            contextMenuCommands.Add(propertiesLEContextMenu);

            ContextMenuCommandMessage deleteLEContextMenu =
                new ContextMenuCommandMessage(AO_DELETE_BTN,
                                                  base.LDService.GetText("SC_ACTIONOBJECTS", AO_DELETE_BTN));
            contextMenuCommands.Add(deleteLEContextMenu);

            // The commands are registered together with the click handler and the opening handler
            // that adjusts item visibility.
            listView.SetCustomSingleDataRowContextMenuCommands(contextMenuCommands, ResultsViewDataRowContextMenuClicked,
                                                                ContextMenuDisplaying);
            listView.EnableContextMenu = true;
        }
        #endregion
        #endregion
    }

}
