// The host example that plays Excel for the add-in on the stand-ins: the window and the start.
// It makes the stand-in's Application, loads the add-in in the VSTO loader's order, shows the
// add-in's ribbon, its task pane and the active workbook's sheets, offers Excel's New / Open /
// Save / Save As / Close / Undo and the workbook switcher, pumps the WPF dispatcher for the
// add-in's Core.Dispatch and shuts the add-in down at exit. The add-in's own work is not here.
// Usage: ExcelHost.exe [workbook.xlsx]
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using BELLERO.ClientVSTO;
using Microsoft.Office.Tools;
using Excel = Microsoft.Office.Interop.Excel;

namespace BELLERO.Examples.ExcelHost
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
        private const string TITLE = "Excel (host example)";
        private const string FILTER = "Excel workbook (*.xlsx)|*.xlsx";

        private readonly string startFile;
        private readonly Panel body = new Panel { Dock = DockStyle.Fill };
        private readonly MenuStrip menu = new MenuStrip();
        private readonly ToolStripMenuItem undoItem = new ToolStripMenuItem("Undo") { ShortcutKeys = Keys.Control | Keys.Z };
        private readonly ToolStripMenuItem windowMenu = new ToolStripMenuItem("Window") { Visible = false };
        private readonly Timer pump = new Timer { Interval = 20 };
        private readonly Timer refresh = new Timer { Interval = 1000 };
        private Excel.Application app;
        private Addin addin;
        private Ribbon ribbon;
        private SheetTabs sheets;

        public HostForm(string startFile)
        {
            this.startFile = startFile;
            Text = TITLE;
            Size = new Size(1360, 860);
            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("New", null, (s, e) => Run(() => app.Workbooks.Add()));
            file.DropDownItems.Add("Open...", null, (s, e) => Open());
            file.DropDownItems.Add("Save", null, (s, e) => Run(() => Save(app.ActiveWorkbook, false)));
            file.DropDownItems.Add("Save As...", null, (s, e) => Run(() => Save(app.ActiveWorkbook, true)));
            // Excel asks about unsaved changes after WorkbookBeforeClose; this add-in asks there
            // itself (and marks the workbook saved), so the stand-in's Close asks nothing.
            file.DropDownItems.Add("Close", null, (s, e) => Run(() => app.ActiveWorkbook?.Close()));
            file.DropDownItems.Add("Exit", null, (s, e) => Close());
            undoItem.Click += (s, e) => Run(app.Undo);
            ToolStripMenuItem edit = new ToolStripMenuItem("Edit");
            edit.DropDownItems.Add(undoItem);
            windowMenu.DropDownOpening += (s, e) => FillWindowMenu();
            windowMenu.DropDownItems.Add("-");
            menu.Items.AddRange(new ToolStripItem[] { file, edit, windowMenu });
            MainMenuStrip = menu;
        }

        /// <summary>
        /// The start, as the VSTO loader runs it: the add-in is made with the application, gives its
        /// ribbon, is started on this (the dispatcher's) thread; the first workbook follows (OnShown).
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            app = new Excel.Application();
            CustomTaskPane.Created += TaskPaneCreated;
            addin = new Addin(app);
            RibbonUI callbacks = (RibbonUI)addin.CreateRibbonExtensibilityObject();
            ribbon = new Ribbon(callbacks, callbacks.GetCustomUI("Microsoft.Excel.Workbook"), () => app.ActiveWindow, Redraw);
            sheets = new SheetTabs(app, Run);
            body.Controls.Add(sheets);
            Controls.Add(body);
            Controls.Add(ribbon);
            Controls.Add(menu);
            ribbon.Load();
            pump.Tick += (s, a) => PumpDispatcher();
            pump.Start();
            addin.Startup();
            refresh.Tick += (s, a) => Redraw();
        }

        /// <summary>
        /// The first workbook, once the window is up (the add-in may greet the user then).
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Run(() =>
            {
                if (startFile != null)
                {
                    app.Workbooks.Open(Path.GetFullPath(startFile));
                }
                else
                {
                    app.Workbooks.Add();
                }
            });
            ribbon.Invalidate();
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
        /// A pane of the add-in: docked at the right of the sheets with its width while visible.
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
        /// A user's action on the stand-in; its error is shown as Excel shows one. Then a redraw.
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

        /// <summary>
        /// Draws the stand-in's state: the title, the sheets, the undo entry, the switcher.
        /// </summary>
        private void Redraw()
        {
            try
            {
                Excel.Workbook wb = app.ActiveWorkbook;
                Text = wb == null ? TITLE : wb.Name + " - " + TITLE;
                sheets.Show(wb);
                undoItem.Enabled = app.UndoList.Count > 0;
                undoItem.Text = app.UndoList.Count > 0 ? "Undo " + app.UndoList[0] : "Undo";
                windowMenu.Visible = app.Workbooks.Count > 1;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Redraw: " + e);
            }
        }

        private void FillWindowMenu()
        {
            windowMenu.DropDownItems.Clear();
            foreach (Excel.Workbook wb in app.Workbooks)
            {
                Excel.Workbook target = wb;
                ToolStripMenuItem item = new ToolStripMenuItem(wb.Name, null, (s, e) => Run(target.Activate));
                item.Checked = wb == app.ActiveWorkbook;
                windowMenu.DropDownItems.Add(item);
            }
        }

        private void Open()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = FILTER })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    Run(() => app.Workbooks.Open(dialog.FileName));
                }
            }
        }

        /// <summary>
        /// Save; Save As (asking for the file) when asked for or for a workbook never saved.
        /// </summary>
        private void Save(Excel.Workbook wb, bool saveAs)
        {
            if (wb != null && !saveAs && wb.Path != "")
            {
                wb.Save();
            }
            else if (wb != null)
            {
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = FILTER, FileName = wb.Name })
                {
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                    {
                        wb.SaveAs(dialog.FileName);
                    }
                }
            }
        }

        /// <summary>
        /// Excel's exit: every workbook closes (WorkbookBeforeClose may keep one open), then the
        /// add-in shuts down.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (addin == null)
            {
                return;
            }
            foreach (Excel.Workbook wb in app.Workbooks)
            {
                Run(() => wb.Close());
                if (app.Workbooks.Cast<Excel.Workbook>().Contains(wb))
                {
                    break;
                }
            }
            if (app.Workbooks.Count > 0)
            {
                e.Cancel = true;
                return;
            }
            refresh.Stop();
            addin.Shutdown();
            addin = null;
            pump.Stop();
            CustomTaskPane.Created -= TaskPaneCreated;
        }
    }
}
