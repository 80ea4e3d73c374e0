/*
 * Hosts a search results control under a collapsible title strip. The constructor keeps the work
 * item, and InitializeControl later fetches the language dictionary service, sets the localized
 * title, moves ResultViewControl into the results panel, restyles the strip and ensures the pane
 * starts expanded. The collapse button flips _isSearchResultsPanelCollapsed through
 * CollapseExpandSearchResultsPanel, which swaps the icon and tooltip and hides or shows the panel.
 * The service is read by several methods but assigned only in InitializeControl, so nothing that
 * uses it can run before that call.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;
using DordeLix.Pivotal.Engine.UI;
using DordeLix.Pivotal.Engine.UI.Resources;
using DordeLix.Pivotal.CommonControls;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects.Units.WorkUnits
{
    public partial class FindSearchResultView: UserControl
    {
        /// <summary>
        /// Assigned only in InitializeControl; both LayoutUserControls and
        /// CollapseExpandSearchResultsPanel call GetText on it.
        /// </summary>
        private ILanguageDictionaryService ldService;
        /// <summary>
        /// True while the results panel is hidden; the panel's Visible is always the inverse of
        /// this flag after a toggle.
        /// </summary>
        private bool _isSearchResultsPanelCollapsed = false;
        /// <summary>
        /// Assigned by the owner before InitializeControl, because LayoutUserControls adds it to
        /// the results panel and ResetUserControlsVisibilities sets its Visible.
        /// </summary>
        public ResultsViewControl ResultViewControl;
        private PivotalWorkItem _workItem;

        /// <summary>
        /// Invoke constructor for FindSearchResultView.
        /// </summary>
        public FindSearchResultView(PivotalWorkItem workItem)
        {
            _workItem = workItem;
            InitializeComponent();
        }

        /// <summary>
        /// Initialize the components on FindSearchResultView.
        /// </summary>
        internal void InitializeControl()
        {
            // Fetched here rather than in the constructor, so the click handler depends on this
            // method having run first.
            this.ldService = _workItem.Services.Get<ILanguageDictionaryService>();
            _searchResultsPanelTitleLabel.Text = this.ldService.GetText("SC_SEARCH", "SearchResultsPaneTitle");
            // Runs after the service is set, since it reads the collapse tooltip text; styling and
            // visibility reset follow once the controls are in place.
            LayoutUserControls();
            SetSegmentBackGround(_searchResultsPanelTitle);
            ResetUserControlsVisibilities();
        }

        /// <summary>
        /// Set a tool strip's background and foreground colors, font and RenderMode.
        /// </summary>
        /// <param name="toolStrip">ToolStrip to change.</param>
        private void SetSegmentBackGround(ToolStrip toolStrip)
        {
            toolStrip.BackColor = Color.FromArgb(214, 232, 255);
            toolStrip.ForeColor = Color.FromArgb(21, 66, 139);
            toolStrip.Font = new Font(new FontFamily("Arial"), 8.5f, FontStyle.Regular, GraphicsUnit.Point);
            toolStrip.RenderMode = ToolStripRenderMode.System;
        }

        /// <summary>
        /// Invoked when "Collapse Search Results pane" button is clicked.
        /// </summary>
        private void SearchResultsPanelCollapseButton_Click(object sender, EventArgs e)
        {
            CollapseExpandSearchResultsPanel();
        }

        /// <summary>
        /// Collapses and expands Search Results (parameters) Panel.
        /// </summary>
        private void CollapseExpandSearchResultsPanel()
        {
            if (_searchResultsPanel != null)
            {
                // The panel takes the old flag value before the flip: starting expanded (false),
                // the panel hides, the flag becomes true and the expand icon appears. The button
                // is hidden while its image and tooltip change and shown again before the strip
                // resumes layout.
                _searchResultsPanelTitle.SuspendLayout();
                _searchResultsPanelCollapseButton.Visible = false;
                _searchResultsPanel.Visible = _isSearchResultsPanelCollapsed;
                _isSearchResultsPanelCollapsed = !_isSearchResultsPanelCollapsed;
                if (_isSearchResultsPanelCollapsed)
                {
                    _searchResultsPanelCollapseButton.Image = (Image)ResourceLibrary.GetBitmap("whiteExpandIcon");
                    _searchResultsPanelCollapseButton.ToolTipText = this.ldService.GetText("SC_SEARCH", "ExpandParametersPane");
                }
                else
                {
                    _searchResultsPanelCollapseButton.Image = (Image)ResourceLibrary.GetBitmap("whiteCollapseIcon");
                    _searchResultsPanelCollapseButton.ToolTipText = this.ldService.GetText("SC_SEARCH", "CollapseParametersPane");
                    // On expanding, focus moves to the result view if one has been assigned.
                    if (ResultViewControl != null)
                    {
                        ResultViewControl.Focus();
                    }
                }
                _searchResultsPanelCollapseButton.Visible = true;
                _searchResultsPanelTitle.ResumeLayout();
            }
        }

        /// <summary>
        /// Resets visibility for user controls.
        /// </summary>
        private void ResetUserControlsVisibilities()
        {
            ResultViewControl.Visible = true;
            _searchResultsPanelTitle.Visible = true;
            // A collapsed pane is toggled once, so after this call the results panel is always
            // expanded.
            if (_isSearchResultsPanelCollapsed)
            {
                CollapseExpandSearchResultsPanel();
            }
        }

        /// <summary>
        /// Layout the controls on FindSearchResultView.
        /// </summary>
        public void LayoutUserControls()
        {
            if (_tableLayoutPanel != null)
            {
                _searchResultsPanelTitle.Items.Add(_searchResultsPanelCollapseButton);
                _searchResultsPanelTitle.Items.Add(_searchResultsPanelTitleLabel);
                
                _searchResultsPanel.Controls.Add(this.ResultViewControl);
                _searchResultsPanelCollapseButton.ToolTipText = this.ldService.GetText("SC_SEARCH", "CollapseParametersPane");
            
                // Layout is suspended while both rows are placed and resumed once at the end.
                _tableLayoutPanel.SuspendLayout();
                _tableLayoutPanel.Controls.Add(_searchResultsPanelTitle, 0, 0);
                _tableLayoutPanel.Controls.Add(_searchResultsPanel, 0, 1);
            }
            _tableLayoutPanel.ResumeLayout();
        }
    }
}
