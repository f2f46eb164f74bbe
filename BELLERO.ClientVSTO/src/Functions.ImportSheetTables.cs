/*
 * Moves the tables found on an import worksheet onto each table's own worksheet and keeps the two
 * lookup tables in step. Tables already known by name have their position recorded, their display
 * options and style copied, and their contents pasted at A1 of their own sheet. Unknown tables are
 * cut to a newly added worksheet and registered in both dictionaries. Any entry still flagged for
 * removal afterwards has its worksheet deleted and is dropped from both dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    partial class Functions
    {
        public static void MoveTablesFromImportWs(SSSObj obj, Worksheet importWs, Dictionary<string, Table> tables)
        {
            try
            {
                if (tables == null)
                    return;

                // The list objects are snapshotted with ToList because the unknown-table branch
                // cuts tables off importWs, which changes the live ListObjects collection during
                // the loop.
                foreach (ListObject listObject in importWs.ListObjects.Cast<ListObject>().ToList())
                    if (tables.ContainsKey(listObject.Name))
                    {
                        Table tableFromDic;
                        if (tables.TryGetValue(listObject.Name, out tableFromDic))
                        {
                            // The recorded row, column and size describe where the table sat on
                            // the import sheet, not where it ends up on its own sheet.
                            tableFromDic.row = listObject.Range.Row;
                            tableFromDic.col = listObject.Range.Column;
                            tableFromDic.rows = listObject.Range.Rows.Count;
                            tableFromDic.cols = listObject.Range.Columns.Count;
                            // Clearing the flag keeps this table out of the deletion pass at the
                            // end of the method.
                            tableFromDic.toRemove = false;
                            ListObject currTable = tableFromDic.ws.ListObjects[tableFromDic.localName];
                            currTable.ShowHeaders = listObject.ShowHeaders;
                            if (listObject.ShowHeaders && listObject.ShowAutoFilter)
                            {
                                try
                                {
                                    // A failure here is logged and swallowed so the remaining
                                    // options are still copied.
                                    currTable.ShowAutoFilterDropDown = listObject.ShowAutoFilterDropDown;
                                }
                                catch
                                {
                                    Logger.Error("Exception in set ShowAutoFilterDropDown");
                                }
                            }
                            currTable.ShowTableStyleColumnStripes = listObject.ShowTableStyleColumnStripes;
                            currTable.ShowTableStyleFirstColumn = listObject.ShowTableStyleFirstColumn;
                            currTable.ShowTableStyleLastColumn = listObject.ShowTableStyleLastColumn;
                            currTable.ShowTableStyleRowStripes = listObject.ShowTableStyleRowStripes;
                            currTable.ShowTotals = listObject.ShowTotals;
                            // Only styles from the Light, Medium and Dark families are applied;
                            // any other style, or none (no TableStyle object), leaves the current
                            // one unchanged.
                            if (listObject.TableStyle is TableStyle style && (style.Name.Contains("TableStyleMedium") ||
                                style.Name.Contains("TableStyleDark") ||
                                style.Name.Contains("TableStyleLight")))
                                currTable.TableStyle = listObject.TableStyle;
                            // Moving the table to A1 first lets the resize and pastes below use
                            // fixed coordinates starting at row 1, column 1.
                            currTable.Range.Cut(tableFromDic.ws.Cells[1, 1]);
                            // The totals row is left out of the resize range; with 10 rows and
                            // totals on, the table is resized to 9 rows and the totals row follows
                            // in row 10.
                            ResizeTableWithFilters(currTable, tableFromDic.ws.Range[tableFromDic.ws.Cells[1, 1], tableFromDic.ws.Cells[tableFromDic.rows - (currTable.ShowTotals ? 1 : 0), tableFromDic.cols]]);
                            // A one-row table is pasted as its first cell, then the remaining
                            // cells starting at B1.
                            if (listObject.Range.Rows.Count == 1)
                            {
                                Range copyRange = importWs.Cells[listObject.Range.Row, listObject.Range.Column];
                                Range pasteRange = tableFromDic.ws.Cells[1, 1];
                                // The name is read before the paste so it can be written back when
                                // only the single cell is copied.
                                string origName = pasteRange.ListObject.Name;
                                copyRange.Copy(pasteRange);
                                if (listObject.Range.Columns.Count > 1)
                                {
                                    Range pasteRange2 = importWs.Range[importWs.Cells[listObject.Range.Row, listObject.Range.Column + 1], importWs.Cells[listObject.Range.Row, listObject.Range.Column + listObject.Range.Columns.Count - 1]];
                                    pasteRange2.Copy(tableFromDic.ws.Cells[1, 2]);
                                }
                                else
                                    pasteRange.ListObject.Name = origName;
                            }
                            else
                            {
                                // Header row is pasted at A1.
                                importWs.Range[importWs.Cells[listObject.Range.Row, listObject.Range.Column], importWs.Cells[listObject.Range.Row, listObject.Range.Column + listObject.Range.Columns.Count - 1]].Copy(tableFromDic.ws.Cells[1, 1]);
                                if (!currTable.ShowTotals)
                                {
                                    // With no totals row, every row after the header is pasted
                                    // starting at A2.
                                    importWs.Range[importWs.Cells[listObject.Range.Row + 1, listObject.Range.Column], importWs.Cells[listObject.Range.Row + listObject.Range.Rows.Count - 1, listObject.Range.Column + listObject.Range.Columns.Count - 1]].Copy(tableFromDic.ws.Cells[2, 1]);
                                }
                                else
                                {
                                    // With totals, the body stops one row short; for a table at
                                    // row 5 with 10 rows, rows 6 to 13 go to A2.
                                    importWs.Range[importWs.Cells[listObject.Range.Row + 1, listObject.Range.Column], importWs.Cells[listObject.Range.Row + listObject.Range.Rows.Count - 2, listObject.Range.Column + listObject.Range.Columns.Count - 1]].Copy(tableFromDic.ws.Cells[2, 1]);
                                    // The totals row (row 14 in that example) is pasted on target
                                    // row 10, which is Rows.Count, so it lands just below the
                                    // 9-row resized table.
                                    importWs.Range[importWs.Cells[listObject.Range.Row + listObject.Range.Rows.Count - 1, listObject.Range.Column], importWs.Cells[listObject.Range.Row + listObject.Range.Rows.Count - 1, listObject.Range.Column + listObject.Range.Columns.Count - 1]].Copy(tableFromDic.ws.Cells[listObject.Range.Rows.Count, 1]);
                                }
                            }
                        }
                        else
                            Logger.Error("Error in get tables.TryGetValue for table name: " + listObject.Name);
                    }
                    else
                    {
                        // The new worksheet is added to the workbook that owns obj.ws.
                        Worksheet wsToAdd = (Worksheet)((Workbook)obj.ws.Parent).Worksheets.Add(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        String originalWsName = listObject.Name;
                        int row = listObject.Range.Row;
                        int col = listObject.Range.Column;
                        int rows = listObject.Range.Rows.Count;
                        int cols = listObject.Range.Columns.Count;
                        bool showAutoFilterDropDown = false; 
                        // The dropdown setting is read before the cut so it can be reapplied to
                        // the table on the new sheet.
                        showAutoFilterDropDown = listObject.ShowAutoFilterDropDown;
                        listObject.Range.Cut((Range)wsToAdd.Cells[1, 1]);
                        // The freshly added sheet holds only the table just cut onto it, so it is
                        // taken as the first list object there.
                        ListObject newTable = wsToAdd.ListObjects[1];
                        String name = newTable.Name;
                        if (newTable.ShowHeaders && newTable.ShowAutoFilter)
                        {
                            try
                            {
                                newTable.ShowAutoFilterDropDown = showAutoFilterDropDown;
                            }
                            catch
                            {
                                Logger.Error("Exception in set ShowAutoFilterDropDown");
                            }
                        }
                        // The table is stored under its import-sheet name as originalName, with
                        // the name it carries on the new sheet as its local name.
                        Table table = new Table(name, originalWsName, row, col, rows, cols, wsToAdd, (List<CustomFilter>)null, false);
                        tables.Add(table.originalName, table);
                        // Any existing entry under the same local name is replaced, so the Add
                        // below does not fail on a duplicate key.
                        if (obj.tablesName.ContainsKey(name))
                            obj.tablesName.Remove(name);
                        obj.tablesName.Add(name, new TableName(name, originalWsName));
                    }
                // Values are snapshotted so entries can be removed from tables inside the loop.
                foreach (Table tableToRemove in tables.Values.ToList())
                    if (tableToRemove.toRemove)
                    {
                        // Removing a table deletes its whole worksheet, then drops it from both
                        // dictionaries by original and local name.
                        tableToRemove.ws.Delete();
                        tables.Remove(tableToRemove.originalName);
                        obj.tablesName.Remove(tableToRemove.localName);
                    }
            }
            catch (Exception exp)
            {
                // The exception is logged here and then rethrown to the caller.
                Logger.Error("Exception in MoveTablesFromImportWs", exp);
                throw exp;
            }
        }
    }
}
