// Stand-in for the Excel interop types (Microsoft.Office.Interop.Excel), which no registry serves:
// a small in-memory Excel with only the members that the project's code uses. This file: charts
// (embedded in chart objects or on chart sheets), their series, axes, titles, labels and formats,
// which here only hold what is set on them (nothing is drawn); shapes and pivot tables.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// The chart's methods as the code reaches them through a cast.
    /// </summary>
    public interface _Chart
    {
        void Paste(object Type = null);
        void Activate();
        void Delete();
        string Name { get; set; }
    }

    /// <summary>
    /// A chart: on a chart sheet (a sheet of the workbook) or inside a chart object.
    /// </summary>
    public class Chart : _Chart
    {
        internal Workbook workbook;
        internal ChartObject holder;
        private string name;
        internal List<Series> series = new List<Series>();
        internal Axis[] axes = { new Axis(XlAxisType.xlCategory), new Axis(XlAxisType.xlValue) };
        private readonly ChartArea chartArea;
        private readonly PlotArea plotArea;

        internal Chart(Workbook workbook, ChartObject holder, string name)
        {
            this.workbook = workbook;
            this.holder = holder;
            this.name = name;
            ChartTitle = new ChartTitle(this);
            chartArea = new ChartArea(this);
            plotArea = new PlotArea(this);
            Visible = XlSheetVisibility.xlSheetVisible;
        }

        internal Application Application { get { return workbook.Application; } }

        /// <summary>
        /// The chart object holding the chart, or the workbook for a chart sheet.
        /// </summary>
        public dynamic Parent { get { return holder != null ? (object)holder : workbook; } }

        public string Name
        {
            get { return holder != null ? holder.Name : name; }
            set
            {
                if (holder != null)
                {
                    holder.Name = value;
                }
                else
                {
                    name = value;
                }
            }
        }

        public XlSheetVisibility Visible { get; set; }

        public bool HasTitle { get; set; }

        public ChartTitle ChartTitle { get; private set; }

        public ChartArea ChartArea { get { return chartArea; } }

        public PlotArea PlotArea { get { return plotArea; } }

        /// <summary>
        /// The series, or one of them (1-based).
        /// </summary>
        public dynamic SeriesCollection(object Index = null)
        {
            SeriesCollection all = new SeriesCollection(this);
            return Missing.Is(Index) ? (object)all : all.Item(Index);
        }

        /// <summary>
        /// The axes of the primary group (category and value), or one of them by XlAxisType.
        /// </summary>
        public dynamic Axes(object Type = null, XlAxisGroup AxisGroup = XlAxisGroup.xlPrimary)
        {
            if (Missing.Is(Type))
            {
                return new Axes(this);
            }
            return axes.First(a => (int)a.Type == Convert.ToInt32(Type));
        }

        /// <summary>
        /// Activates a chart sheet (or the sheet of a chart object, selecting it).
        /// </summary>
        public void Activate()
        {
            if (holder != null)
            {
                holder.Select();
                return;
            }
            workbook.ActivateSheet(this);
        }

        public void Select(object Replace = null)
        {
            Activate();
            Application.selectedObject = this;
            Application.Updated();
        }

        /// <summary>
        /// Deletes a chart sheet (after SheetBeforeDelete), or the chart object holding the chart.
        /// </summary>
        public void Delete()
        {
            if (holder != null)
            {
                holder.Delete();
                return;
            }
            Application.RaiseSheetBeforeDelete(this);
            workbook.RemoveSheet(this);
        }

        /// <summary>
        /// Pastes a chart from the clipboard (a copied or cut chart object) into this chart: its
        /// series, axes and title are taken over.
        /// </summary>
        public void Paste(object Type = null)
        {
            ChartObject co = Application.clipboard as ChartObject;
            if (co == null)
            {
                throw Errors.Failed("Paste method of Chart class failed");
            }
            co.Chart.CopyInto(this);
            if (Application.clipboardMode == XlCutCopyMode.xlCut)
            {
                co.Remove();
                Application.clipboard = null;
                Application.clipboardMode = null;
            }
        }

        internal void CopyInto(Chart target)
        {
            target.series = series.Select(s => s.CopyTo(target)).ToList();
            target.axes = axes.Select(a => a.Clone()).ToArray();
            target.HasTitle = HasTitle;
            target.ChartTitle = ChartTitle.CloneFor(target);
        }
    }

    /// <summary>
    /// A chart placed on a worksheet.
    /// </summary>
    public class ChartObject
    {
        private Worksheet ws;
        private readonly Chart chart;
        private readonly Shape shape;

        internal ChartObject(Worksheet ws, string name)
        {
            this.ws = ws;
            Name = name;
            chart = new Chart(ws.workbook, this, null);
            shape = new Shape(this);
        }

        internal Application Application { get { return ws.Application; } }

        public dynamic Parent { get { return ws; } }

        /// <summary>
        /// Read after the chart object was deleted, it fails as Excel's released object does.
        /// </summary>
        public string Name
        {
            get
            {
                if (removed)
                {
                    throw new System.Runtime.InteropServices.COMException("The object invoked has disconnected from its clients.", unchecked((int)0x80010108));
                }
                return name;
            }
            set { name = value; }
        }
        private string name;
        private bool removed;

        public Chart Chart { get { return chart; } }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Width { get; set; } = 360;
        public double Height { get; set; } = 216;

        internal Shape Shape { get { return shape; } }

        internal Worksheet Sheet { get { return ws; } }

        /// <summary>
        /// Selects the chart object (its sheet activated).
        /// </summary>
        public dynamic Select(object Replace = null)
        {
            ws.Activate();
            Application.selectedObject = this;
            Application.Updated();
            return true;
        }

        public dynamic Copy()
        {
            Application.clipboard = this;
            Application.clipboardMode = XlCutCopyMode.xlCopy;
            return true;
        }

        /// <summary>
        /// Puts the chart object on the clipboard; the next paste moves it.
        /// </summary>
        public dynamic Cut()
        {
            Application.clipboard = this;
            Application.clipboardMode = XlCutCopyMode.xlCut;
            return true;
        }

        public dynamic Delete()
        {
            Remove();
            return true;
        }

        internal void Remove()
        {
            ws.chartObjects.Remove(this);
            removed = true;
            if (Application.selectedObject == this || Application.selectedObject == chart)
            {
                Application.selectedObject = null;
            }
            ws.workbook.Saved = false;
        }

        internal ChartObject CopyTo(Worksheet target)
        {
            ChartObject co = new ChartObject(target, Name) { Left = Left, Top = Top, Width = Width, Height = Height };
            chart.CopyInto(co.chart);
            return co;
        }
    }

    /// <summary>
    /// The chart objects of a worksheet.
    /// </summary>
    public class ChartObjects : IEnumerable
    {
        private readonly Worksheet ws;

        internal ChartObjects(Worksheet ws)
        {
            this.ws = ws;
        }

        public dynamic Parent { get { return ws; } }

        public int Count { get { return ws.chartObjects.Count; } }

        /// <summary>
        /// A chart object by 1-based position or by name.
        /// </summary>
        public dynamic Item(object Index)
        {
            if (Index is string)
            {
                ChartObject co = ws.chartObjects.FirstOrDefault(c => c.Name == (string)Index);
                if (co == null)
                {
                    throw new System.Runtime.InteropServices.COMException("Invalid index.", unchecked((int)0x8002000B));
                }
                return co;
            }
            return ws.chartObjects[Convert.ToInt32(Index) - 1];
        }

        /// <summary>
        /// Places a new, empty chart on the sheet ("Chart N").
        /// </summary>
        public ChartObject Add(double Left, double Top, double Width, double Height)
        {
            ChartObject co = new ChartObject(ws, "Chart " + (ws.chartObjects.Count + 1)) { Left = Left, Top = Top, Width = Width, Height = Height };
            ws.chartObjects.Add(co);
            ws.workbook.Saved = false;
            return co;
        }

        public IEnumerator GetEnumerator()
        {
            return ws.chartObjects.ToList().GetEnumerator();
        }
    }

    public class SeriesCollection : IEnumerable
    {
        private readonly Chart chart;

        internal SeriesCollection(Chart chart)
        {
            this.chart = chart;
        }

        public int Count { get { return chart.series.Count; } }

        public Series Item(object Index)
        {
            return chart.series[Convert.ToInt32(Index) - 1];
        }

        /// <summary>
        /// Adds an empty series, whose Formula then says what it shows.
        /// </summary>
        public Series NewSeries()
        {
            Series s = new Series(chart);
            chart.series.Add(s);
            return s;
        }

        public IEnumerator GetEnumerator()
        {
            return chart.series.ToList().GetEnumerator();
        }
    }

    /// <summary>
    /// A series: its SERIES formula, its points and how it is drawn.
    /// </summary>
    public class Series
    {
        private readonly Chart chart;
        private readonly ChartFormat format = new ChartFormat();
        private readonly Border border = new Border();
        private readonly DataLabels dataLabels = new DataLabels();
        internal List<Point> points = new List<Point>();

        internal Series(Chart chart)
        {
            this.chart = chart;
            MarkerStyle = XlMarkerStyle.xlMarkerStyleAutomatic;
            MarkerSize = 5;
        }

        /// <summary>
        /// "=SERIES(name,categories,values,order)".
        /// </summary>
        public string Formula { get; set; }

        public ChartFormat Format { get { return format; } }

        public Border Border { get { return border; } }

        public XlMarkerStyle MarkerStyle { get; set; }
        public int MarkerSize { get; set; }
        public int MarkerForegroundColor { get; set; }
        public int MarkerBackgroundColor { get; set; }

        /// <summary>
        /// The series' data labels (or one point's label).
        /// </summary>
        public dynamic DataLabels(object Index = null)
        {
            if (Missing.Is(Index))
            {
                return dataLabels;
            }
            return points[Convert.ToInt32(Index) - 1].DataLabel;
        }

        /// <summary>
        /// The points, or one of them (1-based).
        /// </summary>
        public dynamic Points(object Index = null)
        {
            Points all = new Points(this);
            return Missing.Is(Index) ? (object)all : all.Item(Convert.ToInt32(Index));
        }

        public dynamic Select()
        {
            chart.Application.selectedObject = this;
            return true;
        }

        internal Series CopyTo(Chart target)
        {
            Series s = new Series(target)
            {
                Formula = Formula,
                MarkerStyle = MarkerStyle,
                MarkerSize = MarkerSize,
                MarkerForegroundColor = MarkerForegroundColor,
                MarkerBackgroundColor = MarkerBackgroundColor
            };
            s.points = points.Select(p => new Point { HasDataLabel = p.HasDataLabel, DataLabel = new DataLabel { Text = p.DataLabel.Text } }).ToList();
            return s;
        }
    }

    public class Points : IEnumerable
    {
        private readonly Series series;

        internal Points(Series series)
        {
            this.series = series;
        }

        public int Count { get { return series.points.Count; } }

        public Point Item(int Index)
        {
            return series.points[Index - 1];
        }

        public IEnumerator GetEnumerator()
        {
            return series.points.ToList().GetEnumerator();
        }
    }

    public class Point
    {
        public Point()
        {
            DataLabel = new DataLabel();
        }

        public bool HasDataLabel { get; set; }

        public DataLabel DataLabel { get; set; }
    }

    public class DataLabel
    {
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// How a series' data labels look.
    /// </summary>
    public class DataLabels
    {
        public Font Font { get; } = new Font();
        public XlDataLabelPosition Position { get; set; } = XlDataLabelPosition.xlLabelPositionBestFit;
        public bool ShowValue { get; set; } = true;
        public bool ShowCategoryName { get; set; }
        public bool ShowSeriesName { get; set; }
        public ChartFormat Format { get; } = new ChartFormat();
    }

    public class Font
    {
        public string Name { get; set; } = "Calibri";
        public dynamic Size { get; set; } = 9f;
        public dynamic Color { get; set; } = 0;
        public dynamic Bold { get; set; } = false;
        public dynamic Italic { get; set; } = false;
    }

    public class Border
    {
        public dynamic Color { get; set; } = 0;
        public dynamic LineStyle { get; set; } = 1;
        public dynamic Weight { get; set; } = 2;
    }

    /// <summary>
    /// The fill, line, shadow and 3-D format of a chart element.
    /// </summary>
    public class ChartFormat
    {
        public FillFormat Fill { get; } = new FillFormat();
        public LineFormat Line { get; } = new LineFormat();
        public ShadowFormat Shadow { get; } = new ShadowFormat();
        public ThreeDFormat ThreeD { get; } = new ThreeDFormat();
    }

    public class ColorFormat
    {
        public int RGB { get; set; }
    }

    public class FillFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public ColorFormat BackColor { get; } = new ColorFormat();
        public float Transparency { get; set; }
    }

    public class LineFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public float Transparency { get; set; }
        public float Weight { get; set; } = 2.25f;
        public MsoLineDashStyle DashStyle { get; set; } = MsoLineDashStyle.msoLineSolid;
    }

    public class ShadowFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoFalse;
        public float OffsetX { get; set; }
        public float OffsetY { get; set; }
        public float Transparency { get; set; }
        public MsoShadowStyle Style { get; set; } = MsoShadowStyle.msoShadowStyleOuterShadow;
    }

    public class ThreeDFormat
    {
        public MsoBevelType BevelTopType { get; set; } = MsoBevelType.msoBevelNone;
        public float BevelTopDepth { get; set; }
        public MsoBevelType BevelBottomType { get; set; } = MsoBevelType.msoBevelNone;
        public float BevelBottomDepth { get; set; }
        public float Depth { get; set; }
        public ColorFormat ExtrusionColor { get; } = new ColorFormat();
        public ColorFormat ContourColor { get; } = new ColorFormat();
        public float ContourWidth { get; set; }
    }

    /// <summary>
    /// The axes of a chart's primary group.
    /// </summary>
    public class Axes : IEnumerable
    {
        private readonly Chart chart;

        internal Axes(Chart chart)
        {
            this.chart = chart;
        }

        public IEnumerator GetEnumerator()
        {
            return chart.axes.GetEnumerator();
        }
    }

    public class Axis
    {
        internal Axis(XlAxisType type)
        {
            Type = type;
            AxisTitle = new AxisTitle();
        }

        public XlAxisType Type { get; private set; }

        public bool HasTitle { get; set; }

        public AxisTitle AxisTitle { get; private set; }

        internal Axis Clone()
        {
            return new Axis(Type) { HasTitle = HasTitle, AxisTitle = new AxisTitle { Text = AxisTitle.Text, Formula = AxisTitle.Formula } };
        }
    }

    /// <summary>
    /// A title: fixed text, or a formula ("='Sheet1'!$A$1") whose cell gives the text.
    /// </summary>
    public class ChartTitle
    {
        private readonly Chart chart;
        private string text = "";
        private string formula;

        internal ChartTitle(Chart chart)
        {
            this.chart = chart;
        }

        public dynamic Parent { get { return chart; } }

        public dynamic Select()
        {
            chart.Application.selectedObject = this;
            chart.Application.Updated();
            return true;
        }

        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                formula = null;
            }
        }

        /// <summary>
        /// The formula, or the fixed text when there is none.
        /// </summary>
        public string Formula
        {
            get { return formula ?? text; }
            set
            {
                if (value != null && value.StartsWith("="))
                {
                    formula = value;
                }
                else
                {
                    Text = value;
                }
            }
        }

        internal ChartTitle CloneFor(Chart target)
        {
            return new ChartTitle(target) { text = text, formula = formula };
        }
    }

    public class AxisTitle
    {
        private string text = "";
        private string formula;

        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                formula = null;
            }
        }

        public string Formula
        {
            get { return formula ?? text; }
            set
            {
                if (value != null && value.StartsWith("="))
                {
                    formula = value;
                }
                else
                {
                    Text = value;
                }
            }
        }
    }

    /// <summary>
    /// The area of a chart; copying it copies the chart.
    /// </summary>
    public class ChartArea
    {
        private readonly Chart chart;

        internal ChartArea(Chart chart)
        {
            this.chart = chart;
        }

        public dynamic Parent { get { return chart; } }

        /// <summary>
        /// Puts the chart (as a chart object) on the clipboard.
        /// </summary>
        public dynamic Copy()
        {
            ChartObject co = chart.holder;
            if (co == null)
            {
                Worksheet any = chart.workbook.sheets.OfType<Worksheet>().FirstOrDefault();
                co = new ChartObject(any, chart.Name);
                chart.CopyInto(co.Chart);
            }
            chart.Application.clipboard = co;
            chart.Application.clipboardMode = XlCutCopyMode.xlCopy;
            return true;
        }

        public dynamic Select()
        {
            chart.Application.selectedObject = this;
            chart.Application.Updated();
            return true;
        }
    }

    /// <summary>
    /// The plot area of a chart.
    /// </summary>
    public class PlotArea
    {
        private readonly Chart chart;

        internal PlotArea(Chart chart)
        {
            this.chart = chart;
        }

        public dynamic Parent { get { return chart; } }

        public dynamic Select()
        {
            chart.Application.selectedObject = this;
            chart.Application.Updated();
            return true;
        }
    }

    /// <summary>
    /// The drawing object behind a rectangle shape.
    /// </summary>
    public class Rectangle
    {
    }

    /// <summary>
    /// The drawing object behind a drop-down control; no such control is made here.
    /// </summary>
    public class DropDown
    {
    }

    /// <summary>
    /// The shapes of a worksheet: the chart objects placed on it, then the other shapes.
    /// </summary>
    public class Shapes : IEnumerable
    {
        private readonly Worksheet ws;

        internal Shapes(Worksheet ws)
        {
            this.ws = ws;
        }

        private List<Shape> List
        {
            get { return ws.chartObjects.Select(c => c.Shape).Concat(ws.shapes).ToList(); }
        }

        public int Count { get { return List.Count; } }

        /// <summary>
        /// A shape by 1-based position or by name.
        /// </summary>
        public Shape Item(object Index)
        {
            if (Index is string)
            {
                Shape found = List.FirstOrDefault(sh => sh.Name == (string)Index);
                if (found == null)
                {
                    throw new ArgumentException("The item with the specified name wasn't found.");
                }
                return found;
            }
            return List[Convert.ToInt32(Index) - 1];
        }

        /// <summary>
        /// Draws a rectangle (the one kind of autoshape here) at the given place, in points.
        /// </summary>
        public Shape AddShape(MsoAutoShapeType Type, float Left, float Top, float Width, float Height)
        {
            Shape shape = new Shape(ws, new Rectangle()) { Left = Left, Top = Top, Width = Width, Height = Height };
            shape.Name = "Rectangle " + (ws.chartObjects.Count + ws.shapes.Count + 1);
            ws.shapes.Add(shape);
            ws.workbook.Saved = false;
            return shape;
        }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }
    }

    /// <summary>
    /// A shape: the frame of a chart object, or a drawn rectangle with its fill and outline.
    /// </summary>
    public class Shape
    {
        private readonly Worksheet ws;
        private readonly ChartObject chartObject;
        private readonly object drawingObject;
        private string name;

        internal Shape(ChartObject chartObject)
        {
            this.chartObject = chartObject;
            drawingObject = chartObject;
        }

        internal Shape(Worksheet ws, object drawingObject)
        {
            this.ws = ws;
            this.drawingObject = drawingObject;
        }

        public string Name
        {
            get { return chartObject != null ? chartObject.Name : name; }
            set
            {
                if (chartObject != null)
                {
                    chartObject.Name = value;
                }
                else
                {
                    name = value;
                }
            }
        }

        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        public FillFormat Fill { get; } = new FillFormat();

        public LineFormat Line { get; } = new LineFormat();

        /// <summary>
        /// The object behind the shape: the chart object, or the Rectangle.
        /// </summary>
        public dynamic DrawingObject { get { return drawingObject; } }

        public void Delete()
        {
            if (chartObject != null)
            {
                chartObject.Remove();
            }
            else
            {
                ws.shapes.Remove(this);
                ws.workbook.Saved = false;
            }
        }

        internal Shape CopyTo(Worksheet target)
        {
            Shape copy = new Shape(target, new Rectangle()) { name = name, Left = Left, Top = Top, Width = Width, Height = Height };
            copy.Fill.Visible = Fill.Visible;
            copy.Fill.ForeColor.RGB = Fill.ForeColor.RGB;
            copy.Fill.BackColor.RGB = Fill.BackColor.RGB;
            copy.Fill.Transparency = Fill.Transparency;
            copy.Line.Visible = Line.Visible;
            copy.Line.ForeColor.RGB = Line.ForeColor.RGB;
            copy.Line.Weight = Line.Weight;
            return copy;
        }
    }

    /// <summary>
    /// The pivot tables of a sheet; none are made here.
    /// </summary>
    public class PivotTables : IEnumerable
    {
        private readonly List<PivotTable> list = new List<PivotTable>();

        public PivotTable Item(object Index)
        {
            return list[Convert.ToInt32(Index) - 1];
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    public class PivotTable
    {
        public bool RefreshTable()
        {
            return true;
        }
    }
}
