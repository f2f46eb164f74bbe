using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BELLERO.Client.Common;
using Newtonsoft.Json;
using Error = BELLERO.Client.Common.Error;
using Shape = Microsoft.Office.Interop.Excel.Shape;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    ///     The ribbon side of RibbonUI: the ribbon XML (Ribbon.xml, embedded in this assembly), the
    ///     callbacks Office calls with an IRibbonControl, and the menu state they read. The state is
    ///     computed by UpdateMenus and read back when the ribbon is invalidated.
    /// </summary>
    public partial class RibbonUI : IRibbonExtensibility
    {
        #region Fields
        /// <summary>
        /// False while the add-in is switched off: the background thread skips its work and the
        /// ribbon jobs are disabled. Read from the inactive file at startup.
        /// </summary>
        public static volatile bool on = true;

        /// <summary>
        /// The chart repair form opened by Select for a broken chart; CommandBars_OnUpdate fills in
        /// the name of the chart the user activates.
        /// </summary>
        public static RepairChartForm repairChartForm = null;

        /// <summary>
        /// Logical name of the ribbon XML embedded in this assembly (see the csproj).
        /// </summary>
        private const string RIBBON_RESOURCE = "BELLERO.ClientVSTO.Ribbon.xml";

        /// <summary>
        /// Prefix of the name of every highlight shape, followed by the object's localId.
        /// </summary>
        private const string HIGHLIGHT_TAG = "SSS_HIGHLIGHT_";
        private const float HIGHLIGHT_TRANSPARENCY = 0.6f;

        /// <summary>
        /// One colour per highlighted object, in Excel's RGB order (red + green*256 + blue*65536):
        /// yellow, green, blue, pink, orange, violet.
        /// </summary>
        private static readonly int[] highlightColors = new int[] { 0x66FFFF, 0x99FF99, 0xFFCC99, 0xCC99FF, 0x66CCFF, 0xFF99CC };

        /// <summary>
        /// The highlight shapes drawn by HighlightsViews, with their workbook, until
        /// HideHighlightsViews deletes them.
        /// </summary>
        private static List<KeyValuePair<Workbook, Shape>> highlights = new List<KeyValuePair<Workbook, Shape>>();

        /// <summary>
        /// Menu state, computed by UpdateMenus from the active workbook, sheet and selection.
        /// </summary>
        private static bool hasWorkbook = false;
        private static bool hasWorksheet = false;
        private static int sheetObjectsCount = 0;
        private static int workbookObjectsCount = 0;
        private static List<SSSObj> selectedObjects = new List<SSSObj>();
        #endregion

        #region Menus
        /// <summary>
        /// Recomputes the menu state and redraws the ribbon. closingWb is a workbook being closed:
        /// it still answers as active, but its objects no longer count. The objects under the
        /// selection are passed to the task pane through Core.selectDelegate. The object list is
        /// copied rather than locked, because this also runs on the UI thread while the background
        /// thread, holding the lock, waits for a dispatched call.
        /// </summary>
        public static void UpdateMenus(Workbook closingWb = null)
        {
            try
            {
                Workbook wb = null;
                Worksheet ws = null;
                int sheetCount = 0;
                int workbookCount = 0;
                List<SSSObj> selected = new List<SSSObj>();

                if (Core.application != null)
                {
                    wb = Core.application.ActiveWorkbook;
                }
                if (wb != null && closingWb != null && wb == closingWb)
                {
                    wb = null;
                }

                if (wb != null)
                {
                    ws = wb.ActiveSheet as Worksheet;
                    SSSObj[] objects = SSSObj.GetObjListInternal().ToArray();
                    List<Worksheet> sheets = new List<Worksheet>();
                    foreach (Worksheet sheet in wb.Worksheets)
                    {
                        sheets.Add(sheet);
                    }
                    workbookCount = objects.Count(o => sheets.Contains(o.ws));

                    if (ws != null)
                    {
                        dynamic selection = Core.application.Selection;
                        Range selectedRange = selection as Range;
                        ChartObject selectedChart = selection as ChartObject;
                        foreach (SSSObj obj in objects)
                        {
                            if (obj.ws != ws)
                            {
                                continue;
                            }
                            sheetCount++;
                            try
                            {
                                // A chart object is selected by itself; any other object when
                                // its area meets the selected cells.
                                if (obj.partialType == PartialType.CHART)
                                {
                                    if (selectedChart != null && obj.chartObject != null && obj.chartObject.Name == selectedChart.Name)
                                    {
                                        selected.Add(obj);
                                    }
                                }
                                else if (selectedRange != null && !obj.errorChart)
                                {
                                    if (Core.application.Intersect(obj.GetRange(false), selectedRange) != null)
                                    {
                                        selected.Add(obj);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error("UpdateMenus(). Error checking selection of " + obj.GetLocalKey(), e);
                            }
                        }
                    }
                }

                hasWorkbook = wb != null;
                hasWorksheet = ws != null;
                sheetObjectsCount = sheetCount;
                workbookObjectsCount = workbookCount;
                selectedObjects = selected;

                if (Core.selectDelegate != null)
                {
                    Core.selectDelegate(selected);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in UpdateMenus", e);
            }
            Addin.InvalidateRibbon();
        }

        /// <summary>
        /// True when the range spans every row and every column of the sheet, as the range of a
        /// full-sheet object does.
        /// </summary>
        public static bool IsFullSheet(Range range)
        {
            if (range == null)
            {
                return false;
            }
            return range.Rows.Count == Core.rowsLimits && range.Columns.Count == Core.colsLimits;
        }

        /// <summary>
        /// The first selected object, or null.
        /// </summary>
        private static SSSObj SelectedObject()
        {
            List<SSSObj> selected = selectedObjects;
            return selected.Count > 0 ? selected[0] : null;
        }

        /// <summary>
        /// The first selected object that belongs to a sharing and so has a lock, or null. A
        /// co-edit the user published is the sharing itself (SharingLockObject).
        /// </summary>
        private static SSSObj SelectedSharing()
        {
            return selectedObjects.FirstOrDefault(o => o.coedit != null || o.type == ObjType.COEDIT || o.type == ObjType.SHARING || o.type == ObjType.lock_sharing || o.type == ObjType.DYNAMIC_LIST);
        }

        /// <summary>
        /// Connected to Notify and logged in: the jobs that talk to the server can run.
        /// </summary>
        private static bool IsConnected()
        {
            return Addin.notify_status && (Addin.login_status || Configurator.isAuthenticated());
        }
        #endregion

        #region Inactive file
        /// <summary>
        /// The add-in starts switched off when the inactive file exists in the user's application
        /// data folder.
        /// </summary>
        public static void ReadInactiveFile()
        {
            try
            {
                on = !File.Exists(Core.inactivefile_path);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in ReadInactiveFile", e);
                on = true;
            }
            Logger.Info("ReadInactiveFile(). on = " + on);
        }

        /// <summary>
        /// Switches the add-in on or off and keeps the state in the inactive file for the next
        /// start. Switched on again, the background thread runs at once.
        /// </summary>
        private static void Switch(bool is_on)
        {
            on = is_on;
            try
            {
                if (on)
                {
                    if (File.Exists(Core.inactivefile_path))
                    {
                        File.Delete(Core.inactivefile_path);
                    }
                }
                else
                {
                    File.WriteAllText(Core.inactivefile_path, "");
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception writing the inactive file", e);
            }
            Logger.Info("Switch(). on = " + on);

            if (Core.switchDelegate != null)
            {
                Core.switchDelegate(on);
            }
            if (on)
            {
                Core.TriggerBackgroundThread();
                Core.TriggerBackgroundThreadActions();
            }
            UpdateMenus();
        }
        #endregion

        #region Highlights
        /// <summary>
        /// Draws a coloured box over the area of every object on the sheet, one colour per object.
        /// The boxes are shapes named after the object, so the cells keep their own formatting;
        /// drawing them does not mark the workbook as changed. Highlights already shown are hidden
        /// first.
        /// </summary>
        public static void HighlightsViews(object sheet)
        {
            try
            {
                if (highlights.Count > 0)
                {
                    HideHighlightsViews();
                }

                Worksheet ws = sheet as Worksheet;
                if (ws == null)
                {
                    return;
                }
                Workbook wb = (Workbook)ws.Parent;
                bool saved = wb.Saved;
                int color = 0;

                foreach (SSSObj obj in SSSObj.GetObjListInternal().ToArray())
                {
                    if (obj.ws != ws || obj.errorChart)
                    {
                        continue;
                    }
                    try
                    {
                        float left, top, width, height;
                        if (obj.partialType == PartialType.CHART)
                        {
                            // Chart sheets have no place on a worksheet to mark.
                            if (obj.chartObject == null)
                            {
                                continue;
                            }
                            left = Convert.ToSingle(obj.chartObject.Left);
                            top = Convert.ToSingle(obj.chartObject.Top);
                            width = Convert.ToSingle(obj.chartObject.Width);
                            height = Convert.ToSingle(obj.chartObject.Height);
                        }
                        else
                        {
                            // A full sheet is marked from A1 to the end of its used range.
                            Range range = obj.GetRange(true);
                            left = Convert.ToSingle(range.Left);
                            top = Convert.ToSingle(range.Top);
                            width = Convert.ToSingle(range.Width);
                            height = Convert.ToSingle(range.Height);
                        }

                        Shape shape = ws.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, width, height);
                        shape.Name = HIGHLIGHT_TAG + obj.localId;
                        shape.Fill.ForeColor.RGB = highlightColors[color % highlightColors.Length];
                        shape.Fill.Transparency = HIGHLIGHT_TRANSPARENCY;
                        shape.Line.Visible = MsoTriState.msoFalse;
                        highlights.Add(new KeyValuePair<Workbook, Shape>(wb, shape));
                        color++;
                    }
                    catch (Exception e)
                    {
                        Logger.Error("HighlightsViews(). Error highlighting " + obj.GetLocalKey(), e);
                    }
                }

                wb.Saved = saved;
                Addin.is_highlighted = highlights.Count > 0;
                Logger.Info("HighlightsViews(). " + highlights.Count + " objects highlighted on " + ws.Name);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in HighlightsViews", e);
            }
            Addin.InvalidateRibbon();
        }

        /// <summary>
        /// Deletes the highlight boxes, leaving each workbook's saved state as it was. A box whose
        /// sheet or workbook is already gone is only logged.
        /// </summary>
        public static void HideHighlightsViews()
        {
            Dictionary<Workbook, bool> savedStates = new Dictionary<Workbook, bool>();
            foreach (KeyValuePair<Workbook, Shape> highlight in highlights)
            {
                try
                {
                    if (!savedStates.ContainsKey(highlight.Key))
                    {
                        savedStates.Add(highlight.Key, highlight.Key.Saved);
                    }
                    highlight.Value.Delete();
                }
                catch (Exception e)
                {
                    Logger.Error("HideHighlightsViews(). Highlight already removed", e);
                }
            }
            foreach (KeyValuePair<Workbook, bool> savedState in savedStates)
            {
                try
                {
                    savedState.Key.Saved = savedState.Value;
                }
                catch (Exception e)
                {
                    Logger.Error("HideHighlightsViews(). Error restoring the saved state", e);
                }
            }
            highlights.Clear();
            Addin.is_highlighted = false;
            Addin.InvalidateRibbon();
        }
        #endregion

        #region Sharing lock
        /// <summary>
        /// The lock request for the sharing obj belongs to: its coedit sharing, or the object's own
        /// view when it names no other sharing.
        /// </summary>
        private static LockObject SharingLockObject(SSSObj obj)
        {
            if (obj.coedit != null)
            {
                return new LockObject(obj.coedit.sharing_id, obj.coedit.sharing_viewserver, Configurator.config.email);
            }
            return new LockObject(obj.id, obj.view_server, Configurator.config.email);
        }

        /// <summary>
        /// Asks the background program for the edit lock of obj's sharing. obj.locked tells
        /// whether this user holds it afterwards, and it is returned. A lock taken from the ribbon
        /// (manual) stays until the user releases it; an automatic one is released on close. A
        /// refusal (another user holds the lock) is shown to the user.
        /// </summary>
        public static bool LockSharing(SSSObj obj, bool manual)
        {
            try
            {
                Logger.Info("LockSharing(). " + obj.GetLocalKey());
                string reply = IPCommunication.doGet(SSSGetType.LOCK, JsonConvert.SerializeObject(SharingLockObject(obj)));
                if (reply.StartsWith("{\"SSS_ERROR\""))
                {
                    Logger.Error("Error locking sharing. viewId: " + obj.id + " view_server: " + obj.view_server);
                    Error.DeserializeException(reply);
                }
                Sharing sharing = JsonConvert.DeserializeObject<Sharing>(reply);
                obj.locked = sharing != null && sharing.locker_id != null && sharing.locker_id == Configurator.config.id;
                obj.manualLocked = obj.locked && (manual || obj.manualLocked);
                SaveLockState(obj);
            }
            catch (Exception e)
            {
                obj.locked = false;
                Logger.Error("Exception in LockSharing", e);
                Error.HandleException(e, null);
            }
            UpdateMenus();
            return obj.locked;
        }

        /// <summary>
        /// Releases the edit lock of obj's sharing. Changes not yet sent are offered for sending
        /// first. Returns true when the release did not happen (the user cancelled, or sending or
        /// releasing failed), so the caller stops what it was doing, such as closing the workbook.
        /// An automatic release (manual false) leaves a lock the user took from the ribbon.
        /// </summary>
        public static bool UnlockSharing(SSSObj obj, bool manual)
        {
            try
            {
                Logger.Info("UnlockSharing(). " + obj.GetLocalKey());
                if (!manual && obj.manualLocked)
                {
                    return false;
                }

                if (Functions.CheckUpdate(obj, false))
                {
                    using (CustomMessageBox temp = new CustomMessageBox(Strings.EXCEL_SAVE_STRING_QUESTION.Replace("$WB_NAME$", obj.description), Strings.MSGBOX_TITLE, MessageBoxButtons.YesNoCancel, SystemIcons.Warning.ToBitmap(), false))
                    {
                        temp.ShowDialog();
                        if (temp.dialog != DialogResult.Yes && temp.dialog != DialogResult.No)
                        {
                            return true;
                        }
                        if (temp.dialog == DialogResult.Yes && Functions.UpdateExposure(obj, false, false, null, null) == -1)
                        {
                            return true;
                        }
                    }
                }

                string reply = IPCommunication.doGet(SSSGetType.RELEASE, JsonConvert.SerializeObject(SharingLockObject(obj)));
                if (reply.StartsWith("{\"SSS_ERROR\""))
                {
                    Logger.Error("Error unlocking sharing. viewId: " + obj.id + " view_server: " + obj.view_server);
                    Error.DeserializeException(reply);
                }
                obj.locked = false;
                obj.manualLocked = false;
                SaveLockState(obj);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in UnlockSharing", e);
                Error.HandleException(e, null);
                return true;
            }
            UpdateMenus();
            return false;
        }

        /// <summary>
        /// The lock state is part of the object's metadata, so that a reopened workbook checks it
        /// against the server.
        /// </summary>
        private static void SaveLockState(SSSObj obj)
        {
            try
            {
                if (obj.ws != null)
                {
                    obj.Save(true, false);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception saving the lock state of " + obj.GetLocalKey(), e);
            }
        }
        #endregion

        #region List of views
        /// <summary>
        /// Fills the list form with one page of views from the background program: the views sent
        /// to the user, or the user's own ones for the OWNED filter. The page, the search text and
        /// the sorted column come from the form, and the paging buttons and label are set from the
        /// total.
        /// </summary>
        public static void ShowList(ListForm form)
        {
            try
            {
                string filter = form.searchTextBox.Text.Trim();
                // The grid's creation_date column shows the view's creation_time.
                string column = form.sortedColumn.Name == "creation_date" ? "creation_time" : form.sortedColumn.Name;
                Sorting sorting = form.sortOrder == SortOrder.Ascending ? Sorting.ASC : Sorting.DESC;
                BrowseRequest request = new BrowseRequest(filter == "" ? null : filter, form.offset, form.fetch, new BrowseSorting(column, sorting), true);

                SSSGetType getType = form.obj_type == ObjFilter.OWNED ? SSSGetType.VIEW_OWNED_LIST : SSSGetType.VIEW_LIST;
                string reply = IPCommunication.doGet(getType, JsonConvert.SerializeObject(request));
                if (reply.StartsWith("{\"SSS_ERROR\""))
                {
                    Logger.Error("Error retrieving the list of views");
                    Error.DeserializeException(reply);
                }
                BrowseResponse response = JsonConvert.DeserializeObject<BrowseResponse>(reply);
                BrowseResponseClient page = new BrowseResponseClient(response.totalViews, response.views.Select(v => ListedObject(v)).ToList());

                form.grid.Rows.Clear();
                form.list_obj.Clear();
                foreach (SSSObj obj in page.sssObjList)
                {
                    form.grid.Rows.Add(
                        obj,
                        false,
                        obj.description,
                        obj.owner != null ? obj.owner.mail : "",
                        obj.getRealPermission().ToString(),
                        ListTypeLabel(obj),
                        new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(obj.creation_time).ToLocalTime().ToString(),
                        obj.rows > 0 ? obj.rows.ToString() : "",
                        obj.cols > 0 ? obj.cols.ToString() : "",
                        obj.partialType == PartialType.FULL_SHEET ? Strings.YES : Strings.NO,
                        obj.is_table ? Strings.YES : Strings.NO,
                        obj.type == ObjType.OpenData_MANUAL ? Strings.YES : Strings.NO,
                        obj.encrypted ? Strings.YES : Strings.NO,
                        obj.creation_time);
                }

                form.pagePreviousButton.Enabled = form.offset > 0;
                form.pageNextButton.Enabled = form.offset + page.sssObjList.Count < page.totalViews;
                if (page.sssObjList.Count == 0)
                {
                    form.pageLabel.Text = Strings.NO_ITEMS;
                }
                else
                {
                    form.pageLabel.Text = (form.offset + 1) + "-" + (form.offset + page.sssObjList.Count) + " / " + page.totalViews;
                }
                Logger.Info("ShowList(). " + page.sssObjList.Count + " of " + page.totalViews + " views shown");
            }
            catch (Exception e)
            {
                Logger.Error("Exception in ShowList", e);
                ProgressBarHandler.CloseProgressBar();
                Error.HandleException(e, form);
            }
        }

        /// <summary>
        /// A listed view as the list form imports it: the type says how (DataSet for a view,
        /// Snapshot, Frm for a form, WB for a workbook, OpenData_MANUAL for open data).
        /// </summary>
        private static SSSObj ListedObject(ViewObj view)
        {
            SSSObj obj = new SSSObj(view);
            switch (view.metadata != null ? view.metadata.excelType : ExcelType.VIEW)
            {
                case ExcelType.SNAPSHOT:
                    obj.type = ObjType.Snapshot;
                    break;
                case ExcelType.FORM:
                    obj.type = ObjType.Frm;
                    break;
                case ExcelType.WORKBOOK:
                    obj.type = ObjType.WB;
                    break;
                case ExcelType.OPENDATA:
                    obj.type = ObjType.OpenData_MANUAL;
                    break;
                default:
                    obj.type = ObjType.DataSet;
                    break;
            }
            return obj;
        }

        private static string ListTypeLabel(SSSObj obj)
        {
            switch (obj.type)
            {
                case ObjType.Snapshot:
                    return Strings.SNAPSHOT_LABEL;
                case ObjType.Frm:
                    return Strings.FORM_LABEL;
                case ObjType.WB:
                    return Strings.WORKBOOK_LABEL;
                default:
                    return obj.coedit != null ? Strings.COEDIT_LABEL : Strings.VIEW_LABEL;
            }
        }

        /// <summary>
        /// Shows the data of a listed view in the form's preview: the view clicked in the grid (e),
        /// or obj when given. The view is asked again for its current permissions (from the
        /// marketplace when the user is not authenticated), then its last version is pulled and
        /// its cells, up to the preview limits, are copied into the preview sheet. The selection
        /// starts as the whole view.
        /// </summary>
        public static void LoadPreview(ListForm form, DataGridViewCellEventArgs e, SSSObj obj, bool unauthenticated)
        {
            try
            {
                if (obj == null)
                {
                    obj = (SSSObj)form.grid["belleroObj", e.RowIndex].Value;
                }

                ViewObj viewRequest = new ViewObj(obj.id, null, null, 0, obj.view_server, null, (string)null, false, ClientType.ADDIN, ViewState.CLOSED, ViewCategory.USER);
                string reply = IPCommunication.doGet(unauthenticated ? SSSGetType.GET_TSPACE_VIEW : SSSGetType.VIEW_HTTP, JsonConvert.SerializeObject(viewRequest));
                if (reply.StartsWith("{\"SSS_ERROR\""))
                {
                    Logger.Error("Error retrieving view, viewId: " + obj.id + " view_server: " + obj.view_server);
                    Error.DeserializeException(reply);
                }
                ViewObj view = JsonConvert.DeserializeObject<ViewObj>(reply);
                obj.usersPermissionObj = view.usersPermissionObj;

                object[,] data = null;
                PullResponse pullResponse = API.pull(obj, false, false, false, true);
                if (pullResponse.fileName != null && pullResponse.fileName != "")
                {
                    data = FileUtil.readCSV(pullResponse.fileName);
                }

                int rows = data == null ? 0 : data.GetLength(0);
                int cols = data == null ? 0 : data.GetLength(1);
                int previewRows = Math.Min(rows, Core.rowsPreviewLimits);
                int previewCols = Math.Min(cols, Core.colsPreviewLimits);

                form.preview_Sheet1.RowCount = 0;
                form.preview_Sheet1.ColumnCount = 0;
                form.preview_Sheet1.RowCount = previewRows;
                form.preview_Sheet1.ColumnCount = previewCols;
                for (int r = 0; r < previewRows; r++)
                {
                    for (int c = 0; c < previewCols; c++)
                    {
                        form.preview_Sheet1.Cells[r, c].Value = data[data.GetLowerBound(0) + r, data.GetLowerBound(1) + c];
                    }
                }

                form.trows = rows;
                form.tcols = cols;
                form.selected = false;
                form.selected_first_row = 1;
                form.selected_first_col = 1;
                form.selected_rows = rows;
                form.selected_cols = cols;
                form.preview_label.Text = Strings.SELECTION_SIZE + rows.ToString() + "x" + cols.ToString();
                Logger.Info("LoadPreview(). viewId: " + obj.id + " " + rows + "x" + cols);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in LoadPreview", ex);
                form.preview_Sheet1.RowCount = 0;
                form.preview_Sheet1.ColumnCount = 0;
                ProgressBarHandler.CloseProgressBar();
                Error.HandleException(ex, form);
            }
        }
        #endregion

        #region Ribbon
        /// <summary>
        /// Office asks for the ribbon XML once; it is the same for every ribbon id.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RIBBON_RESOURCE))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// onLoad callback: the loaded ribbon is kept by the add-in, which invalidates it.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            Addin.ribbonUI = ribbonUI;
            UpdateMenus();
        }

        /// <summary>
        /// onAction callback of the buttons. Errors are logged and shown; they never reach Office.
        /// </summary>
        public void OnAction(IRibbonControl control)
        {
            try
            {
                Logger.Info("OnAction(). " + control.Id);
                Worksheet ws = Core.application.ActiveSheet as Worksheet;
                switch (control.Id)
                {
                    case "btnImport":
                        ShowListForm(ObjFilter.RECEIVED);
                        break;
                    case "btnRestore":
                        ShowListForm(ObjFilter.OWNED);
                        break;
                    case "btnExposeView":
                        ShowConfigureOutObjectForm(ObjType.VIEW);
                        break;
                    case "btnSnapshot":
                        ShowConfigureOutObjectForm(ObjType.SNAPSHOT);
                        break;
                    case "btnSyncWorksheet":
                        ShowConfigureOutObjectForm(ObjType.SYNC);
                        break;
                    case "btnPrepareForm":
                        ShowConfigureOutObjectForm(ObjType.FORM);
                        break;
                    case "btnShareWorksheet":
                        ShowConfigureOutObjectForm(ObjType.COEDIT);
                        break;
                    case "btnCoeditWorksheet":
                        ShowConfigureOutObjectForm(ObjType.OUTBOUND);
                        break;
                    case "btnExportWorkbook":
                        ExportWBForm exportForm = new ExportWBForm();
                        // The form disposes itself when there is no workbook to export.
                        if (!exportForm.error)
                        {
                            exportForm.ShowDialog();
                            exportForm.Dispose();
                        }
                        break;
                    case "btnReceive":
                        UpdateImport(SelectedObject(), true);
                        break;
                    case "btnReceiveSheet":
                        UpdateAllImportSheet(ws, false, true);
                        break;
                    case "btnRefreshSheet":
                        RefreshAllSheet(ws, true);
                        break;
                    case "btnReceiveAll":
                        UpdateAllImport(Core.application.ActiveWorkbook, true);
                        break;
                    case "btnSend":
                        SSSObj obj = SelectedObject();
                        // With versioning on and versions not created automatically, a send asks
                        // for a version title and comment.
                        UpdateExposure(obj, true, false, Configurator.config.versioningEnabled && !Configurator.config.autoVersioningEnabled);
                        break;
                    case "btnSendSheet":
                        UpdateAllExposuresSheet(ws, false, true);
                        break;
                    case "btnSyncSheet":
                        UpdateAllSheet(ws, true);
                        break;
                    case "btnEdit":
                        ShowEditObjectForm();
                        break;
                    case "btnStatus":
                        // The status is asked again by the UpdateMenus below.
                        break;
                    case "btnSettings":
                        using (ConfigureClientForm configureForm = new ConfigureClientForm())
                        {
                            configureForm.StartPosition = FormStartPosition.CenterParent;
                            configureForm.ShowDialog();
                        }
                        break;
                    case "btnTutorial":
                        Functions.OpenTutorialFile();
                        break;
                    case "btnAbout":
                        using (BELLERO.Client.About aboutBox = new BELLERO.Client.About())
                        {
                            aboutBox.version_label.Text = Strings.VERSION + " " + BELLERO.Client.Common.Common.getVersion().ToString();
                            if (Configurator.clientType == CommonUtil.ClientInstance.Release_Candidate)
                            {
                                aboutBox.version_label.Text += "_RC";
                            }
                            aboutBox.StartPosition = FormStartPosition.CenterParent;
                            aboutBox.ShowDialog();
                        }
                        break;
                    default:
                        Logger.Error("OnAction(). Unknown control " + control.Id);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in OnAction " + control.Id, e);
                Error.HandleException(e, null);
            }
            // The jobs change the objects and the connection, and the status button asks for
            // exactly this.
            UpdateMenus();
        }

        /// <summary>
        /// onAction callback of the toggle buttons; pressed is the new state.
        /// </summary>
        public void OnToggle(IRibbonControl control, bool pressed)
        {
            try
            {
                Logger.Info("OnToggle(). " + control.Id + " " + pressed);
                switch (control.Id)
                {
                    case "tglHighlight":
                        if (pressed)
                        {
                            HighlightsViews(Core.application.ActiveSheet);
                        }
                        else
                        {
                            HideHighlightsViews();
                        }
                        break;
                    case "tglLock":
                        SSSObj obj = SelectedSharing();
                        if (pressed)
                        {
                            LockSharing(obj, true);
                        }
                        else
                        {
                            UnlockSharing(obj, true);
                        }
                        break;
                    case "tglConsole":
                        Addin.ctp.Visible = pressed;
                        Addin.Visible2013 = pressed;
                        break;
                    case "tglSwitch":
                        Switch(pressed);
                        break;
                    default:
                        Logger.Error("OnToggle(). Unknown control " + control.Id);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in OnToggle " + control.Id, e);
                Error.HandleException(e, null);
            }
            UpdateMenus();
        }

        public string GetLabel(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "tabBellero": return MenuStrings.SPREADSHEETSPACE;
                case "grpImport": return MenuStrings.RIBBON_GROUP_IMPORT_LABEL;
                case "grpCreate": return MenuStrings.RIBBON_GROUP_CREATE_LABEL;
                case "grpUpdate": return MenuStrings.RIBBON_GROUP_UPDATE_LABEL;
                case "grpEdit": return MenuStrings.RIBBON_GROUP_EDIT_LABEL;
                case "grpActions": return MenuStrings.RIBBON_GROUP_ACTIONS_LABEL;
                case "btnImport": return MenuStrings.RIBBON_IMPORT_LABEL;
                case "btnRestore": return MenuStrings.RIBBON_RESTORE_LABEL;
                case "btnExposeView": return MenuStrings.RIBBON_EXPOSE_LABEL;
                case "btnSnapshot": return MenuStrings.RIBBON_SNAPSHOT_LABEL;
                case "btnSyncWorksheet": return MenuStrings.RIBBON_VIEWS_SYNC_LABEL;
                case "btnPrepareForm": return MenuStrings.RIBBON_PREPARE_FORM_LABEL;
                case "btnShareWorksheet": return MenuStrings.RIBBON_SHARINGS_CREATE_LABEL;
                case "btnCoeditWorksheet": return MenuStrings.RIBBON_COEDIT_CREATE_LABEL;
                case "btnExportWorkbook": return MenuStrings.RIBBON_EXPORT_WORKBOOK_LABEL;
                case "btnReceive": return MenuStrings.RIBBON_RECEIVE_LABEL;
                case "btnReceiveSheet": return MenuStrings.RIBBON_REFRESH_WORKSHEET_LABEL;
                case "btnRefreshSheet": return MenuStrings.RIBBON_REFRESH_LABEL;
                case "btnReceiveAll": return MenuStrings.RIBBON_RECEIVE_ALL;
                case "btnSend": return MenuStrings.RIBBON_SEND_LABEL;
                case "btnSendSheet": return MenuStrings.RIBBON_SEND_ALL;
                case "btnSyncSheet": return MenuStrings.RIBBON_SYNCHRONIZE_WORKSHEET_LABEL;
                case "btnEdit": return MenuStrings.RIBBON_EDIT_LABEL;
                case "tglHighlight": return Addin.is_highlighted ? MenuStrings.RIBBON_HIDE_HIGHLIGHT : MenuStrings.RIBBON_HIGHLIGHT;
                case "tglLock": return MenuStrings.RIBBON_MENU_COEDIT_LABEL;
                case "tglConsole": return MenuStrings.CONSOLE;
                case "btnStatus": return MenuStrings.RIBBON_STATUS_LABEL;
                case "btnSettings": return Configurator.isAuthenticated() ? MenuStrings.RIBBON_SETTINGS_LABEL : MenuStrings.RIBBON_SIGN_IN_LABEL;
                case "tglSwitch": return on ? MenuStrings.RIBBON_SWITCH_OFF_LABEL : MenuStrings.RIBBON_SWITCH_ON_LABEL;
                case "btnTutorial": return MenuStrings.RIBBON_TUTORIAL;
                case "btnAbout": return MenuStrings.RIBBON_ABOUT_LABEL;
                default: return "";
            }
        }

        public string GetScreentip(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "btnImport": return MenuStrings.RIBBON_IMPORT_SCREENTIP;
                case "btnRestore": return MenuStrings.RIBBON_RESTORE_SCREENTIP;
                case "btnExposeView": return MenuStrings.RIBBON_EXPOSE_SCREENTIP;
                case "btnSnapshot": return MenuStrings.RIBBON_SNAPSHOTS_SEND_SCREENTIP;
                case "btnSyncWorksheet": return MenuStrings.RIBBON_VIEWS_SYNC_SCREENTIP;
                case "btnPrepareForm": return MenuStrings.RIBBON_PREPARE_FORM_SCREENTIP;
                case "btnShareWorksheet": return MenuStrings.RIBBON_SHARINGS_CREATE_SCREENTIP;
                case "btnCoeditWorksheet": return MenuStrings.RIBBON_COEDIT_CREATE_SCREENTIP;
                case "btnExportWorkbook": return MenuStrings.RIBBON_PREPARE_WORKBOOK_SCREENTIP;
                case "btnReceive": return MenuStrings.RIBBON_RECEIVE_SCREENTIP;
                case "btnReceiveSheet": return MenuStrings.RIBBON_REFRESH_WORKSHEET_LABEL;
                case "btnRefreshSheet": return MenuStrings.RIBBON_REFRESH_SCREENTIP;
                case "btnReceiveAll": return MenuStrings.RIBBON_RECEIVE_ALL;
                case "btnSend": return MenuStrings.RIBBON_SEND_SCREENTIP;
                case "btnSendSheet": return MenuStrings.RIBBON_SEND_ALL;
                case "btnSyncSheet": return MenuStrings.RIBBON_SYNCHRONIZE_WORKSHEET_LABEL;
                case "btnEdit": return MenuStrings.RIBBON_SELECT_SCREENTIP;
                case "tglHighlight": return MenuStrings.RIBBON_HIGHLIGHT_SCREENTIP;
                case "tglLock": return MenuStrings.RIBBON_MENU_COEDIT_LABEL;
                case "tglConsole": return MenuStrings.RIBBON_CONSOLE_SCREENTIP;
                case "btnStatus":
                    if (!Addin.notify_status)
                    {
                        return MenuStrings.RIBBON_STATUS_DISCONNECTED_SCREENTIP;
                    }
                    return IsConnected() ? MenuStrings.RIBBON_STATUS_CONNECTED_SCREENTIP : MenuStrings.RIBBON_STATUS_UNAUTHORIZED_SCREENTIP;
                case "btnSettings": return MenuStrings.RIBBON_PREFERENCES_SCREENTIP;
                case "tglSwitch": return MenuStrings.RIBBON_TOGGLE_SCREENTIP;
                case "btnTutorial": return MenuStrings.RIBBON_TUTORIAL_SCREENTIP;
                case "btnAbout": return MenuStrings.RIBBON_ABOUT_SCREENTIP;
                default: return "";
            }
        }

        public string GetSupertip(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "btnImport": return MenuStrings.RIBBON_IMPORT_SUPERTIP;
                case "btnRestore": return MenuStrings.RIBBON_RESTORE_SUPERTIP;
                case "btnExposeView": return MenuStrings.RIBBON_EXPOSE_SUPERTIP;
                case "btnSnapshot": return MenuStrings.RIBBON_SNAPSHOTS_SEND_SUPERTIP;
                case "btnSyncWorksheet": return MenuStrings.RIBBON_VIEWS_SYNC_SUPERTIP;
                case "btnPrepareForm": return MenuStrings.RIBBON_PREPARE_FORM_SUPERTIP;
                case "btnShareWorksheet": return MenuStrings.RIBBON_SHARINGS_CREATE_SUPERTIP;
                case "btnCoeditWorksheet": return MenuStrings.RIBBON_COEDIT_CREATE_SUPERTIP;
                case "btnExportWorkbook": return MenuStrings.RIBBON_PREPARE_WORKBOOK_SUPERTIP;
                case "btnReceive": return MenuStrings.RIBBON_RECEIVE_SUPERTIP;
                case "btnRefreshSheet": return MenuStrings.RIBBON_REFRESH_SUPERTIP;
                case "btnSend": return MenuStrings.RIBBON_SEND_SUPERTIP;
                case "btnEdit": return MenuStrings.RIBBON_SELECT_SUPERTIP;
                case "tglHighlight": return MenuStrings.RIBBON_HIGHLIGHT_SUPERTIP;
                case "tglConsole": return MenuStrings.RIBBON_CONSOLE_SUPERTIP;
                case "btnStatus":
                    if (!Addin.notify_status)
                    {
                        return MenuStrings.RIBBON_STATUS_DISCONNECTED_SUPERTIP;
                    }
                    return IsConnected() ? MenuStrings.RIBBON_STATUS_CONNECTED_SUPERTIP : MenuStrings.RIBBON_STATUS_REFRESH;
                case "btnSettings": return MenuStrings.RIBBON_PREFERENCES_SUPERTIP;
                case "tglSwitch": return MenuStrings.RIBBON_TOGGLE_SUPERTIP;
                case "btnTutorial": return MenuStrings.RIBBON_TUTORIAL_SUPERTIP;
                case "btnAbout": return MenuStrings.RIBBON_ABOUT_SUPERTIP;
                default: return "";
            }
        }

        /// <summary>
        /// The status button shows the connection state; the settings button Common's account
        /// image.
        /// </summary>
        public Bitmap GetImage(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "btnStatus":
                    if (!Addin.notify_status)
                    {
                        return SystemIcons.Error.ToBitmap();
                    }
                    return IsConnected() ? SystemIcons.Information.ToBitmap() : SystemIcons.Warning.ToBitmap();
                case "btnSettings":
                    return Icons.newAccount;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Jobs need the add-in switched on and, when they talk to the server, the connection.
        /// Jobs on one object need it under the selection; jobs on a sheet or workbook need objects
        /// there.
        /// </summary>
        public bool GetEnabled(IRibbonControl control)
        {
            bool ready = on && IsConnected();
            SSSObj selected = SelectedObject();
            // Asked of Excel now: its workbook and sheet events reach UpdateMenus only while
            // objects are linked, so the first workbook of a session would leave these off.
            Workbook activeWb = Core.application != null ? Core.application.ActiveWorkbook : null;
            bool workbookOpen = activeWb != null;
            bool worksheetActive = workbookOpen && activeWb.ActiveSheet is Worksheet;
            switch (control.Id)
            {
                case "btnImport":
                case "btnRestore":
                case "btnExposeView":
                case "btnSnapshot":
                case "btnSyncWorksheet":
                case "btnPrepareForm":
                case "btnShareWorksheet":
                case "btnCoeditWorksheet":
                    return ready && worksheetActive;
                case "btnExportWorkbook":
                    return ready && workbookOpen;
                case "btnReceive":
                    return ready && selected != null;
                case "btnSend":
                    return ready && selected != null && selected.getPermission() == ViewPermissionType.RW;
                case "btnReceiveSheet":
                case "btnRefreshSheet":
                case "btnSendSheet":
                case "btnSyncSheet":
                    return ready && hasWorksheet && sheetObjectsCount > 0;
                case "btnReceiveAll":
                    return ready && workbookObjectsCount > 0;
                case "btnEdit":
                    return on && workbookObjectsCount > 0;
                case "tglHighlight":
                    return Addin.is_highlighted || (on && hasWorksheet && sheetObjectsCount > 0);
                case "tglLock":
                    return ready && SelectedSharing() != null;
                case "tglConsole":
                    return on && Addin.ctp != null;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Forms, sharing and coedit are shown when the settings enable them with the full ribbon;
        /// sync when the user's features include it.
        /// </summary>
        public bool GetVisible(IRibbonControl control)
        {
            Config config = Configurator.config;
            if (config == null)
            {
                return true;
            }
            switch (control.Id)
            {
                case "btnPrepareForm":
                    return config.fullRibbonEnabled && config.formEnabled;
                case "btnShareWorksheet":
                case "btnCoeditWorksheet":
                case "tglLock":
                    return config.fullRibbonEnabled && config.sharingEnabled;
                case "btnSyncWorksheet":
                    return config.useSync;
                default:
                    return true;
            }
        }

        public bool GetPressed(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "tglHighlight":
                    return Addin.is_highlighted;
                case "tglLock":
                    SSSObj obj = SelectedSharing();
                    return obj != null && obj.locked;
                case "tglConsole":
                    return Addin.ctp != null && Addin.ctp.Visible;
                case "tglSwitch":
                    return on;
                default:
                    return false;
            }
        }
        #endregion

        #region Forms
        /// <summary>
        /// The import list, filled with its first page before it is shown.
        /// </summary>
        private static void ShowListForm(ObjFilter filter)
        {
            using (ListForm listForm = new ListForm(filter))
            {
                ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_SHOW_LIST);
                ShowList(listForm);
                ProgressBarHandler.CloseProgressBar();
                listForm.StartPosition = FormStartPosition.CenterParent;
                listForm.ShowDialog();
            }
        }

        /// <summary>
        /// The publish dialog for one kind of share, sent as the configured user. Building it reads
        /// the selection and throws when the selection cannot be published.
        /// </summary>
        private static void ShowConfigureOutObjectForm(ObjType type)
        {
            using (ConfigureOutObjectForm outForm = new ConfigureOutObjectForm(type, Configurator.config.email))
            {
                outForm.StartPosition = FormStartPosition.CenterParent;
                outForm.ShowDialog();
            }
        }

        /// <summary>
        /// The edit dialog, with a row for every object of the active workbook. The hidden id
        /// column holds the object itself, which EditObjectActions reads back.
        /// </summary>
        private static void ShowEditObjectForm()
        {
            Workbook wb = Core.application.ActiveWorkbook;
            using (EditObjectForm editForm = new EditObjectForm())
            {
                foreach (SSSObj obj in SSSObj.GetWbObjListInternal(wb))
                {
                    int row = editForm.importDataGrid.Rows.Add();
                    DataGridViewRow gridRow = editForm.importDataGrid.Rows[row];
                    // Read from the live objects: a chart that can no longer be read is marked
                    // broken (errorChart), so that Select opens the repair form.
                    SelectMetadata metadata = new SelectMetadata(obj);
                    gridRow.Cells["i_id"].Value = obj;
                    gridRow.Cells["i_description"].Value = metadata.description;
                    gridRow.Cells["i_creationDate"].Value = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(obj.creation_time).ToLocalTime().ToString();
                    gridRow.Cells["i_auto"].Value = obj.isAutomatic;
                    gridRow.Cells["i_notification"].Value = CommonUtil.getNotificationEnable(new CommonUtil.ViewBase(obj.id, obj.view_server));
                    gridRow.Cells["i_workbook"].Value = metadata.parentName;
                    gridRow.Cells["i_worksheet"].Value = metadata.name;
                    gridRow.Cells["i_owner"].Value = obj.owner != null ? obj.owner.mail : "";
                    gridRow.Cells["Encrypted"].Value = obj.encrypted ? Strings.YES : Strings.NO;

                    // The permissions column lists every user with the permission they hold.
                    DataGridViewComboBoxCell permissionCell = (DataGridViewComboBoxCell)gridRow.Cells["i_users_permission"];
                    permissionCell.Items.Clear();
                    if (obj.usersPermissionObj != null)
                    {
                        foreach (UserPermissionObj userPermission in obj.usersPermissionObj)
                        {
                            permissionCell.Items.Add(userPermission.userPermission.mail + " (" + userPermission.userPermission.permissionType + ")");
                        }
                    }
                    if (permissionCell.Items.Count > 0)
                    {
                        permissionCell.Value = permissionCell.Items[0];
                    }
                }
                editForm.StartPosition = FormStartPosition.CenterParent;
                editForm.ShowDialog();
            }
        }
        #endregion
    }
}
