using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Windows.Forms;
using DordeLix.Iaf.Query;
using DordeLix.Iaf.DomainObjects;
using DordeLix.Iaf.DomainObjects.Metadata;
using DordeLix.Pivotal.CommonControls;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Pivotal.Engine.UI.DataTypes.Navigation;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.UI.DataTypes;
using DordeLix.Iaf.SmartClient.Framework.WorkItems;
using DordeLix.Pivotal.Engine.UI.DataTypes.ActionObjects;
using DordeLix.Iaf.Ios.UI.Messages;
using DordeLix.Iaf.Ios.Messaging;
using DordeLix.Pivotal.Engine.UI.ActionObjects.Units.WorkUnits;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.UI.Resources;
using DordeLix.Pivotal.Engine.UI.Infrastructure;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.DomainObjectsProvider;
using DordeLix.Pivotal.Engine.Client.Services.Localization;
using DordeLix.Pivotal.Engine.Diagnostics;
using DordeLix.Iaf.Ios.UI;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects
{
    /// <summary>
    /// Find Action Object WorkItem class that derives from ActionObjectBaseWorkItem.
    /// </summary>
    class FilterActionObjectWorkItem : ActionObjectBaseWorkItem
    {
        private readonly String LIST_VIEW_CONTROL = "ListViewControl";

        /// <summary>
        /// Default constructor
        /// </summary>
        public FilterActionObjectWorkItem()
        { }

        /// <summary>
        /// Set AO specific Fields based Find Action Object
        /// </summary>
        protected override void SetSpecificLDStrings()
        {
            AO_OPEN_BTN = "AO_RunSearch";                   
            AO_OPEN_IN_NEW_BTN = "AO_RunSearchInNewWindow";
            AO_TITLE_DESC = "Search";
            RECENT_LIST = "RecentSearches";
            MY_LIST = "MySearches";
            ALL_LIST = "AllSearches";
            FIND_LIST = "FindSearches";
            NAME_FIELD = "Saved_Lookup_Name";
            DeleteConfirmationQuestion = LDService.GetText("SC_ACTIONOBJECTDELETECONFIRMDLG", "SearchQuestion");
        }

        /// <summary>
        /// Creates the list of commands for the button bar
        /// </summary>
        /// <returns>A Button bar model</returns>
        protected override ButtonBar CreateButtonBar()
        {
            ButtonBar buttonBar = new ButtonBar();
            string btnName = string.Empty;
            
            // Run search
            btnName = OPEN_BTN_NAME;
            // Run is always enabled here; SelectionChanged later disables it when nothing is
            // selected.
            CommandMessage cmdMsg = new CommandMessage("CRMActionObjectsApplication", "OpenRecord");
            ButtonBarButton buttonBarButton = CreateButton(btnName, true, cmdMsg);
            buttonBarButton.ImageName = "Search";
            buttonBarButton.Name = "_SC_RunSearch";
            // Open In New Window Button Choice
            ButtonBarButtonChoice openInNewwindowChoice = new ButtonBarButtonChoice();
            openInNewwindowChoice.DisplayName = OPEN_IN_NEW_BTN_NAME;
            openInNewwindowChoice.ImageName = "OpenInNewWindow";
            openInNewwindowChoice.Name = "_SC_RunSearchInNewWindow";
            CommandMessage openInNewWindowCmd = new CommandMessage("CRMActionObjectsApplication", "OpenRecordInNewWindow");
            openInNewwindowChoice.Action = openInNewWindowCmd;
            openInNewwindowChoice.Enabled = true;
            buttonBarButton.Items.Add(openInNewwindowChoice);
            buttonBar.Buttons.Add(buttonBarButton);

            // New Button
            btnName = NEW_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", AO_NEW_BTN);
            // New is created with CreateButtonEx, unlike the other buttons, and starts enabled
            // only with insert permission.
            buttonBarButton = CreateButtonEx(btnName, _userHasInsertPermission, cmdMsg);
            buttonBarButton.Name = "_SC_New";
            buttonBar.Buttons.Add(buttonBarButton);
            
            // Edit Button
            btnName = EDIT_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", AO_EDIT_BTN);
            buttonBarButton = CreateButton(btnName, _userHasUpdatePermission, cmdMsg);
            buttonBarButton.Name = "_SC_Edit";
            buttonBar.Buttons.Add(buttonBarButton);

            // Duplicate search
            btnName = DUPLICATE_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", AO_DUPLICATE_BTN);
            buttonBarButton = CreateButton(btnName, _userHasInsertPermission, cmdMsg);
            buttonBarButton.Name = "_SC_Duplicate";
            buttonBar.Buttons.Add(buttonBarButton);

            // Properties Button
            btnName = PROPERTIES_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", AO_PROPERTIES_BTN);
            buttonBarButton = CreateButton(btnName, true, cmdMsg);
            buttonBarButton.Name = "_SC_Properties";
            buttonBar.Buttons.Add(buttonBarButton);

            // Delete button
            btnName = DELETE_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", AO_DELETE_BTN);
            // Delete starts enabled and is narrowed per selection by CanDeleteSelectedSearch.
            buttonBarButton = CreateButton(btnName, true, cmdMsg);
            buttonBarButton.ImageName = "Delete";
            buttonBarButton.Name = "_SC_Delete";
            buttonBar.Buttons.Add(buttonBarButton);
              
            buttonBar.AddSeparatorButton();

            // Refresh button
            btnName = REFRESH_BTN_NAME;
            cmdMsg = new CommandMessage("CRMActionObjectsApplication", "SC_Refresh");
            buttonBarButton = CreateButton(btnName, true, cmdMsg);
            buttonBarButton.ImageName = "Refresh";
            buttonBarButton.Name = "_SC_Refresh";
            buttonBar.Buttons.Add(buttonBarButton); 

            return buttonBar;
        }

        /// <summary>
        /// Gets the entity metadata based on Find Action Object Entity
        /// </summary>
        /// <param name="metadataCatalog">metadata catalog instance</param>
        /// <returns>the Find Action entity metadata</returns>
        protected override EntityMetadata GetEntityMetaData(MetadataCatalog metadataCatalog)
        {
            return metadataCatalog.GetEntityMetadata("Saved_LookupsPivotalInternalUseOnly");
        }

        /// <summary>
        /// Modify the Display Column properties accordingly to Find Action Object
        /// </summary>
        /// <param name="displayColumnList">Display column list Instance</param>
        protected override void ModifyDisplayColumnProperties(
                    ref DisplayColumnList displayColumnList, DordeLix.Pivotal.Engine.UI.DataTypes.ActionObjects.ActionObjectsFilter actionObjectFilter)
        {
            foreach (DisplayColumn dc in displayColumnList.Columns)
            {
                dc.IsVisible = true;
                dc.WidthOption = DisplayColumn.DisplayColumnWidth.DesiredWidth;

                if (dc.Name.Equals("Saved_Lookup_Name"))
                {
                    dc.Width = 300;
                }
                else if (dc.Name.Equals("Permissions") && actionObjectFilter != ActionObjectsFilter.My)
                {
                    dc.Width = 95;
                }
                else if (dc.Name.Equals("Table_Name") && _tableName == null)
                {
                    dc.Width = 175;
                }
                else if (dc.Name.Equals("Last_Run_Date") && actionObjectFilter == ActionObjectsFilter.Recent)
                {
                    dc.Width = 100;
                }
                //Sets Createdby column width
                else if (dc.Name.Equals("CreatedByEmplyeeName") && actionObjectFilter != ActionObjectsFilter.My)
                {
                    dc.Width = 175;
                }
                else
                {
                    dc.IsVisible = false;
                    dc.WidthOption = DisplayColumn.DisplayColumnWidth.NoWidth;
                    dc.Width = 0;
                }
            }
        }

        /// <summary>
        /// Modify the Display Column properties accordingly to Find Action Object
        /// </summary>
        /// <param name="displayColumnList">Display column list Instance</param>
        private void ModifyFindSearchColumnProperties(ref DisplayColumnList displayColumnList,
            DordeLix.Pivotal.Engine.UI.DataTypes.ActionObjects.ActionObjectsFilter actionObjectFilter)
        {
            foreach (DisplayColumn dc in displayColumnList.Columns)
            {
                dc.IsVisible = true;
                dc.WidthOption = DisplayColumn.DisplayColumnWidth.DesiredWidth;

                if (dc.Name.Equals("Saved_Lookup_Name"))
                {
                    dc.Width = 300;
                }
                else if (dc.Name.Equals("Table_Name"))
                {
                    dc.Width = 175;
                }
                //Sets Createdby column width
                else if (dc.Name.Equals("CreatedByEmplyeeName"))
                {
                    dc.Width = 175;
                }
                else
                {
                    dc.IsVisible = false;
                    dc.WidthOption = DisplayColumn.DisplayColumnWidth.NoWidth;
                    dc.Width = 0;
                }
            }
        }

        /// <summary>
        /// specific AO commands execution
        /// </summary>
        /// <param name="btnMsg"></param>
        /// <param name="selectedItems"></param>
        /// <returns></returns>
        protected override bool HandleSpecificCommand(CommandMessage btnMsg, IEnumerable<IDomainObject> selectedItems, ResultsViewControl currentListView)
        {
            int selectedItemCount = 0;

            // Create new AO
            if (btnMsg.Name.Equals(AO_NEW_BTN, StringComparison.Ordinal))
            {
                return NewSearch();
            }

            //Close Shortcut panel
            if (btnMsg.Name.Equals(AO_FILTER_SEARCH_SELECTED, StringComparison.Ordinal))
            {
                SetButtonStatus("_SC_RunSearch", false);
                SetButtonStatus("_SC_New", false);
                SetButtonStatus("_SC_Edit", false);
                SetButtonStatus("_SC_Duplicate", false);
                SetButtonStatus("_SC_Properties", false);
                SetButtonStatus("_SC_Delete", false);
                SetButtonStatus("_SC_Refresh", false);
                return true;
            }

            //Refersh Find Search window
            if (btnMsg.Name.Equals("SC_Refresh", StringComparison.Ordinal))
            {
                return true;
            }

            // Every case in the switch returns, so only the first selected item is ever acted on;
            // the counter only tells whether the selection was empty.
            foreach (IDomainObject selectedItem in selectedItems)
            {
                selectedItemCount++;
                switch (btnMsg.Name)
                {
                    case AO_SELECTION_CHANGED:
                        SelectionChanged(selectedItem, currentListView);
                        return false;
                    case "OpenRecord":
                        RunSearch(selectedItem, false);
                        return false;
                    case "OpenRecordInNewWindow":
                        RunSearch(selectedItem, true);
                        return false;
                    case AO_EDIT_BTN:
                        return EditSearch(selectedItem);
                    case AO_DUPLICATE_BTN:
                        return DuplicateSearch(selectedItem);
                    case AO_PROPERTIES_BTN:
                        return ShowSearchProperties(selectedItem);
                    case AO_DELETE_BTN:
                    case "SC_Delete":
                        return DeleteSearch(selectedItem, currentListView);
                    default:
                        break;
                }
            }

            // An empty selection still has to reset the buttons, so SelectionChanged is called
            // with null for that case.
            if ((selectedItemCount == 0) && btnMsg.Name.Equals(AO_SELECTION_CHANGED, StringComparison.Ordinal))
            {
                SelectionChanged(null, currentListView);
                return false;
            }
            // Copy works on the whole selection at once, not item by item, so it is handled after
            // the loop.
            if ((selectedItemCount > 0) && btnMsg.Name.Equals(AO_COPY_OBJECT, StringComparison.Ordinal))
            {
                CopyObject(selectedItems);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Gets the selected id from the Domain Object
        /// </summary>
        /// <param name="selectedItems">selected items Instance</param>
        /// <returns>the selected user search id</returns>
        protected override object GetSelectedItem(IEnumerable<IDomainObject> selectedItems)
        {
            // Only the first selected item's Id is returned; null is returned when nothing is
            // selected.
            foreach (IDomainObject domainObject in selectedItems)
            {
                //Save User Search Id attribute name assumed & not belong to any meta class attribute since it is PivotalInternalonly 
                object value = ((DomainObjectAttribute)domainObject.GetAttribute("Saved_Lookups_Id")).Value;
                Id selectedId = Id.Create(value);

                return selectedId;
            }

            return null;
        }

        /// <summary>
        /// Gets the content type based on Find Action Object
        /// </summary>
        protected override ActionContent GetActionContentType()
        {
            return ActionContent.Search;
        }

        /// <summary>
        /// Set up User Permission accordingly to Find Action Object
        /// </summary>
        protected override void SetUpUserPermissions()
        {
            SetUpUserPermissionsForAOTable("Saved_Lookups");
        }

        /// <summary>
        /// Sets the delete possibility accordingly to Find Action Object
        /// </summary>
        /// <param name="selectedItems">selected list of items</param>
        protected override bool CanDeleteSelectedAO(IEnumerable<IDomainObject> selectedItems)
        {
            // Only the first selected item decides; the base rule applies only to an empty
            // selection.
            foreach (IDomainObject domainObject in selectedItems)
            {
                // Returning inside the loop means later items in a multiple selection are never
                // checked.
                return (CanDeleteSelectedSearch(domainObject));
            }
            return base.CanDeleteSelectedAO(selectedItems);
        }

        #region Find Specific Methods

        /// <summary>
        /// Method to add context menu to the given list view control
        /// </summary>
        /// <param name="listView">ListView control to which context menu should be added</param>
        /// <param name="isRecentItems">flag to decide whether the incoming grid is of a recent items</param>
        protected override void AddContextMenuToGrid(ResultsViewControl listView, bool isRecentItems)
        {
            IList<ContextMenuCommandMessage> contextMenu = new List<ContextMenuCommandMessage>();

            // Open In New window button
            ContextMenuCommandMessage openInNewItem = new ContextMenuCommandMessage(AO_OPEN_IN_NEW_BTN,
                                                        LDService.GetText("SC_ACTIONOBJECTS", AO_OPEN_IN_NEW_BTN));
            contextMenu.Add(openInNewItem);

            // Edit search button
            ContextMenuCommandMessage editItem = new ContextMenuCommandMessage(AO_EDIT_BTN,
                                                        LDService.GetText("SC_ACTIONOBJECTS", AO_EDIT_BTN));
            contextMenu.Add(editItem);

            // Duplicate item
            if (!isRecentItems)
            {
                ContextMenuCommandMessage duplicateItem = new ContextMenuCommandMessage(AO_DUPLICATE_BTN,
                                                        LDService.GetText("SC_ACTIONOBJECTS", AO_DUPLICATE_BTN));
                contextMenu.Add(duplicateItem);
            }

            // Properties item
            ContextMenuCommandMessage propertiesItem = new ContextMenuCommandMessage(AO_PROPERTIES_BTN,
                                                        LDService.GetText("SC_ACTIONOBJECTS", AO_PROPERTIES_BTN));
            contextMenu.Add(propertiesItem);

            // Delete button
            ContextMenuCommandMessage deleteItem = new ContextMenuCommandMessage(AO_DELETE_BTN,
                                                        LDService.GetText("SC_ACTIONOBJECTS", AO_DELETE_BTN));
            contextMenu.Add(deleteItem);

            // Then add the context menu to each of the grids
            listView.SetCustomSingleDataRowContextMenuCommands(contextMenu,
                new ResultsViewControl.DataRowContextMenuCommandInvoker(ResultsViewDataRowContextMenuClicked),
                new ResultsViewControl.ContextMenuDisplayingInvoker(ContextMenuDisplaying));

            listView.EnableContextMenu = true;
        }

        /// <summary>
        /// Flow of each either from when we context menu button clicked
        /// </summary>
        /// <param name="sender">resultsView</param>
        /// <param name="eventArgs">event Args instance</param>
        private void ResultsViewDataRowContextMenuClicked(object sender,DataRowContextMenuCommandEventArguments eventArgs)
        {
            try
            {
                ContextMenuCommandMessage command = eventArgs.SelectedCommand;
                ResultsViewControl resultsView = sender as ResultsViewControl;

                bool isRefreshRequired = false;

                switch (command.Name)
                {
                    case "AO_RunSearchInNewWindow":
                        foreach (IDomainObject domainObject in resultsView.SelectedItems)
                        {
                            RunSearch(domainObject, true);
                        }
                        break;
                    case AO_EDIT_BTN:
                        foreach (IDomainObject domainObject in resultsView.SelectedItems)
                        {
                            // With a multiple selection only the last item's result decides
                            // whether the lists are refreshed.
                            isRefreshRequired = EditSearch(domainObject);
                        }
                        break;
                    case AO_PROPERTIES_BTN:
                        foreach (IDomainObject domainObject in resultsView.SelectedItems)
                        {
                            isRefreshRequired = ShowSearchProperties(domainObject);
                        }
                        break;
                    case AO_DUPLICATE_BTN:
                        foreach (IDomainObject domainObject in resultsView.SelectedItems)
                        {
                            isRefreshRequired = DuplicateSearch(domainObject);
                        }
                        break;
                    case AO_DELETE_BTN:
                        foreach (IDomainObject domainObject in resultsView.SelectedItems)
                        {
                            isRefreshRequired = DeleteSearch(domainObject, resultsView);
                        }
                        break;
                    default:
                        break;
                }

                // Only one refresh is done after the whole loop, not one per item.
                if (isRefreshRequired)
                {
                    RefreshResultViewControls();
                }
            }
            catch (Exception exc)
            {
                // The message text is appended straight after the exception message, with no
                // separator between them.
                _log.Error(exc.Message + "Failed to handle Data Row Context Menu selected.", exc);
            }

        }

        /// <summary>
        /// Adding the modified ContextMenu list based on the user permission
        /// </summary>
        /// <param name="sender">Result Veiw Sender</param>
        /// <param name="eventArgs">Event Args</param>
        private void ContextMenuDisplaying(object sender, ResultsViewControl.ContextMenuDisplayingEventArguments eventArgs)
        {
            // The header row gets no row menu, so the items are left as they are.
            if (eventArgs.HeaderRow == true)
            {
                return;
            }

            ContextMenuStrip contextMenu = eventArgs.ContextMenu;
            ButtonBarButton buttonBarButton = null;
            ToolStripItem contextMenuItem = null;
            Boolean enabled = true;

            Dictionary<string, ToolStripMenuItem> dctContextMenuItems = new Dictionary<string, ToolStripMenuItem>();

            int contextMenuItemCount = contextMenu.Items.Count;
            if (contextMenuItemCount > 0)
            {
                foreach (ToolStripMenuItem dataRowContextMenuStripItem in contextMenu.Items)
                {
                    if (dataRowContextMenuStripItem.Tag is ResultsViewControl.ContextMenuCommandMessageTagStructure)
                    {
                        ResultsViewControl.ContextMenuCommandMessageTagStructure tagStructure =
                            (ResultsViewControl.ContextMenuCommandMessageTagStructure)dataRowContextMenuStripItem.Tag;

                        // Add throws if two items share a command name; each menu command added in
                        // AddContextMenuToGrid is distinct.
                        dctContextMenuItems.Add(tagStructure.CommandMessage.Name, dataRowContextMenuStripItem);
                    }
                }
            }
            else
            {
                return;
            }

            //Button "Open In New Window" button
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_RunSearch");

            if(buttonBarButton != null)
            { 
                if(buttonBarButton.ButtonChoices.Count > 0)
                {
                    bool isRunInNewWindowOptionFound = false;
                    foreach(ButtonBarButtonChoice bbbChoice in buttonBarButton.ButtonChoices)
                    {
                        if (bbbChoice.Name.Equals("_SC_RunSearchInNewWindow"))
                        {
                            isRunInNewWindowOptionFound = true;
                            enabled = bbbChoice.Enabled;
                            break;
                        }
                    }

                    if (isRunInNewWindowOptionFound == false)
                    {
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
            // Indexing the dictionary throws KeyNotFoundException when the key is absent, so the
            // null check after it only guards against a stored null item. This works because
            // AddContextMenuToGrid always adds Open In New Window, Edit, Properties and Delete.
            contextMenuItem = dctContextMenuItems[AO_OPEN_IN_NEW_BTN];
            if (contextMenuItem != null)
            {
                // Menu items are hidden rather than disabled, following the enabled state of the
                // matching button bar buttons.
                contextMenuItem.Visible = enabled;
            }

            //Edit
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_Edit");
            if (buttonBarButton == null)
                enabled = false;
            else
                enabled = buttonBarButton.Enabled;
            contextMenuItem = dctContextMenuItems[AO_EDIT_BTN];
            if (contextMenuItem != null)
            {
                contextMenuItem.Visible = enabled;
            }

            //Properties
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_Properties");
            if (buttonBarButton == null)
                enabled = false;
            else
                enabled = buttonBarButton.Enabled;
            contextMenuItem = dctContextMenuItems[AO_PROPERTIES_BTN];
            if (contextMenuItem != null)
            {
                contextMenuItem.Visible = enabled;
            }

            //Duplicate
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_Duplicate");
            if (buttonBarButton == null)
                enabled = false;
            else
                enabled = buttonBarButton.Enabled;
            // Duplicate is absent from the menu for recent items, so its key is checked before it
            // is looked up.
            if (dctContextMenuItems.ContainsKey(AO_DUPLICATE_BTN))
            {
                contextMenuItem = dctContextMenuItems[AO_DUPLICATE_BTN];
                if (contextMenuItem != null)
                {
                    contextMenuItem.Visible = enabled;
                }
            }

            //Delete
            buttonBarButton = GetButtonBarButtonFromCollection("_SC_Delete");
            if (buttonBarButton == null)
                enabled = false;
            else
                enabled = buttonBarButton.Enabled;
            contextMenuItem = dctContextMenuItems[AO_DELETE_BTN];
            if (contextMenuItem != null)
            {
                contextMenuItem.Visible = enabled;
            }
        }

        /// <summary>
        /// Run the Opened the Selected Search 
        /// </summary>
        /// <param name="domainObject">domainObject of Selected Search List Item</param>
        /// <param name="inNewWindow">State of opens in New Window</param>
        private void RunSearch(IDomainObject domainObject, bool inNewWindow)
        {
            if (inNewWindow == true)
            {
                CreateAndExecuteAction(domainObject, ActionCommand.Run, ActionTargetWindow.NewWindow);
            }
            else
            {
                CreateAndExecuteAction(domainObject, ActionCommand.Run, ActionTargetWindow.Content);
            }

        }

        /// <summary>
        /// Creates New Quick Search Screen
        /// </summary>
        /// <returns>Status of is Required to Referehs result Veiw Control</returns>
        private bool NewSearch()
        {
           CreateAndExecuteAction(null, ActionCommand.New, ActionTargetWindow.Content);
           return false;
        }
        
        /// <summary>
        /// Edit Search Screen
        /// </summary>
        /// <param name="domainObject">domainObject of Selected Search List Item</param>
        /// <returns>Status of is Required to Referehs result Veiw Control</returns>
        private bool EditSearch(IDomainObject domainObject)
        {
            CreateAndExecuteAction(domainObject, ActionCommand.Edit, ActionTargetWindow.Content);
            return false;
        }
        
        /// <summary>
        /// Duplicate Search
        /// </summary>
        /// <param name="domainObject">domainObject of Selected Search List Item</param>
        /// <returns>Status of is Required to Referehs result Veiw Control</returns>
        private bool DuplicateSearch(IDomainObject domainObject)
        {
            //Save User Search Id attribute name assumed & not belong to any meta class attribute since it is PivotalInternalonly 
            object searchId = ((DomainObjectAttribute)domainObject.GetAttribute("Saved_Lookups_Id")).Value;
            
            Id selectedId = Id.Create(searchId);

            // if Id returned as null then no need to proceed further.
            if (selectedId == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_InvalidSmartClientSearch_Id"));
                return false;
            }

            // A corrupted user search is only logged; the user is not warned and nothing is
            // duplicated.
            if (IsUserSearchCorrupted(selectedId))
                return false;

            // Searches with custom SQL or read-only fields are silently left out of duplication.
            if (SearchInternalService.IsSearchHasCustomSQL(selectedId) || SearchInternalService.IsSearchHasReadOnlyFields(selectedId))
            {
                return false;
            }
            // Show duplicate dialog and refresh the results view only when duplication succeeded.
            ActionObjectsDuplicateDialog duplicateDialog =
                new ActionObjectsDuplicateDialog(MetaQueryTarget.Filters, selectedId);

            // The list is refreshed only when the user confirms and the copy actually succeeds;
            // Cancel or a failed copy leaves it unchanged.
            if (duplicateDialog.ShowDialog() == DialogResult.OK && duplicateDialog.IsDuplicateSucessful)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Properties of Search
        /// </summary>
        /// <param name="domainObject">domainObject of Selected Search List Item</param>
        /// <returns>Status of is Required to Referehs result Veiw Control</returns>
        private static bool ShowSearchProperties(IDomainObject domainObject)
        {
            //Save User Search Id attribute name assumed & not belong to any meta class attribute since it is PivotalInternalonly 
            object searchId = ((DomainObjectAttribute)domainObject.GetAttribute("Saved_Lookups_Id")).Value;

            Id selectedId = Id.Create(searchId);

            // if Id returned as null then no need to proceed further.
            if (selectedId == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_InvalidSmartClientSearch_Id"));
                return false;
            }

            if (IsUserSearchCorrupted(selectedId))
                return false;

            ActionObjectPropertiesDialog propDialog = new ActionObjectPropertiesDialog(selectedId, MetaQueryTarget.Filters);

            if (propDialog.ShowDialog() == DialogResult.OK && propDialog.IsPropertiesSaved)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines whether if user search is corrupted.
        /// </summary>
        /// <param name="searchId">The search id.</param>
        /// <returns>
        ///   <c>true</c> if is corrupted; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsUserSearchCorrupted(Id searchId)
        { 
            // if it is a system Id there is no need to check for corrupted search.
            if (ClientUtils.IsSystemId(searchId) == false)
            {
                //get user search and try checking if advanced definition is corrupted or not
                try
                {
                    UserSearch userSearch = ClientContext.ClientAPIService.GetService<IDataAccessService>().SystemClient
                        .UserProfile.GetMetaItem<UserSearch>(searchId);

                    if (userSearch != null)
                    {
                        // Reading AdvancedDefinition may throw on a broken definition, and the
                        // catch below turns that into true.
                        if (userSearch.AdvancedDefinition != null)
                        {
                        }
                    }
                }
                catch (Exception exc)
                {
                    _log.Error(ResourceLibrary.GetString("Error_CorruptedSearch"), exc);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Delete Search
        /// </summary>
        /// <param name="domainObject">domainObject of Selected Search List Item</param>
        /// <returns>Status of is Required to Referehs result Veiw Control</returns>
        private bool DeleteSearch(IDomainObject domainObject, ResultsViewControl currentListView)
        {
            // show confrimation dialog to delete search
            DialogResult result = PivotalMessageBox.Show(
                                        DeleteConfirmationQuestion, 
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);

            if (result == DialogResult.Yes)
            {
                try
                {
                    ProfilerService profilerService = DataAccessService.SystemClient.ProfilerService;
                    {
                        // When the profiler already has an active operation the using statement
                        // gets null, which it accepts and skips disposing, so the outer operation
                        // stays in charge and no nested "Delete search" operation is opened.
                        using (profilerService.HasActiveOperation == true ? null : profilerService.CreateOperation("Delete search"))
                        {
                            //Save User Search Id attribute name assumed & not belong to any meta class attribute since it is PivotalInternalonly 
                            object searchId = ((DomainObjectAttribute)domainObject.GetAttribute("Saved_Lookups_Id")).Value;
                            
                            Id selectedId = Id.Create(searchId);

                            // if Id returned as null then no need to proceed further.
                            if (selectedId == null)
                            {
                                _log.Error(ResourceLibrary.GetString("Error_InvalidSmartClientSearch_Id"));
                                return false;
                            }

                            // When the service is missing, the method falls through to return
                            // false without telling the user.
                            if (SearchInternalService != null)
                            {
                                // try deleting the search
                                if (SearchInternalService.DeleteSearch(selectedId) == false)
                                {
                                    // show there was an error message
                                    PivotalMessageBox.Show(UnableToDeleteSearch, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                    return false;
                                }
                                else
                                {
                                    // remove selection in all data views

                                    // remove selection in Recent lists
                                    _recentListResultsView.RemoveSelection(domainObject);

                                    // remove selection in My lists
                                    _myListResultsView.RemoveSelection(domainObject);

                                    // remove selection in All lists
                                    _allListResultsView.RemoveSelection(domainObject);

                                    // remove selection in Find lists
                                    ResultsViewControl findResultsView = GetFindListResultViewControl();
                                    // The Find list view may not have been created yet, so it can
                                    // be null.
                                    if (findResultsView != null)
                                    {
                                        findResultsView.RemoveSelection(domainObject);
                                    }

                                    // Close the Saved Search editor
                                    ClosePanel(selectedId, false);
                                    ClosePanel(selectedId, true);

                                    return true;
                                }
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    _log.Error(ResourceLibrary.GetString("Error_UnabletoDelete_Search"), exc);
                }
            }
            return false;
        }



        /// <summary>
        /// Close the Action Panel
        /// </summary>
        /// <param name="searchId">Search Id</param>
        /// <param name="isEditor">Whether Action Panel opened in a Editor mode</param>
        private void ClosePanel(Id searchId, bool isEditor)
        {
            IActionService actionService = this.Services.Get<IActionService>();
            if (actionService == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_ActionService_NotLoaded"));
                return;
            }

            // Create new action
            ISearchActionTarget target = actionService.CreateActionTarget<ISearchActionTarget>();
            if (isEditor == true)
            {
                string searchIdString = searchId.ToString();
                // The editor panel is keyed by this prefixed string rather than by the bare Id, so
                // closing the editor needs the same prefix that CreateAndExecuteAction uses for
                // Edit.
                target.Search = "PivotalCreateNewSearchInternalUseOnly_" + searchIdString;
            }
            else
            {
                target.Search = searchId;
            }

            IAction action = actionService.CreateAction(
                                String.Empty,
                                ActionCommand.Close,
                                target.ActionContentType,
                                target);
            action.SaveInHistory = false;

            // Process the action with the action service
            actionService.ExecuteAction(action);
        }

        /// <summary>
        /// Selection changed assigning the button enablement based on the situation such as current list view etc.
        /// </summary>
        /// <param name="domainObject">domainObject of Selected Search List Item</param>
        private void SelectionChanged(IDomainObject domainObject, ResultsViewControl currentListView)
        {
            // Exit if button bar is not available
            if (ButtonBar == null)
            {
                return;
            }

            // Notifications are held back while many button states change and resumed at the end,
            // so listeners see one update instead of one per button.
            ButtonBar.SuspendNotifications();

            // Set Refresh button status
            SetButtonStatus("_SC_Refresh", true);
            if (domainObject == null)
            {
                SetButtonStatus("_SC_RunSearch", false);
                SetButtonStatus("_SC_New", false);
                SetButtonStatus("_SC_Edit", false);
                SetButtonStatus("_SC_Duplicate", false);
                SetButtonStatus("_SC_Properties", false);
                SetButtonStatus("_SC_Delete", false);

                // With nothing selected only New can be enabled, and never on the Recent tab,
                // because new searches do not appear there.
                if (_userHasInsertPermission && !currentListView.Equals(_recentListResultsView))
                {
                    SetButtonStatus("_SC_New", true);
                }
            }
            else
            {
                // base set for insert enabled
                if (_userHasInsertPermission)
                {
                    // if current tab is recent list, don't enable insert button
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

                // Without update permission Edit stays as the previous state left it; it is not
                // reset here.
                if (_userHasUpdatePermission)
                {
                    // read only search cannot be edited
                    bool isReadOnlySearch = (bool)((DomainObjectAttribute)domainObject.GetAttribute("Is_ReadOnly")).Value;

                    // if Edit action is not allowd disable Edit in context menu in all cases
                    Boolean canEditWithDesigner = (bool)((DomainObjectAttribute)domainObject.GetAttribute("CanEditWithDesigner")).Value;
                    SetButtonStatus("_SC_Edit", canEditWithDesigner);
                }

                bool enableDelete = CanDeleteSelectedSearch(domainObject);
                SetButtonStatus("_SC_Delete", enableDelete);
                // The main menu Delete item is kept in step with the button so both allow the same
                // thing.
                base.AppAddin.EnableMainMenuItem("SC_Delete", enableDelete);

                SetButtonStatus("_SC_RunSearch", true);
                SetButtonStatus("_SC_Properties", true);
            }

            ButtonBar.ResumeNotifications();
        }

        /// <summary>
        /// Enable Delete button based on Whether the selected search is belongs to User Search or not
        /// </summary>
        /// <param name="domainObject">domainObject of Selected Search List Item</param>
        /// <returns>Status of is Required to Referehs result Veiw Control</returns>
        private bool CanDeleteSelectedSearch(IDomainObject domainObject)
        {
            // if user does not have delete permission return retrun false
            if (_userHasDeletePermission == false)
            {
                return false;
            }

            bool canDeleteSelected = false;
            //Save User Search Id attribute name assumed & not belong to any meta class attribute since it is PivotalInternalonly 
            object searchId = ((DomainObjectAttribute)domainObject.GetAttribute("Saved_Lookups_Id")).Value;
            Id selectedId = Id.Create(searchId);

            // system searches cannot be deleted.
            if (ClientUtils.IsSystemId(selectedId) == false)
            {
                try
                {
                    //Rn_Create_User holds the creator of the search
                    object createdBy = ((DomainObjectAttribute)domainObject.GetAttribute("Rn_Create_User")).Value;
                    
                    Id createdById = Id.Create(createdBy);

                    // Enable delete button for user searches.
                    if (createdById == DataAccessService.SystemClient.UserProfile.UserId)
                    {
                        canDeleteSelected = true;
                    }
                }
                catch (Exception exc)
                {
                    _log.Error(ResourceLibrary.GetString("Error_UnabletoDelete_Search"), exc);
                }
            }

            return canDeleteSelected;
        }

        #endregion

        /// <summary>
        /// Create and execute action.
        /// </summary>
        /// <param name="domainObject">The entity domain Object.</param>
        /// <param name="command">Actions command to perform.</param>
        /// <returns>true : if the action was executed.</returns>
        private bool CreateAndExecuteAction(IDomainObject domainObject, ActionCommand command, ActionTargetWindow targetWindow)
        {
            // Get the Action Service
            IActionService actionService = this.Services.Get<IActionService>();
            bool refreshRequired = false;

            if (actionService == null)
            {
                _log.Error(ResourceLibrary.GetString("Error_ActionService_NotLoaded"));
                return false;
            }
            //Save User Search Id attribute name assumed & not belong to any meta class attribute since it is PivotalInternalonly 
            string smartClientAttributeName = "Saved_Lookups_Id";

            // Create new action
            ISearchActionTarget target = actionService.CreateActionTarget<ISearchActionTarget>();

            // New never reads an Id, so a null domain object is allowed only for New.
            if ((domainObject != null) && (command != ActionCommand.New))
            {
                object value = ((DomainObjectAttribute)domainObject.GetAttribute(smartClientAttributeName)).Value;

                Id selectedId = Id.Create(value);
                // if Id returned as null then no need to proceed further.
                if (selectedId == null)
                {
                    _log.Error(ResourceLibrary.GetString("Error_InvalidSmartClientSearch_Id"));
                    return false;
                }

                // get the table for the selected id and set it as pass in to actionType
                try
                {
                    // System and user searches are stored as different meta item types, so the Id
                    // decides which one is loaded to find the table.
                    if (ClientUtils.IsSystemId(selectedId) == true)
                    {
                        SystemSearch systemSearch = DataAccessService.SystemClient.UserProfile.GetMetaItem<SystemSearch>(selectedId);

                        if (systemSearch != null)
                        {
                            target.Table = systemSearch.Table.Id;

                            if (systemSearch.AdvancedDefinition != null)
                            {
                            }
                        }
                    }
                    else
                    {
                        UserSearch userSearch = DataAccessService.SystemClient.UserProfile.GetMetaItem<UserSearch>(selectedId);

                        if (userSearch != null)
                        {
                            target.Table = userSearch.Table.Id;

                            if (userSearch.AdvancedDefinition != null)
                            {
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    _log.Error(ResourceLibrary.GetString("Error_CorruptedSearch"), exc);
                    return false;
                }

                if ((command == ActionCommand.Edit) && (SearchInternalService.IsSearchReadOnly(selectedId) == true))
                {
                    // A read-only search is not edited in place; the Edit becomes a New action,
                    // flagged below through "EditReadOnlySearch", and the caller is told a refresh
                    // may be needed.
                    command = ActionCommand.New;
                    refreshRequired = true;
                }

                // Only need to set the search for a Run, Edit or Duplicate
                if (command == ActionCommand.Edit)
                {
                    // The editor is addressed by the prefixed string, while Run and other commands
                    // get the bare Id; ClosePanel relies on this same form to find the editor.
                    target.Search = "PivotalCreateNewSearchInternalUseOnly_" + selectedId;
                }
                else
                {
                    target.Search = selectedId;
                }
            }

            Table table = null;
            if (string.IsNullOrEmpty(TableName) == false)
            {
                try
                {
                    table = DataAccessService.SystemClient.UserProfile.GetMetaItem<Table>(this.TableName);
                }
                catch (Exception exc)
                {
                    _log.Error(ResourceLibrary.GetString("Error_GettingTableMetadata"), exc);
                    return false;
                }
            }
            // If clicked the new button set the selected table id to this new search
            if (table != null)
            {
                target.Table = table.Id;
            }

            // Create the action
            IAction action = actionService.CreateAction(
                                String.Empty,
                                command,
                                target.ActionContentType,
                                target);
            action.SaveInHistory = true;
            action.TargetWindow = targetWindow;

            CommandMessage cm;

            // The flag is attached only when the action is also a CommandMessage; otherwise the
            // Edit-to-New switch goes ahead without it.
            if (refreshRequired == true)
            {
                cm = action as CommandMessage;
                if (cm != null)
                  cm.Properties["EditReadOnlySearch"] = Boolean.TrueString;
            }
            // Process the action with the action service
            actionService.ExecuteAction(action);
            return true;
        }

        /// <summary>
        /// Handle copying of selected Search object to Clipboard for drag/drop and 
        /// paste using ctrl+c operations
        /// </summary>
        /// <param name="selectedItems">List of selected search items</param>
        private void CopyObject(IEnumerable<IDomainObject> selectedItems)
        {
            if (SearchInternalService != null)
            {
                IDataObject shortcutDataObject = SearchInternalService.CreateDropFileForSelections(
                                                                               selectedItems,
                                                                               Pivotal.Engine.Client.Services.Interfaces.ActionContent.Search);
                if (shortcutDataObject != null)
                {
                    // Before Add the content to the Clipboard ,clear existing content
                    Clipboard.Clear();
                    Clipboard.SetDataObject(shortcutDataObject);
                    // This cast assumes CreateDropFileForSelections returns a DataObject; any
                    // other IDataObject would throw here.
                    StringCollection objCopiedPaths = ((DataObject)shortcutDataObject).GetFileDropList();

                    // Add the shortcut if path exist to user favourite list if available
                    foreach (String shortFilePath in objCopiedPaths)
                    {
                        AddShortcutFilePath(shortFilePath);
                    }
                }
            }
        }

        /// <summary>
        /// Handle message from shortcut, AO Filter work item will send displayName of 
        /// Search tab that is currently active, search result view and search fitter control
        /// </summary>
        /// <param name="panelName">display name of active tab</param>
        /// <param name="msg">message from shortcut</param>
        internal void HandleControlMessage(string panelName, ControlMessage msg)
        {
            TableLayoutPanel targetPanel = null;

            object findSearchParameters = msg.Properties["FindSearchParameters"];

            TabPage selectedTabPage = _tabControl.SelectedTab;

            //Using findSearchResultView method which is causing our application flow, So using direct insted of this method
            if (selectedTabPage == _findListTabPage)
            {
                targetPanel = selectedTabPage.Controls[TAB_TABLE_LAYOUT] as TableLayoutPanel;
            }
            else if (_findListTabPage != null)
            {
                targetPanel = _findListTabPage.Controls[TAB_TABLE_LAYOUT] as TableLayoutPanel;
            }

            // targetPanel is taken from the Find tab whether or not it is the selected tab; when
            // that panel is missing nothing is shown.
            if (targetPanel == null)
            {
                return;
            }
            FindSearchResultView searchResultView = targetPanel.Controls["SearchResultView"] as FindSearchResultView;
            if (searchResultView == null)
            {
                searchResultView = new FindSearchResultView(this) { Name = "SearchResultView" };
            }

            if (searchResultView.ResultViewControl != null)
            {
                searchResultView.ResultViewControl.Dispose();
            }

            searchResultView.ResultViewControl = RunQueryAndCreateFindResultView(ActionObjectsFilter.Find, (FindSearchParameters)findSearchParameters);
            AddContextMenuToGrid(searchResultView.ResultViewControl, false);
            searchResultView.InitializeControl();
            searchResultView.Dock = DockStyle.Fill;

            targetPanel.SuspendLayout();            
            targetPanel.Dock = DockStyle.Fill; 
            targetPanel.Controls.Add(searchResultView);
            // The control is looked up by name again, and its column span is set to every column
            // so the results fill the full width of the layout.
            targetPanel.SetColumnSpan(targetPanel.Controls["SearchResultView"], targetPanel.ColumnCount);            
            targetPanel.ResumeLayout(true);
        }


        /// <summary>
        /// Creating Result vew which is same as legacy ResultsView with the get columns by list name
        /// to handle the Arabic/RTL and Eumalqura Calendar(Hijri in Arabic).
        /// </summary>
        /// <param name="actionObjectFilter">Action Object filter such as Recent, Find</param>
        /// <param name="searchParameters">Selected search parameters</param>
        /// <returns>Result Veiw COntrol</returns>
        private ResultsViewControl RunQueryAndCreateFindResultView(DordeLix.Pivotal.Engine.UI.DataTypes.ActionObjects.ActionObjectsFilter actionObjectFilter, FindSearchParameters searchParameters)
        {

            CrmMetadataCatalog metadataCatalog = (CrmMetadataCatalog)SearchInternalService.CrmMetadataCatalog;

            EntityMetadata entityMetaData = GetEntityMetaData(metadataCatalog);

            // The true argument limits the query to filtered dropdown results.
            IQuery query = new EntityQuery(entityMetaData, true); // true is filtered dropdown results only
            FilterNode rootFilterNode = (FilterNode)query.Where.CreateFilterNode("PivotalSearchOnActionObjectInternalUseOnly");

            IParamCollection parameters = new ParamCollection();

            IParam param = CreateParameter("Filter", actionObjectFilter);
            parameters.Add(param);

            param = CreateParameter("SearchText", searchParameters.SelectedSearchText);
            parameters.Add(param);

            param = CreateParameter("TableId", searchParameters.SelectedTableId);
            parameters.Add(param);

            param = CreateParameter("UserName", searchParameters.CreatedBy);
            parameters.Add(param);

            param = CreateParameter("IsOnlySystemSearch", searchParameters.isSystemsearch);
            parameters.Add(param);

            // The named filter node gets its parameters before it is added to the where clause.
            SearchInternalService.AddParametersToNamedFilterNode(ref rootFilterNode, parameters);

            query.Where.RootNode.AddCondition(rootFilterNode);

            // Order the results
            IEntityField orderByField = entityMetaData.GetField(NAME_FIELD);

            if (orderByField != null)
            {
                // Results are listed by search name in ascending order when the entity has that
                // field; otherwise no order is added.
                query.AddOrderBy(orderByField, SortDirectionList.Ascending);
            }
            DisplayColumnList displayColumnList = metadataCatalog.GetDisplayColumnListByName(null, query);
            // This uses the Find column layout, which always shows name, table and creator
            // regardless of the filter, unlike ModifyDisplayColumnProperties.
            ModifyFindSearchColumnProperties(ref displayColumnList, actionObjectFilter);

            List<DisplayColumn> hiddenColumns = new List<DisplayColumn>();

            // Finding hidden columns in display column list
            foreach (DisplayColumn col in displayColumnList.Columns)
            {
                if (!col.IsVisible)
                {
                    hiddenColumns.Add(col);
                }
            }

            // Eliminating hidden columns from data column list
            foreach (DisplayColumn removableItem in hiddenColumns)
            {
                displayColumnList.Columns.Remove(removableItem);
            }

            // An empty lookup text object is passed because the results view does not take null.
            LanguageDictionaryLookupText emptyLookupDic = new LanguageDictionaryLookupText();
            ResultsViewControl listResultsView = new ResultsViewControl(displayColumnList, entityMetaData, query, emptyLookupDic);
            listResultsView.AutoSize = true;
            listResultsView.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            listResultsView.UseInMemorySorting = false;
            listResultsView.Name = LIST_VIEW_CONTROL;
            listResultsView.Dock = DockStyle.Fill;
            listResultsView.AllowMultiRowSelection = false;
            listResultsView.EnableContextMenu = false;
            listResultsView.ShowMatchingRecordsInformation = false;
            listResultsView.TabStop = true;
            listResultsView.DragDropEnabled = true;

            listResultsView.CellMouseDoubleClick += new EventHandler<IafMessageEventArgs>(
                                                           listResultsViewCellMouseDoubleClick);
            listResultsView.EnterKeyPressed += new EventHandler<IafMessageEventArgs>(
                                                     listResultsViewCellMouseDoubleClick);

            // The SelectionChanged handler is attached only once the control has loaded, so
            // selection changes made while the grid is being filled do not reach the button logic.
            listResultsView.Load += delegate
            {
                listResultsView.SelectionChanged += new EventHandler<IafMessageEventArgs>(
                                                        listResultsViewSelectionChanged);
            };
            listResultsView.DragDropPreview += new EventHandler<IafMessageEventArgs>
                                                                (listResultsViewDragDropPreview);
            listResultsView.DeleteKeyPressed += new EventHandler<IafMessageEventArgs>(
                                                    listResultsViewDeleteKeyPressed);

            return listResultsView;
        }


        #region SILVERLIGHT
        private void HandleSelectRecordOnLegacyModalDialog(
                                        IEnumerable<IDomainObject> selectedItems, IAction action)
        {
            if (selectedItems == null || action == null)
                return;

            int noOfRecords = 0;
            IDomainObject selectedDomainObject = null;

            foreach (IDomainObject selectedItem in selectedItems)
            {
                selectedDomainObject = selectedItem;
                noOfRecords++;

                // The loop stops at the second item; the result is set only when exactly one
                // record is selected.
                if (noOfRecords > 1)
                    break;
            }

            // set legacy modal command after successful action - no insert
            if (noOfRecords == 1)
            {
                // Assumed one identity column for all AO        
                string identityFieldName = ((EntityMetadata)selectedDomainObject.Metadata.BaseClass).PrimaryKeyFieldNames[0];
                object value = ((DomainObjectAttribute)selectedDomainObject.GetAttribute(identityFieldName)).Value;
                Id selectedId = Id.Create(value);

                // The modal result is the Id as bytes plus false, and the hosting panel is closed
                // afterwards.
                action.ModalReturnValue = new Object[2] { selectedId.ToByteArray(), false };
                AppAddin.ClosePanel(HostPanel.Name);
            }
        }
        #endregion SILVERLIGHT        
    }
}
