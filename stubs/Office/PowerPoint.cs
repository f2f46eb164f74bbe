// Stand-in for the PowerPoint interop types (Microsoft.Office.Interop.PowerPoint), which no
// registry serves: a small in-memory PowerPoint with only the members that the project's code
// (the PowerPoint add-in, ClientPowerPoint) and its host example use. There is no PowerPoint here
// to attach to.
// This file: the enums, the event delegates, the application, its presentations with their one
// document window, slides, shapes (tables of text cells), slide tags and the selection. The
// presentation files are read and written in PowerPointFile.cs.
// The host plays the user through Presentations.Add/Open, Slides.Add, Shapes.AddTable,
// DocumentWindow.Activate, View.GotoSlide, Shape.Select, Presentation.Save/SaveAs/Close and
// Slide/Shape.Delete; each raises the application event PowerPoint raises for it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpAlertLevel
    {
        ppAlertsNone = 1,
        ppAlertsAll = 2
    }

    public enum PpSaveAsFileType
    {
        ppSaveAsPresentation = 1,
        ppSaveAsDefault = 11,
        ppSaveAsOpenXMLPresentation = 24
    }

    public enum PpSlideLayout
    {
        ppLayoutTitle = 1,
        ppLayoutText = 2,
        ppLayoutTitleOnly = 11,
        ppLayoutBlank = 12
    }

    public enum PpSelectionType
    {
        ppSelectionNone = 0,
        ppSelectionSlides = 1,
        ppSelectionShapes = 2,
        ppSelectionText = 3
    }

    public delegate void EApplication_NewPresentationEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationSaveEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationOpenEventHandler(Presentation Pres);
    public delegate void EApplication_PresentationBeforeCloseEventHandler(Presentation Pres, ref bool Cancel);
    public delegate void EApplication_WindowSelectionChangeEventHandler(Selection Sel);
    public delegate void EApplication_WindowActivateEventHandler(Presentation Pres, DocumentWindow Wn);

    /// <summary>
    /// The errors PowerPoint throws (COMException with its HRESULT).
    /// </summary>
    internal static class PpErrors
    {
        /// <summary>
        /// "Invalid request" (0x80048240): e.g. no slide in the view, no active window.
        /// </summary>
        public const int InvalidRequest = -2147188160;

        /// <summary>
        /// "Object does not exist" (0x80048010): a member of a deleted slide or shape.
        /// </summary>
        public const int ObjectDoesNotExist = -2147188720;

        public static COMException Invalid(string message)
        {
            return new COMException(message + ": Invalid request.", InvalidRequest);
        }

        public static COMException Deleted(string what)
        {
            return new COMException(what + " (unknown member): Object does not exist.", ObjectDoesNotExist);
        }
    }

    /// <summary>
    /// The PowerPoint application: its presentations, the active document window and the
    /// application events.
    /// </summary>
    public class Application
    {
        internal DocumentWindow activeWindow;

        public Application()
        {
            Presentations = new Presentations(this);
        }

        public event EApplication_NewPresentationEventHandler NewPresentation;
        public event EApplication_PresentationSaveEventHandler PresentationSave;
        public event EApplication_PresentationOpenEventHandler PresentationOpen;
        public event EApplication_PresentationBeforeCloseEventHandler PresentationBeforeClose;
        public event EApplication_WindowSelectionChangeEventHandler WindowSelectionChange;
        public event EApplication_WindowActivateEventHandler WindowActivate;

        public Presentations Presentations { get; private set; }

        /// <summary>
        /// No prompt is ever shown here, so the level is only kept.
        /// </summary>
        public PpAlertLevel DisplayAlerts { get; set; } = PpAlertLevel.ppAlertsAll;

        /// <summary>
        /// The presentation of the active window; throws when no presentation is open.
        /// </summary>
        public Presentation ActivePresentation
        {
            get
            {
                if (activeWindow == null)
                {
                    throw PpErrors.Invalid("Application.ActivePresentation");
                }
                return activeWindow.Presentation;
            }
        }

        /// <summary>
        /// The active document window; throws when no presentation is open.
        /// </summary>
        public DocumentWindow ActiveWindow
        {
            get
            {
                if (activeWindow == null)
                {
                    throw PpErrors.Invalid("Application.ActiveWindow");
                }
                return activeWindow;
            }
        }

        internal void RaiseNewPresentation(Presentation pres)
        {
            NewPresentation?.Invoke(pres);
        }

        internal void RaisePresentationOpen(Presentation pres)
        {
            PresentationOpen?.Invoke(pres);
        }

        internal void RaisePresentationSave(Presentation pres)
        {
            PresentationSave?.Invoke(pres);
        }

        internal bool RaisePresentationBeforeClose(Presentation pres)
        {
            bool cancel = false;
            if (PresentationBeforeClose != null)
            {
                PresentationBeforeClose(pres, ref cancel);
            }
            return cancel;
        }

        internal void RaiseWindowSelectionChange(DocumentWindow window)
        {
            WindowSelectionChange?.Invoke(window.Selection);
        }

        /// <summary>
        /// Makes a window the active one, raising WindowActivate when it changes.
        /// </summary>
        internal void SetActiveWindow(DocumentWindow window)
        {
            if (activeWindow == window)
            {
                return;
            }
            activeWindow = window;
            if (window != null)
            {
                WindowActivate?.Invoke(window.Presentation, window);
            }
        }
    }

    /// <summary>
    /// The open presentations, in the order they were added or opened.
    /// </summary>
    public class Presentations : IEnumerable
    {
        private readonly Application app;
        internal readonly List<Presentation> list = new List<Presentation>();
        private int counter;

        internal Presentations(Application app)
        {
            this.app = app;
        }

        public int Count { get { return list.Count; } }

        /// <summary>
        /// A presentation by 1-based index or by name.
        /// </summary>
        public Presentation this[object Index]
        {
            get
            {
                if (Index is string)
                {
                    Presentation pres = list.FirstOrDefault(p => string.Equals(p.Name, (string)Index, StringComparison.OrdinalIgnoreCase));
                    if (pres == null)
                    {
                        throw PpErrors.Invalid("Presentations.Item (" + Index + ")");
                    }
                    return pres;
                }
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > list.Count)
                {
                    throw PpErrors.Invalid("Presentations.Item (" + i + ")");
                }
                return list[i - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return list.ToList().GetEnumerator();
        }

        /// <summary>
        /// A new presentation without slides ("PresentationN"); raises NewPresentation and, with
        /// a window, WindowActivate.
        /// </summary>
        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            Presentation pres = new Presentation(app, "Presentation" + (++counter), null);
            list.Add(pres);
            app.RaiseNewPresentation(pres);
            if (WithWindow != MsoTriState.msoFalse)
            {
                app.SetActiveWindow(pres.window);
            }
            return pres;
        }

        /// <summary>
        /// Opens a presentation file (or gives the presentation already open from it); raises
        /// PresentationOpen and, with a window, WindowActivate. ReadOnly keeps Save from writing it
        /// back.
        /// </summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            string full = System.IO.Path.GetFullPath(FileName);
            Presentation open = list.FirstOrDefault(p => p.path != null && string.Equals(p.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                open.window.Activate();
                return open;
            }
            if (!System.IO.File.Exists(full))
            {
                throw new COMException("Presentations.Open: PowerPoint can't open the file " + FileName + ".", unchecked((int)0x80004005));
            }
            Presentation pres = new Presentation(app, System.IO.Path.GetFileName(full), System.IO.Path.GetDirectoryName(full));
            pres.readOnly = ReadOnly == MsoTriState.msoTrue;
            PowerPointFile.Load(pres, full);
            pres.saved = true;
            list.Add(pres);
            app.RaisePresentationOpen(pres);
            if (WithWindow != MsoTriState.msoFalse)
            {
                app.SetActiveWindow(pres.window);
            }
            return pres;
        }

        internal void Remove(Presentation pres)
        {
            list.Remove(pres);
            if (app.activeWindow == pres.window)
            {
                app.activeWindow = null;
                if (list.Count > 0)
                {
                    app.SetActiveWindow(list[list.Count - 1].window);
                }
            }
        }
    }

    /// <summary>
    /// A presentation: its slides, its one document window and its file.
    /// </summary>
    public class Presentation
    {
        private readonly Application app;
        internal string name;
        internal string path;
        internal bool readOnly;
        internal bool saved = true;
        internal bool closed;
        internal readonly List<Slide> slides = new List<Slide>();
        internal readonly DocumentWindow window;

        /// <summary>
        /// Last number given to a new slide (its SlideID and its default name "SlideN").
        /// </summary>
        internal int slideCounter;

        internal Presentation(Application app, string name, string path)
        {
            this.app = app;
            this.name = name;
            this.path = path;
            window = new DocumentWindow(app, this);
        }

        public Application Application { get { return app; } }

        public string Name { get { return name; } }

        /// <summary>
        /// The folder of the file; "" until the presentation is saved.
        /// </summary>
        public string Path { get { return path ?? ""; } }

        public string FullName { get { return path == null ? name : System.IO.Path.Combine(path, name); } }

        public MsoTriState Saved
        {
            get { return saved ? MsoTriState.msoTrue : MsoTriState.msoFalse; }
            set { saved = value == MsoTriState.msoTrue; }
        }

        public MsoTriState ReadOnly { get { return readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse; } }

        public Slides Slides { get { return new Slides(this); } }

        /// <summary>
        /// The presentation's window (one here), 1-based.
        /// </summary>
        public DocumentWindow Windows(int Index)
        {
            if (Index != 1)
            {
                throw PpErrors.Invalid("DocumentWindows.Item (" + Index + ")");
            }
            return window;
        }

        /// <summary>
        /// Saves to the file it was opened from or saved to; a new presentation is saved as
        /// Name.pptx in the current folder. Raises PresentationSave first.
        /// </summary>
        public void Save()
        {
            app.RaisePresentationSave(this);
            if (path == null)
            {
                Rename(System.IO.Path.GetFullPath(name + ".pptx"));
            }
            if (readOnly)
            {
                throw new COMException("Presentation.Save: '" + name + "' is read-only.", unchecked((int)0x80004005));
            }
            PowerPointFile.Save(this, FullName);
            saved = true;
        }

        /// <summary>
        /// Saves to another file, which the presentation then stands for (.pptx added when the
        /// name has no extension). Raises PresentationSave first.
        /// </summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed)
        {
            app.RaisePresentationSave(this);
            string file = FileName;
            if (System.IO.Path.GetExtension(file) == "")
            {
                file += ".pptx";
            }
            file = System.IO.Path.GetFullPath(file);
            PowerPointFile.Save(this, file);
            Rename(file);
            readOnly = false;
            saved = true;
        }

        private void Rename(string file)
        {
            path = System.IO.Path.GetDirectoryName(file);
            name = System.IO.Path.GetFileName(file);
        }

        /// <summary>
        /// Closes the presentation as the user does: PresentationBeforeClose may cancel. Unsaved
        /// changes are dropped (Close itself never asks).
        /// </summary>
        public void Close()
        {
            if (app.RaisePresentationBeforeClose(this))
            {
                return;
            }
            closed = true;
            app.Presentations.Remove(this);
        }

        /// <summary>
        /// A change to the presentation: it is no longer saved.
        /// </summary>
        internal void Changed()
        {
            saved = false;
        }

        internal Slide AddSlide(int index, string slideName, int slideId)
        {
            Slide slide = new Slide(this, slideName, slideId);
            slides.Insert(index - 1, slide);
            return slide;
        }
    }

    /// <summary>
    /// The slides of a presentation, 1-based.
    /// </summary>
    public class Slides : IEnumerable
    {
        private readonly Presentation pres;

        internal Slides(Presentation pres)
        {
            this.pres = pres;
        }

        public int Count { get { return pres.slides.Count; } }

        /// <summary>
        /// A slide by 1-based index or by name.
        /// </summary>
        public Slide this[object Index]
        {
            get
            {
                if (Index is string)
                {
                    Slide slide = pres.slides.FirstOrDefault(s => string.Equals(s.name, (string)Index, StringComparison.OrdinalIgnoreCase));
                    if (slide == null)
                    {
                        throw PpErrors.Invalid("Slides.Item (" + Index + ")");
                    }
                    return slide;
                }
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > pres.slides.Count)
                {
                    throw PpErrors.Invalid("Slides.Item (" + i + ")");
                }
                return pres.slides[i - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return pres.slides.ToList().GetEnumerator();
        }

        /// <summary>
        /// Inserts a new empty slide at Index (1 to Count + 1). The layout only names the slide's
        /// kind here: no placeholders are made. A window showing no slide shows the new one.
        /// </summary>
        public Slide Add(int Index, PpSlideLayout Layout)
        {
            if (Index < 1 || Index > pres.slides.Count + 1)
            {
                throw PpErrors.Invalid("Slides.Add: Index out of range");
            }
            int id = ++pres.slideCounter;
            Slide slide = pres.AddSlide(Index, "Slide" + id, 255 + id);
            pres.Changed();
            if (pres.window.view.slide == null)
            {
                pres.window.view.slide = slide;
            }
            return slide;
        }
    }

    /// <summary>
    /// A slide: its shapes and its tags. Once deleted, its members throw "Object does not exist".
    /// </summary>
    public class Slide
    {
        internal Presentation pres;
        internal string name;
        internal readonly int slideId;
        internal readonly List<Shape> shapes = new List<Shape>();
        internal readonly List<KeyValuePair<string, string>> tags = new List<KeyValuePair<string, string>>();
        internal bool deleted;

        internal Slide(Presentation pres, string name, int slideId)
        {
            this.pres = pres;
            this.name = name;
            this.slideId = slideId;
        }

        internal void Check()
        {
            if (deleted || pres.closed)
            {
                throw PpErrors.Deleted("Slide");
            }
        }

        public string Name
        {
            get { Check(); return name; }
            set { Check(); name = value; pres.Changed(); }
        }

        public int SlideID { get { Check(); return slideId; } }

        public int SlideIndex { get { Check(); return pres.slides.IndexOf(this) + 1; } }

        /// <summary>
        /// The presentation.
        /// </summary>
        public dynamic Parent { get { Check(); return pres; } }

        public Shapes Shapes { get { Check(); return new Shapes(this); } }

        public Tags Tags { get { Check(); return new Tags(this); } }

        /// <summary>
        /// Removes the slide; a window showing it shows the slide now at its place (or the one
        /// before).
        /// </summary>
        public void Delete()
        {
            Check();
            int index = pres.slides.IndexOf(this);
            pres.slides.Remove(this);
            deleted = true;
            pres.Changed();
            View view = pres.window.view;
            if (view.slide == this)
            {
                view.slide = pres.slides.Count == 0 ? null : pres.slides[Math.Min(index, pres.slides.Count - 1)];
                pres.window.selection.Set(PpSelectionType.ppSelectionSlides, null);
            }
        }
    }

    /// <summary>
    /// The tags of a slide, 1-based: name/value pairs kept with the presentation. As in
    /// PowerPoint, a name is stored upper-cased and found regardless of case; Add with a name
    /// already there replaces its value.
    /// </summary>
    public class Tags
    {
        private readonly Slide slide;

        internal Tags(Slide slide)
        {
            this.slide = slide;
        }

        public int Count { get { slide.Check(); return slide.tags.Count; } }

        public void Add(string Name, string Value)
        {
            slide.Check();
            string key = Name.ToUpperInvariant();
            int i = slide.tags.FindIndex(t => t.Key == key);
            if (i >= 0)
            {
                slide.tags[i] = new KeyValuePair<string, string>(key, Value);
            }
            else
            {
                slide.tags.Add(new KeyValuePair<string, string>(key, Value));
            }
            slide.pres.Changed();
        }

        /// <summary>
        /// Removes the tag; a name not there changes nothing.
        /// </summary>
        public void Delete(string Name)
        {
            slide.Check();
            string key = Name.ToUpperInvariant();
            if (slide.tags.RemoveAll(t => t.Key == key) > 0)
            {
                slide.pres.Changed();
            }
        }

        /// <summary>
        /// The (upper-case) name of the 1-based Index-th tag.
        /// </summary>
        public string Name(int Index)
        {
            slide.Check();
            return At(Index).Key;
        }

        public string Value(int Index)
        {
            slide.Check();
            return At(Index).Value;
        }

        private KeyValuePair<string, string> At(int index)
        {
            if (index < 1 || index > slide.tags.Count)
            {
                throw PpErrors.Invalid("Tags.Name: The specified value is out of range");
            }
            return slide.tags[index - 1];
        }
    }

    /// <summary>
    /// The shapes of a slide, 1-based.
    /// </summary>
    public class Shapes : IEnumerable
    {
        private readonly Slide slide;

        internal Shapes(Slide slide)
        {
            this.slide = slide;
        }

        public int Count { get { return slide.shapes.Count; } }

        /// <summary>
        /// A shape by 1-based index or by name.
        /// </summary>
        public Shape this[object Index]
        {
            get
            {
                if (Index is string)
                {
                    Shape shape = slide.shapes.FirstOrDefault(s => s.name == (string)Index);
                    if (shape == null)
                    {
                        throw PpErrors.Invalid("Shapes.Item (" + Index + ")");
                    }
                    return shape;
                }
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > slide.shapes.Count)
                {
                    throw PpErrors.Invalid("Shapes.Item (" + i + ")");
                }
                return slide.shapes[i - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return slide.shapes.ToList().GetEnumerator();
        }

        /// <summary>
        /// A table of NumRows x NumColumns empty cells, named "Table N" as PowerPoint names it.
        /// Sizes left out (-1) give 100 points a column and 40 points a row, at 50/50.
        /// </summary>
        public Shape AddTable(int NumRows, int NumColumns, float Left = -1, float Top = -1, float Width = -1, float Height = -1)
        {
            if (NumRows < 1 || NumColumns < 1)
            {
                throw PpErrors.Invalid("Shapes.AddTable");
            }
            Shape shape = new Shape(slide, null);
            shape.name = "Table " + (slide.shapes.Count + 1);
            shape.table = new Table(shape, NumRows, NumColumns,
                Width < 0 ? 100f * NumColumns : Width, Height < 0 ? 40f * NumRows : Height);
            shape.Left = Left < 0 ? 50f : Left;
            shape.Top = Top < 0 ? 50f : Top;
            slide.shapes.Add(shape);
            slide.pres.Changed();
            return shape;
        }

        internal Shape Load(string name, float left, float top)
        {
            Shape shape = new Shape(slide, null);
            shape.name = name;
            shape.Left = left;
            shape.Top = top;
            slide.shapes.Add(shape);
            return shape;
        }
    }

    /// <summary>
    /// A shape on a slide (a table here), or the shape of one table cell. Once deleted, its
    /// members throw "Object does not exist".
    /// </summary>
    public class Shape
    {
        internal readonly Slide slide;
        internal readonly Cell cell;
        internal string name;
        internal Table table;
        internal bool deleted;

        internal Shape(Slide slide, Cell cell)
        {
            this.slide = slide;
            this.cell = cell;
            TextFrame = new TextFrame(this);
            Fill = new FillFormat(this);
        }

        internal void Check()
        {
            if (deleted || (slide != null && slide.deleted))
            {
                throw PpErrors.Deleted("Shape");
            }
            if (cell != null)
            {
                cell.table.shape.Check();
            }
        }

        /// <summary>
        /// The presentation the shape belongs to, for marking it changed.
        /// </summary>
        internal Presentation Pres { get { return slide != null ? slide.pres : cell.table.shape.slide.pres; } }

        public string Name
        {
            get { Check(); return name; }
            set { Check(); name = value; Pres.Changed(); }
        }

        /// <summary>
        /// The slide.
        /// </summary>
        public dynamic Parent { get { Check(); return slide != null ? slide : cell.table.shape.slide; } }

        public float Left { get; set; }
        public float Top { get; set; }

        public float Width
        {
            get { Check(); return table != null ? table.columns.Sum(c => c.width) : 0f; }
        }

        public float Height
        {
            get { Check(); return table != null ? table.rows.Sum(r => r.height) : 0f; }
        }

        public MsoTriState HasTable { get { Check(); return table != null ? MsoTriState.msoTrue : MsoTriState.msoFalse; } }

        /// <summary>
        /// The table of the shape; throws for a shape that holds none.
        /// </summary>
        public Table Table
        {
            get
            {
                Check();
                if (table == null)
                {
                    throw PpErrors.Invalid("Shape.Table: This shape does not have a table");
                }
                return table;
            }
        }

        public TextFrame TextFrame { get; private set; }

        public FillFormat Fill { get; private set; }

        /// <summary>
        /// Selects the shape in the window of its slide, which shows that slide; raises
        /// WindowSelectionChange.
        /// </summary>
        public void Select(MsoTriState Replace = MsoTriState.msoTrue)
        {
            Check();
            DocumentWindow window = slide.pres.window;
            window.view.slide = slide;
            window.selection.Set(PpSelectionType.ppSelectionShapes, this);
            slide.pres.Application.RaiseWindowSelectionChange(window);
        }

        public void Delete()
        {
            Check();
            slide.shapes.Remove(this);
            deleted = true;
            slide.pres.Changed();
            DocumentWindow window = slide.pres.window;
            if (window.selection.shape == this)
            {
                window.selection.Set(PpSelectionType.ppSelectionSlides, null);
            }
        }
    }

    /// <summary>
    /// A table: rows x columns of cells, each with its own shape holding the text.
    /// </summary>
    public class Table
    {
        internal readonly Shape shape;
        internal readonly List<Row> rows = new List<Row>();
        internal readonly List<Column> columns = new List<Column>();
        internal readonly Cell[,] cells;

        internal Table(Shape shape, int numRows, int numColumns, float width, float height)
        {
            this.shape = shape;
            for (int r = 0; r < numRows; r++)
            {
                rows.Add(new Row(this, height / numRows));
            }
            for (int c = 0; c < numColumns; c++)
            {
                columns.Add(new Column(this, width / numColumns));
            }
            cells = new Cell[numRows, numColumns];
            for (int r = 0; r < numRows; r++)
            {
                for (int c = 0; c < numColumns; c++)
                {
                    cells[r, c] = new Cell(this);
                }
            }
        }

        public Rows Rows { get { shape.Check(); return new Rows(this); } }

        public Columns Columns { get { shape.Check(); return new Columns(this); } }

        /// <summary>
        /// The cell at 1-based Row and Column.
        /// </summary>
        public Cell Cell(int Row, int Column)
        {
            shape.Check();
            if (Row < 1 || Row > rows.Count || Column < 1 || Column > columns.Count)
            {
                throw PpErrors.Invalid("Table.Cell: The specified value is out of range");
            }
            return cells[Row - 1, Column - 1];
        }
    }

    public class Cell
    {
        internal readonly Table table;

        internal Cell(Table table)
        {
            this.table = table;
            Shape = new Shape(null, this);
        }

        public Shape Shape { get; private set; }
    }

    public class Rows : IEnumerable
    {
        private readonly Table table;

        internal Rows(Table table)
        {
            this.table = table;
        }

        public int Count { get { return table.rows.Count; } }

        public Row this[int Index] { get { return table.rows[Index - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return table.rows.ToList().GetEnumerator();
        }
    }

    public class Columns : IEnumerable
    {
        private readonly Table table;

        internal Columns(Table table)
        {
            this.table = table;
        }

        public int Count { get { return table.columns.Count; } }

        public Column this[int Index] { get { return table.columns[Index - 1]; } }

        public IEnumerator GetEnumerator()
        {
            return table.columns.ToList().GetEnumerator();
        }
    }

    public class Row
    {
        private readonly Table table;
        internal float height;

        internal Row(Table table, float height)
        {
            this.table = table;
            this.height = height;
        }

        public float Height
        {
            get { return height; }
            set { height = value; table.shape.Pres.Changed(); }
        }
    }

    public class Column
    {
        private readonly Table table;
        internal float width;

        internal Column(Table table, float width)
        {
            this.table = table;
            this.width = width;
        }

        public float Width
        {
            get { return width; }
            set { width = value; table.shape.Pres.Changed(); }
        }
    }

    public class TextFrame
    {
        internal TextFrame(Shape shape)
        {
            TextRange = new TextRange(shape);
        }

        public TextRange TextRange { get; private set; }
    }

    public class TextRange
    {
        private readonly Shape shape;
        internal string text = "";

        internal TextRange(Shape shape)
        {
            this.shape = shape;
        }

        public string Text
        {
            get { shape.Check(); return text; }
            set { shape.Check(); text = value ?? ""; shape.Pres.Changed(); }
        }
    }

    public class FillFormat
    {
        internal FillFormat(Shape shape)
        {
            ForeColor = new ColorFormat(shape);
        }

        public ColorFormat ForeColor { get; private set; }
    }

    /// <summary>
    /// A colour as PowerPoint gives it: red + green*256 + blue*65536; -1 while none is set.
    /// </summary>
    public class ColorFormat
    {
        private readonly Shape shape;
        internal int rgb = -1;

        internal ColorFormat(Shape shape)
        {
            this.shape = shape;
        }

        public int RGB
        {
            get { return rgb; }
            set { rgb = value; shape.Pres.Changed(); }
        }
    }

    /// <summary>
    /// A presentation's window (one per presentation here): the slide it shows and its selection.
    /// </summary>
    public class DocumentWindow
    {
        private readonly Application app;
        internal readonly View view;
        internal readonly Selection selection;

        internal DocumentWindow(Application app, Presentation pres)
        {
            this.app = app;
            Presentation = pres;
            view = new View(this);
            selection = new Selection();
        }

        public Presentation Presentation { get; private set; }

        public View View { get { return view; } }

        public Selection Selection { get { return selection; } }

        /// <summary>
        /// Brings the window to the front; raises WindowActivate when it was not the active one.
        /// </summary>
        public void Activate()
        {
            if (Presentation.closed)
            {
                throw PpErrors.Deleted("DocumentWindow");
            }
            app.SetActiveWindow(this);
        }
    }

    /// <summary>
    /// The view of a window: the slide it shows.
    /// </summary>
    public class View
    {
        private readonly DocumentWindow window;
        internal Slide slide;

        internal View(DocumentWindow window)
        {
            this.window = window;
        }

        /// <summary>
        /// The slide shown; throws "Invalid request" when the view shows none (no slides).
        /// </summary>
        public dynamic Slide
        {
            get
            {
                if (slide == null)
                {
                    throw PpErrors.Invalid("View.Slide");
                }
                return slide;
            }
        }

        /// <summary>
        /// Shows the slide at the 1-based Index and selects it; raises WindowSelectionChange.
        /// </summary>
        public void GotoSlide(int Index)
        {
            slide = window.Presentation.Slides[Index];
            window.selection.Set(PpSelectionType.ppSelectionSlides, null);
            window.Presentation.Application.RaiseWindowSelectionChange(window);
        }
    }

    /// <summary>
    /// What is selected in a window: a slide or a shape.
    /// </summary>
    public class Selection
    {
        internal Shape shape;

        public PpSelectionType Type { get; private set; } = PpSelectionType.ppSelectionNone;

        internal void Set(PpSelectionType type, Shape selected)
        {
            Type = type;
            shape = selected;
        }
    }
}
