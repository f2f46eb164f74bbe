// The host example that plays PowerPoint for the add-in (ClientPowerPoint) on the stand-ins: the
// window and the start. It makes the stand-in's Application, loads the add-in in the VSTO loader's order, shows
// the add-in's ribbon, its task pane, the active presentation's slides and the current slide's
// shapes, offers PowerPoint's New / Open / Save / Save As / Close, a new slide and deleting the
// chosen shape, pumps the WPF dispatcher for the add-in's Core.Dispatch and shuts the add-in down
// at exit. The add-in's own work is not here.
// Usage: PowerPointHost.exe [presentation.pptx]
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Threading;
using ClientPowerPoint;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace BELLERO.Examples.PowerPointHost
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.Run(new HostForm(args.Length > 0 ? args[0] : null));
        }
    }

    internal class HostForm : Form
    {
        private const string TITLE = "PowerPoint (host example)";
        private const string FILTER = "PowerPoint presentation (*.pptx)|*.pptx";

        private readonly string startFile;
        private readonly Panel body = new Panel { Dock = DockStyle.Fill };
        private readonly MenuStrip menu = new MenuStrip();
        private readonly Timer pump = new Timer { Interval = 20 };
        private readonly Timer refresh = new Timer { Interval = 1000 };
        private PowerPoint.Application app;
        private ThisAddIn addin;
        private Ribbon ribbon;
        private SlideView slides;

        public HostForm(string startFile)
        {
            this.startFile = startFile;
            Text = TITLE;
            Size = new Size(1200, 760);
            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("New", null, (s, e) => Run(New));
            file.DropDownItems.Add("Open...", null, (s, e) => Open());
            file.DropDownItems.Add("Save", null, (s, e) => Run(() => Save(Active(), false)));
            file.DropDownItems.Add("Save As...", null, (s, e) => Run(() => Save(Active(), true)));
            // PowerPoint asks about unsaved changes after PresentationBeforeClose; this add-in asks
            // there itself (and marks the presentation saved), so the stand-in's Close asks nothing.
            file.DropDownItems.Add("Close", null, (s, e) => Run(() => Active()?.Close()));
            file.DropDownItems.Add("Exit", null, (s, e) => Close());
            ToolStripMenuItem slide = new ToolStripMenuItem("Slide");
            slide.DropDownItems.Add("New Slide", null, (s, e) => Run(NewSlide));
            slide.DropDownItems.Add("Delete Shape", null, (s, e) => Run(() => slides.Selected?.Delete()));
            menu.Items.AddRange(new ToolStripItem[] { file, slide });
            MainMenuStrip = menu;
        }

        /// <summary>
        /// The start, as the VSTO loader runs it: the add-in is made with the application, gives its
        /// ribbon, is started on this (the dispatcher's) thread; the first presentation follows
        /// (OnShown).
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            app = new PowerPoint.Application();
            CustomTaskPane.Created += TaskPaneCreated;
            addin = new ThisAddIn(app);
            RibbonUI callbacks = (RibbonUI)addin.CreateRibbonExtensibilityObject();
            ribbon = new Ribbon(callbacks, callbacks.GetCustomUI("Microsoft.PowerPoint.Presentation"), Window, Redraw);
            slides = new SlideView(Run);
            body.Controls.Add(slides);
            slides.SplitterDistance = 160;
            Controls.Add(body);
            Controls.Add(ribbon);
            Controls.Add(menu);
            ribbon.Load();
            pump.Tick += (s, a) => PumpDispatcher();
            pump.Start();
            addin.Startup();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Run(() =>
            {
                if (startFile != null)
                {
                    app.Presentations.Open(Path.GetFullPath(startFile));
                }
                else
                {
                    New();
                }
            });
            ribbon.Invalidate();
            refresh.Tick += (s, a) => Redraw();
            refresh.Start();
        }

        /// <summary>
        /// Runs the queued dispatcher operations (the add-in's Core.Dispatch from its threads).
        /// </summary>
        private static void PumpDispatcher()
        {
            try
            {
                DispatcherFrame frame = new DispatcherFrame();
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
                Dispatcher.PushFrame(frame);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Dispatcher: " + e);
            }
        }

        /// <summary>
        /// A pane of the add-in: docked at the right of the slides with its width while visible.
        /// </summary>
        private void TaskPaneCreated(object sender, EventArgs e)
        {
            CustomTaskPane pane = (CustomTaskPane)sender;
            Panel holder = new Panel { Dock = DockStyle.Right, Visible = false };
            pane.Control.Dock = DockStyle.Fill;
            holder.Controls.Add(pane.Control);
            holder.Controls.Add(new Label { Text = pane.Title, Dock = DockStyle.Top, BackColor = SystemColors.ControlDark, ForeColor = Color.White });
            body.Controls.Add(holder);
            pane.VisibleChanged += (s, a) =>
            {
                holder.Width = pane.Width;
                holder.Visible = pane.Visible;
            };
            // The control belongs to the add-in: only the holder goes.
            pane.Disposed += (s, a) => body.Controls.Remove(holder);
        }

        /// <summary>
        /// A user's action on the stand-in; its error is shown as PowerPoint shows one. Then a redraw.
        /// </summary>
        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                MessageBox.Show(this, e.Message, TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            Redraw();
        }

        private void Redraw()
        {
            try
            {
                PowerPoint.Presentation pres = Active();
                Text = pres == null ? TITLE : pres.Name + " - " + TITLE;
                slides.Show(pres);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Redraw: " + e);
            }
        }

        private PowerPoint.Presentation Active()
        {
            return app.Presentations.Count == 0 ? null : app.ActivePresentation;
        }

        private object Window()
        {
            try
            {
                return app.ActiveWindow;
            }
            catch (COMException)
            {
                return null;
            }
        }

        /// <summary>
        /// A new presentation as PowerPoint makes one: a title slide, nothing to save yet.
        /// </summary>
        private void New()
        {
            PowerPoint.Presentation pres = app.Presentations.Add();
            pres.Slides.Add(1, PowerPoint.PpSlideLayout.ppLayoutTitle);
            pres.Saved = MsoTriState.msoTrue;
        }

        /// <summary>
        /// A blank slide after the one shown, which the window then shows.
        /// </summary>
        private void NewSlide()
        {
            PowerPoint.Presentation pres = Active();
            if (pres != null)
            {
                int index = pres.Slides.Count == 0 ? 1 : (int)pres.Windows(1).View.Slide.SlideIndex + 1;
                pres.Slides.Add(index, PowerPoint.PpSlideLayout.ppLayoutBlank);
                pres.Windows(1).View.GotoSlide(index);
            }
        }

        private void Open()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = FILTER })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    Run(() => app.Presentations.Open(dialog.FileName));
                }
            }
        }

        /// <summary>
        /// Save; Save As (asking for the file) when asked for or for a presentation never saved.
        /// </summary>
        private void Save(PowerPoint.Presentation pres, bool saveAs)
        {
            if (pres != null && !saveAs && pres.Path != "")
            {
                pres.Save();
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = FILTER, FileName = pres == null ? "" : pres.Name })
            {
                if (pres != null && dialog.ShowDialog(this) == DialogResult.OK)
                {
                    pres.SaveAs(dialog.FileName);
                }
            }
        }

        /// <summary>
        /// PowerPoint's exit: every presentation closes (PresentationBeforeClose may keep one open),
        /// then the add-in shuts down.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (app == null)
            {
                return;
            }
            while (app.Presentations.Count > 0)
            {
                int before = app.Presentations.Count;
                Run(() => app.ActivePresentation.Close());
                if (app.Presentations.Count == before)
                {
                    e.Cancel = true;
                    return;
                }
            }
            refresh.Stop();
            addin.Shutdown();
            pump.Stop();
            CustomTaskPane.Created -= TaskPaneCreated;
        }
    }
}
