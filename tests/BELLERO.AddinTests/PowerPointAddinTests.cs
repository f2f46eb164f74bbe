/*
 * Signs a user in over the background program's named pipe, then builds a PowerPoint application,
 * the add-in, its ribbon and a one-slide presentation on the host, and runs each test against that
 * setup. All COM and form work goes through Host.Run, and the helpers read slides, objects, table
 * cells and the task pane back the same way. The xUnit collection gives every test in
 * PowerPointAddinTests the same fixture instance. The tests also rely on state left by earlier
 * ones, such as the object imported in PreviewsAndImportsAViewIntoTheCurrentSlide, so their order
 * matters. Dispose hands the host back through Release with the add-in's Shutdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BELLERO.Client.Common;
using ClientPowerPoint;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Xunit;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace BELLERO.AddinTests
{
    /// <summary>
    /// The PowerPoint add-in on its stand-in, started as the host example starts it, with a new
    /// presentation. It has no sign-in of its own: alice signs in on its pipe first.
    /// </summary>
    public class PowerPointAddin : IDisposable
    {
        /// <summary>
        /// Taken from AddinHost.Acquire and given back by AddinHost.Release in Dispose; every call
        /// into PowerPoint or a form below goes through its Run.
        /// </summary>
        public readonly AddinHost Host = AddinHost.Acquire();
        public PowerPoint.Application App;
        public ThisAddIn Addin;
        public RibbonUI Ribbon;
        public string RibbonXml;

        public PowerPointAddin()
        {
            // The pipe name is the current user name plus a fixed suffix. Connect waits up to
            // 30000 ms and throws if no server listens, which fails the fixture and every test in
            // the collection.
            using (var pipe = new NamedPipeClientStream(".", Environment.UserName + "-PPT2Notify", PipeDirection.InOut))
            {
                pipe.Connect(30000);
                // The credentials are serialized to a JSON string that becomes a field of
                // ClientLoginRequest, and the whole request is serialized again as one line, so
                // the credentials end up doubly encoded.
                string login = JsonConvert.SerializeObject(new { serverIPAdressTextBox = "127.0.0.1", serverPort = Host.Port, useHttps = false, userName = "alice@example.com", password = "alice-password" });
                // AutoFlush sends the line at once; without it the reply read on the next line
                // could wait on unsent data.
                new StreamWriter(pipe) { AutoFlush = true }.WriteLine(JsonConvert.SerializeObject(new ClientLoginRequest(SSSGetType.LOGIN, login)));
                Assert.Equal("1", new StreamReader(pipe).ReadLine());
            }
            // The ribbon XML and Ribbon_Load come before Startup. The title slide added last gives
            // ActiveWindow a current slide for the Slide property.
            Host.Run(() =>
            {
                App = new PowerPoint.Application();
                Addin = new ThisAddIn(App);
                Ribbon = (RibbonUI)Addin.CreateRibbonExtensibilityObject();
                RibbonXml = Ribbon.GetCustomUI("Microsoft.PowerPoint.Presentation");
                Ribbon.Ribbon_Load(new LoadedRibbon());
                Addin.Startup();
                App.Presentations.Add().Slides.Add(1, PowerPoint.PpSlideLayout.ppLayoutTitle);
            });
        }

        /// <summary>
        /// Reads the active window's current slide each time, so after a presentation is reopened
        /// it returns the reopened slide.
        /// </summary>
        public PowerPoint.Slide Slide => Host.Run(() => (PowerPoint.Slide)App.ActiveWindow.View.Slide);

        /// <summary>
        /// ToList runs inside Run, so the add-in's object list is enumerated on the host.
        /// </summary>
        public List<SSSObj> Objects => Host.Run(() => SSSObj.GetObjListInternal().ToList());

        /// <summary>The cells of an object's table shape, "a,b;c,d" (null without the shape).</summary>
        public string Table(SSSObj obj) => Host.Run(() =>
        {
            // Finds the shape by namePPT on the object's own slide. PowerPoint rows and columns
            // are 1-based, so a 3×2 table gives "Region,Q1;North,10;South,30".
            PowerPoint.Shape shape = ((PowerPoint.Slide)obj.ws).Shapes.Cast<PowerPoint.Shape>().FirstOrDefault(s => s.Name == obj.namePPT);
            PowerPoint.Table t = shape?.Table;
            return t == null ? null : string.Join(";", Enumerable.Range(1, t.Rows.Count).Select(r =>
                string.Join(",", Enumerable.Range(1, t.Columns.Count).Select(c => t.Cell(r, c).Shape.TextFrame.TextRange.Text))));
        });

        /// <summary>
        /// Flattens the tree one level deep: each top-level node's text, followed by its children
        /// as "text [imagekey]", e.g. "Presentation1", "Quarterly sales [synced]".
        /// </summary>
        public List<string> TaskPane() => Host.Run(() => AddinHost.Field<TreeView>(ThisAddIn.myUserControl, "syncTreeView").Nodes.Cast<TreeNode>()
            .SelectMany(p => new[] { p.Text }.Concat(p.Nodes.Cast<TreeNode>().Select(n => n.Text + " [" + n.ImageKey + "]"))).ToList());

        /// <summary>The ribbon's Import: the user acts on the list form.</summary>
        public void Import(Action<ListForm> act)
        {
            // The answer is registered before the click so that it is in place when the ribbon
            // shows the list form. If the action did not close or dispose the form, it is closed
            // here.
            Host.Answers["ListForm"] = f =>
            {
                act((ListForm)f);
                if (!f.IsDisposed)
                    f.Close();
            };
            Host.Run(() => Ribbon.OnAction(new RibbonControl("btnImport")));
        }

        public static void Call(object target, string method, object args)
        {
            // Calls a non-public instance method with one argument by reflection, to raise grid
            // events such as OnColumnHeaderMouseClick that have no public trigger. A missing name
            // makes GetMethod return null and the call throw.
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new[] { args });
        }

        /// <summary>
        /// The description cell of every grid row, in displayed order, so index 0 is the top row.
        /// </summary>
        public static List<string> Descriptions(ListForm f) => f.grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["description"].Value).ToList();

        public void Dispose()
        {
            AddinHost.Release(() => Addin.Shutdown());
        }
    }

    /// <summary>
    /// Ties the "PowerPoint" collection to one shared PowerPointAddin instance.
    /// </summary>
    [CollectionDefinition("PowerPoint")]
    public class PowerPointCollection : ICollectionFixture<PowerPointAddin>
    {
    }

    [Collection("PowerPoint")]
    [TestCaseOrderer("BELLERO.AddinTests.InOrder", "BELLERO.AddinTests")]
    public class PowerPointAddinTests
    {
        /// <summary>
        /// The description that later tests use to find the imported object.
        /// </summary>
        private const string Sales = "Quarterly sales";
        private readonly PowerPointAddin ppt;
        private readonly AddinHost host;

        public PowerPointAddinTests(PowerPointAddin ppt)
        {
            this.ppt = ppt;
            host = ppt.Host;
        }

        /// <summary>
        /// Null when no object has this description, which the deletion test checks.
        /// </summary>
        private SSSObj Imported => ppt.Objects.FirstOrDefault(o => o.description == Sales);

        [Fact]
        public void StartsConnectedWithTheRibbonAndTaskPane()
        {
            // Polls until the add-in reports its notification connection.
            Assert.True(host.WaitFor(() => ThisAddIn.notify_status));
            Assert.Contains("id=\"btnImport\"", ppt.RibbonXml);
            Assert.NotNull(ThisAddIn.ctp);
            Assert.True(host.Run(() => ppt.Ribbon.GetEnabled(new RibbonControl("btnImport"))));
            // Only the new presentation is listed, with no objects under it yet.
            Assert.Equal(new[] { "Presentation1" }, ppt.TaskPane());
        }

        /// <summary>Pages of ten, newest first; sorting and searching restart at page one.</summary>
        [Fact]
        public void ListsTheViewsByPagesSortedAndSearched()
        {
            // Ten fillers plus Sales make eleven views, one more than a page of ten.
            for (int i = 1; i <= 10; i++)
                host.PushAsBob(null, "Filler " + i.ToString("00"), new[] { "x", "y" }, new[] { i.ToString(), "0" });
            host.PushAsBob(null, Sales, new[] { "Region", "Q1" }, new[] { "North", "10" }, new[] { "South", "30" });
            var seen = new List<string>();
            ppt.Import(f =>
            {
                // Each entry is the page label, the first description and whether Next is enabled.
                seen.Add(f.pageLabel.Text + " " + PowerPointAddin.Descriptions(f)[0] + " " + f.pageNextButton.Enabled);
                f.pageNextButton.PerformClick();
                seen.Add(f.pageLabel.Text + " " + PowerPointAddin.Descriptions(f)[0] + " " + f.pageNextButton.Enabled);
                // Row index -1 targets the description column's header.
                var header = new DataGridViewCellMouseEventArgs(f.grid.Columns["description"].Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                // Clicked once to sort by description, and clicked again to reverse that order.
                PowerPointAddin.Call(f.grid, "OnColumnHeaderMouseClick", header);
                seen.Add(f.pageLabel.Text + " " + PowerPointAddin.Descriptions(f)[0]);
                PowerPointAddin.Call(f.grid, "OnColumnHeaderMouseClick", header);
                seen.Add(f.pageLabel.Text + " " + PowerPointAddin.Descriptions(f)[0]);
                f.searchTextBox.Text = "Filler 07";
                ((Button)f.Controls.Find("searchButton", true)[0]).PerformClick();
                seen.Add(f.pageLabel.Text + " " + PowerPointAddin.Descriptions(f)[0]);
            });
            // Newest first puts Sales on top of page 1 of 11, and page 2 holds only the oldest
            // view, Filler 01, with Next disabled. The first sort returns to page one with Filler
            // 01 on top. The reverse sort puts "Quarterly" above every "Filler", and the search
            // leaves one match.
            Assert.Equal(new[] { "1-10 / 11 " + Sales + " True", "11-11 / 11 Filler 01 False", "1-10 / 11 Filler 01", "1-10 / 11 " + Sales, "1-1 / 1 Filler 07" }, seen);
        }

        /// <summary>
        /// A row's preview, then the import into the current slide: a table shape of the view's
        /// data, the object listed, kept in the slide's tags and in the task pane.
        /// </summary>
        [Fact]
        public void PreviewsAndImportsAViewIntoTheCurrentSlide()
        {
            string preview = null;
            ppt.Import(f =>
            {
                f.searchTextBox.Text = Sales;
                ((Button)f.Controls.Find("searchButton", true)[0]).PerformClick();
                f.grid.CurrentCell = f.grid.Rows[0].Cells["description"];
                // Selecting the row and raising the cell click fills preview_Sheet1 with the
                // view's data.
                PowerPointAddin.Call(f.grid, "OnCellClick", new DataGridViewCellEventArgs(f.grid.CurrentCell.ColumnIndex, 0));
                preview = string.Join(";", Enumerable.Range(0, f.preview_Sheet1.RowCount).Select(r =>
                    string.Join(",", Enumerable.Range(0, f.preview_Sheet1.ColumnCount).Select(c => f.preview_Sheet1.Cells[r, c].Value))));
                // Automatic is ticked before manualButton performs the import.
                f.AutomaticCheckBox.Checked = true;
                f.manualButton.PerformClick();
            });

            // The header row comes first, followed by the data rows.
            Assert.Equal("Region,Q1;North,10;South,30", preview);
            SSSObj obj = Imported;
            Assert.True(obj.isAutomatic);
            Assert.Same(ppt.Slide, obj.ws);
            Assert.Equal("Region,Q1;North,10;South,30", ppt.Table(obj));
            // The slide's tag names are compared with the upper-cased local key.
            Assert.Contains(obj.GetLocalKey().ToUpper(), host.Run(() => Enumerable.Range(1, obj.ws.Tags.Count).Select(i => (string)obj.ws.Tags.Name(i)).ToList()));
            Assert.Contains(Sales + " [synced]", ppt.TaskPane());
        }

        /// <summary>
        /// The owner's new version of an automatic object is drawn on the slide by the background
        /// thread, on the background program's notification.
        /// </summary>
        [Fact]
        public void RedrawsAnAutomaticObjectWhenTheOwnerPushes()
        {
            // Uses the object imported by the previous test.
            SSSObj obj = Imported;
            // Passing the existing id pushes a new version of the same view. The redraw happens on
            // a background thread, so the check polls for up to 30 seconds.
            host.PushAsBob(obj.id, Sales, new[] { "Region", "Q1" }, new[] { "North", "11" }, new[] { "South", "31" });
            Assert.True(host.WaitFor(() => ppt.Table(obj) == "Region,Q1;North,11;South,31", 30000));
        }

        /// <summary>
        /// Closed, the presentation keeps its objects in the slide tags only; reopened, the open
        /// handler reads them back onto their slide and resubscribes: the next version is drawn.
        /// </summary>
        [Fact]
        public void ReopeningReadsTheSlideTagsAndKeepsTheObject()
        {
            string file = Path.Combine(AddinHost.Home, "deck.pptx"), localId = Imported.localId;
            host.Run(() => ppt.App.ActivePresentation.SaveAs(file));
            host.Run(() => ppt.App.ActivePresentation.Close());
            // Once closed, no object stays in memory, so anything found after reopening comes from
            // the tags.
            Assert.Empty(ppt.Objects);

            host.Run(() => ppt.App.Presentations.Open(file));
            SSSObj obj = Imported;
            // The same localId shows that the object was read back from the tags rather than
            // imported again.
            Assert.Equal(localId, obj.localId);
            Assert.Same(ppt.Slide, obj.ws);
            Assert.Contains(Sales + " [synced]", ppt.TaskPane());
            host.PushAsBob(obj.id, Sales, new[] { "Region", "Q1" }, new[] { "North", "12" }, new[] { "South", "32" });
            Assert.True(host.WaitFor(() => ppt.Table(obj) == "Region,Q1;North,12;South,32", 30000));
        }

        /// <summary>
        /// An object whose shape was deleted is dropped when its presentation is opened again, and
        /// its view is unsubscribed (at the close and at the open, says the log).
        /// </summary>
        [Fact]
        public void ReopeningWithoutTheShapeUnsubscribesTheObject()
        {
            SSSObj obj = Imported;
            string file = host.Run(() => ppt.App.ActivePresentation.FullName), log = Path.Combine(Path.GetTempPath(), "spreadsheetspace_client_ppt.log");
            Func<int> unsubscribes = () =>
            {
                // FileShare.ReadWrite lets the log be read while the add-in still holds it open
                // for writing.
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd().Split('\n').Count(l => l.Contains("PerformActions(): " + SSSGetType.unsubscribeSheet));
            };
            // Two more unsubscribe lines are expected: one at the close and one at the reopen.
            int before = unsubscribes();
            host.Run(() =>
            {
                ((PowerPoint.Slide)obj.ws).Shapes[obj.namePPT].Delete();
                ppt.App.ActivePresentation.Save();
                ppt.App.ActivePresentation.Close();
                ppt.App.Presentations.Open(file);
            });

            Assert.Null(Imported);
            Assert.DoesNotContain(ppt.TaskPane(), n => n.StartsWith(Sales));
            Assert.True(host.WaitFor(() => unsubscribes() == before + 2, 30000));
        }

        /// <summary>
        /// A slide tag keeps what the object is drawn with; saving again replaces it, Remove (a
        /// mixed-case key against upper-case tag names) deletes it, and no tag is written for an
        /// object without its shape.
        /// </summary>
        [Fact]
        public void SlideTagsKeepAnObjectUntilItIsRemoved()
        {
            SSSObj obj = null;
            // Reads the slide's tags afresh each time and keeps the entries with this object's
            // localId.
            Func<List<SSSObj>> read = () => host.Run(() => SSSObj.GetWsObjList(obj.ws).Where(o => o.localId == obj.localId).ToList());
            host.Run(() =>
            {
                PowerPoint.Slide slide = ppt.Slide;
                // Copies the first object kept in the slide's tags and then moves it onto a new
                // table shape.
                obj = new SSSObj(SSSObj.GetWsObjList(slide).First());
                obj.ws = slide;
                obj.namePPT = slide.Name + "_" + obj.localId;
                slide.Shapes.AddTable(1, 1).Name = obj.namePPT;
                obj.isAutomatic = true;
                obj.isSelectedColor = true;
                obj.selectedColor = System.Drawing.Color.FromArgb(255, 255, 0);
                obj.sequenceNumber = 7;
                // Saved twice with different sequence numbers; the second save replaces the first,
                // so only one tag entry with value 8 remains.
                obj.Save(true);
                obj.sequenceNumber = 8;
                obj.Save(true);
            });
            SSSObj back = Assert.Single(read());
            // The expected 8L matches sequenceNumber read back as a long.
            Assert.Equal(new object[] { obj.id, obj.namePPT, true, true, obj.selectedColor.ToArgb(), 8L },
                new object[] { back.id, back.namePPT, back.isAutomatic, back.isSelectedColor, back.selectedColor.ToArgb(), back.sequenceNumber });

            host.Run(() => obj.Remove());
            Assert.Empty(read());
            host.Run(() =>
            {
                ((PowerPoint.Slide)obj.ws).Shapes[obj.namePPT].Delete();
                // The shape is already gone, so this save must write nothing.
                obj.Save(true);
            });
            Assert.Empty(read());
        }

        /// <summary>
        /// The automatic box: always on for a PowerPoint table, refused (with the reason) for a
        /// viewer without the automatic feature and for a document or slide, else on with the
        /// data-only warning.
        /// </summary>
        [Fact]
        public void AutomaticCheckBoxFollowsTheViewTypeAndPermission()
        {
            var results = new List<string>();
            // The configuration is shared and static, so its value is restored at the end.
            bool useAutomatic = Configurator.config.useAutomatic;
            ppt.Import(f =>
            {
                f.grid.CurrentCell = f.grid.Rows[0].Cells["description"];
                SSSObj obj = (SSSObj)f.grid.Rows[0].Cells["sssObj"].Value;
                ObjType view = obj.type;
                Action<ObjType, bool> set = (type, on) =>
                {
                    int before;
                    // Messages is locked while counting so that only messages raised by this
                    // toggle are reported.
                    lock (host.Messages) before = host.Messages.Count;
                    obj.type = type;
                    f.AutomaticCheckBox.Checked = on;
                    lock (host.Messages) results.Add(f.AutomaticCheckBox.Checked + " " + string.Join("|", host.Messages.Skip(before)));
                };
                set(ObjType.PPT_TABLE, true);
                set(ObjType.PPT_TABLE, false);
                set(view, false);
                set(ObjType.PPT_DOC, true);
                // Demotes the signed-in user on this object to viewer, so the view's own type is
                // judged by permission as well.
                obj.usersPermissionObj.First(p => p.userPermission.mail == "alice@example.com").userPermission.permissionType = ViewPermissionType.VIEWER;
                Configurator.config.useAutomatic = false;
                set(view, true);
                Configurator.config.useAutomatic = true;
                set(view, true);
            });
            Configurator.config.useAutomatic = useAutomatic;
            string warning = "True " + Strings.WARNING_ONLY_DATA_RT;
            // Trace: a PPT table stays on in both toggles, showing the data-only warning. The
            // view's own type unticked gives "False" with no message. A document is refused with
            // ERROR_AUTOMATIC_FORM. A viewer without the automatic feature gets
            // UPGRADE_YOUR_ACCOUNT, and with the feature it gets the warning.
            Assert.Equal(new[] { warning, warning, "False ", "False " + Strings.ERROR_AUTOMATIC_FORM, "False " + Strings.UPGRADE_YOUR_ACCOUNT, warning }, results);
        }
    }
}
