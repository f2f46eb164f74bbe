/*
 * Saves and restores per-worksheet Excel state: chart references, shapes, table blocks inside a
 * cell-value array, AutoFilter settings, hidden columns and defined names. The filter,
 * hidden-column and name routines come in pairs. In each pair, one method checks whether the
 * current thread is Core.dispatcher's thread and either runs the worker directly or hands it to
 * Core.Dispatch, so the COM calls into Excel run on that thread. SaveFiltersAndOrderHelper and
 * GetHiddenColumnsHelper return plain collections of the same shape that RestoreFiltersAndOrder
 * and RehideColumns take back. RestoreNames keeps obj.namesList as a ':'-separated record of the
 * names it added. When it overrides conflicts, it also strips those names from the lists of other
 * SSSObj instances of the same workbook.
 */
using FarPoint.Win.Spread;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace BELLERO.ClientVSTO
{
    partial class Functions
    {
        /// <summary>
        /// Repoints every chart object on obj.ws at the sheet named obj.chartDataSheetName. This
        /// covers chart titles, primary-axis titles and the first three arguments of each series
        /// formula, whenever their text starts with '='. Each title and series has its own try, so
        /// one formula that fails is logged and the others are still rewritten. The outer try only
        /// covers enumerating the chart objects.
        /// </summary>
        private static void RestoreRefersCharts(SSSObj obj)
        {
            try
            {
                foreach (Microsoft.Office.Interop.Excel.ChartObject chartObject in (ChartObjects)obj.ws.ChartObjects(System.Type.Missing))
                {
                    try
                    {
                        if (chartObject.Chart.HasTitle)
                        {
                            String formula = chartObject.Chart.ChartTitle.Formula;
                            // Titles typed as plain text have no leading '=' and keep their text.
                            if (formula.StartsWith("="))
                            {
                                // The sheet name, quoted or not, is everything before the last
                                // '!'. For ='Old'!$A$1 or =Old!$A$1 it is replaced by the quoted
                                // data sheet name.
                                chartObject.Chart.ChartTitle.Formula = "='" + obj.chartDataSheetName + "'" + formula.Substring(formula.LastIndexOf('!'));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error restoring chart title formula", ex);
                    }
                    // Only axes of the primary axis group are enumerated, so titles on secondary
                    // axes keep their old sheet reference.
                    foreach (Microsoft.Office.Interop.Excel.Axis axis in (Axes)chartObject.Chart.Axes(System.Type.Missing, XlAxisGroup.xlPrimary))
                    {
                        try
                        {
                            if (axis.HasTitle)
                            {
                                String formula = axis.AxisTitle.Formula;
                                if (formula.StartsWith("="))
                                {
                                    axis.AxisTitle.Formula = "='" + obj.chartDataSheetName + "'" + formula.Substring(formula.LastIndexOf('!'));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Error restoring chart axis formula", ex);
                        }
                    }
                    foreach (Microsoft.Office.Interop.Excel.Series series in (SeriesCollection)chartObject.Chart.SeriesCollection(System.Type.Missing))
                    {
                        // Declared outside the try so the catch can log the formula text that
                        // failed.
                        string originalFormula = "";
                        try { 
                            originalFormula = series.Formula;
                            if (!originalFormula.StartsWith("="))
                                continue;

                            // Find first '(' and last ')'
                            int firstParen = originalFormula.IndexOf('(');
                            int lastParen = originalFormula.LastIndexOf(')');
                            // The formula is cut into three parts: the prefix through the first
                            // '(', the argument text, and the tail from the last ')'. Only the
                            // middle part is edited, and rejoining the three parts rebuilds the
                            // formula.
                            String[] parts = {
                                originalFormula.Substring(0, firstParen + 1),  // '=reeks('
                                originalFormula.Substring(firstParen+1, lastParen - (firstParen + 1)), // parameters
                                originalFormula.Substring(lastParen) // ')'
                            };

                            // The arguments are split on every ','. The first three pieces are
                            // normally the series name, the category reference and the value
                            // reference; the plot-order number after them has no '!' and stays as
                            // is. Example with data sheet Data:
                            // =SERIES(Sheet1!$B$1,Sheet1!$A$2:$A$5,Sheet1!$B$2:$B$5,1) becomes
                            // =SERIES('Data'!$B$1,'Data'!$A$2:$A$5,'Data'!$B$2:$B$5,1).
                            String[] splitted = parts[1].Split(',');
                            bool modified = false;
                            if (splitted.Length > 0 && splitted[0]!= null && splitted[0].Contains("!"))
                            {
                                // An argument without '!', such as a literal name string, fails
                                // the Contains test and is left alone. With a '!', the text before
                                // the first '!' becomes the quoted data sheet name and the rest is
                                // rejoined unchanged.
                                String[] splittedInner = splitted[0].Split('!');
                                splittedInner[0] = "'" + obj.chartDataSheetName + "'";
                                splitted[0] = String.Join("!", splittedInner);
                                modified = true;
                            }
                            if (splitted.Length > 1 && splitted[1] != null && splitted[1].Contains("!"))
                            {
                                String[] splittedInner = splitted[1].Split('!');
                                splittedInner[0] = "'" + obj.chartDataSheetName + "'";
                                splitted[1] = String.Join("!", splittedInner);
                                modified = true;
                            }
                            if (splitted.Length > 2 && splitted[2] != null &&  splitted[2].Contains("!"))
                            {
                                String[] splittedInner = splitted[2].Split('!');
                                splittedInner[0] = "'" + obj.chartDataSheetName + "'";
                                splitted[2] = String.Join("!", splittedInner);
                                modified = true;
                            }
                            // The formula is assigned back only when an argument changed, so
                            // series without sheet references are not re-set.
                            if (modified)
                            {
                                parts[1] = String.Join(",", splitted);
                                series.Formula = String.Join("", parts);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Error restoring refs in formula: "+originalFormula, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in RestoreRefersCharts", ex);
            }
        }
        /// <summary>
        /// When isManual is true, deletes every shape on obj.ws except those whose DrawingObject is
        /// a DropDown; when false it does nothing. A failure is logged, not rethrown, and it ends
        /// the loop, leaving the shapes not yet visited in place.
        /// </summary>
        private static void RemoveShapesFromFullsheet(SSSObj obj, bool isManual)
        {
            try
            {
                if (isManual)
                {
                    Shapes shapes = obj.ws.Shapes;
                    // Walking from Count down to 1 keeps the indices of shapes not yet visited
                    // valid, since deleting shape i only renumbers the shapes after it.
                    for (int i = shapes.Count; i > 0; i--)
                    {
                        Shape shape = shapes.Item(i);
                        if (!(shape.DrawingObject is Microsoft.Office.Interop.Excel.DropDown))
                        {
                            shape.Delete();
                        }
                    }
                    Logger.Info("RemoveShapesFromFullsheet");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in RemoveShapesFromFullsheet", ex);
            }
        }
        /// <summary>
        /// Blanks the block of every table in a 2-D values array, where table.row and table.col
        /// index the table's first cell. The cleared block is rows table.row to table.row+rows-1
        /// and columns table.col to table.col+cols-1. Example: a 2x3 table at row 4, column 2
        /// clears values[4..5, 2..4]. A null dictionary leaves values untouched.
        /// </summary>
        private static void removeTablesValues(object[,] values, Dictionary<string, Table> tables)
        {
            try { 
                if (tables != null)
                {
                    foreach (Table table in tables.Values)
                    {
                        for (int i = 1; i <= table.rows; i++)
                        {
                            for (int j = 1; j <= table.cols; j++)
                            {
                                // A cell outside the array's bounds throws here; it is logged and
                                // skipped, so a table that runs past the array is cleared only
                                // where it overlaps.
                                try
                                {
                                    values[table.row + i - 1, table.col + j - 1] = "";
                                }catch
                                {
                                    Logger.Error("Exception in removeTablesValues");
                                }
                            }
                        }
                    }
                }
            }catch(Exception ex)
            {
                // Anything else thrown is logged and passed on to the caller.
                Logger.Error("Exception in removeTablesValues", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Copies one table's block out of values into a new rows x cols array whose indices start
        /// at 1 in both dimensions, the layout Excel uses for a multi-cell Range value. Example:
        /// for a table at row 3, column 2, subValues[1,1] is values[3,2]. Positions outside values
        /// become "". A table with zero rows or columns gives an empty array.
        /// </summary>
        private static object[,] getSubValues(object[,] values, Table table)
        {
            object[,] subValues = (object[,])Array.CreateInstance(typeof(object), new int[2] { table.rows, table.cols }, new int[2] { 1, 1 });
            for (var i = 1; i <= table.rows; i++)
            {
                for (var j = 1; j <= table.cols; j++)
                {
                    try
                    {
                        subValues[i, j] = values[table.row + i - 1, table.col + j - 1];
                    }
                    catch
                    {
                        subValues[i, j] = "";
                    }
                }
            }
            return subValues;
        }

        /// <summary>
        /// Rewrites both refersTo and refersToLocal in place for every table whose local name
        /// differs from its original name, all tables in one pass, so a table renamed to another
        /// table's original name is not renamed again.
        /// </summary>
        public static void UpdateTableNamesInNamedRanges(SSSObj obj, List<NamedRange> names)
        {
            if (obj.tablesName != null)
            {
                // Maps original name to local name only for tables whose name changed. Two tables
                // sharing an original name make ToDictionary throw, and this method does not catch
                // that.
                Dictionary<string, string> localNames = obj.tablesName.Values.Where(tableName => !tableName.originalName.Equals(tableName.localName)).ToDictionary(tableName => tableName.originalName, tableName => tableName.localName);
                // With no renamed table, no regex is built and the names stay as they are.
                if (localNames.Count > 0)
                {
                    // The pattern matches an original table name only as a whole word that is
                    // not inside square brackets and not followed by '!', so structured column
                    // specifiers like Table1[Col] and sheet prefixes like Sheet!A1 are left
                    // alone while the table part of a reference is renamed.
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("(\\b(?<!\\[[^[\\]]*)(" + String.Join("|", localNames.Keys.Select(System.Text.RegularExpressions.Regex.Escape)) + ")(?![^[\\]]*\\])\\b)(?!!)");
                    foreach (var name in names)
                    {
                        // The alternation holds only escaped keys and matching is case-sensitive,
                        // so match.Value is always a dictionary key. Example with Table1 renamed
                        // to Table1_2: =SUM(Table1[Amount]) becomes =SUM(Table1_2[Amount]). In
                        // Table2[Table1], the bracketed Table1 is not matched.
                        name.refersTo = regex.Replace(name.refersTo, match => localNames[match.Value]);
                        // The same map is applied to the local form so both texts stay in step.
                        name.refersToLocal = regex.Replace(name.refersToLocal, match => localNames[match.Value]);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the sheet's AutoFilter state. It runs the capture directly on Core.dispatcher's
        /// thread, and otherwise goes through Core.Dispatch and casts the object result back. Any
        /// failure is logged and gives null, which RestoreFiltersAndOrder treats as nothing to
        /// restore.
        /// </summary>
        public static Dictionary<int, System.Tuple<string, int, object, Microsoft.Office.Interop.Excel.XlAutoFilterOperator, object, bool, Microsoft.Office.Interop.Excel.XlSortOrder>> SaveFiltersAndOrder(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            try
            {
                if (Thread.CurrentThread == Core.dispatcher.Thread)
                    return SaveFiltersAndOrderHelper(worksheet);
                return (Dictionary<int, Tuple<string, int, object, XlAutoFilterOperator, object, bool, XlSortOrder>>)Core.Dispatch(SaveFiltersAndOrder_Callback, worksheet);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in SaveFiltersAndOrder", ex);
                return null;
            }
        }

        /// <summary>
        /// Captures the AutoFilter as a dictionary keyed by filter field number, where 1 is the
        /// range's first column. Each tuple holds: range address, header row, Criteria1, operator,
        /// Criteria2, a sort flag and a sort order. Here the sort flag is always false and the
        /// order always xlAscending, so no sort is captured. A sheet without AutoFilterMode gives
        /// an empty dictionary; a failure gives null.
        /// </summary>
        public static Dictionary<int, System.Tuple<string, int, object, Microsoft.Office.Interop.Excel.XlAutoFilterOperator, object, bool, Microsoft.Office.Interop.Excel.XlSortOrder>> SaveFiltersAndOrderHelper(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            try
            {
                var filterSettings = new Dictionary<int, Tuple<string, int, object, XlAutoFilterOperator, object, bool, XlSortOrder>>();

                if (worksheet.AutoFilterMode)
                {
                    AutoFilter autoFilter = worksheet.AutoFilter;
                    Microsoft.Office.Interop.Excel.Range range = autoFilter.Range;
                    // The first row of the filter range is the header row. It is stored as Item2
                    // and later used as the row of the sort key cell.
                    int oldHeader = autoFilter.Range.Row;
                    // '$' signs are stripped, leaving plain A1 text such as A3:F40 that
                    // Worksheet.Range accepts again when restoring.
                    String address = autoFilter.Range.Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, System.Type.Missing, System.Type.Missing].Replace("$","");
                    // Filter fields count from the filter range's first column.
                    for (int i = 1; i <= autoFilter.Filters.Count; i++)
                    {
                        Microsoft.Office.Interop.Excel.Filter filter = autoFilter.Filters[i];
                        if (filter.On)
                        {
                            int key = oldHeader;
                            object criteria1 = filter.Criteria1;
                            XlAutoFilterOperator op = filter.Operator;

                            object criteria2 = null;
                            // Criteria2 is read only for xlAnd and xlOr, where a filter has two
                            // conditions. Otherwise it stays null, and that null makes
                            // RestoreFiltersAndOrder use the one-criterion call.
                            if (op == XlAutoFilterOperator.xlAnd || op == XlAutoFilterOperator.xlOr)
                            {
                                criteria2 = filter.Criteria2;
                            }

                            bool ordered = false;
                            XlSortOrder order = XlSortOrder.xlAscending; // Valore di default
                            // Only fields whose filter is On are stored, each under its own field
                            // number i.
                            filterSettings[i] = Tuple.Create(address, key, criteria1, op, criteria2, ordered, order);
                        }
                    }
                    // With AutoFilter on but no active filter, the entry under key 0 records just
                    // the range and header row, so the drop-down arrows can be recreated without
                    // criteria.
                    if(filterSettings.Count == 0)
                    {
                        filterSettings[0] = Tuple.Create<string, int, object, XlAutoFilterOperator, object, bool, XlSortOrder>(address, oldHeader, null, XlAutoFilterOperator.xlFilterNoFill, null, false, XlSortOrder.xlAscending);
                    }
                }
                return filterSettings;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in SaveFiltersAndOrderHelper", ex);
                return null;
            }
        }
        /// <summary>
        /// Routes RestoreFiltersAndOrder to Core.dispatcher's thread, calling it directly when
        /// already there and through Core.Dispatch otherwise. Errors are only logged.
        /// </summary>
        public static void RestoreFiltersAndOrderHelper(Microsoft.Office.Interop.Excel.Worksheet worksheet, Dictionary<int, System.Tuple<string, int, object, Microsoft.Office.Interop.Excel.XlAutoFilterOperator, object, bool, Microsoft.Office.Interop.Excel.XlSortOrder>> settings)
        {
            try
            {
                if (Thread.CurrentThread == Core.dispatcher.Thread)
                    RestoreFiltersAndOrder(worksheet, settings);
                else
                    Core.Dispatch(RestoreFiltersAndOrder_Callback, worksheet, settings);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in RestoreFiltersHelper", ex);
            }
        }
        /// <summary>
        /// Reapplies settings shaped like those from SaveFiltersAndOrderHelper. It removes any
        /// current AutoFilter, then calls Range.AutoFilter once per entry on the range given by the
        /// first entry's address; the helper stores the same address in every entry. A null or
        /// empty dictionary changes nothing. Exceptions are logged, not rethrown, so entries after
        /// a failing one are not applied.
        /// </summary>
        public static void RestoreFiltersAndOrder(Microsoft.Office.Interop.Excel.Worksheet worksheet, Dictionary<int, Tuple<string, int, object, XlAutoFilterOperator, object, bool, XlSortOrder>> filterSettings)
        {
            try
            {
                Microsoft.Office.Interop.Excel.Range workRange = null;
                if (filterSettings != null)
                {
                    if (filterSettings.Count > 0)
                    {
                        String address = filterSettings.First().Value.Item1;
                        workRange = worksheet.Range[address, System.Type.Missing];

                        // A single-row range has only a header and no data to filter. The method
                        // returns here, before the existing AutoFilter is turned off, so the sheet
                        // keeps its current filter.
                        if (workRange.Rows.Count < 2)
                        {
                            Console.WriteLine("L'intervallo specificato non contiene abbastanza righe per applicare un filtro.");
                            return;
                        }

                        // Turning AutoFilterMode off clears the old filter and its criteria, so
                        // the entries below rebuild it from scratch on workRange.
                        if (worksheet.AutoFilterMode)
                        {
                            worksheet.AutoFilterMode = false; // Disattiva AutoFilterMode
                        }
                        worksheet.Activate();
                    }

                    foreach (var setting in filterSettings)
                    {
                        int column = setting.Key;
                        int key = setting.Value.Item2;
                        object criteria1 = setting.Value.Item3;
                        XlAutoFilterOperator op = setting.Value.Item4;
                        object criteria2 = setting.Value.Item5;
                        bool ordered = setting.Value.Item6;
                        XlSortOrder order = setting.Value.Item7;
                        // Key 0 is the no-criteria marker: calling AutoFilter on field 1 with no
                        // criterion shows the drop-downs without hiding rows.
                        if (column == 0)
                        {
                            workRange.AutoFilter(1, System.Type.Missing, XlAutoFilterOperator.xlAnd, System.Type.Missing, System.Type.Missing); // Attiva l'AutoFilter
                        }
                        else if (criteria2 != null)
                        {
                            // With two conditions, the saved operator joins Criteria1 and
                            // Criteria2, and the last argument keeps the drop-down arrow visible.
                            workRange.AutoFilter(column, criteria1, op, criteria2, true); // Attiva l'AutoFilter
                        }
                        else
                        {
                            // With one criterion the call always passes xlAnd, whatever operator
                            // was saved.
                            workRange.AutoFilter(column, criteria1, XlAutoFilterOperator.xlAnd, System.Type.Missing, System.Type.Missing); // Attiva l'AutoFilter
                        }

                        // Clearing SortFields first makes each ordered entry replace the previous
                        // sort instead of adding a level, so with several ordered entries the last
                        // one decides the order. The key cell sits at the header row (Item2) in
                        // the column numbered by the entry's key.
                        if (ordered)
                        {
                            worksheet.Sort.SortFields.Clear();
                            worksheet.Sort.SortFields.Add(Key: worksheet.Cells[key,column], SortOn: XlSortOn.xlSortOnValues, Order: order, DataOption: XlSortDataOption.xlSortNormal);
                            worksheet.Sort.SetRange(workRange);
                            worksheet.Sort.Header = XlYesNoGuess.xlYes;
                            worksheet.Sort.Apply();
                        }
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                Logger.Error("COMException in RestoreFilters", ex);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in RestoreFilters", ex);
            }
        }


        /// <summary>
        /// Routes GetHiddenColumnsHelper to Core.dispatcher's thread. A failure is logged and gives
        /// null, which RehideColumns accepts and ignores.
        /// </summary>
        public static List<int> GetHiddenColumns(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            try
            {
                if (Thread.CurrentThread == Core.dispatcher.Thread)
                    return GetHiddenColumnsHelper(worksheet);
                return (List<int>)Core.Dispatch(GetHiddenColumns_Callback, worksheet);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in GetHiddenColumnsHelper", ex);
                return null;
            }
        }
        /// <summary>
        /// Lists the 1-based numbers of hidden columns by visiting every column of the worksheet,
        /// one Range per column, so the cost follows the sheet's full column count rather than its
        /// used area. Errors are logged and rethrown, so GetHiddenColumns turns them into null.
        /// </summary>
        public static List<int> GetHiddenColumnsHelper(Microsoft.Office.Interop.Excel.Worksheet worksheet)
        {
            List<int> hiddenColumns = new List<int>();
            try { 
                Microsoft.Office.Interop.Excel.Range columns = worksheet.Columns;

                foreach (Microsoft.Office.Interop.Excel.Range column in columns)
                {
                    if (column.Hidden)
                    {
                        hiddenColumns.Add(column.Column);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in GetHiddenColumnsHelper", ex);
                throw ex;
            }
            return hiddenColumns;
        }
        /// <summary>
        /// Routes RehideColumns to Core.dispatcher's thread. Errors, including those RehideColumns
        /// rethrows, are logged and not passed on.
        /// </summary>
        public static void RehideColumnsHelper(Microsoft.Office.Interop.Excel.Worksheet worksheet, List<int> hiddenColumns)
        {
            try { 
                if (Thread.CurrentThread == Core.dispatcher.Thread)
                    RehideColumns(worksheet, hiddenColumns);
                else
                    Core.Dispatch(RehideColumns_Callback, worksheet, hiddenColumns);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in RehideColumnsHelper", ex);
            }
        }
        /// <summary>
        /// Hides each listed column number. Columns not in the list are not made visible, so this
        /// only adds hidden state back. A null list does nothing; a column number Excel rejects
        /// throws, stops the loop, and is logged and rethrown.
        /// </summary>
        public static void RehideColumns(Microsoft.Office.Interop.Excel.Worksheet worksheet, List<int> hiddenColumns)
        {
            try
            {
                if (hiddenColumns != null)
                {
                    foreach (int column in hiddenColumns)
                    {
                        ((Microsoft.Office.Interop.Excel.Range)worksheet.Columns[column]).Hidden = true;
                    }
                }
            }catch (Exception ex)
            {
                Logger.Error("Exception in RehideColumns", ex);
                throw ex;
            }
        }

        //helper
        public static void RestoreNamesHelper(SSSObj obj, List<NamedRange> names, List<NamedRange> conflictNames, bool overrideExistingNames, bool lockAnimation = true)
        {
            try { 
                // Routes RestoreNames to Core.dispatcher's thread; any failure is logged and
                // swallowed.
                if (Thread.CurrentThread == Core.dispatcher.Thread)
                    RestoreNames(obj, names, conflictNames, overrideExistingNames, lockAnimation);
                else
                    Core.Dispatch(RestoreNames_Callback, obj, names, conflictNames, overrideExistingNames);
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in RestoreNamesHelper", ex);
            }
        }
        /// <summary>
        /// Deletes the names that NamedRange.getNamedRangeToRemove picks from obj.namesList and
        /// names. It then adds each entry of names: sheet-scoped when its nameLocal contains '!',
        /// workbook-scoped otherwise. Names found in conflictNames are skipped unless
        /// overrideExistingNames is true. obj.namesList is rebuilt as a ':'-joined list of the
        /// names actually added.
        /// </summary>
        public static void RestoreNames(SSSObj obj, List<NamedRange> names, List<NamedRange> conflictNames, bool overrideExistingNames, bool lockAnimation = true)
        {
            bool displayAlerts = true;
            Microsoft.Office.Interop.Excel.Names workSheetNames = null;
            Microsoft.Office.Interop.Excel.Names workbookNames = null;
            Logger.Debug("Restoring names...");
            try
            {
                if (lockAnimation)
                    Core.DisableAllExcelAnimations();
                displayAlerts = Core.application.DisplayAlerts;
                // Alerts are turned off so Excel shows no prompts while names are deleted and
                // added. The value saved just before is put back in the finally block, even after
                // an exception.
                Core.application.DisplayAlerts = false;
                workSheetNames = obj.ws.Names;
                // The sheet's parent is cast to Workbook. Its Names collection serves names
                // without '!', and ws.Names serves sheet-scoped ones.
                workbookNames = ((Microsoft.Office.Interop.Excel.Workbook)obj.ws.Parent).Names;
                List<String> namesToRemove = NamedRange.getNamedRangeToRemove(obj.namesList, names);
                // Entries with '!' are keyed by the part after the last '!', the part compared
                // against the sheet's names below. Two entries with the same bare part make
                // ToDictionary throw, which sends the whole restore to the outer catch.
                var worksheetScopedNamesToDelete = namesToRemove
                        .Where(name => name.Contains("!"))
                        .ToDictionary(n => n.Substring(n.LastIndexOf('!') + 1), n => n);
                if (worksheetScopedNamesToDelete.Count > 0)
                {
                    foreach (Microsoft.Office.Interop.Excel.Name name in workSheetNames)
                    {
                        // A sheet-level NameLocal carries its sheet prefix, so its last '!'
                        // segment is compared; for example, Sheet1!Rate matches key Rate. A
                        // failing Delete is ignored and the loop goes on.
                        String[] splitted = name.NameLocal.Split('!');
                        if (worksheetScopedNamesToDelete.ContainsKey(splitted[splitted.Length -1]))
                        {
                            try
                            {
                                name.Delete();
                            }
                            catch { }
                        }
                    }
                }
                var workbookScopedNamesToDelete = namesToRemove
                    .Where(name => !name.Contains("!"))
                    .ToDictionary(n => n, n => n);
                if (workbookScopedNamesToDelete.Count > 0)
                {
                    // Workbook Names also lists sheet-level names as Sheet!Name. These never equal
                    // a key without '!', so only workbook-level names are deleted here.
                    foreach (Microsoft.Office.Interop.Excel.Name name in workbookNames)
                    {
                        if (workbookScopedNamesToDelete.ContainsKey(name.NameLocal))
                        {
                            try
                            {
                                name.Delete();
                            }
                            catch { }
                        }
                    }
                }
                // namesList is emptied here and rebuilt below from the names that are added. It
                // stays empty when names is empty.
                obj.namesList = "";
                if (names.Count > 0)
                {
                    // Table references in the refersTo texts are renamed before any name is added,
                    // so the new names point at the tables' current names.
                    UpdateTableNamesInNamedRanges(obj, names);
                    // Workbook-level entries are deduplicated by nameLocal through ToDictionary,
                    // which throws on a repeat and ends the restore in the outer catch.
                    foreach (var kvp in names.Where(name => !name.nameLocal.Contains("!"))
                        .ToDictionary(n => n.nameLocal, n => n))
                    {
                        var item = kvp.Value;
                        try { 
                            // Only names whose Add succeeds are appended to namesList; a failed
                            // Add is logged and the loop continues.
                            if (overrideExistingNames || !NamedRange.ContainsName(conflictNames,item.nameLocal))
                            {
                                workbookNames.Add(item.nameLocal, item.refersToLocal);
                                if (!obj.namesList.Equals(""))
                                    obj.namesList = obj.namesList + ":";
                                obj.namesList = obj.namesList + item.nameLocal;
                            }
                        }
                        catch (Exception ex) { Logger.Error("Error adding name: " + item.name + " local: " + item.nameLocal + " refersTo: "+ item.refersTo + " local: " + item.refersToLocal, ex);
                            Logger.Error("InnerException: " + ex.InnerException?.ToString());
                        }
                    }
                    workbookNames = null;
                    // Sheet-level entries are added to ws.Names under the part after the last '!',
                    // so they are scoped to obj.ws whatever sheet prefix they carried, while
                    // namesList records the full nameLocal. Example: Sheet1!Rate is added as Rate
                    // and recorded as Sheet1!Rate.
                    foreach (var kvp in names.Where(name => name.nameLocal.Contains("!"))
                        .ToDictionary(n => n.nameLocal.Substring(n.nameLocal.LastIndexOf('!') + 1), n => n)) {
                        var key = kvp.Key;
                        var item = kvp.Value;
                        try
                        {
                            if (overrideExistingNames || !NamedRange.ContainsName(conflictNames,item.nameLocal))
                            { 
                                workSheetNames.Add(key, item.refersToLocal);
                                if (!obj.namesList.Equals(""))
                                    obj.namesList = obj.namesList + ":";
                                obj.namesList = obj.namesList + item.nameLocal;

                            }
                        }catch(Exception ex) {
                            Logger.Error("Error adding name: " + item.name + " local: " + item.nameLocal + " refersTo: " + item.refersTo + " local: " + item.refersToLocal, ex);
                            Logger.Error("InnerException: " + ex.InnerException?.ToString());
                        }
                    }
                    workSheetNames = null;
                }
                Logger.Debug("Imported names: " + obj.namesList);
                // When conflicts were overridden, the overwritten names are taken out of the
                // namesList of every other object of this workbook. The lock keeps the object list
                // stable while it is walked.
                if (overrideExistingNames && conflictNames.Count > 0)
                {
                    lock (SSSObj.SSSObjListLocker)
                    {
                        foreach (SSSObj o in SSSObj.GetWbObjListInternal((Workbook)obj.ws.Parent))
                        {
                            if (o.localId != obj.localId && o.namesList != null && o.namesList != "")
                            {
                                var namesToCheck = o.namesList.Split(':');
                                foreach (NamedRange name in conflictNames) {
                                    // A workbook-level conflict is removed by exact match. A
                                    // sheet-level conflict is removed only from objects on a sheet
                                    // with the same name as obj.ws, by dropping entries that end
                                    // in '!' plus the bare name. Example: namesList
                                    // Rate:Sheet1!Tax with conflict Rate becomes Sheet1!Tax.
                                    if (!name.nameLocal.Contains("!"))
                                    {
                                        if (Array.IndexOf(namesToCheck, name.nameLocal) >= 0)
                                        {
                                            namesToCheck = namesToCheck.Where(value => value != name.nameLocal).ToArray();
                                        }
                                    }else if (o.ws.Name.Equals(obj.ws.Name))
                                    {
                                        var tmpName = name.nameLocal.Substring(name.nameLocal.LastIndexOf('!') + 1);
                                        namesToCheck = namesToCheck.Where(value => !value.EndsWith("!" + tmpName)).ToArray();
                                    }
                                }
                                // An object whose names all conflicted ends up with an empty
                                // string.
                                o.namesList = String.Join(":", namesToCheck);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in RestoreNames", ex);
            }
            finally {
                Logger.Debug("Names restored");
                // Restored in finally together with the animation state, which is re-enabled only
                // when this call disabled it.
                Core.application.DisplayAlerts = displayAlerts;
                if (lockAnimation)
                    Core.EnableAllExcelAnimations();
            }
        }
    }
}
