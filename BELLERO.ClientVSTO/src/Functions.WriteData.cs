/*
 * Refreshes the worksheet cells of a synced object from a downloaded CSV view, using one of three
 * write paths: a plain block (whole sheet or interval), a table anchored at A1 covering the whole
 * sheet, or a table placed at an interval. Each path reads the CSV, preferring a "_formula.csv"
 * sibling when the object is not read-only, clears or resizes what the object occupied before, and
 * writes formulas through SetFormula2WithFallback. Most paths then read the written formulas back
 * to store an MD5 hash on the object and optionally propagate changes. Table paths save the
 * table's filters, clear them for the write, and reapply sort and filters afterwards. Pivot tables
 * are refreshed at the end, and finally blocks restore the selection, event mask and animations on
 * every exit.
 */
using Microsoft.Office.Interop.Excel;
using BELLERO.Client.Common;
using System.Collections.Generic;
using System.IO;
using System;

namespace BELLERO.ClientVSTO
{
    partial class Functions
    {
        /// <summary>
        /// Returns 0 on success, and also for chart objects, which skip all writing. Returns -3
        /// when the view has no file name and -1 when an Excel or file call throws inside the inner
        /// try. configureNewObject is a local copy: the table paths set it to false once an
        /// existing table is found, which changes where data is written. propagation decides
        /// whether propagationChanges runs after the hash is stored. lockAnimation pairs the
        /// animation disable with the re-enable in the outer finally.
        /// </summary>
        private static int GetDataUI_FS(SSSObj obj, PullResponse newView, bool isSelective, bool configureNewObject, Dictionary<string, Table> tables, bool propagation = true, bool lockAnimation = true)
        {
            // cc holds the range most recently written, so the hash and the sizing further down
            // are taken from it.
            Range cc = null;
            // Declared dynamic because the selection need not be a range; it is only used to call
            // Select() again in the inner finally.
            dynamic curSelection = null;

            try
            {
                try
                {
                    // Chart objects skip the whole body and reach the final return 0, though the
                    // outer finally still re-enables animations when lockAnimation is true.
                    if (obj.partialType != PartialType.CHART)
                    {
                        Range fullRange = obj.ws.Cells;
                        int upra, upca;

                        // Animations are re-enabled in the outer finally under the same flag, so
                        // every return path below is paired with this call.
                        if (lockAnimation)
                            Core.DisableAllExcelAnimations();

                        // A failure to read the selection is only logged; curSelection then stays
                        // null and the inner finally skips the restore.
                        try {
                            curSelection = Core.application.Selection;
                        } catch (Exception e) {
                            Logger.Debug("Unable to backup current selection", e);
                        }
                        Logger.Info("GetDataUI_Selective_FS. " + obj.id + "," + obj.type.ToString());

                        // A null or empty file name aborts before any cell is touched. The finally
                        // blocks still run, so the selection, event mask and animations are
                        // restored.
                        if (newView.fileName == null || newView.fileName == "")
                        {
                            Logger.Error(" GetDataUI_FS() empty object");
                            return -3;
                        }
                        Range range3 = obj.ws.UsedRange;
                        upra = range3.Rows.Count;
                        upca = range3.Columns.Count;
                        // Non-table objects: the CSV block is written as plain formulas, either
                        // over the whole sheet from A1 or at the object's first row and column.
                        if (!obj.is_table)
                        {
                            if (newView.fileName != null && newView.fileName != "")
                            {
                                object[,] data = null;

                                // The formula file name comes from replacing ".csv" in the path,
                                // so "view.csv" becomes "view_formula.csv". If the path has no
                                // ".csv", f2 equals f and the same file is read either way.
                                // Read-only objects use the plain file even when a formula file
                                // exists.
                                string f = newView.fileName;
                                string f2 = f.Replace(".csv", "_formula.csv");
                                if (obj.readOnlyMode == false && File.Exists(f2))
                                    data = FileUtil.readCSV(f2);
                                else
                                    data = FileUtil.readCSV(f);
                                removeTablesValues(data, tables);

                                if (obj.partialType == PartialType.FULL_SHEET)
                                {
                                    // Filters are cleared before the whole-sheet write so no rows
                                    // stay hidden while the block is written. Every list object's
                                    // AutoFilter shows all data, walking the collection from its
                                    // last index down to 1, and the sheet-level AutoFilter is then
                                    // switched off.
                                    ListObjects lsTables = obj.ws.ListObjects;
                                    if (obj.ws.AutoFilterMode || (lsTables.Count > 0))
                                    {
                                        if (lsTables.Count > 0)
                                        {
                                            for (int i = lsTables.Count; i > 0; i--)
                                            {
                                                var af = lsTables[i].AutoFilter;
                                                if (af != null)
                                                    af.ShowAllData();
                                            }
                                        }

                                        if (obj.ws.AutoFilterMode)
                                            obj.ws.AutoFilterMode = false;
                                    }

                                    // The target block starts at A1 and has exactly the CSV's
                                    // dimensions, so a 20-row by 5-column CSV lands in A1:E20.
                                    Range a1 = obj.ws.Cells[1, 1];
                                    Range a2 = obj.ws.Cells[data.GetLength(0), data.GetLength(1)];
                                    Range a3 = obj.ws.Range[a1, a2];
                                    cc = a3;

                                    // Old contents are cleared only when refreshing an object that
                                    // was written before; the non-zero lastRowCount and
                                    // lastColCount set after each write record that. Hyperlinks in
                                    // the object's range are backed up before ClearContents and
                                    // put back afterwards. A failure here is logged and the write
                                    // still goes ahead.
                                    if (!configureNewObject && (obj.lastRowCount !=0 &&  obj.lastColCount !=0)) {
                                        try {
                                            List<HyperlinkInfo> oldHyperlinks = BackupHyperlinks(obj.GetRange(false));
                                            obj.ws.UsedRange.ClearContents();
                                            RestoreHyperlinks(obj.GetRange(false), oldHyperlinks);
                                        }
                                        catch (Exception e) {
                                            Logger.Error("Exception ClearContents in GetDataUI_FS", e);
                                        }
                                    }
                                    // The whole-sheet block is written as read, without formula
                                    // shifting, and this path stores no hash and does not call
                                    // propagationChanges.
                                    SetFormula2WithFallback(cc, data);
                                }
                                else
                                {
                                    // Interval objects are written with their top-left cell at
                                    // (firstRow, firstCol). With firstRow 4, firstCol 2 and a 3 by
                                    // 2 CSV, the target is B4:C6.
                                    Range a1 = obj.ws.Cells[obj.firstRow, obj.firstCol];
                                    Range a2 = obj.ws.Cells[obj.firstRow + data.GetLength(0) - 1, obj.firstCol + data.GetLength(1) - 1];
                                    Range a3 = obj.ws.Range[a1, a2];
                                    cc = a3;
                                    //old preexist data
                                    if (!configureNewObject) {
                                        Range preExisting = obj.GetRange(false).Cells;
                                        if (preExisting !=null) {
                                            try {
                                                List<HyperlinkInfo> oldHyperlinks = BackupHyperlinks(preExisting);
                                                preExisting.ClearContents();
                                                RestoreHyperlinks(preExisting, oldHyperlinks);
                                            }
                                            catch (Exception e) {
                                                Logger.Error("Exception ClearContents in GetDataUI_FS", e);
                                            }
                                        }
                                    }
                                    // The formulas are shifted by firstCol − 1 columns and
                                    // firstRow − 1 rows, and ShiftMatrix is also given the target
                                    // address and sheet name. For an object at C5, the offsets
                                    // passed are 2 and 4.
                                    object[,] formulas = Parser.ShiftMatrix(data, null, obj.firstCol - 1, obj.firstRow - 1, cc.get_Address(), obj.ws.Name);
                                    SetFormula2WithFallback(cc, formulas);

                                    //Calcular Hash
                                    if (cc.Rows.Count == 1 && cc.Columns.Count == 1)
                                    {
                                        formulas = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
                                        object contentOfRange = cc.Formula;
                                        if (contentOfRange != null) formulas[1, 1] = contentOfRange.ToString();
                                    }
                                    else
                                    {
                                        formulas = (object[,])cc.Formula;
                                    }
                                    // The hash is taken from the formulas as Excel stores them
                                    // after the write, not from the CSV matrix. It is saved on the
                                    // object before propagationChanges runs.
                                    String hash = CommonUtil.getMd5Hash(_MatrixToData(formulas));
                                    obj.hash = hash;
                                    if (propagation) propagationChanges();
                                }
                                // The FULL_SHEET check above reads these counts on the next
                                // refresh to decide whether old contents must be cleared first.
                                obj.lastRowCount = data.GetLength(0);
                                obj.lastColCount = data.GetLength(1);
                            }
                        }
                        // Aqui na tabela supostamente comeca na celula A1
                        else
                        if (obj.is_table && obj.partialType == PartialType.FULL_SHEET)
                        {
                            List<CustomFilter> saveFilters = new List<CustomFilter>();
                            ListObject table = null;
                            ListObjects lsTables = obj.ws.ListObjects;

                            if (lsTables.Count > 0)
                            {
                                foreach (ListObject lo in lsTables)
                                {
                                    // Finding that table marks the object as existing, which moves
                                    // the headerless write below down one row, and forces the
                                    // table's header row visible.
                                    if (lo.Range.get_Address().Contains("$A$1:"))
                                    {
                                        table = lo;
                                        configureNewObject = false;
                                        if (!lo.ShowHeaders)
                                            lo.ShowHeaders = true;
                                        break;
                                    }
                                }
                            }
                            // Each filtered column is saved as a CustomFilter (1-based field
                            // number, criteria, operator) before all data is shown. A column whose
                            // criteria can't be read is skipped by the empty catch. A missing
                            // Criteria2 is stored as null, so the restore at the end knows whether
                            // to pass one or two criteria.
                            if (obj.partialType == PartialType.FULL_SHEET && table != null && table.AutoFilter != null) {
                                AutoFilter af = table.AutoFilter;
                                Filters filters = af.Filters;

                                for (int i = 1; i <= filters.Count; i++)
                                {
                                    CustomFilter cf = new CustomFilter();
                                    Filter f = null;
                                    try
                                    {
                                        cf.Field = i;
                                        f = filters[i];
                                        cf.Criteria1 = f.Criteria1;
                                        cf.Operator = f.Operator;
                                        try
                                        {
                                            cf.Criteria2 = f.Criteria2;
                                        }
                                        catch
                                        {
                                            cf.Criteria2 = null;
                                        }

                                        saveFilters.Add(cf);
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (af != null)
                                    af.ShowAllData();
                            }

                            int rowsTable = 0;
                            int colsTable = 0;
                            object[,] DATA = null;

                            {
                                // Same file choice as the plain branch: the formula file is used
                                // only for writable objects and only when it exists.
                                string f = newView.fileName;
                                string f2 = f.Replace(".csv", "_formula.csv");
                                if (obj.readOnlyMode == false && File.Exists(f2))
                                    DATA = FileUtil.readCSV(f2);
                                else
                                    DATA = FileUtil.readCSV(f);
                            }

                            // rowsTable and colsTable are the CSV's dimensions, including its
                            // first row when has_headers is set. Every range, copy and resize
                            // below is sized from them.
                            rowsTable = DATA.GetLength(0);
                            colsTable = DATA.GetLength(1);

                            // limpa objetos fora do "objecto" , dentro podem ser mais clean
                            foreach (ListObject lo in lsTables)
                            {
                                Range loRange = lo.Range;
                                // Any other table that overlaps A1 through (rowsTable, colsTable)
                                // is deleted so the incoming block does not run into it. Tables
                                // outside that block are left alone.
                                if (!loRange.get_Address().Contains("$A$1:"))
                                {
                                    Application excelApp = obj.ws.Application;
                                    Range r1 = obj.ws.Cells[1, 1];
                                    Range r2 = obj.ws.Cells[rowsTable, colsTable];
                                    Range r3 = obj.ws.Range[r1, r2];
                                    if (excelApp.Intersect(loRange, r3) != null)
                                    {
                                        lo.Delete();
                                    }
                                }
                            }
                            // actualizar tables
                            if (obj.has_headers)
                            {
                                // With headers, the first CSV row is written alone to row 1 and
                                // the rest to rows 2 through rowsTable. Array.Copy walks both
                                // matrices as flat row-major sequences. With a source indexed from
                                // 1, start index 1 is its first cell, so the headers get the first
                                // colsTable values.
                                Range a1 = obj.ws.Cells[1, 1];
                                Range a2 = obj.ws.Cells[1, colsTable];
                                Range a3 = obj.ws.Range[a1, a2];
                                cc = a3;

                                object[,] headers = new object[1, colsTable];
                                Array.Copy(DATA, 1, headers, 0, colsTable);
                                SetFormula2WithFallback(cc, headers);

                                Range a4 = obj.ws.Cells[2, 1];
                                Range a5 = obj.ws.Cells[rowsTable, colsTable];
                                Range a6 = obj.ws.Range[a4, a5];
                                cc = a6;

                                // tabela com valores geraram problemas ao colar no excel
                                object[,] valuesTable = new object[rowsTable - 1, colsTable];

                                // Start index colsTable + 1 skips the header row. With a 5 by 3
                                // CSV that index is 4, and (5 − 1) × 3 = 12 values fill rows 2 to
                                // 5 of the sheet.
                                Array.Copy(DATA, colsTable + 1, valuesTable, 0, (rowsTable - 1) * colsTable);
                                SetFormula2WithFallback(cc, valuesTable);

                                Range a7 = obj.ws.Cells[1, 1];
                                Range a8 = obj.ws.Cells[rowsTable, colsTable];
                                Range a9 = obj.ws.Range[a7, a8];
                                cc = a9;
                                // The whole block from A1 to (rowsTable, colsTable) is read back,
                                // so the hash covers headers and values as Excel stored them.
                                DATA = (object[,])cc.Formula;

                                String hash = CommonUtil.getMd5Hash(_MatrixToData(DATA));
                                obj.hash = hash;
                                if (propagation) propagationChanges();

                                // rows and cols record the CSV size, header row included; the
                                // interval branch builds new tables from the same two fields.
                                obj.rows = rowsTable;
                                obj.cols = colsTable;
                            }
                            else
                            {
                                // Without headers, a new object's data starts at row 1. When a
                                // table was found above (configureNewObject now false), it starts
                                // at row 2, below that table's header row, so a 10-row CSV fills
                                // rows 2 to 11.
                                Range a1 = obj.ws.Cells[1 + (configureNewObject ? 0 : 1), 1];
                                Range a2 = obj.ws.Cells[rowsTable + (configureNewObject ? 0 : 1), colsTable];
                                Range a3 = obj.ws.Range[a1, a2];
                                cc = a3;
                                SetFormula2WithFallback(cc, DATA);

                                // Read back for the hash, as in the header case, so both variants
                                // hash what the sheet holds rather than the CSV.
                                DATA = (object[,])cc.Formula;

                                String hash = CommonUtil.getMd5Hash(_MatrixToData(DATA));
                                obj.hash = hash;
                                if (propagation) propagationChanges();

                                obj.rows = rowsTable;
                                obj.cols = colsTable;
                            }

                            // finaly resize for the "new" cells
                            if (obj.partialType == PartialType.FULL_SHEET && table != null)
                            {
                                Range rng = table.Range;
                                Range rows = rng.Rows;
                                Range cols = rng.Columns;
                                if (cols.Count > colsTable)
                                {
                                    // Surplus columns are removed from the last one down so the
                                    // indices still to visit stay valid; with 6 columns and a
                                    // 4-column CSV, columns 6 and 5 go. Before each ListColumn is
                                    // deleted, a strip of cells just right of it is inserted with
                                    // a shift to the right.
                                    for (int i = cols.Count; i > colsTable; i--)
                                    {
                                        ListColumn column = table.ListColumns[i];
                                        Range colRange;
                                        colRange = column.Range;
                                        if (column != null)
                                        {
                                            Range a1 = obj.ws.Cells[colRange.Row, colRange.Column + 1];
                                            Range a2 = obj.ws.Cells[colRange.Rows.Count, colRange.Column + 1];
                                            Range a3 = obj.ws.Range[a1, a2];
                                            a3.Insert(XlInsertShiftDirection.xlShiftToRight); // isto conflita no aumento de dimensão da table em 2 colunas
                                            column.Delete();
                                        }
                                    }
                                }

                                {
                                    // rows.Count includes the header row; without headers one is
                                    // subtracted so only data rows are compared. With headers, a
                                    // 12-row table and an 8-row CSV delete rows 9 to 12 after
                                    // inserting rows 13 to 16 below the table. Without headers and
                                    // the same sizes, rows 13 to 15 are inserted and rows 10 to 12
                                    // deleted.
                                    if ((rows.Count - (obj.has_headers ? 0 : 1)) > rowsTable)
                                    {
                                        Range a1 = obj.ws.Cells[rowsTable + (obj.has_headers ? 0 : 1) + 1, 1];
                                        Range a2 = obj.ws.Cells[rows.Count, cols.Count];
                                        Range a3 = obj.ws.Range[a1, a2];
                                        if (a3 != null)
                                        {
                                            Range a4 = obj.ws.Cells[rows.Count + 1, 1];
                                            // The inserted block has (rows.Count - rowsTable)
                                            // rows, minus one when there is no header, which
                                            // matches the number of rows deleted at a3.
                                            Range a5 = obj.ws.Cells[rows.Count + (rows.Count - rowsTable - (obj.has_headers ? 0 : 1)), cols.Count];
                                            Range a6 = obj.ws.Range[a4, a5];
                                            a6.Insert(XlInsertShiftDirection.xlShiftDown);
                                            a3.Delete(Type.Missing);
                                        }
                                    }
                                }

                                // An existing sort on the table is reapplied to the new rows. A
                                // failure is only logged, and the filter restore still runs.
                                Sort tsort = table.Sort;
                                if (tsort.SortFields.Count > 0) {
                                    try
                                    {
                                        tsort.Apply();
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error("Exception in table sort", e);
                                    }
                                }

                                //Restore
                                if (saveFilters.Count > 0)
                                {
                                    // Saved filters are reapplied by column number, skipping
                                    // fields beyond the table's current column count, as happens
                                    // after columns were removed above. An operator of 0 is
                                    // replaced by xlAnd with Criteria1 only. A field with neither
                                    // criterion is not filtered again.
                                    AutoFilter af = table.AutoFilter;
                                    Range r = af.Range;
                                    foreach (CustomFilter cf in saveFilters)
                                    {
                                        if (Convert.ToInt32(cf.Field) > table.ListColumns.Count)
                                            continue;
                                        if (cf.Criteria2 != null)
                                        {
                                            if ((int)cf.Operator != 0)
                                                r.AutoFilter(cf.Field, cf.Criteria1, cf.Operator, cf.Criteria2);
                                            else
                                                r.AutoFilter(cf.Field, cf.Criteria1, XlAutoFilterOperator.xlAnd, Type.Missing, Type.Missing);
                                        }
                                        else
                                        {
                                            if (cf.Criteria1 != null)
                                            {
                                                if ((int)cf.Operator != 0)
                                                    r.AutoFilter(cf.Field, cf.Criteria1, cf.Operator, Type.Missing, Type.Missing);
                                                else
                                                    r.AutoFilter(cf.Field, cf.Criteria1, XlAutoFilterOperator.xlAnd, Type.Missing, Type.Missing);
                                            }
                                        }
                                    }
                                    // The filter is applied once, after every saved field has been
                                    // set on the range.
                                    af.ApplyFilter();
                                }
                            }
                        }
                        else
                        if (obj.is_table && obj.partialType == PartialType.INTERVAL)
                        {
                            // DATAI would stay null without a file name, but that case has already
                            // returned -3 above.
                            object[,] DATAI = null;
                            if (newView.fileName != null && newView.fileName != "")
                            {
                                string f = newView.fileName;
                                string f2 = f.Replace(".csv", "_formula.csv");
                                if (obj.readOnlyMode == false && File.Exists(f2))
                                    DATAI = FileUtil.readCSV(f2);
                                else
                                    DATAI = FileUtil.readCSV(f);
                            }
                            // saveFilters and my_lo are shared by the lookup, filter, resize,
                            // write and restore steps that follow.
                            List<CustomFilter> saveFilters = new List<CustomFilter>();
                            ListObject my_lo = null, lo;
                            Range loRange;
                            Range preRange = obj.GetRange(false);
                            ListObjects lsTables = obj.ws.ListObjects;

                            if (lsTables.Count > 0)
                            {
                                foreach (ListObject lo2 in lsTables)
                                {
                                    // The table is matched by its top-left cell: "$B$4:$F$20"
                                    // gives "$B$4", and a table qualifies when its address starts
                                    // with "$B$4:" or equals "$B$4" for a one-cell table. Any
                                    // other table overlapping the previous range is deleted. The
                                    // loop does not stop at the match.
                                    string intersect_address = preRange.get_Address().Split(':')[0];
                                    loRange = lo2.Range;
                                    if (loRange.get_Address().Contains(intersect_address + ":") || loRange.get_Address().Equals(intersect_address))
                                    {
                                        my_lo = lo2;
                                        configureNewObject = false;
                                    }
                                    else if (obj.ws.Application.Intersect(loRange, preRange) != null)
                                    {
                                        lo2.Delete();
                                    }
                                }
                            }
                            //Header
                            {
                                Range start_address = null, end_address = null;
                                // When no table sits at the object's position, one is created over
                                // obj.rows by obj.cols from (firstRow, firstCol), with the
                                // object's table style when set. A style Excel rejects is ignored.
                                if (my_lo == null)
                                {
                                    if (obj.has_headers)
                                    {
                                        start_address = obj.ws.Cells[obj.firstRow, obj.firstCol];
                                        end_address = obj.ws.Cells[obj.firstRow + obj.rows - 1, obj.firstCol + obj.cols - 1];
                                        Range range_ = obj.ws.Range[start_address, end_address];
                                        ListObject lo_ = lsTables.Add(XlListObjectSourceType.xlSrcRange, range_, Type.Missing, XlYesNoGuess.xlYes, Type.Missing);
                                        if (obj.tableStyle != null && obj.tableStyle != "") {
                                            try {
                                                lo_.TableStyle = obj.tableStyle;
                                            }
                                            catch {
                                            }
                                        }
                                    }
                                    else
                                    {
                                        start_address = obj.ws.Cells[obj.firstRow, obj.firstCol];
                                        end_address = obj.ws.Cells[obj.firstRow + obj.rows - 1, obj.firstCol + obj.cols - 1];
                                        Range range_ = obj.ws.Range[start_address, end_address];
                                        // Without headers, the table is added with xlNo and its
                                        // header row hidden. The cells of firstRow across obj.cols
                                        // columns are then deleted, with the cells below moving
                                        // up.
                                        ListObject lo_ = lsTables.Add(XlListObjectSourceType.xlSrcRange, range_, Type.Missing, XlYesNoGuess.xlNo, Type.Missing);
                                        lo_.ShowHeaders = false;
                                        if (obj.tableStyle != null && obj.tableStyle != "")
                                        {
                                            try
                                            {
                                                lo_.TableStyle = obj.tableStyle;
                                            }
                                            catch
                                            {
                                            }
                                        }
                                        start_address = obj.ws.Cells[obj.firstRow, obj.firstCol];
                                        end_address = obj.ws.Cells[obj.firstRow, obj.firstCol + obj.cols - 1];
                                        obj.ws.Range[start_address, end_address].Delete(XlDirection.xlUp);
                                    }
                                    // The new table is looked up again by its top-left cell, since
                                    // the ListObject returned by Add is not kept outside its
                                    // block. A match ends the loop and shows headers when the
                                    // object has them.
                                    for (int i = 1; i <= lsTables.Count; i++)
                                    {
                                        lo = lsTables[i];
                                        string intersect_address = preRange.get_Address().Split(':')[0];
                                        loRange = lo.Range;
                                        if (loRange.get_Address().Contains(intersect_address + ":") || loRange.get_Address().Equals(intersect_address))
                                        {
                                            my_lo = lo;
                                            configureNewObject = false;
                                            if (!lo.ShowHeaders && obj.has_headers)
                                                lo.ShowHeaders = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            //Filters
                            AutoFilter af = null;
                            Filters filters = null;
                            // Filters are saved and cleared as in the full-sheet branch. af stays
                            // null when the table has no AutoFilter, and saveFilters then stays
                            // empty, which is what keeps the restore below from touching af.
                            if (my_lo != null)
                            {
                                af = my_lo.AutoFilter;

                                if (af != null)
                                {
                                    filters = af.Filters;
                                    for (int i = 1; i <= filters.Count; i++)
                                    {
                                        CustomFilter cf = new CustomFilter();
                                        Filter f = null;
                                        try
                                        {
                                            cf.Field = i;
                                            f = filters[i];
                                            cf.Criteria1 = f.Criteria1;
                                            cf.Operator = f.Operator;
                                            try
                                            {
                                                cf.Criteria2 = f.Criteria2;
                                            }
                                            catch
                                            {
                                                cf.Criteria2 = null;
                                            }

                                            saveFilters.Add(cf);
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    af.ShowAllData();
                                }
                            }
                            //Size
                            int oldRows = 0, oldCols = 0;
                            // The table's size before the resize decides which leftover cells are
                            // cleared afterwards.
                            oldRows = my_lo.Range.Rows.Count;
                            oldCols = my_lo.Range.Columns.Count;

                            //Resize
                            {
                                Range start_address = null, end_address = null;
                                // The new range has the CSV's dimensions from the object's first
                                // cell, and ResizeTableWithFilters fits the table to it.
                                start_address = obj.ws.Cells[obj.firstRow, obj.firstCol];
                                end_address = obj.ws.Cells[obj.firstRow + DATAI.GetLength(0) - 1, obj.firstCol + DATAI.GetLength(1) - 1];
                                Range replace_range = obj.ws.Range[start_address, end_address];
                                ResizeTableWithFilters(my_lo, replace_range);

                                int newRow = my_lo.Range.Rows.Count, newCol = my_lo.Range.Columns.Count;
                                // When the table shrinks, the cells it no longer covers are
                                // cleared of contents and formatting. A table at row 4 going from
                                // 10 rows to 6 clears rows 10 to 13 across the old width. A column
                                // shrink clears the strip right of the new last column over the
                                // old row count.
                                if (oldRows > newRow)
                                {
                                    obj.ws.Range[
                                        obj.ws.Cells[my_lo.Range.Row + newRow, my_lo.Range.Column],
                                        obj.ws.Cells[my_lo.Range.Row + oldRows - 1, my_lo.Range.Column + oldCols - 1]
                                    ].Clear();
                                }
                                if (oldCols > newCol)
                                {
                                    obj.ws.Range[
                                        obj.ws.Cells[my_lo.Range.Row, my_lo.Range.Column + newCol],
                                        obj.ws.Cells[my_lo.Range.Row + oldRows - 1, my_lo.Range.Column + oldCols - 1]
                                    ].Clear();
                                }
                                // A one-row table is written in two parts: the first CSV value
                                // goes to the first cell, and any remaining values go to the cells
                                // beside it. The table's name is read before the write and set
                                // again when the table has only one column.
                                if (my_lo.Range.Rows.Count == 1)
                                {
                                    start_address = obj.ws.Cells[obj.firstRow, obj.firstCol];
                                    String tableObjectName = start_address.ListObject.Name;
                                    object[,] content = ((object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 }));
                                    content[1, 1] = (string)DATAI[1, 1];
                                    // share intervals always need to be parsed
                                    if (obj.type == ObjType.INTERVAL_SHARE || obj.type == ObjType.INTERVAL_SHARE_RO || ((obj.type == ObjType.INTERVAL_PROPAGATE) && (obj.getPermission() == ViewPermissionType.EDIT_FORMULAS || obj.exportFormula)))
                                        content[1, 1] = Parser.ShiftFormula((string)content[1, 1], obj.firstCol - 1, obj.firstRow - 1, start_address.get_Address(), obj.ws.Name);
                                    SetFormula2WithFallback(start_address, content);
                                    if (my_lo.Range.Columns.Count > 1)
                                    {
                                        start_address = obj.ws.Cells[obj.firstRow, obj.firstCol + 1];
                                        end_address = obj.ws.Cells[obj.firstRow, obj.firstCol + DATAI.GetLength(1) - 1];
                                        Range range_ = obj.ws.Range[start_address, end_address];
                                        cc = range_;
                                        object[,] content2 = ((object[,])Array.CreateInstance(typeof(object), new[] { 1, DATAI.GetLength(1) - 1 }, new[] { 1, 1 }));
                                        // Start index 2 skips the row's first CSV cell, so a 1 by
                                        // 4 CSV puts its last three values in columns firstCol + 1
                                        // to firstCol + 3.
                                        Array.Copy(DATAI, 2, content2, 1, DATAI.GetLength(1) - 1);
                                        if (obj.type == ObjType.INTERVAL_SHARE || obj.type == ObjType.INTERVAL_SHARE_RO || ((obj.type == ObjType.INTERVAL_PROPAGATE) && (obj.getPermission() == ViewPermissionType.EDIT_FORMULAS || obj.exportFormula)))
                                            content2 = Parser.ShiftMatrix(content2, null, obj.firstCol - 1, obj.firstRow - 1, cc.get_Address(), obj.ws.Name);
                                        SetFormula2WithFallback(cc, content2);
                                    }
                                    else
                                    {
                                        obj.ws.Cells[obj.firstRow, obj.firstCol].ListObject.Name = tableObjectName;
                                    }
                                }
                                else
                                {
                                    // Formulas are shifted only for share intervals, read-only
                                    // share intervals, and propagate intervals whose permission
                                    // allows editing formulas or that export formulas. For
                                    // multi-row tables, the first CSV row is written to firstRow
                                    // on its own, followed by the body.
                                    start_address = obj.ws.Cells[obj.firstRow, obj.firstCol];
                                    end_address = obj.ws.Cells[obj.firstRow, obj.firstCol + DATAI.GetLength(1) - 1];
                                    Range range_ = obj.ws.Range[start_address, end_address];
                                    cc = range_;
                                    object[,] content = ((object[,])Array.CreateInstance(typeof(object), new[] { 1, DATAI.GetLength(1) }, new[] { 1, 1 }));
                                    Array.Copy(DATAI, 1, content, 1, DATAI.GetLength(1));
                                    //Parse interval formulas - fixes
                                    if (obj.type == ObjType.INTERVAL_SHARE || obj.type == ObjType.INTERVAL_SHARE_RO || ((obj.type == ObjType.INTERVAL_PROPAGATE) && (obj.getPermission() == ViewPermissionType.EDIT_FORMULAS || obj.exportFormula)))
                                        content = Parser.ShiftMatrix(content, null, obj.firstCol - 1, obj.firstRow - 1, cc.get_Address(), obj.ws.Name);
                                    SetFormula2WithFallback(cc, content);

                                    // With totals shown, the last CSV row goes to the totals row.
                                    // A 6 by 3 CSV splits into the first row, a body of 6 − 2 = 4
                                    // rows (12 values from flat index 4), and the last row from
                                    // index 6 × 3 − 3 + 1 = 16 written to firstRow + 5.
                                    if (my_lo != null && my_lo.ShowTotals)
                                    {
                                        start_address = obj.ws.Cells[obj.firstRow + 1, obj.firstCol];
                                        end_address = obj.ws.Cells[obj.firstRow + DATAI.GetLength(0) - 2, obj.firstCol + DATAI.GetLength(1) - 1];
                                        range_ = obj.ws.Range[start_address, end_address];
                                        cc = range_;
                                        object[,] content2 = ((object[,])Array.CreateInstance(typeof(object), new[] { DATAI.GetLength(0) - 2, DATAI.GetLength(1) }, new[] { 1, 1 }));
                                        Array.Copy(DATAI, DATAI.GetLength(1) + 1, content2, 1, DATAI.GetLength(0) * DATAI.GetLength(1) - 2 * DATAI.GetLength(1));
                                        // Parse interval formulas - fixes
                                        if (obj.type == ObjType.INTERVAL_SHARE || obj.type == ObjType.INTERVAL_SHARE_RO || ((obj.type == ObjType.INTERVAL_PROPAGATE) && (obj.getPermission() == ViewPermissionType.EDIT_FORMULAS || obj.exportFormula)))
                                            content2 = Parser.ShiftMatrix(content2, null, obj.firstCol - 1, obj.firstRow - 1, cc.get_Address(), obj.ws.Name);
                                        SetFormula2WithFallback(cc, content2);

                                        start_address = obj.ws.Cells[obj.firstRow + DATAI.GetLength(0) - 1, obj.firstCol];
                                        end_address = obj.ws.Cells[obj.firstRow + DATAI.GetLength(0) - 1, obj.firstCol + DATAI.GetLength(1) - 1];
                                        range_ = obj.ws.Range[start_address, end_address];
                                        cc = range_;

                                        object[,] content3 = ((object[,])Array.CreateInstance(typeof(object), new[] { 1, DATAI.GetLength(1) }, new[] { 1, 1 }));
                                        Array.Copy(DATAI, DATAI.GetLength(0) * DATAI.GetLength(1) - DATAI.GetLength(1) + 1, content3, 1, DATAI.GetLength(1));
                                        // Parse interval formulas - fixes
                                        if (obj.type == ObjType.INTERVAL_SHARE || obj.type == ObjType.INTERVAL_SHARE_RO || ((obj.type == ObjType.INTERVAL_PROPAGATE) && (obj.getPermission() == ViewPermissionType.EDIT_FORMULAS || obj.exportFormula)))
                                            content3 = Parser.ShiftMatrix(content3, null, obj.firstCol - 1, obj.firstRow - 1, cc.get_Address(), obj.ws.Name);
                                        SetFormula2WithFallback(cc, content3);
                                    }
                                    else // sem total ou não é tabela
                                    {
                                        // Without totals, the body is every row after the first.
                                        // The same 6 by 3 CSV gives 5 rows, 15 values from index
                                        // 4, written from firstRow + 1 to firstRow + 5.
                                        start_address = obj.ws.Cells[obj.firstRow + 1, obj.firstCol];
                                        end_address = obj.ws.Cells[obj.firstRow + DATAI.GetLength(0) - 1, obj.firstCol + DATAI.GetLength(1) - 1];
                                        range_ = obj.ws.Range[start_address, end_address];
                                        cc = range_;
                                        object[,] content2 = ((object[,])Array.CreateInstance(typeof(object), new[] { DATAI.GetLength(0) - 1, DATAI.GetLength(1) }, new[] { 1, 1 }));
                                        Array.Copy(DATAI, DATAI.GetLength(1) + 1, content2, 1, DATAI.GetLength(0) * DATAI.GetLength(1) - DATAI.GetLength(1));
                                        // Parse interval formulas - fixes
                                        if (obj.type == ObjType.INTERVAL_SHARE || obj.type == ObjType.INTERVAL_SHARE_RO || ((obj.type == ObjType.INTERVAL_PROPAGATE) && (obj.getPermission() == ViewPermissionType.EDIT_FORMULAS || obj.exportFormula)))
                                            content2 = Parser.ShiftMatrix(content2, null, obj.firstCol - 1, obj.firstRow - 1, cc.get_Address(), obj.ws.Name);
                                        SetFormula2WithFallback(cc, content2);
                                    }
                                }

                                // The hash covers the object's whole range as GetRange reports it
                                // after the write. It is stored before sorting and filtering are
                                // reapplied.
                                cc = obj.GetRange(false);
                                DATAI = (object[,])cc.Formula;
                                //Calcular Hash
                                String hash = CommonUtil.getMd5Hash(_MatrixToData(DATAI));
                                obj.hash = hash;
                                if (propagation) propagationChanges();
                                if (my_lo != null)
                                {
                                    // An existing sort is reapplied to the resized table; a
                                    // failure is logged and the filter and style steps still run.
                                    Sort gsort = my_lo.Sort;
                                    if (gsort.SortFields.Count > 0)
                                    {
                                        try
                                        {
                                            gsort.Apply();
                                        }
                                        catch (Exception e)
                                        {
                                            Logger.Error("Exception in table sort", e);
                                        }
                                    }

                                    //Restore filters
                                    if (saveFilters.Count > 0)
                                    {
                                        Range r = af.Range;
                                        foreach (CustomFilter cf in saveFilters)
                                        {
                                            // Columns beyond the resized table are skipped. Unlike
                                            // the full-sheet restore, a field without Criteria2 is
                                            // filtered again even when Criteria1 is null.
                                            if (Convert.ToInt32(cf.Field) > my_lo.ListColumns.Count)
                                                continue;
                                            if (cf.Criteria2 != null)
                                            {
                                                if ((int)cf.Operator != 0)
                                                    r.AutoFilter(cf.Field, cf.Criteria1, cf.Operator, cf.Criteria2);
                                                else
                                                    r.AutoFilter(cf.Field, cf.Criteria1, XlAutoFilterOperator.xlAnd, Type.Missing, Type.Missing);
                                            }
                                            else if ((int)cf.Operator != 0)
                                                r.AutoFilter(cf.Field, cf.Criteria1, cf.Operator, Type.Missing, Type.Missing);
                                            else
                                                r.AutoFilter(cf.Field, cf.Criteria1, XlAutoFilterOperator.xlAnd, Type.Missing, Type.Missing);
                                        }
                                        af.ApplyFilter();
                                    }

                                    // The object's table style is set again after the write. A
                                    // style Excel rejects is ignored.
                                    if (obj.tableStyle != null && obj.tableStyle != "") {
                                        try {
                                            my_lo.TableStyle = obj.tableStyle;
                                        }
                                        catch {
                                        }
                                    }
                                }
                            }
                        }
                        // Every pivot table on every worksheet of the object's workbook is
                        // refreshed, not only those on this sheet.
                        foreach (Worksheet wsp in (obj.ws.Parent as Workbook).Worksheets)
                        {
                            foreach (PivotTable pt in wsp.PivotTables())
                            {
                                pt.RefreshTable();
                            }
                        }

                        // The object is handed to the add-in's user control once cells, hash and
                        // pivots are done, just before success is returned.
                        Addin.myUserControl.syncTreeView_updateTimestamps(obj);

                        Logger.Info("GetDataUI_FS() done");
                        return 0;
                    }
                }
                catch (Exception e)
                {
                    // Any exception from Excel or the file read lands here and yields -1. The
                    // inner finally then restores the selection before the outer finally runs.
                    Logger.Error("GetDataUI_FS exception or rejected call on UI-thread", e);
                    Logger.Error("InnerException: ", e.InnerException);
                    return -1;
                }
                finally
                {
                    try
                    {
                        // Reselecting the saved selection undoes the selection changes made by the
                        // writes. Failures are swallowed, so they can't replace the return value
                        // already chosen.
                        if (curSelection != null)
                        {
                            curSelection.Select();
                        }
                    }
                    catch (Exception)
                    {
                        // Ignore
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions that escape the inner try/finally are logged here, and the method
                // then falls through to return 0.
                Logger.Error("Exception in finally", e);
            }
            finally
            {
                // The event mask is cleared and animations re-enabled on every exit, including the
                // -3 and -1 returns and the chart case.
                BELLERO.Client.Common.Error.eventMask = false;
                if (lockAnimation)
                    Core.EnableAllExcelAnimations();
            }
            return 0;
        }
    }
}
