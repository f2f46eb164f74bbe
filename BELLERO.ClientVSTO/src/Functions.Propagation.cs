/*
 * Turns a set of edited cells into queued update records for every other editable tracked object
 * whose area they touch. Under the object-list lock, each object is handled in up to three ways. A
 * table that grew by exactly the edited rows gets a small delta record. A plain range or cell gets
 * one delta record per overlap with the edited cells. Otherwise, or when forced, the object is
 * re-read whole and its delta queue is replaced. Records go into Core.memoryDelta under the
 * object's localId, the object's hash and update state are refreshed, and automatic objects wake
 * Core's background thread.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;
using BELLERO.Client.Common;
using System.Reflection;

namespace BELLERO.ClientVSTO
{
    partial class Functions
    {

        /// <summary>
        /// Walks every tracked object once per call; dependentRange holds the edited areas,
        /// possibly on several sheets, and originalChange is the object the edit came from, which
        /// is not revisited. State it changes per object: needUpdate, deltaCount, hash,
        /// lastRowCount/lastColCount, forceFullAnyway and the object's list in Core.memoryDelta.
        /// </summary>
        private static void propagationChanges(List<Excel.Range> dependentRange, SSSObj originalChange)
        {
            try
            {
                // The whole pass, including every Excel read, runs under the object-list lock.
                // Core.memoryDelta is locked only inside it, so the lock order in this method is
                // list lock first, then memoryDelta.
                lock (SSSObj.SSSObjListLocker)
                {
                    foreach (SSSObj sobj in SSSObj.GetObjListInternal())
                    {
                        // Only objects with edit permission are refreshed; any others are left
                        // untouched by this pass.
                        if (sobj.getPermission() == ViewPermissionType.EditPermission)
                        {
                            // An object is identified by id together with view_server, so an
                            // object with the same id from another server is still refreshed.
                            if (sobj.id == originalChange.id && sobj.view_server == originalChange.view_server)
                            {
                                continue;
                            }

                            // exclude full refresh for medium-size tables 
                            if (sobj.is_table && sobj.needUpdate != NeedUpdate.FULL && sobj.deltaCount < 10)

                            {
                                // sobj.rows is the table's stored row count; compared with the row
                                // count of its current range, it shows how many rows the table has
                                // gained since it was last sent.
                                int lastRow = sobj.rows;
                                Excel.Range changedTableRange = sobj.GetRange(false);
                                bool isDeltaDone = false;
                                // isDeltaDone ends up reflecting the last edited area that
                                // overlapped the table: true if that area produced a delta, false
                                // if it forced a full update.
                                foreach (Excel.Range dependentCell in dependentRange)
                                {
                                    // Same-sheet is checked before Intersect, which only compares
                                    // ranges on one sheet. Intersect returns null when the areas
                                    // do not overlap, so edits outside the table are ignored.
                                    if (changedTableRange.Worksheet == dependentCell.Worksheet && dependentCell.Worksheet.Application.Intersect(changedTableRange, dependentCell) != null)
                                    {
                                        // A delta is sent only when the table's growth equals the
                                        // height of the edited block. Example: stored rows 5,
                                        // current range 7 rows, edited block 2 rows gives 7 - 5 ==
                                        // 2, so a delta is built; a 3-row edit would force a full
                                        // update instead.
                                        if ((changedTableRange.Rows.Count - lastRow) == dependentCell.Rows.Count)
                                        {

                                            // The block to send spans the edited rows and every
                                            // column of the table, from the table's first column
                                            // to its last, so the record holds complete table
                                            // rows.
                                            Excel.Range tableRangeToBeUpdated = sobj.ws.Range[sobj.ws.Cells[dependentCell.Row, changedTableRange.Column], sobj.ws.Cells[dependentCell.Row + dependentCell.Rows.Count - 1, changedTableRange.Column + changedTableRange.Columns.Count - 1]];
                                            object[,] cObjbValue;
                                            // A single-cell Range returns a scalar from Value2 and
                                            // Formula rather than an array, so this case builds
                                            // its own one-element matrix.
                                            if (tableRangeToBeUpdated.Rows.Count == 1 && tableRangeToBeUpdated.Columns.Count == 1)
                                            {
                                                // The matrix is created with lower bounds of 1 so it
                                                // is indexed like the 1-based arrays Excel returns
                                                // for multi-cell ranges, and _MatrixToData treats
                                                // both the same way.
                                                cObjbValue = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });
                                                // Cell and Row objects, and Range objects that
                                                // export formulas or carry edit permission, send
                                                // formulas rewritten by Parser. Every other object
                                                // sends plain values.
                                                if (sobj.type == ObjType.Cell || sobj.type == ObjType.Row || (sobj.type == ObjType.Range && sobj.exportFormula || (sobj.type == ObjType.Range && sobj.getPermission() == ViewPermissionType.EditPermission)))

                                                {
                                                    string strFormula = tableRangeToBeUpdated.Formula.ToString();
                                                    // The offsets are 1 - firstCol and 1 - firstRow; for
                                                    // an object starting at firstCol 3, firstRow 5 they
                                                    // are -2 and -4, the amounts that carry its top-left
                                                    // cell to A1. The sheet name and the address are
                                                    // passed along with them.
                                                    cObjbValue[1, 1] = Parser.ShiftFormula(strFormula, (sobj.firstCol - 1) * -1, (sobj.firstRow - 1) * -1, sobj.ws.Name, tableRangeToBeUpdated.get_AddressLocal(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing));
                                                }
                                                else
                                                {
                                                    if ((Core.IsXLCVErr(changedTableRange.Value2)))
                                                    {
                                                        cObjbValue[1, 1] = Core.getXLCVErr(tableRangeToBeUpdated.Value2);
                                                    }
                                                    else
                                                    {
                                                        // Cells holding an Excel error are replaced with
                                                        // Core.getXLCVErr's form of that error before
                                                        // serialization, as in every value path below.
                                                        cObjbValue[1, 1] = tableRangeToBeUpdated.Value2;
                                                        if (Core.IsXLCVErr(cObjbValue[1, 1]))
                                                        {
                                                            cObjbValue[1, 1] = Core.getXLCVErr(cObjbValue[1, 1]);
                                                        }
                                                    }
                                                }

                                            }
                                            else
                                            {
                                                if (sobj.type == ObjType.Cell || sobj.type == ObjType.Row || (sobj.type == ObjType.Range && sobj.exportFormula || (sobj.type == ObjType.Range && sobj.getPermission() == ViewPermissionType.EditPermission)))
                                                {

                                                    // Formula and Value2 are read as two parallel arrays
                                                    // of the same shape, and Parser.ShiftMatrix merges
                                                    // them into one matrix using the same offsets as the
                                                    // single-cell case.
                                                    object[,] arrayFormulaColumn = (object[,])tableRangeToBeUpdated.Formula;
                                                    object[,] arrayValueColumn = (object[,])tableRangeToBeUpdated.Value2;
                                                    cObjbValue = Parser.ShiftMatrix(arrayFormulaColumn, arrayValueColumn, (sobj.firstCol - 1) * -1, (sobj.firstRow - 1) * -1, tableRangeToBeUpdated.get_AddressLocal(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing), sobj.ws.Name);
                                                }
                                                else
                                                {
                                                    cObjbValue = (object[,])tableRangeToBeUpdated.Value2;
                                                    // The loops run from 1 to GetLength inclusive
                                                    // because the arrays from Excel are 1-based.
                                                    for (int i = 1; i <= cObjbValue.GetLength(0); i++)
                                                    {
                                                        for (int j = 1; j <= cObjbValue.GetLength(1); j++)
                                                        {
                                                            if ((Core.IsXLCVErr(cObjbValue[i, j])))
                                                            {
                                                                cObjbValue[i, j] = Core.getXLCVErr(cObjbValue[i, j]);
                                                            }
                                                        }
                                                    }
                                                }
                                            }


                                            // The record text is a column offset, a row offset and
                                            // the serialized block, separated by the U+001C
                                            // control character; the same layout is used for
                                            // non-table deltas below.
                                            string data = _MatrixToData(cObjbValue);
                                            StringBuilder sb = new StringBuilder();
                                            // For a table the column offset is 0 and the row
                                            // offset is the stored row count. With the example
                                            // above the header is 0, then 5, then the two new
                                            // rows.
                                            sb.Append(0);
                                            sb.Append('\u001C');
                                            sb.Append(lastRow);
                                            sb.Append('\u001C');
                                            sb.Append(data);


                                            // The record is UTF-8 encoded, then Base64-encoded, so
                                            // the separators and any cell text pass through as
                                            // plain ASCII.
                                            string base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));

                                            List<FileBlob> output = null;
                                            // Each object has its own list of pending blobs in
                                            // Core.memoryDelta, keyed by localId. The blob is
                                            // appended, so deltas from several edits pile up in
                                            // order until they are consumed.
                                            lock (Core.memoryDelta)
                                            {
                                                if (!(Core.memoryDelta.TryGetValue(sobj.localId, out output)))
                                                {
                                                    Logger.Error("memoryDelta.TryGetValue not found for localId= " + sobj.localId);
                                                }

                                                // Delta records are tagged CELLO; the full-refresh
                                                // path below uses NORMAL for a whole-object
                                                // snapshot.
                                                output.Add(new FileBlob(null, 0, base64String, FileType.CELLO));
                                                sobj.needUpdate = NeedUpdate.DELTA;
                                            }
                                            // deltaCount grows with each delta, and once it
                                            // reaches 10 the table path is no longer taken for
                                            // this object.
                                            sobj.deltaCount++;
                                            isDeltaDone = true;
                                        }
                                        else
                                        {
                                            // Any mismatch marks the object for a full refresh and
                                            // stops scanning the remaining edited areas. Control
                                            // then falls through to the full-update section
                                            // further down, because needUpdate is now FULL.
                                            isDeltaDone = false;
                                            sobj.needUpdate = NeedUpdate.FULL;
                                            break;
                                        }
                                    }

                                }

                                // After at least one delta, the whole table is re-read so the
                                // stored hash matches the table's current content rather than only
                                // the changed rows.
                                if (isDeltaDone)
                                {
                                    object[,] cbTableObjValue;

                                    if  (changedTableRange.Rows.Count == 1 && changedTableRange.Columns.Count == 1)
                                    {
                                        cbTableObjValue = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });
                                        if (sobj.type == ObjType.Cell || sobj.type == ObjType.Row || (sobj.type == ObjType.Range && sobj.exportFormula || (sobj.type == ObjType.Range && sobj.getPermission() == ViewPermissionType.EditPermission)))
                                        {

                                            string strFormula = changedTableRange.Formula.ToString();
                                            cbTableObjValue[1, 1] = Parser.ShiftFormula(strFormula, (sobj.firstCol - 1) * -1, (sobj.firstRow - 1) * -1, sobj.ws.Name, changedTableRange.get_AddressLocal(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing));

                                        }
                                        else
                                        {
                                            if ((Core.IsXLCVErr(changedTableRange.Value2)))
                                            {
                                                cbTableObjValue[1, 1] = Core.getXLCVErr(changedTableRange.Value2);
                                            }
                                            else
                                            {
                                                cbTableObjValue[1, 1] = changedTableRange.Value2;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (sobj.type == ObjType.Cell || sobj.type == ObjType.Row || (sobj.type == ObjType.Range && sobj.exportFormula || (sobj.type == ObjType.Range && sobj.getPermission() == ViewPermissionType.EditPermission)))
                                        {

                                            object[,] arrayFormulaColumn = (object[,])changedTableRange.Formula;
                                            object[,] arrayValueColumn = (object[,])changedTableRange.Value2;
                                            cbTableObjValue = Parser.ShiftMatrix(arrayFormulaColumn, arrayValueColumn, (sobj.firstCol - 1) * -1, (sobj.firstRow - 1) * -1, changedTableRange.get_AddressLocal(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing), sobj.ws.Name);
                                        }
                                        else
                                        {
                                            cbTableObjValue = (object[,])changedTableRange.Value2;
                                            for (int i = 1; i <= cbTableObjValue.GetLength(0); i++)
                                            {
                                                for (int j = 1; j <= cbTableObjValue.GetLength(1); j++)
                                                {
                                                    if ((Core.IsXLCVErr(cbTableObjValue[i, j])))
                                                    {
                                                        cbTableObjValue[i, j] = Core.getXLCVErr(cbTableObjValue[i, j]);
                                                    }
                                                }
                                            }
                                        }
                                         
                                    }

                                    // This hash is what the full-update path later compares
                                    // against, so a full refresh with identical content queues
                                    // nothing.
                                    string md5Table = CommonUtil.getMd5Hash(_MatrixToData(cbTableObjValue));
                                    sobj.hash = md5Table;


                                    // Only automatic objects wake the background thread; others
                                    // keep their queued records until something else triggers
                                    // sending.
                                    if (sobj.isAutomatic)
                                    {
                                        Core.TriggerBackgroundThread();
                                    }
                                    // A table that took a delta skips both later sections. A table
                                    // that took no delta continues, and the full section below
                                    // runs only if needUpdate is FULL, deltaCount has reached 10
                                    // or forceFullAnyway is set.
                                    continue;
                                }

                            }



                            // This range is shared by the delta section and the full section
                            // below, and it may be widened to the used area of the sheet.
                            Excel.Range range = sobj.GetRange(false);


                            // Only non-table objects that are not forced and not already marked
                            // FULL try per-overlap deltas.
                            if (!sobj.forceFullAnyway && !sobj.is_table && sobj.needUpdate != NeedUpdate.FULL)
                            {
                                {
                                    // Cell objects ignore the 10-delta limit, so they keep sending
                                    // deltas however many have been queued.
                                    if (sobj.deltaCount < 10 || sobj.type == ObjType.Cell)
                                    {
                                        foreach (Excel.Range dependentCell in dependentRange)
                                        {
                                            if (range.Worksheet == dependentCell.Worksheet)
                                            {
                                                // The delta covers only the overlap, not the whole
                                                // edited area, so edits that extend beyond the
                                                // object send just the part inside it.
                                                Excel.Range rangeIntersection = dependentCell.Worksheet.Application.Intersect(range, dependentCell);

                                                if (rangeIntersection != null)
                                                {
                                                    object[,] cobjValue;

                                                    // A one-cell overlap again needs a hand-built
                                                    // 1-based matrix because Value2 and Formula return
                                                    // scalars there.
                                                    if (rangeIntersection.Rows.Count == 1 && rangeIntersection.Columns.Count == 1)
                                                    {
                                                        cobjValue = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });
                                                        if (sobj.type == ObjType.Cell || sobj.type == ObjType.Row || (sobj.type == ObjType.Range && sobj.exportFormula || (sobj.type == ObjType.Range && sobj.getPermission() == ViewPermissionType.EditPermission)))

                                                        {
                                                            string strFormula = rangeIntersection.Formula.ToString();
                                                            // The address passed here is that of the whole
                                                            // object range, not of the overlap, matching the
                                                            // multi-cell call below.
                                                            cobjValue[1, 1] = Parser.ShiftFormula(strFormula, (sobj.firstCol - 1) * -1, (sobj.firstRow - 1) * -1, sobj.ws.Name, range.get_AddressLocal(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing));

                                                        }
                                                        else
                                                        {
                                                            if ((Core.IsXLCVErr(rangeIntersection.Value2)))
                                                            {
                                                                cobjValue[1, 1] = Core.getXLCVErr(rangeIntersection.Value2);
                                                            }
                                                            else
                                                            {
                                                                cobjValue[1, 1] = rangeIntersection.Value2;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (sobj.type == ObjType.Cell || sobj.type == ObjType.Row || (sobj.type == ObjType.Range && sobj.exportFormula || (sobj.type == ObjType.Range && sobj.getPermission() == ViewPermissionType.EditPermission)))

                                                        {

                                                            object[,] arrayFormulaColumn = (object[,])rangeIntersection.Formula;
                                                            object[,] arrayValueColumn = (object[,])rangeIntersection.Value2;
                                                            cobjValue = Parser.ShiftMatrix(arrayFormulaColumn, arrayValueColumn, (sobj.firstCol - 1) * -1, (sobj.firstRow - 1) * -1, range.get_AddressLocal(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing), sobj.ws.Name);
                                                        }
                                                        else
                                                        {
                                                            cobjValue = (object[,])rangeIntersection.Value2;
                                                            for (int i = 1; i <= cobjValue.GetLength(0); i++)
                                                            {
                                                                for (int j = 1; j <= cobjValue.GetLength(1); j++)
                                                                {
                                                                    if ((Core.IsXLCVErr(cobjValue[i, j])))
                                                                    {
                                                                        cobjValue[i, j] = Core.getXLCVErr(cobjValue[i, j]);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // The offsets place the overlap inside the object.
                                                    // Example: object starting at column 2, row 3 and
                                                    // overlap starting at C5 (column 3, row 5) gives 1
                                                    // and 2, so the header is 1, then 2, then the data.
                                                    string data = _MatrixToData(cobjValue);
                                                    int relColStart = rangeIntersection.Column - sobj.firstCol;
                                                    int relRowStart = rangeIntersection.Row - sobj.firstRow;

                                                    StringBuilder sb = new StringBuilder();
                                                    sb.Append(relColStart);
                                                    sb.Append('\u001C');
                                                    sb.Append(relRowStart);
                                                    sb.Append('\u001C');
                                                    sb.Append(data);

                                                    // This uses the same UTF-8 then Base64 encoding as
                                                    // the table record, and the result is queued as
                                                    // CELLO.
                                                    string base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
                                                    List<FileBlob> output = null;
                                                    lock (Core.memoryDelta)
                                                    {
                                                        if (!(Core.memoryDelta.TryGetValue(sobj.localId, out output)))
                                                        {
                                                            Logger.Error("memoryDelta.TryGetValue not found for localId= " + sobj.localId);
                                                        }
                                                        // The record is queued and the DELTA state set
                                                        // inside the same lock used when reading the queue,
                                                        // keeping them consistent for whatever consumes it.
                                                        FileBlob temp = new FileBlob(null, 0, base64String, FileType.CELLO);
                                                        output.Add(temp);
                                                        sobj.needUpdate = NeedUpdate.DELTA;
                                                    }
                                                    // Each overlapping edited area adds one delta and
                                                    // raises deltaCount by 1. A non-Cell object at 9
                                                    // reaches 10 here and is sent in full in the section
                                                    // below during this same call.
                                                    sobj.deltaCount++;


                                                    // A range covering the whole sheet is narrowed to A1
                                                    // through the used area so the hash is computed over
                                                    // real data. The narrowed range stays in use for
                                                    // later edited areas and for the full section.
                                                    if(RibbonUI.IsFullSheet(range))
                                                    {
                                                        range = sobj.ws.Range[sobj.ws.Cells[1, 1], sobj.ws.UsedRange];

                                                        sobj.lastRowCount = range.Rows.Count;
                                                        sobj.lastColCount = range.Columns.Count;
                                                    }
                                                    // The whole object is re-read after each delta so
                                                    // its stored hash always describes the current
                                                    // content; the formula and value rules are the same
                                                    // as for the delta.
                                                    object[,] cobjValueFULLUPDATE;
                                                    if (range.Rows.Count == 1 && range.Columns.Count == 1)
                                                    {

                                                        cobjValueFULLUPDATE = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });

                                                        if (sobj.type == ObjType.Cell || sobj.type == ObjType.Row || (sobj.type == ObjType.Range && sobj.exportFormula || (sobj.type == ObjType.Range && sobj.getPermission() == ViewPermissionType.EditPermission)))
                                                        {

                                                            string strFormula = range.Formula.ToString();
                                                            cobjValueFULLUPDATE[1, 1] = Parser.ShiftFormula(strFormula, (sobj.firstCol - 1) * -1, (sobj.firstRow - 1) * -1, sobj.ws.Name, range.get_AddressLocal(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing));


                                                        }
                                                        else
                                                        {
                                                            if ((Core.IsXLCVErr(range.Value2)))
                                                            {
                                                                cobjValueFULLUPDATE[1, 1] = Core.getXLCVErr(range.Value2);
                                                            }
                                                            else
                                                            {

                                                                cobjValueFULLUPDATE[1, 1] = range.Value2;
                                                            }
                                                        }

                                                    }
                                                    else
                                                    {
                                                        if (sobj.type == ObjType.Cell || sobj.type == ObjType.Row || (sobj.type == ObjType.Range && sobj.exportFormula || (sobj.type == ObjType.Range && sobj.getPermission() == ViewPermissionType.EditPermission)))
                                                        {

                                                            object[,] arrayFormulaColumn = (object[,])range.Formula;
                                                            object[,] arrayValueColumn = (object[,])range.Value2;
                                                            cobjValueFULLUPDATE = Parser.ShiftMatrix(arrayFormulaColumn, arrayValueColumn, (sobj.firstCol - 1) * -1, (sobj.firstRow - 1) * -1, range.get_AddressLocal(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing), sobj.ws.Name);
                                                        }
                                                        else
                                                        {

                                                            cobjValueFULLUPDATE = (object[,])range.Value2;
                                                            for (int i = 1; i <= cobjValueFULLUPDATE.GetLength(0); i++)
                                                            {
                                                                for (int j = 1; j <= cobjValueFULLUPDATE.GetLength(1); j++)
                                                                {
                                                                    if ((Core.IsXLCVErr(cobjValueFULLUPDATE[i, j])))
                                                                    {
                                                                        cobjValueFULLUPDATE[i, j] = Core.getXLCVErr(cobjValueFULLUPDATE[i, j]);
                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }
                                                    // The new hash is stored without queueing anything,
                                                    // since the delta itself has already been queued.
                                                    string md5 = CommonUtil.getMd5Hash(_MatrixToData(cobjValueFULLUPDATE));

                                                    sobj.hash = md5;


                                                    // Automatic objects wake the background thread after
                                                    // each delta.
                                                    if (sobj.isAutomatic)
                                                    {
                                                        Core.TriggerBackgroundThread();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }





                            // && binds tighter than ||, so forceFullAnyway alone triggers this
                            // section. Otherwise a non-Cell object or any table needs needUpdate
                            // FULL or at least 10 deltas. A non-table Cell object reaches it only
                            // when forced.
                            if ((sobj.type != ObjType.Cell || sobj.is_table) && (sobj.needUpdate == NeedUpdate.FULL || sobj.deltaCount >= 10) || sobj.forceFullAnyway)
                            {

                                // The full sheet is narrowed to A1 through the used area here too,
                                // in case the delta section did not already do it.
                                if (RibbonUI.IsFullSheet(range))
                                {
                                    range = sobj.ws.Range[sobj.ws.Cells[1, 1], sobj.ws.UsedRange];
                                }

                                object[,] cObjValue;

                                if (range.Rows.Count == 1 && range.Columns.Count == 1)
                                {

                                    cObjValue = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });
                                    if (sobj.type == ObjType.Cell || sobj.type == ObjType.Row || (sobj.type == ObjType.Range && sobj.exportFormula || (sobj.type == ObjType.Range && sobj.getPermission() == ViewPermissionType.EditPermission)))
                                    {

                                        string strFormula = range.Formula.ToString();
                                        cObjValue[1, 1] = Parser.ShiftFormula(strFormula, (sobj.firstCol - 1) * -1, (sobj.firstRow - 1) * -1, sobj.ws.Name, range.get_AddressLocal(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing));

                                    }
                                    else
                                    {
                                        if ((Core.IsXLCVErr(range.Value2)))
                                        {
                                            cObjValue[1, 1] = Core.getXLCVErr(range.Value2);
                                        }
                                        else
                                        {
                                            cObjValue[1, 1] = range.Value2;
                                        }
                                    }

                                }
                                else
                                {
                                    if (sobj.type == ObjType.Cell || sobj.type == ObjType.Row || (sobj.type == ObjType.Range && sobj.exportFormula || (sobj.type == ObjType.Range && sobj.getPermission() == ViewPermissionType.EditPermission)))
                                    {
                                        object[,] arrayFormulaColumn = (object[,])range.Formula;
                                        object[,] arrayValueColumn = (object[,])range.Value2;
                                        cObjValue = Parser.ShiftMatrix(arrayFormulaColumn, arrayValueColumn, (sobj.firstCol - 1) * -1, (sobj.firstRow - 1) * -1, range.get_AddressLocal(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing), sobj.ws.Name);
                                    }
                                    else
                                    {
                                        cObjValue = (object[,])range.Value2;
                                        for (int i = 1; i <= cObjValue.GetLength(0); i++)
                                        {
                                            for (int j = 1; j <= cObjValue.GetLength(1); j++)
                                            {
                                                if ((Core.IsXLCVErr(cObjValue[i, j])))
                                                {
                                                    cObjValue[i, j] = Core.getXLCVErr(cObjValue[i, j]);
                                                }

                                            }
                                        }
                                    }
                                }

                                // The stored dimensions come from the matrix actually read, after
                                // any narrowing of a full-sheet range.
                                sobj.lastRowCount = cObjValue.GetLength(0);
                                sobj.lastColCount = cObjValue.GetLength(1);

                                string data = _MatrixToData(cObjValue);
                                string md5 = CommonUtil.getMd5Hash(data);
                                // Content whose hash matches the last one sent queues nothing and
                                // leaves needUpdate and deltaCount as they are, so an object
                                // marked FULL comes back to this section on the next call.
                                if (sobj.hash != md5)
                                {
                                    // Resetting deltaCount to 1 re-opens the delta paths for later
                                    // edits.
                                    sobj.deltaCount = 1;
                                    sobj.hash = md5;
                                    List<FileBlob> output = null;
                                    lock (Core.memoryDelta)
                                    {
                                        if (!(Core.memoryDelta.TryGetValue(sobj.localId, out output)))
                                        {
                                            Logger.Error("memoryDelta.TryGetValue not found for localId= " + sobj.localId);
                                        }
                                        // With deltaCount just set to 1, a non-Cell object
                                        // normally takes the DELTA branch here; Cell objects are
                                        // set to DELTA directly.
                                        if (sobj.type != ObjType.Cell)
                                        {
                                            if (sobj.deltaCount < 10)
                                            {
                                                sobj.needUpdate = NeedUpdate.DELTA;
                                            }
                                            else
                                            {
                                                sobj.needUpdate = NeedUpdate.FULL;
                                            }
                                        }
                                        else
                                        {
                                            sobj.needUpdate = NeedUpdate.DELTA;
                                        }
                                        // Clearing the list drops every pending CELLO delta,
                                        // because the NORMAL blob that replaces them holds the
                                        // whole object. It is the serialized data alone,
                                        // Base64-encoded, with no offset header.
                                        output.Clear();
                                        string base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(data));
                                        FileBlob temp = new FileBlob(null, 0, base64String, FileType.NORMAL);
                                        output.Add(temp);
                                    }

                                    if (sobj.isAutomatic)
                                    {
                                        Core.TriggerBackgroundThread();
                                    }
                                }

                                // The force flag is cleared whether or not the content changed, so
                                // a forced refresh happens once per request.
                                sobj.forceFullAnyway = false;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the pass for all remaining objects and is only logged; the
                // lock statements release both locks on the way out.
                Logger.Error("Error in propagationChanges", e);
            }
        }
    }
}
