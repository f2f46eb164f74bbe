/*
 * Lists server objects in a grid so one can be imported into the active Excel worksheet, and
 * offers search, paging, sorting and a read-only spreadsheet preview next to the list. When the
 * row changes, rowChange is set, and the next cell click or arrow key loads the preview through
 * RibbonUI.LoadPreview. Searching, paging and header clicks change offset, sortedColumn and
 * sortOrder, then reload the list through RibbonUI.ShowList. Ticks in the MultipleImport column
 * collect objects into list_obj, and several may be ticked together only if they are full-sheet
 * data sets. The import button fetches the view from the server, sets each object's position on
 * the sheet by its type and shape, passes every object left in list_obj to
 * Functions.ConfigureInObject, and then closes the form.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using BELLERO.Client.Common;

using FarPoint.Win.Spread;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;

namespace BELLERO.ClientVSTO
{
    /*
	 * Form that shows the available objects to import into Excel
     */
	public partial class ListForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Set by grid_RowEnter and by the arrow keys in ListForm_KeyDown, and cleared once a
        /// preview has loaded. grid_CellClick loads a preview only while this is true, so a second
        /// click inside the same row does not reload it.
        /// </summary>
        private bool rowChange = false;
        /// <summary>
        /// Objects ticked in the MultipleImport column, in the order they were ticked. In btn_Click
        /// a single entry replaces the highlighted object. Before the import loop, the list is
        /// reduced to the one object being imported, except when several data sets are ticked, in
        /// which case all of them stay.
        /// </summary>
        public List<SSSObj> list_obj;
        /// <summary>
        /// The filter the list was opened with. btn_Click checks it for ObjFilter.OWNED to decide
        /// whether a writable data set is imported editable or read-only.
        /// </summary>
        public ObjFilter obj_type;

        /// <summary>
        /// Paging window: offset is the index of the first listed item and fetch is the page size,
        /// 10 from the constructors. Previous and next move offset by fetch, for example from 20 to
        /// 10 or to 30. New searches and sort changes reset it to 0.
        /// </summary>
        public int offset;
        public int fetch;

        /// <summary>
        /// The current server-side sort and its direction. Only description and creation_date can
        /// become sortedColumn, because grid_ColumnHeaderMouseClick ignores every other header.
        /// </summary>
        public DataGridViewColumn sortedColumn;
        public SortOrder sortOrder;

        /// <summary>
        /// Sets up the same state as ListForm(ObjFilter) with ObjFilter.NONE. obj_type is assigned
        /// before InitializeComponent runs. Both paging buttons start disabled and the page label
        /// shows the no-items text.
        /// </summary>
        public ListForm()
        {
            this.obj_type = ObjFilter.NONE;
            InitializeComponent();
            this.list_obj = new List<SSSObj>();

            this.offset = 0;
            this.fetch = 10;

            this.pagePreviousButton.Enabled = false;
            this.pageNextButton.Enabled = false;
            this.pageLabel.Text = Strings.NO_ITEMS;
            // The list starts sorted by creation date, newest first. This column's sort mode is
            // Programmatic, so the grid draws no arrow on its own; the header arrow is set here
            // and again after every sort change.
            this.sortedColumn = this.grid.Columns["creation_date"];
            this.sortOrder = SortOrder.Descending;
            this.sortedColumn.HeaderCell.SortGlyphDirection = (this.sortOrder == SortOrder.Ascending) ? SortOrder.Ascending : SortOrder.Descending;
        }

        /// <summary>
        /// Same setup as the default constructor, but stores the given filter in obj_type for the
        /// permission decision in btn_Click.
        /// </summary>
        public ListForm(ObjFilter filter)
        {
            this.obj_type = filter;
            InitializeComponent();
            this.list_obj = new List<SSSObj>();

            this.offset = 0;
            this.fetch = 10;

            this.pagePreviousButton.Enabled = false;
            this.pageNextButton.Enabled = false;
            this.pageLabel.Text = Strings.NO_ITEMS;
            this.sortedColumn = this.grid.Columns["creation_date"];
            this.sortOrder = SortOrder.Descending;
            this.sortedColumn.HeaderCell.SortGlyphDirection = (this.sortOrder == SortOrder.Ascending) ? SortOrder.Ascending : SortOrder.Descending;
        }

        /// <summary>
        /// Handles a cell click in two steps. First it toggles the MultipleImport tick for the
        /// clicked row, then it loads the preview if the row has just changed. Any exception is
        /// logged, and finally closes the progress bar if one was shown.
        /// </summary>
        private void grid_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            bool showProgress = false;
            try
            {
                DataGridView dataGridView = grid;
                int colIndex = e.ColumnIndex;
                int rowIndex = e.RowIndex;
                // Clicks on a column header arrive with RowIndex -1 and are ignored here.
                if (rowIndex >= dataGridView.Rows.Count || rowIndex < 0) /* ignore header and footer */
                    return;

                if (colIndex < dataGridView.Columns.Count && colIndex >= 0)
                {
                    string colName = dataGridView.Columns[colIndex].Name;

                    /* MULTIPLE IMPORT COLUMN */
                    if (colName == "MultipleImport")
                    {
                        // The belleroObj column holds the SSSObj itself; the other columns only
                        // display its values.
                        SSSObj objFile = (SSSObj)dataGridView["belleroObj", rowIndex].Value;

                        /* Objects checked 0 first check one object */
                        if (this.list_obj.Count == 0)
                        {
                            // With nothing ticked yet, any object type can be ticked. The cell
                            // value is cast to bool, so it must already be true or false.
                            if ((bool)dataGridView[colName, rowIndex].Value == false)
                            {
                                /* change object check status */
                                dataGridView[colName, rowIndex].Value = !(bool)dataGridView[colName, rowIndex].Value;
                                /* add object into list */
                                this.list_obj.Add(objFile);
                            }
                            else
                            {
                                /* change object check status */
                                dataGridView[colName, rowIndex].Value = !(bool)dataGridView[colName, rowIndex].Value;
                                /* remove object from list */
                                this.list_obj.Remove(objFile);
                            }
                        }
                        /* Objects checked 1 check objects according to status */
                        else if (list_obj.Count == 1)
                        {
                            // if there is 1 object checked, check if the new one is valid
                            if ((bool)dataGridView[colName, rowIndex].Value == false)
                            {
                                // A second tick is accepted only if two things hold. The first
                                // ticked object must be a DataSet or OpenData covering the full
                                // sheet, meaning rows and cols are both -1. The new object must be
                                // a full-sheet DataSet. For example, if the first object has rows
                                // 10, the error box appears and the new row stays unticked.
                                // Unticking is always allowed.
                                SSSObj tmp = list_obj[0];
                                // check first if there is a DataSet
                                if ((tmp.type != ObjType.DataSet && tmp.type != ObjType.OpenData) || (tmp.rows != -1 || tmp.cols != -1))
                                {
                                    // The error box is shown modally and disposed right after; the
                                    // tick and list_obj are left unchanged.
                                    CustomMessageBox custom_msgbox = new CustomMessageBox(Strings.MULTIPLE_IMPORT_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                    custom_msgbox.ShowDialog();
                                    custom_msgbox.Dispose();
                                }
                                // check if the new is a DataSet
                                else if (objFile.type != ObjType.DataSet || objFile.rows != -1 || objFile.cols != -1)
                                {
                                    CustomMessageBox custom_msgbox = new CustomMessageBox(Strings.MULTIPLE_IMPORT_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                    custom_msgbox.ShowDialog();
                                    custom_msgbox.Dispose();
                                }
                                // tmp and the new are valid
                                else
                                {
                                    /* change object check status */
                                    dataGridView[colName, rowIndex].Value = !(bool)dataGridView[colName, rowIndex].Value;
                                    /* add object into list */
                                    this.list_obj.Add(objFile);
                                }
                            }
                            else
                            {
                                /* change object check status */
                                dataGridView[colName, rowIndex].Value = !(bool)dataGridView[colName, rowIndex].Value;
                                /* remove object from list */
                                this.list_obj.Remove(objFile);
                            }
                        }
                        /* 2 or more objects checked check if the new one is valid */
                        else if (objFile.type == ObjType.DataSet && objFile.rows == -1 && objFile.cols == -1)
                        {
                            // With two or more ticked, this branch is reached only when the
                            // clicked object is a full-sheet DataSet, which is then ticked or
                            // unticked as in the first case. Any other object, whether it is being
                            // ticked or unticked, goes to the error below.
                            if ((bool)dataGridView[colName, rowIndex].Value == false)
                            {
                                /* change object check status */
                                dataGridView[colName, rowIndex].Value = !(bool)dataGridView[colName, rowIndex].Value;
                                /* add object into list */
                                this.list_obj.Add(objFile);
                            }
                            else
                            {
                                /* change object check status */
                                dataGridView[colName, rowIndex].Value = !(bool)dataGridView[colName, rowIndex].Value;
                                /* remove object from list */
                                this.list_obj.Remove(objFile);
                            }
                        }
                        else
                        {
                            // Error for an object that cannot join a multiple import of two or
                            // more objects.
                            CustomMessageBox custom_msgbox = new CustomMessageBox(Strings.MULTIPLE_IMPORT_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                            custom_msgbox.ShowDialog();
                            custom_msgbox.Dispose();
                        }
                    }
                }

                // Runs only after grid_RowEnter has flagged a new row. TopMost is turned off so
                // the progress bar window can appear above this form.
                if ( this.rowChange )
                {
                    TopMost = false;
                    showProgress = true;
                    ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_SHOW_LIST);

                    // The checkbox is set to match the row's type with its handler detached, so
                    // AutomaticCheckBox_CheckedChanged does not run its checks and dialogs for
                    // this change. OpenData_AUTO rows start checked; every other type starts
                    // unchecked.
                    if (((SSSObj)dataGridView["belleroObj", rowIndex].Value).type == ObjType.OpenData_AUTO)
                    {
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
                  
                   
                    dataGridView.Refresh();
                    // LoadPreview receives the click event args rather than an object. The last
                    // argument is true only when the session is not authenticated and the
                    // configuration allows unauthenticated use.
                    RibbonUI.LoadPreview(this, e, null, !Configurator.isAuthenticated() && Configurator.config.enableUnauthentication);

                    // The checkbox is read after LoadPreview returns, so a checked state set
                    // during loading also shows the warning.
                    if (AutomaticCheckBox.Checked)
                    {
                        CustomMessageBox custom_msgbox = new CustomMessageBox(Strings.WARNING_ONLY_DATA_RT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap());
                        custom_msgbox.ShowDialog();
                        custom_msgbox.Dispose();
                    }


                    // Cleared so further clicks in the same row skip the reload until
                    // grid_RowEnter or an arrow key sets it again.
                    rowChange = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error on dataGridView1_CellContentClick()", ex);
            }
            finally
            {
                if (showProgress)
                    ProgressBarHandler.CloseProgressBar();
            }
        }

        /// <summary>
        /// If the checkbox is already checked when the form first appears, shows the same
        /// automatic-mode warning that follows a preview load.
        /// </summary>
        private void ListForm_Shown(object sender, EventArgs e)
        {
            if ( AutomaticCheckBox.Checked )
            {
                CustomMessageBox custom_msgbox = new CustomMessageBox(Strings.WARNING_ONLY_DATA_RT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap());
                custom_msgbox.ShowDialog();
                custom_msgbox.Dispose();
            }
        }

        /// <summary>
        /// The designer also makes this button the form's CancelButton with DialogResult.Cancel, so
        /// pressing Escape follows the same path.
        /// </summary>
        private void cancel_button_Click(object sender, EventArgs e)
        {
            try
            {
                Close();

            }
            catch(Exception ex) 
            {
                Logger.Error("Error in cancel_button_Click()", ex);

            }


        }

        /// <summary>
        /// Only records that the row changed. The grid_CellClick that follows does the loading and
        /// then clears the flag.
        /// </summary>
        private void grid_RowEnter(object sender, DataGridViewCellEventArgs e)
        {
            try { rowChange = true; }
            catch(Exception ex) 
            {
                Logger.Error("Error in grid_RowEnter()",ex);

            }

        }

        /*
         * Store the selected area in the Sheet object
         */
        private void _setSelectedRange(FarPoint.Win.Spread.Model.CellRange range)
        {
            // Converts the preview's 0-based Spread range into a 1-based origin and size, stored
            // in selected_first_row, selected_first_col, selected_rows and selected_cols.
            // btn_Click later copies the origin into firstRemoteRow and firstRemoteCol. trows and
            // tcols must already hold the sheet size for the whole-row and whole-column cases.
            this.selected = true;


            // Spread reports a count of -1 for a whole row or a whole column, so both counts at -1
            // mean the full sheet: origin 1,1 with a size of trows by tcols.
            if (range.RowCount == -1 && range.ColumnCount == -1)//full sheet
            {
                this.selected_first_row = 1;
                this.selected_first_col = 1;
                this.selected_rows = this.trows;
                this.selected_cols = this.tcols;
            }
            else if (range.RowCount == -1)//full column
            { 
                this.selected_first_row = 1;
                this.selected_first_col = range.Column + 1;
                this.selected_rows = this.trows;
                this.selected_cols = 1;
            }
            else if (range.ColumnCount == -1)//full row
            {
                this.selected_first_row = range.Row + 1;
                this.selected_first_col = 1;
                this.selected_rows = 1;
                this.selected_cols = this.tcols;
            }
            else
            {
                // A plain block. For example, Row 2, Column 3, RowCount 4 and ColumnCount 5 give
                // origin row 3, column 4 and a size of 4x5.
                this.selected_first_row = range.Row + 1;
                this.selected_first_col = range.Column + 1;
                this.selected_rows = range.RowCount;
                this.selected_cols = range.ColumnCount;
            }


            // The label shows rows first, then columns, so the example above reads 4x5.
            this.preview_label.Text = Strings.SELECTION_SIZE + this.selected_rows.ToString() + "x" + this.selected_cols.ToString();
        }

        private void preview_SelectionChanging(object sender, SelectionChangingEventArgs e)
        {
            
        }

        private void preview_SelectionChanges(object sender, SelectionChangedEventArgs e)
        {
           
        }

        /// <summary>
        /// Imports the highlighted object, or all ticked data sets, into the active worksheet. It
        /// first stops Excel's interaction, then fetches the view to refresh permissions and sets
        /// each object's position by its type. It then runs Functions.ConfigureInObject for every
        /// object left in list_obj. The finally block always closes the form and restores the
        /// cursor and interaction.
        /// </summary>
        private void btn_Click(object sender, EventArgs e)
        {
            bool showProgress = false;
            try
            {
                try
                {
                    Logger.Debug("Start ConfigureInObject btn_Click");
                    try
                    {
                        // Setting Interactive fails when Excel cannot accept the change; the log
                        // treats this as cell edit mode, and the user sees the invalid-range
                        // message. The return still runs the outer finally, which closes this
                        // form.
                        Core.application.Interactive = false;
                    }
                    catch
                    {
                        Logger.Debug("IsInEditMode --> return");
                        CustomMessageBox custom_msgbox = new CustomMessageBox(Strings.INVALID_RANGE_ERROR, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                        custom_msgbox.ShowDialog();
                        custom_msgbox.Dispose();
                        return;
                    }

                    // Grid selection is full-row with MultiSelect off, so the first selected cell
                    // gives the highlighted row. An empty selection throws here and is reported
                    // through the inner catch.
                    int ind = this.grid.SelectedCells[0].RowIndex;


                    if (ind == -1)
                        return;

                    SSSObj objFile = (SSSObj)this.grid.Rows[ind].Cells["belleroObj"].Value;

                    // Requests the highlighted object's view from its view server through
                    // IPCommunication. From the parsed reply, only usersPermissionObj is copied
                    // onto the grid object, so later permission checks use the server's current
                    // data.
                    ViewObj view_request = new ViewObj(objFile.id, null, null, 0, objFile.view_server, null, null, false, ClientType.ADDIN, ViewState.CLOSED, ViewCategory.USER);
                    string response = JsonConvert.SerializeObject(view_request);
                    response = IPCommunication.doGet(SSSGetType.VIEW_HTTP, response);
                    // The server reports failures as a JSON object whose first key is
                    // SSS_ERROR.
                    if (response.StartsWith("{\"SSS_ERROR\""))
                    {
                        Logger.Error("Error retrieving view, viewId: " + objFile.id + " view_server: " + objFile.view_server);
                        BELLERO.Client.Common.Error.DeserializeException(response);
                    }

                    view_request = Newtonsoft.Json.JsonConvert.DeserializeObject<ViewObj>(response);

                    objFile.usersPermissionObj = view_request.usersPermissionObj;


                    /* run on object to insert data into cells */
                    Workbook workbook = Core.application.ActiveWorkbook;

                    // Each guard throws, and the inner catch logs the exception and passes it to
                    // Error.HandleException with this form as owner.
                    if (workbook == null)
                    {
                        Logger.Error("Exception in ListForm btn_Click");
                        throw new LanlerioNullWbException();
                    }

                    // Rejects an active sheet that is not a worksheet, such as a chart sheet.
                    if (!(workbook.ActiveSheet is Worksheet))
                    {
                        Logger.Error("Exception in ListForm btn_Click2");
                        throw new LanlerioSheetCastException();
                    }
                    Worksheet worksheet = (Worksheet)workbook.ActiveSheet;
                    // Only full-sheet objects (rows -1) can be placed without a cell selection,
                    // because the other shapes take their anchor from the selected range.
                    if (!(worksheet.Application.Selection is Range) && objFile.rows != -1)
                    {
                        Logger.Error("Exception in ListForm btn_Click3");
                        throw new LanlerioInvalidRangeException();
                    }
                    // Same progress bar order as elsewhere: TopMost off, then the flag set so
                    // finally closes the bar, then the bar shown.
                    this.TopMost = false;
                    showProgress = true;
                    ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_IMPORT);

                    
                    Range win_range = null;
                    // The checkbox state and the target sheet are set on the grid object first.
                    // The branches below may swap objFile for the ticked list entry and then set
                    // these values again.
                    objFile.isAutomatic = this.AutomaticCheckBox.Checked;
                    objFile.ws = worksheet;


                    /* SET THE INFORMATION TO DEFINE DATA AND NOTIFICATION INTERACTION WITH EXCEL */
                    switch (objFile.type)
                    {
                        /* OPEN DATA OR CONNECTION */
                        case ObjType.DataSet:
                        { 
                            // With several ticked entries, each one is placed as a full sheet
                            // starting at A1 of this worksheet and logged. The break leaves
                            // list_obj intact, so every entry is imported below. This branch runs
                            // only when the highlighted row is a DataSet; a full-sheet OpenData
                            // entry in the list is logged only for an authenticated session.
                            if (this.list_obj.Count > 1)
                            {
                                foreach (SSSObj newObjFile in this.list_obj)
                                {
                                    newObjFile.partialType = PartialType.FULL_SHEET;
                                    newObjFile.remoteCols = -1;
                                    newObjFile.remoteRows = -1;
                                    newObjFile.firstRow = 1;
                                    newObjFile.firstCol = 1;
                                    newObjFile.isAutomatic = this.AutomaticCheckBox.Checked;
                                    newObjFile.ws = worksheet;


                                    if (newObjFile.type == ObjType.DataSet)
                                    {
                                        if (newObjFile.isAutomatic)
                                            API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_OPEN_CONN, newObjFile.id, "Type: Connection");

                                        else
                                            API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_OPEN_CONN_MANUAL, newObjFile.id, "Type: Connection");
                                    }
                                    else if (newObjFile.type == ObjType.OpenData && Configurator.isAuthenticated())
                                    {
                                        if (newObjFile.isAutomatic)
                                            API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_OPEN_CONN, newObjFile.id, "Type: Open Data");

                                        else
                                            API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_OPEN_CONN_MANUAL, newObjFile.id, "Type: Open Data");
                                    }
                                }
                                break;
                            }


                            // A single tick overrides the highlighted row: the ticked object is
                            // the one that gets imported.
                            if (list_obj.Count == 1)
                            {
                                /* if there is only one take it */
                                objFile = list_obj[0];
                                objFile.ws = worksheet;
                            }

                            // With write permission, the import is editable only when the list was
                            // opened as OWNED; any other filter makes it read-only. Chart-shaped
                            // objects (rows and cols both 0) are left as they are.
                            if (objFile.getRealPermission() == ViewPermissionType.WRITE)
                            {
                                if (objFile.rows != 0 || objFile.cols != 0)
                                {
                                    if (this.obj_type == ObjFilter.OWNED)
                                        objFile.readOnlyMode = false;
                                    else
                                        objFile.readOnlyMode = true;
                                }
                            }


                            /* First Row and Col */
                            if (objFile.rows == -1 && objFile.cols == -1)
                            {
                                // rows and cols give the stored shape. -1,-1 is a full sheet
                                // placed at A1, positive sizes are an interval, 0,0 is a chart,
                                // and any other combination throws.
                                objFile.partialType = PartialType.FULL_SHEET;
                                objFile.remoteCols = -1;
                                objFile.remoteRows = -1;
                                objFile.firstRow = 1;
                                objFile.firstCol = 1;
                            }
                            else if (objFile.rows > 0 && objFile.cols > 0)
                            {
                                objFile.partialType = PartialType.INTERVAL;

                                // An interval is placed at the top-left cell of the Excel
                                // selection; for example, a selection starting at C5 gives
                                // firstRow 5 and firstCol 3. The remote origin comes from the
                                // preview selection stored by _setSelectedRange.
                                win_range = (Range)worksheet.Application.Selection;
                                objFile.firstRow = win_range.Row;
                                objFile.firstCol = win_range.Column;

                                objFile.firstRemoteRow = this.selected_first_row;
                                objFile.firstRemoteCol = this.selected_first_col;
                                objFile.remoteRows = objFile.rows;
                                objFile.remoteCols = objFile.cols;

                                objFile.ws = worksheet;
                            }
                            else if (objFile.rows == 0 && objFile.cols == 0)
                            {
                                // A chart is anchored at the selection's top-left cell and gets no
                                // remote range.
                                objFile.partialType = PartialType.CHART;

                                win_range = (Range)worksheet.Application.Selection;
                                objFile.firstRow = win_range.Row;
                                objFile.firstCol = win_range.Column;

                                objFile.ws = worksheet;
                            }
                            else
                            {
                                Logger.Error("Exception in ListForm btn_Click4");
                                throw new Exception("Unsupported type");
                            }

                            // objFile may now be the ticked entry, so its type can differ from the
                            // case label. A DataSet is always logged; OpenData is logged only for
                            // an authenticated session.
                            if (objFile.type == ObjType.DataSet)
                            {
                                if (objFile.isAutomatic)
                                    API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_OPEN_CONN, objFile.id, "Type: Connection");

                                else
                                    API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_OPEN_CONN_MANUAL, objFile.id, "Type: Connection");
                            }
                            else if (objFile.type == ObjType.OpenData && Configurator.isAuthenticated())
                            {
                                if (objFile.isAutomatic)
                                    API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_OPEN_CONN, objFile.id, "Type: Open Data");

                                else
                                    API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_OPEN_CONN_MANUAL, objFile.id, "Type: Open Data");
                            }


                            // list_obj is reduced to this single object so that the import loop
                            // handles exactly one.
                            this.list_obj.Clear();
                            this.list_obj.Add(objFile);
                        }
                        break;

                        /* OPEN DATA AUTOMATIC */
                        case ObjType.OpenData_AUTO:
                        case ObjType.OpenData_MANUAL:
                            {
                                // Same single-tick rule as for data sets. The object's type then
                                // decides the mode and overrides the checkbox: OpenData_AUTO
                                // imports as automatic and OpenData_MANUAL as manual.
                                if (list_obj.Count == 1)
                                {
                                    /* if there is only one take it */
                                    objFile = list_obj[0];
                                    objFile.ws = worksheet;
                                }
                                /* if there are more objFiles, only set cols and rows to -1(or 0) */


                                if (objFile.type == ObjType.OpenData_AUTO)
                                    objFile.isAutomatic = true;
                                else if (objFile.type == ObjType.OpenData_MANUAL)
                                    objFile.isAutomatic = false;


                                /* First Row and Col */
                                if (objFile.rows == -1 && objFile.cols == -1)
                                {
                                    // Unlike data sets, there is no chart shape here, so a 0,0
                                    // object goes to the error branch.
                                    objFile.partialType = PartialType.FULL_SHEET;
                                    objFile.remoteCols = -1;
                                    objFile.remoteRows = -1;
                                    objFile.firstRow = 1;
                                    objFile.firstCol = 1;
                                }
                                else if (objFile.rows > 0 && objFile.cols > 0)
                                {
                                    objFile.partialType = PartialType.INTERVAL;

                                    win_range = (Range)worksheet.Application.Selection;
                                    objFile.firstRow = win_range.Row;
                                    objFile.firstCol = win_range.Column;

                                    objFile.firstRemoteRow = this.selected_first_row;
                                    objFile.firstRemoteCol = this.selected_first_col;
                                    objFile.remoteRows = objFile.rows;
                                    objFile.remoteCols = objFile.cols;

                                    objFile.ws = worksheet;
                                }
                                else
                                {
                                    Logger.Error("Exception in ListForm btn_Click5");
                                    throw new Exception("Unsupported type");
                                }

                                this.list_obj.Clear();
                                this.list_obj.Add(objFile);
                            }
                            break;


                        /* FORM */
                        case ObjType.Frm:
                            {
                                // Forms use the same single-tick rule, and the type is set to Frm
                                // on whichever object is used.
                                if (list_obj.Count == 1)
                                {
                                    /* if there is only one take it */
                                    objFile = list_obj[0];
                                    objFile.ws = worksheet;
                                }
                                /* if there are more objFiles, only set cols and rows to -1(or 0) */

                                objFile.type = ObjType.Frm;
                                /* First Row and Col */
                                if (objFile.rows == -1 && objFile.cols == -1)
                                {
                                    // Only the full-sheet and interval shapes are set up. Any
                                    // other shape leaves partialType and the positions as they
                                    // were, without raising an error.
                                    objFile.partialType = PartialType.FULL_SHEET;
                                    objFile.remoteCols = -1;
                                    objFile.remoteRows = -1;
                                    objFile.firstRow = 1;
                                    objFile.firstCol = 1;
                                }
                                else if (objFile.rows > 0 && objFile.cols > 0)
                                {
                                    objFile.partialType = PartialType.INTERVAL;

                                    win_range = (Range)worksheet.Application.Selection;
                                    objFile.firstRow = win_range.Row;
                                    objFile.firstCol = win_range.Column;

                                    objFile.firstRemoteRow = this.selected_first_row;
                                    objFile.firstRemoteCol = this.selected_first_col;
                                    objFile.remoteRows = objFile.rows;
                                    objFile.remoteCols = objFile.cols;

                                    objFile.ws = worksheet;
                                }

                                /* Automatic or not? */
                                if (objFile.isAutomatic)
                                    API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_IMPORT_FORM, objFile.id, "Type: Form");

                                else
                                    API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_IMPORT_FORM_MANUAL, objFile.id, "Type: Form");


                                this.list_obj.Clear();
                                this.list_obj.Add(objFile);
                            }
                            break;


                        /* SNAPSHOT */
                        case ObjType.Snapshot:
                            {
                                // Snapshots follow the data-set placement rules, including the 0,0
                                // chart shape. They are always logged as manual, whatever the
                                // checkbox says.
                                if (list_obj.Count == 1)
                                {
                                    /* if there is only one take it */
                                    objFile = list_obj[0];
                                    objFile.ws = worksheet;
                                }
                                /* if there are more objFiles, only set cols and rows to -1(or 0) */

                                objFile.type = ObjType.Snapshot;
                                /* First Row and Col */
                                if (objFile.rows == -1 && objFile.cols == -1)
                                {
                                    objFile.partialType = PartialType.FULL_SHEET;
                                    objFile.remoteCols = -1;
                                    objFile.remoteRows = -1;
                                    objFile.firstRow = 1;
                                    objFile.firstCol = 1;
                                }
                                else if (objFile.rows > 0 && objFile.cols > 0)
                                {
                                    objFile.partialType = PartialType.INTERVAL;

                                    win_range = (Range)worksheet.Application.Selection;
                                    objFile.firstRow = win_range.Row;
                                    objFile.firstCol = win_range.Column;

                                    objFile.firstRemoteRow = this.selected_first_row;
                                    objFile.firstRemoteCol = this.selected_first_col;
                                    objFile.remoteRows = objFile.rows;
                                    objFile.remoteCols = objFile.cols;

                                    objFile.ws = worksheet;
                                }
                                else if (objFile.rows == 0 && objFile.cols == 0)
                                {
                                    objFile.partialType = PartialType.CHART;

                                    win_range = (Range)worksheet.Application.Selection;
                                    objFile.firstRow = win_range.Row;
                                    objFile.firstCol = win_range.Column;

                                    objFile.ws = worksheet;
                                }
                                else
                                {
                                    Logger.Error("Exception in ListForm btn_Click6");
                                    throw new Exception("Unsupported type");
                                }



                                API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_OPEN_CONN_MANUAL, objFile.id, "Type: Snapshot");


                                this.list_obj.Clear();
                                this.list_obj.Add(objFile);
                            }
                            break;
                        /* WORKBOOK */
                        case ObjType.WB:
                            {
                                // A workbook import needs no cell position, so only the partial
                                // type is set. The highlighted object is used even if a different
                                // one is ticked.
                                objFile.partialType = PartialType.WORKBOOK;
                                this.list_obj.Clear();
                                this.list_obj.Add(objFile);
                            }
                            break;

                        // Any other type aborts through the inner catch before anything is written
                        // to the sheet.
                        default:
                            Logger.Error("Exception in ListForm btn_Click7");
                            throw new Exception("Unsupported type");
                    }


                    // The wait cursor stays until finally resets it to the default.
                    Core.application.Cursor = XlMousePointer.xlWait;
                    /* run over all objFiles and insert data into cells */
                    foreach (SSSObj newObjFile in this.list_obj)
                    {
                        // sharingObj is cleared before and after each import. If ConfigureInObject
                        // returns -1, the loop stops with an invalid-range error and later objects
                        // in the list are not processed.
                        newObjFile.sharingObj = null;
                        if (Functions.ConfigureInObject(newObjFile) == -1)
                            throw new LanlerioInvalidRangeException();

                        Functions.protectSheet(newObjFile);

                        // The sync tree view is refreshed after each import that is not a
                        // snapshot, and only when the add-in's user control exists.
                        if (Addin.myUserControl != null) {
                            if (newObjFile.type != ObjType.Snapshot)
                                Addin.myUserControl.populateSyncTreeView(true, false);
                        }

                        newObjFile.sharingObj = null;
                    }
                }
                catch (Exception ex)
                {

                    // The progress bar is closed before the error dialog, and showProgress is
                    // cleared so finally does not close it a second time. TopMost puts this form
                    // back on top while the error is handled.
                    ProgressBarHandler.CloseProgressBar();
                    showProgress = false;
                    Logger.Error("Error in btn_Click()", ex);
                    this.TopMost = true;
                    BELLERO.Client.Common.Error.HandleException(ex, this);

                }
            }
            catch (Exception ex)
            {
                // Catches failures raised while handling the first error, so finally still runs
                // its cleanup.
                Logger.Error("Error in catch or finally", ex);
            }
            finally
            {
                if (showProgress)
                    ProgressBarHandler.CloseProgressBar();
                // The form closes in every case, including the early returns and after an error.
                // Interactive is restored inside its own try because it can fail the same way as
                // at the start.
                Close();
                Core.application.Cursor = XlMousePointer.xlDefault;
                try
                {
                    Core.application.Interactive = true;
                }
                catch
                {
                    Logger.Debug("IsInEditMode...");
                }

                Logger.Debug("End ConfigureInObject btn_Click");
            }
        }

        private void preview_CellClick(object sender, CellClickEventArgs e)
        {
           
        }

        /// <summary>
        /// KeyPreview is set on the form, so arrow keys reach this handler before the grid moves
        /// its current row. The target row is therefore computed by hand as one row above or below.
        /// Any other key returns at once.
        /// </summary>
        private void ListForm_KeyDown(object sender, KeyEventArgs e)
        {
            bool showProgress = false;
            try
            {
                SSSObj objFile = null;
                System.Windows.Forms.DataGridView dataGridView = grid;
                // CurrentRow is null when the grid is empty; the exception that follows is only
                // logged.
                int rowIndex = dataGridView.CurrentRow.Index;
                int rowCount = dataGridView.RowCount;
                if (e.KeyCode == Keys.Up)
                {
                    rowIndex = rowIndex - 1;
                    rowChange = true;
                }
                else if (e.KeyCode == Keys.Down)
                {
                    rowIndex = rowIndex + 1;
                    rowChange = true;
                }
                else
                    return;

                // At the top or bottom edge the target row is out of range. No preview loads and
                // rowChange stays true, so the next grid click reloads the preview.
                if ( this.rowChange && rowIndex >= 0 && rowIndex <= (rowCount - 1))
                {
                    TopMost = false;
                    showProgress = true;
                    ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_SHOW_LIST);
                    

                    // The handler stays attached here, so if the state actually changes,
                    // AutomaticCheckBox_CheckedChanged runs and checks the grid row selected at
                    // that moment.
                    AutomaticCheckBox.Checked = false;
                    
                    dataGridView.Refresh();
                    objFile = (SSSObj)dataGridView.Rows[rowIndex].Cells["belleroObj"].Value;

                    // The object is passed in directly with null event args, because the grid has
                    // not yet moved to the new row.
                    RibbonUI.LoadPreview(this, null, objFile, !Configurator.isAuthenticated() && Configurator.config.enableUnauthentication);

                    if (AutomaticCheckBox.Checked)
                    {
                        CustomMessageBox custom_msgbox = new CustomMessageBox(Strings.WARNING_ONLY_DATA_RT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap());
                        custom_msgbox.ShowDialog();
                        custom_msgbox.Dispose();
                    }

                    rowChange = false;
                }
            }
            catch(Exception ex) 
            {
                Logger.Error("ListForm_KeyDown error",ex);
            }
            finally
            {
                if (showProgress)
                    ProgressBarHandler.CloseProgressBar();
            }
        }

        /// <summary>
        /// Decides which objects may run in automatic mode. When it reverts the checkbox, it
        /// detaches itself first so the revert does not call this method again. OpenData_AUTO stays
        /// checked. With write permission and useAutomatic off, turning the box on is refused with
        /// an upgrade message. Snapshot and OpenData_MANUAL always end unchecked. An accepted check
        /// ends with the real-time warning.
        /// </summary>
        public void AutomaticCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            bool is_allowed = true;
            // Precondition: the grid has a selected row. This handler has no try block, so a
            // failure here is not caught within this method.
            int ind = this.grid.SelectedCells[0].RowIndex;
            SSSObj objFile = (SSSObj)this.grid.Rows[ind].Cells["belleroObj"].Value;

            if (objFile.type == ObjType.OpenData_AUTO)
            {
                AutomaticCheckBox.CheckedChanged -= AutomaticCheckBox_CheckedChanged;
                AutomaticCheckBox.Checked = true;
                AutomaticCheckBox.CheckedChanged += AutomaticCheckBox_CheckedChanged;
            }
            else
            {
                // This rule only blocks turning the box on. Unchecking passes through with
                // is_allowed still true and shows no dialog.
                if (objFile.getPermission() == ViewPermissionType.WRITE && !Configurator.config.useAutomatic)
                {
                    if (AutomaticCheckBox.Checked)
                    {
                        AutomaticCheckBox.CheckedChanged -= AutomaticCheckBox_CheckedChanged;
                        AutomaticCheckBox.Checked = false;
                        AutomaticCheckBox.CheckedChanged += AutomaticCheckBox_CheckedChanged;

                        // The message box gets a mail link to the configured support address with
                        // a fixed subject, and the refusal is reported to the remote logger.
                        string url = "mailto:" + Configurator.config.supportMail.ToLower() + "?Subject=Upgrade%20your%20account";
                        CustomMessageBox custom_msgbox = new CustomMessageBox(Strings.UPGRADE_YOUR_ACCOUNT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false, url);
                        custom_msgbox.ShowDialog();
                        custom_msgbox.Dispose();
                        API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.INFO_C_LOG_NOT_ALLOWED_BUT_3, null, "ListForm");
                        is_allowed = false;

                    }
                   
                }
                else
                if (objFile.type == ObjType.Snapshot || objFile.type == ObjType.OpenData_MANUAL)
                {
                    // This branch runs for any change, so these types can never stay checked. It
                    // is not reached for write-permission objects when useAutomatic is off,
                    // because the branch above handles those.
                    AutomaticCheckBox.CheckedChanged -= AutomaticCheckBox_CheckedChanged;
                    AutomaticCheckBox.Checked = false;
                    AutomaticCheckBox.CheckedChanged += AutomaticCheckBox_CheckedChanged;

                    CustomMessageBox custom_msgbox = new CustomMessageBox(Strings.ERROR_AUTOMATIC_FORM, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap());
                    custom_msgbox.ShowDialog();
                    custom_msgbox.Dispose();
                    is_allowed = false;
                }
            }
            // Shown only after an accepted change to checked, including the forced check for
            // OpenData_AUTO.
            if (is_allowed && AutomaticCheckBox.Checked)
            {
                CustomMessageBox custom_msgbox = new CustomMessageBox(Strings.WARNING_ONLY_DATA_RT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap());
                custom_msgbox.ShowDialog();
                custom_msgbox.Dispose();

            }
        }

        /// <summary>
        /// A new search always starts from the first page.
        /// </summary>
        private void searchButton_Click(object sender, EventArgs e)
        {
            this.offset = 0;
            searchViewInList();
        }


        private void searchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                this.offset = 0;
                searchViewInList();
            }
        }

        /// <summary>
        /// Reloads the list through RibbonUI.ShowList, passing this form with its public offset,
        /// fetch, sortedColumn and sortOrder fields. TopMost is turned off first so the progress
        /// bar can be seen.
        /// </summary>
        private void searchViewInList()
        {

            TopMost = false;
            ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_SHOW_LIST);
            RibbonUI.ShowList(this);
            ProgressBarHandler.CloseProgressBar();
        }

        private void pagePreviousButton_Click(object sender, EventArgs e)
        {
            // Steps back one page of fetch items, for example from 10 to 0.
            this.offset = this.offset - this.fetch;
            searchViewInList();
        }

        private void pageNextButton_Click(object sender, EventArgs e)
        {
            // Steps forward one page of fetch items, for example from 0 to 10.
            this.offset = this.offset + this.fetch;
            searchViewInList();
        }

        /// <summary>
        /// Only description and creation_date, the two columns with Programmatic sort mode, trigger
        /// a server-side sort. Clicking the sorted column flips its order; clicking the other
        /// column starts ascending and clears the old column's arrow. For example, from the default
        /// creation_date descending, one click gives ascending, and a click on description then
        /// sorts description ascending.
        /// </summary>
        private void grid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            DataGridViewColumn column = this.grid.Columns[e.ColumnIndex];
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
                // Sorting restarts at the first page, and the list reloads before the new header
                // arrow is drawn.
                this.offset = 0;
                this.sortedColumn = column;
                this.searchViewInList();
                this.sortedColumn.HeaderCell.SortGlyphDirection = (sortOrder == SortOrder.Ascending) ? SortOrder.Ascending : SortOrder.Descending;
            }
        }
    }
}
