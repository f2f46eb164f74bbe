/*
 * Guards Excel cut, copy, paste and cell insert or delete actions against shared ranges tracked as
 * SSSObj entries. When a cut is pasted elsewhere, it also moves the tracked objects. Each check
 * walks a list of objects under SSSObj.SSSObjListLocker and intersects each object's range with
 * the user's target through Application.Intersect. On a conflict it shows a modal error, calls
 * Application.Undo and returns false. HandleCutPaste runs twice per cut and paste: the first call
 * records objects lying wholly inside the cut selection in originalObjects, and the second checks
 * the paste target and relocates them. The static FirstCut, ErrorCut, originalObjects and Original
 * carry state between those two calls.
 */
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BELLERO.Client.Common;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Path = System.IO.Path;

namespace BELLERO.ClientVSTO
{
    partial class Functions
    {
        /// <summary>
        /// Check if the range with rows = -1 overlaps with an exposed
        /// </summary>
        /// <param name="sheet">a XLWorkSheet object</param>
        /// <param name="target">a range of a sheet where the expose is</param>
        /// <param name="action">the action performed by the user</param>
        /// <returns>true if the range overlaps</returns>
        private static bool CheckExposeIntersection(Worksheet sheet, Range target, string action)
        {
            // Only objects on this sheet with Write permission are considered, and the first one
            // that conflicts ends the search with true.
            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj o in SSSObj.GetWsObjListInternal(sheet))
                {
                    if (o.getPermission() == ViewPermissionType.Write)
                    {
                        // A remoteRows of -1 marks an object covering the whole sheet, so it
                        // conflicts with any target without computing an intersection.
                        if (o.remoteRows == -1)
                        {
                            Logger.Info("Range overlaps with an existing full-sheet exposure or form");
                            return true;
                        }
                        Range r = o.GetRange();
                        // Application.Intersect returns null when the two ranges share no cell,
                        // which means no conflict for this object.
                        Range overlapRange = sheet.Application.Intersect(r, target);
                        if (overlapRange != null)
                        {
                            // Both labels of the insert-cells action are accepted. Insertion is
                            // allowed when the overlap starts at the object's top-left cell. For
                            // example, object B5:D9 with target B5:F20 overlaps from B5 and is
                            // skipped, while a target starting at C6 overlaps from C6 and blocks.
                            if ((action == "Inserisci celle" || action == "Insert Cells") &&
                                (r.Row == overlapRange.Row) && (r.Column == overlapRange.Column))
                            {
                                continue; //Ammessa inserimento celle
                            }
                            Logger.Info("Range overlaps with an existing expose");
                            return true;
                        }
                    }
                }
                // False means no write-permission object on the sheet conflicts with the target.
                return false;
            }
        }

        /// <summary>
        /// Predicts whether each object touched by a shift stays inside the sheet's row range after
        /// `rows` rows are inserted or removed. It returns false at the first object that would
        /// land outside. The parameter `rows` is the shift size, while o.rows is the object's own
        /// height.
        /// </summary>
        private static bool _areRowLimitsValid(Worksheet sheet, Range area, int totalRows, int totalColumns, int rows, string action, List<SSSObj> list)
        {
            bool retBool = true;
            int newRange = 0;
            // The shifted area runs from the action's first cell to the bottom-right corner
            // (totalRows, totalColumns); objects entirely outside it do not move and are not
            // checked.
            Range r = sheet.Range[sheet.Cells[area.Row, area.Column], sheet.Cells[totalRows, totalColumns]];

            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj o in list)
                {


                    // Objects with Write permission and full-sheet objects are skipped, so only
                    // partial objects without Write permission can fail the check.
                    if (o.partialType != PartialType.FULL_SHEET && o.getPermission() != ViewPermissionType.Write)
                    {
                        Range rn = o.GetRange();
                        Range overlapRange = sheet.Application.Intersect(rn, r);
                        if (overlapRange != null)
                        {
                            // An action missing from excelLanguageActions, or mapped to anything
                            // other than INSERT_CELLS, is treated as a removal that moves the
                            // object up.
                            if (excelLanguageActions.ContainsKey(action) && excelLanguageActions[action] == ExcelAction.INSERT_CELLS)
                            {
                                // An insertion pushes the object down, so its new last row is
                                // checked. For example, firstRow 10, 5 rows, 3 inserted gives 10 +
                                // 5 + 3 - 1 = 17.
                                newRange = o.firstRow + o.rows + rows - 1;
                            }
                            else
                            {
                                // A removal pulls the object up, so its new first row is checked.
                                // For example, firstRow 10 with 3 removed gives 7, and firstRow 2
                                // with 3 removed gives -1, which fails below.
                                newRange = o.firstRow - rows;
                            }
                            if (newRange < 1)
                            {
                                retBool = false;
                                break;
                            }
                            if (newRange > ExcelLimits.ROW_MAX_NUMBER)
                            {
                                retBool = false;
                                break;
                            }
                        }
                    }
                }
                // True when every overlapping object stays between row 1 and ROW_MAX_NUMBER,
                // including when nothing overlaps.
                return retBool;
            }
        }

        /// <summary>
        /// Column counterpart of _areRowLimitsValid, using firstCol, cols and COLUMN_MAX_NUMBER
        /// with the same skip rules and the same insert-versus-removal choice.
        /// </summary>
        private static bool _areColLimitsValid(Worksheet sheet, Range area, int totalRows, int totalColumns, int cols, string action, List<SSSObj> list)
        {
            bool retBool = true;
            int newRange = 0;
            Range r = sheet.Range[sheet.Cells[area.Row, area.Column], sheet.Cells[totalRows, totalColumns]];
            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj o in list)
                {


                    if (o.partialType != PartialType.FULL_SHEET && o.getPermission() != ViewPermissionType.Write)
                    {
                        Range rn = o.GetRange();
                        Range overlapRange = sheet.Application.Intersect(rn, r);
                        if (overlapRange != null)
                        {
                            if (excelLanguageActions.ContainsKey(action) && excelLanguageActions[action] == ExcelAction.INSERT_CELLS)
                            {
                                // New last column after an insertion. For example, firstCol 4, 2
                                // columns, 3 inserted gives 4 + 2 + 3 - 1 = 8.
                                newRange = o.firstCol + o.cols + cols - 1;
                            }
                            else
                            {
                                // New first column after a removal. For example, firstCol 4 with 5
                                // removed gives -1, which is below 1 and fails.
                                newRange = o.firstCol - cols;
                            }
                            if (newRange < 1)
                            {
                                retBool = false;
                                break;
                            }
                            if (newRange > ExcelLimits.COLUMN_MAX_NUMBER)
                            {
                                retBool = false;
                                break;
                            }
                        }
                    }
                }
                return retBool;
            }
        }

        /// <summary>
        /// Must be called once for the cut and once for the paste, in that order, because FirstCut
        /// flips on every call. The cut call always returns false. The paste call returns true only
        /// when the target is accepted and the recorded objects have been moved.
        /// </summary>
        public static bool HandleCutPaste(object sheet, Range target, List<SSSObj> list)
        {
            if (!FirstCut)
            {
                // Marks the next call as the paste phase.
                FirstCut = true;

                lock (SSSObj.SSSObjListLocker)
                {
                    foreach (SSSObj o in list)
                    {
                        // Only range_expose objects are recorded or checked while cutting.
                        if (o.type == ObjType.range_expose)
                        {
                            Range or = null;
                            or = o.GetRange();
                            Range r = (sheet as Excel.Worksheet).Application.Intersect(or, target);
                            if (r != null)
                            {
                                // A full-sheet object without Write permission cannot be cut at
                                // all. Setting ErrorCut makes the following paste call undo
                                // itself.
                                if (o.getPermission() != ViewPermissionType.Write && o.partialType == PartialType.FULL_SHEET) //the target contains entirely the exposure
                                {
                                    ErrorCut = true;

                                    Logger.Info("'cut' command applied to a part of import/export");

                                    CustomMessageBox f1 = new(Strings.CUT_SELECTION_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false, null, null);
                                    f1.ShowDialog();
                                    f1.Dispose();

                                    return false;
                                }
                                else   //the target is contained entirely inside the exposure
                                {
                                    if (o.partialType != PartialType.FULL_SHEET)
                                    {
                                        // When the target is the whole sheet, objects are recorded
                                        // with zero offset. Otherwise an object is recorded only
                                        // when the intersection has as many cells as the object,
                                        // i.e. it lies wholly inside the selection. For example,
                                        // an object at row 7, column 4 with the cut starting at
                                        // row 5, column 2 gets offsets 2 and 2.
                                        if (target.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1) == "$1:$1048576") { originalObjects.Add(new CutObj(o, 0, 0)); } else if (or.Count == r.Count && o.partialType != PartialType.FULL_SHEET)
                                        {
                                            originalObjects.Add(new CutObj(o, or.Row - target.Row, or.Column - target.Column));
                                        }
                                        else if (o.getPermission() != ViewPermissionType.Write)
                                        {
                                            // Reached when an object without Write permission is
                                            // only partly inside the cut selection. A
                                            // write-permission object in the same position is
                                            // neither recorded nor blocked.
                                            ErrorCut = true;

                                            Logger.Info("'cut' command applied to a part of import");

                                            CustomMessageBox f2 = new(Strings.CUT_SELECTION_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false, null, null);
                                            f2.ShowDialog();
                                            f2.Dispose();
                                            return false;
                                        }
                                    }
                                }
                            }
                        }

                    }

                    // Reached when no object refused the cut. The cut phase never reports success;
                    // the recorded objects are acted on by the paste call.
                    return false;
                }

            }
            else
            {
                // Resets the toggle so the call after this one starts a new cut.
                FirstCut = false;

                // The cut was refused earlier, so the paste is rolled back and recorded state is
                // discarded. An Undo failure is only logged, and false is returned either way.
                if (ErrorCut == true)
                {
                    ErrorCut = false;

                    originalObjects = new List<CutObj>();

                    Original = OriginalValue.None;

                    try
                    {
                        (sheet as Excel.Worksheet).Application.Undo();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("-------------> Error during UNDO", ex);
                    }
                    return false;
                }

                lock (SSSObj.SSSObjListLocker)
                {
                    foreach (SSSObj o in list)
                    {
                        //Lock-Sharing exposures check
                        if (o.is_form && o.getPermission() == ViewPermissionType.Write)
                        {
                            // For a write-permission form that the paste touches, the intersection
                            // of its unlocked range with the target must contain every target
                            // cell. A paste that partly lands on locked cells, or spills outside
                            // the form, is therefore refused.
                            Range rf = o.GetRange();
                            if ((sheet as Excel.Worksheet).Application.Intersect(rf, target) != null)
                            {
                                Range ru = o.GetUnlockedRange();
                                Range ur = (sheet as Excel.Worksheet).Application.Intersect(ru, target);
                                if (ur == null || ur.Count != target.Count)
                                {
                                    Logger.Info("HandleCutPaste(). Range overlaps with an locked range during an editing");
                                    CustomMessageBox fr = new(Strings.MODIFY_LOCKED_FORM_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false, null, null);
                                    fr.ShowDialog();
                                    fr.Dispose();
                                    try
                                    {
                                        (sheet as Excel.Worksheet).Application.Undo();
                                    }
                                    catch
                                    (Exception ex)
                                    {
                                        Logger.Error("-------------> Error during UNDO", ex);
                                    }
                                    return false;
                                }
                            }
                        }
                        // Objects without Write permission block the paste: full-sheet ones
                        // unconditionally, partial ones only when they intersect the target.
                        if (o.getPermission() != ViewPermissionType.Write)
                        {
                            if (o.partialType == PartialType.FULL_SHEET && o.getPermission() != ViewPermissionType.Write)
                            {
                                Logger.Info("HandleCopyPaste(). FullSheet Receiver. Block");
                                CustomMessageBox f = new(Strings.MODIFY_IMPORTED_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false, null, null);
                                f.ShowDialog();
                                f.Dispose();
                                try
                                {
                                    (sheet as Excel.Worksheet).Application.Undo();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("-------------> Error during UNDO", ex);
                                }
                                return false;
                            }

                            if (o.partialType != PartialType.FULL_SHEET)
                            {
                                Range r = o.GetRange();
                                if ((sheet as Excel.Worksheet).Application.Intersect(r, target) != null)
                                {
                                    Logger.Info("Range overlaps with an existing import during a cut/paste");
                                    // Clearing the recorded cut here means a later paste cannot
                                    // move these objects.
                                    Original = OriginalValue.None;
                                    originalObjects = new List<CutObj>();
                                    CustomMessageBox f = new(Strings.MODIFY_IMPORTED_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false, null, null);
                                    f.ShowDialog();
                                    f.Dispose();
                                    try
                                    {
                                        (sheet as Excel.Worksheet).Application.Undo();
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error("-------------> Error during UNDO", ex);
                                    }
                                    return false;
                                }
                            }
                        }
                    }
                }

                // Recorded objects are moved only after every check has passed. For example,
                // offsets 2 and 2 with a paste at row 10, column 6 give firstRow 12 and firstCol
                // 8.
                foreach (CutObj cut in originalObjects)
                {
                    SSSObj o = cut.obj;

                    o.firstCol = target.Column + cut.diffColumns;
                    o.firstRow = target.Row + cut.diffRows;

                    // A paste onto another worksheet moves the object from the old sheet's list to
                    // the new one.
                    if (o.ws != target.Worksheet)
                    {
                        lock (SSSObj.SSSObjListLocker)
                        {
                            //Move SSSObj DELTA from one Worksheet to another
                            List<FileBlob> deltaCopy;
                            lock (Core.memoryDelta)
                            {
                                // The delta blobs are read by localId before the object leaves its
                                // list and are added back under the same localId after it joins
                                // the new one. An exception while reading yields an empty list.
                                try { Core.memoryDelta.TryGetValue(o.localId, out deltaCopy); } catch { deltaCopy = new List<FileBlob>(); }
                            }
                            SSSObj.DeleteSSSObjListInternal(o);
                            o.ws = target.Worksheet;
                            SSSObj.AddSSSObjListInternal(o);
                            lock (Core.memoryDelta) { Core.memoryDelta.Add(o.localId, deltaCopy); }
                        }
                    }
                }

                // Clears the record so the next cut starts empty.
                originalObjects = new List<CutObj>();
                Original = OriginalValue.None;
                return true;
            }
        }

        /// <summary>
        /// For each unlocked lock_sharing object that the target touches, asks RibbonUI.LockSharing
        /// to lock it. Objects already locked, or untouched, are skipped. Returns true when no lock
        /// attempt failed, including for an empty list.
        /// </summary>
        public static bool HandleLockSharing(object sheet, Range target, List<SSSObj> list)
        {
            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj o in list)
                {
                    if (o.type == ObjType.lock_sharing)
                    {
                        if (o.locked == false)
                        {
                            Range r = o.GetRange();
                            if ((sheet as Excel.Worksheet).Application.Intersect(r, target) != null)
                            {
                                RibbonUI.LockSharing(o, false);
                                // Success is judged by re-reading o.locked after the call. If it
                                // is still false, the user's edit is undone.
                                if (o.locked == false)
                                {
                                    Logger.Info("HandleLockSharing(). Exception in lockSharing");
                                    try { (sheet as Excel.Worksheet).Application.Undo(); } catch (Exception ex) { Logger.Error("-------------> Error during UNDO", ex); }
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks a copy-paste target with the same object rules as the paste phase of
        /// HandleCutPaste. It needs no earlier call and leaves the cut state untouched.
        /// </summary>
        public static bool HandleCopyPaste(object sheet, Range target, List<SSSObj> list)
        {
            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj o in list)
                {
                    //Lock-Sharing exposures check
                    if (o.is_form && o.getPermission() == ViewPermissionType.Write)
                    {
                        Range rf = o.GetRange();
                        Range rt = (sheet as Excel.Worksheet).Application.Intersect(rf, target);
                        if (rt != null)
                        {
                            Range ru = o.GetUnlockedRange();
                            Range ur = (sheet as Excel.Worksheet).Application.Intersect(ru, target);
                            // The count is compared with the form's own overlap rt, not the whole
                            // target. Cells pasted outside the form do not count, but every pasted
                            // cell inside it must be unlocked. For example, a 10-cell overlap
                            // containing only 8 unlocked cells is refused.
                            if (ur == null || ur.Count != rt.Count)
                            {
                                Logger.Info("HandleCopyPaste(). Range overlaps with an locked range during an editing");
                                CustomMessageBox f = new(Strings.MODIFY_LOCKED_FORM_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false, null, null);
                                f.ShowDialog();
                                f.Dispose();
                                try { (sheet as Excel.Worksheet).Application.Undo(); } catch (Exception ex) { Logger.Error("-------------> Error during UNDO", ex); }
                                return false;
                            }
                        }
                    }

                    // Objects without Write permission block the paste: full-sheet ones always,
                    // partial ones when they intersect the target.
                    if (o.getPermission() != ViewPermissionType.Write)
                    {
                        if (o.partialType == PartialType.FULL_SHEET && o.getPermission() != ViewPermissionType.Write)
                        {
                            Logger.Info("HandleCopyPaste(). FullSheet Receiver. Block");
                            CustomMessageBox f = new(Strings.MODIFY_IMPORTED_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false, null, null);
                            f.ShowDialog();
                            f.Dispose();
                            try { (sheet as Excel.Worksheet).Application.Undo(); } catch (Exception ex) { Logger.Error("-------------> Error during UNDO", ex); }
                            return false;
                        }

                        if (o.partialType != PartialType.FULL_SHEET)
                        {
                            Range r = o.GetRange();
                            if ((sheet as Excel.Worksheet).Application.Intersect(r, target) != null)
                            {
                                Logger.Info("Range overlaps with an existing import during a copy/paste");
                                CustomMessageBox f = new(Strings.MODIFY_IMPORTED_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap(), false, null, null);
                                f.ShowDialog();
                                f.Dispose();
                                try { (sheet as Excel.Worksheet).Application.Undo(); } catch (Exception ex) { Logger.Error("-------------> Error during UNDO", ex); }
                                return false;
                            }
                        }
                    }
                }
            }
            // True when no object conflicts with the target, including when the list is empty.
            return true;
        }
    }
}
