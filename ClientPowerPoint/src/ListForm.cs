/*
 * Shows shared objects in a grid one page at a time, previews the row the user moves to, and
 * imports the chosen object onto the active slide. The search, paging and header-sort handlers set
 * offset, fetch, sortedColumn and sortOrder, then pass the form to ThisAddIn.ribbon.ShowList. A
 * row change, by mouse through grid_RowEnter and grid_CellClick or by arrow key through
 * ListForm_KeyDown, calls ThisAddIn.ribbon.LoadPreview and resets the Automatic option. The import
 * button copies the form's options into the selected SSSObj, pulls and pastes it, registers and
 * subscribes it through Core, then closes the form.
 */
using FarPoint.Win.Spread;
using Newtonsoft.Json;
using BELLERO.Client.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using static System.Windows.Forms.LinkLabel;
using System.Drawing;
using FarPoint.Win;

namespace ClientPowerPoint
{
    public partial class ListForm : Form
    {
        /// <summary>
        /// Set by grid_RowEnter and ListForm_KeyDown, and cleared once a preview has loaded. A
        /// plain click on a cell of the current row therefore loads no new preview.
        /// </summary>
        private bool rowChange = false;
        /// <summary>
        /// Objects ticked in the MultipleImport column. grid_CellClick adds and removes entries
        /// here as it toggles the matching cell.
        /// </summary>
        public List<SSSObj> list_obj;
        public ObjFilter obj_type = ObjFilter.NONE;
        /// <summary>
        /// Paging window passed to ShowList through the form. The search and sort handlers reset
        /// offset to 0, and the previous and next buttons move it by fetch.
        /// </summary>
        public int offset;
        public int fetch;

        /// <summary>
        /// Current sort column and direction. The header click handler changes them before each
        /// reload.
        /// </summary>
        public DataGridViewColumn sortedColumn;
        public SortOrder sortOrder;

        public Color selectedColor;
        public bool isSelectedColor;

        /// <summary>
        /// Starts with empty paging, both page buttons disabled, and the list sorted by
        /// creation_date in descending order, with the header glyph set to match.
        /// </summary>
        public ListForm() : base()
        {
            InitializeComponent();
            list_obj = new List<SSSObj>();
            offset = 0;
            fetch = 10;
            pagePreviousButton.Enabled = false;
            pageNextButton.Enabled = false;
            pageLabel.Text = Strings.NO_ITEMS;

            sortedColumn = grid.Columns["creation_date"];
            sortOrder = SortOrder.Descending;
            sortedColumn.HeaderCell.SortGlyphDirection = sortOrder == SortOrder.Ascending ? SortOrder.Ascending : SortOrder.Descending;
            isSelectedColor = false;
        }

        /// <summary>
        /// Same setup as the default constructor. obj_type is assigned before InitializeComponent,
        /// so the filter is already set while the designer controls are built.
        /// </summary>
        public ListForm(ObjFilter filter) : base()
        {
            obj_type = filter;
            InitializeComponent();
            list_obj = new List<SSSObj>();
            offset = 0;
            fetch = 10;
            pagePreviousButton.Enabled = false;
            pageNextButton.Enabled = false;
            pageLabel.Text = Strings.NO_ITEMS;

            sortedColumn = grid.Columns["creation_date"];
            sortOrder = SortOrder.Descending;
            sortedColumn.HeaderCell.SortGlyphDirection = sortOrder == SortOrder.Ascending ? SortOrder.Ascending : SortOrder.Descending;
            isSelectedColor = false;
        }

        /// <summary>
        /// Handles two things on one click: toggling the MultipleImport tick, and loading a preview
        /// when grid_RowEnter has flagged a new row. Errors are logged only, and the finally block
        /// closes the progress bar only if this call opened it.
        /// </summary>
        private void grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            bool progressBarIsDisplayed = false;
            try
            {
                DataGridView grid = this.grid;
                int columnIndex = e.ColumnIndex;
                int rowIndex = e.RowIndex;

                // Header clicks arrive with rowIndex -1. They return here before anything reads
                // the sssObj cell.
                if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
                    return;

                if (columnIndex >= 0 && columnIndex < grid.Columns.Count)
                {
                    string columnName = grid.Columns[columnIndex].Name;

                    switch (columnName)
                    {
                        case "MultipleImport":
                            SSSObj obj = (SSSObj)grid["sssObj", rowIndex].Value;
                            // With nothing ticked, any object may be ticked or unticked freely.
                            if (list_obj.Count == 0)
                            {
                                if ((bool)grid[columnName, rowIndex].Value == false)
                                {
                                    grid[columnName, rowIndex].Value = !(bool)grid[columnName, rowIndex].Value;
                                    list_obj.Add(obj);
                                }
                                else
                                {
                                    grid[columnName, rowIndex].Value = !(bool)grid[columnName, rowIndex].Value;
                                    list_obj.Remove(obj);
                                }
                            }
                            else if (list_obj.Count == 1)
                            {
                                // A second object can be added only when the first one has rows
                                // and cols both -1. The new object must also be an EXCEL_RANGE
                                // with rows and cols both -1. Otherwise an error box is shown and
                                // the cell stays as it was.
                                if ((bool)grid[columnName, rowIndex].Value == false)
                                {
                                    SSSObj first_item = list_obj[0];
                                    if ((first_item.type == ObjType.EXCEL_RANGE &&
                                        first_item.type == ObjType.EXCEL_CHART) ||
                                        (first_item.rows != -1 || first_item.cols != -1))
                                    {
                                        CustomMessageBox custom_box = new CustomMessageBox(Strings.MULTIPLE_IMPORT_ERROR,
                                            Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                        custom_box.ShowDialog();
                                        custom_box.Dispose();
                                    }
                                    else
                                    {
                                        if (obj.type != ObjType.EXCEL_RANGE ||
                                        obj.rows != -1 || obj.cols != -1)
                                        {
                                            CustomMessageBox custom_box = new CustomMessageBox(Strings.MULTIPLE_IMPORT_ERROR,
                                            Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                            custom_box.ShowDialog();
                                            custom_box.Dispose();
                                        }
                                        else
                                        {
                                            grid[columnName, rowIndex].Value = !(bool)grid[columnName, rowIndex].Value;
                                            list_obj.Add(obj);
                                        }
                                    }
                                }
                                else
                                {
                                    // Unticking the single chosen item is always allowed and
                                    // empties the list.
                                    grid[columnName, rowIndex].Value = !(bool)grid[columnName, rowIndex].Value;
                                    list_obj.Remove(obj);
                                }
                            }
                            else
                            {
                                // With two or more ticked, the clicked row must be an EXCEL_RANGE
                                // with rows and cols both -1, even when unticking. Otherwise only
                                // the error box is shown.
                                if (!(obj.type == ObjType.EXCEL_RANGE &&
                                obj.rows == -1 && obj.cols == -1))
                                {
                                    CustomMessageBox custom_box = new CustomMessageBox(Strings.MULTIPLE_IMPORT_ERROR,
                                    Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                    custom_box.ShowDialog();
                                    custom_box.Dispose();
                                }
                                else
                                {
                                    if ((bool)grid[columnName, rowIndex].Value == false)
                                    {
                                        grid[columnName, rowIndex].Value = !(bool)grid[columnName, rowIndex].Value;
                                        list_obj.Add(obj);
                                    }
                                    else
                                    {
                                        grid[columnName, rowIndex].Value = !(bool)grid[columnName, rowIndex].Value;
                                        list_obj.Remove(obj);
                                    }
                                }
                            }
                        break;

                    }
                }

                // The preview is loaded only after grid_RowEnter has flagged a row change. TopMost
                // is dropped first so the progress bar can appear above this form.
                if (rowChange == true)
                {
                    TopMost = false;
                    progressBarIsDisplayed = true;
                    ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_SHOW_LIST);

                    SSSObj obj = (SSSObj)grid["sssObj", rowIndex].Value;
                    if (obj.type == ObjType.PPT_TABLE)
                    {
                        // The handler is detached while Checked is set, so
                        // AutomaticCheckBox_CheckedChanged does not run its checks and dialogs for
                        // this change. PPT_TABLE rows are forced on, and every other type is
                        // forced off.
                        AutomaticCheckBox.CheckedChanged -= AutomaticCheckBox_CheckedChanged;
                        AutomaticCheckBox.Checked = true;
                        AutomaticCheckBox.CheckedChanged += AutomaticCheckBox_CheckedChanged;
                    }
                    else
                    {
                        AutomaticCheckBox.CheckedChanged -= AutomaticCheckBox_CheckedChanged;
                        AutomaticCheckBox.Checked = false;
                        AutomaticCheckBox.CheckedChanged += AutomaticCheckBox_CheckedChanged;
                    }

                    this.grid.Refresh();
                    // Show Sheets' preview
                    ThisAddIn.ribbon.LoadPreview(this, e, null, !(
                        Configurator.isAuthenticated()) && Configurator.config.enableUnauthentication);

                    // This can only be true for a PPT_TABLE row here, since all other types were
                    // just forced off.
                    if (AutomaticCheckBox.Checked)
                    {
                        CustomMessageBox custom_box = new CustomMessageBox(Strings.WARNING_ONLY_DATA_RT,
                            Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap());
                        custom_box.ShowDialog();
                        custom_box.Dispose();
                    }
                    rowChange = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error on dataGridView1_CellContentClick()", ex);
            }
            finally
            {
                if (progressBarIsDisplayed)
                {
                    ProgressBarHandler.CloseProgressBar();
                }
            }
        }

        /// <summary>
        /// Shows the data-only warning at once if the form opens with Automatic already ticked.
        /// </summary>
        private void ListForm_Shown(object sender, EventArgs e)
        {
            if (AutomaticCheckBox.Checked)
            {
                CustomMessageBox custom_box = new CustomMessageBox(Strings.WARNING_ONLY_DATA_RT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap());
                custom_box.ShowDialog();
                custom_box.Dispose();
            }
        }

        /// <summary>
        /// Also runs on Esc, because the designer sets this button as the form's CancelButton.
        /// </summary>
        private void cancel_button_Click(object sender, EventArgs e)
        {
            try
            {
                // Close the current form
                Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Error in cancel_button_Click()", ex);
            }
        }

        /// <summary>
        /// Only raises the flag. The work happens in grid_CellClick, which reads and clears it.
        /// </summary>
        private void grid_RowEnter(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                rowChange = true;
            }
            catch (Exception ex)
            {
                Logger.Error("Error in grid_RowEnter()", ex);
            }
        }

        public bool selected;
        /// <summary>
        /// One-based first row and column of a preview selection, with its size. Filled in by
        /// _setSelectedRange.
        /// </summary>
        public int selected_first_row, selected_first_col, selected_rows, selected_cols;
        /// <summary>
        /// Total rows and columns of the previewed sheet. Used when a whole row or column is
        /// selected.
        /// </summary>
        public int trows, tcols;
        public FpSpread preview;
        public SheetView preview_Sheet1;
        public Label preview_label;

        /// <summary>
        /// Turns a zero-based Spread CellRange into one-based start cells plus counts, and writes
        /// the size to preview_label. A count of -1 on an axis means that axis is taken whole.
        /// Example: Row 4, Column 2, RowCount 3, ColumnCount 5 gives first row 5, first column 3,
        /// size 3x5. With RowCount -1 and Column 2, it gives first row 1, first column 3, trows
        /// rows and 1 column.
        /// </summary>
        private void _setSelectedRange(FarPoint.Win.Spread.Model.CellRange range)
        {
            selected = true;

            if (range.RowCount == -1 && range.ColumnCount == -1)
            {
                selected_first_row = 1;
                selected_first_col = 1;
                selected_rows = this.trows;
                selected_cols = this.tcols;
            }
            else if (range.RowCount == -1)
            {
                selected_first_row = 1;
                selected_first_col = range.Column + 1;
                selected_rows = this.trows;
                selected_cols = 1;
            }
            else if (range.ColumnCount == -1)
            {
                selected_first_row = range.Row + 1;
                selected_first_col = 1;
                selected_rows = 1;
                selected_cols = this.tcols;
            }
            else
            {
                selected_first_row = range.Row + 1;
                selected_first_col = range.Column + 1;
                selected_rows = range.RowCount;
                selected_cols = range.ColumnCount;
            }
            preview_label.Text = Strings.SELECTION_SIZE + selected_rows + "x" + selected_cols;
        }

        private void preview_SelectionChanging(object sender, SelectionChangingEventArgs e)
        {
        }

        private void preview_SelectionChanges(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Import handler. The inner catch does the user-facing error handling. The outer catch
        /// only logs failures thrown inside that catch. The finally block always closes the form,
        /// even after an error or the early return.
        /// </summary>
        private void btn_Click(object sender, EventArgs e)
        {
            bool progressBarIsDisplayed = false;
            try
            {
                try
                {
                    Logger.Debug("Start ConfigureInObject btn_Click");
                    // If no cell is selected, indexing SelectedCells throws, and the inner catch
                    // handles it.
                    int row = grid.SelectedCells[0].RowIndex;
                    if (row == -1)
                        return;

                    SSSObj obj = (SSSObj)grid.Rows[row].Cells["sssObj"].Value;

                    TopMost = false;
                    progressBarIsDisplayed = true;
                    ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_IMPORT);

                    #region Import
                    // The object takes the slide in the active window plus the form's Automatic,
                    // autofit and colour choices before it is pulled. sharingObj is cleared so the
                    // pull starts without one.
                    obj.ws = Core.application.ActiveWindow.View.Slide;
                    obj.isAutomatic = AutomaticCheckBox.Checked;
                    obj.rowsAutoFit = rowsAutoFitCheckBox.Checked;
                    obj.colsAutoFit = colsAutoFitCheckBox.Checked;
                    obj.selectedColor = this.selectedColor;
                    obj.isSelectedColor = this.isSelectedColor;
                    obj.sharingObj = null;

                    PullResponse pr = API.pull(obj);
                    // A null name means nothing was placed on the slide. In that case the object
                    // is not registered, subscribed or saved.
                    string nameOnSlide = Functions.pasteObjinSlide(pr, obj);
                    if (nameOnSlide != null)
                    {
                        obj.namePPT = nameOnSlide;
                        obj.updated = true;
                        obj.sequenceNumber = pr.seqNum;

                        // Adding and saving go through SSSObj.SSSObjListLocker, since the same
                        // list is shared with the background actions queued through Core.
                        lock (SSSObj.SSSObjListLocker)
                        {
                            SSSObj.AddSSSObjListInternal(obj);
                        }

                        // Subscribe
                        string subscribe_content = JsonConvert.SerializeObject(new ClientSubscribeRequest
                        (
                            SSSGetType.SUBSCRIBE_RANGE, obj.id, obj.view_server, obj.type, pr.sharingObj
                        ));
                        Core.AddAction(new Core.ActionSSS(SSSGetType.SUBSCRIBE_RANGE, subscribe_content));
                        
                        // When the task pane is visible the import is reported through
                        // API.eventImport. Otherwise a GET_RANGE action is queued. Both paths then
                        // wake the background thread.
                        if (ThisAddIn.ctp.Visible)
                        {
                            API.eventImport(obj);
                        }
                        else
                        {
                            Core.AddAction(new Core.ActionSSS(SSSGetType.GET_RANGE, obj));
                        }
                        // Execute
                        Core.TriggerBackgroundThreadActions();

                        lock (SSSObj.SSSObjListLocker)
                        {
                            SSSObj.SaveSSSObjListInternal(obj);
                        }
                        ThisAddIn.myUserControl.populateSyncTreeView(true);
                    }
                    #endregion
                    obj.sharingObj = null;
                }
                catch (Exception ex)
                {
                    // The bar is closed here and the flag cleared, so the finally block does not
                    // close it a second time. TopMost is restored before any error box is shown.
                    ProgressBarHandler.CloseProgressBar();
                    progressBarIsDisplayed = false;
                    Logger.Error("Error in btn_Click()", ex);
                    TopMost = true;
                    // This COM error code gets its own message asking the user to select a slide.
                    // Every other error goes to Error.HandleException.
                    if (ex is System.Runtime.InteropServices.COMException &&
                        ((System.Runtime.InteropServices.COMException)ex).ErrorCode == -2147188160)
                    {
                        MessageBox.Show(Strings.PPT_ERROR_PLEASE_SELECT_SLIDE, Strings.ERROR_MSG_TITLE,
                        MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                    else
                    {
                        Error.HandleException(ex, this);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in catch or finally", ex);
            }
            finally
            {
                if (progressBarIsDisplayed)
                {
                    ProgressBarHandler.CloseProgressBar();
                }
                Close();
                Logger.Debug("End ConfigureInObject btn_Click");
            }
        }

        private void preview_CellClick(object sender, CellClickEventArgs e)
        {
        }

        /// <summary>
        /// Reached before the grid handles the key, because the designer sets KeyPreview. The
        /// preview is loaded for the row one above or below the current one, computed here rather
        /// than read from the grid.
        /// </summary>
        private void ListForm_KeyDown(object sender, KeyEventArgs e)
        {
            bool progressBarIsDisplayed = false;
            try
            {
                SSSObj obj = null;
                DataGridView grid = this.grid;

                int row = grid.CurrentRow.Index;
                int count = grid.RowCount;

                if (e.KeyCode == Keys.Up)
                {
                    row--;
                    rowChange = true;
                }
                else if (e.KeyCode == Keys.Down)
                {
                    row++;
                    rowChange = true;
                }
                else
                    return;
                // When the target row is out of range, no preview loads and rowChange stays true.
                // The next grid_CellClick then loads a preview.
                if (rowChange && row >= 0 && row <= count - 1)
                {
                    TopMost = false;
                    progressBarIsDisplayed = true;
                    ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_SHOW_LIST);

                    // Unlike the mouse path, the handler is not detached here.
                    // AutomaticCheckBox_CheckedChanged runs when the value changes, and it reads
                    // the row selected in the grid at that moment.
                    AutomaticCheckBox.Checked = false;
                    grid.Refresh();
                    obj = (SSSObj)grid.Rows[row].Cells["sssObj"].Value;
                    // Show Sheets' preview
                    ThisAddIn.ribbon.LoadPreview(this, null, obj,
                        !(Configurator.isAuthenticated()) && Configurator.config.enableUnauthentication);

                    // This can be true again if the change handler forced the box back on for a
                    // PPT_TABLE row.
                    if (AutomaticCheckBox.Checked)
                    {
                        CustomMessageBox custom_box = new CustomMessageBox(Strings.WARNING_ONLY_DATA_RT,
                            Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap());
                        custom_box.ShowDialog();
                        custom_box.Dispose();
                    }

                    rowChange = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ListForm_KeyDown error", ex);
            }
            finally
            {
                if (progressBarIsDisplayed)
                {
                    ProgressBarHandler.CloseProgressBar();
                }
            }
        }

        /// <summary>
        /// Enforces the Automatic option for the selected row, in this order. PPT_TABLE rows are
        /// always on. A VIEWER without config.useAutomatic cannot turn it on and gets the upgrade
        /// message. PPT_DOC and PPT_SLIDE rows are forced off with a notice. The warning is shown
        /// only when none of these refused and the box ends up ticked.
        /// </summary>
        public void AutomaticCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            bool ok = true;
            int row = grid.SelectedCells[0].RowIndex;
            SSSObj obj = (SSSObj)grid.Rows[row].Cells["sssObj"].Value;
            if (obj.type == ObjType.PPT_TABLE)
            {
                // Every forced change detaches this handler first, so setting Checked does not
                // call it again.
                AutomaticCheckBox.CheckedChanged -= AutomaticCheckBox_CheckedChanged;
                AutomaticCheckBox.Checked = true;
                AutomaticCheckBox.CheckedChanged += AutomaticCheckBox_CheckedChanged;
            }
            else if (obj.getPermission() == ViewPermissionType.VIEWER && !Configurator.config.useAutomatic)
            {
                if (AutomaticCheckBox.Checked)
                {
                    AutomaticCheckBox.CheckedChanged -= AutomaticCheckBox_CheckedChanged;
                    AutomaticCheckBox.Checked = false;
                    AutomaticCheckBox.CheckedChanged += AutomaticCheckBox_CheckedChanged;

                    // Builds a mailto link from the configured support address, lower-cased, with
                    // a URL-encoded subject. The link is shown in the message box, and a remote
                    // log entry is sent.
                    string link = "mailto:" + Configurator.config.supportMail.ToLower()
                        + "?Subject=Upgrade%20your%20account";
                    CustomMessageBox custom_box = new CustomMessageBox(Strings.UPGRADE_YOUR_ACCOUNT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false, link);
                    custom_box.ShowDialog();
                    custom_box.Dispose();
                    API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.SS_ERROR_1228, null, "ListForm");
                    ok = false;
                }
            }
            else if (obj.type == ObjType.PPT_DOC || obj.type == ObjType.PPT_SLIDE)
            {
                AutomaticCheckBox.CheckedChanged -= AutomaticCheckBox_CheckedChanged;
                AutomaticCheckBox.Checked = false;
                AutomaticCheckBox.CheckedChanged += AutomaticCheckBox_CheckedChanged;

                CustomMessageBox custom_box = new CustomMessageBox(Strings.ERROR_AUTOMATIC_FORM,
                    Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap());
                custom_box.ShowDialog();
                custom_box.Dispose();
                ok = false;
            }

            if (ok && AutomaticCheckBox.Checked)
            {
                CustomMessageBox custom_box = new CustomMessageBox(Strings.WARNING_ONLY_DATA_RT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap());
                custom_box.ShowDialog();
                custom_box.Dispose();
            }
        }

        public TextBox searchTextBox;
        public Button pageNextButton;
        public Label pageLabel;
        public Button pagePreviousButton;
        public CheckBox AutomaticCheckBox;

        /// <summary>
        /// A new search always starts from the first page.
        /// </summary>
        private void searchButton_Click(object sender, EventArgs e)
        {
            offset = 0;
            searchViewInList();
        }

        private void searchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                //Enter key is down
                offset = 0;
                searchViewInList();
            }
        }

        /// <summary>
        /// Drops TopMost so the progress bar shows above the form, then calls ShowList with the
        /// form. ShowList reads the paging and sort state that the callers set just before.
        /// </summary>
        private void searchViewInList()
        {
            TopMost = false;
            ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_SHOW_LIST);

            ThisAddIn.ribbon.ShowList(this);

            ProgressBarHandler.CloseProgressBar();
        }

        private void pagePreviousButton_Click(object sender, EventArgs e)
        {
            // Steps back one page. Example: offset 20 with fetch 10 becomes 10.
            offset -= fetch;
            searchViewInList();
        }

        private void pageNextButton_Click(object sender, EventArgs e)
        {
            offset += fetch;
            searchViewInList();
        }

        /// <summary>
        /// Only description and creation_date can be sorted. Clicking the current sort column flips
        /// its direction. Clicking the other column starts it ascending and clears the old column's
        /// glyph. Example: from the initial creation_date descending, clicking creation_date gives
        /// ascending, and clicking description next gives description ascending.
        /// </summary>
        private void grid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            var column = grid.Columns[e.ColumnIndex];

            if (!column.Name.Equals("description") && !column.Name.Equals("creation_date"))
                return;

            if (sortedColumn != null)
            {
                if (sortedColumn == column && sortOrder == SortOrder.Ascending)
                {
                    sortOrder = SortOrder.Descending;
                }
                else if (sortedColumn == column && sortOrder == SortOrder.Descending)
                {
                    sortOrder = SortOrder.Ascending;
                }
                else
                {
                    sortOrder = SortOrder.Ascending;
                    sortedColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
                }
            }
            else
            {
                sortOrder = SortOrder.Ascending;
            }

            if (column != null)
            {
                // Any new sort restarts at the first page. The glyph is set after the reload.
                offset = 0;
                sortedColumn = column;
                searchViewInList();

                sortedColumn.HeaderCell.SortGlyphDirection = sortOrder == SortOrder.Ascending ? SortOrder.Ascending : SortOrder.Descending;
            }
        }

        /// <summary>
        /// The colour picked here is copied into the object by btn_Click. isSelectedColor marks
        /// that a choice was made. A 16x16 swatch of the colour replaces the label's icon.
        /// </summary>
        private void rangeLabel_Click(object sender, EventArgs e)
        {
            ColorDialog colorDialog = new ColorDialog();
            if (colorDialog.ShowDialog() == DialogResult.OK)
            {
                selectedColor = colorDialog.Color;
                isSelectedColor = true;

                Bitmap bmp = new Bitmap(16, 16);

                using (Graphics g = Graphics.FromImage(bmp))
                {
                    using (SolidBrush b = new SolidBrush(selectedColor))
                    {
                        g.FillRectangle(b, 0, 0, 16, 16);
                    }
                }

                rangeLabel.Image = bmp;
            }
        }
    }
}
