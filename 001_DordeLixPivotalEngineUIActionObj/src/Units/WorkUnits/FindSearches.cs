/*
 * Provides the search-finding filter bar: a name text box, a table drop-down, a created-by
 * drop-down and a Find button. InitializeControl localizes labels and fills both drop-downs from
 * the user profile's table and search metadata. Selection and text handlers cache the user's
 * choices in fields, and FindButton_Click packs those cached values into a FindSearchParameters
 * and fires a "FindSearch" ControlMessage through the work item's add-in. FindSearchParameters is
 * the serializable carrier of those criteria.
 */
using System;
using System.Windows.Forms;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Iaf.SmartClient.Message;
using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.WindowsFormControls;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects.Units.WorkUnits
{
    public partial class FindSearchesUserControl : UserControl
    {
        internal const string LDGroup = "SC_ACTIONOBJECTS";
        private const string ldGroup = LDGroup;

        /// <summary>
        /// Null when nothing is chosen or the blank table entry is committed.
        /// </summary>
        private Id _selectedTableId;
        private string _selectedSearchText;
        /// <summary>
        /// Holds the committed created-by text, which may be a name, the blank entry or the
        /// system-searches label.
        /// </summary>
        private string _createdBy;
        /// <summary>
        /// Localized label of the Created By entry that asks for system searches only.
        /// </summary>
        private string _systemSearchesOnlyLabel;
        private string _noCriteriaMessage;
        /// <summary>
        /// Recomputed on every Find click from the current created-by selection.
        /// </summary>
        private bool _isOnlySystemSearch;

        private readonly IActionService _actionService;
        private PivotalWorkItem _workItem;

        private IDataAccessService DataAccessService
        {
            // Fetched from the work item's services on each access rather than cached.
            get { return _workItem.Services.Get<IDataAccessService>(); }

        }

        public FindSearchesUserControl(PivotalWorkItem workItem)
        {
            _workItem = workItem;
            _actionService = workItem.Services.Get<IActionService>();
            InitializeComponent();
        }

        internal void InitializeControl()
        {
            ILanguageDictionaryService ldService = _workItem.Services.Get<ILanguageDictionaryService>();

            _searchNameLabel.Text = ldService.GetText(ldGroup, "LabelSearchName");
            _toolTipComponent.SetToolTip(_searchNameLabel, _searchNameLabel.Text);

            _tableLabel.Text = ldService.GetText(ldGroup, "LabelTableName");
            _toolTipComponent.SetToolTip(_tableLabel, _tableLabel.Text);

            _createdByLabel.Text = ldService.GetText(ldGroup, "LabelCreatedBy");
            _toolTipComponent.SetToolTip(_createdByLabel, _createdByLabel.Text);

            _findButton.Text = ldService.GetText(ldGroup, "ButtonBar_Find");
            _toolTipComponent.SetToolTip(_findButton, _findButton.Text);

            _systemSearchesOnlyLabel = ldService.GetText(ldGroup, "DefaultSystemCreatedBy");
            _noCriteriaMessage = ldService.GetText(ldGroup, "FindSearchErrorMessage");

            // Sorting is enabled before any item is added, and both lists are cleared so a
            // repeated call rebuilds them instead of appending duplicates.
            _tableComboBox.Sorted = true;
            _createdByComboBox.Sorted = true;

            _tableComboBox.Items.Clear();
            _createdByComboBox.Items.Clear();

            PopulateComboBoxItems();
        }

        //Populate combobox for tables and created by from poulated collections
        private void PopulateComboBoxItems()
        {
            TableCollection tables = DataAccessService.SystemClient.UserProfile.GetMetaCollection<TableCollection>();

            // The blank entries act as the "no filter" choice, and the created-by list also offers
            // the localized system-searches label.
            _tableComboBox.Items.Insert(0, "");
            _createdByComboBox.Items.Insert(0, "");
            _createdByComboBox.Items.Insert(1, _systemSearchesOnlyLabel);

            foreach (Table searchTable in tables)
            {
                var systemSearches = DataAccessService.SystemClient.UserProfile.GetMetaCollectionForItem<SystemSearchDescriptionCollection>(searchTable);
                var searchCollection = DataAccessService.SystemClient.UserProfile.GetMetaCollectionForItem<UserSearchDescriptionCollection>(searchTable);

                if (systemSearches != null)
                {
                    // A table is listed if it has at least one non-refinement system search; the
                    // loop stops at the first one that adds the table. A table whose system
                    // searches are all refinements and that has no user searches never appears.
                    foreach (SystemSearchDescription systemSearch in systemSearches)
                    {
                        if (!systemSearch.Refinement)
                        {
                            TableBindHelper systemTableItem = new TableBindHelper(searchTable);
                            if (!_tableComboBox.Items.Contains(systemTableItem))
                            {
                                _tableComboBox.Items.Add(systemTableItem);
                                break;
                            }
                        }
                    }
                }

                if (searchCollection != null)
                {
                    // Any user search adds its table once; Contains relies on
                    // TableBindHelper.Equals, which compares Table.Id, so the same table from both
                    // loops is not duplicated.
                    foreach (UserSearchDescription search in searchCollection)
                    {
                        TableBindHelper tableItem = new TableBindHelper(searchTable);
                        if (!_tableComboBox.Items.Contains(tableItem))
                        {
                            _tableComboBox.Items.Add(tableItem);
                        }

                        // Only non-empty creator names are added, each name once.
                        if (search.CreatedByEmployeeName.Length > 0 && !_createdByComboBox.Items.Contains(search.CreatedByEmployeeName))
                        {
                            _createdByComboBox.Items.Add(search.CreatedByEmployeeName);
                        }
                    }
                }
            }
        }

        private void SearchTextChanged(object sender, EventArgs e)
        {
            _selectedSearchText = _searchTextBox.Text;
            _toolTipComponent.SetToolTip(_searchTextBox, _selectedSearchText);
        }

        private void TableComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            _toolTipComponent.SetToolTip(_tableComboBox, _tableComboBox.SelectedItem.ToString());
            // The blank entry is a plain string, not a TableBindHelper, so choosing it clears the
            // table filter.
            if (_tableComboBox.SelectedItem is TableBindHelper)
            {
                _selectedTableId = ((TableBindHelper)_tableComboBox.SelectedItem).Table.Id;
            }
            else
            {
                _selectedTableId = null;
            }
        }

        private void CreatedByComboBox_SelectionChangeCommitted(object sender, EventArgs e)
        {
            _toolTipComponent.SetToolTip(_createdByComboBox, _createdByComboBox.SelectedItem.ToString());
            // Stored as display text, so the system-searches label ends up here too.
            _createdBy = _createdByComboBox.SelectedItem.ToString();
        }

        private void FindButton_Click(object sender, EventArgs e)
        {

            _isOnlySystemSearch = false;
            // System-only mode is detected by comparing the selected item with the localized
            // label.
            if (object.Equals(_createdByComboBox.SelectedItem, _systemSearchesOnlyLabel))
            {
                _isOnlySystemSearch = true;
            }

            // The message box appears only when text, table and creator are all empty. Choosing
            // the system-searches label counts as a criterion: _createdBy is non-empty, so the
            // search runs with isSystemsearch true and CreatedBy null.
            if (string.IsNullOrEmpty(_selectedSearchText) && _selectedTableId == null && string.IsNullOrEmpty(_createdBy))
            {
                PivotalMessageBox.Show(_noCriteriaMessage, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            else
            {
                FindSearchParameters findSearchParameters = new FindSearchParameters();
                findSearchParameters.SelectedSearchText = _selectedSearchText;
                findSearchParameters.SelectedTableId = _selectedTableId;
                findSearchParameters.isSystemsearch = _isOnlySystemSearch;

                if (!_isOnlySystemSearch)
                {
                    findSearchParameters.CreatedBy = _createdBy;
                }
                else
                {
                    findSearchParameters.CreatedBy = null;
                }

                // The criteria travel in the message property bag under the "FindSearchParameters"
                // key.
                ControlMessage message = new ControlMessage("FindSearch");
                message.Properties["FindSearchParameters"] = findSearchParameters;
                _workItem.AppAddin.FireMessage(message);
            }
        }

        /// <summary>
        /// Exposes the designer-built filter layout to callers in the assembly.
        /// </summary>
        internal TableLayoutPanel tableLayoutPanel
        {
            get
            {
                return _tableLayout;
            }
        }
    }

    /// <summary>
    /// Carries one set of find criteria; SelectedTableId and CreatedBy are null when their filter
    /// is not set.
    /// </summary>
    [Serializable]
    public class FindSearchParameters
    {
        public string SelectedSearchText { get; set; }
        public Id SelectedTableId { get; set; }
        public string CreatedBy { get; set; }
        public bool isSystemsearch { get; set; }
    }
}
