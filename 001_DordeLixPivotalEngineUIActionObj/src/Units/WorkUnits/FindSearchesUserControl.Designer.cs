using System;
using DordeLix.Pivotal.WindowsFormControls;
using DordeLix.Iaf.Ios.UI;
using DordeLix.Pivotal.Engine.Client.Services.Interfaces;

namespace DordeLix.Pivotal.Engine.UI.ActionObjects.Units.WorkUnits 
{
    partial class FindSearchesUserControl 
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel _tableLayout;
        private System.Windows.Forms.TextBox _searchTextBox;
        private DordeLix.Pivotal.WindowsFormControls.DropDownControl _tableComboBox;
        private DordeLix.Pivotal.WindowsFormControls.DropDownControl _createdByComboBox;
        private DordeLix.Iaf.Ios.UI.ButtonWithStyle _findButton;
        private System.Windows.Forms.Label _searchNameLabel;
        private System.Windows.Forms.Label _tableLabel;
        private System.Windows.Forms.Label _createdByLabel;
        private System.Windows.Forms.ToolTip _toolTipComponent;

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
            this.components = new System.ComponentModel.Container();
            this._tableLayout = new System.Windows.Forms.TableLayoutPanel();
            this._searchTextBox = new System.Windows.Forms.TextBox();
            this._tableComboBox = new DordeLix.Pivotal.WindowsFormControls.DropDownControl();
            this._createdByComboBox = new DordeLix.Pivotal.WindowsFormControls.DropDownControl();
            this._findButton = new DordeLix.Iaf.Ios.UI.ButtonWithStyle();
            this._searchNameLabel = new System.Windows.Forms.Label();
            this._tableLabel = new System.Windows.Forms.Label();
            this._createdByLabel = new System.Windows.Forms.Label();
            this._toolTipComponent = new System.Windows.Forms.ToolTip(this.components);
            this._tableLayout.SuspendLayout();
            this.SuspendLayout();
            // 
            // _tableLayout
            // 
            this._tableLayout.AutoSize = true;
            this._tableLayout.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(226)))), ((int)(((byte)(238)))), ((int)(((byte)(255)))));
            this._tableLayout.CellBorderStyle = System.Windows.Forms.TableLayoutPanelCellBorderStyle.Single;
            this._tableLayout.ColumnCount = 4;
            this._tableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40F));
            this._tableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this._tableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this._tableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 10F));
            this._tableLayout.Controls.Add(this._searchTextBox, 0, 1);
            this._tableLayout.Controls.Add(this._tableComboBox, 1, 1);
            this._tableLayout.Controls.Add(this._createdByComboBox, 2, 1);
            this._tableLayout.Controls.Add(this._findButton, 3, 1);
            this._tableLayout.Controls.Add(this._searchNameLabel, 0, 0);
            this._tableLayout.Controls.Add(this._tableLabel, 1, 0);
            this._tableLayout.Controls.Add(this._createdByLabel, 2, 0);
            this._tableLayout.Dock = System.Windows.Forms.DockStyle.Top;
            this._tableLayout.ForeColor = System.Drawing.SystemColors.Highlight;
            this._tableLayout.Location = new System.Drawing.Point(0, 0);
            this._tableLayout.Name = "_tableLayout";
            this._tableLayout.RowCount = 2;
            this._tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 15F));
            this._tableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 26F));
            this._tableLayout.Size = new System.Drawing.Size(650, 44);
            this._tableLayout.TabIndex = 0;
            // 
            // _searchTextBox
            // 
            this._searchTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._searchTextBox.Name = "_searchTextBox";
            this._searchTextBox.Size = new System.Drawing.Size(252, 20);
            this._searchTextBox.TabIndex = 0;
            this._searchTextBox.TextChanged += new System.EventHandler(this.SearchTextChanged);
            // 
            // _tableComboBox
            // 
            this._tableComboBox.AllowWidthResize = true;
            this._tableComboBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tableComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._tableComboBox.DropDownWidth = 194;
            this._tableComboBox.FormattingEnabled = true;
            this._tableComboBox.Name = "_tableComboBox";
            this._tableComboBox.Size = new System.Drawing.Size(155, 21);
            this._tableComboBox.TabIndex = 1;
            this._tableComboBox.SelectionChangeCommitted += new System.EventHandler(this.TableComboBox_SelectionChangeCommitted);
            // 
            // _createdByComboBox
            // 
            this._createdByComboBox.AllowWidthResize = true;
            this._createdByComboBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this._createdByComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._createdByComboBox.DropDownWidth = 194;
            this._createdByComboBox.FormattingEnabled = true;
            this._createdByComboBox.Name = "_createdByComboBox";
            this._createdByComboBox.Size = new System.Drawing.Size(155, 21);
            this._createdByComboBox.TabIndex = 2;
            this._createdByComboBox.SelectionChangeCommitted += new System.EventHandler(this.CreatedByComboBox_SelectionChangeCommitted);
            // 
            // _findButton
            // 
            this._findButton.AutoSize = true;
            this._findButton.Dock = System.Windows.Forms.DockStyle.Fill;
            this._findButton.ForeColor = System.Drawing.SystemColors.ControlText;
            this._findButton.HotBackColor = System.Drawing.SystemColors.ButtonHighlight;
            this._findButton.Name = "_findButton";
            this._findButton.PressedBackColor = System.Drawing.SystemColors.ButtonHighlight;
            this._findButton.Size = new System.Drawing.Size(59, 20);
            this._findButton.TabIndex = 3;
            this._findButton.Text = "[Find]";
            this._findButton.UseVisualStyleBackColor = true;
            this._findButton.Click += new System.EventHandler(this.FindButton_Click);
            // 
            // _searchNameLabel
            // 
            this._searchNameLabel.AutoEllipsis = true;
            this._searchNameLabel.AutoSize = true;
            this._searchNameLabel.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(226)))), ((int)(((byte)(238)))), ((int)(((byte)(255)))));
            this._searchNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._searchNameLabel.ForeColor = System.Drawing.SystemColors.ControlText;
            this._searchNameLabel.Name = "_searchNameLabel";
            this._searchNameLabel.Size = new System.Drawing.Size(252, 15);
            this._searchNameLabel.TabIndex = 4;
            this._searchNameLabel.Text = "[Search Name]";
            // 
            // _tableLabel
            // 
            this._tableLabel.AutoSize = true;
            this._tableLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._tableLabel.ForeColor = System.Drawing.SystemColors.ControlText;
            this._tableLabel.Name = "_tableLabel";
            this._tableLabel.Size = new System.Drawing.Size(155, 15);
            this._tableLabel.TabIndex = 5;
            this._tableLabel.Text = "[Type]";
            // 
            // _createdByLabel
            // 
            this._createdByLabel.AutoSize = true;
            this._createdByLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this._createdByLabel.ForeColor = System.Drawing.SystemColors.ControlText;
            this._createdByLabel.Name = "_createdByLabel";
            this._createdByLabel.Size = new System.Drawing.Size(155, 15);
            this._createdByLabel.TabIndex = 6;
            this._createdByLabel.Text = "[Created By]";
            // 
            // FindSearchesUserControl
            // 
            this.Dock = System.Windows.Forms.DockStyle.Fill;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this._tableLayout);
            this.Name = "FindSearchesUserControl";
            this._tableLayout.ResumeLayout(false);
            this._tableLayout.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
