// Stand-in for the Excel interop types (Microsoft.Office.Interop.Excel), which no registry serves:
// a small in-memory Excel with only the members that the project's code uses. This file: the
// sheets of a workbook and the worksheet, which keeps the cells, hidden rows and columns, locking,
// protection, custom properties, links, tables, filters and charts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// The sheets of a workbook: all of them (Sheets), the worksheets or the chart sheets.
    /// </summary>
    public class Sheets : IEnumerable
    {
        private readonly Workbook wb;
        private readonly Type only;

        internal Sheets(Workbook wb, Type only)
        {
            this.wb = wb;
            this.only = only;
        }

        private List<object> List
        {
            get { return wb.sheets.Where(s => only == null || only.IsInstanceOfType(s)).ToList(); }
        }

        public int Count { get { return List.Count; } }

        /// <summary>
        /// A sheet by 1-based position or by name.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public dynamic this[object Index]
        {
            get
            {
                List<object> list = List;
                if (Index is string)
                {
                    object s = list.FirstOrDefault(x => string.Equals(Workbook.SheetName(x), (string)Index, StringComparison.OrdinalIgnoreCase));
                    if (s == null)
                    {
                        throw new System.Runtime.InteropServices.COMException("Invalid index. (no sheet " + Index + ")", unchecked((int)0x8002000B));
                    }
                    return s;
                }
                // An array of names or positions is not handled here, and Convert.ToInt32 fails on
                // it. Excel's Sheets accepts such an array to give several sheets at once.
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > list.Count)
                {
                    throw new System.Runtime.InteropServices.COMException("Invalid index.", unchecked((int)0x8002000B));
                }
                return list[i - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }

        /// <summary>
        /// Adds Count new sheets (worksheets, or chart sheets for the Charts collection) before or
        /// after a sheet, else before the active sheet; the (last) new one becomes active and is
        /// returned.
        /// </summary>
        public dynamic Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            // The Type argument is ignored: the kind of sheet comes only from which collection
            // this is, so a chart sheet can be added only through the Charts collection. Excel's
            // Sheets.Add also adds a chart sheet when Type is xlChart.
            int n = Missing.Is(Count) ? 1 : Convert.ToInt32(Count);
            int position;
            if (!Missing.Is(Before))
            {
                position = wb.sheets.IndexOf(Before);
            }
            else if (!Missing.Is(After))
            {
                position = wb.sheets.IndexOf(After) + 1;
            }
            else
            {
                position = wb.activeSheet == null ? wb.sheets.Count : wb.sheets.IndexOf(wb.activeSheet);
            }
            object added = null;
            for (int i = 0; i < n; i++)
            {
                if (only == typeof(Chart))
                {
                    Chart chart = new Chart(wb, null, "Chart" + (wb.sheets.OfType<Chart>().Count() + 1));
                    wb.sheets.Insert(position, chart);
                    added = chart;
                }
                else
                {
                    added = wb.AddWorksheet(null, position);
                }
                position++;
            }
            wb.Saved = false;
            wb.ActivateSheet(added);
            return added;
        }
    }

    /// <summary>
    /// The worksheet's methods as the code reaches them through a cast.
    /// </summary>
    public interface _Worksheet
    {
        void Activate();
        void Delete();
        void Copy(object Before = null, object After = null);
        void Move(object Before = null, object After = null);
        void Paste(object Destination = null, object Link = null);
        void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null, object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null, object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null, object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null, object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null);
        void Unprotect(object Password = null);
        dynamic ChartObjects(object Index = null);
        string Name { get; set; }
        Range Cells { get; }
    }

    /// <summary>
    /// A worksheet.
    /// </summary>
    public class Worksheet : _Worksheet
    {
        internal Workbook workbook;
        private string name;
        private readonly Dictionary<long, Cell> cells = new Dictionary<long, Cell>();
        internal HashSet<int> hiddenRows = new HashSet<int>();
        internal HashSet<int> hiddenColumns = new HashSet<int>();
        internal List<KeyValuePair<Area, bool>> lockedAreas = new List<KeyValuePair<Area, bool>>();
        internal List<Hyperlink> hyperlinks = new List<Hyperlink>();
        internal List<ListObject> listObjects = new List<ListObject>();
        internal List<CustomProperty> customProperties = new List<CustomProperty>();
        internal List<ChartObject> chartObjects = new List<ChartObject>();
        internal List<Shape> shapes = new List<Shape>();
        internal AutoFilter autoFilter;
        internal Range selection;
        internal bool displayGridlines = true;
        internal bool arrowsShown;
        private string password;
        private bool userInterfaceOnly;
        private readonly Sort sort;

        internal Worksheet(Workbook workbook, string name)
        {
            this.workbook = workbook;
            this.name = name;
            selection = new Range(this, new Area(1, 1, 1, 1));
            sort = new Sort(this);
            Visible = XlSheetVisibility.xlSheetVisible;
        }

        public Application Application { get { return workbook.Application; } }

        /// <summary>
        /// The workbook.
        /// </summary>
        public dynamic Parent { get { return workbook; } }

        public string Name
        {
            // A deleted sheet's reference fails as Excel's does ("Object required"): the add-in
            // finds its stale objects so (Core's sheet activate handler).
            get { if (deleted) throw new System.Runtime.InteropServices.COMException("Object required", unchecked((int)0x800A01A8)); return name; }
            set
            {
                // Only a clash with another sheet's name is checked. Excel also rejects an empty
                // name, a name longer than 31 characters, and the characters : \ / ? * [ and ].
                object other = workbook.FindSheet(value);
                if (other != null && other != this)
                {
                    throw Errors.Failed("That name is already taken. Try a different one.");
                }
                name = value;
                workbook.Saved = false;
            }
        }

        public int Index { get { return workbook.sheets.IndexOf(this) + 1; } }

        /// <summary>
        /// Setting this has no check in this stub, so even the last visible sheet can be hidden.
        /// Excel refuses to hide the last visible sheet of a workbook.
        /// </summary>
        public XlSheetVisibility Visible { get; set; }

        public bool ProtectContents { get; private set; }

        public bool EnableAutoFilter { get; set; }

        public Names Names { get { return new Names(workbook, this); } }

        public CustomProperties CustomProperties { get { return new CustomProperties(this); } }

        public Hyperlinks Hyperlinks { get { return new Hyperlinks(this, null); } }

        public ListObjects ListObjects { get { return new ListObjects(this); } }

        public Shapes Shapes { get { return new Shapes(this); } }

        public Sort Sort { get { return sort; } }

        public RangeIndexer Range { get { return new RangeIndexer(Application, this); } }

        public Range Cells { get { return new Range(this, new Area(1, 1, Area.MaxRows, Area.MaxColumns)); } }

        public Range Rows { get { return new Range(this, new Area(1, 1, Area.MaxRows, Area.MaxColumns), RangeKind.Rows); } }

        public Range Columns { get { return new Range(this, new Area(1, 1, Area.MaxRows, Area.MaxColumns), RangeKind.Columns); } }

        /// <summary>
        /// From the first to the last cell that holds something ($A$1 on an empty sheet).
        /// </summary>
        public Range UsedRange
        {
            get
            {
                if (cells.Count == 0)
                {
                    return new Range(this, new Area(1, 1, 1, 1));
                }
                int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
                foreach (long key in cells.Keys)
                {
                    int r = Row(key), c = Col(key);
                    r1 = Math.Min(r1, r); r2 = Math.Max(r2, r);
                    c1 = Math.Min(c1, c); c2 = Math.Max(c2, c);
                }
                return new Range(this, new Area(r1, c1, r2, c2));
            }
        }

        /// <summary>
        /// The sheet's filter (not a table's), or null when there is none.
        /// </summary>
        public AutoFilter AutoFilter { get { return autoFilter; } }

        /// <summary>
        /// Whether the sheet has a filter; setting false removes it (showing all rows).
        /// </summary>
        public bool AutoFilterMode
        {
            get { return autoFilter != null; }
            set
            {
                if (!value && autoFilter != null)
                {
                    autoFilter.ShowAllData();
                    autoFilter = null;
                }
            }
        }

        /// <summary>
        /// Activates the sheet (and its workbook); raises SheetActivate when it changes.
        /// </summary>
        public void Activate()
        {
            workbook.ActivateSheet(this);
        }

        /// <summary>
        /// Deletes the sheet after raising SheetBeforeDelete; the last visible sheet cannot go.
        /// </summary>
        public void Delete()
        {
            // No confirmation is ever shown here, whatever DisplayAlerts says. Excel asks before
            // deleting a sheet while alerts are on.
            if (Visible == XlSheetVisibility.xlSheetVisible && workbook.sheets.Count(s => Workbook.IsVisible(s)) <= 1)
            {
                throw Errors.Failed("A workbook must contain at least one visible sheet.");
            }
            Application.RaiseSheetBeforeDelete(this);
            deleted = true;
            workbook.RemoveSheet(this);
        }

        private bool deleted;

        /// <summary>
        /// Copies the sheet before or after a sheet (of this or another workbook), or into a new
        /// workbook when neither is given; the copy becomes the active sheet.
        /// </summary>
        public void Copy(object Before = null, object After = null)
        {
            Workbook target;
            int position;
            Placement(Before, After, out target, out position);
            Worksheet copy = new Worksheet(target, UniqueName(target, name));
            foreach (KeyValuePair<long, Cell> kv in cells)
            {
                copy.cells[kv.Key] = kv.Value.Clone();
            }
            copy.hiddenRows = new HashSet<int>(hiddenRows);
            copy.hiddenColumns = new HashSet<int>(hiddenColumns);
            copy.lockedAreas = lockedAreas.ToList();
            copy.customProperties = customProperties.Select(p => new CustomProperty(copy, p.Name, p.Value)).ToList();
            copy.hyperlinks = hyperlinks.Select(h => h.CopyTo(copy)).ToList();
            copy.listObjects = listObjects.Select(lo => lo.CopyTo(copy)).ToList();
            copy.chartObjects = chartObjects.Select(co => co.CopyTo(copy)).ToList();
            copy.shapes = shapes.Select(sh => sh.CopyTo(copy)).ToList();
            copy.displayGridlines = displayGridlines;
            copy.ProtectContents = ProtectContents;
            copy.password = password;
            copy.userInterfaceOnly = userInterfaceOnly;
            copy.Visible = Visible;
            foreach (DefinedName n in workbook.names.list.Where(x => x.scope == this).ToList())
            {
                target.names.list.Add(n.CopyTo(target, copy, this));
            }
            if (position < 0)
            {
                target.sheets.Add(copy);
            }
            else
            {
                target.sheets.Insert(position, copy);
            }
            target.Saved = false;
            target.ActivateSheet(copy);
        }

        /// <summary>
        /// Moves the sheet before or after a sheet (of this or another workbook), or into a new
        /// workbook when neither is given.
        /// </summary>
        public void Move(object Before = null, object After = null)
        {
            Workbook target;
            int position;
            Placement(Before, After, out target, out position);
            if (target == workbook)
            {
                int from = workbook.sheets.IndexOf(this);
                workbook.sheets.Remove(this);
                if (position > from)
                {
                    position--;
                }
                workbook.sheets.Insert(Math.Min(position, workbook.sheets.Count), this);
                workbook.Saved = false;
                return;
            }
            Workbook source = workbook;
            source.sheets.Remove(this);
            foreach (DefinedName n in source.names.list.Where(x => x.scope == this).ToList())
            {
                source.names.list.Remove(n);
                target.names.list.Add(n.CopyTo(target, this, this));
            }
            if (source.activeSheet == this)
            {
                source.activeSheet = source.sheets.FirstOrDefault(s => Workbook.IsVisible(s));
            }
            workbook = target;
            name = UniqueName(target, name);
            if (position < 0)
            {
                target.sheets.Add(this);
            }
            else
            {
                target.sheets.Insert(position, this);
            }
            target.Saved = false;
            source.Saved = false;
            if (source.sheets.Count == 0)
            {
                Application.Workbooks.Remove(source);
            }
            target.ActivateSheet(this);
        }

        private void Placement(object Before, object After, out Workbook target, out int position)
        {
            object anchor = !Missing.Is(Before) ? Before : After;
            if (Missing.Is(anchor))
            {
                target = Application.Workbooks.NewBook();
                position = -1;
                return;
            }
            target = anchor is Worksheet ? ((Worksheet)anchor).workbook : ((Chart)anchor).workbook;
            position = target.sheets.IndexOf(anchor) + (Missing.Is(Before) ? 1 : 0);
        }

        private static string UniqueName(Workbook wb, string name)
        {
            if (wb.FindSheet(name) == null)
            {
                return name;
            }
            for (int i = 2; ; i++)
            {
                string n = name + " (" + i + ")";
                if (wb.FindSheet(n) == null)
                {
                    return n;
                }
            }
        }

        /// <summary>
        /// Pastes the clipboard: a chart object is copied (or moved, when cut) onto this sheet; a
        /// range with everything at Destination or at the selection.
        /// </summary>
        public void Paste(object Destination = null, object Link = null)
        {
            // Link is ignored, so a range is always pasted as cells. Excel pastes a link to the
            // source range when Link is true.
            Application app = Application;
            ChartObject co = app.clipboard as ChartObject;
            if (co != null)
            {
                chartObjects.Add(co.CopyTo(this));
                if (app.clipboardMode == XlCutCopyMode.xlCut)
                {
                    co.Remove();
                    app.clipboard = null;
                    app.clipboardMode = null;
                }
                return;
            }
            Range source = app.clipboard as Range;
            if (source == null)
            {
                throw Errors.Failed("Paste method of Worksheet class failed");
            }
            Range dest = Destination as Range ?? selection;
            bool cut = app.clipboardMode == XlCutCopyMode.xlCut;
            PasteFrom(source, dest, true, cut);
            if (cut)
            {
                app.clipboard = null;
                app.clipboardMode = null;
            }
        }

        /// <summary>
        /// Protects the sheet: locked cells cannot be changed; with UserInterfaceOnly the add-in's
        /// own writes still can.
        /// </summary>
        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null, object UserInterfaceOnly = null, object AllowFormattingCells = null, object AllowFormattingColumns = null, object AllowFormattingRows = null, object AllowInsertingColumns = null, object AllowInsertingRows = null, object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null, object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
        {
            // Only Password, Contents and UserInterfaceOnly are kept. DrawingObjects, Scenarios
            // and every Allow… argument are ignored here, while Excel stores each as a protection
            // option of the sheet.
            password = Missing.Is(Password) ? null : Convert.ToString(Password);
            ProtectContents = Missing.Is(Contents) || Convert.ToBoolean(Contents);
            userInterfaceOnly = !Missing.Is(UserInterfaceOnly) && Convert.ToBoolean(UserInterfaceOnly);
        }

        /// <summary>
        /// Removes the protection; a wrong password fails.
        /// </summary>
        public void Unprotect(object Password = null)
        {
            string given = Missing.Is(Password) ? null : Convert.ToString(Password);
            if (ProtectContents && !string.IsNullOrEmpty(password) && given != password)
            {
                throw Errors.Failed("The password you supplied is not correct.");
            }
            ProtectContents = false;
            password = null;
            userInterfaceOnly = false;
        }

        internal string Password { get { return password; } }

        internal void SetProtection(bool contents, string pw)
        {
            ProtectContents = contents;
            password = pw;
        }

        /// <summary>
        /// The chart objects of the sheet, or one of them by position or name.
        /// </summary>
        public dynamic ChartObjects(object Index = null)
        {
            ChartObjects all = new ChartObjects(this);
            if (Missing.Is(Index))
            {
                return all;
            }
            return all.Item(Index);
        }

        /// <summary>
        /// The pivot tables of the sheet (none are made here), or one of them.
        /// </summary>
        public dynamic PivotTables(object Index = null)
        {
            PivotTables all = new PivotTables();
            if (Missing.Is(Index))
            {
                return all;
            }
            return all.Item(Index);
        }

        /// <summary>
        /// Removes the tracer arrows.
        /// </summary>
        public void ClearArrows()
        {
            arrowsShown = false;
        }

        // ---- the cells

        private static long Key(int r, int c)
        {
            return (long)r * (Area.MaxColumns + 1) + c;
        }

        private static int Row(long key)
        {
            return (int)(key / (Area.MaxColumns + 1));
        }

        private static int Col(long key)
        {
            return (int)(key % (Area.MaxColumns + 1));
        }

        internal Cell GetCell(int r, int c)
        {
            Cell cell;
            cells.TryGetValue(Key(r, c), out cell);
            return cell;
        }

        internal void SetCell(int r, int c, object value)
        {
            Cell cell = CellValues.ToCell(value);
            if (cell == null)
            {
                cells.Remove(Key(r, c));
            }
            else
            {
                cells[Key(r, c)] = cell;
            }
        }

        internal void PutCell(int r, int c, Cell cell)
        {
            if (cell == null)
            {
                cells.Remove(Key(r, c));
            }
            else
            {
                cells[Key(r, c)] = cell;
            }
        }

        internal void RemoveCell(int r, int c)
        {
            cells.Remove(Key(r, c));
        }

        /// <summary>
        /// The positions of the cells that hold something within the areas.
        /// </summary>
        internal IEnumerable<KeyValuePair<int, int>> CellsIn(IEnumerable<Area> areas)
        {
            foreach (long key in cells.Keys)
            {
                int r = Row(key), c = Col(key);
                if (areas.Any(a => a.Contains(r, c)))
                {
                    yield return new KeyValuePair<int, int>(r, c);
                }
            }
        }

        internal IEnumerable<KeyValuePair<long, Cell>> AllCells { get { return cells; } }

        internal static KeyValuePair<int, int> Position(long key)
        {
            return new KeyValuePair<int, int>(Row(key), Col(key));
        }

        /// <summary>
        /// True when all cells of the areas are locked, false when none is, null when mixed (the
        /// last Locked setting that covers a cell decides; all cells start locked).
        /// </summary>
        internal object LockedState(IEnumerable<Area> areas)
        {
            HashSet<bool> seen = new HashSet<bool>();
            List<Area> open = areas.ToList();
            for (int i = lockedAreas.Count - 1; i >= 0 && open.Count > 0; i--)
            {
                Area setting = lockedAreas[i].Key;
                List<Area> rest = new List<Area>();
                foreach (Area a in open)
                {
                    if (a.Intersect(setting) == null)
                    {
                        rest.Add(a);
                        continue;
                    }
                    seen.Add(lockedAreas[i].Value);
                    rest.AddRange(a.Subtract(setting));
                }
                open = rest;
            }
            if (open.Count > 0)
            {
                seen.Add(true);
            }
            return seen.Count == 1 ? (object)seen.First() : null;
        }

        /// <summary>
        /// Fails when the range has locked cells and the sheet is protected (for the add-in's own
        /// writes only without UserInterfaceOnly).
        /// </summary>
        internal void CheckEditable(Range range, bool byUser = false)
        {
            if (ProtectContents && (byUser || !userInterfaceOnly) && !false.Equals(LockedState(range.areas)))
            {
                throw Errors.Failed("The cell or chart you're trying to change is on a protected sheet.");
            }
        }

        /// <summary>
        /// After the add-in changed cells: the workbook is unsaved and SheetChange is raised.
        /// </summary>
        internal void Changed(Range range)
        {
            workbook.Saved = false;
            Application.RaiseSheetChange(this, range);
        }

        /// <summary>
        /// Inserts (count > 0) or deletes (count < 0) rows (byRows) or columns at position at,
        /// within the band lo..hi of the other direction: cells, links, tables, filter, locking,
        /// hidden rows/columns and the names that point here move along.
        /// </summary>
        internal void ShiftCells(bool byRows, int at, int count, int lo, int hi)
        {
            List<KeyValuePair<long, Cell>> moved = cells.ToList();
            foreach (KeyValuePair<long, Cell> kv in moved)
            {
                int r = Row(kv.Key), c = Col(kv.Key);
                Area a = new Area(r, c, r, c).Shift(byRows, at, count, lo, hi);
                if (a == null || a.R1 != r || a.C1 != c)
                {
                    cells.Remove(kv.Key);
                }
            }
            foreach (KeyValuePair<long, Cell> kv in moved)
            {
                int r = Row(kv.Key), c = Col(kv.Key);
                Area a = new Area(r, c, r, c).Shift(byRows, at, count, lo, hi);
                if (a != null && (a.R1 != r || a.C1 != c))
                {
                    cells[Key(a.R1, a.C1)] = kv.Value;
                }
            }
            foreach (Hyperlink h in hyperlinks.ToList())
            {
                Area a = new Area(h.row, h.col, h.row, h.col).Shift(byRows, at, count, lo, hi);
                if (a == null)
                {
                    hyperlinks.Remove(h);
                }
                else
                {
                    h.row = a.R1;
                    h.col = a.C1;
                }
            }
            foreach (ListObject l in listObjects.ToList())
            {
                Area a = l.area.Shift(byRows, at, count, lo, hi);
                if (a == null)
                {
                    listObjects.Remove(l);
                }
                else
                {
                    l.area = a;
                }
            }
            if (autoFilter != null && autoFilter.fixedArea != null)
            {
                autoFilter.fixedArea = autoFilter.fixedArea.Shift(byRows, at, count, lo, hi);
                if (autoFilter.fixedArea == null)
                {
                    autoFilter = null;
                }
            }
            lockedAreas = lockedAreas.Select(kv => new KeyValuePair<Area, bool>(kv.Key.Shift(byRows, at, count, lo, hi), kv.Value)).Where(kv => kv.Key != null).ToList();
            bool whole = byRows ? lo == 1 && hi == Area.MaxColumns : lo == 1 && hi == Area.MaxRows;
            if (whole)
            {
                HashSet<int> set = byRows ? hiddenRows : hiddenColumns;
                List<int> shifted = new List<int>();
                foreach (int i in set)
                {
                    if (i < at) shifted.Add(i);
                    else if (count > 0) shifted.Add(i + count);
                    else if (i >= at - count) shifted.Add(i + count);
                }
                set.Clear();
                set.UnionWith(shifted);
            }
            foreach (DefinedName n in workbook.names.list)
            {
                if (n.reference != null)
                {
                    n.reference.Shift(this, byRows, at, count, lo, hi);
                }
            }
            foreach (Worksheet ws in workbook.sheets.OfType<Worksheet>())
            {
                foreach (KeyValuePair<long, Cell> kv in ws.cells.Where(x => x.Value.Formula != null).ToList())
                {
                    string shifted = Formulas.Shift(kv.Value.Formula, ws, this, a => a.Shift(byRows, at, count, lo, hi));
                    if (shifted != kv.Value.Formula)
                    {
                        ws.cells[kv.Key] = new Cell { Formula = shifted, Value = kv.Value.Value };
                    }
                }
            }
            Area sel = selection.First.Shift(byRows, at, count, lo, hi);
            selection = new Range(this, sel ?? new Area(Math.Min(at, byRows ? Area.MaxRows : selection.Row), Math.Min(at, byRows ? selection.Column : Area.MaxColumns), Math.Min(at, byRows ? Area.MaxRows : selection.Row), Math.Min(at, byRows ? selection.Column : Area.MaxColumns)));
        }

        /// <summary>
        /// Copies the source range's cells to dest's first cell (formulas with their relative
        /// references moved along, or only values); a cut clears the source.
        /// </summary>
        internal void PasteFrom(Range source, Range dest, bool formulas, bool cut)
        {
            Area s = source.First;
            int dr = dest.Row - s.R1, dc = dest.Column - s.C1;
            List<KeyValuePair<KeyValuePair<int, int>, Cell>> copied = new List<KeyValuePair<KeyValuePair<int, int>, Cell>>();
            foreach (Area a in source.areas)
            {
                for (int r = a.R1; r <= a.R2 && r <= Area.MaxRows; r++)
                {
                    for (int c = a.C1; c <= a.C2 && c <= Area.MaxColumns; c++)
                    {
                        Cell cell = source.Worksheet.GetCell(r, c);
                        if (cell != null && formulas && cell.Formula != null && !cut)
                        {
                            cell = new Cell { Formula = Formulas.Move(cell.Formula, dr, dc), Value = cell.Value };
                        }
                        else if (cell != null && !formulas)
                        {
                            cell = cell.Value == null ? null : new Cell { Value = cell.Value };
                        }
                        else if (cell != null)
                        {
                            cell = cell.Clone();
                        }
                        copied.Add(new KeyValuePair<KeyValuePair<int, int>, Cell>(new KeyValuePair<int, int>(r + dr, c + dc), cell));
                    }
                }
            }
            if (cut)
            {
                foreach (KeyValuePair<int, int> p in source.Worksheet.CellsIn(source.areas).ToList())
                {
                    source.Worksheet.RemoveCell(p.Key, p.Value);
                }
                if (source.Worksheet != this)
                {
                    source.Worksheet.Changed(source);
                }
            }
            foreach (KeyValuePair<KeyValuePair<int, int>, Cell> kv in copied)
            {
                if (kv.Key.Key <= Area.MaxRows && kv.Key.Value <= Area.MaxColumns)
                {
                    PutCell(kv.Key.Key, kv.Key.Value, kv.Value);
                }
            }
            Changed(new Range(this, new Area(dest.Row, dest.Column, Math.Min(Area.MaxRows, s.R2 + dr), Math.Min(Area.MaxColumns, s.C2 + dc))));
        }

        /// <summary>
        /// The sheet's state (cells, hidden rows and columns, locking, links, tables, filter,
        /// selection), for Undo: the returned action puts it back.
        /// </summary>
        internal Action Snapshot()
        {
            Dictionary<long, Cell> savedCells = cells.ToDictionary(kv => kv.Key, kv => kv.Value.Clone());
            HashSet<int> rows = new HashSet<int>(hiddenRows), cols = new HashSet<int>(hiddenColumns);
            List<KeyValuePair<Area, bool>> locked = lockedAreas.ToList();
            List<Hyperlink> links = hyperlinks.ToList();
            Dictionary<Hyperlink, KeyValuePair<int, int>> linkPlaces = links.ToDictionary(h => h, h => new KeyValuePair<int, int>(h.row, h.col));
            List<ListObject> tables = listObjects.ToList();
            Dictionary<ListObject, Area> tableAreas = tables.ToDictionary(l => l, l => l.area);
            AutoFilter filter = autoFilter;
            Area filterArea = autoFilter == null ? null : autoFilter.fixedArea;
            Range sel = selection;
            return () =>
            {
                cells.Clear();
                foreach (KeyValuePair<long, Cell> kv in savedCells)
                {
                    cells[kv.Key] = kv.Value;
                }
                hiddenRows = rows;
                hiddenColumns = cols;
                lockedAreas = locked;
                hyperlinks = links;
                foreach (KeyValuePair<Hyperlink, KeyValuePair<int, int>> kv in linkPlaces)
                {
                    kv.Key.row = kv.Value.Key;
                    kv.Key.col = kv.Value.Value;
                }
                listObjects = tables;
                foreach (KeyValuePair<ListObject, Area> kv in tableAreas)
                {
                    kv.Key.area = kv.Value;
                }
                autoFilter = filter;
                if (filter != null)
                {
                    filter.fixedArea = filterArea;
                }
                selection = sel;
            };
        }
    }
}
