// Stand-in for the Excel interop types (Microsoft.Office.Interop.Excel), which no registry serves:
// a small in-memory Excel with only the members that the project's code uses. There is no Excel
// here to attach to. This file: the enums, the event delegates, the application, its workbooks and
// their windows. The sheets are in ExcelSheet.cs, the ranges in ExcelRange.cs, names, tables,
// filters and the other sheet parts in ExcelParts.cs, charts and shapes in ExcelChart.cs, and the
// .xlsx files in ExcelFile.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlAutoFilterOperator
    {
        xlAnd = 1,
        xlBottom10Items = 4,
        xlBottom10Percent = 6,
        xlOr = 2,
        xlTop10Items = 3,
        xlTop10Percent = 5,
        xlFilterValues = 7,
        xlFilterCellColor = 8,
        xlFilterFontColor = 9,
        xlFilterIcon = 10,
        xlFilterDynamic = 11,
        xlFilterNoFill = 12,
        xlFilterAutomaticFontColor = 13,
        xlFilterNoIcon = 14
    }

    public enum XlAxisGroup
    {
        xlPrimary = 1,
        xlSecondary = 2
    }

    public enum XlAxisType
    {
        xlCategory = 1,
        xlSeriesAxis = 3,
        xlValue = 2
    }

    public enum XlCellType
    {
        xlCellTypeVisible = 12
    }

    public enum XlCutCopyMode
    {
        xlCopy = 1,
        xlCut = 2
    }

    public enum XlDeleteShiftDirection
    {
        xlShiftToLeft = -4159,
        xlShiftUp = -4162
    }

    public enum XlDirection
    {
        xlDown = -4121,
        xlToLeft = -4159,
        xlToRight = -4161,
        xlUp = -4162
    }

    public enum XlFileFormat
    {
        xlCSV = 6,
        xlOpenXMLWorkbook = 51,
        xlOpenXMLWorkbookMacroEnabled = 52,
        xlWorkbookDefault = 51
    }

    public enum XlInsertShiftDirection
    {
        xlShiftDown = -4121,
        xlShiftToRight = -4161
    }

    public enum XlListObjectSourceType
    {
        xlSrcExternal = 0,
        xlSrcRange = 1,
        xlSrcXml = 2,
        xlSrcQuery = 3,
        xlSrcModel = 4
    }

    public enum XlMousePointer
    {
        xlDefault = -4143,
        xlIBeam = 3,
        xlNorthwestArrow = 1,
        xlWait = 2
    }

    public enum XlPasteType
    {
        xlPasteAll = -4104,
        xlPasteAllUsingSourceTheme = 13,
        xlPasteColumnWidths = 8,
        xlPasteFormats = -4122,
        xlPasteFormulas = -4123,
        xlPasteValues = -4163,
        xlPasteValuesAndNumberFormats = 12
    }

    /// <summary>
    /// Only A1 references are written here.
    /// </summary>
    public enum XlReferenceStyle
    {
        xlA1 = 1
    }

    public enum XlSaveAsAccessMode
    {
        xlExclusive = 3,
        xlNoChange = 1,
        xlShared = 2
    }

    public enum XlSheetVisibility
    {
        xlSheetHidden = 0,
        xlSheetVeryHidden = 2,
        xlSheetVisible = -1
    }

    public enum XlSortDataOption
    {
        xlSortNormal = 0,
        xlSortTextAsNumbers = 1
    }

    public enum XlSortOn
    {
        xlSortOnValues = 0,
        xlSortOnCellColor = 1,
        xlSortOnFontColor = 2,
        xlSortOnIcon = 3
    }

    public enum XlSortOrder
    {
        xlAscending = 1,
        xlDescending = 2
    }

    public enum XlWindowState
    {
        xlMaximized = -4137,
        xlMinimized = -4140,
        xlNormal = -4143
    }

    public enum XlYesNoGuess
    {
        xlGuess = 0,
        xlNo = 2,
        xlYes = 1
    }

    public enum XlMarkerStyle
    {
        xlMarkerStyleAutomatic = -4105,
        xlMarkerStyleCircle = 8,
        xlMarkerStyleDash = -4115,
        xlMarkerStyleDiamond = 2,
        xlMarkerStyleDot = -4118,
        xlMarkerStyleNone = -4142,
        xlMarkerStylePicture = -4147,
        xlMarkerStylePlus = 9,
        xlMarkerStyleSquare = 1,
        xlMarkerStyleStar = 5,
        xlMarkerStyleTriangle = 3,
        xlMarkerStyleX = -4168
    }

    public enum XlDataLabelPosition
    {
        xlLabelPositionAbove = 0,
        xlLabelPositionBelow = 1,
        xlLabelPositionBestFit = 5,
        xlLabelPositionCenter = -4108,
        xlLabelPositionInsideBase = 4,
        xlLabelPositionInsideEnd = 3,
        xlLabelPositionLeft = -4131,
        xlLabelPositionOutsideEnd = 2,
        xlLabelPositionRight = -4152
    }

    public enum XlConditionValueTypes
    {
        xlConditionValueNone = -1,
        xlConditionValueNumber = 0,
        xlConditionValueLowestValue = 1,
        xlConditionValueHighestValue = 2,
        xlConditionValuePercent = 3,
        xlConditionValueFormula = 4,
        xlConditionValuePercentile = 5
    }

    public delegate void AppEvents_NewWorkbookEventHandler(Workbook Wb);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetBeforeDeleteEventHandler(object Sh);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookAfterSaveEventHandler(Workbook Wb, bool Success);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);

    /// <summary>
    /// The application's methods as the code reaches them through a cast.
    /// </summary>
    public interface _Application
    {
        Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null);
        Range Union(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null);
        void Undo();
        Workbooks Workbooks { get; }
    }

    /// <summary>
    /// The Excel application: its workbooks, the active workbook/sheet/selection, the clipboard of a
    /// copy or cut, the undo list of the user's actions and the application events. The host plays
    /// the user through Workbooks.Add/Open, Workbook.Activate, Worksheet.Activate, Range.Select,
    /// Workbook.Save/SaveAs/Close and DoUserAction (an edit that goes on the undo list).
    /// </summary>
    public class Application : _Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
            CommandBars = new Microsoft.Office.Core.CommandBars(() => UndoList);
        }

        public event AppEvents_NewWorkbookEventHandler NewWorkbook;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetBeforeDeleteEventHandler SheetBeforeDelete;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_SheetChangeEventHandler SheetChange;

        /// <summary>
        /// The Office COM add-ins; late bound, so a program's own COMAddIns declaration fits it.
        /// </summary>
        public dynamic COMAddIns { get; set; }

        /// <summary>
        /// The command bars (Office Core); the undo dropdown among them shows UndoList.
        /// </summary>
        public Microsoft.Office.Core.CommandBars CommandBars { get; private set; }

        public Workbooks Workbooks { get; private set; }

        public bool DisplayAlerts { get; set; } = true;
        public bool EnableAnimations { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool EnableLivePreview { get; set; } = true;
        public bool EnableSound { get; set; }
        public bool ScreenUpdating { get; set; } = true;
        public bool Interactive { get; set; } = true;
        public XlMousePointer Cursor { get; set; } = XlMousePointer.xlDefault;

        /// <summary>
        /// Labels of the user's actions that can be undone, the latest first ("Typing", "Paste",
        /// "Insert Cells", "Delete Row", ...), as Excel's undo dropdown lists them.
        /// </summary>
        public List<string> UndoList { get; } = new List<string>();

        private readonly List<KeyValuePair<Range, Action>> undoSteps = new List<KeyValuePair<Range, Action>>();

        internal Workbook activeWorkbook;

        /// <summary>
        /// A chart or chart object that is selected instead of cells; null when cells are.
        /// </summary>
        internal object selectedObject;

        /// <summary>
        /// What a Copy or Cut without destination put on the clipboard: a Range or a ChartObject.
        /// </summary>
        internal object clipboard;
        internal XlCutCopyMode? clipboardMode;

        public Workbook ActiveWorkbook { get { return activeWorkbook; } }

        public dynamic ActiveSheet { get { return activeWorkbook == null ? null : activeWorkbook.ActiveSheet; } }

        public Window ActiveWindow { get { return activeWorkbook == null ? null : activeWorkbook.Windows[1]; } }

        public Chart ActiveChart
        {
            get
            {
                if (selectedObject is ChartObject)
                {
                    return ((ChartObject)selectedObject).Chart;
                }
                if (selectedObject is Chart)
                {
                    return (Chart)selectedObject;
                }
                return activeWorkbook == null ? null : activeWorkbook.activeSheet as Chart;
            }
        }

        /// <summary>
        /// The selected chart or chart object, else the selected cells of the active sheet.
        /// </summary>
        public dynamic Selection
        {
            get
            {
                if (selectedObject != null)
                {
                    return selectedObject;
                }
                if (activeWorkbook == null)
                {
                    return null;
                }
                Worksheet ws = activeWorkbook.activeSheet as Worksheet;
                if (ws != null)
                {
                    return ws.selection;
                }
                return activeWorkbook.activeSheet;
            }
        }

        /// <summary>
        /// 0 when nothing is on the clipboard, else xlCopy or xlCut; setting 0 empties it.
        /// </summary>
        public XlCutCopyMode CutCopyMode
        {
            get { return clipboardMode ?? (XlCutCopyMode)0; }
            set
            {
                if (value == 0)
                {
                    clipboard = null;
                    clipboardMode = null;
                }
            }
        }

        /// <summary>
        /// A1 reference (with sheet and book when given) or defined name, on the active sheet.
        /// </summary>
        public RangeIndexer Range
        {
            get { return new RangeIndexer(this, null); }
        }

        public Range Intersect(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            Range result = Arg1;
            foreach (Range r in Args(Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30))
            {
                if (result == null)
                {
                    return null;
                }
                result = result.IntersectWith(r);
            }
            return result;
        }

        public Range Union(Range Arg1, Range Arg2, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null, object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null, object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            List<Area> areas = new List<Area>(Arg1.areas);
            foreach (Range r in Args(Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30))
            {
                if (r.Worksheet != Arg1.Worksheet)
                {
                    throw Errors.Failed("Union: the ranges are on different sheets");
                }
                areas.AddRange(r.areas);
            }
            return new Range(Arg1.Worksheet, areas);
        }

        private static IEnumerable<Range> Args(params object[] args)
        {
            foreach (object a in args)
            {
                if (a is Range)
                {
                    yield return (Range)a;
                }
                else if (Missing.Is(a))
                {
                    continue;
                }
                else
                {
                    throw Errors.Failed("not a Range: " + a);
                }
            }
        }

        /// <summary>
        /// Evaluates a reference or defined name (giving a Range), a number, a string in quotes or
        /// TRUE/FALSE; formulas are not computed here: anything else gives #NAME?.
        /// </summary>
        public dynamic Evaluate(object Name)
        {
            string text = Convert.ToString(Name, CultureInfo.InvariantCulture).Trim();
            if (text.StartsWith("="))
            {
                text = text.Substring(1).Trim();
            }
            if (text.Contains("#REF!"))
            {
                return CellError.Ref;
            }
            double d;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            if (text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\""))
            {
                return text.Substring(1, text.Length - 2).Replace("\"\"", "\"");
            }
            if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
            {
                return text.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            }
            Worksheet ws = activeWorkbook == null ? null : activeWorkbook.activeSheet as Worksheet;
            Range r = A1.TryResolve(this, ws, text);
            if (r != null)
            {
                return r;
            }
            return CellError.Name;
        }

        /// <summary>
        /// Undoes the latest user action (see DoUserAction), raising SheetChange for its target;
        /// with none left it fails.
        /// </summary>
        public void Undo()
        {
            if (undoSteps.Count == 0)
            {
                throw Errors.Failed("Undo method of Application class failed");
            }
            KeyValuePair<Range, Action> step = undoSteps[0];
            undoSteps.RemoveAt(0);
            UndoList.RemoveAt(0);
            step.Value();
            RaiseSheetChange(step.Key.Worksheet, step.Key);
        }

        /// <summary>
        /// Plays one action of the user on a sheet: the sheet's workbook is noted for Undo, the
        /// action runs (its own edits raise no event), the label goes on top of UndoList and then
        /// SheetChange is raised once for the target, as Excel does after a user's edit. Locked
        /// cells of a protected sheet refuse it.
        /// </summary>
        public void DoUserAction(string undoLabel, Range target, Action action)
        {
            target.Worksheet.CheckEditable(target, true);
            Workbook wb = target.Worksheet.workbook;
            Action restore = wb.Snapshot();
            bool events = EnableEvents;
            EnableEvents = false;
            try
            {
                action();
            }
            finally
            {
                EnableEvents = events;
            }
            undoSteps.Insert(0, new KeyValuePair<Range, Action>(target, restore));
            UndoList.Insert(0, undoLabel);
            wb.Saved = false;
            RaiseSheetChange(target.Worksheet, target);
        }

        /// <summary>
        /// The user typing a value or formula into a cell (undo label "Typing").
        /// </summary>
        public void TypeIn(Range target, object value)
        {
            DoUserAction("Typing", target, () => target.Formula = value);
        }

        /// <summary>
        /// After the selection or the active window changed: the command bars update.
        /// </summary>
        internal void Updated()
        {
            CommandBars.RaiseOnUpdate();
        }

        internal void RaiseNewWorkbook(Workbook wb)
        {
            if (EnableEvents && NewWorkbook != null) NewWorkbook(wb);
        }

        internal void RaiseWorkbookOpen(Workbook wb)
        {
            if (EnableEvents && WorkbookOpen != null) WorkbookOpen(wb);
        }

        internal void RaiseWorkbookActivate(Workbook wb)
        {
            if (EnableEvents && WorkbookActivate != null) WorkbookActivate(wb);
        }

        internal void RaiseSheetActivate(object sh)
        {
            if (EnableEvents && SheetActivate != null) SheetActivate(sh);
        }

        internal void RaiseSheetSelectionChange(object sh, Range target)
        {
            if (EnableEvents && SheetSelectionChange != null) SheetSelectionChange(sh, target);
        }

        internal void RaiseSheetBeforeDelete(object sh)
        {
            if (EnableEvents && SheetBeforeDelete != null) SheetBeforeDelete(sh);
        }

        internal void RaiseSheetChange(object sh, Range target)
        {
            if (EnableEvents && SheetChange != null) SheetChange(sh, target);
        }

        internal bool RaiseWorkbookBeforeSave(Workbook wb, bool saveAsUI)
        {
            bool cancel = false;
            if (EnableEvents && WorkbookBeforeSave != null) WorkbookBeforeSave(wb, saveAsUI, ref cancel);
            return cancel;
        }

        internal void RaiseWorkbookAfterSave(Workbook wb, bool success)
        {
            if (EnableEvents && WorkbookAfterSave != null) WorkbookAfterSave(wb, success);
        }

        internal bool RaiseWorkbookBeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (EnableEvents && WorkbookBeforeClose != null) WorkbookBeforeClose(wb, ref cancel);
            return cancel;
        }

        /// <summary>
        /// Makes a workbook the active one, raising WorkbookActivate when it changes.
        /// </summary>
        internal void SetActiveWorkbook(Workbook wb)
        {
            if (activeWorkbook == wb)
            {
                return;
            }
            activeWorkbook = wb;
            selectedObject = null;
            if (wb != null)
            {
                RaiseWorkbookActivate(wb);
            }
            Updated();
        }
    }

    /// <summary>
    /// Omitted optional arguments: Type.Missing or null.
    /// </summary>
    internal static class Missing
    {
        public static bool Is(object o)
        {
            return o == null || o is System.Reflection.Missing;
        }
    }

    /// <summary>
    /// The error values cells and Evaluate give (CVErr codes, boxed as int), and the errors Excel
    /// throws.
    /// </summary>
    internal static class CellError
    {
        public const int Div0 = -2146826281;
        public const int NA = -2146826246;
        public const int Name = -2146826259;
        public const int Null = -2146826288;
        public const int Num = -2146826252;
        public const int Ref = -2146826265;
        public const int Value = -2146826273;

        private static readonly Dictionary<string, int> byText = new Dictionary<string, int>
        {
            { "#DIV/0!", Div0 }, { "#N/A", NA }, { "#NAME?", Name }, { "#NULL!", Null },
            { "#NUM!", Num }, { "#REF!", Ref }, { "#VALUE!", Value }
        };

        public static bool TryParse(string text, out int code)
        {
            return byText.TryGetValue(text, out code);
        }

        public static string Text(int code)
        {
            foreach (KeyValuePair<string, int> kv in byText)
            {
                if (kv.Value == code)
                {
                    return kv.Key;
                }
            }
            return "#VALUE!";
        }
    }

    internal static class Errors
    {
        /// <summary>
        /// The COMException Excel throws when a call fails (HRESULT 0x800A03EC).
        /// </summary>
        public static System.Runtime.InteropServices.COMException Failed(string message)
        {
            return new System.Runtime.InteropServices.COMException(message, unchecked((int)0x800A03EC));
        }
    }

    /// <summary>
    /// The open workbooks, in the order they were added or opened.
    /// </summary>
    public class Workbooks : IEnumerable
    {
        private readonly Application app;
        internal readonly List<Workbook> list = new List<Workbook>();
        private int bookCounter;

        internal Workbooks(Application app)
        {
            this.app = app;
        }

        public int Count { get { return list.Count; } }

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Workbook this[object Index]
        {
            get
            {
                if (Index is string)
                {
                    Workbook wb = list.FirstOrDefault(w => string.Equals(w.Name, (string)Index, StringComparison.OrdinalIgnoreCase));
                    if (wb == null)
                    {
                        throw new System.Runtime.InteropServices.COMException("Workbooks: no workbook " + Index, unchecked((int)0x8002000B));
                    }
                    return wb;
                }
                return list[Convert.ToInt32(Index) - 1];
            }
        }

        public IEnumerator GetEnumerator()
        {
            return list.ToList().GetEnumerator();
        }

        /// <summary>
        /// A new workbook with one empty worksheet (whatever the template); raises NewWorkbook
        /// and WorkbookActivate.
        /// </summary>
        public Workbook Add(object Template = null)
        {
            Workbook wb = NewBook();
            wb.AddWorksheet(null);
            app.RaiseNewWorkbook(wb);
            app.SetActiveWorkbook(wb);
            return wb;
        }

        /// <summary>
        /// Opens an .xlsx file (or gives the workbook already open from that file); raises
        /// WorkbookOpen and WorkbookActivate. ReadOnly keeps Save from writing it back.
        /// </summary>
        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            string full = System.IO.Path.GetFullPath(Filename);
            Workbook open = list.FirstOrDefault(w => w.path != null && string.Equals(w.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (open != null)
            {
                open.Activate();
                return open;
            }
            if (!File.Exists(full))
            {
                throw Errors.Failed("'" + Filename + "' could not be found.");
            }
            Workbook wb = new Workbook(app, System.IO.Path.GetFileName(full));
            wb.path = System.IO.Path.GetDirectoryName(full);
            wb.readOnly = ReadOnly is bool && (bool)ReadOnly;
            ExcelFile.Load(wb, full);
            wb.Saved = true;
            list.Add(wb);
            app.RaiseWorkbookOpen(wb);
            app.SetActiveWorkbook(wb);
            return wb;
        }

        /// <summary>
        /// A new empty workbook ("BookN") in the list, not yet active.
        /// </summary>
        internal Workbook NewBook()
        {
            Workbook wb = new Workbook(app, "Book" + (++bookCounter));
            list.Add(wb);
            return wb;
        }

        internal void Remove(Workbook wb)
        {
            list.Remove(wb);
            if (app.activeWorkbook == wb)
            {
                app.activeWorkbook = null;
                app.selectedObject = null;
                if (list.Count > 0)
                {
                    app.SetActiveWorkbook(list[list.Count - 1]);
                }
            }
        }
    }

    /// <summary>
    /// The workbook's methods as the code reaches them through a cast.
    /// </summary>
    public interface _Workbook
    {
        void Activate();
        void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null);
        void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null);
        void Save();
        string Name { get; }
        Sheets Sheets { get; }
    }

    /// <summary>
    /// A workbook: its sheets (worksheets and chart sheets) in order, defined names, document
    /// custom properties, a window, and the file it was opened from or saved to.
    /// </summary>
    public partial class Workbook : _Workbook
    {
        private readonly Application app;
        internal string name;
        internal string path;
        internal bool readOnly;
        internal readonly List<object> sheets = new List<object>();
        internal object activeSheet;
        internal readonly Names names;
        private readonly Windows windows;
        private int sheetCounter;

        /// <summary>
        /// The document custom properties (name to value), which CustomDocumentProperties shows.
        /// </summary>
        public Dictionary<string, object> DocumentCustomProperties { get; } = new Dictionary<string, object>();

        internal Workbook(Application app, string name)
        {
            this.app = app;
            this.name = name;
            names = new Names(this, null);
            windows = new Windows(this);
            Saved = true;
        }

        internal Application Application { get { return app; } }

        /// <summary>
        /// "Book1" until saved, then the file name with its extension.
        /// </summary>
        public string Name { get { return name; } }

        /// <summary>
        /// The folder of the file, or "" for a workbook never saved.
        /// </summary>
        public string Path { get { return path ?? ""; } }

        public string FullName { get { return path == null ? name : System.IO.Path.Combine(path, name); } }

        public bool Saved { get; set; }

        public bool CheckCompatibility { get; set; }

        public Names Names { get { return names; } }

        public Windows Windows { get { return windows; } }

        public Sheets Sheets { get { return new Sheets(this, null); } }

        public Sheets Worksheets { get { return new Sheets(this, typeof(Worksheet)); } }

        public Sheets Charts { get { return new Sheets(this, typeof(Chart)); } }

        public dynamic ActiveSheet { get { return activeSheet; } }

        public Microsoft.Office.Core.OfficeTheme Theme { get; } = new Microsoft.Office.Core.OfficeTheme();

        /// <summary>
        /// The document custom properties (Office Core's DocumentProperties over
        /// DocumentCustomProperties).
        /// </summary>
        public dynamic CustomDocumentProperties
        {
            get { return new Microsoft.Office.Core.DocumentProperties(DocumentCustomProperties); }
        }

        /// <summary>
        /// Activates the workbook (WorkbookActivate when it was not the active one).
        /// </summary>
        public void Activate()
        {
            app.SetActiveWorkbook(this);
        }

        internal string NextSheetName()
        {
            string n;
            do
            {
                n = "Sheet" + (++sheetCounter);
            }
            while (FindSheet(n) != null);
            return n;
        }

        internal object FindSheet(string sheetName)
        {
            return sheets.FirstOrDefault(s => string.Equals(SheetName(s), sheetName, StringComparison.OrdinalIgnoreCase));
        }

        internal static string SheetName(object sheet)
        {
            return sheet is Worksheet ? ((Worksheet)sheet).Name : ((Chart)sheet).Name;
        }

        /// <summary>
        /// Adds a worksheet at the given position (the end when -1), named "SheetN" when no name.
        /// </summary>
        internal Worksheet AddWorksheet(string sheetName, int position = -1)
        {
            Worksheet ws = new Worksheet(this, sheetName ?? NextSheetName());
            if (position < 0)
            {
                sheets.Add(ws);
            }
            else
            {
                sheets.Insert(position, ws);
            }
            if (activeSheet == null)
            {
                activeSheet = ws;
            }
            return ws;
        }

        /// <summary>
        /// Makes a sheet the active one of this workbook (and the workbook the active one), raising
        /// SheetActivate when it changes.
        /// </summary>
        internal void ActivateSheet(object sheet)
        {
            app.SetActiveWorkbook(this);
            if (activeSheet == sheet)
            {
                return;
            }
            activeSheet = sheet;
            app.selectedObject = null;
            app.RaiseSheetActivate(sheet);
            app.Updated();
        }

        internal void RemoveSheet(object sheet)
        {
            int index = sheets.IndexOf(sheet);
            sheets.Remove(sheet);
            foreach (DefinedName n in names.list.ToList())
            {
                n.SheetRemoved(sheet);
            }
            if (activeSheet == sheet)
            {
                object next = sheets.Skip(Math.Max(0, index - 1)).FirstOrDefault(s => IsVisible(s)) ?? sheets.FirstOrDefault(s => IsVisible(s));
                activeSheet = null;
                if (next != null)
                {
                    ActivateSheet(next);
                }
            }
            Saved = false;
        }

        internal static bool IsVisible(object sheet)
        {
            return (sheet is Worksheet ? ((Worksheet)sheet).Visible : ((Chart)sheet).Visible) == XlSheetVisibility.xlSheetVisible;
        }

        /// <summary>
        /// Saves to the file it was opened from or saved to; a new workbook is saved as Name.xlsx in
        /// the current folder. Raises WorkbookBeforeSave (which may cancel) and WorkbookAfterSave.
        /// </summary>
        public void Save()
        {
            if (app.RaiseWorkbookBeforeSave(this, path == null))
            {
                return;
            }
            if (path == null)
            {
                Rename(System.IO.Path.GetFullPath(name + ".xlsx"));
            }
            if (readOnly)
            {
                throw Errors.Failed("'" + name + "' is read-only.");
            }
            ExcelFile.Save(this, FullName, XlFileFormat.xlOpenXMLWorkbook);
            Saved = true;
            app.RaiseWorkbookAfterSave(this, true);
        }

        /// <summary>
        /// Saves to another file, which the workbook then stands for (.xlsx, or .csv of the active
        /// sheet); raises WorkbookBeforeSave and WorkbookAfterSave.
        /// </summary>
        public void SaveAs(object Filename = null, object FileFormat = null, object Password = null, object WriteResPassword = null, object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange, object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null)
        {
            if (app.RaiseWorkbookBeforeSave(this, true))
            {
                return;
            }
            XlFileFormat format = Missing.Is(FileFormat) ? XlFileFormat.xlOpenXMLWorkbook : (XlFileFormat)Convert.ToInt32(FileFormat);
            string file = Missing.Is(Filename) ? FullName : Convert.ToString(Filename);
            if (System.IO.Path.GetExtension(file) == "")
            {
                file += format == XlFileFormat.xlCSV ? ".csv" : ".xlsx";
            }
            file = System.IO.Path.GetFullPath(file);
            ExcelFile.Save(this, file, format);
            Rename(file);
            readOnly = false;
            Saved = true;
            app.RaiseWorkbookAfterSave(this, true);
        }

        /// <summary>
        /// Writes a copy of the workbook to a file; the workbook keeps its own file and state.
        /// </summary>
        public void SaveCopyAs(object Filename)
        {
            ExcelFile.Save(this, System.IO.Path.GetFullPath(Convert.ToString(Filename)), XlFileFormat.xlOpenXMLWorkbook);
        }

        private void Rename(string file)
        {
            path = System.IO.Path.GetDirectoryName(file);
            name = System.IO.Path.GetFileName(file);
        }

        /// <summary>
        /// Closes the workbook (WorkbookBeforeClose may cancel); SaveChanges true saves first (to
        /// Filename when given).
        /// </summary>
        public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null)
        {
            if (app.RaiseWorkbookBeforeClose(this))
            {
                return;
            }
            if (SaveChanges is bool && (bool)SaveChanges)
            {
                if (!Missing.Is(Filename))
                {
                    SaveAs(Filename);
                }
                else
                {
                    Save();
                }
            }
            app.Workbooks.Remove(this);
        }

        /// <summary>
        /// The state of every sheet and name, for Undo: the returned action puts it back.
        /// </summary>
        internal Action Snapshot()
        {
            List<Action> restores = sheets.OfType<Worksheet>().Select(ws => ws.Snapshot()).ToList();
            List<DefinedName> savedNames = names.list.ToList();
            Dictionary<DefinedName, Reference> refs = savedNames.ToDictionary(n => n, n => n.reference == null ? null : n.reference.Clone());
            return () =>
            {
                foreach (Action r in restores)
                {
                    r();
                }
                names.list.Clear();
                names.list.AddRange(savedNames);
                foreach (KeyValuePair<DefinedName, Reference> kv in refs)
                {
                    kv.Key.reference = kv.Value;
                }
            };
        }
    }

    /// <summary>
    /// The workbook's windows (one here).
    /// </summary>
    public class Windows : IEnumerable
    {
        private readonly Window window;

        internal Windows(Workbook wb)
        {
            window = new Window(wb);
        }

        public int Count { get { return 1; } }

        [System.Runtime.CompilerServices.IndexerName("_Default")]
        public Window this[object Index]
        {
            get
            {
                if (Convert.ToInt32(Index) != 1)
                {
                    throw new System.Runtime.InteropServices.COMException("Windows: no window " + Index, unchecked((int)0x8002000B));
                }
                return window;
            }
        }

        public IEnumerator GetEnumerator()
        {
            yield return window;
        }
    }

    /// <summary>
    /// A workbook's window: gridlines of its active sheet, its state and its selection.
    /// </summary>
    public class Window
    {
        private readonly Workbook wb;

        internal Window(Workbook wb)
        {
            this.wb = wb;
        }

        public Application Application { get { return wb.Application; } }

        public XlWindowState WindowState { get; set; } = XlWindowState.xlMaximized;

        /// <summary>
        /// Whether the active worksheet shows its gridlines (kept per sheet).
        /// </summary>
        public bool DisplayGridlines
        {
            get
            {
                Worksheet ws = wb.activeSheet as Worksheet;
                return ws == null || ws.displayGridlines;
            }
            set
            {
                Worksheet ws = wb.activeSheet as Worksheet;
                if (ws != null)
                {
                    ws.displayGridlines = value;
                }
            }
        }

        /// <summary>
        /// The selected cells of the active worksheet, even while a chart is selected.
        /// </summary>
        public Range RangeSelection
        {
            get
            {
                Worksheet ws = wb.activeSheet as Worksheet;
                return ws == null ? null : ws.selection;
            }
        }
    }
}
