// Stand-in for the Excel interop types (Microsoft.Office.Interop.Excel), which no registry serves:
// a small in-memory Excel with only the members that the project's code uses. This file: reading
// and writing workbooks as real .xlsx files through ClosedXML (sheets in order with their
// visibility, cell values and formula texts, defined names, hidden rows and columns, locked cells
// and protection, hyperlinks, tables, a sheet's filter range, sheet custom properties and document
// custom properties), and writing the active sheet as .csv. Charts and shapes are not kept in
// files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    internal static class ExcelFile
    {
        /// <summary>
        /// ClosedXML keeps no custom properties per sheet, so a sheet's are kept among the
        /// document's custom properties under this prefix, the sheet's position and the name.
        /// </summary>
        private const string SheetPropertyPrefix = "~sheet~";

        private static readonly Dictionary<XLError, int> errorCodes = new Dictionary<XLError, int>
        {
            { XLError.CellReference, CellError.Ref },
            { XLError.DivisionByZero, CellError.Div0 },
            { XLError.IncompatibleValue, CellError.Value },
            { XLError.NameNotRecognized, CellError.Name },
            { XLError.NoValueAvailable, CellError.NA },
            { XLError.NullValue, CellError.Null },
            { XLError.NumberInvalid, CellError.Num }
        };

        /// <summary>
        /// Reads an .xlsx file into an empty workbook.
        /// </summary>
        public static void Load(Workbook wb, string file)
        {
            // Read from the bytes: Excel opens a workbook whatever its file's extension (.tmp too).
            using (XLWorkbook x = new XLWorkbook(new MemoryStream(File.ReadAllBytes(file))))
            {
                // Only an Office Open XML workbook can be read here, through ClosedXML, while
                // Excel also opens .xls, text and other file formats.
                List<IXLWorksheet> xsheets = x.Worksheets.OrderBy(s => s.Position).ToList();
                foreach (IXLWorksheet xs in xsheets)
                {
                    LoadSheet(wb.AddWorksheet(xs.Name), xs);
                }
                foreach (IXLDefinedName xn in x.DefinedNames)
                {
                    AddName(wb.names, xn);
                }
                for (int i = 0; i < xsheets.Count; i++)
                {
                    Worksheet ws = (Worksheet)wb.sheets[i];
                    foreach (IXLDefinedName xn in xsheets[i].DefinedNames)
                    {
                        AddName(ws.Names, xn);
                    }
                }
                foreach (IXLCustomProperty p in x.CustomProperties)
                {
                    if (p.Name.StartsWith(SheetPropertyPrefix))
                    {
                        string[] parts = p.Name.Substring(SheetPropertyPrefix.Length).Split(new[] { '~' }, 2);
                        int index = int.Parse(parts[0], CultureInfo.InvariantCulture);
                        Worksheet ws = (Worksheet)wb.sheets[index - 1];
                        ws.customProperties.Add(new CustomProperty(ws, parts[1], Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        wb.DocumentCustomProperties[p.Name] = p.Value is int || p.Value is long ? Convert.ToDouble(p.Value) : p.Value;
                    }
                }
                IXLWorksheet active = xsheets.FirstOrDefault(s => s.TabActive);
                wb.activeSheet = active == null ? wb.sheets.FirstOrDefault() : wb.sheets[xsheets.IndexOf(active)];
            }
        }

        private static void AddName(Names names, IXLDefinedName xn)
        {
            DefinedName n = (DefinedName)names.Add(xn.Name, "=" + xn.RefersTo);
            n.Visible = xn.Visible;
        }

        private static void LoadSheet(Worksheet ws, IXLWorksheet xs)
        {
            ws.Visible = xs.Visibility == XLWorksheetVisibility.VeryHidden ? XlSheetVisibility.xlSheetVeryHidden
                : xs.Visibility == XLWorksheetVisibility.Hidden ? XlSheetVisibility.xlSheetHidden : XlSheetVisibility.xlSheetVisible;
            foreach (IXLCell xc in xs.CellsUsed(XLCellsUsedOptions.Contents))
            {
                int r = xc.Address.RowNumber, c = xc.Address.ColumnNumber;
                if (xc.HasFormula)
                {
                    ws.PutCell(r, c, new Cell { Formula = "=" + xc.FormulaA1, Value = FromXL(xc.CachedValue) });
                }
                else
                {
                    object v = FromXL(xc.Value);
                    if (v != null)
                    {
                        ws.PutCell(r, c, new Cell { Value = v });
                    }
                }
            }
            foreach (IXLRow row in xs.Rows().Where(row => row.IsHidden))
            {
                ws.hiddenRows.Add(row.RowNumber());
            }
            foreach (IXLColumn col in xs.Columns().Where(col => col.IsHidden))
            {
                ws.hiddenColumns.Add(col.ColumnNumber());
            }
            // Unlocked cells, joined into runs along each row.
            Area run = null;
            foreach (IXLCell xc in xs.CellsUsed(XLCellsUsedOptions.All).Where(xc => !xc.Style.Protection.Locked).OrderBy(xc => xc.Address.RowNumber).ThenBy(xc => xc.Address.ColumnNumber))
            {
                int r = xc.Address.RowNumber, c = xc.Address.ColumnNumber;
                if (run != null && run.R1 == r && run.C2 == c - 1)
                {
                    run = new Area(r, run.C1, r, c);
                    continue;
                }
                if (run != null)
                {
                    ws.lockedAreas.Add(new KeyValuePair<Area, bool>(run, false));
                }
                run = new Area(r, c, r, c);
            }
            if (run != null)
            {
                ws.lockedAreas.Add(new KeyValuePair<Area, bool>(run, false));
            }
            if (xs.IsProtected)
            {
                // The file keeps only a hash of the password, so any password unprotects it here.
                ws.SetProtection(true, null);
            }
            foreach (XLHyperlink xh in xs.Hyperlinks)
            {
                ws.hyperlinks.Add(new Hyperlink(ws, xh.Cell.Address.RowNumber, xh.Cell.Address.ColumnNumber)
                {
                    Address = xh.IsExternal ? xh.ExternalAddress.OriginalString : "",
                    SubAddress = xh.IsExternal ? "" : xh.InternalAddress,
                    ScreenTip = xh.Tooltip ?? ""
                });
            }
            foreach (IXLTable xt in xs.Tables)
            {
                IXLRangeAddress a = xt.RangeAddress;
                Area area = new Area(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
                ListObject lo = new ListObject(ws, area, xt.Name);
                foreach (IXLTableField f in xt.Fields)
                {
                    lo.headerNames.Add(f.Name);
                }
                lo.LoadState(xt.ShowHeaderRow, xt.ShowTotalsRow, xt.Theme == null ? null : xt.Theme.Name);
                lo.ShowAutoFilter = xt.ShowAutoFilter;
                lo.ShowTableStyleRowStripes = xt.ShowRowStripes;
                lo.ShowTableStyleColumnStripes = xt.ShowColumnStripes;
                lo.ShowTableStyleFirstColumn = xt.EmphasizeFirstColumn;
                lo.ShowTableStyleLastColumn = xt.EmphasizeLastColumn;
                ws.listObjects.Add(lo);
            }
            if (xs.AutoFilter != null && xs.AutoFilter.IsEnabled && xs.AutoFilter.Range != null)
            {
                IXLRangeAddress a = xs.AutoFilter.Range.RangeAddress;
                ws.autoFilter = new AutoFilter(ws, null, new Area(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber));
            }
            ws.displayGridlines = xs.ShowGridLines;
        }

        private static object FromXL(XLCellValue v)
        {
            switch (v.Type)
            {
                case XLDataType.Blank:
                    return null;
                case XLDataType.Boolean:
                    return v.GetBoolean();
                case XLDataType.Number:
                    return v.GetNumber();
                case XLDataType.DateTime:
                    return v.GetDateTime().ToOADate();
                case XLDataType.TimeSpan:
                    return v.GetTimeSpan().TotalDays;
                case XLDataType.Error:
                    return errorCodes[v.GetError()];
                default:
                    return v.GetText();
            }
        }

        private static XLCellValue ToXL(object v)
        {
            if (v is double)
            {
                return (double)v;
            }
            if (v is bool)
            {
                return (bool)v;
            }
            if (v is int)
            {
                return errorCodes.First(kv => kv.Value == (int)v).Key;
            }
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes the workbook to a file: .xlsx, or the active sheet's values as .csv.
        /// </summary>
        public static void Save(Workbook wb, string file, XlFileFormat format)
        {
            if (format == XlFileFormat.xlCSV)
            {
                SaveCsv(wb.activeSheet as Worksheet, file);
                return;
            }
            // Every format other than xlCSV is written here as an .xlsx package, while Excel
            // writes the format asked for, such as a macro-enabled or binary workbook.
            using (XLWorkbook x = new XLWorkbook())
            {
                List<Worksheet> sheets = wb.sheets.OfType<Worksheet>().ToList();
                for (int i = 0; i < sheets.Count; i++)
                {
                    Worksheet ws = sheets[i];
                    IXLWorksheet xs = x.Worksheets.Add(ws.Name);
                    SaveSheet(ws, xs);
                    if (ws == wb.activeSheet)
                    {
                        xs.SetTabActive();
                    }
                    foreach (CustomProperty p in ws.customProperties)
                    {
                        x.CustomProperties.Add(SheetPropertyPrefix + (i + 1).ToString(CultureInfo.InvariantCulture) + "~" + p.Name, Convert.ToString((object)p.Value, CultureInfo.InvariantCulture));
                    }
                }
                if (sheets.Count == 0)
                {
                    x.Worksheets.Add("Sheet1");
                }
                foreach (DefinedName n in wb.names.list)
                {
                    string refersTo = n.RefersTo;
                    // A name whose reference holds #REF! is left out of the file here, while Excel
                    // keeps such names in the workbook it saves.
                    if (refersTo.Contains("#REF!") || (n.scope != null && !sheets.Contains(n.scope)))
                    {
                        continue;
                    }
                    IXLDefinedName xn = n.scope == null
                        ? x.DefinedNames.Add(n.name, refersTo.Substring(1))
                        : x.Worksheet(n.scope.Name).DefinedNames.Add(n.name, refersTo.Substring(1));
                    xn.Visible = n.Visible;
                }
                foreach (KeyValuePair<string, object> p in wb.DocumentCustomProperties)
                {
                    object v = p.Value;
                    if (v is bool)
                        x.CustomProperties.Add(p.Key, (bool)v);
                    else if (v is DateTime)
                        x.CustomProperties.Add(p.Key, (DateTime)v);
                    else if (v is double || v is int || v is long || v is float || v is decimal)
                        x.CustomProperties.Add(p.Key, Convert.ToDouble(v));
                    else
                        x.CustomProperties.Add(p.Key, Convert.ToString(v, CultureInfo.InvariantCulture));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Through a stream: Excel writes the workbook's format whatever the file's
                // extension (SaveCopyAs to a .tmp name).
                using (FileStream stream = File.Create(file))
                    x.SaveAs(stream);
            }
        }

        private static void SaveSheet(Worksheet ws, IXLWorksheet xs)
        {
            xs.Visibility = ws.Visible == XlSheetVisibility.xlSheetVeryHidden ? XLWorksheetVisibility.VeryHidden
                : ws.Visible == XlSheetVisibility.xlSheetHidden ? XLWorksheetVisibility.Hidden : XLWorksheetVisibility.Visible;
            foreach (KeyValuePair<long, Cell> kv in ws.AllCells)
            {
                KeyValuePair<int, int> p = Worksheet.Position(kv.Key);
                IXLCell xc = xs.Cell(p.Key, p.Value);
                if (kv.Value.Formula != null)
                {
                    xc.FormulaA1 = kv.Value.Formula.Substring(1);
                }
                else
                {
                    xc.SetValue(ToXL(kv.Value.Value));
                }
            }
            foreach (int r in ws.hiddenRows)
            {
                xs.Row(r).Hide();
            }
            foreach (int c in ws.hiddenColumns)
            {
                xs.Column(c).Hide();
            }
            foreach (KeyValuePair<Area, bool> kv in ws.lockedAreas)
            {
                Area a = kv.Key;
                if (a.WholeRows && a.WholeColumns)
                {
                    xs.Style.Protection.Locked = kv.Value;
                }
                else if (a.WholeRows)
                {
                    xs.Rows(a.R1, a.R2).Style.Protection.Locked = kv.Value;
                }
                else if (a.WholeColumns)
                {
                    xs.Columns(a.C1, a.C2).Style.Protection.Locked = kv.Value;
                }
                else
                {
                    xs.Range(a.R1, a.C1, a.R2, a.C2).Style.Protection.Locked = kv.Value;
                }
            }
            if (ws.ProtectContents)
            {
                if (string.IsNullOrEmpty(ws.Password))
                    xs.Protect();
                else
                    xs.Protect(ws.Password);
            }
            foreach (Hyperlink h in ws.hyperlinks)
            {
                XLHyperlink xh = string.IsNullOrEmpty(h.Address)
                    ? new XLHyperlink(h.SubAddress, h.ScreenTip)
                    : new XLHyperlink(new Uri(h.Address, UriKind.RelativeOrAbsolute), h.ScreenTip);
                xs.Cell(h.row, h.col).SetHyperlink(xh);
            }
            foreach (ListObject lo in ws.listObjects)
            {
                SaveTable(ws, xs, lo);
            }
            if (ws.autoFilter != null)
            {
                Area a = ws.autoFilter.Area;
                xs.Range(a.R1, a.C1, a.R2, a.C2).SetAutoFilter();
            }
            xs.ShowGridLines = ws.displayGridlines;
        }

        /// <summary>
        /// A table goes to the file with its header row written out (ClosedXML makes tables from
        /// a range whose first row holds the headers); a hidden header row is the row above,
        /// whose cells are put back after.
        /// </summary>
        private static void SaveTable(Worksheet ws, IXLWorksheet xs, ListObject lo)
        {
            Area a = lo.area;
            int headerRow = lo.ShowHeaders ? a.R1 : a.R1 - 1;
            if (headerRow < 1)
            {
                return;
            }
            lo.SyncHeaderNames();
            Dictionary<int, XLCellValue> replaced = new Dictionary<int, XLCellValue>();
            for (int c = a.C1; c <= a.C2; c++)
            {
                IXLCell xc = xs.Cell(headerRow, c);
                if (!lo.ShowHeaders)
                {
                    replaced[c] = xc.Value;
                }
                xc.SetValue(c - a.C1 < lo.headerNames.Count ? lo.headerNames[c - a.C1] : "Column" + (c - a.C1 + 1));
            }
            // ClosedXML adds the totals row below the range it makes the table of.
            IXLTable xt = xs.Range(headerRow, a.C1, a.R2 - (lo.ShowTotals ? 1 : 0), a.C2).CreateTable(lo.Name);
            xt.ShowTotalsRow = lo.ShowTotals;
            if (!lo.ShowHeaders)
            {
                xt.ShowHeaderRow = false;
                foreach (KeyValuePair<int, XLCellValue> kv in replaced)
                {
                    xs.Cell(headerRow, kv.Key).SetValue(kv.Value);
                }
            }
            xt.ShowAutoFilter = lo.ShowAutoFilter;
            xt.ShowRowStripes = lo.ShowTableStyleRowStripes;
            xt.ShowColumnStripes = lo.ShowTableStyleColumnStripes;
            xt.EmphasizeFirstColumn = lo.ShowTableStyleFirstColumn;
            xt.EmphasizeLastColumn = lo.ShowTableStyleLastColumn;
            XLTableTheme theme = lo.TableStyle is TableStyle style ? XLTableTheme.FromName(style.Name) : XLTableTheme.None;
            if (theme != null)
            {
                xt.Theme = theme;
            }
        }

        /// <summary>
        /// The used cells of a sheet as comma-separated text, as the cells show them.
        /// </summary>
        private static void SaveCsv(Worksheet ws, string file)
        {
            StringBuilder sb = new StringBuilder();
            if (ws != null && ws.AllCells.Any())
            {
                Area used = ws.UsedRange.First;
                for (int r = used.R1; r <= used.R2; r++)
                {
                    List<string> fields = new List<string>();
                    for (int c = used.C1; c <= used.C2; c++)
                    {
                        Cell cell = ws.GetCell(r, c);
                        string text = cell == null ? "" : CellValues.DisplayText(cell.Value);
                        if (text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                        {
                            text = "\"" + text.Replace("\"", "\"\"") + "\"";
                        }
                        fields.Add(text);
                    }
                    sb.Append(string.Join(",", fields)).Append("\r\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, sb.ToString(), Encoding.Default);
        }
    }
}
