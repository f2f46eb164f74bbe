// Stand-in for the FarPoint Spread grid (FarPoint.Win.Spread.FpSpread), which no registry serves:
// only the members that the project's code uses and what a preview needs. The control shows its
// active sheet in a DataGridView that reads the sheet's values as they are drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Model;

namespace FarPoint.Win.Spread
{
    /// <summary>
    /// The spreadsheet control. It shows its active sheet (the first one added, unless set).
    /// </summary>
    public class FpSpread : Control, ISupportInitialize
    {
        private readonly DataGridView grid;
        private readonly GeneralCellType cellType = new GeneralCellType();
        private SheetView activeSheet;
        private bool initializing;
        // True while the control itself changes the grid's selection: the grid's events are not
        // the user's then.
        private bool selecting;
        // True after SelectionChanging, until the mouse button is released.
        private bool extending;

        /// <summary>
        /// The user is extending a selection with the mouse.
        /// </summary>
        public event SelectionChangingEventHandler SelectionChanging;

        /// <summary>
        /// The user has made a selection: a block of cells, or a whole row, column or sheet
        /// through its header.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;

        public event CellClickEventHandler CellClick;

        public FpSpread()
        {
            Sheets = new SheetViewCollection(this);
            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.VirtualMode = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToOrderColumns = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.MultiSelect = true;
            grid.CellValueNeeded += grid_CellValueNeeded;
            grid.CellValuePushed += grid_CellValuePushed;
            grid.SelectionChanged += grid_SelectionChanged;
            grid.MouseUp += grid_MouseUp;
            grid.CellMouseClick += grid_CellMouseClick;
            grid.MouseClick += grid_MouseClick;
            Controls.Add(grid);
            AutoClipboard = true;
        }

        public SheetViewCollection Sheets { get; private set; }

        public SheetView ActiveSheet
        {
            get { return activeSheet; }
            set
            {
                if (activeSheet != null)
                {
                    activeSheet.Changed -= ShowSheet;
                }
                activeSheet = value;
                if (activeSheet != null)
                {
                    activeSheet.Changed += ShowSheet;
                }
                ShowSheet(true);
            }
        }

        /// <summary>
        /// Whether Ctrl+C copies the selected cells to the clipboard (as tab-separated text).
        /// </summary>
        public bool AutoClipboard
        {
            get { return grid.ClipboardCopyMode != DataGridViewClipboardCopyMode.Disable; }
            set { grid.ClipboardCopyMode = value ? DataGridViewClipboardCopyMode.EnableWithoutHeaderText : DataGridViewClipboardCopyMode.Disable; }
        }

        public void BeginInit()
        {
            initializing = true;
        }

        public void EndInit()
        {
            initializing = false;
            ShowSheet(true);
        }

        internal void SheetAdded(SheetView sheet)
        {
            if (activeSheet == null)
            {
                ActiveSheet = sheet;
            }
        }

        /// <summary>
        /// Lays the grid out for the active sheet (layout) or redraws its values.
        /// </summary>
        private void ShowSheet(bool layout)
        {
            if (initializing)
            {
                return;
            }
            if (layout)
            {
                selecting = true;
                try
                {
                    grid.RowCount = 0;
                    grid.Columns.Clear();
                    if (activeSheet != null && activeSheet.ColumnCount > 0)
                    {
                        DataGridViewColumn[] columns = new DataGridViewColumn[activeSheet.ColumnCount];
                        for (int c = 0; c < columns.Length; c++)
                        {
                            columns[c] = new DataGridViewTextBoxColumn();
                            columns[c].HeaderText = activeSheet.ReferenceStyle == ReferenceStyle.A1 ? ColumnLetters(c) : (c + 1).ToString();
                            columns[c].SortMode = DataGridViewColumnSortMode.NotSortable;
                        }
                        grid.Columns.AddRange(columns);
                        grid.RowCount = activeSheet.RowCount;
                        for (int r = 0; r < activeSheet.RowCount; r++)
                        {
                            grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
                        }
                    }
                    if (activeSheet != null)
                    {
                        grid.ColumnHeadersVisible = activeSheet.ColumnHeaderVisible;
                        grid.RowHeadersVisible = activeSheet.RowHeaderVisible;
                        grid.ReadOnly = activeSheet.OperationMode == OperationMode.ReadOnly;
                    }
                    grid.ClearSelection();
                }
                finally
                {
                    selecting = false;
                }
            }
            grid.Invalidate();
        }

        /// <summary>
        /// Column 0 is A, 25 is Z, 26 is AA.
        /// </summary>
        private static string ColumnLetters(int column)
        {
            string letters = "";
            for (int n = column + 1; n > 0; n = (n - 1) / 26)
            {
                letters = (char)('A' + (n - 1) % 26) + letters;
            }
            return letters;
        }

        private void grid_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            if (activeSheet != null)
            {
                e.Value = cellType.Format(activeSheet.GetValue(e.RowIndex, e.ColumnIndex));
            }
        }

        private void grid_CellValuePushed(object sender, DataGridViewCellValueEventArgs e)
        {
            if (activeSheet != null)
            {
                activeSheet.SetValue(e.RowIndex, e.ColumnIndex, e.Value is string text && text.Length == 0 ? null : e.Value);
            }
        }

        /// <summary>
        /// While a mouse button is down the user is still extending the selection; otherwise
        /// (keyboard) the selection is made. A change while the grid has neither the focus nor
        /// the mouse (the grid placing its current cell when shown) is not the user's.
        /// </summary>
        private void grid_SelectionChanged(object sender, EventArgs e)
        {
            if (selecting || activeSheet == null || (!grid.Focused && Control.MouseButtons == MouseButtons.None))
            {
                return;
            }
            CellRange range = SelectedRange();
            if (range == null)
            {
                return;
            }
            if (Control.MouseButtons != MouseButtons.None)
            {
                extending = true;
                SelectionChanging?.Invoke(this, new SelectionChangingEventArgs(activeSheet, range));
            }
            else
            {
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(activeSheet, range));
            }
        }

        private void grid_MouseUp(object sender, MouseEventArgs e)
        {
            if (!extending)
            {
                return;
            }
            extending = false;
            CellRange range = SelectedRange();
            if (range != null)
            {
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(activeSheet, range));
            }
        }

        private void grid_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (activeSheet != null && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                CellClick?.Invoke(this, new CellClickEventArgs(activeSheet, e.RowIndex, e.ColumnIndex, e.Button, false, false));
            }
        }

        /// <summary>
        /// A click on a header selects its whole column (row -1), row (column -1) or, on the
        /// corner, the whole sheet.
        /// </summary>
        private void grid_MouseClick(object sender, MouseEventArgs e)
        {
            DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y);
            bool columnHeader = hit.Type == DataGridViewHitTestType.ColumnHeader || hit.Type == DataGridViewHitTestType.TopLeftHeader;
            bool rowHeader = hit.Type == DataGridViewHitTestType.RowHeader || hit.Type == DataGridViewHitTestType.TopLeftHeader;
            if (activeSheet == null || (!columnHeader && !rowHeader))
            {
                return;
            }
            int row = columnHeader ? -1 : hit.RowIndex;
            int column = rowHeader ? -1 : hit.ColumnIndex;
            CellClick?.Invoke(this, new CellClickEventArgs(activeSheet, row, column, e.Button, columnHeader, rowHeader));
            selecting = true;
            try
            {
                grid.ClearSelection();
                if (columnHeader && rowHeader)
                {
                    grid.SelectAll();
                }
                else if (columnHeader)
                {
                    foreach (DataGridViewRow gridRow in grid.Rows)
                    {
                        gridRow.Cells[column].Selected = true;
                    }
                }
                else
                {
                    foreach (DataGridViewCell cell in grid.Rows[row].Cells)
                    {
                        cell.Selected = true;
                    }
                }
            }
            finally
            {
                selecting = false;
            }
            extending = false;
            CellRange range = new CellRange(row, column, columnHeader ? -1 : 1, rowHeader ? -1 : 1);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(activeSheet, range));
        }

        /// <summary>
        /// The block spanning the selected cells, or null when none is selected.
        /// </summary>
        private CellRange SelectedRange()
        {
            DataGridViewSelectedCellCollection cells = grid.SelectedCells;
            if (cells.Count == 0)
            {
                return null;
            }
            int top = int.MaxValue, left = int.MaxValue, bottom = -1, right = -1;
            foreach (DataGridViewCell cell in cells)
            {
                top = Math.Min(top, cell.RowIndex);
                left = Math.Min(left, cell.ColumnIndex);
                bottom = Math.Max(bottom, cell.RowIndex);
                right = Math.Max(right, cell.ColumnIndex);
            }
            return new CellRange(top, left, bottom - top + 1, right - left + 1);
        }
    }

    /// <summary>
    /// The sheets of an FpSpread, zero-based.
    /// </summary>
    public class SheetViewCollection : IEnumerable<SheetView>
    {
        private readonly FpSpread owner;
        private readonly List<SheetView> sheets = new List<SheetView>();

        internal SheetViewCollection(FpSpread owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return sheets.Count; }
        }

        public SheetView this[int index]
        {
            get { return sheets[index]; }
        }

        public void AddRange(SheetView[] sheets)
        {
            foreach (SheetView sheet in sheets)
            {
                this.sheets.Add(sheet);
                owner.SheetAdded(sheet);
            }
        }

        public IEnumerator<SheetView> GetEnumerator()
        {
            return sheets.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
