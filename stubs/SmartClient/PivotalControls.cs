// Stands in for the smart-client shell's framework: the Pivotal result grid, drop-down, high-contrast helper and CRM catalog.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using DordeLix.Iaf.DomainObjects;
using DordeLix.Iaf.DomainObjects.Metadata;
using DordeLix.Iaf.Ios.Messaging;
using DordeLix.Iaf.Ios.UI.Messages;
using DordeLix.Iaf.Query;
using DordeLix.Pivotal.Engine.Client.Services.Localization;

namespace DordeLix.Pivotal.CommonControls
{
    // A grid that runs its query through the entity's catalog and shows the rows in the given columns.
    public class ResultsViewControl : UserControl
    {
        public delegate void DataRowContextMenuCommandInvoker(object sender, DataRowContextMenuCommandEventArguments eventArgs);
        public delegate void ContextMenuDisplayingInvoker(object sender, ContextMenuDisplayingEventArguments eventArgs);

        public class ContextMenuDisplayingEventArguments : EventArgs
        {
            public bool HeaderRow { get; set; }
            public ContextMenuStrip ContextMenu { get; set; }
        }

        public struct ContextMenuCommandMessageTagStructure
        {
            public ContextMenuCommandMessage CommandMessage;
        }

        private readonly DisplayColumnList _columns;
        private readonly EntityMetadata _entity;
        private readonly IQuery _query;
        private readonly DataGridView _grid = new DataGridView();
        private readonly List<IDomainObject> _rows = new List<IDomainObject>();

        public ResultsViewControl(DisplayColumnList columns, EntityMetadata entity, IQuery query, LanguageDictionaryLookupText lookupText)
        {
            _columns = columns;
            _entity = entity;
            _query = query;
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            foreach (DisplayColumn c in columns.Columns)
            {
                int i = _grid.Columns.Add(c.Name, c.Name);
                // Percentage widths are relative weights of the filled width; other widths are pixels.
                if (c.WidthOption == DisplayColumn.DisplayColumnWidth.FillRemaining || c.WidthOption == DisplayColumn.DisplayColumnWidth.Percentage)
                    _grid.Columns[i].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                if (c.Width > 0 && c.WidthOption == DisplayColumn.DisplayColumnWidth.Percentage) _grid.Columns[i].FillWeight = c.Width;
                else if (c.Width > 0) _grid.Columns[i].Width = c.Width;
            }
            _grid.CellMouseDoubleClick += (s, e) => { if (e.RowIndex >= 0) CellMouseDoubleClick?.Invoke(this, new IafMessageEventArgs(e)); };
            _grid.SelectionChanged += (s, e) => { if (!Disposing && !IsDisposed && !_removing) SelectionChanged?.Invoke(this, new IafMessageEventArgs(e)); };
            _grid.KeyDown += OnGridKeyDown;
            _grid.MouseDown += OnGridMouseDown;
            Controls.Add(_grid);
        }

        public bool UseInMemorySorting { get; set; }
        public bool EnableContextMenu { get; set; }
        public bool ShowMatchingRecordsInformation { get; set; }
        public bool DragDropEnabled { get; set; }

        public bool AllowMultiRowSelection
        {
            get { return _grid.MultiSelect; }
            set { _grid.MultiSelect = value; }
        }

        public event EventHandler<IafMessageEventArgs> CellMouseDoubleClick;
        public event EventHandler<IafMessageEventArgs> EnterKeyPressed;
        public event EventHandler<IafMessageEventArgs> SelectionChanged;
        public event EventHandler<IafMessageEventArgs> DragDropPreview;
        public event EventHandler<IafMessageEventArgs> DeleteKeyPressed;

        public IList<int> SelectedRowIndexes => _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderBy(i => i).ToList();

        public IEnumerable<IDomainObject> SelectedItems => SelectedRowIndexes.Select(i => _rows[i]).ToList();

        public IEnumerable<IDomainObject> AllCurrentlyLoadedItems => _rows.ToList();

        // A list that cannot be read stays empty; the error goes to the log.
        protected override void OnLoad(EventArgs e)
        {
            try { RefreshDataGrid(); }
            catch (Exception ex) { log4net.LogManager.GetLogger(typeof(ResultsViewControl)).Error(ex.Message, ex); }
            base.OnLoad(e);
        }

        // Runs the query again and shows its rows.
        public void RefreshDataGrid()
        {
            _rows.Clear();
            _grid.Rows.Clear();
            foreach (IDomainObject row in _entity.Catalog.Execute(_query))
            {
                _rows.Add(row);
                _grid.Rows.Add(_columns.Columns.Select(c => row.GetAttribute(c.Name)?.Value).ToArray());
            }
        }

        // The selection moves once the row is gone from both the grid and the loaded items.
        public void RemoveSelection(IDomainObject item)
        {
            int i = _rows.IndexOf(item);
            if (i < 0) return;
            _rows.RemoveAt(i);
            _removing = true;
            try { _grid.Rows.RemoveAt(i); }
            finally { _removing = false; }
            SelectionChanged?.Invoke(this, new IafMessageEventArgs(EventArgs.Empty));
        }

        private bool _removing;

        public void SetCustomSingleDataRowContextMenuCommands(IList<ContextMenuCommandMessage> commands, DataRowContextMenuCommandInvoker commandInvoker, ContextMenuDisplayingInvoker displayingInvoker)
        {
            var menu = new ContextMenuStrip();
            foreach (ContextMenuCommandMessage command in commands)
            {
                ContextMenuCommandMessage cmd = command;
                var item = new ToolStripMenuItem(cmd.Text) { Tag = new ContextMenuCommandMessageTagStructure { CommandMessage = cmd } };
                item.Click += (s, e) => commandInvoker?.Invoke(this, new DataRowContextMenuCommandEventArguments(cmd));
                menu.Items.Add(item);
            }
            menu.Opening += (s, e) =>
            {
                foreach (ToolStripItem item in menu.Items) item.Visible = true;
                displayingInvoker?.Invoke(this, new ContextMenuDisplayingEventArguments { HeaderRow = false, ContextMenu = menu });
            };
            _grid.ContextMenuStrip = menu;
        }

        private void OnGridKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = true; EnterKeyPressed?.Invoke(this, new IafMessageEventArgs(e)); }
            else if (e.KeyCode == Keys.Delete) { e.Handled = true; DeleteKeyPressed?.Invoke(this, new IafMessageEventArgs(e)); }
        }

        private void OnGridMouseDown(object sender, MouseEventArgs e)
        {
            DataGridView.HitTestInfo hit = _grid.HitTest(e.X, e.Y);
            if (e.Button == MouseButtons.Right && hit.RowIndex >= 0 && !_grid.Rows[hit.RowIndex].Selected)
            {
                _grid.ClearSelection();
                _grid.Rows[hit.RowIndex].Selected = true;
            }
            else if (e.Button == MouseButtons.Left && e.Clicks == 1 && DragDropEnabled && hit.RowIndex >= 0 && _grid.Rows[hit.RowIndex].Selected)
            {
                DragDropPreview?.Invoke(this, new IafMessageEventArgs(e));
            }
        }
    }

    public static class Office2007ExtendedColorTable
    {
        public static Color GridBackground() => Color.FromArgb(255, 255, 255);
    }
}

namespace DordeLix.Pivotal.WindowsFormControls
{
    // A combo box whose drop-down widens to its longest item when AllowWidthResize is set.
    public class DropDownControl : ComboBox
    {
        public bool AllowWidthResize { get; set; }

        protected override void OnDropDown(EventArgs e)
        {
            if (AllowWidthResize)
            {
                int width = DropDownWidth;
                foreach (object item in Items)
                    width = Math.Max(width, TextRenderer.MeasureText(GetItemText(item), Font).Width + SystemInformation.VerticalScrollBarWidth);
                DropDownWidth = width;
            }
            base.OnDropDown(e);
        }
    }
}

namespace DordeLix.Pivotal.CustomizationStudio.Utilities
{
    // Gives a control tree the system colours while Windows runs in high contrast.
    public class WinFormHighContrastManager : IDisposable
    {
        private Control _control;
        private bool _followChanges;

        public bool IsDiposed { get; private set; }

        public void Initialize(Control control, bool topOnly, bool followChanges)
        {
            _control = control;
            _followChanges = followChanges;
            Apply(control, !topOnly);
            if (followChanges) SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        }

        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            if (_control != null && !_control.IsDisposed) Apply(_control, true);
        }

        private static void Apply(Control control, bool children)
        {
            if (!SystemInformation.HighContrast) return;
            control.BackColor = SystemColors.Window;
            control.ForeColor = SystemColors.WindowText;
            if (children) foreach (Control c in control.Controls) Apply(c, true);
        }

        public void Dispose()
        {
            if (_followChanges) SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _control = null;
            IsDiposed = true;
        }
    }
}

namespace DordeLix.Pivotal.DomainObjectsProvider
{
    public class CrmMetadataCatalog : MetadataCatalog
    {
        public CrmMetadataCatalog(Func<IQuery, IEnumerable<IDomainObject>> runQuery) : base(runQuery) { }

        // One visible column per field of the queried entity.
        public DisplayColumnList GetDisplayColumnListByName(string name, IQuery query)
        {
            return new DisplayColumnList(query.Entity.Fields.Select(f => new DisplayColumn(f.Name)));
        }
    }
}
