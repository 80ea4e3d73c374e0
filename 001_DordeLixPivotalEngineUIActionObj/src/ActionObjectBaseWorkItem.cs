/*
 * Builds and runs a tabbed panel that lists records for one table, or for all tables when no table
 * name is given. Its Recent, My and All tabs each hold a results grid fed by a named-filter query,
 * and the filter subclass adds a Find tab. ShowActionObject must run first: it loads localized
 * strings and creates the tab control and grids, then the task pad, permissions, button bar and
 * title, and returns the query view. Grid events and button clicks find the grid on the selected
 * tab and wrap the action in a CommandMessage for the subclass's HandleSpecificCommand; a true
 * return can trigger a refresh of every grid. Shortcut files made by drag operations are collected
 * and deleted on Dispose.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using DordeLix.Iaf.DomainObjects;
using DordeLix.Iaf.DomainObjects.Metadata;
using DordeLix.Iaf.Ios.Messaging;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Iaf.SmartClient.Core;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Pivotal.Engine.Client.Logging;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.UI.ActionObjects.Units.WorkUnits;
using DordeLix.Pivotal.Engine.UI.DataTypes.ActionObjects;
using DordeLix.Pivotal.Engine.UI.DataTypes.Navigation;
using DordeLix.Pivotal.Engine.UI.Infrastructure;
using DordeLix.Pivotal.Engine.UI.Resources;
using DordeLix.Pivotal.CommonControls;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Security;
using StudioUtilities = DordeLix.Pivotal.CustomizationStudio.Utilities;
using DordeLix.Pivotal.Engine.Client.Services.InternalInterfaces;
using DordeLix.Pivotal.Engine.Client.Services.Localization;
using DordeLix.Iaf.Query;
using DordeLix.Pivotal.DomainObjectsProvider;
using DordeLix.Pivotal.Engine.Client.Types;
using System.IO;
#endregion

namespace DordeLix.Pivotal.Engine.UI.ActionObjects
{
  /// <summary>
  /// Subclasses supply the entity metadata, display column changes, button bar, context menus and
  /// command handling. This base owns the tab layout, grid creation and event routing.
  /// </summary>
  internal abstract class ActionObjectBaseWorkItem : PivotalWorkItem
  {
    #region constants
    /// <summary>
    /// These are command names the base class puts in CommandMessage.Name when it raises events
    /// itself, so HandleSpecificCommand overrides must recognise them.
    /// </summary>
    protected const string AO_SELECTION_CHANGED = "AO_SelectionChanged";
    protected const string AO_COPY_OBJECT = "AO_Copy_Object";
    protected const string AO_FILTER_SEARCH_SELECTED = "AO_Filter_Search_Selected";
    /// <summary>
    /// Besides naming commands, the button constants are used as keys in the SC_ACTIONOBJECTS
    /// dictionary to load button captions in ShowActionObject. AO_DELETE_BTN is also the message
    /// name the Delete key sends.
    /// </summary>
    protected const string AO_EDIT_BTN = "AO_Edit";
    protected const string AO_NEW_BTN = "AO_New";
    protected const string AO_DUPLICATE_BTN = "AO_Duplicate";
    protected const string AO_PROPERTIES_BTN = "AO_Properties";
    protected const string AO_DELETE_BTN = "AO_Delete";
    /// <summary>
    /// Height in pixels of the fixed first row that LayoutUserControls gives to the Find tab's
    /// search controls.
    /// </summary>
    private const int SEARCH_PARAMS_USERCONTROL_HEIGHT = 50;
    private const int COLUMN_SIZE = 100;
    #endregion

    #region members
    protected static log4net.ILog _log = PivotalLogManager.GetLogger(typeof(ActionObjectBaseWorkItem));
    private StudioUtilities.WinFormHighContrastManager _highContrastManager;
    /// <summary>
    /// These are button captions resolved from the dictionary in ShowActionObject, and they stay
    /// null until it runs.
    /// </summary>
    protected string OPEN_BTN_NAME;
    protected string OPEN_IN_NEW_BTN_NAME;
    protected string EDIT_BTN_NAME;
    protected string NEW_BTN_NAME;
    protected string DUPLICATE_BTN_NAME;
    protected string PROPERTIES_BTN_NAME;
    protected string DELETE_BTN_NAME;
    protected string REFRESH_BTN_NAME;
    /// <summary>
    /// These dictionary keys for tab titles, the title suffix and the open buttons must be filled
    /// in by SetSpecificLDStrings, because ShowActionObject reads them right after calling it.
    /// </summary>
    protected string RECENT_LIST;
    protected string MY_LIST;
    protected string ALL_LIST;
    protected string FIND_LIST;
    /// <summary>
    /// Field used for the name sort in RunQueryAndCreateResultListView; when the entity has no
    /// field by this name, that sort is skipped.
    /// </summary>
    protected string NAME_FIELD;
    protected string AO_TITLE_DESC;
    protected string AO_OPEN_BTN;
    protected string AO_OPEN_IN_NEW_BTN;
    protected TabControlWithStyle _tabControl;
    /// <summary>
    /// A null value makes queries use the AllTables parameter. A null or empty value gives the
    /// all-tables title and sorts by table name first.
    /// </summary>
    protected string _tableName;
    protected string DeleteConfirmationQuestion;
    protected string UnableToDeleteSearch;
    /// <summary>
    /// These flags start false. SetUpUserPermissionsForAOTable sets them, and ShowActionObject
    /// calls SetUpUserPermissions before CreateButtonBar so the bar can read them.
    /// </summary>
    protected bool _userHasDeletePermission;
    protected bool _userHasInsertPermission;
    protected bool _userHasUpdatePermission;
    protected string _recentListPageTitle;
    protected string _myListPageTitle;
    protected string _allListPageTitle;
    protected string _findListPageTitle;
    /// <summary>
    /// A page stays null when its grid query threw in ShowActionObject, when the Recent page is
    /// skipped for workflow items, or when the Find page is skipped outside the filter subclass.
    /// </summary>
    protected TabPage _recentListTabPage;
    protected TabPage _allListTabPage;
    protected TabPage _myListTabPage;
    protected TabPage _findListTabPage;
    protected ResultsViewControl _recentListResultsView;
    protected ResultsViewControl _myListResultsView;
    protected ResultsViewControl _allListResultsView;
    /// <summary>
    /// This is passed as null when the Find tab is built, so the Find grid is always reached
    /// through GetFindListResultViewControl.
    /// </summary>
    protected ResultsViewControl _findListResultsView;
    /// <summary>
    /// Set by SelectDefaultTab so the default tab is chosen only once.
    /// </summary>
    private bool _defaultTabIsSet = false;
    /// <summary>
    /// Created at the end of ShowActionObject and exposed through MetaQueryView and
    /// ClientTaskObject.
    /// </summary>
    private IMetaQueryView _metaQueryView;
    /// <summary>
    /// Temporary shortcut files from drag operations and AddShortcutFilePath; Dispose deletes each
    /// one that still exists.
    /// </summary>
    private StringCollection _shortcutsFilePaths;
    private TableLayoutPanel _tableLayoutPanel;
    /// <summary>
    /// Name given to every list grid, so the handlers can find the grid with
    /// tabPage.Controls[LIST_VIEW_CONTROL].
    /// </summary>
    private readonly string LIST_VIEW_CONTROL = "ListViewControl";
    /// <summary>
    /// Name of the Find tab's layout panel, used as the key when Dispose and
    /// GetFindListResultViewControl look it up.
    /// </summary>
    protected readonly string TAB_TABLE_LAYOUT = "TabLayoutPanel";
    #endregion

    #region Fix Code Analyzer Errors
    /// <summary>
    /// Construction does no setup; everything is built in ShowActionObject.
    /// </summary>
    protected ActionObjectBaseWorkItem() { }
    #endregion

    #region Protected Methods
    protected abstract void SetSpecificLDStrings();
    protected abstract EntityMetadata GetEntityMetaData(MetadataCatalog metadataCatalog);
    protected abstract void ModifyDisplayColumnProperties(ref DisplayColumnList displayColumnList, ActionObjectsFilter actionObjectFilter);
    protected abstract ButtonBar CreateButtonBar();
    protected abstract bool HandleSpecificCommand(CommandMessage btnMsg, IEnumerable<IDomainObject> selectedItems, ResultsViewControl currentListView);
    protected abstract object GetSelectedItem(IEnumerable<IDomainObject> selectedItems);
    protected abstract ActionContent GetActionContentType();
    protected abstract void AddContextMenuToGrid(ResultsViewControl listView, bool isRecentItems);
    
    /// <summary>
    /// The default forbids deletion. The Delete menu stays disabled and the Delete key does nothing
    /// unless an override returns true for the selection.
    /// </summary>
    protected virtual bool CanDeleteSelectedAO(IEnumerable<IDomainObject> selectedItems)
    {
        return false;
    }

    protected virtual void SetUpUserPermissions()
    {
      // Overrides should have code in here to update the permission variables based on the user's permissions.        
    }

    /// <summary>
    /// Looks up the table's own task pad in the user profile, falls back to a default one when
    /// there is no table name or none is set, and wraps it for the UI. Any exception is logged and
    /// returns null. When there is no data access service, an empty task pad is returned instead.
    /// </summary>
    protected virtual DordeLix.Pivotal.Engine.UI.DataTypes.Navigation.TaskPad CreateTaskPad(string tableName)
    {
      IDataAccessService dataAccessService = this.AppAddin.Services.Get<IDataAccessService>();
      if (dataAccessService != null)
      {
        try
        {
          DordeLix.Pivotal.Engine.Client.Types.TaskPad crmCustomTaskControl = null;
          if (tableName != null)
          {
            Table metaItem = dataAccessService.SystemClient.UserProfile.GetMetaItem<Table>(tableName);
            if (metaItem != null)
            {
              crmCustomTaskControl = dataAccessService.SystemClient.UserProfile.GetMetaItemForItem<DordeLix.Pivotal.Engine.Client.Types.TaskPad>(metaItem);
            }
          }
          if (crmCustomTaskControl == null)
          {
            // This fallback covers both a null table name and a table whose metadata or task pad
            // lookup came back null.
            crmCustomTaskControl = GetDefaultTaskpad(dataAccessService, _log);
          }
          return new DordeLix.Pivotal.Engine.UI.DataTypes.Navigation.TaskPad(crmCustomTaskControl);
        }
        catch (Exception e)
        {
          _log.Error(ResourceLibrary.GetString("Error_UnabletoCreate_Taskpad"), e);
          return null;
        }
      }
      else
      {
        return new DordeLix.Pivotal.Engine.UI.DataTypes.Navigation.TaskPad();
      }
    }

    /// <summary>
    /// Returns the table's DisplayName, or its Name when DisplayName is empty, or _tableName when
    /// the table is not found or the lookup throws. A null or empty _tableName is returned as it
    /// is. Example: DisplayName "" and Name "Company" gives "Company".
    /// </summary>
    protected virtual string GetTableDisplayName()
    {
      if (string.IsNullOrEmpty(_tableName))
      {
        return _tableName;
      }

      string tableDisplayName = _tableName;

      try
      {
        if (DataAccessService != null)
        {
          Table table = DataAccessService.SystemClient.UserProfile.GetMetaItem<Table>(_tableName);
          if (table != null)
          {
            tableDisplayName = string.IsNullOrEmpty(table.DisplayName) ? table.Name : table.DisplayName;
            return tableDisplayName;
          }
        }
      }
      catch (Exception)
      {
        // Nothing has been assigned yet when the lookup throws, so this returns the raw table
        // name.
        return tableDisplayName;
      }
      return _tableName;
    }

    /// <summary>
    /// Sets the title to "&lt;table display name&gt; - &lt;text for AO_TITLE_DESC&gt;", or uses the
    /// AllTables text in place of the table name when there is no table. Example: a table named
    /// Company with display name Companies gives "Companies - " followed by the description text.
    /// Metadata errors are logged, and the raw table name is used.
    /// </summary>
    protected virtual void UpdateTitle()
    {
      if (string.IsNullOrEmpty(_tableName))
      {
        base.Title = LDService.GetText("SC_ACTIONOBJECTS", "AllTables") + " - " + LDService.GetText("SC_ACTIONOBJECTS", AO_TITLE_DESC);
        return;
      }

      string tableDisplayName = _tableName;

      try
      {
        if (DataAccessService != null)
        {
          Table table = DataAccessService.SystemClient.UserProfile.GetMetaItem<Table>(_tableName);
          if (table != null)
          {
            tableDisplayName = string.IsNullOrEmpty(table.DisplayName) ? table.Name : table.DisplayName;
          }
        }
      }
      catch (Exception e)
      {
        _log.Error(ResourceLibrary.GetString("Error_GettingTableMetadata"), e);
      }
      base.Title = tableDisplayName + " - " + LDService.GetText("SC_ACTIONOBJECTS", AO_TITLE_DESC);
    }
    #endregion

    #region Event handlers
    /// <summary>
    /// Finds the grid on the selected tab and sends AO_SELECTION_CHANGED so the subclass can update
    /// its buttons. The Copy menu item is then enabled only while at least one row is selected.
    /// </summary>
    protected void listResultsViewSelectionChanged(object sender, IafMessageEventArgs e)
    {      
      TabPage tabPage = _tabControl.SelectedTab;
      ResultsViewControl listView = null;

      if (tabPage == null)
      {
        return;
      }

      if (tabPage == _findListTabPage)
      {
        listView = GetFindListResultViewControl();
      }
      else
      {
        listView = tabPage.Controls[LIST_VIEW_CONTROL] as ResultsViewControl;
      }

      CommandMessage btnMsg = new CommandMessage();
      btnMsg.Name = AO_SELECTION_CHANGED;
      HandleSpecificCommand(btnMsg, listView.SelectedItems, listView);

      // Enable and disable copy menu
      bool enabled = listView.SelectedRowIndexes.Count > 0;
      AppAddin.EnableMainMenuItem("SC_Copy", enabled);
    }
    
    /// <summary>
    /// Handles both double click and Enter. When the hosting action is a legacy modal one aimed at
    /// a modal window or form, the selected record is returned to the caller instead. Otherwise an
    /// OpenRecord command goes to the subclass, and only workflow items refresh afterwards.
    /// </summary>
    protected void listResultsViewCellMouseDoubleClick(object sender, IafMessageEventArgs e)
    {      
      TabPage tabPage = _tabControl.SelectedTab;
      ResultsViewControl listView = null;

      if (tabPage == null)
      {
        return;
      }

      if (tabPage == _findListTabPage)
      {
        listView = GetFindListResultViewControl();
      }
      else
      {
        listView = tabPage.Controls[LIST_VIEW_CONTROL] as ResultsViewControl;
      }

      // The action that opened this panel is looked up on the parent work item by the host panel's
      // name.
      Engine.Client.Services.Interfaces.IAction action = ParentWorkItem.GetCommandMessage(HostPanel.Name) as Engine.Client.Services.Interfaces.IAction;
      if (((IActionInternal)action).IsLegacyModal)
      {
        if (action.TargetWindow == Engine.Client.Services.Interfaces.ActionTargetWindow.Modal || action.TargetWindow == Engine.Client.Services.Interfaces.ActionTargetWindow.Form)
        {
          HandleSelectRecordOnLegacyModalDialog(listView.SelectedItems, action);
          return;
        }
      }

      CommandMessage btnMsg = new CommandMessage();
      btnMsg.Name = "OpenRecord";
      bool refreshData = HandleSpecificCommand(btnMsg, listView.SelectedItems, listView);
      if (refreshData && this is WorkflowWorkItem)
      {
        this.RefreshResultViewControls();
      }
    }

    /// <summary>
    /// Counts at most two items. Only when exactly one is selected does it read the value of the
    /// first primary key field, convert it to an Id and set ModalReturnValue to {id bytes, false},
    /// then close the panel. With zero or several items selected, nothing happens and the panel
    /// stays open.
    /// </summary>
    private void HandleSelectRecordOnLegacyModalDialog(IEnumerable<IDomainObject> selectedItems, Engine.Client.Services.Interfaces.IAction action)
    {
      if (selectedItems == null || action == null)
      {
        return;
      }

      int index = 0;
      IDomainObject item = null;
      foreach (IDomainObject selectedItem in selectedItems)
      {
        item = selectedItem;
        index++;
        // Stopping at two is enough to tell one selection from many without walking the whole
        // sequence.
        if (index > 1)
          break;
      }

      if (index == 1)
      {
        string keyFieldName = ((DordeLix.Iaf.DomainObjects.Metadata.EntityMetadata)item.Metadata.BaseClass).PrimaryKeyFieldNames[0];
        object id = ((DomainObjectAttribute)item.GetAttribute(keyFieldName)).Value;
        DordeLix.Pivotal.Engine.Id pivotalId = Pivotal.Engine.Id.Create(id);
        action.ModalReturnValue = new object[2] { pivotalId.ToByteArray(), false };
        AppAddin.ClosePanel(this.HostPanel.Name);
      }
    }

    /// <summary>
    /// Workflow items never start a drag. For other items, the search service builds a drop file
    /// for the selection, a copy drag runs, and the dropped file paths are recorded so Dispose can
    /// delete them.
    /// </summary>
    protected void listResultsViewDragDropPreview(object sender, IafMessageEventArgs e)
    {
      if (this is WorkflowWorkItem)
      {
        return;
      }

      TabPage tabPage = _tabControl.SelectedTab;
      ResultsViewControl listView = null;

      if (tabPage == null)
      {
        return;
      }

      if (tabPage == _findListTabPage)
      {
        listView = GetFindListResultViewControl();
      }
      else
      {
        listView = tabPage.Controls[LIST_VIEW_CONTROL] as ResultsViewControl;
      }

      ActionContent actionContentType = GetActionContentType();

      System.Windows.Forms.IDataObject dataObject = SearchInternalService.CreateDropFileForSelections(listView.SelectedItems, actionContentType);

      // WinForms DoDragDrop returns only after the drop ends or is cancelled, so the file list
      // below is read once the drag is over.
      listView.DoDragDrop(dataObject, DragDropEffects.Copy);

      StringCollection filePaths = ((DataObject)dataObject).GetFileDropList();
      foreach (string filePath in filePaths)
      {
        _shortcutsFilePaths.Add(filePath);
      }
    }   
    #endregion
    #region Public Methods
    /// <summary>
    /// Forwards a button bar message, with the current tab's selection, to the subclass and
    /// refreshes every grid when it returns true. Nothing happens when there is no selected tab or
    /// no grid on it, such as the Find tab before it holds a result view.
    /// </summary>
    public virtual void HandleButtonClick(CommandMessage btnMsg)
    {
      ResultsViewControl listView = null;

      TabPage tabPage = _tabControl.SelectedTab;
      if (tabPage == null)
      {
        return;
      }

      if (tabPage == _findListTabPage)
      {
        listView = GetFindListResultViewControl();
      }
      else
      {
        listView = tabPage.Controls[LIST_VIEW_CONTROL] as ResultsViewControl;
      }
      if (listView != null)
      {
        bool refreshData = HandleSpecificCommand(btnMsg, listView.SelectedItems, listView);
        if (refreshData)
        {
          this.RefreshResultViewControls();
        }
      }
    }

    internal string TableName
    {
      get { return _tableName; }
    }

    internal IMetaQueryView MetaQueryView
    {
      get { return _metaQueryView; }
    }

    /// <summary>
    /// This is null until ShowActionObject has run.
    /// </summary>
    public override object ClientTaskObject
    {
      get { return this.MetaQueryView; }
    }

    internal bool DefaultTabIsSet
    {
      get { return _defaultTabIsSet; }
      set { _defaultTabIsSet = value; }
    }

    /// <summary>
    /// Order matters here. SetSpecificLDStrings must fill the key fields before the GetText calls
    /// read them. The tab control must exist before any AddTabPage call. Permissions are set up
    /// before CreateButtonBar.
    /// </summary>
    public IMetaQueryView ShowActionObject(PivotalWinFormPanel panel, string tableName)
    {
      SetSpecificLDStrings();

      _recentListPageTitle = LDService.GetText("SC_ACTIONOBJECTS", RECENT_LIST);
      _myListPageTitle = LDService.GetText("SC_ACTIONOBJECTS", MY_LIST);
      _allListPageTitle = LDService.GetText("SC_ACTIONOBJECTS", ALL_LIST);
      _findListPageTitle = LDService.GetText("SC_ACTIONOBJECTS", FIND_LIST);
      OPEN_BTN_NAME = LDService.GetText("SC_ACTIONOBJECTS", AO_OPEN_BTN);
      OPEN_IN_NEW_BTN_NAME = LDService.GetText("SC_ACTIONOBJECTS", AO_OPEN_IN_NEW_BTN);
      EDIT_BTN_NAME = LDService.GetText("SC_ACTIONOBJECTS", AO_EDIT_BTN);
      NEW_BTN_NAME = LDService.GetText("SC_ACTIONOBJECTS", AO_NEW_BTN);
      DUPLICATE_BTN_NAME = LDService.GetText("SC_ACTIONOBJECTS", AO_DUPLICATE_BTN);
      PROPERTIES_BTN_NAME = LDService.GetText("SC_ACTIONOBJECTS", AO_PROPERTIES_BTN);
      DELETE_BTN_NAME = LDService.GetText("SC_ACTIONOBJECTS", AO_DELETE_BTN);
      REFRESH_BTN_NAME = LDService.GetText("SC_ACTIONOBJECTS", "SC_Refresh");
      UnableToDeleteSearch = LDService.GetText("SC_ACTIONOBJECTS", "Error_UnableToDeleteSearch");

      HostPanel = panel;
      _tableName = tableName;

      if (_shortcutsFilePaths == null)
      {
        _shortcutsFilePaths = new StringCollection();
      }

      // Create Tab Control
      _tabControl = CreateTabControl();
      _tabControl.SelectedIndexChanged += OnTabSelectionChanged;

      // The panel stays hidden while the controls are added and is shown again at the end, so a
      // partly built layout is never displayed.
      HostPanel.Hide();
      HostPanel.Controls.Add(_tabControl);

      //Recent Lists
      if (!(this is WorkflowWorkItem))
      {
        // Each list tab is built in its own try block, so a failing query is logged and only that
        // tab is lost; its page field stays null and the other tabs still appear.
        try
        {
          _recentListResultsView = RunQueryAndCreateResultListView(tableName, ActionObjectsFilter.Recent);
          AddContextMenuToGrid(_recentListResultsView, true);
          AddTabPage(ref _recentListTabPage, ref _recentListPageTitle, ref _recentListResultsView);
        }
        catch (Exception e)
        {
          _log.Error(e.Message, e);
        }
      }

      //Create My List tab page.
      try
      {
        _myListResultsView = RunQueryAndCreateResultListView(tableName, ActionObjectsFilter.My);
        AddContextMenuToGrid(_myListResultsView, false);
        AddTabPage(ref _myListTabPage, ref _myListPageTitle, ref _myListResultsView);
      }
      catch(Exception e)
      {
        _log.Error(e.Message, e);
      }

      try
      {
        _allListResultsView = RunQueryAndCreateResultListView(tableName, ActionObjectsFilter.All);
        AddContextMenuToGrid(_allListResultsView, false);
        AddTabPage(ref _allListTabPage, ref _allListPageTitle, ref _allListResultsView);
      }
      catch(Exception e)
      {
        _log.Error(e.Message, e);
      }

      // Only the filter subclass gets a Find tab. Its grid is not built here; the user control's
      // table layout, renamed to TAB_TABLE_LAYOUT, is placed on the page, and the lookups expect
      // it to hold a control named SearchResultView.
      if (this is FilterActionObjectWorkItem)
      {
        try
        {
          _findListResultsView = null;
          AddTabPage(ref _findListTabPage, ref _findListPageTitle, ref _findListResultsView);
          FindSearchesUserControl fc = new FindSearchesUserControl(this);
          fc.Dock = DockStyle.Fill;
          fc.InitializeControl();
          fc.tableLayoutPanel.Name = TAB_TABLE_LAYOUT;
          _tableLayoutPanel = fc.tableLayoutPanel;
          _findListTabPage.Controls.Add(_tableLayoutPanel);
        }
        catch (Exception e)
        {
          _log.Error(e.Message, e);
        }
      }

      // The task pad, permissions, button bar and title are set after the tabs exist, and in that
      // order, because CreateButtonBar may depend on the permission flags.
      TaskPad = CreateTaskPad(tableName);
      SetUpUserPermissions();

      ButtonBar = CreateButtonBar();
      UpdateTitle();

      _highContrastManager = new StudioUtilities.WinFormHighContrastManager();
      _highContrastManager.Initialize(_tabControl, false, true);

      HostPanel.BackColor = Color.White;
      HostPanel.Show();

      _metaQueryView = new MetaQueryView { WorkItem = this };

      return _metaQueryView;
    }

    /// <summary>
    /// Only the first call has an effect; after that DefaultTabIsSet stays true. For recently
    /// modified items it tries My, then Recent, then All, moving on when a list has nothing loaded.
    /// For recently used items it tries Recent, then My, then All. Example: with My empty and
    /// Recent holding a row, the Recent tab is chosen. Any other filter leaves the current tab.
    /// </summary>
    public void SelectDefaultTab(MetaQueryAdditionalFilter additionalFilter)
    {
      if (!DefaultTabIsSet)
      {
        if (additionalFilter == MetaQueryAdditionalFilter.AllActionObjects)
        {
          _tabControl.SelectedTab = _allListTabPage;
        }
        else if (additionalFilter == MetaQueryAdditionalFilter.MyRecentlyModifiedActionObjects)
        {
          _tabControl.SelectedTab = _myListTabPage;
          if (IsListEmpty(_myListResultsView))
          {
            _tabControl.SelectedTab = _recentListTabPage;
            if (IsListEmpty(_recentListResultsView))
            {
              _tabControl.SelectedTab = _allListTabPage;
            }
          }
        }
        else if (additionalFilter == MetaQueryAdditionalFilter.AllRecentlyUsedActionObjects)
        {
          _tabControl.SelectedTab = _recentListTabPage;
          if (IsListEmpty(_recentListResultsView))
          {
            _tabControl.SelectedTab = _myListTabPage;
            if (IsListEmpty(_myListResultsView))
            {
              _tabControl.SelectedTab = _allListTabPage;
            }
          }
        }
      }
      DefaultTabIsSet = true;
    }

    /// <summary>
    /// Disposes each grid not already disposed, then the Find tab's grid and result view, then the
    /// tab control after clearing its pages and the high contrast manager. Finally it deletes the
    /// temporary shortcut files that still exist. All of this happens only when disposing is true.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (_allListResultsView != null)
        {
          if (!_allListResultsView.IsDisposed)
          {
            _allListResultsView.Dispose();
          }
        }
        if (_myListResultsView != null)
        {
          if (!_myListResultsView.IsDisposed)
          {
            _myListResultsView.Dispose();
          }
        }
        if (_recentListResultsView != null)
        {
          if (!_recentListResultsView.IsDisposed)
          {
            _recentListResultsView.Dispose();
          }
        }

        //Dispose the FindSearchResultView
        if (_findListTabPage != null)
        {
          // The inner grid is disposed first, and then the result view that contains it is found
          // again by name and disposed.
          ResultsViewControl findListResultViewControl = GetFindListResultViewControl();
          if (findListResultViewControl != null)
          {
            if (!findListResultViewControl.IsDisposed)
            {
              findListResultViewControl.Dispose();
            }
          }
          TableLayoutPanel tableLayoutPanel = _findListTabPage.Controls[TAB_TABLE_LAYOUT] as TableLayoutPanel;
          if (tableLayoutPanel != null)
          {
            FindSearchResultView srv = tableLayoutPanel.Controls["SearchResultView"] as FindSearchResultView;
            if (srv != null)
            {
              srv.Dispose();
            }
          }
        }
        if (_tabControl != null)
        {
          if (!_tabControl.IsDisposed)
          {
            _tabControl.TabPages.Clear();
            _tabControl.Dispose();
          }
        }

        if ((_highContrastManager != null) && (!_highContrastManager.IsDiposed))
        {
          _highContrastManager.Dispose();
        }

        //Delete all the temp si files created.
        if (_shortcutsFilePaths != null && _shortcutsFilePaths.Count > 0)
        {
          foreach (string filePath in _shortcutsFilePaths)
          {
            if (System.IO.File.Exists(filePath))
            {
              System.IO.File.Delete(filePath);
            }
          }
        }
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Returns the subclass's reading of the current tab's selection, or null when there is no
    /// selected tab or no grid.
    /// </summary>
    internal object GetSelectedItem()
    {
      ResultsViewControl listView = null;

      TabPage tabPage = _tabControl.SelectedTab;
      if (tabPage == null)
      {
        return null;
      }

      if (tabPage == _findListTabPage)
      {
        listView = GetFindListResultViewControl();
      }
      else
      {
        listView = tabPage.Controls[LIST_VIEW_CONTROL] as ResultsViewControl;
      }

      if (listView != null)
      {
        return GetSelectedItem(listView.SelectedItems);
      }
      return null;
    }

    /// <summary>
    /// Refresh is enabled whenever a grid exists, Copy only when rows are selected, and Delete as
    /// CanDeleteSelectedAO decides. Save, Save As, Cut, Paste and Select All are always disabled
    /// here. With no selected tab, it returns before touching any menu item.
    /// </summary>
    public override void UpdateMenuItemStates()
    {
      ResultsViewControl listView = null;

      TabPage tabPage = _tabControl.SelectedTab;
      if (tabPage == null)
      {
        return;
      }

      if (tabPage == _findListTabPage)
      {
        listView = GetFindListResultViewControl();
      }
      else
      {
        listView = tabPage.Controls[LIST_VIEW_CONTROL] as ResultsViewControl;
      }

      bool canCopyItems = false;
      bool canDelete = false;
      bool canRefresh = false;

      if (listView != null)
      {
        canCopyItems = listView.SelectedRowIndexes.Count > 0;
        canRefresh = true;
        canDelete = CanDeleteSelectedAO(listView.SelectedItems);
      }

      this.AppAddin.EnableMainMenuItem("SC_Refresh", canRefresh);
      AppAddin.EnableMainMenuItem("SC_Copy", canCopyItems);
      this.AppAddin.EnableMainMenuItem("SC_Delete", canDelete);

      AppAddin.EnableMainMenuItem("SC_Save", false);
      AppAddin.EnableMainMenuItem("SC_SaveAs", false);
      AppAddin.EnableMainMenuItem("SC_Cut", false);
      AppAddin.EnableMainMenuItem("SC_Paste", false);
      AppAddin.EnableMainMenuItem("SC_SelectAll", false);
    }

    /// <summary>
    /// Sends AO_COPY_OBJECT for the current selection. The return value is ignored, so a copy never
    /// refreshes the grids.
    /// </summary>
    internal void CopyObject()
    {
      ResultsViewControl listView = null;
      TabPage tabPage = _tabControl.SelectedTab;

      if (tabPage == null)
      {
        return;
      }

      if (tabPage == _findListTabPage)
      {
        listView = GetFindListResultViewControl();
      }
      else
      {
        listView = tabPage.Controls[LIST_VIEW_CONTROL] as ResultsViewControl;
      }

      CommandMessage btnMsg = new CommandMessage();
      btnMsg.Name = AO_COPY_OBJECT;
      HandleSpecificCommand(btnMsg, listView.SelectedItems, listView);
    }

    /// <summary>
    /// Maps a button position to its name and delegates, so both overloads follow the same enabling
    /// rules.
    /// </summary>
    protected void SetButtonStatus(int index, bool status)
    {
      ButtonBarButton buttonBarButton = ButtonBar.Buttons[index];
      SetButtonStatus(buttonBarButton.Name, status);
    }

    /// <summary>
    /// Disabling always applies. Enabling a ButtonBarButtonEx applies only when its
    /// IsPlatformUpdateEnable is true. Example: an Ex button with that flag false stays disabled
    /// when status is true. Unknown names are ignored, and Enabled is written only when it actually
    /// changes.
    /// </summary>
    protected void SetButtonStatus(string name, bool status)
    {
      ButtonBarButton buttonBarButton = GetButtonBarButtonFromCollection(name);
      if ((buttonBarButton != null) && (buttonBarButton is ButtonBarButtonEx))
      {
        ButtonBarButtonEx buttonBarButtonEx = buttonBarButton as ButtonBarButtonEx;

        bool canApplyStatus = true;
        if (status)
        {
          canApplyStatus = buttonBarButtonEx.IsPlatformUpdateEnable;
        }

        if (canApplyStatus && status != buttonBarButtonEx.Enabled)
        {
          ButtonBar.Buttons[name].Enabled = status;
        }
      }
      else if ((buttonBarButton != null) && (status != buttonBarButton.Enabled))
      {
        ButtonBar.Buttons[name].Enabled = status;
      }
    }

    protected ButtonBarButton GetButtonBarButtonFromCollection(string name)
    {
      // Returns null when there is no button bar or no name.
      if (ButtonBar != null)
      {
        if (name == null)
          return null;

        //ButtonBar.Buttons[String] will never return null than it just throws an exception,
        //doing robust programming
        ButtonBarButton item = null;
        try
        {
          item = ButtonBar.Buttons[name];
        }
        catch (Exception)
        {
          return null;
        }
 
        return item;
      }
      return null;
    }

    /// <summary>
    /// Reruns each grid's query in its own try block, so one failure is logged without stopping the
    /// others. It then refreshes the title. Only when this panel is the active panel of the active
    /// add-in does it move focus to the grid on the selected tab.
    /// </summary>
    internal void RefreshResultViewControls()
    {
      //re-execute the query
      try
      {
        if (_allListResultsView != null)
        {
          _allListResultsView.RefreshDataGrid();
        }
      }
      catch (Exception e)
      {
        _log.Error(ResourceLibrary.GetString("Error_UnableToRefresh_ResultsView"), e);
      }
      try
      {
        if (_myListResultsView != null)
        {
          _myListResultsView.RefreshDataGrid();
        }
      }
      catch (Exception e)
      {
        _log.Error(ResourceLibrary.GetString("Error_UnableToRefresh_MyResultsView"), e);
      }
      try
      {
        if (_recentListResultsView != null)
        {
          _recentListResultsView.RefreshDataGrid();
        }
      }
      catch (Exception e)
      {
        _log.Error(ResourceLibrary.GetString("Error_UnableToRefresh_RecentListView"), e);
      }
      try
      {
        ResultsViewControl findListResultViewControl = GetFindListResultViewControl();
        if (findListResultViewControl != null)
        {
          findListResultViewControl.RefreshDataGrid();
        }
      }
      catch (Exception e)
      {
        _log.Error(ResourceLibrary.GetString("Error_UnableToRefresh_FindListView"), e);
      }

      this.RefreshTitleInUI();

      if (_tabControl != null && _tabControl.SelectedTab != null)
      {
        if (ClientUtils.GetActiveApplicationAddinName().Equals(ParentWorkItem.AppAddin.Name, StringComparison.Ordinal) &&
         ClientUtils.GetActivePanelName().Equals(this.HostPanel.Name))
        {
          TabPage tabPage = _tabControl.SelectedTab;
          if (tabPage == _findListTabPage)
          {
            ResultsViewControl findListResultViewControl = GetFindListResultViewControl();
            if (findListResultViewControl != null)
            {
              findListResultViewControl.Focus();
            }
          }
          else
          {
            ResultsViewControl listView = tabPage.Controls[LIST_VIEW_CONTROL] as ResultsViewControl;
            if (listView != null)
            {
              listView.Focus();
            }
          }
        }
      }
    }

    protected static ButtonBarButton CreateButton(string displayName, bool enabled, CommandMessage msg)
    {
      ButtonBarButton button = new ButtonBarButton();
      button.DisplayName = displayName;
      button.Action = msg;
      button.Enabled = enabled;
      return button;
    }

    /// <summary>
    /// IsPlatformUpdateEnable starts true, so SetButtonStatus can enable this button until that
    /// flag is cleared.
    /// </summary>
    protected static ButtonBarButton CreateButtonEx(string displayName, bool enabled, CommandMessage msg)
    {
      ButtonBarButtonEx button = new ButtonBarButtonEx();
      button.DisplayName = displayName;
      button.Action = msg;
      button.Enabled = enabled;
      button.IsPlatformUpdateEnable = true;
      return button;
    }

    /// <summary>
    /// A null grid counts as empty. A grid counts as non-empty as soon as AllCurrentlyLoadedItems
    /// yields one non-null item. SelectDefaultTab relies on this check for its fallbacks.
    /// </summary>
    protected static bool IsListEmpty(ResultsViewControl resultsViewControl)
    {
      if (resultsViewControl != null)
      {
        foreach (IDomainObject rowData in resultsViewControl.AllCurrentlyLoadedItems)
        {
          if (rowData != null)
            return false;
        }
      }
      return true;
    }    

    /// <summary>
    /// Returns false and stores nothing when the path is null or empty, or when the collection does
    /// not exist yet because ShowActionObject has not run. Duplicate paths are kept, and Dispose
    /// checks that each file exists before deleting it.
    /// </summary>
    protected bool AddShortcutFilePath(string filePath)
    {
      bool retVal = false;
      //Add the file path to the collection
      if (_shortcutsFilePaths != null && !string.IsNullOrEmpty(filePath))
      {
        _shortcutsFilePaths.Add(filePath);
        retVal = true;
      }
      return retVal;
    }

    /// <summary>
    /// Reads the table's TableSettings and sets each flag true only when settings exist and grant
    /// that right; missing settings mean no permission. When an exception occurs it is logged,
    /// flags set before the failure keep their new values, and the rest stay as they were.
    /// </summary>
    protected void SetUpUserPermissionsForAOTable(string actionObjectTableName)
    {
      try
      {
        TableSettings tableSettings;
        // Grab the user's permissions for the given table.
        DataAccessService.SystemClient.UserProfile.TryGetMetaSettings<TableSettings, Table>(actionObjectTableName, out tableSettings);
        if (tableSettings == null || !tableSettings.CanDelete)
        {
          this._userHasDeletePermission = false;
        }
        else
        {
          this._userHasDeletePermission = true;
        }

        tableSettings = null;
        DataAccessService.SystemClient.UserProfile.TryGetMetaSettings<TableSettings, Table>(actionObjectTableName, out tableSettings);
        if (tableSettings == null || !tableSettings.CanInsert)
        {
          this._userHasInsertPermission = false;
        }
        else
        {
          this._userHasInsertPermission = true;
        }

        tableSettings = null;
        DataAccessService.SystemClient.UserProfile.TryGetMetaSettings<TableSettings, Table>(actionObjectTableName, out tableSettings);
        if (tableSettings == null || !tableSettings.CanUpdate)
        {
          this._userHasUpdatePermission = false;
        }
        else
        {
          this._userHasUpdatePermission = true;
        }
      }
      catch (Exception e)
      {
        _log.Error(ResourceLibrary.GetString("Error_UnabletoSet_UserPermissions"), e);
      }
    }

    /// <summary>
    /// Follows the Find tab, then the layout named TAB_TABLE_LAYOUT, then the control named
    /// SearchResultView, then its ResultViewControl. It returns null at any missing link, for
    /// example when there is no Find tab or the result view has not been added yet.
    /// </summary>
    protected ResultsViewControl GetFindListResultViewControl()
    {
      ResultsViewControl resultsViewControl = null;

      if (_findListTabPage != null)
      {
        TableLayoutPanel tableLayoutPanel = _findListTabPage.Controls[TAB_TABLE_LAYOUT] as TableLayoutPanel;
        if (tableLayoutPanel != null)
        {
          FindSearchResultView srv = tableLayoutPanel.Controls["SearchResultView"] as FindSearchResultView;
          if (srv != null)
          {
            resultsViewControl = srv.ResultViewControl;
          }
        }
      }
      return resultsViewControl;
    }
    #endregion

    #region Private Methods
    private static TabControlWithStyle CreateTabControl()
    {
      return new TabControlWithStyle { Dock = DockStyle.Fill, Style = DisplayStyle.Default };
    }

    /// <summary>
    /// Pads the title with a space on each side, so "My" becomes " My ".
    /// </summary>
    private static TabPage CreateTabPage(string pageTitle)
    {
      return new TabPage { Text = " " + pageTitle + " " };
    }

    /// <summary>
    /// The ref parameter gives the new page to the caller's field, which is how _findListTabPage is
    /// set even though its grid is null. The page is added to the tab control before the grid, and
    /// layout resumes without forcing an immediate pass.
    /// </summary>
    private void AddTabPage(ref TabPage tabPage, ref string tabPageTitle, ref ResultsViewControl resultsViewControl)
    {
      tabPage = CreateTabPage(tabPageTitle);
      _tabControl.TabPages.Add(tabPage);
      tabPage.SuspendLayout();

      if (resultsViewControl != null)
      {
        tabPage.Controls.Add(resultsViewControl);
      }

      tabPage.ResumeLayout(false);
    }

    protected static IParam CreateParameter(string paramName, object paramValue)
    {
      IParam param = new Param();
      param.ParamName = paramName;
      param.ParamValue = paramValue;
      return param;
    }

    /// <summary>
    /// Builds an entity query limited by the named filter, adds sorting, keeps only the visible
    /// display columns, and wraps everything in a grid wired to this class's handlers. Exceptions
    /// from metadata or query setup propagate to ShowActionObject, which logs them and skips that
    /// tab.
    /// </summary>
    private ResultsViewControl RunQueryAndCreateResultListView(string tableName, ActionObjectsFilter actionObjectFilter)
    {
      CrmMetadataCatalog md = SearchInternalService.CrmMetadataCatalog as CrmMetadataCatalog;
      EntityMetadata entityMetaData = GetEntityMetaData(md);

      IQuery query = new EntityQuery(entityMetaData, true);
      FilterNode filterNode = (FilterNode)query.Where.CreateFilterNode("PivotalSearchOnActionObjectInternalUseOnly");

      //Add parameters to the named filter
      IParamCollection filterParams = new ParamCollection();

      // Only null switches to AllTables=true; an empty string is still sent as a TableName
      // parameter.
      if (tableName != null)
      {
        IParam tableParam = CreateParameter("TableName", tableName);
        filterParams.Add(tableParam);
      }
      else
      {
        IParam allTablesParam = CreateParameter("AllTables", true);
        filterParams.Add(allTablesParam);
      }

      IParam actionObjectFilterParam = CreateParameter("Filter", actionObjectFilter);
      filterParams.Add(actionObjectFilterParam);

      SearchInternalService.AddParametersToNamedFilterNode(ref filterNode, filterParams);
      query.Where.RootNode.AddCondition(filterNode);

      // Order recent list by last run date and then by name
      if (actionObjectFilter == ActionObjectsFilter.Recent)
      {
        IEntityField entityField = entityMetaData.GetField("Last_Run_Date");
        if (entityField != null)
        {
          query.AddOrderBy(entityField, SortDirectionList.Descending);
        }
        entityField = entityMetaData.GetField(NAME_FIELD);
        if (entityField != null)
        {
          query.AddOrderBy(entityField, SortDirectionList.Ascending);
        }
      }
      else if (string.IsNullOrEmpty(tableName))
      {
        // Sort by table name and then by name
        try
        {
          IEntityField entityField = entityMetaData.GetField("Table_Name");
          if (entityField != null)
          {
            query.AddOrderBy(entityField, SortDirectionList.Ascending);
          }
          entityField = entityMetaData.GetField(NAME_FIELD);
          if (entityField != null)
          {
            query.AddOrderBy(entityField, SortDirectionList.Ascending);
          }
        }
        catch (Exception)
        {

        }        
      }
      else
      {
        IEntityField entityField = entityMetaData.GetField(NAME_FIELD);
        if (entityField != null)
        {
          query.AddOrderBy(entityField, SortDirectionList.Ascending);
        }
      }

      DisplayColumnList displayColumnList;
      
      // The column list comes from the metadata catalog for this query, and the subclass can then
      // change it, including which columns are visible.
      displayColumnList = md.GetDisplayColumnListByName(null, query);

      ModifyDisplayColumnProperties(ref displayColumnList, actionObjectFilter);

      // Display only the visible columns

      List<DisplayColumn> invisibleColumnsList = new List<DisplayColumn>();
      foreach (DisplayColumn displayColumn in displayColumnList.Columns)
      {
        if (!displayColumn.IsVisible)
        {
          invisibleColumnsList.Add(displayColumn);
        }
      }
      foreach (DisplayColumn displayColumn in invisibleColumnsList)
      {
        displayColumnList.Columns.Remove(displayColumn);
      }

      LanguageDictionaryLookupText lookupText = new LanguageDictionaryLookupText();
      ResultsViewControl listResultsView = new ResultsViewControl(displayColumnList, entityMetaData, query, lookupText);
      // Grids allow single-row selection only and have drag enabled. The built-in context menu is
      // off, and subclasses attach their own through AddContextMenuToGrid.
      listResultsView.UseInMemorySorting = false;
      listResultsView.Name = LIST_VIEW_CONTROL;
      listResultsView.Dock = DockStyle.Fill;
      listResultsView.AllowMultiRowSelection = false;
      listResultsView.EnableContextMenu = false;
      listResultsView.ShowMatchingRecordsInformation = false;
      listResultsView.TabStop = true;
      listResultsView.DragDropEnabled = true;
      listResultsView.CellMouseDoubleClick += new EventHandler<IafMessageEventArgs>(listResultsViewCellMouseDoubleClick);
      // Enter uses the double-click handler, so both open the record or return it to a legacy
      // modal caller.
      listResultsView.EnterKeyPressed += new EventHandler<IafMessageEventArgs>(listResultsViewCellMouseDoubleClick);

      // SelectionChanged is wired only once the grid's Load event fires, so selection changes made
      // before loading do not reach listResultsViewSelectionChanged.
      listResultsView.Load += delegate
      {
        listResultsView.SelectionChanged += new EventHandler<IafMessageEventArgs>(listResultsViewSelectionChanged);
      };
      listResultsView.DragDropPreview += new EventHandler<IafMessageEventArgs>(listResultsViewDragDropPreview);
      listResultsView.DeleteKeyPressed += new EventHandler<IafMessageEventArgs>(listResultsViewDeleteKeyPressed);

      return listResultsView;
    }     

    /// <summary>
    /// The Delete key acts only when CanDeleteSelectedAO allows it for the selection. It sends
    /// AO_DELETE_BTN and refreshes every grid when the subclass returns true.
    /// </summary>
    protected void listResultsViewDeleteKeyPressed(object sender, IafMessageEventArgs e)
    {
      TabPage tabPage = _tabControl.SelectedTab;
      ResultsViewControl listView = null;

      if (tabPage == null)
      {
        return;
      }

      if (tabPage == _findListTabPage)
      {
        listView = GetFindListResultViewControl();
      }
      else
      {
        listView = tabPage.Controls[LIST_VIEW_CONTROL] as ResultsViewControl;
      }

      if (listView != null && this.CanDeleteSelectedAO(listView.SelectedItems))
      {
        CommandMessage btnMsg = new CommandMessage();
        btnMsg.Name = AO_DELETE_BTN;
        bool refreshData = HandleSpecificCommand(btnMsg, listView.SelectedItems, listView);
        if (refreshData)
        {
          this.RefreshResultViewControls();
        }
      }
    }

    /// <summary>
    /// Layout the user controls in the Find tab
    /// </summary>
    /// <param name="fc"></param>
    /// <returns></returns>
    private TableLayoutPanel LayoutUserControls(FindSearchesUserControl fc)
    {
      // Builds one full-width column and two rows. Row 0 is SEARCH_PARAMS_USERCONTROL_HEIGHT (50)
      // pixels and holds the given control, and row 1 sizes to its content. The panel fills its
      // parent and scrolls.
      TableLayoutPanel tableLayoutPanel = new TableLayoutPanel();
      if (tableLayoutPanel != null)
      {
        tableLayoutPanel.Name = TAB_TABLE_LAYOUT;
        tableLayoutPanel.AutoScroll = true;
        tableLayoutPanel.AutoSize = true;
        tableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tableLayoutPanel.RowCount = 2;
        tableLayoutPanel.ColumnCount = 1;
        tableLayoutPanel.BorderStyle = System.Windows.Forms.BorderStyle.None;
        tableLayoutPanel.Dock = DockStyle.Fill;
        tableLayoutPanel.BackColor = Office2007ExtendedColorTable.GridBackground();

        //For Row 0.
        tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, SEARCH_PARAMS_USERCONTROL_HEIGHT));

        //For Row 1.
        tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        tableLayoutPanel.SuspendLayout();

        
        tableLayoutPanel.Controls.Add(fc, 0, 0);
      }
      tableLayoutPanel.ResumeLayout();
      return tableLayoutPanel;
    }
    #endregion   

    #region Private Event handlers
    /// <summary>
    /// On the Find tab with no result view yet, it sends AO_FILTER_SEARCH_SELECTED with null items
    /// and a null grid. Otherwise it sends AO_SELECTION_CHANGED for the new tab's grid and updates
    /// Copy, so buttons and menu follow the selection that is now visible.
    /// </summary>
    private void OnTabSelectionChanged(object sender, EventArgs e)
    {
      ResultsViewControl listView = null;
      TabPage tabPage = _tabControl.SelectedTab;

      if (tabPage == null)
      {
        return;
      }

      if (tabPage == _findListTabPage)
      {
        listView = GetFindListResultViewControl();
        if (listView == null)
        {
          CommandMessage tabChangeMsg = new CommandMessage();
          tabChangeMsg.Name = AO_FILTER_SEARCH_SELECTED;
          HandleSpecificCommand(tabChangeMsg, null, null);
          return;
        }
      }
      else
      {
        listView = tabPage.Controls[LIST_VIEW_CONTROL] as ResultsViewControl;
      }

      if (listView != null)
      {
        CommandMessage currTabChangedMsg = new CommandMessage();
        currTabChangedMsg.Name = AO_SELECTION_CHANGED;
        HandleSpecificCommand(currTabChangedMsg, listView.SelectedItems, listView);

        // Enable and disable copy menu
        bool enabled = listView.SelectedRowIndexes.Count > 0;
        AppAddin.EnableMainMenuItem("SC_Copy", enabled);
      }
    }

    #endregion

  }
}
