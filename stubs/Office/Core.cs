// Stand-in for the Office Core interop types (office.dll), which no registry serves: only the
// members that the project's code uses. The command bars, document properties and theme keep
// their state in memory; the ribbon interfaces are the shapes the add-in and its host meet on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
    /// <summary>
    /// Base of the Office collection and object interfaces.
    /// </summary>
    public interface _IMsoDispObj
    {
    }

    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoTriStateMixed = -2
    }

    public enum MsoControlType
    {
        msoControlButton = 1,
        msoControlSplitDropdown = 6,
        msoControlPopup = 10
    }

    public enum MsoLineDashStyle
    {
        msoLineDashStyleMixed = -2,
        msoLineSolid = 1
    }

    public enum MsoShadowStyle
    {
        msoShadowStyleMixed = -2,
        msoShadowStyleOuterShadow = 2
    }

    public enum MsoBevelType
    {
        msoBevelTypeMixed = -2,
        msoBevelNone = 1
    }

    public enum MsoAutoShapeType
    {
        msoShapeRectangle = 1
    }

    #region Command bars

    public delegate void _CommandBarButtonEvents_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public delegate void _CommandBarsEvents_OnUpdateEventHandler();

    public interface _CommandBars
    {
        CommandBarControl FindControl(object Type, object Id, object Tag, object Visible);
    }

    /// <summary>
    /// The application's command bars: the "Standard" bar holding the built-in Undo split dropdown
    /// (control 128), and the context menus "Cell" and "List Range Popup".
    /// </summary>
    public class CommandBars : _CommandBars
    {
        // Id of the built-in Undo control.
        private const int UndoControlId = 128;

        private readonly List<CommandBar> bars = new List<CommandBar>();

        /// <summary>
        /// Fires when the command bars are updated (selection or window changes).
        /// </summary>
        public event _CommandBarsEvents_OnUpdateEventHandler OnUpdate;

        /// <param name="undoList">
        /// Gives the application's undo labels, read at each use, the most recent action first
        /// (the order of Excel's Undo dropdown): "Insert Cells", "Delete Row", ...
        /// </param>
        public CommandBars(Func<IList<string>> undoList)
        {
            CommandBar standard = new CommandBar("Standard");
            standard.Controls.AddBuiltIn(new CommandBarComboBox(standard.Controls, MsoControlType.msoControlSplitDropdown, UndoControlId, undoList));
            bars.Add(standard);
            bars.Add(new CommandBar("Cell"));
            bars.Add(new CommandBar("List Range Popup"));
        }

        /// <summary>
        /// A bar by name (case-insensitive).
        /// </summary>
        public CommandBar this[object Index]
        {
            get
            {
                string name = Convert.ToString(Index);
                CommandBar bar = bars.Find(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));
                if (bar == null)
                {
                    throw new ArgumentException("Invalid procedure call or argument: command bar " + name);
                }
                return bar;
            }
        }

        /// <summary>
        /// The first control on any bar (popups included) that matches every given criterion.
        /// Visible true limits the search to visible controls; false or missing searches all.
        /// </summary>
        public CommandBarControl FindControl(object Type = null, object Id = null, object Tag = null, object Visible = null)
        {
            bool visibleOnly = Given(Visible) && Convert.ToBoolean(Visible);
            foreach (CommandBar bar in bars)
            {
                CommandBarControl found = bar.Controls.Find(c =>
                    (!Given(Type) || (int)c.Type == Convert.ToInt32(Type))
                    && (!Given(Id) || c.Id == Convert.ToInt32(Id))
                    && (!Given(Tag) || c.Tag == Convert.ToString(Tag))
                    && (!visibleOnly || c.Visible));
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Raised by the application when its selection or window changes.
        /// </summary>
        internal void RaiseOnUpdate()
        {
            OnUpdate?.Invoke();
        }

        internal static bool Given(object argument)
        {
            return argument != null && !(argument is System.Reflection.Missing);
        }
    }

    /// <summary>
    /// A toolbar or context menu.
    /// </summary>
    public class CommandBar
    {
        internal CommandBar(string name)
        {
            Name = name;
            Controls = new CommandBarControls();
        }

        public string Name { get; private set; }

        public CommandBarControls Controls { get; private set; }

        /// <summary>
        /// Restores the bar to its built-in controls: added controls go, deleted built-ins return.
        /// </summary>
        public void Reset()
        {
            Controls.Reset();
        }
    }

    /// <summary>
    /// The controls of a bar or popup. Enumeration walks a copy, so a control can be
    /// deleted while its collection is enumerated.
    /// </summary>
    public class CommandBarControls : IEnumerable
    {
        private readonly List<CommandBarControl> controls = new List<CommandBarControl>();
        private readonly List<CommandBarControl> builtIn = new List<CommandBarControl>();

        /// <summary>
        /// Adds a button (the default) or a popup. Before is the 1-based position to insert at
        /// (the end when missing). Temporary has no effect: no bar outlives this process.
        /// </summary>
        public CommandBarControl Add(object Type = null, object Id = null, object Parameter = null, object Before = null, object Temporary = null)
        {
            MsoControlType type = CommandBars.Given(Type) ? (MsoControlType)Convert.ToInt32(Type) : MsoControlType.msoControlButton;
            int id = CommandBars.Given(Id) ? Convert.ToInt32(Id) : 1;
            CommandBarControl control;
            switch (type)
            {
                case MsoControlType.msoControlButton:
                    control = new CommandBarButton(this, id);
                    break;
                case MsoControlType.msoControlPopup:
                    control = new CommandBarPopup(this, id);
                    break;
                default:
                    throw new ArgumentException("Invalid procedure call or argument: control type " + type);
            }
            if (CommandBars.Given(Parameter))
            {
                control.Parameter = Convert.ToString(Parameter);
            }
            int position = CommandBars.Given(Before) ? Math.Min(Math.Max(Convert.ToInt32(Before), 1), controls.Count + 1) : controls.Count + 1;
            controls.Insert(position - 1, control);
            return control;
        }

        public IEnumerator GetEnumerator()
        {
            return controls.ToArray().GetEnumerator();
        }

        internal void AddBuiltIn(CommandBarControl control)
        {
            builtIn.Add(control);
            controls.Add(control);
        }

        internal void Remove(CommandBarControl control)
        {
            controls.Remove(control);
        }

        internal void Reset()
        {
            controls.Clear();
            controls.AddRange(builtIn);
        }

        /// <summary>
        /// Depth-first search through this collection and the popups in it.
        /// </summary>
        internal CommandBarControl Find(Predicate<CommandBarControl> match)
        {
            foreach (CommandBarControl control in controls)
            {
                if (match(control))
                {
                    return control;
                }
                if (control is CommandBarPopup popup)
                {
                    CommandBarControl found = popup.Controls.Find(match);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A control on a bar or popup.
    /// </summary>
    public class CommandBarControl
    {
        private readonly CommandBarControls owner;

        internal CommandBarControl(CommandBarControls owner, MsoControlType type, int id)
        {
            this.owner = owner;
            Type = type;
            Id = id;
            Caption = "";
            Tag = "";
            Parameter = "";
            Visible = true;
        }

        public MsoControlType Type { get; private set; }

        public int Id { get; private set; }

        public string Caption { get; set; }

        public string Tag { get; set; }

        public string Parameter { get; set; }

        public bool Visible { get; set; }

        /// <summary>
        /// Removes the control from its bar or popup. Temporary has no effect here (see Add).
        /// </summary>
        public void Delete(object Temporary = null)
        {
            owner.Remove(this);
        }
    }

    public class CommandBarButton : CommandBarControl
    {
        internal CommandBarButton(CommandBarControls owner, int id)
            : base(owner, MsoControlType.msoControlButton, id)
        {
        }

        public event _CommandBarButtonEvents_ClickEventHandler Click;

        /// <summary>
        /// Runs the button as a click of the user does: its Click handlers fire in turn.
        /// </summary>
        public void Execute()
        {
            bool cancelDefault = false;
            if (Click != null)
            {
                foreach (_CommandBarButtonEvents_ClickEventHandler handler in Click.GetInvocationList())
                {
                    handler(this, ref cancelDefault);
                }
            }
        }
    }

    public class CommandBarPopup : CommandBarControl
    {
        internal CommandBarPopup(CommandBarControls owner, int id)
            : base(owner, MsoControlType.msoControlPopup, id)
        {
            Controls = new CommandBarControls();
        }

        public CommandBarControls Controls { get; private set; }
    }

    /// <summary>
    /// A list control. The built-in Undo dropdown shows the application's undo labels: item 1 is
    /// the last action.
    /// </summary>
    public class CommandBarComboBox : CommandBarControl
    {
        private readonly Func<IList<string>> list;

        internal CommandBarComboBox(CommandBarControls owner, MsoControlType type, int id, Func<IList<string>> list)
            : base(owner, type, id)
        {
            this.list = list;
        }

        /// <summary>
        /// The number of entries in the list.
        /// </summary>
        public int accChildCount
        {
            get { return list()?.Count ?? 0; }
        }

        /// <summary>
        /// The 1-based entry of the list.
        /// </summary>
        public string this[int Index]
        {
            get { return list()[Index - 1]; }
        }
    }

    #endregion

    #region Document properties

    /// <summary>
    /// A workbook's custom document properties, over the workbook's own store of them (name to
    /// value). A name is found regardless of case; an unknown name throws, as Office does.
    /// </summary>
    public class DocumentProperties
    {
        private readonly IDictionary<string, object> store;

        public DocumentProperties(IDictionary<string, object> store)
        {
            this.store = store;
        }

        public DocumentProperty this[object Index]
        {
            get
            {
                string name = Convert.ToString(Index);
                foreach (string key in store.Keys)
                {
                    if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return new DocumentProperty(store, key);
                    }
                }
                throw new ArgumentException("Invalid procedure call or argument: document property " + name);
            }
        }
    }

    public class DocumentProperty
    {
        private readonly IDictionary<string, object> store;
        private readonly string name;

        internal DocumentProperty(IDictionary<string, object> store, string name)
        {
            this.store = store;
            this.name = name;
        }

        public object Value
        {
            get { return store[name]; }
        }

        public void Delete()
        {
            store.Remove(name);
        }
    }

    #endregion

    #region Theme

    /// <summary>
    /// A workbook's theme. A new theme holds the colours and fonts of the default Office theme.
    /// </summary>
    public class OfficeTheme
    {
        public OfficeTheme()
        {
            ThemeColorScheme = new ThemeColorScheme();
            ThemeFontScheme = new ThemeFontScheme();
        }

        public ThemeColorScheme ThemeColorScheme { get; private set; }

        public ThemeFontScheme ThemeFontScheme { get; private set; }
    }

    /// <summary>
    /// The twelve theme colours, saved and loaded as a DrawingML colour scheme (a:clrScheme).
    /// </summary>
    public class ThemeColorScheme
    {
        private static readonly XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly string[] slots = { "dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink" };

        private string name = "Office";
        private string[] colors = { "000000", "FFFFFF", "44546A", "E7E6E6", "4472C4", "ED7D31", "A5A5A5", "FFC000", "5B9BD5", "70AD47", "0563C1", "954F72" };

        public void Save(string FileName)
        {
            XElement scheme = new XElement(a + "clrScheme", new XAttribute("name", name), new XAttribute(XNamespace.Xmlns + "a", a));
            for (int i = 0; i < slots.Length; i++)
            {
                scheme.Add(new XElement(a + slots[i], new XElement(a + "srgbClr", new XAttribute("val", colors[i]))));
            }
            new XDocument(scheme).Save(FileName);
        }

        public void Load(string FileName)
        {
            XElement scheme = XDocument.Load(FileName).Root;
            string[] loaded = new string[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                loaded[i] = (string)scheme.Element(a + slots[i]).Element(a + "srgbClr").Attribute("val");
            }
            name = (string)scheme.Attribute("name");
            colors = loaded;
        }
    }

    /// <summary>
    /// The theme's heading (major) and body (minor) fonts, saved and loaded as a DrawingML font
    /// scheme (a:fontScheme).
    /// </summary>
    public class ThemeFontScheme
    {
        private static readonly XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";

        private string name = "Office";
        private string majorFont = "Calibri Light";
        private string minorFont = "Calibri";

        public void Save(string FileName)
        {
            XElement scheme = new XElement(a + "fontScheme", new XAttribute("name", name), new XAttribute(XNamespace.Xmlns + "a", a),
                new XElement(a + "majorFont", new XElement(a + "latin", new XAttribute("typeface", majorFont))),
                new XElement(a + "minorFont", new XElement(a + "latin", new XAttribute("typeface", minorFont))));
            new XDocument(scheme).Save(FileName);
        }

        public void Load(string FileName)
        {
            XElement scheme = XDocument.Load(FileName).Root;
            string major = (string)scheme.Element(a + "majorFont").Element(a + "latin").Attribute("typeface");
            string minor = (string)scheme.Element(a + "minorFont").Element(a + "latin").Attribute("typeface");
            name = (string)scheme.Attribute("name");
            majorFont = major;
            minorFont = minor;
        }
    }

    #endregion

    #region Ribbon

    /// <summary>
    /// Implemented by an add-in that supplies a ribbon: Office asks it for the ribbon XML.
    /// </summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    /// <summary>
    /// The ribbon control passed to the add-in's callbacks.
    /// </summary>
    public interface IRibbonControl
    {
        string Id { get; }

        string Tag { get; }

        object Context { get; }
    }

    /// <summary>
    /// The loaded ribbon, given to the add-in's onLoad callback.
    /// </summary>
    public interface IRibbonUI
    {
        void Invalidate();

        void InvalidateControl(string ControlID);
    }

    #endregion
}
