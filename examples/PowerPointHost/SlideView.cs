// The host example that plays PowerPoint for the add-in on the stand-ins: the active
// presentation's slides (a list) and the current slide's shapes, a table shape drawn as a grid of
// its cell texts in their fill colours. Choosing a slide (View.GotoSlide) or a shape (Shape.Select)
// goes to the stand-in, which raises the events PowerPoint would; the drawing is read back from it.
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace BELLERO.Examples.PowerPointHost
{
    internal class SlideView : SplitContainer
    {
        private readonly ListBox slides = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly FlowLayoutPanel shapes = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        private readonly Action<Action> run;
        private string drawn;
        private bool syncing;

        /// <summary>
        /// The shape last chosen on the shown slide (null when none).
        /// </summary>
        public PowerPoint.Shape Selected { get; private set; }

        /// <summary>
        /// run does a user's action on the stand-in (showing its error) and redraws.
        /// </summary>
        public SlideView(Action<Action> run)
        {
            this.run = run;
            Dock = DockStyle.Fill;
            FixedPanel = FixedPanel.Panel1;
            Panel1.Controls.Add(slides);
            Panel2.Controls.Add(shapes);
            shapes.BackColor = Color.White;
            slides.SelectedIndexChanged += (s, e) =>
            {
                PowerPoint.Presentation pres = slides.Tag as PowerPoint.Presentation;
                if (!syncing && pres != null && slides.SelectedIndex >= 0)
                {
                    run(() => pres.Windows(1).View.GotoSlide(slides.SelectedIndex + 1));
                }
            };
        }

        /// <summary>
        /// Shows the slides of pres (none when null) and the shapes of the slide its window shows;
        /// draws again only what changed.
        /// </summary>
        public void Show(PowerPoint.Presentation pres)
        {
            PowerPoint.Slide current = null;
            StringBuilder state = new StringBuilder(pres == null ? "" : pres.FullName);
            PowerPoint.Shape chosen = Selected;
            Selected = null;
            if (pres != null && pres.Slides.Count > 0)
            {
                current = pres.Windows(1).View.Slide;
                foreach (PowerPoint.Slide slide in pres.Slides)
                {
                    state.Append('\n').Append(slide.Name).Append(slide == current ? " *" : "");
                }
                foreach (PowerPoint.Shape shape in current.Shapes)
                {
                    Selected = shape == chosen ? shape : Selected;
                    // A shape drawn again under its name is another shape.
                    state.Append('\n').Append(shape.Name).Append(RuntimeHelpers.GetHashCode(shape)).Append(shape == Selected ? " *" : "");
                    if (shape.HasTable == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        foreach (PowerPoint.Cell cell in Cells(shape.Table))
                        {
                            state.Append('|').Append(cell.Shape.TextFrame.TextRange.Text).Append(cell.Shape.Fill.ForeColor.RGB);
                        }
                    }
                }
            }
            if (state.ToString() == drawn)
            {
                return;
            }
            drawn = state.ToString();
            syncing = true;
            slides.Tag = pres;
            slides.Items.Clear();
            if (current != null)
            {
                slides.Items.AddRange(pres.Slides.Cast<PowerPoint.Slide>().Select(s => (object)(s.SlideIndex + "  " + s.Name)).ToArray());
                slides.SelectedIndex = current.SlideIndex - 1;
            }
            syncing = false;
            shapes.SuspendLayout();
            shapes.Controls.Clear();
            if (current != null)
            {
                foreach (PowerPoint.Shape shape in current.Shapes)
                {
                    shapes.Controls.Add(Draw(shape));
                }
            }
            shapes.ResumeLayout();
        }

        private static PowerPoint.Cell[] Cells(PowerPoint.Table table)
        {
            return Enumerable.Range(1, table.Rows.Count).SelectMany(r => Enumerable.Range(1, table.Columns.Count).Select(c => table.Cell(r, c))).ToArray();
        }

        /// <summary>
        /// A shape: its name over a grid of its table's cells; a click chooses it.
        /// </summary>
        private Control Draw(PowerPoint.Shape shape)
        {
            GroupBox box = new GroupBox { Text = shape.Name, Size = new Size(240, 40) };
            box.BackColor = shape == Selected ? Color.LightSkyBlue : Color.White;
            EventHandler choose = (s, e) => run(() =>
            {
                Selected = shape;
                shape.Select();
            });
            box.Click += choose;
            if (shape.HasTable != Microsoft.Office.Core.MsoTriState.msoTrue)
            {
                return box;
            }
            PowerPoint.Table table = shape.Table;
            DataGridView grid = new DataGridView
            {
                ReadOnly = true, AllowUserToAddRows = false, ColumnHeadersVisible = false, RowHeadersVisible = false,
                ColumnCount = table.Columns.Count, Location = new Point(6, 18), ScrollBars = ScrollBars.None, BackgroundColor = Color.White
            };
            grid.DefaultCellStyle.SelectionBackColor = grid.DefaultCellStyle.BackColor;
            grid.DefaultCellStyle.SelectionForeColor = grid.DefaultCellStyle.ForeColor;
            for (int r = 1; r <= table.Rows.Count; r++)
            {
                grid.Rows.Add(Enumerable.Range(1, table.Columns.Count).Select(c => (object)table.Cell(r, c).Shape.TextFrame.TextRange.Text).ToArray());
                for (int c = 1; c <= table.Columns.Count; c++)
                {
                    PowerPoint.Shape cell = table.Cell(r, c).Shape;
                    grid.Columns[c - 1].Width = Math.Max(grid.Columns[c - 1].Width, TextRenderer.MeasureText(cell.TextFrame.TextRange.Text, grid.Font).Width + 12);
                    if (cell.Fill.ForeColor.RGB >= 0)
                    {
                        DataGridViewCellStyle style = grid.Rows[r - 1].Cells[c - 1].Style;
                        style.BackColor = style.SelectionBackColor = ColorTranslator.FromOle(cell.Fill.ForeColor.RGB);
                    }
                }
            }
            grid.CellClick += (s, e) => choose(s, e);
            grid.Size = new Size(grid.Columns.Cast<DataGridViewColumn>().Sum(c => c.Width) + 3, table.Rows.Count * grid.RowTemplate.Height + 3);
            box.Controls.Add(grid);
            box.Size = new Size(Math.Max(TextRenderer.MeasureText(box.Text, box.Font).Width + 16, grid.Width + 12), grid.Height + 26);
            return box;
        }
    }
}
