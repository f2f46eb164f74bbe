// The host example that plays Excel for the add-in on the stand-ins: the sheets of the active
// workbook, one tab each, a grid showing the stand-in's cells. The user's typing, clearing,
// inserting and deleting cells, rows and columns (the grid's menu), selecting, adding, deleting and
// switching sheets (the tabs' menu) go to the stand-in (TypeIn, DoUserAction, Range.Select,
// Worksheets.Add, Worksheet.Delete and Activate), which raises the events Excel would; the grids
// are drawn back from it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace BELLERO.Examples.ExcelHost
{
    internal class SheetTabs : TabControl
    {
        private readonly Excel.Application app;
        private readonly Action<Action> run;
        private Excel.Workbook shown;
        private bool syncing;

        /// <summary>
        /// run does a user's action on the stand-in (showing its error) and redraws.
        /// </summary>
        public SheetTabs(Excel.Application app, Action<Action> run)
        {
            this.app = app;
            this.run = run;
            Dock = DockStyle.Fill;
            Alignment = TabAlignment.Bottom;
            SelectedIndexChanged += (s, e) =>
            {
                if (!syncing && SelectedTab != null)
                {
                    run(((Excel.Worksheet)SelectedTab.Tag).Activate);
                }
            };
            ContextMenuStrip = new ContextMenuStrip();
            ContextMenuStrip.Items.Add("Insert sheet", null, (s, e) => run(() => app.ActiveWorkbook.Worksheets.Add()));
            ContextMenuStrip.Items.Add("Delete sheet", null, (s, e) => run(() => ((Excel.Worksheet)SelectedTab.Tag).Delete()));
        }

        /// <summary>
        /// Shows the visible worksheets of wb (none when null), selects the active one and draws it.
        /// </summary>
        public void Show(Excel.Workbook wb)
        {
            syncing = true;
            try
            {
                List<Excel.Worksheet> sheets = wb == null ? new List<Excel.Worksheet>() : wb.Worksheets.Cast<Excel.Worksheet>().Where(ws => ws.Visible == Excel.XlSheetVisibility.xlSheetVisible).ToList();
                if (wb != shown || !sheets.SequenceEqual(TabPages.Cast<TabPage>().Select(p => (Excel.Worksheet)p.Tag)))
                {
                    // No tab selected first: Mono's TabControl fails taking away the selected last one.
                    SelectedIndex = -1;
                    TabPages.Clear();
                    foreach (Excel.Worksheet ws in sheets)
                    {
                        TabPage page = new TabPage { Tag = ws };
                        page.Controls.Add(NewGrid(ws));
                        TabPages.Add(page);
                    }
                    shown = wb;
                }
                object active = wb == null ? null : wb.ActiveSheet;
                foreach (TabPage page in TabPages)
                {
                    page.Text = ((Excel.Worksheet)page.Tag).Name;
                    if (page.Tag == active && SelectedTab != page)
                    {
                        SelectedTab = page;
                    }
                }
                if (SelectedTab != null)
                {
                    Draw((Excel.Worksheet)SelectedTab.Tag, (DataGridView)SelectedTab.Controls[0]);
                }
            }
            finally
            {
                syncing = false;
            }
        }

        private DataGridView NewGrid(Excel.Worksheet ws)
        {
            DataGridView grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, RowHeadersWidth = 56 };
            // While a cell is edited it holds the formula text; the text typed goes to the stand-in.
            grid.CellBeginEdit += (s, e) => grid[e.ColumnIndex, e.RowIndex].Value = Cell(ws, e.RowIndex, e.ColumnIndex).Formula as object;
            grid.CellEndEdit += (s, e) =>
            {
                Excel.Range cell = Cell(ws, e.RowIndex, e.ColumnIndex);
                string typed = grid[e.ColumnIndex, e.RowIndex].Value as string ?? "";
                bool changed = typed != (cell.Formula as object as string ?? "");
                BeginInvoke(new Action(() => run(() =>
                {
                    if (changed)
                    {
                        app.TypeIn(cell, typed);
                    }
                })));
            };
            grid.SelectionChanged += (s, e) =>
            {
                Excel.Range selection = Selection(ws, grid);
                if (!syncing && selection != null && (string)grid.Tag != (string)selection.Address)
                {
                    grid.Tag = (string)selection.Address;
                    run(() => selection.Select());
                }
            };
            grid.KeyDown += (s, e) =>
            {
                Excel.Range selection = Selection(ws, grid);
                if (e.KeyCode == Keys.Delete && selection != null)
                {
                    run(() => app.DoUserAction("Clear", selection, () => selection.ClearContents()));
                }
            };
            // Excel's insert and delete of the selected cells, rows or columns, with the label its
            // Undo list gives them.
            grid.ContextMenuStrip = new ContextMenuStrip();
            Action<string, string, Func<Excel.Range, Excel.Range>, Action<Excel.Range>> command = (text, undoLabel, part, action) =>
                grid.ContextMenuStrip.Items.Add(text, null, (s, e) =>
                {
                    Excel.Range selection = Selection(ws, grid);
                    if (selection != null)
                    {
                        Excel.Range target = part(selection);
                        run(() => app.DoUserAction(undoLabel, target, () => action(target)));
                    }
                });
            command("Insert cells (shift down)", "Insert Cells", r => r, r => r.Insert(Excel.XlInsertShiftDirection.xlShiftDown));
            command("Delete cells (shift up)", "Delete", r => r, r => r.Delete(Excel.XlDeleteShiftDirection.xlShiftUp));
            command("Insert rows", "Insert Cells", r => r.EntireRow, r => r.Insert());
            command("Delete rows", "Delete", r => r.EntireRow, r => r.Delete());
            command("Insert columns", "Insert Cells", r => r.EntireColumn, r => r.Insert());
            command("Delete columns", "Delete", r => r.EntireColumn, r => r.Delete());
            return grid;
        }

        /// <summary>
        /// The rectangle around the selected grid cells, as a range of the stand-in.
        /// </summary>
        private static Excel.Range Selection(Excel.Worksheet ws, DataGridView grid)
        {
            List<DataGridViewCell> cells = grid.SelectedCells.Cast<DataGridViewCell>().ToList();
            if (cells.Count == 0)
            {
                return null;
            }
            string first = Address(cells.Min(c => c.RowIndex) + 1, cells.Min(c => c.ColumnIndex) + 1);
            string last = Address(cells.Max(c => c.RowIndex) + 1, cells.Max(c => c.ColumnIndex) + 1);
            return ws.Range[first == last ? first : first + ":" + last];
        }

        private static Excel.Range Cell(Excel.Worksheet ws, int row, int column)
        {
            return ws.Range[Address(row + 1, column + 1)];
        }

        private static string Address(int row, int column)
        {
            return Letters(column) + row;
        }

        private static string Letters(int column)
        {
            return column == 0 ? "" : Letters((column - 1) / 26) + (char)('A' + (column - 1) % 26);
        }

        /// <summary>
        /// Writes the stand-in's cells into the grid, with empty rows and columns beyond the used
        /// range; not while a cell is edited. The stand-in computes no formulas: a formula without a
        /// value shows its text.
        /// </summary>
        private void Draw(Excel.Worksheet ws, DataGridView grid)
        {
            if (grid.IsCurrentCellInEditMode)
            {
                return;
            }
            Excel.Range used = ws.UsedRange;
            int top = used.Row, left = used.Column, rows = used.Rows.Count, columns = used.Columns.Count;
            while (grid.ColumnCount < Math.Max(left + columns + 3, 26))
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Letters(grid.ColumnCount + 1), SortMode = DataGridViewColumnSortMode.NotSortable });
            }
            for (int r = grid.RowCount; r < Math.Max(top + rows + 20, 60); r++)
            {
                grid.Rows.Add();
                grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
            }
            object readValues = used.Value2, readFormulas = used.Formula;
            object[,] values = Block(readValues), formulas = Block(readFormulas);
            for (int r = 0; r < grid.RowCount; r++)
            {
                for (int c = 0; c < grid.ColumnCount; c++)
                {
                    int i = r + 2 - top, j = c + 2 - left;
                    object value = i >= 1 && i <= rows && j >= 1 && j <= columns ? values[i, j] ?? formulas[i, j] : null;
                    string text = value == null || value is string ? (string)value ?? "" : Cell(ws, r, c).Text as object as string;
                    if (!Equals(grid[c, r].Value ?? "", text))
                    {
                        grid[c, r].Value = text;
                    }
                }
            }
        }

        /// <summary>
        /// A range's Value2 or Formula as a 1-based block, also for one cell.
        /// </summary>
        private static object[,] Block(object read)
        {
            object[,] block = read as object[,];
            if (block == null)
            {
                block = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
                block[1, 1] = read;
            }
            return block;
        }
    }
}
