// The host example that plays Excel for the add-in on the stand-ins: the ribbon. It draws the
// add-in's own customUI XML (tabs, groups, buttons, toggle buttons) and asks the callbacks that the
// XML names, by reflection on the add-in's ribbon object, as Office does; it is the IRibbonUI the
// add-in gets in its onLoad callback and invalidates.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace BELLERO.Examples.ExcelHost
{
    /// <summary>
    /// The control a callback is asked about: the id and tag of the XML, the active window.
    /// </summary>
    internal class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, string tag, object context)
        {
            Id = id;
            Tag = tag;
            Context = context;
        }

        public string Id { get; private set; }

        public string Tag { get; private set; }

        public object Context { get; private set; }
    }

    internal class Ribbon : TabControl, IRibbonUI
    {
        private const int ROW_HEIGHT = 24;
        private const int TOP = 16;

        /// <summary>
        /// One element of the XML (tab, group, button, toggle button) and what shows it.
        /// </summary>
        private class Item
        {
            public XElement Xml;
            public Control Control;
            public List<Item> Children = new List<Item>();
            public bool Shown = true;
            public bool Large { get { return (string)Xml.Attribute("size") == "large"; } }
        }

        private readonly object callbacks;
        private readonly XElement customUI;
        private readonly Func<object> context;
        private readonly Action afterAction;
        private readonly List<Item> items = new List<Item>();
        private readonly List<Item> groups = new List<Item>();
        private readonly ToolTip tips = new ToolTip();

        /// <summary>
        /// Builds the tabs, groups and buttons of the XML; afterAction runs after every click.
        /// </summary>
        public Ribbon(object callbacks, string xml, Func<object> context, Action afterAction)
        {
            this.callbacks = callbacks;
            this.context = context;
            this.afterAction = afterAction;
            customUI = XElement.Parse(xml);
            Dock = DockStyle.Top;
            Height = TOP + 3 * ROW_HEIGHT + 40;
            foreach (XElement tabXml in customUI.Descendants().Where(x => x.Name.LocalName == "tab"))
            {
                TabPage page = new TabPage();
                FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
                page.Controls.Add(bar);
                TabPages.Add(page);
                items.Add(new Item { Xml = tabXml, Control = page });
                foreach (XElement groupXml in tabXml.Elements().Where(x => x.Name.LocalName == "group"))
                {
                    Item group = new Item { Xml = groupXml, Control = new GroupBox() };
                    foreach (XElement buttonXml in groupXml.Elements().Where(x => x.Name.LocalName == "button" || x.Name.LocalName == "toggleButton"))
                    {
                        group.Children.Add(NewButton(buttonXml));
                    }
                    group.Control.Controls.AddRange(group.Children.Select(i => i.Control).ToArray());
                    bar.Controls.Add(group.Control);
                    items.Add(group);
                    items.AddRange(group.Children);
                    groups.Add(group);
                }
            }
        }

        private Item NewButton(XElement xml)
        {
            Item item = new Item { Xml = xml };
            ButtonBase button;
            if (xml.Name.LocalName == "toggleButton")
            {
                button = new CheckBox { Appearance = System.Windows.Forms.Appearance.Button, AutoCheck = false };
            }
            else
            {
                button = new Button();
            }
            button.TextImageRelation = item.Large ? TextImageRelation.ImageAboveText : TextImageRelation.ImageBeforeText;
            button.TextAlign = item.Large ? ContentAlignment.BottomCenter : ContentAlignment.MiddleLeft;
            button.ImageAlign = item.Large ? ContentAlignment.TopCenter : ContentAlignment.MiddleLeft;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.CheckedBackColor = SystemColors.ControlDark;
            button.Click += (s, e) => Click(item);
            item.Control = button;
            return item;
        }

        /// <summary>
        /// The onLoad callback of the XML, given this ribbon.
        /// </summary>
        public void Load()
        {
            Call((string)customUI.Attribute("onLoad"), this);
        }

        /// <summary>
        /// onAction; for a toggle button with the new state.
        /// </summary>
        private void Click(Item item)
        {
            CheckBox toggle = item.Control as CheckBox;
            if (toggle != null)
            {
                Call((string)item.Xml.Attribute("onAction"), Control(item), !toggle.Checked);
            }
            else
            {
                Call((string)item.Xml.Attribute("onAction"), Control(item));
            }
            afterAction();
        }

        public new void Invalidate()
        {
            Post(() => Refresh(items));
        }

        public void InvalidateControl(string ControlID)
        {
            Post(() => Refresh(items.Where(i => (string)i.Xml.Attribute("id") == ControlID)));
        }

        private void Post(Action action)
        {
            if (InvokeRequired)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Asks the callbacks again for the label, states, image and tip, then lays the groups out.
        /// </summary>
        private void Refresh(IEnumerable<Item> which)
        {
            foreach (Item item in which.ToList())
            {
                item.Control.Text = Ask(item, "getLabel", "label") as string ?? (string)item.Xml.Attribute("id");
                ButtonBase button = item.Control as ButtonBase;
                if (button == null)
                {
                    continue;
                }
                button.Enabled = Flag(item, "getEnabled", "enabled", true);
                item.Shown = Flag(item, "getVisible", "visible", true);
                if (button is CheckBox)
                {
                    ((CheckBox)button).Checked = Flag(item, "getPressed", null, false);
                }
                Image image = Ask(item, "getImage", null) as Image;
                int side = item.Large ? 32 : 16;
                button.Image = image == null ? null : new Bitmap(image, side, side);
                string tip = Ask(item, "getScreentip", "screentip") as string;
                string super = Ask(item, "getSupertip", "supertip") as string;
                tips.SetToolTip(button, string.IsNullOrEmpty(super) ? tip : tip + "\n" + super);
            }
            foreach (Item group in groups)
            {
                LayOut(group);
            }
        }

        /// <summary>
        /// Large buttons take a column each; the others stack three to a column.
        /// </summary>
        private void LayOut(Item group)
        {
            int x = 4, slot = 0, columnWidth = 0;
            foreach (Item item in group.Children)
            {
                Control c = item.Control;
                c.Visible = item.Shown;
                if (!item.Shown)
                {
                    continue;
                }
                int textWidth = TextRenderer.MeasureText(c.Text, c.Font).Width;
                if (item.Large)
                {
                    x += columnWidth;
                    slot = 0;
                    columnWidth = 0;
                    int width = Math.Max(64, c.Text.Split(' ').Max(w => TextRenderer.MeasureText(w, c.Font).Width) + 12);
                    c.SetBounds(x, TOP, width, 3 * ROW_HEIGHT);
                    x += width;
                    continue;
                }
                int smallWidth = textWidth + (((ButtonBase)c).Image != null ? 24 : 0) + 12;
                c.SetBounds(x, TOP + slot * ROW_HEIGHT, smallWidth, ROW_HEIGHT);
                columnWidth = Math.Max(columnWidth, smallWidth);
                if (++slot == 3)
                {
                    x += columnWidth;
                    slot = 0;
                    columnWidth = 0;
                }
            }
            group.Control.Size = new Size(Math.Max(x + columnWidth + 4, TextRenderer.MeasureText(group.Control.Text, group.Control.Font).Width + 16), TOP + 3 * ROW_HEIGHT + 6);
        }

        private RibbonControl Control(Item item)
        {
            return new RibbonControl((string)item.Xml.Attribute("id"), (string)item.Xml.Attribute("tag"), context());
        }

        /// <summary>
        /// The callback named by the attribute getter, else the fixed attribute's text.
        /// </summary>
        private object Ask(Item item, string getter, string attribute)
        {
            string name = (string)item.Xml.Attribute(getter);
            if (name != null)
            {
                return Call(name, Control(item));
            }
            return attribute == null ? null : (string)item.Xml.Attribute(attribute);
        }

        private bool Flag(Item item, string getter, string attribute, bool otherwise)
        {
            object value = Ask(item, getter, attribute);
            if (value is string)
            {
                return (string)value == "true" || (string)value == "1";
            }
            return value is bool ? (bool)value : otherwise;
        }

        /// <summary>
        /// Calls a callback of the add-in by name; like Office, a failing callback gives nothing.
        /// </summary>
        private object Call(string name, params object[] args)
        {
            if (name == null)
            {
                return null;
            }
            try
            {
                MethodInfo method = callbacks.GetType().GetMethod(name, args.Select(a => a is IRibbonControl ? typeof(IRibbonControl) : a.GetType() == typeof(Ribbon) ? typeof(IRibbonUI) : a.GetType()).ToArray());
                if (method == null)
                {
                    Console.Error.WriteLine("Ribbon: no callback " + name);
                    return null;
                }
                return method.Invoke(callbacks, args);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("Ribbon: callback " + name + " failed: " + e.InnerException);
                return null;
            }
        }
    }
}
