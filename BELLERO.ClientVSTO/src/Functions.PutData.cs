/*
 * Moves cell data between Excel ranges and a flat text format, and checks edits against shared
 * areas. PutData_Helper reads an object's values on the dispatcher thread and flattens them into
 * UTF-8 text. In that text 0x1f separates cells, 0x1e separates rows and 0x1d separates areas, and
 * a hash of the same values is stored on the object. _DataToMatrix and _MatrixToData convert
 * between that text and 1-based object arrays, and _SharingDiff uses both to mark unchanged cells.
 * _GetAreas parses R1C1 area lists into SSSArea offsets, which _ValidateRangeEdit maps back onto a
 * sheet to test whether an edit stays inside them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using Microsoft.Office.Interop.Excel;
using Core = BELLERO.ClientVSTO.Core;
using System.Globalization;
using System.Threading;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    partial class Functions
    {
        /// <summary>
        /// Returns true when the edit is on another sheet or misses outerRange entirely. For an
        /// edit that touches outerRange it returns true only when every edited cell lies in the
        /// union of the areas, and false when areas is empty.
        /// </summary>
        public static bool _ValidateRangeEdit(Range editRange, Range outerRange, List<SSSArea> areas)
        {
            Range target_range = null;
            if (!editRange.Worksheet.Equals(outerRange.Worksheet))
            {
                return true;
            }
            if (Core.application.Intersect(editRange, outerRange) == null)
            {
                return true;
            }
            if (areas.Count == 0)
            {
                return false;
            }

            foreach (SSSArea area in areas)
            {
                if (target_range == null)
                {
                   
                    // Area offsets are 1-based inside outerRange: with outerRange at row 5, column
                    // 3, an area at firstRow 2, firstCol 1 with 3 rows and 2 cols covers row 6,
                    // column 3 through row 8, column 4.
                    target_range = editRange.Worksheet.Range[editRange.Worksheet.Cells[outerRange.Row + area.firstRow - 1, outerRange.Column + area.firstCol - 1],
                        editRange.Worksheet.Cells[outerRange.Row + area.firstRow + area.rows - 2, outerRange.Column + area.firstCol + area.cols - 2]];
                }
                else
                {
                    target_range = Core.application.Union(
                        target_range,
                        editRange.Worksheet.Range[editRange.Worksheet.Cells[outerRange.Row + area.firstRow - 1, outerRange.Column + area.firstCol - 1],
                            editRange.Worksheet.Cells[outerRange.Row + area.firstRow + area.rows - 2, outerRange.Column + area.firstCol + area.cols - 2]]);
                }
            }
            // Intersects the edit with the union of all areas built above.
            Range intr = outerRange.Worksheet.Application.Intersect(target_range, editRange);
            if (intr == null)
            {
                return false;
            }
            else if (intr.Count == editRange.Count)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Parses a comma-separated list of single R1C1 cells or R1C1:R1C1 blocks into SSSArea
        /// values. A null string gives an empty list, and any part with more than one colon or no
        /// RnCn match logs an error and throws.
        /// </summary>
        public static List<SSSArea> _GetAreas(string rangeStr)
        {
            List<SSSArea> areas = new List<SSSArea>();
            if (rangeStr == null)
            {
                return new List<SSSArea>();
            }
            // The pattern is not anchored, so the first RnCn found anywhere in a part is the one
            // used.
            Regex re = new Regex(@"R(\d+)C(\d+)");
            foreach (string s in rangeStr.Split(','))
            {
                string[] elms = s.Split(':');
                if (elms.Length != 1 && elms.Length != 2)
                {
                    Logger.Error("Exception in _GetAreas");
                    throw new System.Exception("Wrong range string (1)");
                }
                Match m1 = re.Match(elms[0]);
                if (!m1.Success)
                {
                    Logger.Error("Exception in _GetAreas2");
                    throw new System.Exception("Wrong range string (2)");
                }
                int firstRow = Convert.ToInt32(m1.Groups[1].Value);
                int firstCol = Convert.ToInt32(m1.Groups[2].Value);
                int rows, cols;
                if (elms.Length == 1)
                {
                    rows = cols = 1;
                }
                else
                {
                    Match m2 = re.Match(elms[1]);
                    if (!m2.Success)
                    {
                        Logger.Error("Exception in _GetAreas3");
                        throw new System.Exception("Wrong range string (3)");
                    }
                    // Sizes come from the two corners, counted inclusively: R2C3:R4C5 gives
                    // firstRow 2, firstCol 3, rows 3, cols 3.
                    rows = Convert.ToInt32(m2.Groups[1].Value) - firstRow + 1;
                    cols = Convert.ToInt32(m2.Groups[2].Value) - firstCol + 1;
                }
                areas.Add(new SSSArea(firstRow, firstCol, rows, cols));
            }
            return areas;
        }

        /// <summary>
        /// Gets the object's values from PutDataUI, called directly on the dispatcher thread or
        /// dispatched to it from other threads. It then replaces the returned values with the
        /// encoded buffer and sets obj.hash.
        /// </summary>
        public static ResponsePutData PutData_Helper(SSSObj obj, bool sendToServer)
        {
            string value2;
            StringBuilder fullDiff = new StringBuilder();

            ResponsePutData responsePutData = null;
            object[,] matrix = null;
            List<SSSArea> areas;
            byte[] data;
            if (Thread.CurrentThread == Core.dispatcher.Thread)
            {
                responsePutData = PutDataUI(obj);
                matrix = responsePutData.values;
            }
            else
            {
                responsePutData = (ResponsePutData)Core.Dispatch(PutDataUICallback, obj);
                matrix = responsePutData.values;
            }
            // When no values come back, chart and shapes objects and calls from other threads get
            // the response back unchanged. A non-chart object read on the dispatcher thread throws
            // RejectedCallException.
            if (matrix == null)
            {
                if ((Thread.CurrentThread == Core.dispatcher.Thread) & (obj.partialType != PartialType.CHART) & (obj.type != BELLERO.Client.Common.ObjType.CHART) & (obj.type != BELLERO.Client.Common.ObjType.SHAPES))
                {
                    Logger.Error("Error during PutDataHelper. PutData aborted");
                    throw new BELLERO.Client.Common.RejectedCallException("Error during PutDataHelper");
                }
                return responsePutData;
            }

            switch (obj.type)
            {
                case BELLERO.Client.Common.ObjType.SHEET:
                case BELLERO.Client.Common.ObjType.SHAPES:
                case BELLERO.Client.Common.ObjType.RANGE:
                case BELLERO.Client.Common.ObjType.TABLE:
                case BELLERO.Client.Common.ObjType.SLIDER:
                // The kinds the SSSObj constructors give (what was read is told by partialType).
                case BELLERO.Client.Common.ObjType.INTERVAL:
                case BELLERO.Client.Common.ObjType.UPLFIRST:
                case BELLERO.Client.Common.ObjType.COEDIT:
                case BELLERO.Client.Common.ObjType.SNAPSHOT:
                // The kind ListForm gives a view it imports, sent again when restored by its owner.
                case BELLERO.Client.Common.ObjType.DataSet:
                    // Every supported kind is encoded as a single area covering the whole value
                    // matrix.
                    areas = new List<SSSArea>();
                    areas.Add(new SSSArea(1, 1, matrix.GetLength(0), matrix.GetLength(1)));
                    break;
                default:
                    Logger.Error("Exception in PutData_Helper");
                    throw new System.Exception("Unsupported");
            }

            for (int i = 0; i < areas.Count; i++)
            {

                SSSArea area = areas[i];

                // The loops run over 0-based offsets and index with +1 because the matrix is
                // 1-based; with the single area, these offsets span every cell.
                for (int row = area.firstRow - 1; row <= area.firstRow + area.rows - 2; row++)
                {
                    for (int col = area.firstCol - 1; col <= area.firstCol + area.cols - 2; col++)
                    {
                        // A null cell is written as empty text, so it still takes its place
                        // between separators.
                        if (matrix[row + 1, col + 1] == null)
                        {
                            value2 = "";
                        }
                        else if (matrix[row + 1, col + 1] is double)
                        {
                            // Doubles use the invariant culture, so 1.5 is written with a dot
                            // whatever the user's locale.
                            value2 = ((double)matrix[row + 1, col + 1]).ToString(NumberFormatInfo.InvariantInfo);
                        }
                        else
                        {
                            value2 = matrix[row + 1, col + 1].ToString();
                        }
                        fullDiff.Append(value2);
                        // Separators go only between cells and rows, never after the last. A 2x2
                        // matrix of 1.5, null / "a", 2 yields 1.5, 0x1f, 0x1e, a, 0x1f, 2.
                        if (col != area.firstCol + area.cols - 2)
                        {
                            fullDiff.Append('\x1f');
                        }
                    }
                    if (row != area.firstRow + area.rows - 2)
                    {
                        fullDiff.Append('\x1e');
                    }
                }
                // 0x1d goes between areas only, so with the single area built here none appears.
                if (i != areas.Count - 1)
                {
                    fullDiff.Append('\x1d');
                }
            }
            data = Encoding.UTF8.GetBytes(fullDiff.ToString());
            responsePutData.buffer = data;
            // values is set to null, leaving buffer as the response's data.
            responsePutData.values = null;

            // The hash is taken over _MatrixToData's text, which for the single area built here
            // matches the buffer text before UTF-8 encoding.
            string hash = BELLERO.Client.Common.CommonUtil.getMd5Hash(_MatrixToData(matrix));
            obj.hash = hash;
     
            return responsePutData;
        }

        /// <summary>
        /// Reverses the encoding: it splits the text on 0x1e into rows and each row on 0x1f into
        /// cells, returning a 1-based array. Every cell comes back as a string, including numbers.
        /// </summary>
        public static object[,] _DataToMatrix(string data)
        {
            GC.Collect();
            object[,] values = null;
            List<string> list = new List<string>();
            int start = 0;
            char[] separators = new char[] { '\x1e' };
            while (start < data.Length)
            {
                // Splitting by hand; a trailing 0x1e's empty last row is added after the loop.
                int ind = data.IndexOfAny(separators, start);
                if (ind < 0)
                {
                    ind = data.Length;
                }
                list.Add(data.Substring(start, ind - start));
                start = ind + 1;
            }
            // An empty string becomes one row holding one empty cell, never a null matrix. A
            // trailing 0x1e ends with a last row holding one empty cell.
            if (data.Length == 0 || data[data.Length - 1] == '\x1e')
            {
                list.Add("");
            }
            int row = 1;
            foreach (string cur_str in list)
            {
                string[] row_elms = cur_str.Split(new char[] { '\x1f' });
                if (values == null)
                {
                    // The width is fixed by the first row, so later rows must not hold more cells
                    // than it, and shorter rows leave trailing cells null. For example, a, 0x1f,
                    // b, 0x1e, c gives 2 rows by 2 columns with row 2, column 2 null.
                    values = (object[,])Array.CreateInstance(typeof(object), new int[] { list.Count, row_elms.GetLength(0) }, new int[] { 1, 1 });
                }
                for (int col = 1; col <= row_elms.GetLength(0); col++)
                {
                    values[row, col] = row_elms[col - 1];
                }
                row++;
            }
            return values;
        }

        /// <summary>
        /// Writes a 1-based matrix in the same format: null cells become empty text and doubles use
        /// the invariant culture. No separator follows the last cell of a row or the last row.
        /// </summary>
        public static string _MatrixToData(object[,] matrix)
        {
            GC.Collect();
            StringBuilder str = new StringBuilder();
            for (int row = 1; row <= matrix.GetLength(0); row++)
            {
                for (int col = 1; col <= matrix.GetLength(1); col++)
                {
                    if (matrix[row, col] != null)
                    {
                        if (matrix[row, col] is double)
                        {
                            str.Append(((double)matrix[row, col]).ToString(NumberFormatInfo.InvariantInfo));
                        }
                        else
                        {
                            str.Append(matrix[row, col].ToString());
                        }
                    }
                    if (col != matrix.GetLength(1))
                    {
                        str.Append('\x1f');
                    }
                }
                if (row != matrix.GetLength(0))
                {
                    str.Append('\x1e');
                }
            }
            return str.ToString();
        }

        /// <summary>
        /// Builds a diff the size of the old data: each cell equal to the old value becomes 0x1a
        /// and each changed cell holds the new text. For example, old 1, 0x1f, 2 and new 1, 0x1f, 3
        /// give 0x1a, 0x1f, 3. New data needs at least the old row and column counts, and any extra
        /// new cells are dropped.
        /// </summary>
        public static string _SharingDiff(string old_data, string new_data)
        {
            object[,] matrix_old = _DataToMatrix(old_data);
            object[,] matrix_new = _DataToMatrix(new_data);
            object[,] matrix_diff = (object[,])Array.CreateInstance(typeof(object), new int[] { matrix_old.GetLength(0), matrix_old.GetLength(1) }, new int[] { 1, 1 });
            for (int row = 1; row <= matrix_old.GetLength(0); row++)
            {
                for (int col = 1; col <= matrix_old.GetLength(1); col++)
                {
                    // Both matrices hold strings from _DataToMatrix, so Equals compares cell text
                    // by value.
                    if(matrix_old[row,col].Equals(matrix_new[row, col]))
                    {
                        matrix_diff[row, col] = "\x1a";
                    } 
                    else
                    {
                        matrix_diff[row, col] = matrix_new[row, col];
                    }
                }
            }
             return _MatrixToData(matrix_diff);
        }
        /// <summary>
        /// Shifts the formula back by the object's area origin, so an area starting at C5 gives -2
        /// columns and -4 rows. It returns true only when Parser.ShiftFormula gives back
        /// Parser.outOfSharedZone.
        /// </summary>
        public static bool IsOutOfRangeFormula(string Formula, SSSObj obj)
        {
            /* REF if model area out of range */
            Range ref_cell = obj.ws.Range[obj.ws.Cells[obj.firstRow, obj.firstCol],
                            obj.ws.Cells[obj.firstRow + obj.rows - 1, obj.firstCol + obj.cols - 1]];
                            
            var ShiftFormulaRef_Cell = Parser.ShiftFormula(Formula, -(ref_cell.Column - 1), -(ref_cell.Row - 1), obj.ws.Name, ref_cell.Address[true, true, XlReferenceStyle.xlA1]);
            if (ShiftFormulaRef_Cell.CompareTo(Parser.outOfSharedZone) == 0) return true;
            return false;
        }
        /// <summary>
        /// Same test as the SSSObj overload, with the sheet and area passed in directly instead of
        /// read from the object.
        /// </summary>
        public static bool IsOutOfRangeFormula(string Formula, Worksheet ws, int firstRow, int firstCol, int rows, int cols)
        {
            /* REF if model area out of range */
            Range ref_cell = ws.Range[ws.Cells[firstRow, firstCol],
                            ws.Cells[firstRow + rows - 1, firstCol + cols - 1]];

            var ShiftFormulaRef_Cell = Parser.ShiftFormula(Formula, -(ref_cell.Column - 1), -(ref_cell.Row - 1), ws.Name, ref_cell.Address[true, true, XlReferenceStyle.xlA1]);
            if (ShiftFormulaRef_Cell.CompareTo(Parser.outOfSharedZone) == 0) return true;
            return false;
        }

    }
}
