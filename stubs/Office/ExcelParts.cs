// Stand-in for the Excel interop types (Microsoft.Office.Interop.Excel), which no registry serves:
// a small in-memory Excel with only the members that the project's code uses. This file: defined
// names, sheet custom properties, hyperlinks, tables (list objects), filters, sorting, validation
// and formula references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// What a defined name refers to: areas of a sheet (which move with inserted and deleted
    /// cells and turn into #REF! when deleted), or a formula that is no reference.
    /// </summary>
    internal sealed class Reference
    {
        public Worksheet Sheet;
        public List<Area> Areas;
        public bool SheetGone;
        public string Formula;

        public Reference Clone()
        {
            return new Reference { Sheet = Sheet, Areas = Areas == null ? null : Areas.ToList(), SheetGone = SheetGone, Formula = Formula };
        }

        public Range ToRange()
        {
            if (Sheet == null || SheetGone || Areas.Any(a => a == null))
            {
                return null;
            }
            return new Range(Sheet, Areas.ToList());
        }

        /// <summary>
        /// "=Sheet1!$A$1:$B$2", with #REF! for a deleted sheet or area.
        /// </summary>
        public string Text()
        {
            if (Sheet == null)
            {
                return Formula;
            }
            string prefix = SheetGone ? "#REF!" : A1.SheetPrefix(null, Sheet.Name);
            return "=" + string.Join(",", Areas.Select(a => prefix + (a == null ? "#REF!" : A1.Format(a, true, true))));
        }

        public void Shift(Worksheet ws, bool byRows, int at, int count, int lo, int hi)
        {
            if (Sheet != ws || SheetGone)
            {
                return;
            }
            Areas = Areas.Select(a => a == null ? null : a.Shift(byRows, at, count, lo, hi)).ToList();
        }
    }

    /// <summary>
    /// The defined names of a workbook (all, those of the workbook and of each sheet), or of one
    /// sheet (only the names local to it).
    /// </summary>
    public class Names : IEnumerable
    {
        private readonly Workbook wb;
        private readonly Worksheet sheet;
        internal readonly List<DefinedName> list;

        internal Names(Workbook wb, Worksheet sheet)
        {
            this.wb = wb;
            this.sheet = sheet;
            list = sheet == null ? new List<DefinedName>() : wb.names.list;
        }

        private List<DefinedName> Visible
        {
            get { return list.Where(n => sheet == null || n.scope == sheet).ToList(); }
        }

        public int Count { get { return Visible.Count; } }

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Name this[object Index] { get { return Item(Index); } }

        /// <summary>
        /// A name by 1-based position or by its text ("Name" or "Sheet1!Name").
        /// </summary>
        public Name Item(object Index = null, object IndexLocal = null, object RefersTo = null)
        {
            // The RefersTo argument is ignored here, while Excel can also find a name by the
            // reference it refers to.
            object key = Missing.Is(Index) ? IndexLocal : Index;
            if (key is string)
            {
                DefinedName n = Find((string)key, sheet);
                if (n == null || (sheet != null && n.scope != sheet))
                {
                    throw Errors.Failed("Names: no name " + key);
                }
                return n;
            }
            List<DefinedName> visible = Visible;
            int i = Convert.ToInt32(key);
            if (i < 1 || i > visible.Count)
            {
                throw new System.Runtime.InteropServices.COMException("Invalid index.", unchecked((int)0x8002000B));
            }
            return visible[i - 1];
        }

        public IEnumerator GetEnumerator()
        {
            return Visible.GetEnumerator();
        }

        /// <summary>
        /// The name seen from a sheet: "Sheet!Name" directly, else the sheet's own before the
        /// workbook's.
        /// </summary>
        internal DefinedName Find(string text, Worksheet from)
        {
            string book, sheetName, bare;
            A1.SplitSheet(text, out book, out sheetName, out bare);
            if (sheetName != null)
            {
                Worksheet ws = wb.FindSheet(sheetName) as Worksheet;
                return ws == null ? null : list.FirstOrDefault(n => n.scope == ws && string.Equals(n.name, bare, StringComparison.OrdinalIgnoreCase));
            }
            return list.FirstOrDefault(n => from != null && n.scope == from && string.Equals(n.name, bare, StringComparison.OrdinalIgnoreCase))
                ?? list.FirstOrDefault(n => n.scope == null && string.Equals(n.name, bare, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Defines (or redefines) a name, local to the sheet for a sheet's Names or for a name
        /// written "Sheet!Name"; RefersTo is a Range or a formula text.
        /// </summary>
        public Name Add(object Name = null, object RefersTo = null, object Visible = null, object MacroType = null, object ShortcutKey = null, object Category = null, object NameLocal = null, object RefersToLocal = null, object CategoryLocal = null, object RefersToR1C1 = null, object RefersToR1C1Local = null)
        {
            string text = Convert.ToString(Missing.Is(Name) ? NameLocal : Name);
            // RefersToR1C1, RefersToR1C1Local, MacroType, ShortcutKey and Category are not read
            // here, while Excel takes the reference from the R1C1 arguments when RefersTo is not
            // given.
            object refersTo = Missing.Is(RefersTo) ? RefersToLocal : RefersTo;
            string book, sheetName, bare;
            A1.SplitSheet(text, out book, out sheetName, out bare);
            Worksheet scope = sheet;
            if (sheetName != null)
            {
                scope = wb.FindSheet(sheetName) as Worksheet;
            }
            DefinedName existing = list.FirstOrDefault(n => n.scope == scope && string.Equals(n.name, bare, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                list.Remove(existing);
            }
            DefinedName added = new DefinedName(wb, scope, bare);
            added.Set(refersTo);
            added.Visible = Missing.Is(Visible) || Convert.ToBoolean(Visible);
            list.Add(added);
            wb.Saved = false;
            return added;
        }
    }

    /// <summary>
    /// A defined name.
    /// </summary>
    public interface Name
    {
        string Name { get; set; }
        string NameLocal { get; set; }
        dynamic RefersTo { get; set; }
        dynamic RefersToLocal { get; set; }
        Range RefersToRange { get; }
        void Delete();
    }

    /// <summary>
    /// A defined name: its text, the sheet it is local to (none for the workbook's), and what it
    /// refers to.
    /// </summary>
    public class DefinedName : Name
    {
        private readonly Workbook wb;
        internal Worksheet scope;
        internal string name;
        internal Reference reference;

        internal DefinedName(Workbook wb, Worksheet scope, string name)
        {
            this.wb = wb;
            this.scope = scope;
            this.name = name;
        }

        /// <summary>
        /// "Name", or "Sheet1!Name" for a name local to a sheet.
        /// </summary>
        public string Name
        {
            get { return (scope == null ? "" : A1.SheetPrefix(null, scope.Name)) + name; }
            set { name = value; }
        }

        public string NameLocal
        {
            get { return Name; }
            set { Name = value; }
        }

        public bool Visible { get; set; }

        /// <summary>
        /// "=Sheet1!$A$1:$B$2" (or the formula given).
        /// </summary>
        public dynamic RefersTo
        {
            get { return reference.Text(); }
            set { Set(value); }
        }

        public dynamic RefersToLocal
        {
            get { return RefersTo; }
            set { Set(value); }
        }

        public Range RefersToRange
        {
            get
            {
                Range r = reference.ToRange();
                if (r == null)
                {
                    throw Errors.Failed("Exception from HRESULT: 0x800A03EC (" + Name + " is no range)");
                }
                return r;
            }
        }

        public void Delete()
        {
            wb.names.list.Remove(this);
            wb.Saved = false;
        }

        internal void Set(object refersTo)
        {
            Range r = refersTo as Range;
            if (r == null)
            {
                string text = Convert.ToString(refersTo, CultureInfo.InvariantCulture) ?? "";
                if (!text.StartsWith("="))
                {
                    text = "=" + text;
                }
                r = text.Contains("#REF!") ? null : A1.TryResolve(wb.Application, scope ?? wb.activeSheet as Worksheet, text);
                if (r == null)
                {
                    reference = new Reference { Formula = text };
                    return;
                }
            }
            reference = new Reference { Sheet = r.Worksheet, Areas = r.areas.ToList() };
        }

        internal void SheetRemoved(object sheet)
        {
            if (scope == sheet)
            {
                wb.names.list.Remove(this);
            }
            else if (reference != null && reference.Sheet == sheet)
            {
                reference.SheetGone = true;
            }
        }

        /// <summary>
        /// The same name for a sheet copied (or moved) to a workbook: references to the old sheet
        /// point to the new one.
        /// </summary>
        internal DefinedName CopyTo(Workbook target, Worksheet newScope, Worksheet oldSheet)
        {
            DefinedName n = new DefinedName(target, newScope, name) { Visible = Visible };
            n.reference = reference.Clone();
            if (n.reference.Sheet == oldSheet)
            {
                n.reference.Sheet = newScope;
            }
            return n;
        }
    }

    /// <summary>
    /// A worksheet's custom properties (name and value), in the order added.
    /// </summary>
    public class CustomProperties : IEnumerable
    {
        private readonly Worksheet ws;

        internal CustomProperties(Worksheet ws)
        {
            this.ws = ws;
        }

        public int Count { get { return ws.customProperties.Count; } }

        /// <summary>
        /// A property by 1-based position or by name.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public CustomProperty this[object Index]
        {
            get
            {
                if (Index is string)
                {
                    CustomProperty p = ws.customProperties.FirstOrDefault(x => x.Name == (string)Index);
                    if (p == null)
                    {
                        throw new System.Runtime.InteropServices.COMException("Invalid index.", unchecked((int)0x8002000B));
                    }
                    return p;
                }
                // A number out of range throws the list's ArgumentOutOfRangeException here rather
                // than the COMException that Excel gives.
                return ws.customProperties[Convert.ToInt32(Index) - 1];
            }
        }

        public CustomProperty Add(string Name, object Value)
        {
            CustomProperty p = new CustomProperty(ws, Name, Value);
            ws.customProperties.Add(p);
            ws.workbook.Saved = false;
            return p;
        }

        public IEnumerator GetEnumerator()
        {
            return ws.customProperties.ToList().GetEnumerator();
        }
    }

    public class CustomProperty
    {
        private readonly Worksheet ws;

        internal CustomProperty(Worksheet ws, string name, object value)
        {
            this.ws = ws;
            Name = name;
            Value = value;
        }

        public string Name { get; set; }

        public dynamic Value { get; set; }

        public void Delete()
        {
            ws.customProperties.Remove(this);
            ws.workbook.Saved = false;
        }
    }

    /// <summary>
    /// The hyperlinks of a sheet, or of the cells of a range.
    /// </summary>
    public class Hyperlinks : IEnumerable
    {
        private readonly Worksheet ws;
        private readonly List<Area> areas;

        internal Hyperlinks(Worksheet ws, List<Area> areas)
        {
            this.ws = ws;
            this.areas = areas;
        }

        private List<Hyperlink> List
        {
            get { return ws.hyperlinks.Where(h => areas == null || areas.Any(a => a.Contains(h.row, h.col))).ToList(); }
        }

        public int Count { get { return List.Count; } }

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Hyperlink this[object Index] { get { return List[Convert.ToInt32(Index) - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }

        /// <summary>
        /// Links the first cell of Anchor (replacing its link); the cell shows TextToDisplay, or
        /// the address when it is empty.
        /// </summary>
        public dynamic Add(object Anchor, string Address, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null)
        {
            // Only a Range anchor works here, while Excel also takes a Shape.
            Range anchor = (Range)Anchor;
            ws.hyperlinks.RemoveAll(h => h.row == anchor.Row && h.col == anchor.Column);
            Hyperlink link = new Hyperlink(ws, anchor.Row, anchor.Column)
            {
                Address = Address,
                SubAddress = Missing.Is(SubAddress) ? "" : Convert.ToString(SubAddress),
                ScreenTip = Missing.Is(ScreenTip) ? "" : Convert.ToString(ScreenTip)
            };
            ws.hyperlinks.Add(link);
            if (!Missing.Is(TextToDisplay))
            {
                ws.PutCell(anchor.Row, anchor.Column, new Cell { Value = Convert.ToString(TextToDisplay) });
            }
            else if (ws.GetCell(anchor.Row, anchor.Column) == null)
            {
                ws.PutCell(anchor.Row, anchor.Column, new Cell { Value = Address + (link.SubAddress == "" ? "" : "#" + link.SubAddress) });
            }
            ws.workbook.Saved = false;
            return link;
        }
    }

    public class Hyperlink
    {
        private readonly Worksheet ws;
        internal int row, col;

        internal Hyperlink(Worksheet ws, int row, int col)
        {
            this.ws = ws;
            this.row = row;
            this.col = col;
        }

        public string Address { get; set; }

        public string SubAddress { get; set; }

        public string ScreenTip { get; set; }

        /// <summary>
        /// The text of the linked cell.
        /// </summary>
        public string TextToDisplay
        {
            get
            {
                Cell c = ws.GetCell(row, col);
                return c == null ? "" : CellValues.ConstantText(c.Value);
            }
            set { ws.PutCell(row, col, new Cell { Value = value }); }
        }

        public Range Range { get { return new Range(ws, new Area(row, col, row, col)); } }

        public void Delete()
        {
            ws.hyperlinks.Remove(this);
        }

        internal Hyperlink CopyTo(Worksheet target)
        {
            return new Hyperlink(target, row, col) { Address = Address, SubAddress = SubAddress, ScreenTip = ScreenTip };
        }
    }

    /// <summary>
    /// The tables of a sheet.
    /// </summary>
    public class ListObjects : IEnumerable
    {
        private readonly Worksheet ws;

        internal ListObjects(Worksheet ws)
        {
            this.ws = ws;
        }

        public int Count { get { return ws.listObjects.Count; } }

        /// <summary>
        /// A table by 1-based position or by name.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public ListObject this[object Index]
        {
            get
            {
                if (Index is string)
                {
                    ListObject lo = ws.listObjects.FirstOrDefault(l => string.Equals(l.Name, (string)Index, StringComparison.OrdinalIgnoreCase));
                    if (lo == null)
                    {
                        throw new System.Runtime.InteropServices.COMException("Invalid index.", unchecked((int)0x8002000B));
                    }
                    return lo;
                }
                // A number out of range throws the list's ArgumentOutOfRangeException here rather
                // than the COMException that Excel gives.
                return ws.listObjects[Convert.ToInt32(Index) - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return ws.listObjects.ToList().GetEnumerator();
        }

        /// <summary>
        /// Makes a table of a range. Without headers (xlNo) a header row "Column1".. is inserted
        /// above the data, which moves down, as Excel does. Tables may not overlap.
        /// </summary>
        public ListObject Add(XlListObjectSourceType SourceType = XlListObjectSourceType.xlSrcRange, object Source = null, object LinkSource = null, XlYesNoGuess XlListObjectHasHeaders = XlYesNoGuess.xlGuess, object Destination = null, object TableStyleName = null)
        {
            Range source = (Range)Source;
            Area a = source.First;
            if (ws.listObjects.Any(l => l.area.Intersect(a) != null))
            {
                throw Errors.Failed("A table cannot overlap another table.");
            }
            // xlGuess counts as having headers here, while Excel guesses from the first row's
            // contents. SourceType, LinkSource and Destination are not read, so only a range
            // source is handled.
            bool headers = XlListObjectHasHeaders != XlYesNoGuess.xlNo;
            if (!headers)
            {
                ws.ShiftCells(true, a.R1, 1, a.C1, a.C2);
                a = new Area(a.R1, a.C1, a.R2 + 1, a.C2);
            }
            ListObject lo = new ListObject(ws, a, ListObject.UniqueName(ws.workbook, "Table"));
            for (int c = a.C1; c <= a.C2; c++)
            {
                Cell cell = ws.GetCell(a.R1, c);
                string header = cell == null ? "" : CellValues.ConstantText(cell.Value);
                if (!headers || header == "" || lo.headerNames.Contains(header))
                {
                    header = "Column" + (c - a.C1 + 1);
                    ws.PutCell(a.R1, c, new Cell { Value = header });
                }
                lo.headerNames.Add(header);
            }
            if (!Missing.Is(TableStyleName))
            {
                lo.TableStyle = TableStyleName;
            }
            ws.listObjects.Add(lo);
            ws.workbook.Saved = false;
            return lo;
        }
    }

    /// <summary>
    /// A table: its area (with the header row on top when shown and the totals row at the bottom
    /// when shown), its columns, filter and sort.
    /// </summary>
    public class ListObject
    {
        private readonly Worksheet ws;
        internal Area area;
        private string name;
        internal readonly List<string> headerNames = new List<string>();
        internal AutoFilter autoFilter;
        private readonly Sort sort;
        private bool showHeaders = true;
        private bool showTotals;
        private TableStyle style = new TableStyle("TableStyleMedium2");

        internal ListObject(Worksheet ws, Area area, string name)
        {
            this.ws = ws;
            this.area = area;
            this.name = name;
            autoFilter = new AutoFilter(ws, this, null);
            sort = new Sort(ws, this);
            ShowAutoFilterDropDown = true;
            ShowTableStyleRowStripes = true;
        }

        internal static string UniqueName(Workbook wb, string stem)
        {
            for (int i = 1; ; i++)
            {
                string n = stem + i;
                if (!wb.sheets.OfType<Worksheet>().SelectMany(s => s.listObjects).Any(l => string.Equals(l.name, n, StringComparison.OrdinalIgnoreCase)))
                {
                    return n;
                }
            }
        }

        public string Name
        {
            get { return name; }
            set
            {
                // Only a duplicate name is refused here, while Excel also refuses text that is not
                // a valid table name, such as one with spaces.
                if (ws.workbook.sheets.OfType<Worksheet>().SelectMany(s => s.listObjects).Any(l => l != this && string.Equals(l.name, value, StringComparison.OrdinalIgnoreCase)))
                {
                    throw Errors.Failed("A table with the name '" + value + "' already exists.");
                }
                name = value;
            }
        }

        public Range Range { get { return new Range(ws, area); } }

        public ListColumns ListColumns { get { return new ListColumns(this); } }

        internal Worksheet Sheet { get { return ws; } }

        /// <summary>
        /// The table's filter while its filter buttons are on, else null.
        /// </summary>
        public AutoFilter AutoFilter { get { return ShowAutoFilter ? autoFilter : null; } }

        public Sort Sort { get { return sort; } }

        public bool ShowAutoFilter
        {
            get { return autoFilter != null; }
            set
            {
                if (!value && autoFilter != null)
                {
                    autoFilter.ShowAllData();
                    autoFilter = null;
                }
                else if (value && autoFilter == null)
                {
                    autoFilter = new AutoFilter(ws, this, null);
                }
            }
        }

        public bool ShowAutoFilterDropDown { get; set; }
        public bool ShowTableStyleColumnStripes { get; set; }
        public bool ShowTableStyleFirstColumn { get; set; }
        public bool ShowTableStyleLastColumn { get; set; }
        public bool ShowTableStyleRowStripes { get; set; }

        /// <summary>
        /// The style (a TableStyle), or "" for a table with no style; set with a style or its
        /// name ("" takes the style away).
        /// </summary>
        public dynamic TableStyle
        {
            get { return style == null ? (object)"" : style; }
            set { style = value is TableStyle ? (TableStyle)value : Convert.ToString(value) == "" ? null : new TableStyle(Convert.ToString(value)); }
        }

        /// <summary>
        /// Whether the header row shows: hiding it takes the top row out of the table (its cells
        /// emptied), showing it puts the headers back in the row above.
        /// </summary>
        public bool ShowHeaders
        {
            get { return showHeaders; }
            set
            {
                if (value == showHeaders)
                {
                    return;
                }
                if (!value)
                {
                    SyncHeaderNames();
                    for (int c = area.C1; c <= area.C2; c++)
                    {
                        ws.RemoveCell(area.R1, c);
                    }
                    area = new Area(area.R1 + 1, area.C1, Math.Max(area.R1 + 1, area.R2), area.C2);
                }
                else
                {
                    if (area.R1 == 1)
                    {
                        ws.ShiftCells(true, 1, 1, area.C1, area.C2);
                    }
                    area = new Area(area.R1 - 1, area.C1, area.R2, area.C2);
                    for (int c = area.C1; c <= area.C2; c++)
                    {
                        ws.PutCell(area.R1, c, new Cell { Value = headerNames[c - area.C1] });
                    }
                }
                showHeaders = value;
            }
        }

        /// <summary>
        /// Whether the totals row shows: a row with "Total" added below the data, or removed.
        /// </summary>
        public bool ShowTotals
        {
            get { return showTotals; }
            set
            {
                if (value == showTotals)
                {
                    return;
                }
                if (value)
                {
                    area = new Area(area.R1, area.C1, area.R2 + 1, area.C2);
                    ws.PutCell(area.R2, area.C1, new Cell { Value = "Total" });
                }
                else
                {
                    for (int c = area.C1; c <= area.C2; c++)
                    {
                        ws.RemoveCell(area.R2, c);
                    }
                    area = new Area(area.R1, area.C1, area.R2 - 1, area.C2);
                }
                showTotals = value;
            }
        }

        /// <summary>
        /// The header, totals and style state read from a file.
        /// </summary>
        internal void LoadState(bool headers, bool totals, string styleName)
        {
            showHeaders = headers;
            showTotals = totals;
            if (styleName != null)
            {
                style = styleName == "None" ? null : new TableStyle(styleName);
            }
        }

        internal void SyncHeaderNames()
        {
            if (!showHeaders)
            {
                return;
            }
            headerNames.Clear();
            for (int c = area.C1; c <= area.C2; c++)
            {
                Cell cell = ws.GetCell(area.R1, c);
                headerNames.Add(cell == null ? "Column" + (c - area.C1 + 1) : CellValues.ConstantText(cell.Value));
            }
        }

        /// <summary>
        /// Gives the table another area (same first row for the headers).
        /// </summary>
        public void Resize(Range Range)
        {
            // Nothing here checks the new area, while Excel fails when the header row would move
            // to another row.
            area = Range.First;
            SyncHeaderNames();
            while (headerNames.Count < area.Columns)
            {
                headerNames.Add("Column" + (headerNames.Count + 1));
            }
        }

        /// <summary>
        /// Deletes the table and its cells' contents.
        /// </summary>
        public void Delete()
        {
            foreach (KeyValuePair<int, int> p in ws.CellsIn(new[] { area }).ToList())
            {
                ws.RemoveCell(p.Key, p.Value);
            }
            Unlist();
        }

        /// <summary>
        /// Turns the table back into plain cells, which keep their contents.
        /// </summary>
        public void Unlist()
        {
            if (autoFilter != null)
            {
                autoFilter.ShowAllData();
            }
            ws.listObjects.Remove(this);
            ws.workbook.Saved = false;
        }

        internal ListObject CopyTo(Worksheet target)
        {
            ListObject lo = new ListObject(target, area, UniqueName(target.workbook, name + "_"))
            {
                showHeaders = showHeaders,
                showTotals = showTotals,
                style = style,
                ShowAutoFilterDropDown = ShowAutoFilterDropDown,
                ShowTableStyleColumnStripes = ShowTableStyleColumnStripes,
                ShowTableStyleFirstColumn = ShowTableStyleFirstColumn,
                ShowTableStyleLastColumn = ShowTableStyleLastColumn,
                ShowTableStyleRowStripes = ShowTableStyleRowStripes
            };
            if (target.workbook != ws.workbook && !target.workbook.sheets.OfType<Worksheet>().SelectMany(s => s.listObjects).Any(l => l.name == name))
            {
                lo.name = name;
            }
            lo.headerNames.AddRange(headerNames);
            if (autoFilter == null)
            {
                lo.autoFilter = null;
            }
            return lo;
        }
    }

    public class TableStyle
    {
        internal TableStyle(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

    }

    /// <summary>
    /// The columns of a table.
    /// </summary>
    public class ListColumns : IEnumerable
    {
        private readonly ListObject lo;

        internal ListColumns(ListObject lo)
        {
            this.lo = lo;
        }

        public int Count { get { return lo.area.Columns; } }

        /// <summary>
        /// A column by 1-based position or by header name.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public ListColumn this[object Index]
        {
            get
            {
                if (Index is string)
                {
                    for (int i = 1; i <= Count; i++)
                    {
                        if (string.Equals(new ListColumn(lo, i).Name, (string)Index, StringComparison.OrdinalIgnoreCase))
                        {
                            return new ListColumn(lo, i);
                        }
                    }
                    throw new System.Runtime.InteropServices.COMException("Invalid index.", unchecked((int)0x8002000B));
                }
                // Any number gives a column here, even one outside the table, while Excel throws
                // for an index out of range.
                return new ListColumn(lo, Convert.ToInt32(Index));
            }
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++)
            {
                yield return new ListColumn(lo, i);
            }
        }
    }

    public class ListColumn
    {
        private readonly ListObject lo;
        private readonly int index;

        internal ListColumn(ListObject lo, int index)
        {
            this.lo = lo;
            this.index = index;
        }

        /// <summary>
        /// The header of the column.
        /// </summary>
        public string Name
        {
            get
            {
                if (lo.ShowHeaders)
                {
                    lo.SyncHeaderNames();
                }
                return index - 1 < lo.headerNames.Count ? lo.headerNames[index - 1] : "Column" + index;
            }
            set
            {
                if (lo.ShowHeaders)
                {
                    lo.Sheet.PutCell(lo.area.R1, lo.area.C1 + index - 1, new Cell { Value = value });
                }
                lo.SyncHeaderNames();
                if (!lo.ShowHeaders && index - 1 < lo.headerNames.Count)
                {
                    lo.headerNames[index - 1] = value;
                }
            }
        }

        public Range Range
        {
            get { return new Range(lo.Sheet, new Area(lo.area.R1, lo.area.C1 + index - 1, lo.area.R2, lo.area.C1 + index - 1)); }
        }

        /// <summary>
        /// Deletes the column from the table (its cells, the cells at its right moving left).
        /// </summary>
        public void Delete()
        {
            lo.SyncHeaderNames();
            if (index - 1 < lo.headerNames.Count)
            {
                lo.headerNames.RemoveAt(index - 1);
            }
            int col = lo.area.C1 + index - 1;
            Area before = lo.area;
            lo.Sheet.ShiftCells(false, col, -1, before.R1, before.R2);
        }
    }

    /// <summary>
    /// A filter on a sheet's range or on a table: criteria per column, rows that do not meet them
    /// hidden.
    /// </summary>
    public class AutoFilter
    {
        private readonly Worksheet ws;
        private readonly ListObject lo;
        internal Area fixedArea;
        internal readonly Dictionary<int, Filter> criteria = new Dictionary<int, Filter>();

        internal AutoFilter(Worksheet ws, ListObject lo, Area fixedArea)
        {
            this.ws = ws;
            this.lo = lo;
            this.fixedArea = fixedArea;
        }

        internal Area Area { get { return lo != null ? lo.area : fixedArea; } }

        public Range Range { get { return new Range(ws, Area); } }

        public Filters Filters { get { return new Filters(this); } }

        internal Filter FilterAt(int field)
        {
            Filter f;
            if (!criteria.TryGetValue(field, out f))
            {
                f = new Filter();
            }
            return f;
        }

        internal void SetCriteria(int field, object criteria1, XlAutoFilterOperator op, object criteria2)
        {
            if (field < 1 || field > Area.Columns)
            {
                throw Errors.Failed("AutoFilter method of Range class failed");
            }
            if (Missing.Is(criteria1) && Missing.Is(criteria2))
            {
                criteria.Remove(field);
                return;
            }
            criteria[field] = new Filter { on = true, criteria1 = Missing.Is(criteria1) ? null : criteria1, criteria2 = Missing.Is(criteria2) ? null : criteria2, op = op };
        }

        /// <summary>
        /// Shows the data rows that meet every column's criteria and hides the others.
        /// </summary>
        public void ApplyFilter()
        {
            Area a = Area;
            for (int r = a.R1 + 1; r <= a.R2; r++)
            {
                bool show = true;
                foreach (KeyValuePair<int, Filter> kv in criteria)
                {
                    Cell cell = ws.GetCell(r, a.C1 + kv.Key - 1);
                    if (!kv.Value.Matches(cell == null ? null : cell.Value))
                    {
                        show = false;
                        break;
                    }
                }
                if (show) ws.hiddenRows.Remove(r); else ws.hiddenRows.Add(r);
            }
        }

        /// <summary>
        /// Clears every criterion and shows all data rows.
        /// </summary>
        public void ShowAllData()
        {
            criteria.Clear();
            Area a = Area;
            for (int r = a.R1 + 1; r <= a.R2; r++)
            {
                ws.hiddenRows.Remove(r);
            }
        }
    }

    public class Filters
    {
        private readonly AutoFilter filter;

        internal Filters(AutoFilter filter)
        {
            this.filter = filter;
        }

        public int Count { get { return filter.Area.Columns; } }

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Filter this[int Index] { get { return filter.FilterAt(Index); } }
    }

    /// <summary>
    /// One column's criteria: Criteria1 (a text such as "=a*", ">5", "<>x", or an array of values
    /// with xlFilterValues) and Criteria2 joined by xlAnd or xlOr.
    /// </summary>
    public class Filter
    {
        internal bool on;
        internal object criteria1, criteria2;
        internal XlAutoFilterOperator op;

        public bool On { get { return on; } }

        public dynamic Criteria1
        {
            get
            {
                if (!on)
                {
                    throw Errors.Failed("Application-defined or object-defined error");
                }
                return criteria1;
            }
        }

        public dynamic Criteria2 { get { return criteria2; } }

        public XlAutoFilterOperator Operator { get { return op; } }

        internal bool Matches(object value)
        {
            if (!on)
            {
                return true;
            }
            if (op == XlAutoFilterOperator.xlFilterValues || criteria1 is Array)
            {
                IEnumerable values = criteria1 as Array ?? new object[] { criteria1 };
                string text = CellValues.DisplayText(value);
                return values.Cast<object>().Any(v => string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture).TrimStart('='), text, StringComparison.OrdinalIgnoreCase));
            }
            // Operators other than xlOr and xlFilterValues, such as xlTop10Items or
            // xlFilterCellColor, are handled here as text criteria joined by and, while Excel
            // filters by rank, colour and the like.
            bool m1 = Meets(criteria1, value);
            if (criteria2 == null)
            {
                return m1;
            }
            bool m2 = Meets(criteria2, value);
            return op == XlAutoFilterOperator.xlOr ? m1 || m2 : m1 && m2;
        }

        private static readonly Regex comparison = new Regex(@"^(<>|>=|<=|=|>|<)?(.*)$", RegexOptions.Singleline);

        private static bool Meets(object criterion, object value)
        {
            Match m = comparison.Match(Convert.ToString(criterion, CultureInfo.InvariantCulture));
            string op = m.Groups[1].Value, operand = m.Groups[2].Value;
            string text = value == null ? "" : CellValues.ConstantText(value);
            double dv, dc;
            bool numeric = value is double && double.TryParse(operand, NumberStyles.Float, CultureInfo.InvariantCulture, out dc);
            double.TryParse(operand, NumberStyles.Float, CultureInfo.InvariantCulture, out dc);
            dv = value is double ? (double)value : 0;
            int cmp = numeric ? dv.CompareTo(dc) : string.Compare(text, operand, StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case ">": return cmp > 0;
                case ">=": return cmp >= 0;
                case "<": return cmp < 0;
                case "<=": return cmp <= 0;
                case "<>": return !Like(text, operand);
                default: return operand == "" ? text == "" : Like(text, operand);
            }
        }

        private static bool Like(string text, string pattern)
        {
            // A tilde does not escape * or ? here, while Excel's filter criteria read ~* and ~? as
            // a literal asterisk or question mark.
            string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    /// <summary>
    /// Sorting of a sheet's range or of a table by its sort fields.
    /// </summary>
    public class Sort
    {
        private readonly Worksheet ws;
        private readonly ListObject lo;
        private Range range;
        private readonly SortFields fields;

        internal Sort(Worksheet ws, ListObject lo = null)
        {
            this.ws = ws;
            this.lo = lo;
            fields = new SortFields();
            Header = XlYesNoGuess.xlNo;
        }

        public SortFields SortFields { get { return fields; } }

        public XlYesNoGuess Header { get; set; }

        private Range Rng { get { return lo != null ? lo.Range : range; } }

        public void SetRange(Range Rng)
        {
            range = Rng;
        }

        /// <summary>
        /// Sorts the rows of the range (below the header row) by the fields in order: numbers,
        /// then text, then TRUE/FALSE, then errors, and empty cells last either way.
        /// </summary>
        public void Apply()
        {
            Range target = Rng;
            if (target == null)
            {
                throw Errors.Failed("The sort reference is not valid.");
            }
            Area a = target.First;
            // For a range, xlGuess counts as no header here, while Excel decides from the data
            // whether the first row is a header.
            bool header = lo != null ? lo.ShowHeaders : Header == XlYesNoGuess.xlYes;
            int first = a.R1 + (header ? 1 : 0), last = a.R2 - (lo != null && lo.ShowTotals ? 1 : 0);
            List<Cell[]> rows = new List<Cell[]>();
            for (int r = first; r <= last; r++)
            {
                Cell[] row = new Cell[a.Columns];
                for (int c = a.C1; c <= a.C2; c++)
                {
                    row[c - a.C1] = ws.GetCell(r, c);
                }
                rows.Add(row);
            }
            IOrderedEnumerable<Cell[]> ordered = null;
            foreach (SortField f in fields.list)
            {
                int col = f.key.Column - a.C1;
                bool desc = f.order == XlSortOrder.xlDescending;
                Func<Cell[], object> key = row => col >= 0 && col < row.Length && row[col] != null ? row[col].Value : null;
                IComparer<object> comparer = new SortComparer(desc);
                ordered = ordered == null ? rows.OrderBy(key, comparer) : ordered.ThenBy(key, comparer);
            }
            if (ordered == null)
            {
                return;
            }
            List<Cell[]> sorted = ordered.ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                for (int c = 0; c < a.Columns; c++)
                {
                    ws.PutCell(first + i, a.C1 + c, sorted[i][c]);
                }
            }
            ws.workbook.Saved = false;
        }

        private sealed class SortComparer : IComparer<object>
        {
            private readonly bool desc;

            public SortComparer(bool desc)
            {
                this.desc = desc;
            }

            private static int Rank(object v)
            {
                return v is double ? 0 : v is string ? 1 : v is bool ? 2 : v is int ? 3 : 4;
            }

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                {
                    return x == null ? (y == null ? 0 : 1) : -1;
                }
                int rx = Rank(x), ry = Rank(y);
                int cmp = rx != ry ? rx.CompareTo(ry)
                    : x is string ? string.Compare((string)x, (string)y, StringComparison.OrdinalIgnoreCase)
                    : ((IComparable)x).CompareTo(y);
                return desc ? -cmp : cmp;
            }
        }
    }

    public class SortFields
    {
        internal readonly List<SortField> list = new List<SortField>();

        public int Count { get { return list.Count; } }

        public SortField Add(Range Key, object SortOn = null, object Order = null, object CustomOrder = null, object DataOption = null)
        {
            // SortOn, CustomOrder and DataOption are ignored here, so rows are always sorted by
            // value in the built-in order, while Excel can sort by colour, by a custom list or
            // treat text as numbers.
            SortField f = new SortField { key = Key, order = Missing.Is(Order) ? XlSortOrder.xlAscending : (XlSortOrder)Convert.ToInt32(Order) };
            list.Add(f);
            return f;
        }

        public void Clear()
        {
            list.Clear();
        }
    }

    /// <summary>
    /// A sort key: the column of its cell, ascending or descending.
    /// </summary>
    public class SortField
    {
        internal Range key;
        internal XlSortOrder order;
    }

    /// <summary>
    /// Data validation of a range. No validation rules are kept here, so there is none to delete.
    /// </summary>
    public class Validation
    {
        /// <summary>
        /// The body is empty here, while Excel's Validation.Delete removes the range's validation
        /// rules.
        /// </summary>
        public void Delete()
        {
        }
    }

    /// <summary>
    /// The references inside formulas: which cells depend on a cell, and formulas moved along
    /// with a copy.
    /// </summary>
    internal static class Formulas
    {
        /// <summary>
        /// The formula with its relative references moved by rows and columns; one moved off the
        /// sheet becomes #REF!.
        /// </summary>
        public static string Move(string formula, int dr, int dc)
        {
            Regex part = new Regex(@"(\$?)([A-Za-z]{1,3})(\$?)([0-9]+)");
            return A1.MapRefs(formula, m => m.Groups[1].Value + part.Replace(m.Groups[2].Value, p =>
            {
                int c = A1.ColumnNumber(p.Groups[2].Value) + (p.Groups[1].Value == "$" ? 0 : dc);
                int r = int.Parse(p.Groups[4].Value) + (p.Groups[3].Value == "$" ? 0 : dr);
                if (c < 1 || r < 1 || c > Area.MaxColumns || r > Area.MaxRows)
                {
                    return "#REF!";
                }
                return p.Groups[1].Value + A1.ColumnName(c) + p.Groups[3].Value + r;
            }));
        }

        /// <summary>
        /// The formula with its references to a sheet's cells moved as cells were inserted or
        /// deleted there (keeping their $ marks); a reference to deleted cells becomes #REF!.
        /// </summary>
        public static string Shift(string formula, Worksheet home, Worksheet target, Func<Area, Area> shift)
        {
            Regex corner = new Regex(@"^(\$?)([A-Za-z]{1,3})(\$?)([0-9]+)$");
            return A1.MapRefs(formula, m =>
            {
                Worksheet ws = home;
                if (m.Groups[1].Value != "")
                {
                    string book, sheet, rest;
                    A1.SplitSheet(m.Groups[1].Value + "A1", out book, out sheet, out rest);
                    ws = book == null ? home.workbook.FindSheet(sheet) as Worksheet : null;
                }
                Area a = A1.ParseArea(m.Groups[2].Value);
                if (ws != target || a == null)
                {
                    return m.Value;
                }
                Area moved = shift(a);
                if (moved == null)
                {
                    return m.Groups[1].Value + "#REF!";
                }
                string[] corners = m.Groups[2].Value.Split(':');
                Func<string, int, int, string> write = (text, r, c) =>
                {
                    Match cm = corner.Match(text);
                    return cm.Groups[1].Value + A1.ColumnName(c) + cm.Groups[3].Value + r;
                };
                string result = write(corners[0], moved.R1, moved.C1);
                if (corners.Length > 1)
                {
                    result += ":" + write(corners[1], moved.R2, moved.C2);
                }
                else if (moved.R1 != moved.R2 || moved.C1 != moved.C2)
                {
                    result += ":" + write(corners[0], moved.R2, moved.C2);
                }
                return m.Groups[1].Value + result;
            });
        }

        /// <summary>
        /// The areas a formula refers to, with the sheet each is on (the formula's own when the
        /// reference names none).
        /// </summary>
        public static IEnumerable<KeyValuePair<Worksheet, Area>> References(Worksheet home, string formula)
        {
            List<KeyValuePair<Worksheet, Area>> refs = new List<KeyValuePair<Worksheet, Area>>();
            A1.MapRefs(formula, m =>
            {
                Worksheet ws = home;
                if (m.Groups[1].Success && m.Groups[1].Value != "")
                {
                    string book, sheet, rest;
                    A1.SplitSheet(m.Groups[1].Value + "A1", out book, out sheet, out rest);
                    ws = book == null ? home.workbook.FindSheet(sheet) as Worksheet : null;
                }
                Area a = A1.ParseArea(m.Groups[2].Value);
                if (ws != null && a != null)
                {
                    refs.Add(new KeyValuePair<Worksheet, Area>(ws, a));
                }
                return m.Value;
            });
            return refs;
        }
    }

    public partial class Workbook
    {
        /// <summary>
        /// The formula cells of the workbook that refer to the first cell of a range, by sheet,
        /// row and column.
        /// </summary>
        internal List<Range> Dependents(Range source)
        {
            List<Range> result = new List<Range>();
            foreach (Worksheet ws in sheets.OfType<Worksheet>())
            {
                foreach (KeyValuePair<long, Cell> kv in ws.AllCells.Where(x => x.Value.Formula != null).OrderBy(x => x.Key))
                {
                    if (Formulas.References(ws, kv.Value.Formula).Any(r => r.Key == source.Worksheet && r.Value.Contains(source.Row, source.Column)))
                    {
                        KeyValuePair<int, int> p = Worksheet.Position(kv.Key);
                        result.Add(new Range(ws, new Area(p.Key, p.Value, p.Key, p.Value)));
                    }
                }
            }
            return result;
        }
    }
}
