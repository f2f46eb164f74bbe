// The host examples that play Excel and PowerPoint for the add-ins on the stand-ins: the ribbon.
// It draws the add-in's own customUI XML (tabs, groups, buttons, toggle buttons) and asks the callbacks that the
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

namespace BELLERO.Examples
{
    /// <summary>
    /// The control a callback is asked about: id and tag from the XML, the active window.
    /// </summary>
    internal class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }
        public string Tag { get; set; }
        public object Context { get; set; }
    }

    internal class Ribbon : TabControl, IRibbonUI
    {
        private const int ROW = 24, TOP = 16;

        /// <summary>
        /// One element of the XML (tab, group, button, toggle button) and the control showing it.
        /// </summary>
        private class Item
        {
            public XElement Xml;
            public Control Control;
            public List<Item> Buttons = new List<Item>();
            public bool Shown = true;
            public bool Large { get { return (string)Xml.Attribute("size") == "large"; } }
        }

        private readonly object callbacks;
        private readonly XElement customUI;
        private readonly Func<object> window;
        private readonly Action afterClick;
        private readonly List<Item> items = new List<Item>(), groups = new List<Item>();
        private readonly ToolTip tips = new ToolTip { ShowAlways = true };

        public Ribbon(object callbacks, string xml, Func<object> window, Action afterClick)
        {
            this.callbacks = callbacks;
            this.window = window;
            this.afterClick = afterClick;
            customUI = XElement.Parse(xml);
            Dock = DockStyle.Top;
            Height = TOP + 3 * ROW + 40;
            foreach (XElement tab in customUI.Descendants().Where(x => x.Name.LocalName == "tab"))
            {
                TabPage page = new TabPage();
                FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
                page.Controls.Add(bar);
                TabPages.Add(page);
                items.Add(new Item { Xml = tab, Control = page });
                foreach (XElement groupXml in tab.Elements().Where(x => x.Name.LocalName == "group"))
                {
                    Item group = new Item { Xml = groupXml, Control = new GroupBox() };
                    group.Buttons = groupXml.Elements().Where(x => x.Name.LocalName == "button" || x.Name.LocalName == "toggleButton").Select(NewButton).ToList();
                    group.Control.Controls.AddRange(group.Buttons.Select(b => b.Control).ToArray());
                    bar.Controls.Add(group.Control);
                    groups.Add(group);
                    items.Add(group);
                    items.AddRange(group.Buttons);
                }
            }
        }

        /// <summary>
        /// A toggle button is a check box drawn as a button; a click asks onAction (with the new state).
        /// </summary>
        private Item NewButton(XElement xml)
        {
            Item item = new Item { Xml = xml };
            ButtonBase button = xml.Name.LocalName == "toggleButton" ? new CheckBox { Appearance = System.Windows.Forms.Appearance.Button, AutoCheck = false } : (ButtonBase)new Button();
            button.TextImageRelation = item.Large ? TextImageRelation.ImageAboveText : TextImageRelation.ImageBeforeText;
            button.TextAlign = item.Large ? ContentAlignment.BottomCenter : ContentAlignment.MiddleLeft;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.Click += (s, e) =>
            {
                CheckBox toggle = button as CheckBox;
                Call((string)xml.Attribute("onAction"), toggle == null ? new object[] { Control(item) } : new object[] { Control(item), !toggle.Checked });
                afterClick();
            };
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

        public new void Invalidate()
        {
            OnUIThread(() => Refresh(items));
        }

        public void InvalidateControl(string ControlID)
        {
            OnUIThread(() => Refresh(items.Where(i => (string)i.Xml.Attribute("id") == ControlID)));
        }

        private void OnUIThread(Action action)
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
        /// Asks the callbacks again for label, states, image and tip; then lays the groups out.
        /// </summary>
        private void Refresh(IEnumerable<Item> which)
        {
            foreach (Item item in which.ToList())
            {
                item.Control.Text = Ask(item, "getLabel", "label") as string ?? (string)item.Xml.Attribute("id");
                ButtonBase button = item.Control as ButtonBase;
                if (button != null)
                {
                    button.Enabled = Flag(item, "getEnabled", "enabled", true);
                    item.Shown = Flag(item, "getVisible", "visible", true);
                    CheckBox toggle = button as CheckBox;
                    if (toggle != null)
                    {
                        toggle.Checked = Flag(item, "getPressed", null, false);
                        toggle.BackColor = toggle.Checked ? SystemColors.ControlDark : SystemColors.Control;
                    }
                    Image image = Ask(item, "getImage", null) as Image;
                    button.Image = image == null ? null : new Bitmap(image, item.Large ? 32 : 16, item.Large ? 32 : 16);
                    string tip = Ask(item, "getScreentip", "screentip") as string, super = Ask(item, "getSupertip", "supertip") as string;
                    tips.SetToolTip(button, string.IsNullOrEmpty(super) ? tip : tip + "\n" + super);
                }
            }
            groups.ForEach(LayOut);
        }

        /// <summary>
        /// Large buttons take a column each, the others stack three to a column; hidden ones go.
        /// </summary>
        private void LayOut(Item group)
        {
            int x = 4, slot = 0, column = 0;
            foreach (Item item in group.Buttons)
            {
                Control c = item.Control;
                c.Visible = item.Shown;
                if (!item.Shown)
                {
                    continue;
                }
                if (item.Large || slot == 3)
                {
                    x += column;
                    slot = column = 0;
                }
                if (item.Large)
                {
                    int width = Math.Max(64, c.Text.Split(' ').Max(w => TextRenderer.MeasureText(w, c.Font).Width) + 12);
                    c.SetBounds(x, TOP, width, 3 * ROW);
                    x += width;
                    continue;
                }
                int small = TextRenderer.MeasureText(c.Text, c.Font).Width + (((ButtonBase)c).Image != null ? 24 : 12);
                c.SetBounds(x, TOP + slot++ * ROW, small, ROW);
                column = Math.Max(column, small);
            }
            int label = TextRenderer.MeasureText(group.Control.Text, group.Control.Font).Width + 16;
            group.Control.Size = new Size(Math.Max(x + column + 4, label), TOP + 3 * ROW + 6);
        }

        private RibbonControl Control(Item item)
        {
            return new RibbonControl { Id = (string)item.Xml.Attribute("id"), Tag = (string)item.Xml.Attribute("tag"), Context = window() };
        }

        /// <summary>
        /// The answer of the callback named by the getter attribute, else the fixed attribute.
        /// </summary>
        private object Ask(Item item, string getter, string attribute)
        {
            string name = (string)item.Xml.Attribute(getter);
            return name != null ? Call(name, Control(item)) : attribute == null ? null : (string)item.Xml.Attribute(attribute);
        }

        private bool Flag(Item item, string getter, string attribute, bool otherwise)
        {
            object value = Ask(item, getter, attribute);
            return value is string ? (string)value == "true" || (string)value == "1" : value is bool ? (bool)value : otherwise;
        }

        /// <summary>
        /// Calls a callback of the add-in by name; like Office, a failing callback gives nothing.
        /// </summary>
        private object Call(string name, params object[] args)
        {
            Type[] types = args.Select(a => a is IRibbonControl ? typeof(IRibbonControl) : a is IRibbonUI ? typeof(IRibbonUI) : a.GetType()).ToArray();
            MethodInfo method = name == null ? null : callbacks.GetType().GetMethod(name, types);
            if (name != null && method == null)
            {
                Console.Error.WriteLine("Ribbon: no callback " + name);
            }
            try
            {
                return method == null ? null : method.Invoke(callbacks, args);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine("Ribbon: callback " + name + " failed: " + e.InnerException);
                return null;
            }
        }
    }
}
