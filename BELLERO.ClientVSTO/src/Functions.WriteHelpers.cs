/*
 * Copies hyperlinks between ranges by their offsets from the top-left cell, writes formulas
 * through Formula2 with a fallback to Formula, and scans shared objects for edited content.
 * BackupHyperlinks and RestoreHyperlinks work as a pair: offsets taken from one range's corner are
 * replayed onto another range's corner. propagationChanges reads each editable, non-chart,
 * non-pivot object's values or formulas and hashes them. When the hash changes, it marks the
 * object for a full update and clears its pending delta blobs.
 */
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using BELLERO.Client.Common;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace BELLERO.ClientVSTO
{
    partial class Functions
    {
        // Capture each hyperlink’s relative offset from the source range’s top‐left
        private static List<HyperlinkInfo> BackupHyperlinks(Range sourceRange)
        {
            var list = new List<HyperlinkInfo>();
            foreach (Hyperlink h in sourceRange.Hyperlinks)
            {
                var cell = h.Range;
                // Offsets are relative to the source corner. For example, a link in C5 of a range
                // starting at B3 gives rowOff 2 and colOff 1.
                int rowOff = cell.Row - sourceRange.Row;
                int colOff = cell.Column - sourceRange.Column;
                list.Add(new HyperlinkInfo
                {
                    RowOffset = rowOff,
                    ColOffset = colOff,
                    Address = h.Address,
                    SubAddress = h.SubAddress,
                    ScreenTip = h.ScreenTip,
                    TextToDisplay = h.TextToDisplay
                });
            }
            return list;
        }


        /// <summary>
        /// Re‑apply saved hyperlinks onto the destination range.
        /// </summary>
        private static void RestoreHyperlinks(Range destRange, List<HyperlinkInfo> links)
        {
            foreach (var info in links)
            {
                // pick the top‑left cell of the new range plus the offsets
                Range cell = destRange.Cells[1, 1].Offset[info.RowOffset, info.ColOffset];
                destRange.Worksheet.Hyperlinks.Add(
                    cell,
                    info.Address ?? string.Empty,
                    string.IsNullOrEmpty(info.SubAddress) ? Type.Missing : info.SubAddress,
                    string.IsNullOrEmpty(info.ScreenTip) ? Type.Missing : info.ScreenTip,
                    string.IsNullOrEmpty(info.TextToDisplay) ? Type.Missing : info.TextToDisplay
                );
            }
        }

        /// <summary>
        /// Set formula2 with fallback.
        /// </summary>
        private static void SetFormula2WithFallback(Range dest, object[,] values)
        {
            try
            {
                // Formula2 is set by late-bound reflection. This lets the call compile and run
                // even when the interop type doesn't expose the property, and any failure in that
                // case is thrown here.
                dest.GetType().InvokeMember("Formula2", System.Reflection.BindingFlags.SetProperty, null, dest, new object[] { values });
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in SetFormula2WithFallback", ex);
                // If setting Formula2 throws, the same array is written through Formula instead.
                dest.Formula = values;
            }
        }

        private static void propagationChanges()
        {
            try
            {
                // The whole scan runs while holding the object-list lock. Any exception stops the
                // scan for all remaining objects and is logged by the outer catch.
                lock (SSSObj.SSSObjListLocker)
                {
                    List<SSSObj> needDownloadCheck = SSSObj.GetObjListInternal();
                    foreach (SSSObj nextObjForUpdate in needDownloadCheck)
                    {
                        if (nextObjForUpdate.getPermission() == ViewPermissionType.EDIT
                            && nextObjForUpdate.type != ObjType.CHART && nextObjForUpdate.type != ObjType.PIVOT_TABLE
                            && nextObjForUpdate.partialType != PartialType.CHART)
                        {
                            object[,] values;
                            Range range = nextObjForUpdate.GetRange(false);
                            // A full-sheet range is cut down to the area from A1 to the furthest
                            // used cell, which avoids reading every cell on the sheet.
                            if (RibbonUI.IsFullSheet(range))
                            {
                                Range firstCell = nextObjForUpdate.ws.Cells[1, 1];
                                Range lastCell = nextObjForUpdate.ws.UsedRange;
                                // The last row is the first used row plus the row count minus one.
                                // For example, UsedRange starting at row 2 with 10 rows ends at
                                // row 11.
                                int lastCellRow = lastCell.Row + lastCell.Rows.Count - 1;
                                int lastCellCol = lastCell.Column + lastCell.Columns.Count - 1;
                                foreach (Microsoft.Office.Interop.Excel.ListObject listObj in nextObjForUpdate.ws.ListObjects)
                                {
                                    // Each table's bottom-right corner can push the extent
                                    // further. A table ending at row 20 raises the last row from
                                    // 11 to 20.
                                    if (lastCellRow < listObj.Range.Row + listObj.Range.Rows.Count - 1)
                                    {
                                        lastCellRow = listObj.Range.Row + listObj.Range.Rows.Count - 1;
                                    }
                                    if (lastCellCol < listObj.Range.Column + listObj.Range.Columns.Count - 1)
                                    {
                                        lastCellCol = listObj.Range.Column + listObj.Range.Columns.Count - 1;
                                    }
                                }
                                lastCell = nextObjForUpdate.ws.Cells[lastCellRow, lastCellCol];
                                range = nextObjForUpdate.ws.Range[firstCell, lastCell];
                            }
                            Microsoft.Office.Interop.Excel.Range rows = range.Rows;
                            Microsoft.Office.Interop.Excel.Range columns = range.Columns;
                            // For a single cell, Value2 and Formula return a scalar, not an array.
                            // The scalar is wrapped so both paths produce the same array shape.
                            if (rows.Count == 1 && columns.Count == 1)
                            {
                                // The array is built with lower bounds of 1 so it indexes the same
                                // way as the 1-based arrays Excel returns for multi-cell ranges.
                                values = (object[,])Array.CreateInstance(typeof(object), new int[2] { 1, 1 }, new int[2] { 1, 1 });
                                // The error check comes first, so an error cell is converted even
                                // when formulas are being exported.
                                if (Core.IsXLCVErr(range.Value2)) // Excel error value, covert to xlCVErr
                                {
                                    values[1, 1] = Core.getXLCVErr(range.Value2);
                                }
                                else if (nextObjForUpdate.exportFormula)
                                {
                                    values[1, 1] = range.Formula;
                                }
                                else
                                {
                                    values[1, 1] = range.Value2;
                                }
                            }
                            else
                            {
                                if (nextObjForUpdate.exportFormula)
                                {
                                    values = (object[,])range.Formula;
                                }
                                else
                                {
                                    values = (object[,])range.Value2;
                                }
                                // Every cell is checked because Excel error values can appear
                                // anywhere in a multi-cell array. They are replaced in place
                                // before hashing.
                                for (int row = 1; row <= values.GetLength(0); row++)
                                {
                                    for (int col = 1; col <= values.GetLength(1); col++)
                                    {
                                        if (Core.IsXLCVErr(values[row, col]))
                                        {
                                            values[row, col] = Core.getXLCVErr(values[row, col]);
                                        }
                                    }
                                }
                            }
                            // Hashing the serialized matrix detects any change in content without
                            // storing the previous values.
                            string hash = BELLERO.Client.Common.CommonUtil.getMd5Hash(_MatrixToData(values));
                            if (nextObjForUpdate.hash != hash)
                            {
                                // A changed hash resets the delta state: deltaCount goes back to 1
                                // and the new hash is stored, so the same content isn't flagged
                                // again.
                                nextObjForUpdate.deltaCount = 1;
                                nextObjForUpdate.hash = hash;
                                List<FileBlob> arr = null;
                                // memoryDelta is shared, so it is locked while the blob list is
                                // looked up and cleared.
                                lock (Core.memoryDelta)
                                {
                                    if (!Core.memoryDelta.TryGetValue(nextObjForUpdate.localId, out arr))
                                    {
                                        // A missing entry is only logged. The object is still
                                        // marked for a FULL update, and there is simply no list to
                                        // clear.
                                        Logger.Error("memoryDelta.TryGetValue not found for localId= " + nextObjForUpdate.localId);
                                    }
                                    nextObjForUpdate.needUpdate = NeedUpdate.FULL;
                                    if (arr != null)
                                    {
                                        // Pending delta blobs are dropped because the FULL update
                                        // replaces them.
                                        arr.Clear();
                                    }
                                }
                                // Only automatic objects wake the background thread. Non-automatic
                                // objects keep the FULL flag until something else processes them.
                                if (nextObjForUpdate.isAutomatic)
                                {
                                    Core.TriggerBackgroundThread();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error in propagationChanges", e);
            }
        }
}
}
