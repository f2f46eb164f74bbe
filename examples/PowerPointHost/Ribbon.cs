// The host example that plays PowerPoint for the add-in on the stand-ins: the ribbon. It draws the
// add-in's own customUI XML (tabs, groups, buttons, toggle buttons) as buttons, asks the callbacks
// that the XML names (by reflection on the add-in's ribbon object, as Office does) for labels,
// states, images and tips, calls onAction on a click, and is the IRibbonUI the add-in gets in its
// onLoad callback: Invalidate asks the callbacks again.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace BELLERO.Examples.PowerPointHost
{
    /// <summary>
    /// The control a callback is asked about: the id and tag of the XML, the active window.
    /// </summary>
    internal class RibbonControl : IRibbonControl
    {
        public string Id { get; set; }

        public string Tag { get; set; }

        public object Context { get; set; }
    }

    internal class Ribbon : TabControl, IRibbonUI
    {
        private readonly object callbacks;
        private readonly XElement customUI;
        private readonly Func<object> context;
        private readonly Action afterAction;
        private readonly Dictionary<Control, XElement> items = new Dictionary<Control, XElement>();
        private readonly ToolTip tips = new ToolTip();

        /// <summary>
        /// A tab page per tab, a box per group, a button per button or toggle button (named by its
        /// XML id); afterAction runs after every click.
        /// </summary>
        public Ribbon(object callbacks, string xml, Func<object> context, Action afterAction)
        {
            this.callbacks = callbacks;
            this.context = context;
            this.afterAction = afterAction;
            customUI = XElement.Parse(xml);
            Dock = DockStyle.Top;
            Height = 118;
            foreach (XElement tab in customUI.Descendants().Where(x => x.Name.LocalName == "tab"))
            {
                TabPage page = new TabPage();
                FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
                page.Controls.Add(bar);
                TabPages.Add(page);
                items.Add(page, tab);
                foreach (XElement group in tab.Elements().Where(x => x.Name.LocalName == "group"))
                {
                    GroupBox box = new GroupBox { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, Location = new Point(4, 16), WrapContents = false };
                    box.Controls.Add(row);
                    bar.Controls.Add(box);
                    items.Add(box, group);
                    foreach (XElement x in group.Elements().Where(e => e.Name.LocalName == "button" || e.Name.LocalName == "toggleButton"))
                    {
                        ButtonBase button = x.Name.LocalName == "toggleButton"
                            ? (ButtonBase)new CheckBox { Appearance = System.Windows.Forms.Appearance.Button, AutoCheck = false, FlatStyle = FlatStyle.Flat }
                            : new Button();
                        button.FlatAppearance.CheckedBackColor = SystemColors.ControlDark;
                        button.Name = (string)x.Attribute("id");
                        button.AutoSize = true;
                        button.MinimumSize = new Size(64, 60);
                        button.TextImageRelation = TextImageRelation.ImageAboveText;
                        button.Click += (s, e) => Click(button, x);
                        row.Controls.Add(button);
                        items.Add(button, x);
                    }
                }
            }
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
        private void Click(ButtonBase button, XElement x)
        {
            CheckBox toggle = button as CheckBox;
            if (toggle != null)
            {
                Call((string)x.Attribute("onAction"), Control(x), !toggle.Checked);
            }
            else
            {
                Call((string)x.Attribute("onAction"), Control(x));
            }
            afterAction();
        }

        public new void Invalidate()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(AskAgain));
            }
            else
            {
                AskAgain();
            }
        }

        public void InvalidateControl(string ControlID)
        {
            Invalidate();
        }

        /// <summary>
        /// Asks the callbacks again for every control's label, states, image and tip.
        /// </summary>
        private void AskAgain()
        {
            foreach (KeyValuePair<Control, XElement> item in items)
            {
                XElement x = item.Value;
                item.Key.Text = Ask(x, "getLabel", "label") as string ?? (string)x.Attribute("id");
                ButtonBase button = item.Key as ButtonBase;
                if (button == null)
                {
                    continue;
                }
                button.Enabled = Flag(x, "getEnabled", "enabled", true);
                button.Visible = Flag(x, "getVisible", "visible", true);
                if (button is CheckBox)
                {
                    ((CheckBox)button).Checked = Flag(x, "getPressed", null, false);
                }
                Image image = Ask(x, "getImage", null) as Image;
                button.Image = image == null ? null : new Bitmap(image, 32, 32);
                tips.SetToolTip(button, Ask(x, "getScreentip", "screentip") + "\n" + Ask(x, "getSupertip", "supertip"));
            }
        }

        private RibbonControl Control(XElement x)
        {
            return new RibbonControl { Id = (string)x.Attribute("id"), Tag = (string)x.Attribute("tag"), Context = context() };
        }

        /// <summary>
        /// The callback named by the attribute getter, else the fixed attribute's text.
        /// </summary>
        private object Ask(XElement x, string getter, string attribute)
        {
            string name = (string)x.Attribute(getter);
            if (name != null)
            {
                return Call(name, Control(x));
            }
            return attribute == null ? null : (string)x.Attribute(attribute);
        }

        private bool Flag(XElement x, string getter, string attribute, bool otherwise)
        {
            object value = Ask(x, getter, attribute);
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
            Type[] types = args.Select(a => a is IRibbonControl ? typeof(IRibbonControl) : a is IRibbonUI ? typeof(IRibbonUI) : a.GetType()).ToArray();
            MethodInfo method = callbacks.GetType().GetMethod(name, types);
            if (method == null)
            {
                Console.Error.WriteLine("Ribbon: no callback " + name);
                return null;
            }
            try
            {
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
