/*
 * Decides whether a user's edit or structural change on a worksheet may stand, given the linked
 * ranges tracked for that sheet, and keeps those ranges' start positions in step when rows or
 * columns move. EditProtect runs two passes. The first pass is taken under SSSObj.SSSObjListLocker
 * and only reads the objects. It rejects edits that touch versioned ranges, locked cells of
 * writable forms or read-only ranges, and edits that would push rows or columns through part of a
 * read-only range. The second pass runs for structural actions only: it checks sheet limits for
 * each selected area, then moves firstRow or firstCol of the affected objects. Every rejection
 * shows a modal error, asks Excel to undo the change and returns false; true means the edit is
 * kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Office.Interop.Excel;

using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{

    partial class Functions
    {
        /// <summary>
        /// Returns true when the edit stays and false after it has been undone. sheet is cast to
        /// Worksheet on every use. action is a label looked up in excelLanguageActions, so a label
        /// missing from that map skips every action-specific check and only the plain overlap
        /// checks apply. Every read or write of list in this method happens while
        /// SSSObj.SSSObjListLocker is held.
        /// </summary>
        public static bool EditProtect(object sheet, Range target, string action, List<SSSObj> list)
        {

            // This pass changes no object and returns at the first object that blocks the edit, so
            // later objects are not checked; returning from inside the lock statement still
            // releases the lock.
            lock (SSSObj.SSSObjListLocker)
            {

                foreach (SSSObj obj in list)
                {

                    // esposizione in versioning ne in scrittura
                     if (obj.isVersioning)
                     {
                             // A versioned range may not change at all: any overlap with the
                             // target rejects the edit, whatever the action and whatever the
                             // object's type, before the type-specific checks run.
                             Range outRange = obj.GetRange();
                             if (((Worksheet)sheet).Application.Intersect(outRange, target) != null)
                             {
                                 Logger.Info("EditProtect(). isVersioning = true");
                                 // The message box is modal, so Undo runs only after the user
                                 // closes it; every rejection below repeats this same sequence of
                                 // show, dispose, undo and return false.
                                 CustomMessageBox msg = new CustomMessageBox(Strings.VERSIONING_WRITE_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                 msg.ShowDialog();
                                 msg.Dispose();
                                 try
                                 {
                                     ((Worksheet)sheet).Application.Undo();
                                 }
                                 catch (Exception ex)
                                 {
                                     // A failing Undo is only logged; the method still returns
                                     // false, so the caller treats the edit as refused even if the
                                     // sheet kept it.
                                     Logger.Error("-------------> Error during UNDO", ex);
                                 }
                                 return false;

                             }
                     }

                     // Only Table, Range and DataSet objects get further checks; Exposition,
                     // WebForm and WorkBook objects pass, and an unknown type is logged but does
                     // not block.
                     switch (obj.type)
                    {
                        case BELLERO.Client.Common.ObjType.Table:
                        case BELLERO.Client.Common.ObjType.Range:
                        // The kind ListForm gives a view it imports.
                        case BELLERO.Client.Common.ObjType.DataSet:

                            // form con e senza esposizione in scrittura
                            if (obj.is_form && obj.getPermission() == BELLERO.Client.Common.ViewPermissionType.RW)
                            {
                                // For a writable form, an edit that reaches into the form's range
                                // is allowed only when every touched cell inside it is also one of
                                // the form's unlocked cells.
                                Range outRange = obj.GetRange();
                                Range outIntersection = ((Worksheet)sheet).Application.Intersect(outRange, target);
                                if (outIntersection != null)
                                {
                                    // GetUnlockedRange supplies the cells users may edit; a null
                                    // intersection means none of the touched cells is editable.
                                    Range lockedInRange = obj.GetUnlockedRange();
                                    Range inter = ((Worksheet)sheet).Application.Intersect(lockedInRange, target);
                                    // Comparing counts catches partial overlap: if the target
                                    // touches 4 cells of the form and 3 of them are unlocked,
                                    // inter has 3 cells against 4, so the edit is rejected.
                                    if (inter == null || inter.Count != outIntersection.Count)
                                    {
                                        Logger.Info("EditProtect(). Range overlaps with an locked range during an editing");
                                        CustomMessageBox msg = new CustomMessageBox(Strings.MODIFY_LOCKED_FORM_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                        msg.ShowDialog();
                                        msg.Dispose();
                                        try
                                        {
                                            ((Worksheet)sheet).Application.Undo();
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.Error("-------------> Error during UNDO", ex);
                                        }


                                        return false;
                                    }
                                }


                            }

                            // export/import né esposizioni in scrittura
                            if (obj.getPermission() == BELLERO.Client.Common.ViewPermissionType.RW)
                            {
                                // Any writable object, form or not, stops here, so the checks that
                                // follow apply only to objects without RW permission.
                                break;
                            }

                            // A non-writable object that spans the full sheet blocks every edit on
                            // the sheet, wherever the target lies.
                            if (obj.partialType == PartialType.FULL_SHEET)
                            { // blocco se non è stato prima
                                Logger.Info("EditProtect(). FullSheet on Receiver. Block");
                                CustomMessageBox msg = new CustomMessageBox(Strings.MODIFY_IMPORTED_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                msg.ShowDialog();
                                msg.Dispose();
                                try
                                {
                                    ((Worksheet)sheet).Application.Undo();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("-------------> Error during UNDO", ex);
                                }

                                return false;
                            }
                            // inRange is the object's own range; it is reused by the overlap test
                            // and by both band tests below.
                            Range inRange = obj.GetRange();

                            // An overlap is refused unless the action is an insert-cells whose
                            // target is whole rows starting at or above the range's first row, or
                            // whole columns starting at or left of its first column. Example: the
                            // target is all of rows 8 to 12 and inRange starts at row 10; 10 >= 8
                            // and the target width equals the column limit, so the insert is let
                            // through and the range is moved later by the second pass.
                            if (((Worksheet)sheet).Application.Intersect(inRange, target) != null)
                            {

                                // se intersezione tra target e range di import non è null allora cella toccata fa parte di tabella e la blocco 

                                if (excelLanguageActions.ContainsKey(action) && excelLanguageActions[action] == ExcelAction.INSERT_CELLS &&
                                  (inRange.Row >= target.Row && target.Columns.Count == ExcelLimits.COLUMN_MAX_NUMBER || // righe inserite, se il target(??) è delle dimensioni di un intero foglio non è una selezione
                                   inRange.Column >= target.Column && target.Rows.Count == ExcelLimits.ROW_MAX_NUMBER))   // colonne inserite
                                {
                                    // The exception is only logged; the band checks below still
                                    // run for this object.
                                    Logger.Info("EditProtect(). Skip protection");
                                }
                                else
                                {
                                    // sto interferendo
                                    Logger.Info("EditProtect(). Range overlaps with an existing outgoing range during an editing");
                                    CustomMessageBox msg = new CustomMessageBox(Strings.MODIFY_IMPORTED_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                    msg.ShowDialog();
                                    msg.Dispose();
                                    try
                                    {
                                        ((Worksheet)sheet).Application.Undo();
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error("-------------> Error during UNDO", ex);
                                    }

                                    return false;
                                }
                            }

                            // interferenza di direzione. Attenzione viene eseguita anche per tutti i casi out di intersezione                            
                            Range direction = null;
                            // filtro di interferenza da verificare la prima volta assieme al filtro su di intersezione
                            // le altre volte sono esclusive, assieme all'if else precedente

                            // estendo la ricerca alla direzione


                            if (excelLanguageActions.ContainsKey(action) && (
                                 (excelLanguageActions[action] == ExcelAction.DELETE_ROW ||   // righe cancellate
                                 excelLanguageActions[action] == ExcelAction.ADD_TABLE_ROW || // aggiunta riga tra celle dove si trova la tabella
                                 excelLanguageActions[action] == ExcelAction.INSERT_ROWS)    // righe inserite

                                 ))
                            {
                                // When the target lies in an Excel table, the band is measured
                                // from the whole table; outside a table, reading ListObject.Range
                                // fails and the catch falls back to the target itself.
                                Range temp = null;
                                try
                                {
                                    temp = target.ListObject.Range;
                                }
                                catch
                                {
                                    temp = target;
                                }
                                // The band runs from the row just under temp down to the last
                                // sheet row, across temp's columns; temp = B5:D6 gives the band
                                // from B7 to column D of the last row.
                                direction = ((Worksheet)sheet).Range[((Worksheet)sheet).Cells[temp.Row + temp.Rows.Count, temp.Column], ((Worksheet)sheet).Cells[ExcelLimits.ROW_MAX_NUMBER, temp.Column + temp.Columns.Count - 1]];

                                Range intersection = ((Worksheet)sheet).Application.Intersect(inRange, direction);
                                // A read-only range lying wholly inside the band simply moves with
                                // the rows and is accepted; a range only partly inside it is
                                // refused. Example with band B7:D…: inRange C10:E12 has 9 cells,
                                // only 6 of them fall in the band, so the edit is refused, while
                                // B10:C12 gives 6 of 6 and passes.
                                if (intersection != null && intersection.Count != inRange.Count)
                                {
                                    Logger.Info("EditProtect(). Range overlaps with an existing outgoing range during an editing");
                                    CustomMessageBox msg = new CustomMessageBox(Strings.MODIFY_IMPORTED_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                    msg.ShowDialog();
                                    msg.Dispose();
                                    try
                                    {
                                        ((Worksheet)sheet).Application.Undo();
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error("-------------> Error during UNDO", ex);
                                    }

                                    return false;
                                }

                            }

                            if (excelLanguageActions.ContainsKey(action) && (
                                 excelLanguageActions[action] == ExcelAction.DELETE_COLUMN || // colonna cancellata
                                 excelLanguageActions[action] == ExcelAction.ADD_TABLE_COLUMN || // aggiunta colonna tra celle dell'ultima riga e la colonna in cui si trova la tabella
                                 excelLanguageActions[action] == ExcelAction.INSERT_COLUMNS)    // colonne inserite

                                 )
                            {
                                Range temp = null;
                                try
                                {
                                    // Same table-or-target choice as for rows.
                                    temp = target.ListObject.Range;
                                }
                                catch
                                {
                                    temp = target;
                                }

                                // The band to the right runs from the column after temp to the
                                // last column, over temp's rows; temp = B5:D6 gives E5 to the last
                                // column of row 6.
                                direction = ((Worksheet)sheet).Range[((Worksheet)sheet).Cells[temp.Row, temp.Column + temp.Columns.Count], ((Worksheet)sheet).Cells[temp.Row + temp.Rows.Count - 1, ExcelLimits.COLUMN_MAX_NUMBER]];

                                Range intersection = ((Worksheet)sheet).Application.Intersect(inRange, direction);
                                // The same whole-or-partial rule applies as for rows: a read-only
                                // range lying only partly in the right-hand band is refused.
                                if (intersection != null && intersection.Count != inRange.Count)
                                {
                                    Logger.Info("EditProtect(). Range overlaps with an existing outgoing range during an editing");
                                    CustomMessageBox msg = new CustomMessageBox(Strings.MODIFY_IMPORTED_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                    msg.ShowDialog();
                                    msg.Dispose();
                                    try
                                    {
                                        ((Worksheet)sheet).Application.Undo();
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error("-------------> Error during UNDO", ex);
                                    }

                                    return false;
                                }

                            }

                            // Reached when no check rejected the edit for this object; the loop
                            // goes on to the next object.
                            break;
                        case BELLERO.Client.Common.ObjType.Exposition:
                            break;
                        case BELLERO.Client.Common.ObjType.WebForm:
                            break;
                        case BELLERO.Client.Common.ObjType.WorkBook:
                            break;
                        default:
                            // An unknown type is logged only and never blocks the edit.
                            Logger.Error("EditProtect(): unsupported");
                            break;
                    }
                }
            }
            // questo ciclo è separato perché va fatto per ogni target preso in considerazione
            if (excelLanguageActions.ContainsKey(action) && (
                  excelLanguageActions[action] == ExcelAction.INSERT_CELLS ||
                  excelLanguageActions[action] == ExcelAction.DELETE ||    // righe o colonne cancellate
                 excelLanguageActions[action] == ExcelAction.DELETE_ROW ||   // righe cancellate
                 excelLanguageActions[action] == ExcelAction.ADD_TABLE_ROW || // aggiunta riga tra celle dell'ultima colonna e la riga in cui si trova la tabella
                 excelLanguageActions[action] == ExcelAction.INSERT_ROWS ||   // righe inserite
                 excelLanguageActions[action] == ExcelAction.DELETE_COLUMN || // colonna cancellata
                 excelLanguageActions[action] == ExcelAction.ADD_TABLE_COLUMN || // aggiunta colonna tra celle dell'ultima riga e la colonna in cui si trova la tabella
                 excelLanguageActions[action] == ExcelAction.INSERT_COLUMNS) // colonne inserite
                 )
            {

                // Each area of a multi-area selection is handled on its own with its own size, so
                // an object can be moved once for each area that reaches it.
                foreach (Range area in target.Areas)
                {
                    // rows and columns give the area's size. A count equal to the sheet limit
                    // means whole columns are selected (rows at the limit) or whole rows are
                    // selected (columns at the limit). That same size is the amount objects are
                    // moved by.
                    int rows = area.Rows.Count;
                    int columns = area.Columns.Count;

                    Range direction;
                    // This branch takes whole-row or whole-column selections and the dedicated row
                    // and column actions. INSERT_CELLS and DELETE on a partial block go to the
                    // else branch, which only checks objects and never moves them.
                    if (rows == ExcelLimits.ROW_MAX_NUMBER ||
                        columns == ExcelLimits.COLUMN_MAX_NUMBER ||
                        (excelLanguageActions.ContainsKey(action) && (
                                         excelLanguageActions[action] == ExcelAction.DELETE_ROW ||   // righe cancellate
                                        excelLanguageActions[action] == ExcelAction.ADD_TABLE_ROW ||   // aggiunta riga tra celle dell'ultima colonna e la riga in cui si trova la tabella
                                        excelLanguageActions[action] == ExcelAction.INSERT_ROWS ||   // righe inserite
                                        excelLanguageActions[action] == ExcelAction.DELETE_COLUMN ||  // colonna cancellata
                                        excelLanguageActions[action] == ExcelAction.ADD_TABLE_COLUMN ||  // aggiunta colonna tra celle dell'ultima riga e la colonna in cui si trova la tabella
                                        excelLanguageActions[action] == ExcelAction.INSERT_COLUMNS   // colonne inserite
                                        ))

                        )
                    {
                        if (rows == ExcelLimits.ROW_MAX_NUMBER)
                        {

                            // For whole columns, _areColLimitsValid gets the column count and the
                            // object list and decides whether the change is allowed; a false
                            // result rejects the edit before any object has been moved.
                            if (!_areColLimitsValid((Worksheet)sheet, area, ExcelLimits.ROW_MAX_NUMBER, ExcelLimits.COLUMN_MAX_NUMBER, columns, action, list))
                            {
                                Logger.Info("Col limit violation during cols addition/removal.");
                                CustomMessageBox msg = new CustomMessageBox(Strings.INSERT_DELETE_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                msg.ShowDialog();
                                msg.Dispose();
                                try
                                {
                                    ((Worksheet)sheet).Application.Undo();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("-------------> Error during UNDO", ex);
                                }

                                return false;
                            }

                        }
                        else if (columns == ExcelLimits.COLUMN_MAX_NUMBER)
                        {

                            // For whole rows, the row limits are checked the same way; a selection
                            // that is both full height and full width only gets the column check,
                            // because this else-if is then skipped.
                            if (!_areRowLimitsValid((Worksheet)sheet, area, ExcelLimits.ROW_MAX_NUMBER, ExcelLimits.COLUMN_MAX_NUMBER, rows, action, list))
                            {
                                Logger.Info("Row limit violation during rows addition/removal.");
                                CustomMessageBox msg = new CustomMessageBox(Strings.INSERT_DELETE_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                msg.ShowDialog();
                                msg.Dispose();
                                try
                                {
                                    ((Worksheet)sheet).Application.Undo();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("-------------> Error during UNDO", ex);
                                }

                                return false;
                            }
                        }

                        // direction covers everything from the area's top-left cell to the last
                        // cell of the sheet, below and to the right; the first shift rule below
                        // applies only to objects that reach into it.
                        direction = ((Worksheet)sheet).Range[((Worksheet)sheet).Cells[area.Row, area.Column], ((Worksheet)sheet).Cells[ExcelLimits.ROW_MAX_NUMBER, ExcelLimits.COLUMN_MAX_NUMBER]];


                        // The lock is taken again for each area because this loop writes firstRow,
                        // firstCol and forceFullAnyway on the shared objects.
                        lock (SSSObj.SSSObjListLocker)
                        {
                            foreach (SSSObj obj in list)
                            {

                                if (obj.partialType == PartialType.FULL_SHEET)
                                {
                                    // Full-sheet objects are never moved; they are flagged with
                                    // forceFullAnyway instead and skipped.
                                    obj.forceFullAnyway = true;
                                    continue;
                                }

                                // modifico solo se esposto

                                Range outRange = obj.GetRange();

                                Range intersection = ((Worksheet)sheet).Application.Intersect(outRange, direction);
                                bool shifted = false;
                                if (intersection != null)
                                { // direzione dove esiste un'esposizione
                                    bool touchesExpose = false;
                                    // An object that the target itself overlaps is normally
                                    // treated as touched and left unmoved.
                                    if (((Worksheet)sheet).Application.Intersect(outRange, target) != null)
                                    {
                                        // An insert-cells action, matched here by its two literal
                                        // labels and not through the map, still moves an object
                                        // that starts inside the block, meaning its top-left cell
                                        // equals the top-left of its overlap with direction.
                                        // Example with whole rows 5 and 6: an object at A5:C8
                                        // starts inside and is moved, while an object at A3:C8
                                        // overlaps from row 5, not row 3, and is left alone.
                                        if (!(action == "Inserisci celle" || action == "Insert Cells") || (outRange.Row != intersection.Row || outRange.Column != intersection.Column))
                                        {
                                            Logger.Info("Range overlaps with an existing expose");
                                            touchesExpose = true; // se tocca l'esposizione non modifico.
                                        }

                                    }

                                    if (touchesExpose)
                                    {
                                    }
                                    else if (excelLanguageActions.ContainsKey(action) && excelLanguageActions[action] == ExcelAction.INSERT_CELLS)
                                    {
                                        // Whole columns inserted as cells move the start right by
                                        // the column count; three columns at or left of the object
                                        // add 3 to firstCol.
                                        if (rows == ExcelLimits.ROW_MAX_NUMBER)
                                        {
                                            obj.firstCol += columns;
                                        }
                                        else if (columns == ExcelLimits.COLUMN_MAX_NUMBER)
                                        {
                                            // Whole rows inserted as cells move the start down in
                                            // the same way; two rows add 2 to firstRow.
                                            obj.firstRow += rows;
                                        }
                                    }
                                    else
                                    { // tutte le altri casistiche di cancellazioni e inserimenti
                                        // Inserted or added whole rows or columns move the start
                                        // forward by their count; every other action in this branch
                                        // is treated as a removal, so the start moves back by the
                                        // removed count.
                                        excelLanguageActions.TryGetValue(action, out ExcelAction taken);
                                        int sign = (taken == ExcelAction.INSERT_ROWS || taken == ExcelAction.INSERT_COLUMNS || taken == ExcelAction.ADD_TABLE_ROW || taken == ExcelAction.ADD_TABLE_COLUMN) ? 1 : -1;
                                        // Example: deleting 2 whole rows above an object whose
                                        // firstRow is 10 gives 10 + (-1 × 2) = 8. A row or column
                                        // action on a partial selection matches neither test, so
                                        // shifted stays false and the table-aware rules below make
                                        // the move.
                                        if (rows == ExcelLimits.ROW_MAX_NUMBER)
                                        {
                                            obj.firstCol += sign * columns;
                                            shifted = true;
                                        }
                                        else if (columns == ExcelLimits.COLUMN_MAX_NUMBER)
                                        {
                                            obj.firstRow += sign * rows;
                                            shifted = true;
                                        }

                                    }

                                }


                                // This runs only when the direction check above did not already
                                // move the range, so a row action that fills the whole sheet width
                                // is adjusted once.
                                if (!shifted && excelLanguageActions.ContainsKey(action) && (
                                        excelLanguageActions[action] == ExcelAction.DELETE_ROW || // righe cancellate
                                        excelLanguageActions[action] == ExcelAction.ADD_TABLE_ROW || // aggiunta riga tra celle dell'ultima colonna e la riga in cui si trova la tabella
                                        excelLanguageActions[action] == ExcelAction.INSERT_ROWS // righe inserite

                                )) // aggiunta riga
                                {
                                    // questo perché area è l'area di selezione e non una sheet intera
                                    Range temp = null;
                                    try
                                    {
                                        // The band is measured from the table that holds the area
                                        // when there is one; otherwise the read fails and the area
                                        // itself is used.
                                        temp = area.ListObject.Range;
                                    }
                                    catch
                                    {
                                        temp = area;
                                    }
                                    // This is the band under temp across temp's columns, as in the
                                    // first pass; an area C5:D6 outside any table gives the band
                                    // from C7 down to the last row.
                                    Range inFunctionRange = ((Worksheet)sheet).Range[((Worksheet)sheet).Cells[temp.Row + temp.Rows.Count, temp.Column], ((Worksheet)sheet).Cells[ExcelLimits.ROW_MAX_NUMBER, temp.Column + temp.Columns.Count - 1]];

                                    // Any overlap with the band moves the start by the area's row
                                    // count, not the table's.
                                    if (((Worksheet)sheet).Application.Intersect(outRange, inFunctionRange) != null)
                                    {
                                        if (excelLanguageActions.ContainsKey(action) && excelLanguageActions[action] == ExcelAction.DELETE_ROW) // righe cancellate
                                        {
                                            // Deleting 2 rows moves an object at firstRow 10 to 8.
                                            obj.firstRow -= rows;
                                        }
                                        else if (excelLanguageActions.ContainsKey(action) && (
                                                excelLanguageActions[action] == ExcelAction.ADD_TABLE_ROW || // aggiunta riga tra celle dell'ultima colonna e la riga in cui si trova la tabella
                                                excelLanguageActions[action] == ExcelAction.INSERT_ROWS

                                        ))
                                        {
                                            // Inserting or adding 2 rows moves an object at
                                            // firstRow 10 to 12.
                                            obj.firstRow += rows;
                                        }

                                    }
                                }



                                if (!shifted && excelLanguageActions.ContainsKey(action) && (
                                         excelLanguageActions[action] == ExcelAction.DELETE_COLUMN || // colonna cancellata
                                         excelLanguageActions[action] == ExcelAction.ADD_TABLE_COLUMN || // aggiunta colonna tra celle dell'ultima riga e la colonna in cui si trova la tabella
                                         excelLanguageActions[action] == ExcelAction.INSERT_COLUMNS) // colonne inserite


                                         )
                                {

                                    // colonna intera inserita o cancellata
                                    Range temp = null;
                                    try
                                    {
                                        // The same table-or-area choice is made for the column
                                        // band.
                                        temp = area.ListObject.Range;
                                    }
                                    catch
                                    {
                                        temp = area;
                                    }
                                    // This is the band to the right of temp, from the next column
                                    // to the last one, over temp's rows.
                                    Range inFunctionRange = ((Worksheet)sheet).Range[((Worksheet)sheet).Cells[temp.Row, temp.Column + temp.Columns.Count], ((Worksheet)sheet).Cells[temp.Row + temp.Rows.Count - 1, ExcelLimits.COLUMN_MAX_NUMBER]];


                                    // Any overlap with the band moves the start by the area's
                                    // column count.
                                    if (((Worksheet)sheet).Application.Intersect(outRange, inFunctionRange) != null)
                                    {
                                        if (excelLanguageActions.ContainsKey(action) && excelLanguageActions[action] == ExcelAction.DELETE_COLUMN)
                                        {
                                            // Deleting 2 columns moves an object at firstCol 8 to
                                            // 6.
                                            obj.firstCol -= columns;
                                        }
                                        else if (excelLanguageActions.ContainsKey(action) && (
                                                excelLanguageActions[action] == ExcelAction.ADD_TABLE_COLUMN || // aggiunta colonna tra celle dell'ultima riga e la colonna in cui si trova la tabella
                                                excelLanguageActions[action] == ExcelAction.INSERT_COLUMNS))
                                        {
                                            // Inserting 3 columns before an object at firstCol 8
                                            // gives 11.
                                            obj.firstCol += columns;

                                        }

                                    }
                                }

                            }
                        }

                    }
                    else
                    {
                        // celle inserite o cancellate: verifico sotto e a destra dell'area
                        Range below = ((Worksheet)sheet).Range[((Worksheet)sheet).Cells[area.Row, area.Column], ((Worksheet)sheet).Cells[ExcelLimits.ROW_MAX_NUMBER, area.Column + columns - 1]];
                        // below and right both start at the area's top-left cell: below spans the
                        // area's columns down to the last row, and right spans its rows out to the
                        // last column. Both strips are checked, so an object in either one counts
                        // as affected whichever way Excel shifts the cells.
                        Range right = ((Worksheet)sheet).Range[((Worksheet)sheet).Cells[area.Row, area.Column], ((Worksheet)sheet).Cells[area.Row + rows - 1, ExcelLimits.COLUMN_MAX_NUMBER]];

                        lock (SSSObj.SSSObjListLocker)
                        {
                            foreach (SSSObj obj in list)
                            {
                                if (obj.partialType == PartialType.FULL_SHEET)
                                {
                                    // On full-sheet objects met before a later read-only object
                                    // makes this loop return false, the flag stays set.
                                    obj.forceFullAnyway = true;
                                    continue;
                                }

                                Range outRange = obj.GetRange();
                                Range rightIntersection = ((Worksheet)sheet).Application.Intersect(outRange, right);
                                Range belowIntersection = ((Worksheet)sheet).Application.Intersect(outRange, below);
                                // Only read-only (R) objects block here; writable objects in the
                                // strips are neither blocked nor moved, and this branch moves no
                                // object. Example: deleting cells B5:C5 with a read-only range at
                                // F5:G9 puts that range in right, so the edit is refused.
                                if ((rightIntersection != null || belowIntersection != null) && obj.getPermission() == BELLERO.Client.Common.ViewPermissionType.R)
                                {
                                    Logger.Info("Range overlaps with an existing import/export during a cells insert/delete");
                                    CustomMessageBox msg = new CustomMessageBox(Strings.INSERT_DELETE_ERROR, Strings.ERROR_MSG_TITLE, MessageBoxButtons.OK, SystemIcons.Error.ToBitmap());
                                    msg.ShowDialog();
                                    msg.Dispose();
                                    try
                                    {
                                        ((Worksheet)sheet).Application.Undo();
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error("-------------> Error during UNDO", ex);
                                    }

                                    // Returning from inside the lock statement releases the lock.
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            // Reached only when nothing rejected the edit; objects below or to the right of
            // whole-row or whole-column changes have had their start moved by now.
            return true;
        }
    }
}
