/*
 * Refreshes shared objects (SSSObj) in a workbook or on one worksheet by pulling their data from
 * the server with API.pull and writing it into cells with _HandleGetDataFS. For full-sheet
 * objects, the sheet's Excel tables are first cut onto temporary sheets and put back after the
 * write. Those moves run on the dispatcher thread, either directly or through Core.Dispatch. After
 * a successful write the pulled sequence number is stored and a GET_METADATA action is queued, and
 * the queue is started once after the loop. Server protocol errors 450, 459 and 460 send the
 * object to HandleDeleted, 462 skips it on the sheet-level paths, and any other error is logged
 * and rethrown, which ends the loop.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using BELLERO.Client.Common;
using System.Net.Security;
using System.Net.Http;
using System.IO.Packaging;
using System.Threading;
using System.Drawing;
using Newtonsoft.Json;
using System.Timers;
using log4net;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread;
using System.Collections.Concurrent;
using Excel = Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    ///This class contains all the functions needed to interact with Excel (clean a range, add a sheet, apply colors...)
    ///Most of these functions manipulate the Excel Spreadsheet directly
    /// </summary>
    partial class Functions
    {
        ///<summary>Force an update of import data for all Workbook</summary>
        ///<remarks>Delegate anonymous function for use with Checkboxes</remarks>
        public static void UpdateAllImport(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // The starting sheet is kept so it can be reactivated at the end, because adding
            // sheets for the table moves changes the active sheet.
            Microsoft.Office.Interop.Excel.Worksheet active = (Microsoft.Office.Interop.Excel.Worksheet)wb.ActiveSheet;
            Logger.Info("UpdateAllImport()");
            int nb = 0;
            // Unlike the sheet-level methods, this loop takes no SSSObjListLocker and does not
            // skip objects whose permission is -1; only errorChart objects are passed over.
            foreach (SSSObj obj in SSSObj.GetWbObjListInternal(wb))
            {
                if (obj.errorChart) continue;
                // nb counts every object attempted, including ones later handled as deleted, and
                // is used only in the final log line.
                nb++;
                try
                {
                    // Unprotecting sits outside the try/finally, so if it throws, protectSheet is
                    // not called and the outer catch logs and rethrows.
                    unprotectSheet(obj);

                    try
                    {
                        PullResponse pullResponse = API.pull(obj, true, true, false, true);
                        // tables stays null for objects that are not FULL_SHEET, and the null is
                        // passed as is to _HandleGetDataFS.
                        var tables = obj.partialType == PartialType.FULL_SHEET ? new Dictionary<String, Table>() : null;

                        // Moves each ListObject of the fullsheet onto its own new sheet and fills
                        // tables keyed by outer name, so the tables are off the sheet while
                        // _HandleGetDataFS writes the pulled data.
                        if (obj.partialType == PartialType.FULL_SHEET)
                            MoveTablesFromFullsheet(obj, tables);

                        // Here any nonzero result counts as failure, while UpdateAllImportSheet
                        // only treats -1 as an error.
                        int ret = _HandleGetDataFS(obj, pullResponse, false, tables, true, true);

                        // Tables are put back before ret is checked, so they return to the
                        // fullsheet even when the write failed.
                        if (obj.partialType == PartialType.FULL_SHEET)
                            RestoreTablesToFullsheet(obj, tables, pullResponse);

                        // For example, a ret of 1 throws here, whereas the sheet-level method
                        // would neither throw nor store the new sequence number.
                        if (ret != 0)
                        {
                            Logger.Error("Exception in UpdateAllImport");
                            throw new BELLERO.Client.Common.LanlerioException(Strings.GENERIC_NEW_ERROR);
                        }
                        else
                            obj.sequenceNumber = pullResponse.seqNum;

                        // The metadata request is only queued; it runs when
                        // TriggerBackgroundThreadActions is called after the loop.
                        Core.AddAction(new Core.ActionSSS(SSSGetType.GET_METADATA, obj));
                    }
                    catch (Exception e)
                    {
                        // Codes 450, 459 and 460 are handled alike: the object goes to
                        // HandleDeleted(obj, true) and the loop moves on to the next object.
                        if ((e is System.Net.WebException) && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                            && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)450)  //450
                            HandleDeleted(obj, true);

                        else if ((e is System.Net.WebException) && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                            && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)459) //459
                        {
                            HandleDeleted(obj, true);
                        }
                        else if ((e is System.Net.WebException) && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                            && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)460) //460
                        {
                            HandleDeleted(obj, true);
                        }
                        else
                        {
                            // Any other error is rethrown after the finally reprotects the sheet;
                            // the outer catch then logs it a second time and rethrows, so queued
                            // actions are not triggered here and the starting sheet is not
                            // reactivated.
                            Logger.Error("Exception in UpdateAllImport2", e);
                            throw e;
                        }
                    }
                    finally
                    {
                        // Runs on success, after a handled deletion and on rethrow alike.
                        protectSheet(obj);
                    }
                }
                catch (Exception e)
                {
                    // Catches everything the inner block lets through, not only failures from
                    // unprotectSheet.
                    Logger.Error("Exception in unprotect sheet", e);
                    throw e;
                }
            }
            // Starts the actions queued for all processed objects in one call.
            Core.TriggerBackgroundThreadActions();
            active.Activate();

            Logger.Info("Update All Import terminated. " + nb + " import processed");

        }

        ///<summary>Force an update of import data</summary>
        ///<remarks>Checks every import on active worksheet</remarks>
        public static void UpdateAllImportSheet(Microsoft.Office.Interop.Excel.Worksheet ws)
        {
            Logger.Info("UpdateAllImport()");
            int nb = 0;
            // The lock is held for the whole loop, including the network pulls and the background
            // trigger, so other code locking SSSObjListLocker waits until the update ends.
            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj obj in SSSObj.GetWsObjListInternal(ws))
                {
                    // Don't update charts !
                    if (obj.errorChart) continue;
                    // Objects with permission -1 are skipped and not counted.
                    if ((int)obj.getPermission() == -1) continue;
                    nb++;
                    try
                    {
                        unprotectSheet(obj);

                        try
                        {
                            PullResponse pullResponse = API.pull(obj, true, true, false, true); //seqnum
                            var tables = obj.partialType == PartialType.FULL_SHEET ? new Dictionary<String, Table>() : null;

                            if (obj.partialType == PartialType.FULL_SHEET)
                                MoveTablesFromFullsheet(obj, tables);

                            int ret = _HandleGetDataFS(obj, pullResponse, false, tables, true, true);

                            if (obj.partialType == PartialType.FULL_SHEET)
                                RestoreTablesToFullsheet(obj, tables, pullResponse);

                            // Only -1 is fatal; any other nonzero result neither throws nor sets
                            // the synced icon nor stores the sequence number, but GET_METADATA is
                            // still queued.
                            if (ret == -1)
                            {
                                Logger.Error("Exception in UpdateAllImportSheet");
                                throw new BELLERO.Client.Common.LanlerioException(Strings.GENERIC_NEW_ERROR);
                            }
                            else
                            {
                                // The synced icon is set only when a task pane control exists and
                                // the write returned 0.
                                if (Addin.myUserControl != null && ret == 0)
                                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_SYNCED, false);
                            }
                            if (ret == 0)
                                obj.sequenceNumber = pullResponse.seqNum;

                            Core.AddAction(new Core.ActionSSS(SSSGetType.GET_METADATA, obj));
                        }
                        catch (Exception e)
                        {
                            // The error icon is set for every exception except 462, including the
                            // 450, 459 and 460 cases, before those are handed to HandleDeleted.
                            if (Addin.myUserControl != null)
                            {
                                if (!(e is System.Net.WebException && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                                    && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)462)) // 462
                                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_ERROR, false);
                            }

                            if ((e is System.Net.WebException) && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                                && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)450)  //450
                                HandleDeleted(obj, true);

                            else if ((e is System.Net.WebException) && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                                && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)459) //459
                            {
                                HandleDeleted(obj, true);
                            }
                            else if ((e is System.Net.WebException) && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                                && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)460)  //460
                            {
                                HandleDeleted(obj, true);
                            }
                            else if ((e is System.Net.WebException) && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                                && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)462) // 462
                            {
                                // continue inside the catch still runs the finally, so the sheet
                                // is reprotected before the next object.
                                continue;
                            }
                            else
                            {
                                Logger.Error("Exception in UpdateAllImportSheet2", e);
                                throw e;
                            }
                        }
                        finally
                        {
                            protectSheet(obj);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in unprotect sheet", e);
                        throw e;
                    }
                }
                // Runs while the lock is still held, once for the whole sheet.
                Core.TriggerBackgroundThreadActions();
                Logger.Info("Update All Import terminated. " + nb + " import processed");
            }
        }

        ///<summary> Refresh all the object in a sheet</summary>
        ///<remarks> Same mechanism as updateAllImport but doesn't download the data</remarks>
        public static int RefreshAllSheet(Microsoft.Office.Interop.Excel.Worksheet ws, bool forceAll)
        {
            // Returns -1 when the user declines a prompt or the range warning is cancelled, and 0
            // otherwise, even when no object was refreshed.
            Logger.Info("RefreshAllSheet()");

            int nb = 0;
            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj obj in SSSObj.GetWsObjListInternal(ws))
                {
                    // Objects with permission -1 are skipped before any other check.
                    if ((int)obj.getPermission() == -1) continue;
                    Dictionary<String, Table> tables = null;

                    // Fresh lists for each object; GetXLS_Helper fills them and generateNames by
                    // ref, and RestoreNamesHelper uses them after the data is written.
                    List<NamedRange> innerNames = new List<NamedRange>();
                    List<NamedRange> outerNames = new List<NamedRange>();
                    bool generateNames = true;


                    // Only the shares the user receives (DOWNLOAD) and import or pulse-import
                    // types are refreshed; other shares are passed over without being counted.
                    if (obj.getPermission() == ViewPermissionType.DOWNLOAD || obj.type == ObjType.IMPORT || obj.type == ObjType.PULSEIMPORT)
                    {
                        // Versioning objects are skipped and not counted.
                        if (obj.isVersioning == true)
                        {
                            continue;
                        }

                        // Skips objects already refreshed since their last update unless forceAll
                        // is set; e.g. lastRefresh 10:05 and lastUpdate 10:00 is skipped, but is
                        // refreshed with forceAll true.
                        if (obj.lastRefresh.ToLocalTime() >= obj.lastUpdate.ToLocalTime() && !forceAll)
                        {
                            continue;
                        }
                        if (obj.errorChart) continue;
                        // When the object still has local data to send, the user is asked; any
                        // answer but Yes returns -1 at once, leaving later objects untouched and
                        // queued actions from earlier objects untriggered here.
                        if (CheckUpdate(obj, false))
                        {
                            var result = new CustomMessageBox(Strings.WARNING_REFRESH_CONTAINS_DATA2SEND, Strings.MSGBOX_TITLE, MessageBoxButtons.YesNo, SystemIcons.Question.ToBitmap(), false, null);
                            result.ShowDialog();
                            if (result.dialog != System.Windows.Forms.DialogResult.Yes)
                            {
                                return -1;
                            }
                        }

                        // nb is counted before the work and is also passed to showWarningMessage.
                        nb++;
                        try
                        {
                            // Get range to update for importObj
                            Excel.Range r = obj.GetRange(false);


                            // A -1 from the warning selects the object's range for the user and
                            // aborts the whole refresh.
                            if (showWarningMessage(obj, r, false, nb) == -1)
                            {
                                r.Select();
                                return -1;
                            }

                            PullResponse pullResponse = API.pull(obj, true, true, false, true);

                            long oldView = obj.sequenceNumber;

                            long newSeqNum = pullResponse.seqNum;
                            // tables stays null for objects that are not FULL_SHEET.
                            if (obj.partialType == PartialType.FULL_SHEET)
                            {
                                tables = new Dictionary<String, Table>();
                                MoveTablesFromFullsheet(obj, tables);
                            }
                            String templateFileName = null;
                            String tableMetadataFileName = null;
                            // Picks the template and table metadata files by name suffix; e.g.
                            // "sales_template.xlsx" matches the 13-character suffix. If several
                            // names match, the last one wins, and each name needs at least 13
                            // characters for both Substring calls to succeed.
                            foreach (String str in pullResponse.optionalFileName)
                            {
                                if (str.Substring(str.Length - 12).Equals("template.xls") || str.Substring(str.Length - 13).Equals("template.xlsx"))
                                {
                                    templateFileName = str;
                                }

                                if (str.Substring(str.Length - 13).Equals("tableMetadata"))
                                {
                                    tableMetadataFileName = str;
                                }
                            }
                            // Filters, sort order and hidden columns are read before the template
                            // and data steps and reapplied after them.
                            var savedFiltersAndOrder = SaveFiltersAndOrder(obj.ws);
                            var hiddenColumns = GetHiddenColumns(obj.ws);
                            // Receives the template file name, which may be null, and fills the
                            // name lists and generateNames.
                            GetXLS_Helper(obj, templateFileName, tables, ref innerNames, ref outerNames, ref generateNames, true, false);
                            // Table metadata is applied only when a matching file came with the
                            // pull.
                            if (tableMetadataFileName != null)
                                GetTableFromMetadata_Helper(obj, tables, tableMetadataFileName);

                            // Table, name, filter and hidden-column restoration all run before
                            // result2 is checked, so they happen even when the write failed.
                            int result2 = _HandleGetDataFS(obj, pullResponse, false, tables, true, true);
                            if (obj.partialType == PartialType.FULL_SHEET)
                                RestoreTablesToFullsheet(obj, tables, pullResponse);
                            RestoreNamesHelper(obj, innerNames, outerNames, generateNames);
                            RestoreFiltersAndOrderHelper(obj.ws, savedFiltersAndOrder);
                            RehideColumnsHelper(obj.ws, hiddenColumns);

                            // Only -1 throws; any other nonzero result keeps the old sequence
                            // number but still queues GET_METADATA.
                            if (result2 == -1)
                            {
                                Logger.Error("Exception in RefreshAllSheet");
                                throw new BELLERO.Client.Common.LanlerioException(Strings.GENERIC_NEW_ERROR);
                            }
                            else if (result2 == 0)
                            {
                                obj.sequenceNumber = pullResponse.seqNum;
                                if (Addin.myUserControl != null && result2 == 0)
                                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_SYNCED, false);
                            }


                            Core.AddAction(new Core.ActionSSS(SSSGetType.GET_METADATA, obj));
                        }
                        catch (Exception e) {
                            // Same error handling as UpdateAllImportSheet, except that this method
                            // does no unprotect or protect around the work.
                            if (Addin.myUserControl != null)
                            {
                                if (!(e is System.Net.WebException
                                    && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                                    && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)462)) // 462
                                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_ERROR, false);
                            }
                            if ((e is System.Net.WebException)
                            && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                            && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)450)  //450
                                HandleDeleted(obj, true);

                            else if ((e is System.Net.WebException)
                                && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                                && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)459) //459
                            {
                                HandleDeleted(obj, true);
                            }
                            else if ((e is System.Net.WebException)
                                && ((WebException)e).Status == WebExceptionStatus.ProtocolError
                                && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)460) //460
                            {
                                HandleDeleted(obj, true);
                            }
                            else if ((e is System.Net.WebException) 
                                && ((WebException)e).Status == WebExceptionStatus.ProtocolError 
                                && ((HttpWebResponse)((WebException)e).Response).StatusCode == (HttpStatusCode)462) // 462
                            {
                                // 462 skips the object without an error icon and goes on to the
                                // next one.
                                continue;
                            }
                            else
                            {
                                // Other errors are logged and rethrown, ending the refresh without
                                // triggering the queued actions.
                                Logger.Error("Exception in RefreshAllSheet2", e);
                                throw e;
                            }
                        }
                    }
                }
                // Starts queued metadata actions once, inside the lock.
                Core.TriggerBackgroundThreadActions();
                Logger.Info("Update All Import terminated. " + nb + " import processed");
            }

            return 0;
        }

        /// <summary>
        /// Move all Tables from fullsheet to their own Excel sheet
        /// Copies back filters and sorts from the original tables
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="tables">Is populated with table structs</param>
        public static void MoveTablesFromFullsheet(SSSObj obj, Dictionary<String, Table> tables)
        {
            try
            {
                // On the dispatcher thread the helper runs directly with isManual true; from any
                // other thread it is dispatched with isManual false.
                if (Thread.CurrentThread == Core.dispatcher.Thread)
                    MoveTablesFromFullsheet_Helper(obj, tables, true);
                else
                    Core.Dispatch(MoveTablesFromFullsheet_Helper_Callback, obj, tables, false);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in MoveTablesFromFullsheet", e);
                throw e;
            }
        }

        /// <summary>
        /// Does nothing for objects that are not FULL_SHEET; otherwise it cuts each table to cell
        /// A1 of a new sheet and records its origin, size, filters and names in tables.
        /// </summary>
        public static void MoveTablesFromFullsheet_Helper(SSSObj obj, Dictionary<String, Table> tables, bool isManual)
        {
            Excel.Worksheet tableSheet = null;
            try
            {
                if (obj.partialType != PartialType.FULL_SHEET)
                    return;

                // Excel animations are turned off for the moves and turned back on in the finally.
                Core.DisableAllExcelAnimations();

                // Remove shapes from the fullsheet
                RemoveShapesFromFullsheet(obj, isManual);

                // Create new sheets and copy the table data
                foreach (Excel.ListObject table in obj.ws.ListObjects.Cast<Excel.ListObject>().ToList())
                {
                    // Adding a sheet with no Before or After inserts it before the active sheet
                    // and activates it.
                    tableSheet = (Excel.Worksheet)((Excel.Workbook)obj.ws.Parent).Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    List<CustomFilter> filters = new List<CustomFilter>();
                    AutoFilter autoFilter = table.AutoFilter;
                    if (null != autoFilter)
                    {
                        Filters f = autoFilter.Filters;
                        // The Filters collection is 1-based; i becomes the column's Field number,
                        // and a column whose filter properties cannot be read is left out by the
                        // empty catch.
                        for (int i = 1; i <= f.Count; ++i)
                        {
                            CustomFilter customFilter = new CustomFilter();
                            Filter filterItem = null;
                            try
                            {
                                customFilter.Field = i;
                                filterItem = f[i];
                                customFilter.Criteria1 = filterItem.Criteria1;
                                customFilter.Operator = filterItem.Operator;
                                try
                                {
                                    // Criteria2 is optional and read on its own so that a failure
                                    // there keeps the column's entry, with Criteria2 set to null.
                                    customFilter.Criteria2 = filterItem.Criteria2;
                                }
                                catch
                                {
                                    customFilter.Criteria2 = null;
                                }
                                filters.Add(customFilter);
                            }
                            catch
                            { /* ignore */}
                        }
                        // Clears the table's filtering so every row is visible before the cut; the
                        // saved filters travel in the Table record.
                        autoFilter.ShowAllData();
                    }

                    // Remember proper name and match it to temp name
                    var innerTableName = table.Name;
                    var outerTableName = innerTableName;
                    TableName tableMetadata;
                    // obj.tablesName maps the table's current name to localName and originalName;
                    // e.g. "T_1" with entry {localName "Sales_loc", originalName "Sales"} is
                    // stored under key "Sales", and without an entry both names stay "T_1".
                    if (obj.tablesName.TryGetValue(table.Name, out tableMetadata))
                    {
                        innerTableName = tableMetadata.localName;
                        outerTableName = tableMetadata.originalName;
                    }

                    // The origin row and column of the table's range are kept so that the table
                    // can later be cut back to the same place.
                    var newTable = new Table(innerTableName, outerTableName, table.Range.Row, table.Range.Column, table.Range.Rows.Count, table.Range.Columns.Count, tableSheet, filters, true);
                    // Dictionary.Add throws on a duplicate outer name, which sends the method into
                    // the rollback below.
                    tables.Add(outerTableName, newTable);

                    // Cutting moves the whole table, formatting included, so its top-left cell
                    // lands at A1 of the new sheet.
                    table.Range.Cut(tableSheet.Cells[1, 1]);
                }
                Logger.Info("MoveTablesFromFullsheet");
            }
            catch (Exception e)
            {
                // Errors are logged and rethrown, so callers do not go on with a partial set of
                // moved tables: the tables moved so far go back to their place first, and the
                // sheets made for the move are deleted.
                Logger.Error("Exception in MoveTablesFromFullsheet", e);
                foreach (Table moved in tables.Values)
                {
                    // Each recorded table is cut back to its saved row and column before its
                    // temporary sheet is deleted.
                    if (moved.ws.ListObjects.Count > 0)
                        moved.ws.ListObjects[1].Range.Cut(obj.ws.Cells[moved.row, moved.col]);
                    moved.ws.Delete();
                }
                // Deletes the sheet made for the table that failed, since it was added before the
                // table reached the dictionary.
                if (tableSheet != null && !tables.Values.Any(moved => moved.ws == tableSheet))
                    tableSheet.Delete();
                tables.Clear();
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            finally
            {
                Core.EnableAllExcelAnimations();
            }
        }

        /// <summary>
        /// Moves tables from their own Excel sheet back to the Fullsheet
        /// Applies original filters and sorts from the original tables
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="tables"></param>
        public static void RestoreTablesToFullsheet(SSSObj obj, Dictionary<String, Table> tables, PullResponse newView, bool propagation = true)
        {
            try
            {
                // Same thread choice as MoveTablesFromFullsheet; newView and propagation are
                // passed on to the helper unchanged.
                if (Thread.CurrentThread == Core.dispatcher.Thread)
                    RestoreTablesToFullsheet_Helper(obj, tables, newView, propagation);
                else
                    Core.Dispatch(RestoreTablesToFullsheet_Helper_Callback, obj, tables, newView, propagation);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in MoveTablesFromFullsheet", e);
                throw e;
            }
        }
    }
}
