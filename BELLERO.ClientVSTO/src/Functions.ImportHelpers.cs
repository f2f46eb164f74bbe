/*
 * Imports data into Excel worksheets. It writes pulled values into a sheet range while keeping the
 * formulas outside the updated areas, and merges diff arrays into local values. It also finds and
 * hides chart-data sheets, names sheets within Excel's rules, and resizes tables without losing
 * their autofilters. _HandleGetDataFS runs data work on the dispatcher's thread, either directly
 * or through Core.Dispatch. GetXLS_Helper undoes its animation lock in a finally block, and
 * GetDataUI does the same for the Error.eventMask flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Office.Interop.Excel;

using BELLERO.Client.Common;


namespace BELLERO.ClientVSTO
{
    static partial class Functions
    {
        /// <summary>
        /// Resizes a table while keeping its active autofilters. The filters are captured and
        /// cleared, the table is resized, and then the filters are reapplied. Any failure is logged
        /// and rethrown to the caller.
        /// </summary>
        private static void ResizeTableWithFilters(ListObject table, Microsoft.Office.Interop.Excel.Range newRange)
        {
            try
            {
                // Save filters
                var af = table.AutoFilter;
                // Field is the 1-based filter index, which is also the table column position that
                // Range.AutoFilter expects when the filters are restored.
                var filters = new List<(int Field, object Criteria1, object Criteria2, XlAutoFilterOperator Operator)>();

                if (af != null && af.Filters != null)
                {
                    for (int i = 1; i <= af.Filters.Count; i++)
                    {
                        var f = af.Filters[i];
                        if (f.On)
                        {
                            // With operator 0 no second criterion is kept, so such a filter is
                            // restored from Criteria1 alone.
                            if (f.Operator != 0)
                                filters.Add((i, f.Criteria1, f.Criteria2, f.Operator));
                            else
                                filters.Add((i, f.Criteria1, null, f.Operator));
                        }
                    }

                    // Clear filters before resize
                    table.AutoFilter.ShowAllData();
                }

                // Resize
                try
                {
                    table.Resize(newRange);
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception in ResizeTableWithFilters table.Resize");
                    throw ex;
                }

                // Restore filters
                if (filters.Count > 0)
                {
                    foreach (var (Field, Criteria1, Criteria2, Operator) in filters)
                    {
                        // Filters on columns that the resize removed are dropped, because their
                        // field index no longer exists.
                        if (Field > table.ListColumns.Count)
                            continue;
                        if (Criteria2 != null)
                        {
                            if (Operator != 0)
                                table.Range.AutoFilter(Field, Criteria1, Operator, Criteria2);
                            else
                                table.Range.AutoFilter(Field, Criteria1, XlAutoFilterOperator.xlAnd);
                        }
                        else
                        {
                            // A filter with neither criterion is not reapplied.
                            if (Criteria1 != null)
                            {
                                if (Operator != 0)
                                    table.Range.AutoFilter(Field, Criteria1, Operator);
                                else
                                    table.Range.AutoFilter(Field, Criteria1, XlAutoFilterOperator.xlAnd);
                            }
                        }
                    }
                    // Applies the restored criteria against the contents of the new range.
                    table.AutoFilter.ApplyFilter();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in ResizeTableWithFilters", ex);
                throw ex;
            }
        }


        /// <summary>
        /// Scans the sheets from last to first, so the last sheet whose name starts with
        /// SSS_CHART_DATA is returned. Throws when no sheet matches.
        /// </summary>
        private static Worksheet GetChartDataSheetFromTemplate(Workbook importWb)
        {
            for (int i= importWb.Worksheets.Count; i > 0; i--)
            {
                var aux = (Worksheet)importWb.Worksheets[i];
                if (aux.Name.StartsWith("SSS_CHART_DATA"))
                    return aux;
            }
            throw new Exception("No SSS_CHART_DATA sheet found in workbook " + importWb.Name);
        }


        /// <summary>
        /// Marks the named chart-data sheet in obj.ws's workbook as very hidden, which Excel's
        /// Unhide dialog does not list. Errors are only logged, so a missing sheet does not stop
        /// the caller.
        /// </summary>
        private static void HideChartDataSheet(SSSObj obj)
        {
            Workbook tempWb = null;
            try
            {
                // A null name means there is nothing to hide.
                if (obj.chartDataSheetName != null)
                {
                    tempWb = (Workbook)obj.ws.Parent;
                    var aux = (Worksheet)tempWb.Worksheets[obj.chartDataSheetName];
                    aux.Visible = XlSheetVisibility.xlSheetVeryHidden;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error hiding chart data sheet", ex);
            }
        }



        /// <summary>
        /// Names the sheet after baseName, replacing characters Excel rejects in sheet names and
        /// keeping to its 31-character limit. When Excel rejects a name, for example a duplicate,
        /// it appends " (n)" and retries, up to 100 attempts in all.
        /// </summary>
        private static void SetWorksheetName(Worksheet ws, string baseName)
        {
            int retry = 0;

            baseName = baseName.Replace('/', '-')
                               .Replace('\\', '-')
                               .Replace('?', ' ')
                               .Replace('*', ' ')
                               .Replace(':', ' ')
                               .Replace('[', '(')
                               .Replace(']', ')');

            do
            {
                string name;
                // On the first try the name is only truncated. Later tries reserve room for the
                // suffix: the digits of retry plus three characters for the space and parentheses.
                // Example, retry 12: 31-(2+3)=26 characters plus " (12)" gives 31.
                if (retry == 0)
                    name = baseName.Substring(0, Math.Min(baseName.Length, 31));
                else
                    name = baseName.Substring(0, Math.Min(baseName.Length, 31 - (retry.ToString().Length + 3))) + " (" + retry.ToString() + ")";
                try
                {
                    ws.Name = name;
                    // Leaving through break keeps retry below 100, which is how the check after
                    // the loop tells success from exhaustion.
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error("Name unavailable. " + name, ex);
                }
                retry++;
            } while (retry != 100);
            if (retry == 100)
                Logger.Error("Name assign failed");
        }


#pragma warning disable CS0168 
        /// <summary>
        /// Runs the import through _GetXLS_Sub, optionally with Excel animations locked for its
        /// duration. The ref lists and flag are passed straight through to the callee.
        /// </summary>
        public static void GetXLS_Helper(
            SSSObj obj, string template, 
            Dictionary<string, Table> tables, 
            ref List<NamedRange> names, ref List<NamedRange> conflictNames, 
            ref bool overrideExistingNames,
            bool template_update = false, bool first_import = false, bool lockAnimation = true)
        {

           Workbook importWb = (Workbook)obj.ws.Parent;
            // An empty Path means the workbook has never been saved to disk. Clearing Saved makes
            // Excel treat it as changed, so closing it prompts to save.
            if (importWb.Path == "" && importWb.Saved)
            {
                importWb.Saved = false;
            }

            try
            {
                if (lockAnimation)
                    Core.DisableAllExcelAnimations();

                _GetXLS_Sub(obj, template, template_update, first_import, tables, ref names, ref conflictNames, ref overrideExistingNames);
            }
            finally
            {
                // Runs even when the import throws, so animations are not left disabled.
                if (lockAnimation)
                    Core.EnableAllExcelAnimations();
            }
        }

        /// <summary>
        /// Receives diff of size==local and applies 
        /// elements in diff
        /// </summary>
        /// <param name="local"></param>
        /// <param name="diff"></param>
        /// <returns></returns>
        public static object[,] _ApplyDiff(object[,] local, object[,] diff)
        {
            // The result is 1-based and takes diff's dimensions. Both inputs are read from index 1
            // as well, so they must also be 1-based arrays.
            var result = (object[,])Array.CreateInstance(
                    typeof(object), new int[2] { diff.GetLength(0), diff.GetLength(1) },
                    new int[2] { 1, 1 });

            // Example: local 2x2 and diff 3x2, with the marker at [1,2] and [3,1]. result[1,2]
            // copies local[1,2], row 3 takes diff's values, and result[3,1] stays null. Every diff
            // cell must be non-null, because Equals is called on it.
            for (int i = 1; i <= result.GetLength(0); i++)
            {
                for (int j = 1; j <= result.GetLength(1); j++)
                {
                    // Cells inside local's bounds can fall back to the local value; cells beyond
                    // them have only diff.
                    if ( i <= local.GetLength(0) && j <= local.GetLength(1))
                    {
                        //if it's x1A we preseve the local value
                        if (diff[i, j].Equals(Char.ConvertFromUtf32(26)))
                        {
                            result[i, j] = local[i, j];
                        }
                        else
                        {
                            result[i, j] = diff[i, j];
                        }
                    }
                    else
                    {
                        //If it's x1A outside local there is nothing to preserve.
                        if (diff[i, j].Equals(Char.ConvertFromUtf32(26)))
                        {
                            Logger.Info("Malformed (x1A). Probably I've lost some events");
                            // The marker is blanked in the caller's diff array, while result keeps
                            // null at this cell.
                            diff[i, j] = "";
                        }
                        else
                        {
                            result[i, j] = diff[i, j];
                        }
                    }
                }
            }

            return result;

        }




        /// <summary>
        /// Runs GetDataUI_FS on the dispatcher's thread and returns its int result. If already on
        /// that thread it calls it directly; otherwise it goes through Core.Dispatch. Exceptions
        /// are logged and rethrown.
        /// </summary>
        public static int _HandleGetDataFS(SSSObj obj, PullResponse newView, 
            bool configureNewObject, Dictionary<string, Table> tables, bool propagation = true, bool lockAnimation = true)
        {
            try
            {
                GC.Collect();
                int result;
                if (System.Threading.Thread.CurrentThread == Core.dispatcher.Thread)
                {
                    result = GetDataUI_FS(obj, newView, false, configureNewObject, tables, propagation, lockAnimation);
                }
                else
                {
                    // The argument array follows the direct call's parameter order after obj, and
                    // its result is cast back to int.
                    result = (int)Core.Dispatch(GetDataUI_FS_Callback, obj, new object[] { newView, false, configureNewObject, tables, propagation, lockAnimation });
                }
                GC.Collect();

                return result;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in _HandleGetDataFS", ex);
                throw ex;
            }
        }



        /// <summary>
        /// Writes values into the sheet over the object's range. It reads the range's current
        /// formulas, overwrites only the cells covered by areas, and writes the whole array back,
        /// so cells outside the areas keep their formulas. Returns 0 on success and -1 on any
        /// exception, including an unsupported object type.
        /// </summary>
        static private int GetDataUI(SSSObj obj, object[,] values, List<SSSArea> areas, string data)
        {
            Microsoft.Office.Interop.Excel.Range rng = null;
            try
            {
                Logger.Info("GetDataUI. " + obj.id + "," + obj.type.ToString());

                // eventMask stays set for the whole write and is cleared in finally, even on
                // failure.
                BELLERO.Client.Common.Error.eventMask = true;

                // With remoteRows -1 the range starts at A1 and is sized by values' dimensions.
                // Table objects use their stored origin and remote size. Any other case throws and
                // ends in -1.
                if (obj.remoteRows == -1)
                    rng = obj.ws.Range[obj.ws.Cells[1, 1], obj.ws.Cells[values.GetLength(0), values.GetLength(1)]];
                else if (obj.type == ObjType.Table)
                    rng = obj.ws.Range[obj.ws.Cells[obj.firstRow, obj.firstCol], obj.ws.Cells[obj.firstRow + obj.remoteRows - 1, obj.firstCol + obj.remoteCols - 1]];
                else
                {
                    Logger.Error("Exception in GetDataUI");
                    throw new Exception("Unsupported");
                }

                object[,] backupArray;
                // For a single cell, Formula returns a scalar rather than an array, so it is
                // wrapped in a 1x1 1-based array. In both branches Parser receives firstCol-1 and
                // firstRow-1, the range's offset from A1.
                if (rng.Rows.Count == 1 && rng.Columns.Count == 1)
                {
                    backupArray = (object[,])Array.CreateInstance(typeof(object), new int[2] { 1, 1 }, new int[2] { 1, 1 });
                    //this is needed to map the formulas to cells and avoid error because of scalar value
                    backupArray[1, 1] = Parser.ShiftFormula(rng.Formula.ToString(), obj.firstCol - 1, obj.firstRow - 1, obj.ws.Name, rng.get_Value(Type.Missing));
                }
                else
                    backupArray = Parser.ShiftMatrix((object[,])rng.Formula, null, obj.firstCol - 1, obj.firstRow - 1, rng.get_Value(Type.Missing), obj.ws.Name);
                // Area coordinates are 1-based within the range, while values is read from index
                // 0, hence the minus one. Example: an area at firstRow 2, firstCol 3 with 2 rows
                // and 1 column sets backupArray[2,3] and [3,3] from values[1,2] and values[2,2].
                foreach (var a in areas)
                {
                    for (int i = a.firstRow; i <= a.firstRow + a.rows - 1; i++)
                    {
                        for (int j = a.firstCol; j <= a.firstCol + a.cols - 1; j++)
                        {
                            backupArray[i, j] = values[i - 1, j - 1];
                        }
                    }
                }

                // Writes the merged formulas and values back in a single call.
                SetFormula2WithFallback(rng, backupArray);

                Logger.Error("APPLY VALUES : " + backupArray.ToString());
                Logger.Info("GetDataUI() done");

                return 0;
            }
            catch (Exception ex)
            {
                Logger.Error("GetDataUI exception or rejected call on UI-thread", ex);
                return -1;
            }
            finally
            {
                BELLERO.Client.Common.Error.eventMask = false;
            }
        }

#pragma warning restore CS0168
    }




}
