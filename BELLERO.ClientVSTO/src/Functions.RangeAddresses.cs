using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BELLERO.Client.Common;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Range and address helpers of the publish dialog, the table steps of a full-sheet refresh
    /// and the chart data copy of an export.
    /// </summary>
    partial class Functions
    {
        #region ranges and addresses

        private static readonly Regex cellAddressPattern = new Regex(@"^\$?([A-Za-z]{1,3})\$?([0-9]{1,7})$");
        private static readonly Regex columnAddressPattern = new Regex(@"^\$?([A-Za-z]{1,3})$");
        private static readonly Regex rowAddressPattern = new Regex(@"^\$?([0-9]{1,7})$");

        /// <summary>
        /// A1 address of a cell from its 1-based row and column, for example (2, 28) gives "AB2",
        /// or "$AB$2" when absolute.
        /// </summary>
        public static string ToExcelAddress(int row, int col, bool absolute)
        {
            // Column letters are bijective base 26: 1 is A, 26 is Z, 27 is AA.
            string letters = "";
            int n = col;
            while (n > 0)
            {
                int digit = (n - 1) % 26;
                letters = (char)('A' + digit) + letters;
                n = (n - 1) / 26;
            }
            if (absolute)
                return "$" + letters + "$" + row;
            return letters + row;
        }

        /// <summary>
        /// True when every area of inner lies inside an area of outer, on the same sheet of the
        /// same workbook. A null range is never inside.
        /// </summary>
        public static bool IsRangeInside(Excel.Range inner, Excel.Range outer)
        {
            if (inner == null || outer == null)
                return false;

            Excel.Worksheet innerWs = inner.Worksheet;
            Excel.Worksheet outerWs = outer.Worksheet;
            if (innerWs.Name != outerWs.Name || ((Excel.Workbook)innerWs.Parent).Name != ((Excel.Workbook)outerWs.Parent).Name)
                return false;

            foreach (Excel.Range area in inner.Areas)
            {
                bool inside = false;
                foreach (Excel.Range outerArea in outer.Areas)
                {
                    if (IsAreaInside(area.Row, area.Column, area.Row + area.Rows.Count - 1, area.Column + area.Columns.Count - 1, outerArea))
                    {
                        inside = true;
                        break;
                    }
                }
                if (!inside)
                    return false;
            }
            return true;
        }

        private static bool IsAreaInside(int firstRow, int firstCol, int lastRow, int lastCol, Excel.Range outerArea)
        {
            return firstRow >= outerArea.Row && firstCol >= outerArea.Column
                && lastRow <= outerArea.Row + outerArea.Rows.Count - 1
                && lastCol <= outerArea.Column + outerArea.Columns.Count - 1;
        }

        /// <summary>
        /// True when the range lies entirely inside one table (ListObject) of the sheet. A range
        /// that only overlaps a table, or spreads past it, is not a table range.
        /// </summary>
        public static bool isTableRange(Excel.Worksheet ws, Excel.Range range)
        {
            foreach (Excel.ListObject lo in ws.ListObjects)
            {
                if (IsRangeInside(range, lo.Range))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The range of the sheet given by a list of areas separated by commas, such as
        /// "$A$1:$B$4,$D$2"; the areas are joined with Union into one multi-area range.
        /// </summary>
        public static Excel.Range joinAreasInRange(string areas, Excel.Worksheet ws)
        {
            Excel.Range result = null;
            foreach (string area in areas.Split(','))
            {
                Excel.Range areaRange = ws.Range[area.Trim()];
                result = result == null ? areaRange : ws.Application.Union(result, areaRange);
            }
            return result;
        }

        /// <summary>
        /// Reads an A1 area ("B2", "$A$1:$C$9", "A:C", "2:5") into its first and last row and
        /// column. False for anything else, such as a defined name.
        /// </summary>
        private static bool TryParseA1Area(string address, out int firstRow, out int firstCol, out int lastRow, out int lastCol)
        {
            firstRow = firstCol = lastRow = lastCol = 0;
            string[] parts = address.Split(':');
            if (parts.Length > 2)
                return false;

            int[] rows = new int[parts.Length];
            int[] cols = new int[parts.Length];
            // 0: cells, 1: whole columns, 2: whole rows; both ends must be of the same kind.
            int kind = -1;
            for (int i = 0; i < parts.Length; i++)
            {
                Match m;
                int partKind;
                if ((m = cellAddressPattern.Match(parts[i])).Success)
                {
                    partKind = 0;
                    cols[i] = ColumnNumber(m.Groups[1].Value);
                    rows[i] = int.Parse(m.Groups[2].Value);
                }
                else if (parts.Length == 2 && (m = columnAddressPattern.Match(parts[i])).Success)
                {
                    partKind = 1;
                    cols[i] = ColumnNumber(m.Groups[1].Value);
                    rows[i] = i == 0 ? 1 : ExcelLimits.ROW_MAX_NUMBER;
                }
                else if (parts.Length == 2 && (m = rowAddressPattern.Match(parts[i])).Success)
                {
                    partKind = 2;
                    rows[i] = int.Parse(m.Groups[1].Value);
                    cols[i] = i == 0 ? 1 : ExcelLimits.COLUMN_MAX_NUMBER;
                }
                else
                {
                    return false;
                }
                if (kind != -1 && kind != partKind)
                    return false;
                kind = partKind;
                if (rows[i] < 1 || rows[i] > ExcelLimits.ROW_MAX_NUMBER || cols[i] < 1 || cols[i] > ExcelLimits.COLUMN_MAX_NUMBER)
                    return false;
            }

            firstRow = Math.Min(rows[0], rows[parts.Length - 1]);
            lastRow = Math.Max(rows[0], rows[parts.Length - 1]);
            firstCol = Math.Min(cols[0], cols[parts.Length - 1]);
            lastCol = Math.Max(cols[0], cols[parts.Length - 1]);
            return true;
        }

        private static int ColumnNumber(string letters)
        {
            int number = 0;
            foreach (char c in letters.ToUpperInvariant())
            {
                number = number * 26 + (c - 'A' + 1);
            }
            return number;
        }

        /// <summary>
        /// The formulas of the range's cells that can hold any, that is the part inside the used
        /// range; constants and empty cells are left out.
        /// </summary>
        private static List<string> GetFormulasInRange(Excel.Range range, Excel.Worksheet ws)
        {
            List<string> formulas = new List<string>();
            Excel.Range used = ws.Application.Intersect(range, ws.UsedRange);
            if (used == null)
                return formulas;

            foreach (Excel.Range area in used.Areas)
            {
                object content = area.Formula;
                if (content is object[,])
                {
                    foreach (object cell in (object[,])content)
                    {
                        if (cell is string && ((string)cell).StartsWith("="))
                            formulas.Add((string)cell);
                    }
                }
                else if (content is string && ((string)content).StartsWith("="))
                {
                    formulas.Add((string)content);
                }
            }
            return formulas;
        }

        /// <summary>
        /// Splits a sheet-qualified reference ("Sheet1!A1", "'My Sheet'!A1", "[Book2]Sheet1!A1")
        /// into its qualifier, unquoted, and what follows the "!". A reference without "!" has no
        /// qualifier.
        /// </summary>
        private static string SplitQualifier(string reference, out string address)
        {
            int bang = reference.LastIndexOf('!');
            if (bang < 0)
            {
                address = reference;
                return null;
            }
            address = reference.Substring(bang + 1);
            string qualifier = reference.Substring(0, bang);
            if (qualifier.Length > 1 && qualifier.StartsWith("'") && qualifier.EndsWith("'"))
                qualifier = qualifier.Substring(1, qualifier.Length - 2).Replace("''", "'");
            return qualifier;
        }

        /// <summary>
        /// True when a reference read from a formula of the range points outside it: to another
        /// workbook or sheet, to cells of the sheet outside the range, or to a defined name whose
        /// range is outside it. Table references ("Table1[Col]") are left to
        /// GetExternalReferencesTable.
        /// </summary>
        private static bool IsExternalReference(string reference, Excel.Range range, Excel.Worksheet ws)
        {
            string address;
            string qualifier = SplitQualifier(reference, out address);
            if (qualifier != null)
            {
                // A bracket names another workbook; any other sheet, or a 3-D span of sheets, is
                // outside too.
                if (qualifier.Contains("[") || !qualifier.Equals(ws.Name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            else if (reference.Contains("["))
            {
                return false;
            }

            int firstRow, firstCol, lastRow, lastCol;
            if (TryParseA1Area(address, out firstRow, out firstCol, out lastRow, out lastCol))
            {
                foreach (Excel.Range area in range.Areas)
                {
                    if (IsAreaInside(firstRow, firstCol, lastRow, lastCol, area))
                        return false;
                }
                return true;
            }

            // A defined name, at workbook level ("Rate") or of this sheet ("Sheet1!Rate").
            foreach (Excel.Name name in ((Excel.Workbook)ws.Parent).Names)
            {
                string nameAddress;
                string nameQualifier = SplitQualifier(name.Name, out nameAddress);
                if (!nameAddress.Equals(address, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (nameQualifier != null && !nameQualifier.Equals(ws.Name, StringComparison.OrdinalIgnoreCase))
                    continue;

                Excel.Range target;
                try
                {
                    target = name.RefersToRange;
                }
                catch
                {
                    // A name holding a constant or a formula refers to no cells.
                    return false;
                }
                return !IsRangeInside(target, range);
            }
            // Anything else (a LAMBDA parameter, an unknown name) refers to no cells.
            return false;
        }

        /// <summary>
        /// The references in the formulas of the range that point outside it (other workbooks,
        /// other sheets, cells or names outside the range), each as written in its formula.
        /// </summary>
        public static HashSet<string> GetExternalReferences(Excel.Range range, Excel.Worksheet ws)
        {
            HashSet<string> references = new HashSet<string>();
            foreach (string formula in GetFormulasInRange(range, ws))
            {
                ExcelFormula tokens = new ExcelFormula(formula);
                for (int i = 0; i < tokens.Count; i++)
                {
                    ExcelFormulaToken token = tokens[i];
                    if (token.Type == ExcelFormulaTokenType.Operand && token.Subtype == ExcelFormulaTokenSubtype.Range
                        && IsExternalReference(token.Value, range, ws))
                    {
                        references.Add(token.Value);
                    }
                }
            }
            return references;
        }

        /// <summary>
        /// The table references ("Table2[Amount]", "Table2[[#This Row],[Amount]]") in the formulas
        /// of the range to tables other than those in tablesRef, the tables that go with the range.
        /// A reference without a table name ("[@Amount]") is to the formula's own table.
        /// </summary>
        public static HashSet<string> GetExternalReferencesTable(Excel.Range range, Excel.Worksheet ws, HashSet<string> tablesRef)
        {
            HashSet<string> references = new HashSet<string>();
            foreach (string formula in GetFormulasInRange(range, ws))
            {
                ExcelFormula tokens = new ExcelFormula(formula);
                for (int i = 0; i < tokens.Count; i++)
                {
                    ExcelFormulaToken token = tokens[i];
                    if (token.Type != ExcelFormulaTokenType.Operand || token.Subtype != ExcelFormulaTokenSubtype.Range)
                        continue;
                    // Sheet-qualified references, other workbooks' tables included, are
                    // GetExternalReferences' part.
                    if (token.Value.Contains("!") || !token.Value.Contains("["))
                        continue;

                    string tableName = token.Value.Substring(0, token.Value.IndexOf('['));
                    if (tableName.Length > 0 && !tablesRef.Any(t => t.Equals(tableName, StringComparison.OrdinalIgnoreCase)))
                        references.Add(token.Value);
                }
            }
            return references;
        }

        #endregion

        #region tables of a full sheet

        /// <summary>
        /// Applies the table layout that came with a refresh (the tableMetadata file) to the tables
        /// kept on their own sheets, as GetTableFromMetadata does, on the dispatcher thread.
        /// </summary>
        public static void GetTableFromMetadata_Helper(SSSObj obj, Dictionary<string, Table> tables, string tableMetadata)
        {
            try
            {
                if (Thread.CurrentThread == Core.dispatcher.Thread)
                    GetTableFromMetadata(obj, tables, tableMetadata);
                else
                    Core.Dispatch(GetTableFromMetadata_Callback, obj, tables, tableMetadata);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in GetTableFromMetadata_Helper", e);
                throw e;
            }
        }

        /// <summary>
        /// tableMetadata is the path of the file holding the publisher's tables as PutDataUI lists
        /// them (JSON of Table: original name, position on the sheet, size and display settings).
        /// A table already kept in tables (keyed by original name) takes the new position, size
        /// and settings; a new one gets its own sheet with an empty table of that size; a kept
        /// table the publisher no longer has is deleted with its sheet. Non-full-sheet shares have
        /// no tables (null) and are left alone.
        /// </summary>
        public static void GetTableFromMetadata(SSSObj obj, Dictionary<string, Table> tables, string tableMetadata)
        {
            try
            {
                if (tables == null || tableMetadata == null || !File.Exists(tableMetadata))
                    return;

                List<Table> published = JsonConvert.DeserializeObject<List<Table>>(File.ReadAllText(tableMetadata));
                if (published == null)
                    return;

                foreach (Table meta in published)
                {
                    Table table;
                    ListObject lo;
                    if (tables.TryGetValue(meta.originalName, out table))
                    {
                        // The table's own sheet holds only this table, at A1.
                        lo = table.ws.ListObjects[1];
                        table.toRemove = false;
                    }
                    else
                    {
                        Worksheet wsToAdd = (Worksheet)((Workbook)obj.ws.Parent).Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        // A totals row is added by ShowTotals below, so the new table starts
                        // without it.
                        int firstRows = Math.Max(1, meta.rows - (meta.ShowTotals ? 1 : 0));
                        lo = wsToAdd.ListObjects.Add(XlListObjectSourceType.xlSrcRange,
                            wsToAdd.Range[wsToAdd.Cells[1, 1], wsToAdd.Cells[firstRows, meta.cols]], Type.Missing,
                            meta.ShowHeaders ? XlYesNoGuess.xlYes : XlYesNoGuess.xlNo, Type.Missing);
                        try
                        {
                            lo.Name = meta.originalName;
                        }
                        catch (Exception e)
                        {
                            // The name may be taken in this workbook; Excel's own name is kept and
                            // tablesName maps it to the original one.
                            Logger.Error("GetTableFromMetadata: table name unavailable " + meta.originalName, e);
                        }
                        string name = lo.Name;
                        table = new Table(name, meta.originalName, meta.row, meta.col, meta.rows, meta.cols, wsToAdd, (List<CustomFilter>)null, false);
                        tables.Add(meta.originalName, table);
                        if (obj.tablesName.ContainsKey(name))
                            obj.tablesName.Remove(name);
                        obj.tablesName.Add(name, new TableName(name, meta.originalName));
                    }

                    // The publisher's position is where RestoreTablesToFullsheet puts the table
                    // back, and the cells removeTablesValues leaves out of the sheet data.
                    table.row = meta.row;
                    table.col = meta.col;
                    table.rows = meta.rows;
                    table.cols = meta.cols;

                    lo.ShowHeaders = meta.ShowHeaders;
                    if (meta.ShowHeaders && meta.ShowAutoFilter)
                    {
                        try
                        {
                            lo.ShowAutoFilterDropDown = meta.ShowAutoFilterDropDown;
                        }
                        catch
                        {
                            Logger.Error("Exception in set ShowAutoFilterDropDown");
                        }
                    }
                    lo.ShowTableStyleColumnStripes = meta.ShowTableStyleColumnStripes;
                    lo.ShowTableStyleFirstColumn = meta.ShowTableStyleFirstColumn;
                    lo.ShowTableStyleLastColumn = meta.ShowTableStyleLastColumn;
                    lo.ShowTableStyleRowStripes = meta.ShowTableStyleRowStripes;
                    lo.ShowTotals = meta.ShowTotals;
                    // As for a template, only the built-in Light, Medium and Dark styles are
                    // taken.
                    if (meta.TableStyle != null && (meta.TableStyle.Contains("TableStyleMedium") || meta.TableStyle.Contains("TableStyleDark") || meta.TableStyle.Contains("TableStyleLight")))
                        lo.TableStyle = meta.TableStyle;

                    ResizeTableWithFilters(lo, table.ws.Range[table.ws.Cells[1, 1], table.ws.Cells[Math.Max(1, meta.rows - (lo.ShowTotals ? 1 : 0)), meta.cols]]);
                }

                foreach (KeyValuePair<string, Table> entry in tables.ToList())
                {
                    if (entry.Value.toRemove)
                    {
                        entry.Value.ws.Delete();
                        tables.Remove(entry.Key);
                        obj.tablesName.Remove(entry.Value.localName);
                    }
                }
                Logger.Info("GetTableFromMetadata");
            }
            catch (Exception e)
            {
                Logger.Error("Exception in GetTableFromMetadata", e);
                throw e;
            }
        }

        /// <summary>
        /// Counterpart of MoveTablesFromFullsheet_Helper: cuts every table back from its own sheet
        /// to its place on the full sheet, fills it with its part of the pulled data (the cells
        /// GetDataUI_FS left empty for it), applies the filters it had, and deletes the sheet that
        /// held it. The sheet is then complete, so its hash is taken and, with propagation, the
        /// shares that depend on it are checked.
        /// </summary>
        public static void RestoreTablesToFullsheet_Helper(SSSObj obj, Dictionary<string, Table> tables, PullResponse newView, bool propagation = true)
        {
            try
            {
                if (obj.partialType != PartialType.FULL_SHEET || tables == null)
                    return;

                Core.DisableAllExcelAnimations();

                // The same file GetDataUI_FS wrote the sheet from: formulas when the share may
                // keep them, values otherwise.
                object[,] data = null;
                if (newView != null && newView.fileName != null && newView.fileName != "")
                {
                    string f = newView.fileName;
                    string f2 = f.Replace(".csv", "_formula.csv");
                    if (obj.readOnlyMode == false && File.Exists(f2))
                        data = FileUtil.readCSV(f2);
                    else if (File.Exists(f))
                        data = FileUtil.readCSV(f);
                }

                foreach (Table table in tables.Values)
                {
                    ListObject lo = table.ws.ListObjects[1];
                    lo.Range.Cut(obj.ws.Cells[table.row, table.col]);

                    Excel.Range tableRange = obj.ws.Range[obj.ws.Cells[table.row, table.col], obj.ws.Cells[table.row + table.rows - 1, table.col + table.cols - 1]];
                    if (data != null)
                        SetFormula2WithFallback(tableRange, getSubValues(data, table));

                    if (table.fs != null && table.fs.Count > 0)
                    {
                        ListObject restored = ((Excel.Range)obj.ws.Cells[table.row, table.col]).ListObject;
                        if (restored != null && restored.AutoFilter != null)
                        {
                            AutoFilter af = restored.AutoFilter;
                            Excel.Range r = af.Range;
                            foreach (CustomFilter cf in table.fs)
                            {
                                if (Convert.ToInt32(cf.Field) > restored.ListColumns.Count)
                                    continue;
                                if (cf.Criteria2 != null)
                                {
                                    if ((int)cf.Operator != 0)
                                        r.AutoFilter(cf.Field, cf.Criteria1, cf.Operator, cf.Criteria2);
                                    else
                                        r.AutoFilter(cf.Field, cf.Criteria1, XlAutoFilterOperator.xlAnd, Type.Missing, Type.Missing);
                                }
                                else if (cf.Criteria1 != null)
                                {
                                    if ((int)cf.Operator != 0)
                                        r.AutoFilter(cf.Field, cf.Criteria1, cf.Operator, Type.Missing, Type.Missing);
                                    else
                                        r.AutoFilter(cf.Field, cf.Criteria1, XlAutoFilterOperator.xlAnd, Type.Missing, Type.Missing);
                                }
                            }
                            af.ApplyFilter();
                        }
                    }

                    // The sheet is empty once the table has left it.
                    table.ws.Delete();
                }

                // GetDataUI_FS leaves the hash of a plain full sheet to this step, since the
                // tables were not on the sheet yet.
                if (!obj.is_table)
                {
                    Excel.Range used = obj.ws.UsedRange;
                    int lastRow = used.Row + used.Rows.Count - 1;
                    int lastCol = used.Column + used.Columns.Count - 1;
                    foreach (ListObject listObj in obj.ws.ListObjects)
                    {
                        lastRow = Math.Max(lastRow, listObj.Range.Row + listObj.Range.Rows.Count - 1);
                        lastCol = Math.Max(lastCol, listObj.Range.Column + listObj.Range.Columns.Count - 1);
                    }
                    Excel.Range sheetRange = obj.ws.Range[obj.ws.Cells[1, 1], obj.ws.Cells[lastRow, lastCol]];
                    object[,] formulas;
                    if (sheetRange.Rows.Count == 1 && sheetRange.Columns.Count == 1)
                    {
                        formulas = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
                        object contentOfRange = sheetRange.Formula;
                        if (contentOfRange != null) formulas[1, 1] = contentOfRange.ToString();
                    }
                    else
                    {
                        formulas = (object[,])sheetRange.Formula;
                    }
                    obj.hash = CommonUtil.getMd5Hash(_MatrixToData(formulas));
                    if (propagation) propagationChanges();
                }
                Logger.Info("RestoreTablesToFullsheet");
            }
            catch (Exception e)
            {
                Logger.Error("Exception in RestoreTablesToFullsheet", e);
                throw e;
            }
            finally
            {
                Core.EnableAllExcelAnimations();
            }
        }

        #endregion

        #region chart data

        /// <summary>
        /// Moves the data of the chart's series onto the hidden data sheet, so the exported chart
        /// no longer depends on the sheet's cells. Each series formula, =SERIES(name, categories,
        /// values, order), has the cells of its first three arguments read from srcWs (only the
        /// address after "!" is used) and written as values in a block of three rows from
        /// start_row (name, categories across, values across); the arguments then point at the
        /// data sheet, where RestoreRefersCharts finds them on import. Text and array constants
        /// stay as they are. start_row ends below the last block, and series_id counts the series
        /// moved, across charts.
        /// </summary>
        private static void CopyChartValues(ChartObject chartObject, Worksheet srcWs, Worksheet dataSheet, ref int start_row, ref int series_id)
        {
            string dataSheetName = "'" + dataSheet.Name.Replace("'", "''") + "'";
            foreach (Series series in (SeriesCollection)chartObject.Chart.SeriesCollection(Type.Missing))
            {
                string originalFormula = "";
                try
                {
                    originalFormula = series.Formula;
                    ExcelFormula tokens = new ExcelFormula(originalFormula);

                    // The arguments of SERIES, each as the text between its separators.
                    List<StringBuilder> arguments = new List<StringBuilder>();
                    List<List<ExcelFormulaToken>> argumentTokens = new List<List<ExcelFormulaToken>>();
                    string function = null;
                    int depth = 0;
                    for (int i = 0; i < tokens.Count; i++)
                    {
                        ExcelFormulaToken token = tokens[i];
                        if (depth == 0)
                        {
                            if (token.Type == ExcelFormulaTokenType.Function && token.Subtype == ExcelFormulaTokenSubtype.Start)
                            {
                                function = token.Value;
                                depth = 1;
                                arguments.Add(new StringBuilder());
                                argumentTokens.Add(new List<ExcelFormulaToken>());
                            }
                            continue;
                        }
                        if (token.Subtype == ExcelFormulaTokenSubtype.Start)
                            depth++;
                        else if (token.Subtype == ExcelFormulaTokenSubtype.Stop)
                            depth--;
                        if (depth == 0)
                            break;
                        if (depth == 1 && token.Type == ExcelFormulaTokenType.Argument)
                        {
                            arguments.Add(new StringBuilder());
                            argumentTokens.Add(new List<ExcelFormulaToken>());
                            continue;
                        }
                        arguments[arguments.Count - 1].Append(token.Value);
                        argumentTokens[argumentTokens.Count - 1].Add(token);
                    }
                    if (function == null)
                        continue;

                    series_id++;
                    int blockRow = start_row;
                    for (int arg = 0; arg < 3 && arg < arguments.Count; arg++)
                    {
                        // Only arguments made of references are copied; a union of areas is
                        // written one area after the other.
                        List<ExcelFormulaToken> references = argumentTokens[arg]
                            .Where(t => t.Type == ExcelFormulaTokenType.Operand).ToList();
                        if (references.Count == 0 || references.Any(t => t.Subtype != ExcelFormulaTokenSubtype.Range))
                            continue;

                        List<object> cells = new List<object>();
                        foreach (ExcelFormulaToken reference in references)
                        {
                            string address;
                            SplitQualifier(reference.Value, out address);
                            object content = srcWs.Range[address].Value2;
                            if (content is object[,])
                            {
                                foreach (object cell in (object[,])content)
                                    cells.Add(cell);
                            }
                            else
                            {
                                cells.Add(content);
                            }
                        }

                        int row = blockRow + arg;
                        object[,] values = (object[,])Array.CreateInstance(typeof(object), new int[] { 1, cells.Count }, new int[] { 1, 1 });
                        for (int c = 0; c < cells.Count; c++)
                            values[1, c + 1] = cells[c];
                        Excel.Range target = dataSheet.Range[dataSheet.Cells[row, 1], dataSheet.Cells[row, cells.Count]];
                        target.Value2 = values;

                        string targetAddress = cells.Count == 1 ? ToExcelAddress(row, 1, true) : ToExcelAddress(row, 1, true) + ":" + ToExcelAddress(row, cells.Count, true);
                        arguments[arg] = new StringBuilder(dataSheetName + "!" + targetAddress);
                    }
                    start_row = blockRow + 3;

                    series.Formula = "=" + function + "(" + string.Join(",", arguments.Select(a => a.ToString())) + ")";
                }
                catch (Exception ex)
                {
                    Logger.Error("Error copying chart values of formula: " + originalFormula, ex);
                }
            }
        }

        #endregion
    }
}
