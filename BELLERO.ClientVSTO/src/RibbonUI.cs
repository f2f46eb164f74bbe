/*
 * Handles the per-object actions of the edit form and the ribbon's refresh and update commands for
 * objects linked between workbooks and the server. A click in the form's import or export grid
 * arrives at EditObjectActions, which reads the clicked object from the row's hidden id column and
 * dispatches on the column name: toggling automatic sync, selecting the object's cells, unlinking
 * it, refreshing, pushing, forcing a push, or flipping notifications. The import and exposure
 * wrappers share one pattern: wait cursor, the matching Functions call, cursor restore, an
 * optional OK box, and on failure a log entry plus Error.HandleException instead of a rethrow.
 * Unlink queues its server requests and edits the shared object list while holding
 * SSSObj.SSSObjListLocker.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using BELLERO.Client.Common;
using Application = Microsoft.Office.Interop.Excel.Application;
using Error = BELLERO.Client.Common.Error;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    ///     This class is the RibbonUI which is used to define the ribbon interface of the SpradSheet Space add-in.
    ///     It is automatically called and loaded into the excel application.
    /// </summary>
    public partial class RibbonUI : IRibbonExtensibility
    {
        #region Edit Related
        /// <summary>
        /// Runs one grid-cell action and lets any exception escape to the caller after logging it;
        /// only the select action closes the form afterwards.
        /// </summary>
        public static void EditObjectActions(EditObjectForm form, int row, int column, DataGridView dataGrid)
        {
            bool exitForm = false;

            try
            {
                // The object is held in the hidden id column of whichever grid was clicked: "i_id"
                // in the import grid, "e_id" in the export grid.
                SSSObj obj = null;
                if (dataGrid == form.importDataGrid)
                {
                    obj = (SSSObj)dataGrid["i_id", row].Value;
                }
                else if (dataGrid == form.exposeDataGrid)
                {
                    obj = (SSSObj)dataGrid["e_id", row].Value;
                }

                // Each column exists in both grids with an "i_" or "e_" prefix, so paired case
                // labels run the same code; refresh, update and notification exist in one grid
                // only.
                switch (dataGrid.Columns[column].Name)
                {
                    // Sync cannot be switched for range references (held on) or for data
                    // designers, dynamic lists and charts (held off), and the grid cell is not
                    // written back in those branches.
                    case "i_auto":
                    case "e_auto":
                        if (obj.type == ObjType.RANGE_REF)
                        {
                            //not supported feature
                            obj.isAutomatic = true;
                            using (var temp = new CustomMessageBox(Strings.FEATURE_NOT_MUTABLE, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false))
                                temp.ShowDialog();
                        }
                        else if (obj.type == ObjType.DATA_DESIGNER || obj.type == ObjType.DYNAMIC_LIST || obj.partialType == PartialType.CHART)
                        {
                            //not supported feature
                            obj.isAutomatic = false;
                            using (var temp = new CustomMessageBox(Strings.FEATURE_NOT_MUTABLE, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false))
                                temp.ShowDialog();
                        }
                        else if (!Configurator.config.useAutomatic && obj.getPermission() == ViewPermissionType.RW)
                        {
                            //try to toggle on permited
                            var to = "mailto:" + Configurator.config.supportMail.ToLower() + "?Subject=Upgrade%20your%20account";
                            using (var temp = new CustomMessageBox(Strings.UPGRADE_YOUR_ACCOUNT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false, to))
                                temp.ShowDialog();
                            API.RemoteLoggerAPI(CommonUtil.ServerCodeLog.EL_INC_SYNC, obj.id, "EditForm");
                        }
                        else
                        {
                            // The cell still holds the state from before the click, so "False"
                            // means the user is turning sync on and anything else means turning it
                            // off.
                            if (dataGrid[column, row].Value.ToString() == "False")
                            {
                                // The flag is set before the first sync runs, and it is reset to
                                // false if that sync returns -1 or throws. The grid below then shows
                                // the real outcome, not the click.
                                obj.isAutomatic = true;
                                // Versioned objects, and read-only data collectors, are switched
                                // on without any first sync.
                                if (!obj.isVersioning)
                                {
                                    // Read-only objects pull first; read-write objects push first.
                                    // These calls go to Functions directly instead of the wrappers
                                    // below, which catch and report exceptions themselves, so a
                                    // failure reaches the catch blocks here that reset the flag.
                                    if (obj.getPermission() == ViewPermissionType.RO && obj.type != ObjType.DATA_COLLECTOR)
                                    {
                                        //need to update import first
                                        try
                                        {
                                            if (Functions.UpdateImport(obj, true, true, true) == -1)
                                            {
                                                obj.isAutomatic = false;
                                            }
                                        }
                                        catch
                                        {
                                            obj.isAutomatic = false;
                                            throw;
                                        }
                                    }
                                    else if (obj.getPermission() == ViewPermissionType.RW)
                                    {
                                        try
                                        {
                                            //try to update exposure
                                            if (Functions.UpdateExposure(obj, true, false, null, null) == -1)
                                            {
                                                obj.isAutomatic = false;
                                            }
                                            else
                                            {
                                                // On a successful first push the user is warned with
                                                // the WARNING_ONLY_DATA_RT text.
                                                using (var temp = new CustomMessageBox(Strings.WARNING_ONLY_DATA_RT, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Warning.ToBitmap(), false))
                                                    temp.ShowDialog();
                                            }
                                        }
                                        catch (LanlerioException ex)
                                        {
                                            // A push rejected as coming from an old version is
                                            // answered with a download instead, and sync stays
                                            // switched on.
                                            if (ex is LanlerioExceptionPushOldVersion)
                                            {
                                                //force a download
                                                Functions.UpdateImport(obj, false, false, true);
                                            }
                                            else
                                            {
                                                obj.isAutomatic = false;
                                                throw;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            obj.isAutomatic = false;
                                            throw ex;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                obj.isAutomatic = false;
                            }
                            // A synced icon is set in the task pane only when sync ended up on and
                            // the pane exists.
                            if (obj.isAutomatic && Addin.myUserControl != null)
                            {
                                Functions.UpdateIcon_Helper(obj, SSSTaskPane.ICON_SYNCED);
                            }
                            // Writing the object's final flag, not the click, keeps the checkbox
                            // consistent with the sync outcome.
                            dataGrid.Rows[row].Cells[column].Value = obj.isAutomatic;
                            dataGrid.Update();
                            Logger.Info("EditObjectActions(). Toggled auto state " + obj.GetLocalKey());
                        }
                        break;
                    case "i_select":
                    case "e_select":
                        // Select activates the object's workbook and sheet, which stay hidden
                        // behind the modal form until exitForm closes it.
                        Select(obj);
                        Logger.Info("EditObjectActions(). Selected " + obj.GetLocalKey());
                        exitForm = true;
                        break;
                    case "i_delete":
                    case "e_delete":
                        // Unlink returns 0 only when the user confirmed and the unsubscribe
                        // succeeded; on -1 the row stays in the grid.
                        if (Unlink(obj) == 0)
                        {
                            //success; refresh list
                            dataGrid.Rows.RemoveAt(row);
                        }

                        Logger.Info("EditObjectActions()." + obj.GetLocalKey() + " removed.");
                        break;
                    case "i_refresh":
                        UpdateImport(obj, true);
                        Logger.Info("i_refresh. UpdateImport " + obj.GetLocalKey());
                        break;
                    case "e_update":
                        UpdateExposure(obj, true);
                        Logger.Info("e_update. UpdateExposure " + obj.GetLocalKey());
                        break;
                    case "i_force":
                        // Forced push needs write permission and a Yes answer; read-only objects
                        // only get an error box.
                        if (obj.getPermission() == ViewPermissionType.RW)
                        {
                            using (var temp = new CustomMessageBox(Strings.FORCE_CONFIRM, Strings.MSGBOX_TITLE, MessageBoxButtons.YesNo, SystemIcons.Question.ToBitmap(), false))
                            {
                                temp.ShowDialog();
                                if (temp.dialog != DialogResult.Yes)
                                {
                                    break;
                                }
                            }
                            bool locked = true;
                            // Dynamic lists must take the sharing lock before a forced push. If
                            // the lock is not obtained, nothing is sent. The lock is released
                            // after the push, whatever its outcome.
                            if (obj.type == ObjType.DYNAMIC_LIST)
                            {
                                // LockSharing's result decides whether the push goes ahead at all.
                                locked = LockSharing(obj, false);
                            }
                            if (!locked)
                            {
                                break;
                            }
                            //try to update data without checks
                            UpdateExposure(obj, true, true);
                            if (obj.type == ObjType.DYNAMIC_LIST && obj.locked)
                            {
                                UnlockSharing(obj, false);
                            }
                        }
                        else
                        {
                            using (var temp = new CustomMessageBox(Strings.FORCE_ERROR, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false))
                                temp.ShowDialog();
                        }
                        break;
                    case "i_notification":
                        // Notification settings belong to the server view, identified by id and
                        // view_server, not to the single object.
                        var view = new CommonUtil.ViewBase(obj.id, obj.view_server);
                        bool notificationEnabled = (bool)dataGrid[column, row].Value;
                        CommonUtil.setNotificationEnable(view, !notificationEnabled);
                        // Every import row pointing at the same view is updated, since several
                        // linked objects can share one view; for example, two rows with id 7 on
                        // the same server both flip together.
                        foreach (DataGridViewRow gridRow in dataGrid.Rows)
                        {
                            SSSObj rowObj = (SSSObj)gridRow.Cells["i_id"].Value;
                            if (rowObj.id == view.id && rowObj.view_server == view.view_server)
                            {
                                gridRow.Cells[column].Value = !notificationEnabled;
                            }
                        }
                        break;
                    case "i_users_permission":
                        // This column has no action here and simply falls through to the end.
                        break;
                    default:
                        Logger.Error("Exception in EditObjectAction");
                        // Any other column name is an error; the exception is logged again and
                        // rethrown by the outer catch.
                        throw new Exception("Unsupported");
                }

                if (exitForm)
                {
                    //need to exit Form to show worksheet
                    form.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error in EditObjectActions", e);
                throw;
            }
        }

        /// <summary>
        /// Asks for confirmation, then unsubscribes the object and removes it locally; returns -1
        /// when declined or when any step throws, 0 otherwise.
        /// </summary>
        public static int Unlink(SSSObj obj)
        {
            using (var temp = new CustomMessageBox(Strings.DELETE_CONFIRM, Strings.MSGBOX_TITLE, MessageBoxButtons.YesNo, SystemIcons.Question.ToBitmap(), false))
            {
                temp.ShowDialog();
                if (temp.dialog != DialogResult.Yes)
                {
                    //return
                    return -1;
                }
            }
            try
            {
                // The lock keeps the queued requests and the list deletion together against other
                // users of the shared object list.
                lock (SSSObj.SSSObjListLocker)
                {
                    // The unsubscribe request is serialized to JSON and queued, and the background
                    // thread is woken before the local list entry is deleted.
                    var request = Newtonsoft.Json.JsonConvert.SerializeObject(new ClientUnsubscribeRequest(SSSGetType.UNSUBSCRIBE, obj.id, obj.view_server));
                    Core.AddAction(new Core.ActionSSS(SSSGetType.UNSUBSCRIBE, request));
                    Core.TriggerBackgroundThreadActions();
                    SSSObj.DeleteSSSObjListInternal(obj); //careful with this function, it will modify list
                    if (obj.getPermission() == ViewPermissionType.RW)
                    {
                        // For read-write objects a metadata update is queued after the delete,
                        // passing the removed object.
                        Core.AddAction(new Core.ActionSSS(SSSGetType.POST_UPDATE_METADATA, obj)); //Update metadata because we deleted the exposure
                    }
                }

                // The task pane node is removed outside the lock, and only when the pane exists.
                if (Addin.myUserControl != null)
                {
                    Addin.myUserControl.removeNode(null, obj);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error in Unlink", e);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Brings the object's workbook, sheet and cells into view and selects them; chart errors
        /// divert to the repair form instead.
        /// </summary>
        public static void Select(SSSObj obj)
        {
            // For a broken chart the repair form is opened unless one is already open; the chart
            // object and chart events are set up before the form is built, and nothing is
            // selected.
            if (obj.errorChart)
            {
                if (repairChartForm == null || repairChartForm.IsDisposed)
                {
                    Core.selectedChartObj = obj;
                    Core.AddChartEvents();
                    repairChartForm = new RepairChartForm();
                    repairChartForm.Show();
                }
                return;
            }

            Worksheet ws = null;
            Workbook wb = null;

            // An object with a chart sheet has no worksheet here; its workbook is taken from the
            // chart sheet, and ws stays null.
            if (obj.wsChart == null)
            {
                ws = obj.ws;
                wb = (Workbook)ws.Parent;
            }
            else
            {
                wb = (Workbook)obj.wsChart.Parent;
            }


            // Excel's Windows collection is 1-based, so Windows[1] is the workbook's first window;
            // a minimized one is maximized so the selection is visible.
            wb.Activate();
            if (wb.Windows[1].WindowState == XlWindowState.xlMinimized)
            {
                wb.Windows[1].WindowState = XlWindowState.xlMaximized;
            }

            if (obj.wsChart == null)
            {
                ws.Activate();
            }
            else
            {
                obj.wsChart.Activate();
            }

            if (obj.partialType == PartialType.FULL_SHEET)
            {
                //select all
                ws.Cells.Select();
            }
            else if (obj.partialType == PartialType.INTERVAL && obj.is_table)
            {
                // The block spans rows firstRow..firstRow+rows-1 and columns
                // firstCol..firstCol+cols-1; for example firstRow 3, firstCol 2, rows 4, cols 3
                // gives B3:D6.
                Range rg = ws.Range[ws.Cells[obj.firstRow, obj.firstCol], ws.Cells[obj.firstRow + obj.rows - 1, obj.firstCol + obj.cols - 1]];
                ListObject table = null;

                if (ws.ListObjects.Count > 0)
                {
                    foreach (ListObject lo in ws.ListObjects)
                    {
                        // The block's A1 address such as "$B$3:$D$6" is cut at the colon to its
                        // top-left cell "$B$3".
                        String startCell = rg.get_Address(Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing).Split(':')[0];
                        // A table matches when its own address contains that top-left cell
                        // followed by a colon or equals it exactly, the latter covering a one-cell
                        // table; the first match wins.
                        if (lo.Range.get_Address(Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing).Contains(startCell + ":")
                            || lo.Range.get_Address(Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing).Equals(startCell))
                        {
                            table = lo;
                            break;
                        }
                    }
                }

                if (table != null)
                {
                    // A matching table is selected whole, which can differ in size from the stored
                    // block; otherwise the computed block is selected.
                    table.Range.Select();
                }
                else
                {
                    rg.Select();
                }
            }
            else if (obj.partialType == PartialType.CHART)
            {
                if (obj.chartObject != null)
                {
                    try
                    {
                        // A failure to select the embedded chart is reported as a deleted chart.
                        obj.chartObject.Select(Type.Missing);
                    }
                    catch
                    {
                        throw new LanlerioDeleteChartException();
                    }
                }
                // Both the embedded chart and the chart sheet are tried in turn when set, and
                // either failure becomes a deleted-chart exception.
                if (obj.wsChart != null)
                {
                    try
                    {
                        obj.wsChart.Select(Type.Missing);
                    }
                    catch
                    {
                        throw new LanlerioDeleteChartException();
                    }
                }
            }
            else
            {
                //Select Interval
                ws.Range[ws.Cells[obj.firstRow, obj.firstCol], ws.Cells[obj.firstRow + obj.rows - 1, obj.firstCol + obj.cols - 1]].Select();
            }
        }
        #endregion

        #region IMPORT
        /// <summary>
        /// Refreshes every import in the workbook. Errors are logged and reported to the user, not
        /// rethrown, so callers cannot detect failure.
        /// </summary>
        public static void UpdateAllImport(Workbook wb, bool showOK)
        {
            try
            {
                Core.application.Cursor = XlMousePointer.xlWait;
                Functions.UpdateAllImport(wb);
                Core.application.Cursor = XlMousePointer.xlDefault;
                if (showOK)
                {
                    using (var temp = new CustomMessageBox(Strings.OK_REFRESH, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false))
                        temp.ShowDialog();
                }
            }
            catch (Exception exception)
            {
                Core.application.Cursor = XlMousePointer.xlDefault;
                Logger.Error("Error in UpdateAllImport", exception);
                Error.HandleException(exception, null);
            }
        }

        /// <summary>
        /// Same as the workbook refresh, but limited to the imports on one worksheet; isForm is not
        /// read.
        /// </summary>
        public static void UpdateAllImportSheet(Worksheet ws, bool isForm, bool showOK)
        {
            try
            {
                Core.application.Cursor = XlMousePointer.xlWait;
                Functions.UpdateAllImportSheet(ws);
                Core.application.Cursor = XlMousePointer.xlDefault;
                if (showOK)
                {
                    using (var temp = new CustomMessageBox(Strings.OK_REFRESH, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false))
                        temp.ShowDialog();
                }
            }
            catch (Exception exception)
            {
                Core.application.Cursor = XlMousePointer.xlDefault;
                Logger.Error("Error in UpdateAllImport", exception);
                Error.HandleException(exception, null);
            }
        }

        /// <summary>
        /// Refreshes the sheet's objects, by default all of them because forceAll is true. A -1
        /// result suppresses the OK box.
        /// </summary>
        public static void RefreshAllSheet(Worksheet ws, bool showOK, bool forceAll = true)
        {
            try
            {
                Core.application.Cursor = XlMousePointer.xlWait;
                int code = Functions.RefreshAllSheet(ws, forceAll);
                Core.application.Cursor = XlMousePointer.xlDefault;
                if (code != -1 && showOK)
                {
                    // The progress bar is closed on this path, just before the OK box, and in the
                    // catch block.
                    ProgressBarHandler.CloseProgressBar();

                    using (var temp = new CustomMessageBox(Strings.OK_REFRESH, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false))
                        temp.ShowDialog();
                }
            }
            catch (Exception exception)
            {
                ProgressBarHandler.CloseProgressBar();
                Core.application.Cursor = XlMousePointer.xlDefault;
                Logger.Error("Error in UpdateAllImport", exception);
                Error.HandleException(exception, null);
            }
        }

        /// <summary>
        /// Refreshes one import and returns the Functions result, or -1 when the user cancels or an
        /// exception is handled.
        /// </summary>
        public static int UpdateImport(SSSObj obj, bool showOK)
        {
            try
            {
                // When CheckUpdate reports unsent local changes, the user must confirm with Yes
                // before they are overwritten; any other answer returns -1 without contacting the
                // server.
                if (Functions.CheckUpdate(obj, false))
                {
                    using (CustomMessageBox temp = new CustomMessageBox(Strings.WARNING_REFRESH_CONTAINS_DATA2SEND, Strings.MSGBOX_TITLE, MessageBoxButtons.YesNo, SystemIcons.Question.ToBitmap(), false))
                    {
                        temp.ShowDialog();
                        if (temp.dialog != DialogResult.Yes)
                        {
                            //return
                            return -1;
                        }
                    }
                }
                Core.application.Cursor = XlMousePointer.xlWait;
                ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_UPDATE_IMPORT);
                //Need to refresh all!
                int ret = Functions.UpdateImport(obj, true, true, true);
                Core.application.Cursor = XlMousePointer.xlDefault;
                ProgressBarHandler.CloseProgressBar();

                if (ret != -1 && showOK)
                {
                    using (var temp = new CustomMessageBox(Strings.OK_REFRESH, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false))
                        temp.ShowDialog();
                }
                return ret;
            }
            catch (Exception exception)
            {
                ProgressBarHandler.CloseProgressBar();
                // A view missing on the server is treated as deleted, and the object is handled as
                // such before the error is reported.
                if (exception is LanlerioMissingViewException) //refresh deleted view
                {
                    Functions.HandleDeleted(obj, true);
                }
                Core.application.Cursor = XlMousePointer.xlDefault;
                Logger.Error("Error in UpdateImport", exception);
                Error.HandleException(exception, null);
                return -1;
            }
        }
        #endregion

        #region Update Exposure
        /// <summary>
        /// Pushes every exposure on the worksheet, with the same cursor, OK box and error handling
        /// as the sheet refresh; isForm is not read.
        /// </summary>
        public static void UpdateAllExposuresSheet(Worksheet ws, bool isForm, bool showOK)
        {
            try
            {
                Core.application.Cursor = XlMousePointer.xlWait;
                Functions.UpdateAllExposuresSheet(ws);
                Core.application.Cursor = XlMousePointer.xlDefault;
                if (showOK)
                {
                    using (var temp = new CustomMessageBox(Strings.OK_UPDATE, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false))
                        temp.ShowDialog();
                }
            }
            catch (Exception exception)
            {
                Core.application.Cursor = XlMousePointer.xlDefault;
                Logger.Error("Error in UpdateAllExposures()", exception);
                Error.HandleException(exception, null);
            }
        }

        /// <summary>
        /// Pushes the sheet's objects through Functions.UpdateAllSheet; a -1 result suppresses the
        /// OK box, and the progress bar is closed here only before that box or in the catch.
        /// </summary>
        public static void UpdateAllSheet(Worksheet ws, bool showOK)
        {
            try
            {
                Core.application.Cursor = XlMousePointer.xlWait;
                int code = Functions.UpdateAllSheet(ws);
                Core.application.Cursor = XlMousePointer.xlDefault;
                if (code != -1 && showOK)
                {
                    ProgressBarHandler.CloseProgressBar();

                    using (var temp = new CustomMessageBox(Strings.OK_UPDATE, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false))
                        temp.ShowDialog();
                }
            }
            catch (Exception exception)
            {
                ProgressBarHandler.CloseProgressBar();
                Core.application.Cursor = XlMousePointer.xlDefault;
                Logger.Error("Error in UpdateAllExposures()", exception);
                Error.HandleException(exception, null);
            }
        }

        /// <summary>
        /// Pushes one exposure, optionally asking for a version title and comment first; force is
        /// passed through unchanged, and exceptions are logged and reported but never rethrown.
        /// </summary>
        public static void UpdateExposure(SSSObj obj, bool showOK, bool force = false, bool comment = false)
        {
            try
            {
                int ret = -1;

                if (comment)
                {
                    using (var commentForm = new VersionCommentForm())
                    {
                        commentForm.StartPosition = FormStartPosition.CenterParent;
                        // Cancelling the comment dialog leaves ret at -1 and sends nothing; the
                        // cursor reset and CloseProgressBar below still run.
                        if (commentForm.ShowDialog() == DialogResult.OK)
                        {
                            // The title and comment text are passed with the push; without the
                            // comment dialog both are null.
                            string title = commentForm.titleTextBox.Text;
                            string versionComment = commentForm.commentTextBox.Text;
                            Core.application.Cursor = XlMousePointer.xlWait;
                            ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_UPDATE_EXPOSURE);
                            ret = Functions.UpdateExposure(obj, true, force, title, versionComment);
                        }
                        else
                        {
                            ret = -1;
                        }
                    }
                }
                else
                {
                    Core.application.Cursor = XlMousePointer.xlWait;
                    ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_UPDATE_EXPOSURE);
                    ret = Functions.UpdateExposure(obj, true, force, null, null);
                }

                Core.application.Cursor = XlMousePointer.xlDefault;
                ProgressBarHandler.CloseProgressBar();

                if (ret != -1 && showOK)
                {
                    // A locked dynamic list is released only after a successful push shown with an
                    // OK box; on failure or with showOK false the caller must release it, as the
                    // forced push in EditObjectActions does.
                    if (obj.type == ObjType.DYNAMIC_LIST && obj.locked)
                    {
                        UnlockSharing(obj, false);
                    }
                    using (CustomMessageBox temp = new CustomMessageBox(Strings.OK_UPDATE, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, SystemIcons.Information.ToBitmap(), false))
                        temp.ShowDialog();
                }
            }
            catch (Exception exception)
            {
                // The progress bar and cursor are reset before the error is reported, so the error
                // box does not sit behind a wait state.
                ProgressBarHandler.CloseProgressBar();
                Core.application.Cursor = XlMousePointer.xlDefault;
                Logger.Error("Error in UpdateExposures()", exception);
                Error.HandleException(exception, null);
            }
        }
        #endregion

    }

}
