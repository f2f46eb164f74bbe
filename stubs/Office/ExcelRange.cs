// Stand-in for the Excel interop types (Microsoft.Office.Interop.Excel), which no registry serves:
// a small in-memory Excel with only the members that the project's code uses. This file: ranges
// (one or more rectangular areas of one worksheet), A1 addresses read and written as Excel writes
// them, and the objects behind COM's indexed properties (Range[...], Address[...], Offset[...]).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// A rectangle of cells, 1-based, inclusive.
    /// </summary>
    internal sealed class Area
    {
        public const int MaxRows = 1048576;
        public const int MaxColumns = 16384;

        public readonly int R1, C1, R2, C2;

        public Area(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2);
            R2 = Math.Max(r1, r2);
            C1 = Math.Min(c1, c2);
            C2 = Math.Max(c1, c2);
            if (R1 < 1 || C1 < 1 || R2 > MaxRows || C2 > MaxColumns)
            {
                throw Errors.Failed("the range is outside the sheet");
            }
        }

        public int Rows { get { return R2 - R1 + 1; } }
        public int Columns { get { return C2 - C1 + 1; } }
        public bool WholeRows { get { return C1 == 1 && C2 == MaxColumns; } }
        public bool WholeColumns { get { return R1 == 1 && R2 == MaxRows; } }

        public bool Contains(int r, int c)
        {
            return r >= R1 && r <= R2 && c >= C1 && c <= C2;
        }

        public Area Intersect(Area o)
        {
            int r1 = Math.Max(R1, o.R1), r2 = Math.Min(R2, o.R2), c1 = Math.Max(C1, o.C1), c2 = Math.Min(C2, o.C2);
            return r1 <= r2 && c1 <= c2 ? new Area(r1, c1, r2, c2) : null;
        }

        /// <summary>
        /// Where the area goes when rows (byRows) or columns are inserted (count > 0) before
        /// position at, or deleted (count < 0) from position at, within the band lo..hi of the other
        /// direction; null when all its cells are deleted. An area not wholly inside the band stays.
        /// </summary>
        public Area Shift(bool byRows, int at, int count, int lo, int hi)
        {
            int b1 = byRows ? C1 : R1, b2 = byRows ? C2 : R2;
            if (b1 < lo || b2 > hi)
            {
                return this;
            }
            int a1 = byRows ? R1 : C1, a2 = byRows ? R2 : C2, max = byRows ? MaxRows : MaxColumns;
            if (count > 0)
            {
                if (a1 >= at) a1 = Math.Min(max, a1 + count);
                if (a2 >= at) a2 = Math.Min(max, a2 + count);
            }
            else
            {
                int n = -count, last = at + n - 1;
                a1 = a1 < at ? a1 : (a1 > last ? a1 - n : at);
                a2 = a2 < at ? a2 : (a2 > last ? a2 - n : at - 1);
                if (a2 < a1)
                {
                    return null;
                }
            }
            return byRows ? new Area(a1, C1, a2, C2) : new Area(R1, a1, R2, a2);
        }

        /// <summary>
        /// The parts of this area outside another (up to four rectangles).
        /// </summary>
        public List<Area> Subtract(Area o)
        {
            List<Area> parts = new List<Area>();
            Area i = Intersect(o);
            if (i == null)
            {
                parts.Add(this);
                return parts;
            }
            if (R1 < i.R1) parts.Add(new Area(R1, C1, i.R1 - 1, C2));
            if (i.R2 < R2) parts.Add(new Area(i.R2 + 1, C1, R2, C2));
            if (C1 < i.C1) parts.Add(new Area(i.R1, C1, i.R2, i.C1 - 1));
            if (i.C2 < C2) parts.Add(new Area(i.R1, i.C2 + 1, i.R2, C2));
            return parts;
        }

        public override bool Equals(object obj)
        {
            Area o = obj as Area;
            return o != null && o.R1 == R1 && o.R2 == R2 && o.C1 == C1 && o.C2 == C2;
        }

        public override int GetHashCode()
        {
            return R1 * 31 + C1 * 17 + R2 * 7 + C2;
        }
    }

    /// <summary>
    /// How a range counts, indexes and enumerates: by cells, by rows (Rows, EntireRow) or by
    /// columns (Columns, EntireColumn).
    /// </summary>
    internal enum RangeKind
    {
        Cells,
        Rows,
        Columns
    }

    /// <summary>
    /// A1 references: column letters, parsing "[Book]Sheet!$A$1:$B$2,C3", "A:B", "1:2" and defined
    /// names, and writing addresses as Excel writes them.
    /// </summary>
    internal static class A1
    {
        public static string ColumnName(int c)
        {
            StringBuilder sb = new StringBuilder();
            while (c > 0)
            {
                int m = (c - 1) % 26;
                sb.Insert(0, (char)('A' + m));
                c = (c - 1) / 26;
            }
            return sb.ToString();
        }

        public static int ColumnNumber(string letters)
        {
            int c = 0;
            foreach (char ch in letters.ToUpperInvariant())
            {
                c = c * 26 + (ch - 'A' + 1);
            }
            return c;
        }

        private static readonly Regex cellRef = new Regex(@"^\$?([A-Za-z]{1,3})\$?([0-9]+)$");
        private static readonly Regex colRef = new Regex(@"^\$?([A-Za-z]{1,3})$");
        private static readonly Regex rowRef = new Regex(@"^\$?([0-9]+)$");

        /// <summary>
        /// One area such as "$A$1", "A1:B3", "A:C" or "2:5"; null when the text is no area.
        /// </summary>
        public static Area ParseArea(string text)
        {
            string[] parts = text.Trim().Split(':');
            if (parts.Length == 1)
            {
                Match m = cellRef.Match(parts[0]);
                if (!m.Success)
                {
                    return null;
                }
                int c = ColumnNumber(m.Groups[1].Value), r = int.Parse(m.Groups[2].Value);
                return Valid(r, c, r, c);
            }
            if (parts.Length != 2)
            {
                return null;
            }
            Match m1 = cellRef.Match(parts[0]), m2 = cellRef.Match(parts[1]);
            if (m1.Success && m2.Success)
            {
                return Valid(int.Parse(m1.Groups[2].Value), ColumnNumber(m1.Groups[1].Value), int.Parse(m2.Groups[2].Value), ColumnNumber(m2.Groups[1].Value));
            }
            m1 = colRef.Match(parts[0]);
            m2 = colRef.Match(parts[1]);
            if (m1.Success && m2.Success)
            {
                return Valid(1, ColumnNumber(m1.Groups[1].Value), Area.MaxRows, ColumnNumber(m2.Groups[1].Value));
            }
            m1 = rowRef.Match(parts[0]);
            m2 = rowRef.Match(parts[1]);
            if (m1.Success && m2.Success)
            {
                return Valid(int.Parse(m1.Groups[1].Value), 1, int.Parse(m2.Groups[1].Value), Area.MaxColumns);
            }
            return null;
        }

        private static Area Valid(int r1, int c1, int r2, int c2)
        {
            if (Math.Min(r1, r2) < 1 || Math.Min(c1, c2) < 1 || Math.Max(r1, r2) > Area.MaxRows || Math.Max(c1, c2) > Area.MaxColumns)
            {
                return null;
            }
            return new Area(r1, c1, r2, c2);
        }

        /// <summary>
        /// Splits "[Book]Sheet!A1:B2" (the sheet part maybe in quotes) into book, sheet and areas.
        /// </summary>
        public static void SplitSheet(string text, out string book, out string sheet, out string areas)
        {
            book = null;
            sheet = null;
            areas = text;
            int bang = text.LastIndexOf('!');
            if (bang < 0)
            {
                return;
            }
            string s = text.Substring(0, bang).Trim();
            areas = text.Substring(bang + 1);
            if (s.Length >= 2 && s.StartsWith("'") && s.EndsWith("'"))
            {
                s = s.Substring(1, s.Length - 2).Replace("''", "'");
            }
            if (s.StartsWith("["))
            {
                int close = s.IndexOf(']');
                book = s.Substring(1, close - 1);
                s = s.Substring(close + 1);
            }
            sheet = s;
        }

        /// <summary>
        /// The range a reference or defined name stands for, seen from a sheet (for names local to
        /// it and for references without a sheet); null when the text is neither.
        /// </summary>
        public static Range TryResolve(Application app, Worksheet from, string text)
        {
            text = text.Trim();
            if (text.StartsWith("="))
            {
                text = text.Substring(1);
            }
            if (text.Length == 0)
            {
                return null;
            }
            // Areas joined by commas may each carry their sheet: "Sheet1!$A$1,Sheet1!$C$3".
            List<string> pieces = SplitTopLevel(text);
            Worksheet ws = null;
            List<Area> areas = new List<Area>();
            foreach (string piece in pieces)
            {
                string book, sheet, areaText;
                SplitSheet(piece, out book, out sheet, out areaText);
                Worksheet pws = from;
                if (sheet != null)
                {
                    Workbook wb = from != null ? from.workbook : app.ActiveWorkbook;
                    if (book != null)
                    {
                        wb = app.Workbooks.list.FirstOrDefault(w => string.Equals(w.Name, book, StringComparison.OrdinalIgnoreCase));
                    }
                    pws = wb == null ? null : wb.FindSheet(sheet) as Worksheet;
                    if (pws == null)
                    {
                        return null;
                    }
                }
                Area a = ParseArea(areaText);
                if (a == null)
                {
                    // A defined name: local to the sheet first, then of the workbook.
                    Workbook wb = pws != null ? pws.workbook : app.ActiveWorkbook;
                    DefinedName n = wb == null ? null : wb.names.Find(areaText.Trim(), pws);
                    Range r = n == null || n.reference == null ? null : n.reference.ToRange();
                    if (r == null)
                    {
                        return null;
                    }
                    if (ws != null && r.Worksheet != ws)
                    {
                        return null;
                    }
                    ws = r.Worksheet;
                    areas.AddRange(r.areas);
                    continue;
                }
                if (pws == null || (ws != null && ws != pws))
                {
                    return null;
                }
                ws = pws;
                areas.Add(a);
            }
            return new Range(ws, areas);
        }

        /// <summary>
        /// Splits at the commas that are outside quotes.
        /// </summary>
        public static List<string> SplitTopLevel(string text)
        {
            List<string> parts = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\'')
                {
                    quoted = !quoted;
                }
                else if (text[i] == ',' && !quoted)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        private static readonly Regex plainSheetName = new Regex(@"^[A-Za-z_][A-Za-z0-9_.]*$");

        /// <summary>
        /// "Sheet1!" or "'My Sheet'!", with "[Book.xlsx]" inside when a book is given.
        /// </summary>
        public static string SheetPrefix(string book, string sheet)
        {
            string s = (book == null ? "" : "[" + book + "]") + sheet;
            if (!plainSheetName.IsMatch(sheet) || ParseArea(sheet) != null || Regex.IsMatch(sheet, @"^[A-Za-z]{1,3}[0-9]+$") || Regex.IsMatch(sheet, @"^[Rr][0-9]*[Cc][0-9]*$"))
            {
                s = "'" + s.Replace("'", "''") + "'";
            }
            return s + "!";
        }

        /// <summary>
        /// One area as Excel writes it: "$A$1", "$A$1:$B$3", "$A:$B", "$2:$3".
        /// </summary>
        public static string Format(Area a, bool rowAbs, bool colAbs)
        {
            string rd = rowAbs ? "$" : "", cd = colAbs ? "$" : "";
            if (a.WholeRows && !a.WholeColumns || a.WholeRows && a.WholeColumns)
            {
                return rd + a.R1 + ":" + rd + a.R2;
            }
            if (a.WholeColumns)
            {
                return cd + ColumnName(a.C1) + ":" + cd + ColumnName(a.C2);
            }
            string first = cd + ColumnName(a.C1) + rd + a.R1;
            if (a.R1 == a.R2 && a.C1 == a.C2)
            {
                return first;
            }
            return first + ":" + cd + ColumnName(a.C2) + rd + a.R2;
        }

        /// <summary>
        /// The references (with or without sheet) inside a formula, outside its string literals.
        /// </summary>
        public static readonly Regex FormulaRef = new Regex(@"(?<![\w.$!'\]])((?:'(?:[^']|'')+'|\[[^\]]+\][\w.]+|[A-Za-z_][\w.]*)!)?(\$?[A-Za-z]{1,3}\$?[0-9]+(?::\$?[A-Za-z]{1,3}\$?[0-9]+)?)(?![\w(!])");

        /// <summary>
        /// Applies a change to every reference of a formula that is outside a string literal.
        /// </summary>
        public static string MapRefs(string formula, Func<Match, string> map)
        {
            StringBuilder sb = new StringBuilder();
            string[] parts = formula.Split('"');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append('"');
                }
                sb.Append(i % 2 == 0 ? FormulaRef.Replace(parts[i], m => map(m)) : parts[i]);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// What a cell holds: a value (double, string, bool, or an error code boxed as int) or a
    /// formula (its text, with the value it last had when read from a file).
    /// </summary>
    internal sealed class Cell
    {
        public object Value;
        public string Formula;

        public Cell Clone()
        {
            return new Cell { Value = Value, Formula = Formula };
        }
    }

    /// <summary>
    /// One or more rectangular areas of a worksheet. A Range is a view: it is made anew by each
    /// call and keeps its coordinates; the cells live in the worksheet.
    /// </summary>
    public class Range : IEnumerable
    {
        private readonly Worksheet ws;
        internal readonly List<Area> areas;
        internal readonly RangeKind kind;

        internal Range(Worksheet ws, List<Area> areas, RangeKind kind = RangeKind.Cells)
        {
            this.ws = ws;
            this.areas = areas;
            this.kind = kind;
        }

        internal Range(Worksheet ws, Area area, RangeKind kind = RangeKind.Cells)
            : this(ws, new List<Area> { area }, kind)
        {
        }

        internal Area First { get { return areas[0]; } }

        public Worksheet Worksheet { get { return ws; } }

        public int Row { get { return First.R1; } }

        public int Column { get { return First.C1; } }

        /// <summary>
        /// Cells, rows or columns, as the range was reached (Cells/Rows/Columns).
        /// </summary>
        public int Count
        {
            get
            {
                switch (kind)
                {
                    case RangeKind.Rows:
                        return areas.Sum(a => a.Rows);
                    case RangeKind.Columns:
                        return areas.Sum(a => a.Columns);
                    default:
                        return (int)Math.Min(int.MaxValue, areas.Sum(a => (long)a.Rows * a.Columns));
                }
            }
        }

        public Range Cells { get { return new Range(ws, areas, RangeKind.Cells); } }

        public Range Rows { get { return new Range(ws, areas, RangeKind.Rows); } }

        public Range Columns { get { return new Range(ws, areas, RangeKind.Columns); } }

        public Range EntireRow { get { return new Range(ws, areas.Select(a => new Area(a.R1, 1, a.R2, Area.MaxColumns)).ToList(), RangeKind.Rows); } }

        public Range EntireColumn { get { return new Range(ws, areas.Select(a => new Area(1, a.C1, Area.MaxRows, a.C2)).ToList(), RangeKind.Columns); } }

        /// <summary>
        /// No cells are merged here, so a cell's merge area is the cell itself.
        /// </summary>
        public Range MergeArea { get { return new Range(ws, new Area(Row, Column, Row, Column)); } }

        /// <summary>
        /// No cells are merged here (nothing merges them).
        /// </summary>
        public dynamic MergeCells { get { return false; } }

        public Areas Areas { get { return new Areas(ws, areas); } }

        /// <summary>
        /// [row, column] relative to the first cell (may reach outside the range); [n] the n-th
        /// cell, row or column (as the range counts); ["A1"] an address relative to the first cell.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                Area f = First;
                if (RowIndex is string && Missing.Is(ColumnIndex))
                {
                    string text = (string)RowIndex;
                    if (kind == RangeKind.Columns && System.Text.RegularExpressions.Regex.IsMatch(text, @"^\$?[A-Za-z]{1,3}$"))
                    {
                        text = text + ":" + text;
                    }
                    Area a = A1.ParseArea(text);
                    if (a == null)
                    {
                        throw Errors.Failed("not an address: " + text);
                    }
                    return new Range(ws, new Area(f.R1 + a.R1 - 1, f.C1 + a.C1 - 1, Math.Min(Area.MaxRows, f.R1 + a.R2 - 1), Math.Min(Area.MaxColumns, f.C1 + a.C2 - 1)), kind);
                }
                int i = Convert.ToInt32(RowIndex);
                if (!Missing.Is(ColumnIndex))
                {
                    int r = f.R1 + i - 1, c = f.C1 + Convert.ToInt32(ColumnIndex) - 1;
                    return new Range(ws, new Area(r, c, r, c));
                }
                switch (kind)
                {
                    case RangeKind.Rows:
                        return new Range(ws, new Area(f.R1 + i - 1, f.C1, f.R1 + i - 1, f.C2), RangeKind.Rows);
                    case RangeKind.Columns:
                        return new Range(ws, new Area(f.R1, f.C1 + i - 1, f.R2, f.C1 + i - 1), RangeKind.Columns);
                    default:
                        int row = f.R1 + (i - 1) / f.Columns, col = f.C1 + (i - 1) % f.Columns;
                        return new Range(ws, new Area(row, col, row, col));
                }
            }
        }

        /// <summary>
        /// Cells by row within each area, or rows, or columns (as the range was reached).
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (Area a in areas)
            {
                if (kind == RangeKind.Rows)
                {
                    for (int r = a.R1; r <= a.R2; r++)
                        yield return new Range(ws, new Area(r, a.C1, r, a.C2), RangeKind.Rows);
                }
                else if (kind == RangeKind.Columns)
                {
                    for (int c = a.C1; c <= a.C2; c++)
                        yield return new Range(ws, new Area(a.R1, c, a.R2, c), RangeKind.Columns);
                }
                else
                {
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++)
                            yield return new Range(ws, new Area(r, c, r, c));
                }
            }
        }

        internal IEnumerable<KeyValuePair<int, int>> CellPositions()
        {
            foreach (Area a in areas)
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                        yield return new KeyValuePair<int, int>(r, c);
        }

        public OffsetIndexer Offset { get { return new OffsetIndexer(this); } }

        public Range get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            return Offset[RowOffset, ColumnOffset];
        }

        // ---- place on the sheet, in points (columns 48 wide, rows 15 high; hidden ones 0)

        internal const double ColumnWidth = 48, RowHeight = 15;

        public dynamic Left { get { return (First.C1 - 1 - ws.hiddenColumns.Count(c => c < First.C1)) * ColumnWidth; } }

        public dynamic Top { get { return (First.R1 - 1 - ws.hiddenRows.Count(r => r < First.R1)) * RowHeight; } }

        public dynamic Width { get { return (First.Columns - ws.hiddenColumns.Count(c => c >= First.C1 && c <= First.C2)) * ColumnWidth; } }

        public dynamic Height { get { return (First.Rows - ws.hiddenRows.Count(r => r >= First.R1 && r <= First.R2)) * RowHeight; } }

        // ---- addresses

        public AddressIndexer Address { get { return new AddressIndexer(this); } }

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            bool rowAbs = Missing.Is(RowAbsolute) || Convert.ToBoolean(RowAbsolute);
            bool colAbs = Missing.Is(ColumnAbsolute) || Convert.ToBoolean(ColumnAbsolute);
            bool external = !Missing.Is(External) && Convert.ToBoolean(External);
            string text = string.Join(",", areas.Select(a => A1.Format(a, rowAbs, colAbs)));
            if (external)
            {
                text = A1.SheetPrefix(ws.workbook.Name, ws.Name) + text;
            }
            return text;
        }

        /// <summary>
        /// The address in the user's language; the same as get_Address here (English A1).
        /// </summary>
        public string get_AddressLocal(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            return get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);
        }

        // ---- contents

        /// <summary>
        /// The value: a scalar for one cell (double, string, bool, error code as int, null when
        /// empty), else a 1-based object[,] of the first area. Formulas are not computed: a formula
        /// cell gives the value it had in the file it was read from (null otherwise). Setting takes
        /// a scalar (for every cell) or an array of any lower bounds; a string starting with "=" is
        /// a formula.
        /// </summary>
        public dynamic Value2
        {
            get { return Read(c => c == null ? null : c.Value); }
            set { Write(value); }
        }

        public dynamic Value
        {
            get { return Value2; }
            set { Write(value); }
        }

        public dynamic get_Value(object RangeValueDataType = null)
        {
            return Value2;
        }

        /// <summary>
        /// The formula text of each cell, or the value written as a constant ("" when empty).
        /// </summary>
        public dynamic Formula
        {
            get { return Read(c => c == null ? "" : (c.Formula ?? CellValues.ConstantText(c.Value))); }
            set { Write(value); }
        }

        public dynamic Formula2
        {
            get { return Formula; }
            set { Write(value); }
        }

        /// <summary>
        /// The text shown in the cell; for several cells the common text, or null when they differ.
        /// </summary>
        public dynamic Text
        {
            get
            {
                string text = null;
                bool first = true;
                foreach (KeyValuePair<int, int> p in CellPositions().Take(100000))
                {
                    Cell c = ws.GetCell(p.Key, p.Value);
                    string t = c == null ? "" : CellValues.DisplayText(c.Value);
                    if (first)
                    {
                        text = t;
                        first = false;
                    }
                    else if (t != text)
                    {
                        return null;
                    }
                }
                return text;
            }
        }

        private object Read(Func<Cell, object> get)
        {
            Area a = First;
            if (a.Rows == 1 && a.Columns == 1)
            {
                return get(ws.GetCell(a.R1, a.C1));
            }
            object[,] values = (object[,])Array.CreateInstance(typeof(object), new[] { a.Rows, a.Columns }, new[] { 1, 1 });
            for (int r = a.R1; r <= a.R2; r++)
                for (int c = a.C1; c <= a.C2; c++)
                    values[r - a.R1 + 1, c - a.C1 + 1] = get(ws.GetCell(r, c));
            return values;
        }

        private void Write(object value)
        {
            ws.CheckEditable(this);
            Array array = value as Array;
            foreach (Area a in areas)
            {
                for (int r = a.R1; r <= a.R2; r++)
                {
                    for (int c = a.C1; c <= a.C2; c++)
                    {
                        object v = value;
                        if (array != null)
                        {
                            v = CellValues.Element(array, r - a.R1, c - a.C1);
                        }
                        ws.SetCell(r, c, v);
                    }
                }
            }
            ws.Changed(this);
        }

        public dynamic Clear()
        {
            ClearContents();
            return true;
        }

        public dynamic ClearContents()
        {
            ws.CheckEditable(this);
            foreach (KeyValuePair<int, int> p in ws.CellsIn(areas).ToList())
            {
                ws.RemoveCell(p.Key, p.Value);
            }
            ws.hyperlinks.RemoveAll(h => areas.Any(a => a.Contains(h.row, h.col)));
            ws.Changed(this);
            return true;
        }

        /// <summary>
        /// No cell formats are kept here, so there are none to clear.
        /// </summary>
        public dynamic ClearFormats()
        {
            return true;
        }

        // ---- hiding, locking, selecting

        /// <summary>
        /// Whether the rows (of a range of whole rows) or the columns are hidden; null when mixed.
        /// </summary>
        public dynamic Hidden
        {
            get
            {
                HashSet<int> set = HiddenSet();
                IEnumerable<int> indexes = HiddenByRows ? areas.SelectMany(a => Enumerable.Range(a.R1, a.Rows)) : areas.SelectMany(a => Enumerable.Range(a.C1, a.Columns));
                int hidden = 0, all = 0;
                foreach (int i in indexes)
                {
                    all++;
                    if (set.Contains(i)) hidden++;
                }
                return hidden == 0 ? (object)false : hidden == all ? (object)true : null;
            }
            set
            {
                bool hide = Convert.ToBoolean(value);
                HashSet<int> set = HiddenSet();
                IEnumerable<int> indexes = HiddenByRows ? areas.SelectMany(a => Enumerable.Range(a.R1, a.Rows)) : areas.SelectMany(a => Enumerable.Range(a.C1, a.Columns));
                foreach (int i in indexes.ToList())
                {
                    if (hide) set.Add(i); else set.Remove(i);
                }
            }
        }

        private bool HiddenByRows
        {
            get
            {
                if (kind == RangeKind.Rows || First.WholeRows && !First.WholeColumns)
                {
                    return true;
                }
                if (kind == RangeKind.Columns || First.WholeColumns)
                {
                    return false;
                }
                throw Errors.Failed("Hidden needs whole rows or columns");
            }
        }

        private HashSet<int> HiddenSet()
        {
            return HiddenByRows ? ws.hiddenRows : ws.hiddenColumns;
        }

        /// <summary>
        /// Whether the cells are locked when the sheet is protected (all are, until unlocked); null
        /// when mixed.
        /// </summary>
        public dynamic Locked
        {
            get { return ws.LockedState(areas); }
            set
            {
                foreach (Area a in areas)
                {
                    ws.lockedAreas.Add(new KeyValuePair<Area, bool>(a, Convert.ToBoolean(value)));
                }
            }
        }

        /// <summary>
        /// The visible cells (rows and columns not hidden); fails when there are none, as Excel does.
        /// </summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            List<Area> visible = new List<Area>();
            foreach (Area a in areas)
            {
                foreach (KeyValuePair<int, int> rows in Runs(a.R1, a.R2, ws.hiddenRows))
                    foreach (KeyValuePair<int, int> cols in Runs(a.C1, a.C2, ws.hiddenColumns))
                        visible.Add(new Area(rows.Key, cols.Key, rows.Value, cols.Value));
            }
            if (visible.Count == 0)
            {
                throw Errors.Failed("No cells were found.");
            }
            return new Range(ws, visible);
        }

        private static IEnumerable<KeyValuePair<int, int>> Runs(int from, int to, HashSet<int> hidden)
        {
            int start = -1;
            List<int> hiddenInside = hidden.Where(h => h >= from && h <= to).OrderBy(h => h).ToList();
            int pos = from;
            foreach (int h in hiddenInside)
            {
                if (h > pos)
                {
                    yield return new KeyValuePair<int, int>(pos, h - 1);
                }
                pos = h + 1;
            }
            if (pos <= to)
            {
                yield return new KeyValuePair<int, int>(pos, to);
            }
        }

        /// <summary>
        /// Selects the range (activating its sheet); raises SheetSelectionChange.
        /// </summary>
        public dynamic Select()
        {
            ws.Activate();
            ws.selection = new Range(ws, areas);
            ws.Application.selectedObject = null;
            ws.Application.RaiseSheetSelectionChange(ws, ws.selection);
            ws.Application.Updated();
            return true;
        }

        // ---- copy, cut, paste, insert, delete

        /// <summary>
        /// Copies to Destination (its first cell), or to the clipboard when none is given.
        /// </summary>
        public dynamic Copy(object Destination = null)
        {
            Range dest = Destination as Range;
            if (dest == null)
            {
                ws.Application.clipboard = this;
                ws.Application.clipboardMode = XlCutCopyMode.xlCopy;
                return true;
            }
            dest.Worksheet.PasteFrom(this, dest, true, false);
            return true;
        }

        /// <summary>
        /// Moves to Destination, or puts the range on the clipboard to be moved by the next paste.
        /// </summary>
        public dynamic Cut(object Destination = null)
        {
            Range dest = Destination as Range;
            if (dest == null)
            {
                ws.Application.clipboard = this;
                ws.Application.clipboardMode = XlCutCopyMode.xlCut;
                return true;
            }
            dest.Worksheet.PasteFrom(this, dest, true, true);
            return true;
        }

        /// <summary>
        /// Pastes the clipboard's range at this range's first cell: values only, or values and
        /// formulas; column widths are not kept here, so that kind pastes nothing.
        /// </summary>
        public dynamic PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, object Operation = null, object SkipBlanks = null, object Transpose = null)
        {
            Application app = ws.Application;
            Range source = app.clipboard as Range;
            if (source == null)
            {
                throw Errors.Failed("PasteSpecial method of Range class failed");
            }
            if (Paste == XlPasteType.xlPasteColumnWidths)
            {
                return true;
            }
            bool formulas = Paste != XlPasteType.xlPasteValues && Paste != XlPasteType.xlPasteValuesAndNumberFormats;
            bool cut = app.clipboardMode == XlCutCopyMode.xlCut;
            ws.PasteFrom(source, this, formulas, cut);
            if (cut)
            {
                app.clipboard = null;
                app.clipboardMode = null;
            }
            return true;
        }

        /// <summary>
        /// Inserts cells: whole rows or columns for whole-row/-column ranges, else shifting down
        /// or right (when no direction is given: down for a range wider than tall).
        /// </summary>
        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            foreach (Area a in areas.OrderByDescending(x => x.R1).ThenByDescending(x => x.C1))
            {
                if (a.WholeRows)
                    ws.ShiftCells(true, a.R1, a.Rows, 1, Area.MaxColumns);
                else if (a.WholeColumns)
                    ws.ShiftCells(false, a.C1, a.Columns, 1, Area.MaxRows);
                else if (Missing.Is(Shift) ? a.Columns >= a.Rows : Convert.ToInt32(Shift) == (int)XlInsertShiftDirection.xlShiftDown)
                    ws.ShiftCells(true, a.R1, a.Rows, a.C1, a.C2);
                else
                    ws.ShiftCells(false, a.C1, a.Columns, a.R1, a.R2);
            }
            ws.Changed(this);
            return true;
        }

        /// <summary>
        /// Deletes cells: whole rows or columns for whole-row/-column ranges, else shifting up or
        /// left (xlShiftToLeft / xlUp compared by value; when none is given: up for a range wider
        /// than tall).
        /// </summary>
        public dynamic Delete(object Shift = null)
        {
            foreach (Area a in areas.OrderByDescending(x => x.R1).ThenByDescending(x => x.C1))
            {
                if (a.WholeRows)
                    ws.ShiftCells(true, a.R1, -a.Rows, 1, Area.MaxColumns);
                else if (a.WholeColumns)
                    ws.ShiftCells(false, a.C1, -a.Columns, 1, Area.MaxRows);
                else if (Missing.Is(Shift) ? a.Columns >= a.Rows : Convert.ToInt32(Shift) == (int)XlDeleteShiftDirection.xlShiftUp)
                    ws.ShiftCells(true, a.R1, -a.Rows, a.C1, a.C2);
                else
                    ws.ShiftCells(false, a.C1, -a.Columns, a.R1, a.R2);
            }
            ws.Changed(this);
            return true;
        }

        // ---- tables, links, filters

        /// <summary>
        /// The table holding the range's first cell, or null.
        /// </summary>
        public ListObject ListObject
        {
            get { return ws.listObjects.FirstOrDefault(lo => lo.area.Contains(Row, Column)); }
        }

        public Hyperlinks Hyperlinks { get { return new Hyperlinks(ws, areas); } }

        public Validation Validation { get { return new Validation(); } }

        /// <summary>
        /// Filters the range (or the table it is in): without Field it switches the filter on or
        /// off; with Field it sets that column's criteria and applies them.
        /// </summary>
        public dynamic AutoFilter(object Field = null, object Criteria1 = null, XlAutoFilterOperator Operator = XlAutoFilterOperator.xlAnd, object Criteria2 = null, object VisibleDropDown = null)
        {
            ListObject lo = ws.listObjects.FirstOrDefault(l => l.area.Intersect(First) != null);
            AutoFilter filter;
            if (lo != null)
            {
                if (lo.autoFilter == null)
                {
                    lo.autoFilter = new AutoFilter(ws, lo, null);
                }
                filter = lo.autoFilter;
            }
            else
            {
                if (ws.autoFilter == null || (Missing.Is(Field) && ws.autoFilter != null))
                {
                    if (ws.autoFilter != null)
                    {
                        ws.autoFilter.ShowAllData();
                        ws.autoFilter = null;
                        return true;
                    }
                    ws.autoFilter = new AutoFilter(ws, null, First);
                    if (Missing.Is(Field))
                    {
                        return true;
                    }
                }
                filter = ws.autoFilter;
            }
            if (Missing.Is(Field))
            {
                return true;
            }
            filter.SetCriteria(Convert.ToInt32(Field), Criteria1, Operator, Criteria2);
            filter.ApplyFilter();
            return true;
        }

        // ---- tracer arrows

        /// <summary>
        /// Shows (or with Remove true hides) the arrows to the cells that depend on these.
        /// </summary>
        public dynamic ShowDependents(object Remove = null)
        {
            ws.arrowsShown = !(Remove is bool && (bool)Remove);
            return true;
        }

        /// <summary>
        /// Follows a dependents arrow of this cell: arrows 1..n lead to the dependent cells on the
        /// same sheet, the arrow after them to those on other sheets (one per LinkNumber); past the
        /// last arrow the cell itself comes back.
        /// </summary>
        public dynamic NavigateArrow(object TowardPrecedent = null, object ArrowNumber = null, object LinkNumber = null)
        {
            if (!ws.arrowsShown)
            {
                throw Errors.Failed("NavigateArrow method of Range class failed");
            }
            int arrow = Missing.Is(ArrowNumber) ? 1 : Convert.ToInt32(ArrowNumber);
            int link = Missing.Is(LinkNumber) ? 1 : Convert.ToInt32(LinkNumber);
            List<Range> dependents = ws.workbook.Dependents(this);
            List<Range> same = dependents.Where(d => d.Worksheet == ws).ToList();
            List<Range> other = dependents.Where(d => d.Worksheet != ws).ToList();
            if (arrow <= same.Count)
            {
                if (link != 1)
                {
                    throw Errors.Failed("NavigateArrow method of Range class failed");
                }
                return same[arrow - 1];
            }
            if (other.Count > 0 && arrow == same.Count + 1)
            {
                if (link > other.Count)
                {
                    throw Errors.Failed("NavigateArrow method of Range class failed");
                }
                return other[link - 1];
            }
            return new Range(ws, First);
        }

        // ---- set operations used by the application

        internal Range IntersectWith(Range other)
        {
            if (other == null || other.ws != ws)
            {
                return null;
            }
            List<Area> result = new List<Area>();
            foreach (Area a in areas)
            {
                foreach (Area b in other.areas)
                {
                    Area i = a.Intersect(b);
                    if (i != null && !result.Contains(i))
                    {
                        result.Add(i);
                    }
                }
            }
            return result.Count == 0 ? null : new Range(ws, result);
        }
    }

    /// <summary>
    /// The areas of a range, each a Range.
    /// </summary>
    public class Areas : IEnumerable
    {
        private readonly Worksheet ws;
        private readonly List<Area> areas;

        internal Areas(Worksheet ws, List<Area> areas)
        {
            this.ws = ws;
            this.areas = areas;
        }

        public int Count { get { return areas.Count; } }

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Range this[int Index] { get { return new Range(ws, areas[Index - 1]); } }

        public IEnumerator GetEnumerator()
        {
            return areas.Select(a => new Range(ws, a)).ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// Range[Cell1, Cell2]: an address or name, or the rectangle between two ranges/addresses.
    /// On the application it resolves on the active sheet.
    /// </summary>
    public class RangeIndexer
    {
        private readonly Application app;
        private readonly Worksheet ws;

        internal RangeIndexer(Application app, Worksheet ws)
        {
            this.app = app;
            this.ws = ws;
        }

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                Worksheet sheet = ws ?? (app.ActiveWorkbook == null ? null : app.ActiveWorkbook.activeSheet as Worksheet);
                Range r1 = Resolve(sheet, Cell1);
                if (Missing.Is(Cell2))
                {
                    return r1;
                }
                Range r2 = Resolve(sheet, Cell2);
                if (r1.Worksheet != r2.Worksheet)
                {
                    throw Errors.Failed("Range: the two cells are on different sheets");
                }
                Area a = r1.First, b = r2.First;
                return new Range(r1.Worksheet, new Area(Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2)));
            }
        }

        private Range Resolve(Worksheet sheet, object cell)
        {
            Range r = cell as Range;
            if (r != null)
            {
                return r;
            }
            Range found = A1.TryResolve(app, sheet, Convert.ToString(cell, CultureInfo.InvariantCulture));
            if (found == null)
            {
                throw Errors.Failed("Exception from HRESULT: 0x800A03EC (Range: " + cell + ")");
            }
            return found;
        }
    }

    /// <summary>
    /// Address[RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo]; as a string, the
    /// absolute A1 address.
    /// </summary>
    public class AddressIndexer
    {
        private readonly Range range;

        internal AddressIndexer(Range range)
        {
            this.range = range;
        }

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public string this[object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null]
        {
            get { return range.get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo); }
        }

        public static implicit operator string(AddressIndexer a)
        {
            return a.range.get_Address();
        }

        public override string ToString()
        {
            return range.get_Address();
        }
    }

    /// <summary>
    /// Offset[rows, columns]: the range moved.
    /// </summary>
    public class OffsetIndexer
    {
        private readonly Range range;

        internal OffsetIndexer(Range range)
        {
            this.range = range;
        }

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Range this[object RowOffset = null, object ColumnOffset = null]
        {
            get
            {
                int dr = Missing.Is(RowOffset) ? 0 : Convert.ToInt32(RowOffset);
                int dc = Missing.Is(ColumnOffset) ? 0 : Convert.ToInt32(ColumnOffset);
                return new Range(range.Worksheet, range.areas.Select(x => new Area(x.R1 + dr, x.C1 + dc, x.R2 + dr, x.C2 + dc)).ToList());
            }
        }
    }

    /// <summary>
    /// Turning what is written into what a cell holds, and cell contents into text.
    /// </summary>
    internal static class CellValues
    {
        /// <summary>
        /// A written value as Excel keeps it: numbers and dates as double, text that reads as a
        /// number, TRUE/FALSE or an error as such, text with a leading apostrophe as that text.
        /// </summary>
        public static Cell ToCell(object v)
        {
            if (v == null || v is System.Reflection.Missing || v is DBNull)
            {
                return null;
            }
            string s = v as string;
            if (s != null)
            {
                if (s.Length == 0)
                {
                    return null;
                }
                if (s.StartsWith("=") && s.Length > 1)
                {
                    return new Cell { Formula = s };
                }
                if (s.StartsWith("'"))
                {
                    return new Cell { Value = s.Substring(1) };
                }
                double d;
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    return new Cell { Value = d };
                }
                if (s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                {
                    return new Cell { Value = s.Equals("TRUE", StringComparison.OrdinalIgnoreCase) };
                }
                int code;
                if (CellError.TryParse(s, out code))
                {
                    return new Cell { Value = code };
                }
                return new Cell { Value = s };
            }
            if (v is bool)
            {
                return new Cell { Value = v };
            }
            if (v is DateTime)
            {
                return new Cell { Value = ((DateTime)v).ToOADate() };
            }
            if (v is IConvertible && !(v is char))
            {
                return new Cell { Value = Convert.ToDouble(v, CultureInfo.InvariantCulture) };
            }
            return new Cell { Value = Convert.ToString(v, CultureInfo.InvariantCulture) };
        }

        /// <summary>
        /// The element of an array written to a range, by 0-based offsets from its lower bounds; a
        /// one-row or one-column array repeats, beyond its size comes #N/A.
        /// </summary>
        public static object Element(Array array, int dr, int dc)
        {
            if (array.Rank == 1)
            {
                int n = array.GetLength(0);
                return dc < n ? array.GetValue(array.GetLowerBound(0) + dc) : (object)CellError.NA;
            }
            int rows = array.GetLength(0), cols = array.GetLength(1);
            if (rows == 1) dr = 0;
            if (cols == 1) dc = 0;
            if (dr >= rows || dc >= cols)
            {
                return CellError.NA;
            }
            return array.GetValue(array.GetLowerBound(0) + dr, array.GetLowerBound(1) + dc);
        }

        /// <summary>
        /// A constant as the formula bar shows it.
        /// </summary>
        public static string ConstantText(object v)
        {
            if (v == null) return "";
            if (v is bool) return (bool)v ? "TRUE" : "FALSE";
            if (v is int) return CellError.Text((int)v);
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A value as a cell in General format shows it.
        /// </summary>
        public static string DisplayText(object v)
        {
            if (v is double) return ((double)v).ToString("G10", CultureInfo.CurrentCulture);
            return ConstantText(v);
        }
    }
}
