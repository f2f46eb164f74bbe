/*
 * Shows a dialog that lists the active workbook's worksheets in a grid and exports a trimmed copy
 * of the workbook. The user ticks which sheets to export and, for each, whether to strip metadata,
 * hide or very-hide it. On OK, the grid rows become a dictionary keyed by sheet name, and chart
 * data sheets used by kept sheets are added to it. After validation, the workbook is saved to a
 * temp file and that copy is opened, pruned, given its visibility settings, saved, closed and
 * passed to Functions.ExportWorkbook with the recipients and description. Excel events and
 * animations are switched off for the run; the finally block restores them, closes the copy and
 * deletes the temp file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BELLERO.Client.Common;
using Common = BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    public partial class ExportWBForm : Form
    {
        #region Data Members
        /// <summary>
        /// Public flag set when the constructor finds no active workbook; true means the form has
        /// already been disposed and must not be shown.
        /// </summary>
        public bool error = false;
        ToolTip toolTip;
        #endregion

        #region Constructor
        /// <summary>
        /// Fills the grid with one row per worksheet, in designer column order: 0 name, 1 Export, 2
        /// delete metadata, 3 hide, 4 very hide.
        /// </summary>
        public ExportWBForm()
        {
            InitializeComponent();
            // Stays None so the form only reports OK once okButton_Click finishes an export.
            DialogResult = DialogResult.None;

            // With no workbook the grid is left empty, and the caller sees error == true.
            if (Addin.ActiveWorkbook == null)
            {
                MessageBox.Show(Common.Strings.NULL_WB_ERROR, Common.Strings.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Dispose();
                error = true;
                return;
            }

            foreach (Microsoft.Office.Interop.Excel.Worksheet ws in Addin.ActiveWorkbook.Worksheets)
            {
                // Sheets with these two prefixes are never offered; a chart data sheet can only
                // return through the automatic entry added in okButton_Click.
                if (ws.Name.StartsWith("BELLERO_CHART_DATA") || ws.Name.StartsWith("BELLERO_WSCHART_METADATA"))
                    continue;

                // The hide flags start from the sheet's current visibility, so an already
                // very-hidden sheet opens with column 4 ticked.
                bool hide = ws.Visible == Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetHidden;
                bool veryHide = ws.Visible == Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVeryHidden;
                // Export and delete-metadata start unticked for every sheet.
                int newRow = WsChecklistDataGridView.Rows.Add(ws.Name, false, false, hide, veryHide);

                // Columns 2–4 stay locked and grey until Export is ticked, which
                // WsChecklistDataGridView_CellValueChanged handles.
                for (int i = 2; i <= 4; i++)
                {
                    WsChecklistDataGridView.Rows[newRow].Cells[i].ReadOnly = true;
                    WsChecklistDataGridView.Rows[newRow].Cells[i].Style.BackColor = Color.LightGray;
                }

            }


            // Tooltip for Add sender to recipient button
            toolTip = new ToolTip();
            toolTip.SetToolTip(this.addSenderToRecipient, Common.Strings.ADD_SENDER_TO_RECIPIENT_TOOLTIP);
        }
        #endregion

        #region Event Handlers

        private void okButton_Click(object sender, EventArgs e)
        {
            // Keeps the dialog open unless the export below succeeds and sets OK.
            DialogResult = DialogResult.None;

            bool showProgressForm = false;
            string tempPath = null;
            string tempPathClientDS = null;

            // Holds the opened copy so the finally block can close it if an exception hits between
            // Open and Close; it is reset to null after a normal close so the copy is not closed
            // twice.
            Microsoft.Office.Interop.Excel.Workbook workbook_to_close_after_saveas = null;
            try
            {

                if (Addin.ActiveWorkbook == null)
                {
                    MessageBox.Show(Common.Strings.NULL_WB_ERROR, Common.Strings.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Dispose();
                    return;
                }

                // Paired with Core.AddAllEvents and EnableAllExcelAnimations in the finally block,
                // which run on every exit path.
                Core.RemoveAllEvents();
                Core.DisableAllExcelAnimations();
                Microsoft.Office.Interop.Excel.Workbook activeWorkbook = Addin.ActiveWorkbook;

                // Worksheets to preserve, with properties
                Dictionary<string, WorksheetProp> wsPreserve = new Dictionary<string, WorksheetProp>();

                // Counts user-listed exported sheets set to hidden or very hidden; chart data
                // sheets added below raise wsPreserve.Count but not this count.
                int countHide = 0;

                foreach (DataGridViewRow row in WsChecklistDataGridView.Rows)
                {
                    // Rows with a null or empty name are skipped.
                    string ws_name = row.Cells[0].Value?.ToString();
                    if (string.IsNullOrEmpty(ws_name))
                        continue;

                    // Null cell values count as false through the ?? false fallback.
                    var prop = new WorksheetProp
                    {
                        Export = Convert.ToBoolean(row.Cells[1].Value ?? false),
                        RemoveMetadata = Convert.ToBoolean(row.Cells[2].Value ?? false),
                        Hiden = Convert.ToBoolean(row.Cells[3].Value ?? false),
                        VeryHiden = Convert.ToBoolean(row.Cells[4].Value ?? false),
                    };

                    if (prop.Export)
                    {
                        wsPreserve[ws_name] = prop;
                        // Chart data sheets are pulled in only when metadata is kept; with
                        // metadata removed they are absent from wsPreserve and get deleted from
                        // the copy.
                        if (!prop.RemoveMetadata)
                        {
                            Microsoft.Office.Interop.Excel.Worksheet WS_Export = activeWorkbook.Sheets[ws_name];
                            if (WS_Export != null)
                            {
                                // Each object with PartialType.CHART and a non-empty
                                // chartDataSheetName adds that data sheet to the export.
                                var sheetObjects = SSSObj.GetWsObjList(WS_Export);
                                foreach (var ss in sheetObjects)
                                {
                                    if (ss.partialType == PartialType.CHART && ss.chartDataSheetName != null && ss.chartDataSheetName != "")
                                    {
                                        // A chart data sheet is exported with its metadata
                                        // stripped and is left very hidden.
                                        var wsPropChart = new WorksheetProp
                                        {
                                            Export = true,
                                            RemoveMetadata = true,
                                            Hiden = false,
                                            VeryHiden = true
                                        };

                                        // Assigned through the indexer rather than Add, so a data
                                        // sheet shared by several charts is stored once instead of
                                        // throwing.
                                        wsPreserve[ss.chartDataSheetName] = wsPropChart;
                                    }
                                }
                            }
                        }

                        if (prop.Hiden || prop.VeryHiden)
                            countHide++;
                    }
                }

                // Nothing is copied or sent unless validation passes; otherwise the error icons
                // stay visible and the form stays open.
                if (Validate_ObjectForm(wsPreserve, countHide))
                {

                    // GetTempFileName creates an empty file and returns its path; SaveCopyAs then
                    // writes the workbook copy over it.
                    tempPath = System.IO.Path.GetTempFileName();

                    ProgressBarHandler.DisplayProgressBar(Common.Strings.PROGRESSBAR_WAIT, Common.Strings.PROGRESSBAR_WORKBOOK);
                    // Tells the finally block that the progress bar needs closing.
                    showProgressForm = true;

                    var workbooks = Core.application.Workbooks;
                    // The active workbook is never changed; all deletions and visibility changes
                    // happen in the copy opened on the next line with ReadOnly false.
                    Addin.ActiveWorkbook.SaveCopyAs(tempPath);
                    var exportedWorkbook = workbooks.Open(tempPath, Type.Missing, false);
                    workbook_to_close_after_saveas = exportedWorkbook;
                    var exportedSheets = exportedWorkbook.Sheets;

                    // Walks the 1-based sheet list backwards so a deletion does not shift sheets
                    // not yet visited: with 3 sheets, deleting sheet 3 leaves sheets 1 and 2 at
                    // the same indexes.
                    for (int i = exportedSheets.Count; i > 0; i--)
                    {
                        Microsoft.Office.Interop.Excel.Worksheet ws = exportedSheets[i] as Microsoft.Office.Interop.Excel.Worksheet;
                        if (ws == null)
                        {
                            // Chart sheets are never listed, so they are removed like other
                            // unselected sheets.
                            Microsoft.Office.Interop.Excel.Chart chartSheet = (Microsoft.Office.Interop.Excel.Chart)exportedSheets[i];
                            // Set to visible before Delete, so hidden and very-hidden sheets are
                            // removed the same way as visible ones.
                            chartSheet.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible;
                            chartSheet.Delete();
                            continue;
                        }
                        // Deletes every sheet the user did not tick, including prefixed sheets not
                        // added through the chart rule.
                        if (!wsPreserve.ContainsKey(ws.Name))
                        {
                            ws.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible;
                            ws.Delete();
                        }
                    }

                    foreach (var ws_prop in wsPreserve)
                    {
                        string ws_name = ws_prop.Key;
                        WorksheetProp prop = ws_prop.Value;

                        // Looks each kept sheet up by name in the pruned copy.
                        Microsoft.Office.Interop.Excel.Worksheet ws = (Microsoft.Office.Interop.Excel.Worksheet)exportedSheets[ws_name];

                        // Remove metadata
                        if (prop.RemoveMetadata)
                            SSSObj.RemoveAll(ws);

                        // Hiden is tested first, so a sheet with both flags set ends up hidden
                        // rather than very hidden.
                        if (prop.Hiden)
                            ws.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetHidden;

                        else if (prop.VeryHiden)
                            ws.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVeryHidden;

                        else // prop.Export
                            ws.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible;
                    }

                    

                    // The copy is saved and closed before upload; clearing the reference stops the
                    // finally block from closing it again.
                    exportedWorkbook.Save();
                    exportedWorkbook.Close();
                    workbook_to_close_after_saveas = null;
                    

                    // The email is lowercased when present; a null email is passed on unchanged.
                    UserObj user = new UserObj(Configurator.config.id, Configurator.config.email == null ? Configurator.config.email : Configurator.config.email.ToLower(), Configurator.config.user_name);

                    // -1 shows an error and closes the dialog; -2 returns at once with the dialog
                    // still open and no message; any other value counts as success. The finally
                    // block still runs its cleanup in all three cases.
                    int returnVal = Functions.ExportWorkbook(tempPath, user, recipient.Text, description.Text);

                    if (returnVal == -1)
                    {
                        CustomMessageBox exportErrorMsg = new CustomMessageBox(Common.Strings.ERROR_EXPORT_WORKBOOK, Common.Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false);
                        this.TopMost = true;
                        exportErrorMsg.ShowDialog(this);
                        exportErrorMsg.Dispose();
                        this.Close();
                        return;
                    }
                    else if (returnVal == -2)
                    {
                        return;
                    }

                    // Opening the copy made it the active workbook, so the original workbook is
                    // brought back to the front.
                    activeWorkbook.Activate();

                    DialogResult = DialogResult.OK;
                    this.Close();

                    // Closed here so the success message is not covered by it; clearing the flag
                    // stops the finally block from closing it again.
                    ProgressBarHandler.CloseProgressBar();
                    showProgressForm = false;

                    CustomMessageBox exportOK = new CustomMessageBox(Common.Strings.OK_WORKBOOK, Common.Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false);
                    this.TopMost = true;
                    exportOK.ShowDialog(this);
                    exportOK.Dispose();
                }
                return;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported, and the dialog stays open with DialogResult
                // None so the user can retry.
                Logger.Error("Exception in ExportWBForm OK", ex);
                CustomMessageBox exportErrorMsg = new CustomMessageBox(Common.Strings.ERROR_EXPORT_WORKBOOK, Common.Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false);
                this.TopMost = true;
                exportErrorMsg.ShowDialog(this);
                exportErrorMsg.Dispose();
                return;
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot stop the progress bar from closing
                // or the events and animations from being restored below.
                try
                {
                    if (workbook_to_close_after_saveas != null)
                        workbook_to_close_after_saveas.Close();
                    if (tempPath != null && File.Exists(tempPath))
                        File.Delete(tempPath);
                    if (tempPathClientDS != null && File.Exists(tempPathClientDS))
                        File.Delete(tempPathClientDS);
                }
                catch
                {
                }
                if (showProgressForm)
                {
                    ProgressBarHandler.CloseProgressBar();
                }
                Core.AddAllEvents();
                Core.EnableAllExcelAnimations();
            }
        }

        /// <summary>
        /// Checks every rule instead of stopping at the first failure, so all error icons show
        /// together; errorProvider.Clear first removes icons left from an earlier attempt. Returns
        /// true only when no rule failed.
        /// </summary>
        public bool Validate_ObjectForm(Dictionary<string, WorksheetProp> wsPreserve, int countHide)
        {
            bool error = false;
            errorProvider.Clear();

            // Fails when nothing is exported or when every counted exported sheet would be hidden,
            // as when 2 sheets are exported and both are hidden (2 == 2).
            if (wsPreserve.Count <= 0)
            {
                errorProvider.SetError(WsChecklistDataGridView, Common.Strings.VALIDATION_WORKBOOK_SELECT);
                error = true;
            }
            else if (wsPreserve.Count == countHide)
            {
                errorProvider.SetError(WsChecklistDataGridView, Common.Strings.VALIDATION_WORKBOOK_HIDE);
                error = true;
            }

            if (recipient.Text.Equals(""))
            {
                errorProvider.SetError(recipient, Common.Strings.VALIDATION_RECIPIENT);
                error = true;
            }
            string[] to_arr = recipient.Text.Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            int to_count = 0;
            foreach (string to in to_arr)
            {
                if (to.Trim() != "")
                {
                    if (!Configurator.IsValidEmail(to.Trim().ToLower()))
                    {
                        errorProvider.SetError(recipient, Common.Strings.VALIDATION_RECIPIENT);
                        error = true;
                    }
                    to_count++;
                }
            }
            // Catches text made only of separators, such as " ;,", which passes the empty check
            // above but yields no entries.
            if (to_count == 0)
            {
                errorProvider.SetError(recipient, Common.Strings.VALIDATION_RECIPIENT);
                error = true;
            }
            if (description.Text.Equals(""))
            {
                errorProvider.SetError(description, Common.Strings.VALIDATION_DESCRIPTION);
                error = true;
            }
            return !error;
        }


        private void ExportWBForm_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Keeps the grid's lock rules in step with the checkboxes: Export controls columns 2–4,
        /// and a ticked column 4 clears and locks column 3. Changes to header cells (RowIndex &lt;
        /// 0) are ignored.
        /// </summary>
        private void WsChecklistDataGridView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                if (e.RowIndex < 0)
                    return;

                if (e.ColumnIndex == 1)
                {
                    bool export = Convert.ToBoolean(WsChecklistDataGridView.Rows[e.RowIndex].Cells[1].Value);
                    for (int i = 2; i <= 4; i++)
                    {
                        // Unticking Export locks columns 2–4 again but keeps their values, which
                        // okButton_Click ignores for rows that are not exported.
                        WsChecklistDataGridView.Rows[e.RowIndex].Cells[i].ReadOnly = !export;
                        WsChecklistDataGridView.Rows[e.RowIndex].Cells[i].Style.BackColor = export ? Color.White : Color.LightGray;
                    }

                    // Runs after the loop that unlocked column 3, so column 3 is not left editable
                    // while very hidden is ticked.
                    if (Convert.ToBoolean(WsChecklistDataGridView.Rows[e.RowIndex].Cells[4].Value))
                    {
                        WsChecklistDataGridView.Rows[e.RowIndex].Cells[3].Value = false;
                        WsChecklistDataGridView.Rows[e.RowIndex].Cells[3].Style.BackColor = Color.LightGray;
                        WsChecklistDataGridView.Rows[e.RowIndex].Cells[3].ReadOnly = true;
                    }
                }

                if (e.ColumnIndex == 4)
                {
                    if (Convert.ToBoolean(WsChecklistDataGridView.Rows[e.RowIndex].Cells[4].Value ?? false))
                    {
                        WsChecklistDataGridView.Rows[e.RowIndex].Cells[3].Value = false;
                        WsChecklistDataGridView.Rows[e.RowIndex].Cells[3].Style.BackColor = Color.LightGray;
                        WsChecklistDataGridView.Rows[e.RowIndex].Cells[3].ReadOnly = true;
                    }
                }

                // Unticking very hidden makes column 3 editable again.
                if (e.ColumnIndex == 4)
                {
                    if (!Convert.ToBoolean(WsChecklistDataGridView.Rows[e.RowIndex].Cells[4].Value ?? false))
                    {
                        WsChecklistDataGridView.Rows[e.RowIndex].Cells[3].ReadOnly = false;
                        WsChecklistDataGridView.Rows[e.RowIndex].Cells[3].Style.BackColor = Color.White;
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Error("Exception in WsChecklistDataGridView_CellValueChanged", ex);
            }
        }

        /// <summary>
        /// Commits a checkbox edit at once; otherwise the DataGridView raises CellValueChanged only
        /// when the cell loses focus, and the lock rules would lag behind the clicks.
        /// </summary>
        private void WsChecklistDataGridView_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (WsChecklistDataGridView.IsCurrentCellDirty)
                {
                    WsChecklistDataGridView.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in WsChecklistDataGridView_CurrentCellDirtyStateChanged", ex);
            }
        }
        /// <summary>
        /// The progress bar covers the time AddressBookForm takes to construct and is closed before
        /// the address book opens as a modal dialog.
        /// </summary>
        private void addressBookButton_Click(object sender, EventArgs e)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                TopMost = false;
                ProgressBarHandler.DisplayProgressBar(Common.Strings.PROGRESSBAR_WAIT, Common.Strings.PROGRESSBAR_ADDRESSBOOK);
                var newForm = new AddressBookForm(this);
                newForm.StartPosition = FormStartPosition.CenterParent;
                ProgressBarHandler.CloseProgressBar();
                TopMost = true;
                newForm.ShowDialog();
                Cursor.Current = Cursors.Default;
            }
            catch (Exception ex)
            {
                Cursor.Current = Cursors.Default;
                ProgressBarHandler.CloseProgressBar();
                Logger.Info("Error in address book click", ex);
                TopMost = true;
                Common.Error.HandleException(ex, this);
            }
        }

        private void addSenderToRecipient_Click(object sender, EventArgs e)
        {
            try
            {
                // Adds the configured user_name to the recipients with the "; " separator that
                // Validate_ObjectForm splits on; the substring check stops it from being added
                // twice.
                if (!recipient.Text.Contains(Common.Configurator.config.user_name))
                {
                    if (recipient.Text.Equals(""))
                        recipient.Text = Common.Configurator.config.user_name;
                    else
                        recipient.Text += "; " + Common.Configurator.config.user_name;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in cancelButton_Click", ex);
            }
        }

        /// <summary>
        /// Header checkbox that sets column 1 of every row; each change raises CellValueChanged,
        /// which locks or unlocks that row's columns 2–4.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                int index = 1;
                foreach (DataGridViewRow row in WsChecklistDataGridView.Rows)
                {
                    ((DataGridViewCheckBoxCell)row.Cells[index]).Value = checkBox1.Checked;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in checkBox1_CheckedChanged", ex);
            }
        }

        /// <summary>
        /// Places checkBox1 over the Export column header once the form is shown, when the grid's
        /// layout is final.
        /// </summary>
        private void ExportWBForm_Shown(object sender, EventArgs e)
        {
            try
            {
                // Checkbox placement
                Rectangle r = WsChecklistDataGridView.GetCellDisplayRectangle(1, -1, true);
                // GetCellDisplayRectangle(1, -1) gives the header cell in grid coordinates; it is
                // converted to screen and then to form coordinates for the Y position.
                Point headerLocation = WsChecklistDataGridView.PointToScreen(r.Location);
                Point headerLocationFinal = this.PointToClient(headerLocation);
                // Centred vertically in the header: a 24-pixel header and a 17-pixel checkbox give
                // an offset of (24 - 17) / 2 = 3.
                checkBox1.Location = new Point(r.Left + checkBox1.Width + 2, headerLocationFinal.Y + (r.Height - checkBox1.Height) / 2);

            }
            catch (Exception ex)
            {
                Logger.Error("Exception in ExportWBForm_Shown", ex);
            }
        }
        #endregion
    }
}
