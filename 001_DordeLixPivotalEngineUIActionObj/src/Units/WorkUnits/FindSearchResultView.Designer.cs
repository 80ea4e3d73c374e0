namespace DordeLix.Pivotal.Engine.UI.ActionObjects.Units.WorkUnits
{
    partial class FindSearchResultView
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.TableLayoutPanel _tableLayoutPanel;
        private System.Windows.Forms.ToolStrip _searchResultsPanelTitle;
        private System.Windows.Forms.ToolStripButton _searchResultsPanelCollapseButton;
        private System.Windows.Forms.ToolStripLabel _searchResultsPanelTitleLabel;
        private System.Windows.Forms.Panel _searchResultsPanel;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FindSearchResultView));
            this._tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
            this._searchResultsPanelTitle = new System.Windows.Forms.ToolStrip();
            this._searchResultsPanelCollapseButton = new System.Windows.Forms.ToolStripButton();
            this._searchResultsPanelTitleLabel = new System.Windows.Forms.ToolStripLabel();
            this._searchResultsPanel = new System.Windows.Forms.Panel();
            this._tableLayoutPanel.SuspendLayout();
            this._searchResultsPanelTitle.SuspendLayout();
            this.SuspendLayout();
            // 
            // _tableLayoutPanel
            // 
            this._tableLayoutPanel.AutoScroll = true;
            this._tableLayoutPanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(247)))), ((int)(((byte)(250)))), ((int)(((byte)(255)))));
            this._tableLayoutPanel.ColumnCount = 1;
            this._tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this._tableLayoutPanel.Controls.Add(this._searchResultsPanelTitle, 0, 0);
            this._tableLayoutPanel.Controls.Add(this._searchResultsPanel, 0, 1);
            this._tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
            this._tableLayoutPanel.Name = "_tableLayoutPanel";
            this._tableLayoutPanel.RowCount = 2;
            this._tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this._tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this._tableLayoutPanel.Size = new System.Drawing.Size(716, 323);
            this._tableLayoutPanel.TabIndex = 0;
            // 
            // _searchResultsPanelTitle
            // 
            this._searchResultsPanelTitle.BackColor = System.Drawing.SystemColors.Control;
            this._searchResultsPanelTitle.Font = new System.Drawing.Font("Arial", 8.5F);
            this._searchResultsPanelTitle.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this._searchResultsPanelTitle.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this._searchResultsPanelCollapseButton,
            this._searchResultsPanelTitleLabel});
            this._searchResultsPanelTitle.Location = new System.Drawing.Point(0, 0);
            this._searchResultsPanelTitle.Name = "_searchResultsPanelTitle";
            this._searchResultsPanelTitle.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this._searchResultsPanelTitle.Size = new System.Drawing.Size(716, 20);
            this._searchResultsPanelTitle.TabIndex = 0;
            // 
            // _searchResultsPanelCollapseButton
            // 
            this._searchResultsPanelCollapseButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this._searchResultsPanelCollapseButton.AutoToolTip = false;
            this._searchResultsPanelCollapseButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this._searchResultsPanelCollapseButton.Image = ((System.Drawing.Image)(resources.GetObject("_searchResultsPanelCollapseButton.Image")));
            this._searchResultsPanelCollapseButton.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._searchResultsPanelCollapseButton.ImageTransparentColor = System.Drawing.Color.White;
            this._searchResultsPanelCollapseButton.Margin = new System.Windows.Forms.Padding(1, 0, 0, 0);
            this._searchResultsPanelCollapseButton.Name = "_searchResultsPanelCollapseButton";
            this._searchResultsPanelCollapseButton.Size = new System.Drawing.Size(23, 20);
            this._searchResultsPanelCollapseButton.Text = "toolStripButton1";
            this._searchResultsPanelCollapseButton.Click += new System.EventHandler(this.SearchResultsPanelCollapseButton_Click);
            // 
            // _searchResultsPanelTitleLabel
            // 
            this._searchResultsPanelTitleLabel.BackColor = System.Drawing.Color.Transparent;
            this._searchResultsPanelTitleLabel.ForeColor = System.Drawing.SystemColors.HotTrack;
            this._searchResultsPanelTitleLabel.Name = "_searchResultsPanelTitleLabel";
            this._searchResultsPanelTitleLabel.Size = new System.Drawing.Size(98, 17);
            this._searchResultsPanelTitleLabel.Text = "[Search Results]";
            // 
            // _searchResultsPanel
            // 
            this._searchResultsPanel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(247)))), ((int)(((byte)(250)))), ((int)(((byte)(255)))));
            this._searchResultsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._searchResultsPanel.Location = new System.Drawing.Point(3, 23);
            this._searchResultsPanel.Name = "_searchResultsPanel";
            this._searchResultsPanel.Size = new System.Drawing.Size(710, 297);
            this._searchResultsPanel.TabIndex = 1;
            // 
            // FindSearchResultView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._tableLayoutPanel);
            this.Name = "FindSearchResultView";
            this.Size = new System.Drawing.Size(716, 323);
            this._tableLayoutPanel.ResumeLayout(false);
            this._tableLayoutPanel.PerformLayout();
            this._searchResultsPanelTitle.ResumeLayout(false);
            this._searchResultsPanelTitle.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
