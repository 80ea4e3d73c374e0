/*
 * Runs the workflow list screen of the action-objects area. It builds the toolbar and the row
 * context menu, picks which list columns are shown, and turns the commands they send into calls
 * that run, edit, create, duplicate, delete or show the properties of a stored workflow. Toolbar
 * commands arrive through HandleSpecificCommand and menu clicks through
 * ResultsViewDataRowContextMenuClicked. Both read the User_Workflows_Id attribute of a selected
 * row, turn it into an Id and pass it to the lazily created Workflow data object. Most handlers
 * return a flag telling the caller whether the lists must be reloaded. Button names set in
 * CreateButtonBar are looked up again by SelectionChanged and ContextMenuDisplaying, so the
 * toolbar's enabled state also decides which menu entries are visible.
 */
namespace DordeLix.Pivotal.Engine.UI.ActionObjects
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Windows.Forms;

    using DordeLix.Shared;
    using DordeLix.Iaf.DomainObjects;
    using DordeLix.Iaf.DomainObjects.Metadata;
    using DordeLix.Iaf.Ios.UI;
    using DordeLix.Iaf.Ios.UI.Messages;
    using DordeLix.Iaf.SmartClient.Message;
    using DordeLix.Pivotal.CommonControls;
    using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
    using DordeLix.Pivotal.Engine.Client.Workflow.UserWorkflow;
    using DordeLix.Pivotal.Engine.Client.Workflow.UserWorkflow.Designer;
    using DordeLix.Pivotal.Engine.Diagnostics;
    using DordeLix.Pivotal.Engine.UI.DataTypes.Navigation;
    using DordeLix.Pivotal.Engine.UI.Infrastructure;
    using DordeLix.Pivotal.Engine.UI.ActionObjects.Units.WorkUnits;
    using ResourceLibrary = DordeLix.Pivotal.Engine.UI.Resources.ResourceLibrary;
    using ActionObjectsFilter = DordeLix.Pivotal.Engine.UI.DataTypes.ActionObjects.ActionObjectsFilter;

    /// <summary>
    /// Workflows Work Item.
    /// </summary>
    internal class WorkflowWorkItem : ActionObjectBaseWorkItem
    {
        #region Declarations
        /// <summary>
        /// Command name for running a workflow.
        /// </summary>
        protected const string WF_RUN_BTN = "WF_Run";
        /// <summary>
        /// Backing store for the Workflow property. It stays null until the property is first read,
        /// and after that the same instance serves every later data call of this work item.
        /// </summary>
        private Workflow _workflow;
        #endregion
        #region Properties

        /// <summary>
        /// Gets database object that calls into the data access layer to manage data manipulation.
        /// </summary>
        private Workflow Workflow
        {
            get
            {
                // The data object is created on first use rather than in the constructor, so
                // DataAccessService.SystemClient is only read when a command actually needs the
                // data layer. Later reads reuse the cached object.
                if (_workflow == null)
                {
                    _workflow = new Workflow(DataAccessService.SystemClient);
                }

                return _workflow;
            }
        }
        #endregion

        /// <summary>
        /// Initializes a new instance of WorkflowWorkItem.
        /// </summary>
        public WorkflowWorkItem()
            : base()
        {
        }
        #region Private/Protected methods

        /// <summary>
        /// Updates the Title of the work item.
        /// </summary>
        protected override void UpdateTitle()
        {
            // Looks up the key held in AO_TITLE_DESC, which SetSpecificLDStrings sets to
            // "WorkflowsTitle", so the title text depends on that assignment having been made.
            Title = LDService.GetText("SC_ACTIONOBJECTS", AO_TITLE_DESC);
        }

        /// <summary>
        /// Set specific language dictionary strings to corresponding AO.
        /// </summary>
        protected override void SetSpecificLDStrings()
        {
            // AO_OPEN_BTN is also a context-menu command name. AddContextMenuToGrid builds the
            // Open entry from it, and ResultsViewDataRowContextMenuClicked matches the literal
            // "AO_RunWorkflow", so changing this value means changing that case as well.
            AO_OPEN_BTN = "AO_RunWorkflow";
            AO_OPEN_IN_NEW_BTN = "AO_RunSearchInNewWindow";
            AO_TITLE_DESC = "WorkflowsTitle";

            // These are the list keys for the recent, my and all result lists. NAME_FIELD names
            // the same Rn_Descriptor column that the property readers below use as the workflow's
            // display name.
            RECENT_LIST = "RecentWorkflows";
            MY_LIST = "MyWorkflows";
            ALL_LIST = "AllWorkflows";
            NAME_FIELD = "Rn_Descriptor";

            // The confirmation text is resolved once here and shown later by DeleteWorkflow before
            // each deletion.
            DeleteConfirmationQuestion = LDService.GetText("SC_ACTIONOBJECTDELETECONFIRMDLG", "WorkflowQuestion");
        }

        /// <summary>
        /// Create Button Bar buttons for search. 
        /// </summary>
        /// <returns>Customized button bar</returns>
        protected override ButtonBar CreateButtonBar()
        {
            var buttonBar = new ButtonBar();

            var name = string.Empty;
            ButtonBarButton button = null;
            var commandMessage = new CommandMessage("CRMActionObjectsApplication", "WorkflowEdit");

            // Edit
            name = EDIT_BTN_NAME;
            commandMessage = new CommandMessage("CRMActionObjectsApplication", "OpenRecord");
            // Edit sends "OpenRecord", which HandleSpecificCommand routes to EditWorkflow together
            // with AO_EDIT_BTN. The button starts enabled only when the user holds update
            // permission.
            button = CreateButton(name, _userHasUpdatePermission, commandMessage);
            // Button names such as _SC_Edit are the keys that SelectionChanged and
            // ContextMenuDisplaying use to find these buttons again, so renaming one here must be
            // matched in both places.
            button.Name = "_SC_Edit";
            buttonBar.Buttons.Add(button);

            // Open
            name = OPEN_BTN_NAME;
            // The toolbar Open button sends WF_RUN_BTN, which HandleSpecificCommand passes to
            // RunWorkflow, so opening a workflow from the toolbar runs it.
            commandMessage = new CommandMessage("CRMActionObjectsApplication", WF_RUN_BTN);
            button = CreateButton(name, true, commandMessage);
            button.Name = "_SC_OpenItem";
            buttonBar.Buttons.Add(button);

            // New
            name = NEW_BTN_NAME;
            commandMessage = new CommandMessage("CRMActionObjectsApplication", AO_NEW_BTN);
            // New depends on insert permission. Its command is handled before any selection is
            // examined, so it works with no row selected.
            button = CreateButtonEx(name, _userHasInsertPermission, commandMessage);
            button.Name = "_SC_New";
            buttonBar.Buttons.Add(button);

            // Duplicate
            name = DUPLICATE_BTN_NAME;
            commandMessage = new CommandMessage("CRMActionObjectsApplication", AO_DUPLICATE_BTN);
            // Duplicate also depends on insert permission, since a successful duplicate adds a new
            // workflow.
            button = CreateButton(name, _userHasInsertPermission, commandMessage);
            button.Name = "_SC_Duplicate";
            buttonBar.Buttons.Add(button);

            // Properties
            name = PROPERTIES_BTN_NAME;
            commandMessage = new CommandMessage("CRMActionObjectsApplication", AO_PROPERTIES_BTN);
            button = CreateButton(name, true, commandMessage);
            button.Name = "_SC_Properties";
            buttonBar.Buttons.Add(button);

            // Delete
            name = DELETE_BTN_NAME;
            commandMessage = new CommandMessage("CRMActionObjectsApplication", AO_DELETE_BTN);
            // Delete depends on delete permission. SelectionChanged later recomputes this state
            // from the same flag whenever the selection changes.
            button = CreateButton(name, _userHasDeletePermission, commandMessage);
            button.ImageName = "Delete";
            button.Name = "_SC_Delete";
            buttonBar.Buttons.Add(button);

            buttonBar.AddSeparatorButton();

            // Refresh
            name = REFRESH_BTN_NAME;
            // HandleSpecificCommand answers SC_Refresh with true, which asks the caller to reload
            // the lists.
            commandMessage = new CommandMessage("CRMActionObjectsApplication", "SC_Refresh");
            button = CreateButton(name, true, commandMessage);
            button.ImageName = "Refresh";
            button.Name = "_SC_Refresh";
            buttonBar.Buttons.Add(button);

            return buttonBar;
        }

        /// <summary>
        /// Gets the entity meta data.
        /// </summary>
        /// <param name="metadataCatalog">catalog for the metadata.</param>
        /// <returns>EntityMetaData object</returns>
        protected override EntityMetadata GetEntityMetaData(MetadataCatalog metadataCatalog)
        {
            // The list columns come from this entity's metadata. ModifyDisplayColumnProperties
            // then decides which of them are shown.
            return metadataCatalog.GetEntityMetadata("User_WorkflowsPivotalInternalUseOnly");
        }

        /// <summary>
        /// Modify display column properties.
        /// </summary>
        /// <param name="displayColumnList">display list</param>
        /// <param name="actionObjectFilter">recent, my or all</param>
        protected override void ModifyDisplayColumnProperties(ref DisplayColumnList displayColumnList, ActionObjectsFilter actionObjectFilter)
        {
            // Each column is first made visible with a percentage width. It then either receives a
            // set width or is hidden by the final branch.
            foreach (DisplayColumn displayColumn in displayColumnList.Columns)
            {
                displayColumn.IsVisible = true;
                displayColumn.WidthOption = DisplayColumn.DisplayColumnWidth.Percentage;

                // Up to six columns stay visible: Rn_Descriptor and Comments get 250, while the
                // editor name and both date columns get 125. CreatedByEmployeeName also gets 125,
                // except under the My filter. With ActionObjectsFilter.My the creator test fails,
                // no later test matches, and that column drops into the hidden branch.
                if (displayColumn.Name.Equals("Rn_Descriptor"))
                {
                    displayColumn.Width = 250;
                }
                else if (displayColumn.Name.Equals("Comments"))
                {
                    displayColumn.Width = 250;
                }
                else if (displayColumn.Name.Equals("CreatedByEmployeeName") && (actionObjectFilter != ActionObjectsFilter.My))
                {
                    displayColumn.Width = 125;
                }
                else if (displayColumn.Name.Equals("EditedByEmployeeName"))
                {
                    displayColumn.Width = 125;
                }
                else if (displayColumn.Name.Equals("Rn_Create_Date") || displayColumn.Name.Equals("Rn_Edit_Date"))
                {
                    displayColumn.Width = 125;
                }
                else
                {
                    // Any other column, including the creator under the My filter, is hidden with
                    // a fixed width of zero so it takes no space in the grid.
                    displayColumn.IsVisible = false;
                    displayColumn.WidthOption = DisplayColumn.DisplayColumnWidth.FixedWidth;
                    displayColumn.Width = 0;
                }
            }
        }

        /// <summary>
        /// Shows the workflow designer.
        /// </summary>
        /// <param name="workflowId">workflow Id</param>
        /// <param name="title">window title</param>
        /// <param name="xaml">workflow xaml definition</param>
        /// <param name="workflowName">workflow name</param>
        /// <param name="description">Description string</param>
        /// <returns>always false</returns>
        public bool ShowWorkflowDesigner(Id workflowId, string title, string xaml, string workflowName, string description)
        {
            // The help location stays empty when the WorkflowHelp section or its @url property is
            // absent, and the designer then receives an empty string.
            string helpHostUrl = string.Empty;
            IEnvSection pivotalCRM = IafMgr.ThreadEnvironment.GetSectionIf("PivotalCRM/WorkflowHelp");
            if (pivotalCRM != null)
            {
                string url = string.Empty;
                // GetPropertyIf is given the empty string as its fallback, so a missing attribute
                // leaves url empty and the path is not built.
                url = pivotalCRM.GetPropertyIf("@url", url);
                if (!string.IsNullOrEmpty(url))
                {
                    // The help path is resolved against the entry assembly's folder. CodeBase is
                    // converted to a local file path, its directory is taken, and url is appended
                    // with Path.Combine. A rooted url makes Path.Combine return the url on its
                    // own.
                    helpHostUrl = Path.Combine(Path.GetDirectoryName(IosFile.ToLocalPath(System.Reflection.Assembly.GetEntryAssembly().GetName().CodeBase)), url);
                }
            }

            // The result of GetInstance is not used, and this method returns false whatever
            // happens in the designer.
            DesignerWindow.GetInstance(workflowId, title, xaml, workflowName, description, helpHostUrl);
            return false;
        }

        /// <summary>
        /// Handles AO specific commands, return true if workspace needs to be refreshed, false otherwise.
        /// </summary>
        /// <param name="btnMsg">Command Message</param>
        /// <param name="selectedItems">Selected Iaf.Core.Data.IDomainObject</param>
        /// <param name="currentListView">Current ResultsViewControl</param>
        /// <returns>true if workspace needs to be refreshed, false otherwise</returns>
        protected override bool HandleSpecificCommand(CommandMessage btnMsg, System.Collections.Generic.IEnumerable<IDomainObject> selectedItems, ResultsViewControl currentListView)
        {
            // Counts the rows the loop visits. It stays zero only when selectedItems is empty,
            // which is the case the check after the loop depends on.
            var selectedItemsCounter = 0;

            // Indicates that 'New' toolbar button was selected
            if (btnMsg.Name.Equals(AO_NEW_BTN, StringComparison.Ordinal))
            {
                // New ignores the selection entirely and returns false, so opening the designer
                // does not trigger a list reload.
                return NewWorkflow();
            }

            // Indicates that 'Refresh' toolbar button was selected
            if (btnMsg.Name.Equals("SC_Refresh", StringComparison.Ordinal))
            {
                return true;
            }

            // Every case returns, so only the first selected row is acted on. An unrecognised
            // command hits default, keeps looping through the remaining rows and ends at the final
            // false.
            foreach (var domainObject in selectedItems)
            {
                selectedItemsCounter++;
                switch (btnMsg.Name)
                {
                    case AO_SELECTION_CHANGED:
                        SelectionChanged(domainObject, currentListView);
                        return false;
                    case WF_RUN_BTN:
                        return RunWorkflow(domainObject);
                    case "OpenRecord":
                    case AO_EDIT_BTN:
                        // Without update permission Edit is refused quietly and returns false, so
                        // the list is not reloaded.
                        if (_userHasUpdatePermission)
                        {
                            return EditWorkflow(domainObject);
                        }

                        return false;
                    case AO_DUPLICATE_BTN:
                        return DuplicateWorkflow(domainObject);
                    case AO_PROPERTIES_BTN:
                        return ShowWorkflowProperties(domainObject);
                    case AO_DELETE_BTN:
                    case "SC_Delete":
                        // SC_Delete, the main-menu command that SelectionChanged enables, reaches
                        // the same delete path as the toolbar button.
                        return DeleteWorkflow(domainObject, currentListView);
                    default:
                        break;
                }
            }

            // With nothing selected the loop body never runs. A selection-change message is
            // therefore handled here by passing null, which switches the toolbar to its
            // no-selection state.
            if ((selectedItemsCounter == 0) && (btnMsg.Name.Equals(AO_SELECTION_CHANGED, StringComparison.Ordinal)))
            {
                SelectionChanged(null, currentListView);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Launches the designer for a new workflow.
        /// </summary>
        /// <returns>always false</returns>
        private bool NewWorkflow()
        {
            // A new workflow opens the designer with no Id, an empty definition and an empty name
            // and description, titled from the NewWorkflow text.
            var title = LDService.GetText("SC_WORKFLOW", "NewWorkflow");
            var xaml = string.Empty;
            ShowWorkflowDesigner(null, title, xaml, string.Empty, string.Empty);
            return false;
        }

        /// <summary>
        /// Edit workflow and return true if workflow was edited or could not be loaded, false otherwise.
        /// </summary>
        /// <param name="dObj">DomainObject to edit workflow</param>
        /// <returns>true if workflow was edited or could not be loaded, false otherwise</returns>
        private bool EditWorkflow(IDomainObject dObj)
        {
            string description = string.Empty;
            string name = string.Empty;
            string title = string.Empty;

            // The row's User_Workflows_Id attribute is the key for every later data call. When
            // Id.Create returns null, the row is treated as invalid and the problem is only
            // logged.
            object workflowPropValue = dObj.GetAttribute("User_Workflows_Id").Value;
            Id workflowId = Id.Create(workflowPropValue);
            if (workflowId == null)
            {
                string errMessage = ResourceLibrary.GetString("Error_InvalidSmartClientWorkflow_Id");
                _log.Error(errMessage);
                return false;
            }

            // Only the first row is read. Title, description and name stay empty strings when the
            // properties query returns no table or no rows.
            DataTable workflowProperties = Workflow.GetWorkflowProperties(workflowId);
            if ((workflowProperties != null) && (workflowProperties.Rows != null) && workflowProperties.Rows.Count > 0)
            {
                DataRow workflowRow = workflowProperties.Rows[0];
                title = workflowRow["Rn_Descriptor"].ToString();
                description = workflowRow["Comments"].ToString();
                name = workflowRow["Name"].ToString();
            }

            // The stored definition is a compressed byte array, and it is unpacked to XAML text
            // before the designer receives it.
            string xaml = ClientUtils.ConvertCompressedByteArrayToString(Workflow.LoadWorkflowDefinition(workflowId));
            if (string.IsNullOrEmpty(xaml))
            {
                PivotalMessageBox.Show(LDService.GetText("SC_WORKFLOW", "Error_InvalidName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                // An empty definition is reported to the user and answered with true so the caller
                // reloads the lists.
                return true;
            }

            // Saving happens only when ShowWorkflowDesigner returns true. The XAML is then
            // compressed back to bytes, and ModifyWorkflow's result becomes the refresh flag.
            if (ShowWorkflowDesigner(workflowId, title, xaml, name, description))
            {
                var xamlBytes = ClientUtils.ConvertStringToCompressedByteArray(xaml);
                return Workflow.ModifyWorkflow(workflowId, title, description, xamlBytes);
            }

            // Workflow was not modified, return false
            return false;
        }

        /// <summary>
        /// Gets selected AO item.
        /// </summary>
        /// <param name="selectedItems">Current selected items</param>
        /// <returns>Current APO</returns>
        protected override object GetSelectedItem(IEnumerable<IDomainObject> selectedItems)
        {
            // Returns the Id of the first selected row and stops there. An empty selection gives
            // null.
            foreach (var selectedItem in selectedItems)
            {
                var workflowPropValue = ((DomainObjectAttribute)selectedItem.GetAttribute("User_Workflows_Id")).Value;
                // When Id.Create cannot produce an Id, the null it returns is passed back
                // unchanged.
                var workflowId = Id.Create(workflowPropValue);
                return workflowId;
            }

            return null;
        }

        /// <summary>
        /// Gets the type of AO.
        /// </summary>
        /// <returns>Return the enum Instance</returns>
        protected override ActionContent GetActionContentType()
        {
            // Reports ActionContent.Instance, the same content kind that CopyObject passes to
            // CreateDropFileForSelections.
            return ActionContent.Instance;
        }

        /// <summary>
        /// Sets up user permission to AO tables.
        /// </summary>
        protected override void SetUpUserPermissions()
        {
            // Permission checks use the User_Workflows table, while the lists read the
            // User_WorkflowsPivotalInternalUseOnly entity.
            SetUpUserPermissionsForAOTable("User_Workflows");
        }

        /// <summary>
        /// Determines whether user can delete the selected action object.
        /// </summary>
        /// <param name="selectedItems">Selected item</param>
        /// <returns>Boolean result</returns>
        protected override bool CanDeleteSelectedAO(System.Collections.Generic.IEnumerable<IDomainObject> selectedItems)
        {
            // Only the first selected row is checked, and for workflows the answer depends on
            // delete permission alone. An empty selection falls through to the base class rule.
            foreach (var domainObject in selectedItems)
            {
                // only check the first one
                return CanDeleteSelectedWorkflow(domainObject);
            }

            return base.CanDeleteSelectedAO(selectedItems);
        }

        /// <summary>
        /// Adds commands to the data grid pop up menu.
        /// </summary>
        /// <param name="listView">Results view control.</param>
        /// <param name="isRecentItems">Bool to determine which control is the sender</param>
        protected override void AddContextMenuToGrid(ResultsViewControl listView, bool isRecentItems)
        {
            // Entries are built in toolbar order. The command names are the same constants that
            // ResultsViewDataRowContextMenuClicked switches on and ContextMenuDisplaying looks up.
            IList<ContextMenuCommandMessage> commands = new List<ContextMenuCommandMessage>();

            // Edit
            var editCommand = new ContextMenuCommandMessage(AO_EDIT_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_EDIT_BTN));
            commands.Add(editCommand);

            // Open
            var openCommand = new ContextMenuCommandMessage(AO_OPEN_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_OPEN_BTN));
            commands.Add(openCommand);

            // Duplicate
            if (!isRecentItems)
            {
                // Duplicate is left out of the recent list's menu, which is why
                // ContextMenuDisplaying checks for its key before reading it.
                var duplicateCommand = new ContextMenuCommandMessage(AO_DUPLICATE_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_DUPLICATE_BTN));
                commands.Add(duplicateCommand);
            }

            // Properties
            var propertiesCommand = new ContextMenuCommandMessage(AO_PROPERTIES_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_PROPERTIES_BTN));
            commands.Add(propertiesCommand);

            // Delete
            var deleteCommand = new ContextMenuCommandMessage(AO_DELETE_BTN, LDService.GetText("SC_ACTIONOBJECTS", AO_DELETE_BTN));
            commands.Add(deleteCommand);

            // Registers the click handler and the before-show handler for single data rows.
            // EnableContextMenu is switched on after the commands and handlers are in place.
            listView.SetCustomSingleDataRowContextMenuCommands(commands, ResultsViewDataRowContextMenuClicked, ContextMenuDisplaying);
            listView.EnableContextMenu = true;
        }

        /// <summary>
        /// Handles custom context menu command.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="eventArgs">DataRowContextMenuCommandEventArguments object</param>
        private void ResultsViewDataRowContextMenuClicked(object sender, DataRowContextMenuCommandEventArguments eventArgs)
        {
            try
            {
                var commandMessage = eventArgs.SelectedCommand;

                // The sender is taken as the results view whose row was clicked, and its
                // SelectedItems drive every loop below.
                var myResultView = sender as ResultsViewControl;

                // Each loop overwrites this flag, so the refresh decision comes from the last
                // selected row. With two rows where the first returns true and the second false,
                // no refresh happens.
                var needRefreshResultView = false;

                switch (commandMessage.Name)
                {
                    // This literal matches the AO_OPEN_BTN value set in SetSpecificLDStrings,
                    // which is the name given to the Open menu entry.
                    case "AO_RunWorkflow":
                        foreach (var domainObject in myResultView.SelectedItems)
                        {
                            needRefreshResultView = RunWorkflow(domainObject);
                        }

                        break;

                    // Whether this entry can be reached depends on ContextMenuDisplaying, which
                    // hides it when the toolbar's Edit button is disabled.
                    case AO_EDIT_BTN:
                        foreach (var domainObject in myResultView.SelectedItems)
                        {
                            needRefreshResultView = EditWorkflow(domainObject);
                        }

                        break;

                    case AO_PROPERTIES_BTN:
                        foreach (var domainObject in myResultView.SelectedItems)
                        {
                            needRefreshResultView = ShowWorkflowProperties(domainObject);
                        }

                        break;

                    case AO_DUPLICATE_BTN:
                        foreach (var domainObject in myResultView.SelectedItems)
                        {
                            needRefreshResultView = DuplicateWorkflow(domainObject);
                        }

                        break;

                    case AO_DELETE_BTN:
                        foreach (var domainObject in myResultView.SelectedItems)
                        {
                            needRefreshResultView = DeleteWorkflow(domainObject, myResultView);
                        }

                        break;
                }

                if (needRefreshResultView)
                {
                    // One refresh covers the whole batch, after all rows have been processed.
                    RefreshResultViewControls();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the handlers is caught and logged, with its message placed in
                // front of the fixed text, so it does not propagate out of the click handler.
                _log.Error(ex.Message + "Failed to handle Data Row Context Menu selected.", ex);
            }
        }

        /// <summary>
        /// Activates/deactivates context menu commands.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="eventArguments">ContextMenuDisplayingEventArgs object</param>
        private void ContextMenuDisplaying(object sender, ResultsViewControl.ContextMenuDisplayingEventArguments eventArguments)
        {
            // Don't do anything if the header menu is being shown
            if (eventArguments.HeaderRow)
            {
                // Header-row menus are left unchanged.
                return;
            }

            var gridContextMenuStrip = eventArguments.ContextMenu;

            ButtonBarButton btnDefinition = null;
            ToolStripItem menu = null;
            var isEnabled = true;

            var menuItemsByCommand = new Dictionary<string, ToolStripMenuItem>();

            // An empty menu has nothing to adjust, so the method returns in the else branch.
            int itemCount = gridContextMenuStrip.Items.Count;
            if (itemCount > 0)
            {
                // Each item is read as a ToolStripMenuItem, so the menu is expected to hold only
                // such items. Only items whose Tag carries a command structure are indexed by
                // command name, and two items with the same name would make Add throw.
                foreach (ToolStripMenuItem menuItem in gridContextMenuStrip.Items)
                {
                    if (menuItem.Tag is ResultsViewControl.ContextMenuCommandMessageTagStructure)
                    {
                        var dataStructure = (ResultsViewControl.ContextMenuCommandMessageTagStructure)menuItem.Tag;
                        menuItemsByCommand.Add(dataStructure.CommandMessage.Name, menuItem);
                    }
                }
            }
            else
            {
                return;
            }

            // "Edit" context menu command
            btnDefinition = GetButtonBarButtonFromCollection("_SC_Edit");
            // A menu entry is visible only when the matching toolbar button exists and is enabled.
            // This way the toolbar state kept by SelectionChanged also drives the menu.
            isEnabled = btnDefinition == null ? false : btnDefinition.Enabled;
            // Edit, Open, Properties and Delete are read with the indexer, so these entries must
            // exist in the menu. AddContextMenuToGrid adds all four unconditionally.
            menu = menuItemsByCommand[AO_EDIT_BTN];
            if (menu != null)
            {
                menu.Visible = isEnabled;
            }

            // "Open" context menu command
            btnDefinition = GetButtonBarButtonFromCollection("_SC_OpenItem");
            isEnabled = btnDefinition == null ? false : btnDefinition.Enabled;
            menu = menuItemsByCommand[AO_OPEN_BTN];
            if (menu != null)
            {
                menu.Visible = isEnabled;
            }

            // "Properties" context menu command
            btnDefinition = GetButtonBarButtonFromCollection("_SC_Properties");
            isEnabled = btnDefinition == null ? false : btnDefinition.Enabled;
            menu = menuItemsByCommand[AO_PROPERTIES_BTN];
            if (menu != null)
            {
                menu.Visible = isEnabled;
            }

            // "Duplicate" context menu command
            btnDefinition = GetButtonBarButtonFromCollection("_SC_Duplicate");
            isEnabled = btnDefinition == null ? false : btnDefinition.Enabled;
            // Duplicate is missing from the recent list's menu, so its key is checked before it is
            // read.
            if (menuItemsByCommand.ContainsKey(AO_DUPLICATE_BTN))
            {
                menu = menuItemsByCommand[AO_DUPLICATE_BTN];
                if (menu != null)
                {
                    menu.Visible = isEnabled;
                }
            }

            // "Delete" context menu command
            btnDefinition = GetButtonBarButtonFromCollection("_SC_Delete");
            isEnabled = btnDefinition == null ? false : btnDefinition.Enabled;
            menu = menuItemsByCommand[AO_DELETE_BTN];
            if (menu != null)
            {
                menu.Visible = isEnabled;
            }
        }

        /// <summary>
        /// Deletes workflow and return true if Workflow was deleted, false otherwise.
        /// </summary>
        /// <param name="domainObject">DomainObject to delete search</param>
        /// <param name="currentListView">Current ResultsViewControl</param>
        /// <returns>true if Workflow was deleted, false otherwise</returns>
        private bool DeleteWorkflow(IDomainObject domainObject, ResultsViewControl currentListView)
        {
            // The confirmation defaults to the second button, No, so pressing Enter cancels the
            // delete.
            var result = PivotalMessageBox.Show(DeleteConfirmationQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes)
            {
                try
                {
                    ProfilerService profilerService = DataAccessService.SystemClient.ProfilerService;
                    // A profiler operation named Delete Workflow is opened only when none is
                    // already active. Otherwise the using statement receives null, which C#
                    // allows, and nothing is disposed.
                    using (profilerService.HasActiveOperation ? null : profilerService.CreateOperation("Delete Workflow"))
                    {
                        object workflowPropValue = ((DomainObjectAttribute)domainObject.GetAttribute("User_Workflows_Id")).Value;
                        Id workflowId = Id.Create(workflowPropValue);
                        // An unusable Id is logged and ends the delete with false.
                        if (workflowId == null)
                        {
                            string errMessage = ResourceLibrary.GetString("Error_InvalidSmartClientWorkflow_Id");
                            _log.Error(errMessage);
                            return false;
                        }
                        else if (Workflow.DeleteWorkflow(workflowId) == false)
                        {
                            // A failed delete is shown to the user and then falls through to the
                            // final false, so the lists are not reloaded.
                            PivotalMessageBox.Show(LDService.GetText("SC_WORKFLOW", "Error_InvalidName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            // The row is removed from the selections of the my and all lists, and
                            // the recent list is left as it is. Returning true then triggers a
                            // reload.
                            _myListResultsView.RemoveSelection(domainObject);
                            _allListResultsView.RemoveSelection(domainObject);
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the lookup or the delete are logged, and the method then
                    // returns false.
                    _log.Error(ex.Message, ex);
                }
            }

            return false;
        }

        /// <summary>
        /// Performs work on selection change.
        /// </summary>
        /// <param name="domainObject">IDomainObject result</param>
        /// <param name="currentListView">Current ResultsViewControl</param>
        private void SelectionChanged(IDomainObject domainObject, ResultsViewControl currentListView)
        {
            // Without a toolbar there is nothing to update.
            if (ButtonBar == null)
            {
                return;
            }

            // Stop Notification events
            ButtonBar.SuspendNotifications();
            // Button changes are made while notifications are suspended and are released together
            // at the end. With no selection every record command is turned off and only Refresh
            // stays on. New comes back when the user may insert and the current list is not the
            // recent list.
            if (domainObject == null)
            {
                SetButtonStatus("_SC_Edit", false);
                SetButtonStatus("_SC_OpenItem", false);
                SetButtonStatus("_SC_New", false);
                SetButtonStatus("_SC_Duplicate", false);
                SetButtonStatus("_SC_Properties", false);
                SetButtonStatus("_SC_Delete", false);
                SetButtonStatus("_SC_Refresh", true);

                // Turn on New unless the current list is Recents
                if (_userHasInsertPermission && !currentListView.Equals(_recentListResultsView))
                {
                    SetButtonStatus("_SC_New", true);
                }
            }
            else
            {
                // Turn Off New button if the current selection is Recents
                if (_userHasInsertPermission)
                {
                    // On the recent list New and Duplicate are turned off, and on the other lists
                    // both are turned on. Without insert permission neither state is changed here.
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

                // since we always know a workflow is selected
                // turn on Edit when User has Update Permission
                SetButtonStatus("_SC_Edit", _userHasUpdatePermission);
                // Delete follows the permission flag both on the toolbar and in the main menu,
                // where SC_Delete is also a command HandleSpecificCommand accepts.
                SetButtonStatus("_SC_Delete", _userHasDeletePermission);
                AppAddin.EnableMainMenuItem("SC_Delete", _userHasDeletePermission);

                // turn on open,properties
                SetButtonStatus("_SC_OpenItem", true);
                // Open and Properties need no permission, which matches how CreateButtonBar
                // enables them.
                SetButtonStatus("_SC_Properties", true);
            }

            // Resume Notification events
            ButtonBar.ResumeNotifications();
        }

        /// <summary>
        /// Determines whether user can delete workflow and returns appropriate value.
        /// </summary>
        /// <param name="domainObject">DomainObject to delete search</param>
        /// <returns>true/false boolean value</returns>
        private bool CanDeleteSelectedWorkflow(IDomainObject domainObject)
        {
            // The domainObject is not inspected; the answer is the delete permission flag alone.
            if (_userHasDeletePermission == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies selected objects.
        /// </summary>
        /// <param name="selectedItems">Selected items</param>
        private void CopyObject(System.Collections.Generic.IEnumerable<IDomainObject> selectedItems)
        {
            // Nothing happens when the search service is absent or when it produces no data
            // object.
            if (SearchInternalService != null)
            {
                var dataObject = SearchInternalService.CreateDropFileForSelections(selectedItems, ActionContent.Instance);
                if (dataObject != null)
                {
                    // The clipboard is cleared before the new data object is placed on it. The
                    // object is cast to DataObject, so it must be one, and each file in its drop
                    // list is recorded as a shortcut path.
                    Clipboard.Clear();
                    Clipboard.SetDataObject(dataObject);
                    var fileNames = ((DataObject)dataObject).GetFileDropList();
                    foreach (var fileName in fileNames)
                    {
                        AddShortcutFilePath(fileName);
                    }
                }
            }
        }

        /// <summary>
        /// Duplicate the workflow and return true if workflow is duplicated, false otherwise.
        /// </summary>
        /// <param name="domainObject">DomainObject to duplicate workflow</param>
        /// <returns>true if workflow is duplicated, false otherwise</returns>
        private bool DuplicateWorkflow(IDomainObject domainObject)
        {
            string description = string.Empty;
            string name = string.Empty;

            object workflowPropValue = ((DomainObjectAttribute)domainObject.GetAttribute("User_Workflows_Id")).Value;
            Id workflowId = Id.Create(workflowPropValue);
            if (workflowId != null)
            {
                DataTable workflowProperties = Workflow.GetWorkflowProperties(workflowId);
                if ((workflowProperties != null) && (workflowProperties.Rows != null) && workflowProperties.Rows.Count > 0)
                {
                    DataRow workflowRow = workflowProperties.Rows[0];
                    name = workflowRow["Rn_Descriptor"].ToString();
                    description = workflowRow["Comments"].ToString();

                    // The proposed name is the localized prefix followed by the current
                    // descriptor. For example, the prefix "Copy of " and the descriptor "Leads"
                    // give "Copy of Leads".
                    string defaultWorkflowName = LDService.GetText("SC_ACTIONOBJECTDUPLICATEDLG", "PrefixForDuplicateName") + name;
                    // The properties dialog is reused with the source Id and the proposed name,
                    // then given the duplicate dialog's title.
                    WorkflowProperties worflowProperties = new WorkflowProperties(workflowId, defaultWorkflowName, description);
                    worflowProperties.Name = defaultWorkflowName;
                    worflowProperties.Text = LDService.GetText("SC_ACTIONOBJECTDUPLICATEDLG", "Title");
                    // True is returned only when the user confirms and the dialog reports a
                    // successful duplicate. Cancelling or an unsuccessful duplicate ends in false.
                    if (worflowProperties.ShowDialog() == DialogResult.OK)
                    {
                        if (worflowProperties.IsDuplicateSucessful)
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    PivotalMessageBox.Show(LDService.GetText("SC_WORKFLOW", "Error_InvalidName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Missing properties are reported and answered with true so the lists reload,
                    // as in EditWorkflow.
                    return true;
                }
            }
            else
            {
                // An unusable Id is only logged, and the method returns false.
                string errMessage = ResourceLibrary.GetString("Error_InvalidSmartClientWorkflow_Id");
                _log.Error(errMessage);
            }

            return false;
        }

        /// <summary>
        /// Runs the workflow and return true if the workflow could not be loaded, false otherwise.
        /// </summary>
        /// <param name="domainObject">DomainObject to run workflow</param>
        /// <returns>true if the workflow could not be loaded, false otherwise</returns>
        private bool RunWorkflow(IDomainObject domainObject)
        {
            string xaml = string.Empty;

            object workflowPropValue = ((DomainObjectAttribute)domainObject.GetAttribute("User_Workflows_Id")).Value;
            Id workflowId = Id.Create(workflowPropValue);
            // The Id from the row is used directly to load the compressed definition, which is
            // then unpacked to XAML text.
            xaml = ClientUtils.ConvertCompressedByteArrayToString(Workflow.LoadWorkflowDefinition(workflowId));
            if (string.IsNullOrEmpty(xaml))
            {
                PivotalMessageBox.Show(LDService.GetText("SC_WORKFLOW", "Error_InvalidName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                // An empty definition is shown as an error and returns true so the caller reloads
                // the lists.
                return true;
            }

            // The XAML text itself is handed to the runtime. After the run the method returns
            // false, so no reload is requested.
            WorkflowRuntime.RunWorkflow(xaml);

            return false;
        }

        /// <summary>
        /// Shows workflow properties and returns true if Name/Description attributes were changed, false otherwise.
        /// </summary>
        /// <param name="domainObject">DomainObject to show workflow properties</param>
        /// <returns>true if Name/Description attributes were changed, false otherwise</returns>
        private bool ShowWorkflowProperties(IDomainObject domainObject)
        {
            string description = string.Empty;
            string name = string.Empty;

            object workflowPropValue = ((DomainObjectAttribute)domainObject.GetAttribute("User_Workflows_Id")).Value;
            Id workflowId = Id.Create(workflowPropValue);
            if (workflowId == null)
            {
                // An unusable Id is logged and ends the method with false.
                string errMessage = ResourceLibrary.GetString("Error_InvalidSmartClientWorkflow_Id");
                _log.Error(errMessage);
            }
            else
            {
                DataTable workflowProperties = Workflow.GetWorkflowProperties(workflowId);
                if ((workflowProperties != null) && (workflowProperties.Rows != null) && workflowProperties.Rows.Count > 0)
                {
                    DataRow workflowRow = workflowProperties.Rows[0];
                    // Name and description are read from the first properties row and passed to
                    // the dialog as its starting values.
                    name = workflowRow["Rn_Descriptor"].ToString();
                    description = workflowRow["Comments"].ToString();

                    WorkflowProperties worflowProperties = new WorkflowProperties(workflowId, name, description);
                    if (DialogResult.OK == worflowProperties.ShowDialog())
                    {
                        // The dialog's edited values are compared with the starting ones. If name
                        // "A" and description "" are kept as they were, the result is false.
                        // Changing the description to "x" gives true and a reload.
                        if (worflowProperties.ListName.Equals(name) && worflowProperties.ListDescription.Equals(description))
                        {
                            return false;
                        }

                        return true;
                    }
                }
                else
                {
                    PivotalMessageBox.Show(LDService.GetText("SC_WORKFLOW", "Error_InvalidName"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Missing properties are shown as an error and return true, so the lists
                    // reload.
                    return true;
                }
            }

            return false;
        }
        #endregion
    }
}
