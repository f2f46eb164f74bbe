/*
 * Reads a worksheet region into a value matrix and a formula matrix and returns them as a
 * ResponsePutData. When reading a whole sheet that is not a table, it also returns a JSON list of
 * the sheet's tables. The region depends on partialType. A chart gives an empty result. A full
 * sheet starts at A1 and runs to the used range, or covers the table at A1. Any other type uses
 * the caller's start cell and size, widened to the whole table when is_table is set and a table
 * covers that cell. Any exception gives a result with all three parts null.
 */
using Microsoft.Office.Interop.Excel;
using BELLERO.Client;
using BELLERO.Client.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;
using BELLERO.ClientVSTO;
using Newtonsoft.Json;

namespace BELLERO.ClientVSTO {
	internal partial class Functions {
		private static ResponsePutData PutDataUI(SSSObj obj) {
			ResponsePutData result = null;
			object?[,]? tableArrVal = null;
			object?[,]? tableArrFormula = null;
			List<Table> tables = null;
			try {
				Excel.Range pasteRange = null;
				if (obj.partialType == PartialType.CHART) {
					result = new ResponsePutData(null, null, null);
					return result;
				}

				if (obj.partialType == PartialType.FULL_SHEET) {
					Excel.Range UsedRange = null;
					int maxRow = 0;
					int maxCol = 0;
					if (obj.is_table) {
						foreach (Excel.ListObject lo in obj.ws.ListObjects) {
							// Only the table covering A1 is read, and the loop stops at the first
							// match.
							if (obj.ws.Application.Intersect(lo.Range, obj.ws.Cells[1, 1]) != null) {
								UsedRange = lo.Range;
								break;
							}
						}
						if (UsedRange != null) {
							// The last used row is derived from the start and count. For example,
							// a range starting at row 3 with 5 rows ends at row 3+5-1=7.
							maxRow = UsedRange.Row + UsedRange.Rows.Count - 1;
							maxCol = UsedRange.Column + UsedRange.Columns.Count - 1;
						}
					} else {
						UsedRange = obj.ws.UsedRange;
						maxRow = UsedRange.Row + UsedRange.Rows.Count - 1;
						maxCol = UsedRange.Column + UsedRange.Columns.Count - 1;
						tables = new List<Table>();
						foreach (Excel.ListObject lo in obj.ws.ListObjects) {
							var rowsSummary = false;
							if (obj.is_table) {
								rowsSummary = lo.ShowAutoFilterDropDown;
							}
							Table table = new Table(
								lo.Name,
								lo.Range.Row,
								lo.Range.Column,
								lo.Range.Rows.Count,
								lo.Range.Columns.Count,
								lo.ShowHeaders,
								lo.ShowAutoFilter,
								rowsSummary,
								lo.ShowTableStyleColumnStripes,
								lo.ShowTableStyleFirstColumn,
								lo.ShowTableStyleLastColumn,
								lo.ShowTableStyleRowStripes,
								lo.ShowTotals,
								lo.TableStyle is Excel.TableStyle ts ? ts.Name : Convert.ToString(lo.TableStyle));
							tables.Add(table);
							// The bounds grow to take in the last row and column of each table.
							if (maxRow < lo.Range.Row + lo.Range.Rows.Count - 1) {
								maxRow = lo.Range.Row + lo.Range.Rows.Count - 1;
							}
							if (maxCol < lo.Range.Column + lo.Range.Columns.Count - 1) {
								maxCol = lo.Range.Column + lo.Range.Columns.Count - 1;
							}
						}
					}
					// The range always starts at A1, so empty leading rows and columns are
					// included. If is_table is set and no table covers A1, pasteRange stays null
					// and both arrays come back null.
					if (UsedRange != null)
						pasteRange = obj.ws.Range[obj.ws.Cells[1, 1], obj.ws.Cells[maxRow, maxCol]];
				} else
				{
					if (obj.is_table) {
						Excel.Range intersect = null;
						foreach (Excel.ListObject lo in obj.ws.ListObjects) {
							if (obj.ws.Application.Intersect(lo.Range, obj.ws.Cells[obj.firstRow, obj.firstCol]) != null) {
								intersect = lo.Range;
								break;
							}
						}
						if (intersect != null) {
							// The caller's start and size are overwritten with the table's real
							// corner and size, so the table is read as a whole.
							obj.firstRow = intersect.Row;
							obj.firstCol = intersect.Column;
							if (obj.cols != intersect.Columns.Count || obj.rows != intersect.Rows.Count) {
								obj.cols = intersect.Columns.Count;
								obj.rows = intersect.Rows.Count;
							}
							pasteRange = obj.ws.Range[obj.ws.Cells[intersect.Row, intersect.Column], obj.ws.Cells[intersect.Row + intersect.Rows.Count - 1, intersect.Column + intersect.Columns.Count - 1]];
						} else {
							pasteRange = obj.ws.Range[obj.ws.Cells[obj.firstRow, obj.firstCol], obj.ws.Cells[obj.firstRow + obj.rows - 1, obj.firstCol + obj.cols - 1]];
						}
					} else {
						pasteRange = obj.ws.Range[obj.ws.Cells[obj.firstRow, obj.firstCol], obj.ws.Cells[obj.firstRow + obj.rows - 1, obj.firstCol + obj.cols - 1]];
					}
				}
				// For one cell, Formula and Value2 return a single value rather than an array.
				// This branch builds 1×1 arrays with lower bounds of 1, so they have the same
				// shape as the arrays Excel returns for larger ranges.
				if (pasteRange != null && pasteRange.Rows.Count == 1 && pasteRange.Columns.Count == 1) {
					tableArrVal = (object?[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });
					tableArrFormula = (object?[,])Array.CreateInstance(typeof(object), new int[] { 1, 1 }, new int[] { 1, 1 });

					string test = pasteRange.Formula.ToString();
					// The offsets move the region's top-left corner to A1. For example, firstCol 3
					// and firstRow 5 give a column shift of -2 and a row shift of -4.
					tableArrFormula[1, 1] = Parser.ShiftFormula(test, (obj.firstCol - 1) * -1, (obj.firstRow - 1) * -1, obj.ws.Name,
						pasteRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing));
					// For formula types, or a cell that exports its formula, the values array is
					// the same object as the shifted formula array.
					if (obj.type == ObjType.FORMULA_ARRAY || obj.type == ObjType.FORMULA || (obj.type == ObjType.CELL && obj.exportFormula)) {
						tableArrVal = tableArrFormula;
					} else {
						tableArrVal[1, 1] = pasteRange.Value2;

						// Excel error values in the cell are converted through Core.getXLCVErr.
						if (Core.IsXLCVErr(pasteRange.Value2)) {
							tableArrVal[1, 1] = Core.getXLCVErr(pasteRange.Value2);
						}
					}
				} else if (pasteRange != null) {
					object[,] formulas = (object[,])pasteRange.Formula;
					object[,] values = (object[,])pasteRange.Value2;
					tableArrFormula = Parser.ShiftMatrix(formulas, values,
						(obj.firstCol - 1) * -1, (obj.firstRow - 1) * -1,
						pasteRange.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing), obj.ws.Name);
					if (obj.type == ObjType.FORMULA_ARRAY || obj.type == ObjType.FORMULA || (obj.type == ObjType.CELL && obj.exportFormula)) {
						tableArrVal = tableArrFormula;
					} else {
						// Value2 returns an array indexed from 1, so the loop below runs from 1 to
						// each length inclusive.
						tableArrVal = (object[,])pasteRange.Value2;

						for (int row = 1; row <= tableArrVal.GetLength(0); row++) {
							for (int col = 1; col <= tableArrVal.GetLength(1); col++) {
								if (Core.IsXLCVErr(tableArrVal[row, col])) {
									tableArrVal[row, col] = Core.getXLCVErr(tableArrVal[row, col]);
								}
							}
						}
					}

				}
			} catch (Exception e) {
				// The warning is only logged when the failure happens on the dispatcher's thread.
				// The empty result is returned either way.
				if (Thread.CurrentThread == Core.dispatcher.Thread) {
					Logger.Warn("PutDataHelper(). Exception or call rejected by the UI-thread", e);
				}
				result = new ResponsePutData(null, null, null);
				return result;
			}
			// tables is only set on the full-sheet path without is_table.
			if (tables != null) {
				result = new ResponsePutData(tableArrVal, tableArrFormula, JsonConvert.SerializeObject(tables));
			} else {
				result = new ResponsePutData(tableArrVal, tableArrFormula, null);
			}
			return result;
		}
	}
}
