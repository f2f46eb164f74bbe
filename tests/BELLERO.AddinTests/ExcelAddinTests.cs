/*
 * Drives the Excel add-in through its ribbon callbacks and forms, with every Office call made on
 * the shared host's UI thread. One ExcelAddin fixture serves the whole "Excel" collection. The
 * tests run in the order they are written, and each relies on what earlier ones left behind: the
 * alice sign-in, the views "range view", "table view" and "chart view", and the import "Prices
 * Q1". A test answers a form by putting an action in host.Answers under the form's type name
 * before the ribbon click that opens it. Each answer is used once. Dispose releases the host,
 * which runs Shutdown and, for the last user, stops the UI thread and the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BELLERO.Client.Common;
using BELLERO.ClientVSTO;
using Microsoft.Office.Tools;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace BELLERO.AddinTests
{
    /// <summary>
    /// The Excel add-in started on the Excel stand-in as the VSTO loader starts it (the host
    /// example's order), with its first workbook; shut down when the tests are done.
    /// </summary>
    public class ExcelAddin : IDisposable
    {
        /// <summary>
        /// Acquire raises the host's user count; Release in Dispose must balance it, or the shared
        /// server, background program and UI thread outlive the tests.
        /// </summary>
        public readonly AddinHost Host = AddinHost.Acquire();
        public Excel.Application App;
        public Addin Addin;
        public RibbonUI Ribbon;
        public string RibbonXml;
        public readonly List<CustomTaskPane> Panes = new List<CustomTaskPane>();

        public ExcelAddin()
        {
            Host.Run(() =>
            {
                App = new Excel.Application();
                // Subscribed before the Addin is built so that a pane made during Startup is
                // caught. The event is static and this handler is not removed here, so a pane made
                // by any later CustomTaskPane also lands in Panes.
                CustomTaskPane.Created += (s, e) => Panes.Add((CustomTaskPane)s);
                Addin = new Addin(App);
                // The calls follow the loader's order given in the class summary: ribbon object,
                // its XML for the workbook ribbon, Ribbon_Load with a LoadedRibbon that only
                // counts invalidations, then Startup.
                Ribbon = (RibbonUI)Addin.CreateRibbonExtensibilityObject();
                RibbonXml = Ribbon.GetCustomUI("Microsoft.Excel.Workbook");
                Ribbon.Ribbon_Load(new LoadedRibbon());
                Addin.Startup();
            });
            // This is a second job. Run blocks until the first returns, so the workbook opens only
            // after Startup has finished.
            Host.Run(() => App.Workbooks.Add());
        }

        /// <summary>
        /// Reads ActiveSheet each time. From inside another Run lambda, Run sees no InvokeRequired
        /// and calls directly, so these helpers also work nested in UI-thread code.
        /// </summary>
        public Excel.Worksheet Sheet => Host.Run(() => (Excel.Worksheet)App.ActiveSheet);

        public string Label(string id) => Host.Run(() => Ribbon.GetLabel(new RibbonControl(id)));

        public bool Enabled(string id) => Host.Run(() => Ribbon.GetEnabled(new RibbonControl(id)));

        /// <summary>
        /// MessagesOf counts Messages before the click and waits 300 ms after it, so only the boxes
        /// and forms recorded by this click come back.
        /// </summary>
        public List<string> Click(string id) => Host.MessagesOf(() => Ribbon.OnAction(new RibbonControl(id)));

        /// <summary>
        /// The settings button, its form filled and confirmed; the messages it showed.
        /// </summary>
        public List<string> SignIn(string user, string password)
        {
            // The fields are read by reflection under these exact names, so a renamed field in
            // ConfigureClientForm makes Field throw. serverAddress is read as a Control because
            // only Text is set.
            Host.Answers["ConfigureClientForm"] = f =>
            {
                AddinHost.Field<Control>(f, "serverAddress").Text = "http://127.0.0.1:" + Host.Port + "/orchestrator/";
                AddinHost.Field<TextBox>(f, "userNameTextBox").Text = user;
                AddinHost.Field<TextBox>(f, "passwordTextBox").Text = password;
                AddinHost.Field<Button>(f, "ok_button").PerformClick();
            };
            // The returned messages are what the add-in showed. For an empty user name, for
            // example, that is the validation text checked by the sign-in test.
            return Click("btnSettings");
        }

        /// <summary>
        /// What the publish form's OK passes to the job (ConfigureOutObjectFormNew_UI, which WPF
        /// under Mono cannot show), for bob.
        /// </summary>
        public SSSObj Publish(string description, Excel.Range range, Excel.ChartObject chart = null)
        {
            SSSObj obj = null;
            // Needs a signed-in profile: with none, me is null and the next line throws a
            // NullReferenceException before anything is published.
            UserProfile me = Configurator.ActiveUserProfile;
            // ConfigureOutObject must return 0. The same range is passed as both areas, and the
            // owner's address is lower-cased. For a chart, range is null and only chart is passed.
            Assert.Equal(0, Host.Run(() => Functions.ConfigureOutObject(ObjType.VIEW, new UserObj(me.userId, me.UserEmail.ToLower(), me.UserEmail), "bob@example.com",
                description, range, range, false, false, out obj, chart, null)));
            return obj;
        }

        public string Cells(string address) => Host.Run(() =>
        {
            // Value2 of a single cell is a plain value, not an array, so it is wrapped into a 1x1
            // array and both cases share the join below.
            object value = Sheet.Range[address].Value2;
            object[,] cells = value as object[,] ?? new object[,] { { value } };
            // Bounds come from the array, not from zero, because a multi-cell Value2 is indexed
            // from its own lower bound. Rows join with ";" and columns with ",", in the invariant
            // culture. So 3.0 becomes "3" and an empty cell becomes "": B10:C12 reads
            // "Item,Qty;apples,3;pears,4".
            return string.Join(";", Enumerable.Range(cells.GetLowerBound(0), cells.GetLength(0)).Select(r =>
                string.Join(",", Enumerable.Range(cells.GetLowerBound(1), cells.GetLength(1)).Select(c => Convert.ToString(cells[r, c], System.Globalization.CultureInfo.InvariantCulture)))));
        });

        public List<string> TaskPane() => Host.Run(() =>
        {
            var names = new List<string>();
            // Declared as null first so that the lambda can call itself for child nodes.
            Action<TreeNodeCollection> walk = null;
            // Depth-first, parent before children. Each entry is "text [image key]", which is why
            // the tests match it with StartsWith or Contains rather than equality.
            walk = nodes => { foreach (TreeNode node in nodes) { names.Add(node.Text + " [" + node.ImageKey + "]"); walk(node.Nodes); } };
            walk(AddinHost.Field<TreeView>(Addin.myUserControl, "syncTreeView").Nodes);
            return names;
        });

        public void Dispose()
        {
            // Shutdown runs on the UI thread inside Release. If this was the last user of the
            // host, the background program, the server and the UI loop are stopped and Home is
            // deleted.
            AddinHost.Release(() => Addin.Shutdown());
        }
    }

    /// <summary>
    /// One ExcelAddin is built for every test class in the "Excel" collection and disposed after
    /// the last of them.
    /// </summary>
    [CollectionDefinition("Excel")]
    public class ExcelCollection : ICollectionFixture<ExcelAddin>
    {
    }

    /// <summary>
    /// InOrder sorts test methods by metadata token, which keeps the order in which they are
    /// declared below. Moving a test changes the state it starts from.
    /// </summary>
    [Collection("Excel")]
    [TestCaseOrderer("BELLERO.AddinTests.InOrder", "BELLERO.AddinTests")]
    public class ExcelAddinTests
    {
        /// <summary>
        /// Rows of cells in the form PushAsBob sends: a header row, then two data rows.
        /// </summary>
        private static readonly string[][] Prices = { new[] { "Item", "Qty" }, new[] { "apples", "3" }, new[] { "pears", "4" } };
        private readonly ExcelAddin excel;
        private readonly AddinHost host;

        public ExcelAddinTests(ExcelAddin excel)
        {
            this.excel = excel;
            host = excel.Host;
        }

        [Fact]
        public void StartShowsTheRibbonAndTaskPaneAndOffersSignIn()
        {
            // notify_status is polled on the UI thread every 100 ms for up to 20 s, while the
            // timer keeps pumping the dispatcher.
            Assert.True(host.WaitFor(() => Addin.notify_status));
            Assert.Contains("id=\"btnExposeView\"", excel.RibbonXml);
            Assert.Contains(Addin.ctp, excel.Panes);
            // The host records a WelcomeForm by its type name when it answers it, closing it with
            // its check boxes cleared.
            Assert.Contains("WelcomeForm", host.Messages);
            Assert.Equal(MenuStrings.RIBBON_SIGN_IN_LABEL, excel.Label("btnSettings"));
            Assert.False(excel.Enabled("btnExposeView"));
        }

        [Fact]
        public void SignInRefusesAnEmptyFieldAndAWrongPasswordThenLogsIn()
        {
            // Both failing sign-ins go through the same form answer. The returned messages must
            // hold the validation error, then the unauthorized error, and no account may be left.
            Assert.Contains(Strings.VALIDATION_MISSING_PARM, excel.SignIn("", "alice-password"));
            Assert.Contains(Strings.UNAUTH_COMM_ERROR, excel.SignIn("alice@example.com", "wrong-password"));
            Assert.False(Configurator.isAuthenticated());

            excel.SignIn("alice@example.com", "alice-password");
            Assert.True(Configurator.isAuthenticated());
            // Alice's id is "1"; the lock test later expects the server to name this same id as
            // the locker.
            Assert.Equal("1", Configurator.config.id);
            Assert.True(excel.Enabled("btnExposeView"));
            Assert.Equal(MenuStrings.RIBBON_SETTINGS_LABEL, excel.Label("btnSettings"));
        }

        [Fact]
        public void PublishesARangeATableAndAChart()
        {
            Excel.Worksheet ws = excel.Sheet;
            // All setup runs in one UI job. The chart's series formula is built from the sheet
            // name, and the three Publish calls return range, table and chart views at indexes 0,
            // 1 and 2.
            var published = host.Run(() =>
            {
                ws.Range["A1"].Value2 = "Item"; ws.Range["B1"].Value2 = "Qty"; ws.Range["A2"].Value2 = "apples"; ws.Range["B2"].Value2 = 3.0;
                ws.Range["E1"].Value2 = "Name"; ws.Range["F1"].Value2 = "Score"; ws.Range["E2"].Value2 = "x"; ws.Range["F2"].Value2 = 1.0;
                Excel.ListObject table = ws.ListObjects.Add(Excel.XlListObjectSourceType.xlSrcRange, ws.Range["E1:F2"], null, Excel.XlYesNoGuess.xlYes);
                Excel.ChartObject chart = ((Excel.ChartObjects)ws.ChartObjects()).Add(300, 20, 200, 150);
                chart.Chart.SeriesCollection().NewSeries().Formula = "=SERIES(" + ws.Name + "!$B$1," + ws.Name + "!$A$2," + ws.Name + "!$B$2,1)";
                return new[] { excel.Publish("range view", ws.Range["A1:B2"]), excel.Publish("table view", table.Range), excel.Publish("chart view", null, chart) };
            });

            Assert.True(published[1].is_table);
            // Pull joins the data of every file of the view, so Contains is used instead of
            // equality.
            Assert.Contains("Item,Qty;apples,3", host.Pull(published[0].id));
            // A table whose filter buttons are off has no AutoFilter and is published all the same.
            SSSObj unfiltered = host.Run(() =>
            {
                // Placed at K40 so that this table does not overlap the ranges published above.
                ws.Range["K40"].Value2 = "Kind"; ws.Range["K41"].Value2 = "plain";
                Excel.ListObject table = ws.ListObjects.Add(Excel.XlListObjectSourceType.xlSrcRange, ws.Range["K40:K41"], null, Excel.XlYesNoGuess.xlYes);
                table.ShowAutoFilter = false;
                return excel.Publish("unfiltered table view", table.Range);
            });
            Assert.Contains("Kind;plain", host.Pull(unfiltered.id));
            Assert.Contains("Name,Score;x,1", host.Pull(published[1].id));
            // Asked as alice. Each published id must appear among her owned views, its localId
            // inside a custom property of the sheet, and its description in the task pane.
            string owned = host.Server("orchestrator/viewsMgmt/getOwned", new { }, "alice").ToString();
            foreach (SSSObj obj in published)
            {
                Assert.Contains(obj.id, owned);
                Assert.Contains(host.Run(() => ws.CustomProperties.Cast<Excel.CustomProperty>().ToList()), p => Convert.ToString(p.Value).Contains(obj.localId));
                Assert.Contains(excel.TaskPane(), n => n.Contains(obj.description));
            }
        }

        /// <summary>
        /// Send asks for a version title and comment: cancelled, nothing is sent; confirmed, the
        /// version takes the server's next sequence number. A send that still holds an older
        /// number is refused and the server keeps its version.
        /// </summary>
        [Fact]
        public void SendFollowsTheServersSequenceNumbers()
        {
            SSSObj obj = host.Run(() => SSSObj.GetObjListInternal().First(o => o.description == "range view"));
            // Asks the server as bob for the view's current sequence number. It is called before
            // and after each send to see whether a version was stored.
            Func<long> seqNum = () => (long)host.Server("viewserver/pull", new { id = obj.id, viewServer = obj.view_server, seqNum = 0 })["seqNum"];
            long before = seqNum();
            host.Run(() =>
            {
                // The value is typed rather than set, then the published area is selected before
                // Send is clicked.
                excel.App.TypeIn(excel.Sheet.Range["B2"], 8.0);
                excel.Sheet.Range["A1:B2"].Select();
            });
            // A null comment cancels the version form, so the sequence number must stay the same.
            Send(null);
            Assert.Equal(before, seqNum());
            Assert.Contains(Strings.OK_UPDATE, Send("more pears"));
            Assert.Equal(before + 1, seqNum());
            Assert.Equal("more pears", obj.comment);

            // Winding the object's number back to the old value makes the next send carry a number
            // the server has already passed, so it is refused and the server keeps "apples,8".
            obj.sequenceNumber = before;
            host.Run(() => excel.App.TypeIn(excel.Sheet.Range["B2"], 9.0));
            Assert.Contains(Strings.ERROR_PUSH_OLD_VERSION, Send());
            Assert.Contains("apples,8", host.Pull(obj.id));
        }

        /// <summary>
        /// Switched to automatic in the edit form, a published range sends an edit by itself.
        /// </summary>
        [Fact]
        public void AnAutomaticPublishSendsAnEditWithoutSend()
        {
            SSSObj obj = host.Run(() =>
            {
                excel.Sheet.Range["A30"].Value2 = "auto";
                excel.Sheet.Range["B30"].Value2 = 1.0;
                return excel.Publish("automatic view", excel.Sheet.Range["A30:B30"]);
            });
            // The edit form's "i_auto" cell on this object's row switches it to automatic.
            Edit(f => EditClick(f, "automatic view", "i_auto"));
            Assert.True(obj.isAutomatic);
            host.Run(() => excel.App.TypeIn(excel.Sheet.Range["B30"], 2.0));
            // Exact equality, polled for up to 15 s, because the automatic send happens some time
            // after the typed edit.
            Assert.True(host.WaitFor(() => host.Pull(obj.id) == "auto,2", 15000));
        }

        [Fact]
        public void ImportsAReceivedViewAtTheSelectedCell()
        {
            // A null id creates a new view for alice with sequence number 0.
            host.PushAsBob(null, "Prices Q1", Prices);
            host.Run(() => excel.Sheet.Range["B10"].Select());
            string preview = null;
            host.Answers["ListForm"] = f =>
            {
                ListForm list = (ListForm)f;
                // Searches for the description and takes the first result row, so the description
                // has to be the first hit.
                list.searchTextBox.Text = "Prices";
                ((Button)list.Controls.Find("searchButton", true)[0]).PerformClick();
                list.grid.CurrentCell = list.grid.Rows[0].Cells["description"];
                // OnCellClick is protected, so it is called by reflection to raise the grid's cell
                // click as a mouse would, which loads the preview.
                typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(list.grid, new object[] { new DataGridViewCellEventArgs(list.grid.CurrentCell.ColumnIndex, 0) });
                preview = string.Join(";", Enumerable.Range(0, list.preview_Sheet1.RowCount).Select(r =>
                    string.Join(",", Enumerable.Range(0, list.preview_Sheet1.ColumnCount).Select(c => list.preview_Sheet1.Cells[r, c].Value))));
                // The preview is read before this button, which imports at the selected cell, B10.
                list.manualButton.PerformClick();
            };
            excel.Click("btnImport");

            Assert.Equal("Item,Qty;apples,3;pears,4", preview);
            // Three rows and two columns from B10 give B10:C12.
            Assert.Equal("Item,Qty;apples,3;pears,4", excel.Cells("B10:C12"));
            Assert.Contains(excel.TaskPane(), n => n.StartsWith("Prices Q1"));
            host.Run(() => excel.App.TypeIn(excel.Sheet.Range["C11"], "99"));
            // Typing into the imported area does not keep the typed value: C11 still holds bob's
            // "3".
            Assert.Equal("3", excel.Cells("C11"));
        }

        /// <summary>
        /// Bob's new versions: the object, its sheet (Receive and Refresh) and the workbook are
        /// refreshed from the ribbon.
        /// </summary>
        [Fact]
        public void RefreshesAnObjectItsSheetAndTheWorkbook()
        {
            string id = host.Run(() => SSSObj.GetObjListInternal().First(o => o.description == "Prices Q1").id);
            string[] buttons = { "btnReceive", "btnReceiveSheet", "btnRefreshSheet", "btnReceiveAll" };
            foreach (string button in buttons)
            {
                // Each button gets its own quantity, 11 plus its index. btnReceiveSheet, for
                // example, at index 1 expects "12", so a button that does not refresh leaves the
                // previous value and fails.
                string qty = (11 + Array.IndexOf(buttons, button)).ToString();
                // With an id, PushAsBob pulls the current number and sends the next one as bob's
                // new version.
                host.PushAsBob(id, "Prices Q1", Prices[0], new[] { "apples", qty }, Prices[2]);
                // C11 lies inside the import, so the object-level buttons find it from the
                // selection.
                host.Run(() => excel.Sheet.Range["C11"].Select());
                excel.Click(button);
                Assert.Equal("apples," + qty, excel.Cells("B11:C11"));
            }
        }

        [Fact]
        public void HighlightsTheLinkedAreasAndHidesThem()
        {
            Excel.Worksheet ws = excel.Sheet;
            // Highlighting is expected to add exactly one shape per add-in object on this sheet,
            // and hiding it to remove them all again.
            int shapes = host.Run(() => ws.Shapes.Count), objects = host.Run(() => SSSObj.GetObjListInternal().Count(o => o.ws == ws));
            host.Run(() => excel.Ribbon.OnToggle(new RibbonControl("tglHighlight"), true));
            Assert.Equal(shapes + objects, host.Run(() => ws.Shapes.Count));
            Assert.True(Addin.is_highlighted);
            Assert.Equal(MenuStrings.RIBBON_HIDE_HIGHLIGHT, excel.Label("tglHighlight"));

            host.Run(() => excel.Ribbon.OnToggle(new RibbonControl("tglHighlight"), false));
            Assert.Equal(shapes, host.Run(() => ws.Shapes.Count));
            Assert.False(Addin.is_highlighted);
        }

        /// <summary>
        /// The address book from the export form: a ticked group's members and a ticked contact
        /// join the recipients once each.
        /// </summary>
        [Fact]
        public void AddressBookAddsContactsAndGroupMembersToTheRecipients()
        {
            string recipients = null;
            // This answer runs inside the export form's answer. The address book button opens its
            // own modal loop, where the host timer still ticks and answers this form before
            // PerformClick returns.
            host.Answers["AddressBookForm"] = f =>
            {
                CheckedListBox contacts = AddinHost.Field<CheckedListBox>(f, "contactsListBox"), groups = AddinHost.Field<CheckedListBox>(f, "groupsListBox");
                Assert.Contains("bob@example.com", contacts.Items[0].ToString());
                contacts.SetItemChecked(0, true);
                // Ticks the group named Team next to the first contact, bob.
                groups.SetItemChecked(groups.Items.IndexOf("Team"), true);
                AddinHost.Field<Button>(f, "okButton").PerformClick();
            };
            host.Answers["ExportWBForm"] = f =>
            {
                ((ExportWBForm)f).recipient.Text = "carol@example.com";
                AddinHost.Field<Button>(f, "addressBookButton").PerformClick();
                recipients = ((ExportWBForm)f).recipient.Text;
                // Closed without OK, so nothing is exported; only the recipient text is kept.
                f.Close();
            };
            excel.Click("btnExportWorkbook");
            // The expected text has carol, then bob and alice once each, although bob is ticked
            // both as a contact and, per the summary, through the group.
            Assert.Equal("carol@example.com; bob@example.com; alice@example.com", recipients);
        }

        /// <summary>
        /// A co-edit is locked and released through the background program; while bob holds the
        /// lock, alice's lock is refused with his name.
        /// </summary>
        [Fact]
        public void LocksAndUnlocksASharing()
        {
            SSSObj coedit = null;
            host.Run(() =>
            {
                excel.Sheet.Range["H1"].Value2 = "shared";
                UserProfile me = Configurator.ActiveUserProfile;
                // A co-edit over H1:I2. H2 is selected afterwards so that the lock toggle finds
                // the object from the selection.
                Assert.Equal(0, Functions.ConfigureOutObject(ObjType.COEDIT, new UserObj(me.userId, me.UserEmail, me.UserEmail), "bob@example.com", "coedit view",
                    excel.Sheet.Range["H1:I2"], excel.Sheet.Range["H1:I2"], false, false, out coedit, null, null));
                excel.Sheet.Range["H2"].Select();
            });
            // The server's current locker of the sharing, asked as bob. It is null when nobody
            // holds the lock.
            Func<string> locker = () => (string)host.Server("orchestrator/viewsMgmt/getSharing", new { sharing_id = coedit.id })["locker_id"];

            host.Run(() => excel.Ribbon.OnToggle(new RibbonControl("tglLock"), true));
            Assert.True(coedit.locked);
            // "1" is alice's id, checked after the sign-in.
            Assert.Equal("1", locker());
            host.Run(() => excel.Ribbon.OnToggle(new RibbonControl("tglLock"), false));
            Assert.False(coedit.locked);
            Assert.Null(locker());

            // Bob takes the lock directly on the server, so alice's next toggle must be refused
            // with a message naming him.
            host.Server("orchestrator/lockSharing/lock", new { sharing_id = coedit.id });
            Assert.Contains(host.MessagesOf(() => excel.Ribbon.OnToggle(new RibbonControl("tglLock"), true)), m => m.Contains("bob@example.com"));
            Assert.False(coedit.locked);
        }

        /// <summary>
        /// The edit form lists the workbook's objects; select shows an object's area.
        /// </summary>
        [Fact]
        public void EditFormListsTheObjectsAndSelectsOne()
        {
            List<string> rows = null;
            Edit(f =>
            {
                // Rows are collected before the select click, because the answer closes the form
                // afterwards.
                rows = f.importDataGrid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["i_description"].Value).ToList();
                EditClick(f, "table view", "i_select");
            });
            // Both sides are sorted, so only the set of descriptions is compared, not the grid's
            // order.
            Assert.Equal(host.Run(() => SSSObj.GetWbObjListInternal(excel.App.ActiveWorkbook).Select(o => o.description).OrderBy(d => d)), rows.OrderBy(d => d));
            // $E$1:$F$2 is the table published by the publishing test.
            Assert.Equal("$E$1:$F$2", host.Run(() => ((Excel.Range)excel.App.Selection).Address));
        }

        /// <summary>
        /// A published chart whose shape was deleted is marked broken in the edit form; its
        /// Select opens the repair form, whose OK joins the object to the chart then selected.
        /// </summary>
        [Fact]
        public void ADeletedChartIsRepairedFromTheEditForm()
        {
            SSSObj obj = host.Run(() => SSSObj.GetObjListInternal().First(o => o.description == "chart view"));
            Excel.ChartObject replacement = null;
            host.Run(() =>
            {
                // The old chart shape is deleted and a new chart is added for the repair to take.
                obj.chartObject.Delete();
                replacement = ((Excel.ChartObjects)excel.Sheet.ChartObjects()).Add(300, 200, 200, 150);
            });
            host.Answers["RepairChartForm"] = f =>
            {
                // The repair form's OK takes whatever chart is selected, so the replacement is
                // selected first.
                replacement.Select();
                ((RepairChartForm)f).ok.PerformClick();
            };
            Edit(f => EditClick(f, "chart view", "i_select"));
            // Polled, because the object is checked as repaired only once the work started by the
            // edit form has run.
            Assert.True(host.WaitFor(() => obj.chartObject == replacement && !obj.errorChart));
        }

        /// <summary>
        /// Deleting an import in the edit form unlinks it: the object, its metadata and the
        /// protection of its area go.
        /// </summary>
        [Fact]
        public void UnlinkClearsTheMetadataAndTheProtection()
        {
            SSSObj imported = host.Run(() => SSSObj.GetObjListInternal().First(o => o.description == "Prices Q1"));
            // Unlinks the import made at B10.
            Edit(f => EditClick(f, "Prices Q1", "i_delete"));

            Assert.DoesNotContain(imported, host.Run(() => SSSObj.GetObjListInternal()));
            Assert.DoesNotContain(host.Run(() => excel.Sheet.CustomProperties.Cast<Excel.CustomProperty>().ToList()), p => Convert.ToString(p.Value).Contains(imported.localId));
            host.Run(() => excel.App.TypeIn(excel.Sheet.Range["C11"], "99"));
            // With the link gone, C11 keeps a typed value, unlike the earlier check that left "3".
            Assert.Equal("99", excel.Cells("C11"));
        }

        /// <summary>
        /// Core's sheet rules: cells inserted above an import would push it, so the insert is
        /// undone with the add-in's message; whole rows inserted above move its address down, a
        /// whole column deleted left of a linked area moves that one left.
        /// </summary>
        [Fact]
        public void InsertsAndDeletesThroughLinkedAreasAreUndoneOrShiftThem()
        {
            // Imports "Prices Q1" again at B20, since the earlier import was unlinked. B20:C22 is
            // its area.
            ImportAt("B20", "Prices Q1");
            Excel.Worksheet ws = excel.Sheet;
            SSSObj imported = host.Run(() => SSSObj.GetObjListInternal().First(o => o.description == "Prices Q1"));
            SSSObj coedit = host.Run(() => SSSObj.GetObjListInternal().First(o => o.description == "coedit view"));
            string cells = excel.Cells("B20:C22");
            // Inserting cells in B15:C15 with a shift down would push the import. The add-in
            // answers with its insert/delete message, and the cells and the address must be
            // unchanged.
            Assert.Contains(Strings.INSERT_DELETE_ERROR, host.MessagesOf(() =>
                excel.App.DoUserAction("Insert Cells", ws.Range["B15:C15"], () => ws.Range["B15:C15"].Insert(Excel.XlInsertShiftDirection.xlShiftDown))));
            Assert.Equal(cells, excel.Cells("B20:C22"));
            Assert.Equal("$B$20:$C$22", host.Run(() => imported.GetRange().Address));

            // Two whole rows above the import move it two rows down: B20:C22 becomes B22:C24, with
            // the same values.
            host.Run(() => excel.App.DoUserAction("Insert Cells", ws.Range["15:16"], () => ws.Range["15:16"].Insert()));
            Assert.Equal("$B$22:$C$24", host.Run(() => imported.GetRange().Address));
            Assert.Equal(cells, excel.Cells("B22:C24"));
            // Deleting column D moves the co-edit at H1:I2 one column left to G1:H2. The import in
            // B:C lies left of D and keeps its address.
            host.Run(() => excel.App.DoUserAction("Delete", ws.Range["D:D"], () => ws.Range["D:D"].Delete()));
            Assert.Equal("$G$1:$H$2", host.Run(() => coedit.GetRange().Address));
            Assert.Equal("$B$22:$C$24", host.Run(() => imported.GetRange().Address));
        }

        [Fact]
        public void DeletingASheetTakesItsObjectsFromTheTaskPane()
        {
            host.Run(() =>
            {
                Excel.Worksheet extra = (Excel.Worksheet)excel.App.ActiveWorkbook.Worksheets.Add();
                extra.Range["A1"].Value2 = "extra";
                // excel.Sheet reads ActiveSheet, and the test relies on Add making the new sheet
                // active. The delete below therefore removes this extra sheet, not the one holding
                // the earlier objects.
                excel.Publish("extra view", extra.Range["A1:A2"]);
            });
            Assert.Contains(excel.TaskPane(), n => n.StartsWith("extra view"));
            host.Run(() => excel.Sheet.Delete());
            Assert.DoesNotContain(excel.TaskPane(), n => n.StartsWith("extra view"));
        }

        /// <summary>
        /// A new workbook and the activation of another update the ribbon (the objects of the
        /// active workbook) and the task pane.
        /// </summary>
        [Fact]
        public void NewAndActivatedWorkbooksUpdateTheRibbonAndTaskPane()
        {
            Excel.Workbook first = host.Run(() => excel.App.ActiveWorkbook);
            // The first workbook holds published objects, so Edit is enabled. The new workbook
            // holds none, so Edit is disabled until the first is activated again.
            Assert.True(excel.Enabled("btnEdit"));
            Excel.Workbook second = host.Run(() => excel.App.Workbooks.Add());
            Assert.Same(second, Addin.ActiveWorkbook);
            Assert.False(excel.Enabled("btnEdit"));
            // The task pane lists the new workbook by its name.
            Assert.Contains(excel.TaskPane(), n => n.StartsWith(host.Run(() => second.Name)));

            host.Run(() => first.Activate());
            Assert.Same(first, Addin.ActiveWorkbook);
            Assert.True(excel.Enabled("btnEdit"));
        }

        /// <summary>
        /// Closed, the workbook's objects leave the add-in; opened again, its metadata brings them
        /// back subscribed, and a refresh still reaches the import.
        /// </summary>
        [Fact]
        public void SavingClosingAndOpeningKeepsTheLinks()
        {
            // Saved under Home, which the host deletes when the last fixture is released.
            string file = System.IO.Path.Combine(AddinHost.Home, "links.xlsx");
            List<string> before = host.Run(() => SSSObj.GetWbObjListInternal(excel.App.ActiveWorkbook).Select(o => o.localId).OrderBy(i => i).ToList());
            host.Run(() => excel.App.ActiveWorkbook.SaveAs(file));
            host.Run(() => excel.App.ActiveWorkbook.Close());
            // After Close, none of the workbook's localIds may remain in the add-in's object list.
            Assert.Empty(host.Run(() => SSSObj.GetObjListInternal().Where(o => before.Contains(o.localId)).ToList()));

            host.Run(() => excel.App.Workbooks.Open(file));
            // Compared sorted: the reopened workbook must bring back exactly the same localIds.
            Assert.Equal(before, host.Run(() => SSSObj.GetWbObjListInternal(excel.App.ActiveWorkbook).Select(o => o.localId).OrderBy(i => i).ToList()));
            Assert.Contains(excel.TaskPane(), n => n.StartsWith("Prices Q1"));
            string id = host.Run(() => SSSObj.GetObjListInternal().First(o => o.description == "Prices Q1").id);
            host.PushAsBob(id, "Prices Q1", Prices[0], new[] { "apples", "21" }, Prices[2]);
            excel.Click("btnReceiveAll");
            // The import moved to B22:C24 in the insert test, so its apples row is row 23.
            Assert.Equal("apples,21", excel.Cells("B23:C23"));
        }

        /// <summary>
        /// The workbook exported as an .xlsx to its recipients; bob sends the file on to alice as
        /// a workbook view of his, and her import opens it as a workbook of its own with the
        /// sheet and its values.
        /// </summary>
        [Fact]
        public void ExportsTheWorkbookAndARecipientImportsIt()
        {
            string sheet = host.Run(() =>
            {
                excel.Sheet.Range["K1"].Value2 = "exported";
                return excel.Sheet.Name;
            });
            host.Answers["ExportWBForm"] = f =>
            {
                ((ExportWBForm)f).recipient.Text = "bob@example.com";
                ((ExportWBForm)f).description.Text = "Book export";
                // The row is found by sheet name in column 0, then its cells 1 and 2 are set to
                // true.
                DataGridViewRow row = AddinHost.Field<DataGridView>(f, "WsChecklistDataGridView").Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == sheet);
                row.Cells[1].Value = true;
                row.Cells[2].Value = true;
                AddinHost.Field<Button>(f, "okButton").PerformClick();
            };
            Assert.Contains(Strings.OK_WORKBOOK, excel.Click("btnExportWorkbook"));

            // As bob, the recipient, the export is found among his views by its description.
            JToken export = host.Server("orchestrator/viewsMgmt/getViews", new { })["views"].First(v => (string)v["description"] == "Book export");
            JObject file = host.Server("viewserver/pull", new { id = (string)export["id"], viewServer = (string)export["view_server"], seqNum = 0 });
            // An empty id after "push/" makes bob's resend a new view for alice, with the export's
            // metadata and files.
            host.Server("viewserver/push/", new
            {
                viewServer = "127.0.0.1:" + host.Port, description = "Book from bob", metadata = (string)export["metadata"],
                usersPermission = new[] { new { mail = "alice@example.com", permissionType = (int)ViewPermissionType.READ } },
                fileList = file["fileList"], optionalFileList = file["optionalFileList"]
            });
            int books = host.Run(() => excel.App.Workbooks.Count);
            ImportAt("A1", "Book from bob");
            // The import must open one more workbook whose sheet of the same name holds K1 =
            // "exported".
            Assert.Equal(books + 1, host.Run(() => excel.App.Workbooks.Count));
            Assert.Equal("exported", host.Run(() => Convert.ToString(((Excel.Worksheet)excel.App.ActiveWorkbook.Worksheets[sheet]).Range["K1"].Value2)));
        }

        /// <summary>
        /// The tutorial, a view of the product's server (here the replacement), opens as a
        /// workbook of its own; the history keeper then finds its versions.
        /// </summary>
        [Fact]
        public void TutorialOpensAsAWorkbook()
        {
            int books = host.Run(() => excel.App.Workbooks.Count);
            excel.Click("btnTutorial");
            Assert.Equal(books + 1, host.Run(() => excel.App.Workbooks.Count));
            Assert.Equal(MenuStrings.RIBBON_TUTORIAL + ".xlsx", host.Run(() => excel.App.ActiveWorkbook.Name));
            // Waits for the requests the tutorial starts in the background, then checks the server
            // log for a 404 on history/getList.
            System.Threading.Thread.Sleep(2000);
            Assert.DoesNotContain("history/getList -> 404", host.Requests.ToString());
        }

        /// <summary>
        /// A Sync publishes the whole sheet; its publisher keeps typing into it.
        /// </summary>
        [Fact]
        public void ASyncPublisherTypesIntoHerSheet()
        {
            SSSObj synced = host.Run(() =>
            {
                // Workbooks.Add makes the new workbook active, so excel.Sheet below is this sheet.
                Excel.Worksheet ws = (Excel.Worksheet)excel.App.Workbooks.Add().Worksheets[1];
                ws.Range["A1"].Value2 = "synced";
                // A table with no style is published with the sheet.
                ws.Range["A5"].Value2 = "Kind"; ws.Range["A6"].Value2 = "plain";
                // An empty TableStyle covers a table with no style. It must still be published
                // inside the sheet, as the "Kind;plain" check shows.
                ws.ListObjects.Add(Excel.XlListObjectSourceType.xlSrcRange, ws.Range["A5:A6"], null, Excel.XlYesNoGuess.xlYes).TableStyle = "";
                UserProfile me = Configurator.ActiveUserProfile;
                // A SYNC over the whole UsedRange must come back as a full-sheet publication.
                Assert.Equal(0, Functions.ConfigureOutObject(ObjType.SYNC, new UserObj(me.userId, me.UserEmail.ToLower(), me.UserEmail), "bob@example.com",
                    "sync view", ws.UsedRange, ws.UsedRange, false, false, out SSSObj sync, null, null));
                Assert.Equal(PartialType.FULL_SHEET, sync.partialType);
                return sync;
            });
            Assert.Contains("Kind;plain", host.Pull(synced.id));
            // Typing into her own synced sheet must show no message and keep the value.
            Assert.Empty(host.MessagesOf(() => excel.App.TypeIn(excel.Sheet.Range["C3"], "mine")));
            Assert.Equal("mine", excel.Cells("C3"));
        }

        /// <summary>
        /// Restore owned concepts puts one of alice's views back in a new workbook; an edit there
        /// is sent with Send.
        /// </summary>
        [Fact]
        public void ARestoredViewSendsAnEdit()
        {
            host.Run(() => excel.App.Workbooks.Add());
            // btnRestore opens the same list form as Import. "range view" is put back in the new
            // workbook, as its only object.
            ImportAt("A1", "range view", "btnRestore");
            SSSObj restored = host.Run(() => SSSObj.GetWbObjListInternal(excel.App.ActiveWorkbook).Single());
            host.Run(() =>
            {
                excel.App.TypeIn(excel.Sheet.Range["B2"], 10.0);
                excel.Sheet.Range["A1:B2"].Select();
            });
            Assert.Contains(Strings.OK_UPDATE, Send());
            // Exact equality: the restored view holds the value just sent, 10.
            Assert.Equal("Item,Qty;apples,10", host.Pull(restored.id));
        }

        /// <summary>
        /// A recipient's answers to an automatic form are drawn in its owner's cells with no click.
        /// </summary>
        [Fact]
        public void AnAutomaticFormsAnswersReachItsOwner()
        {
            SSSObj form = host.Run(() =>
            {
                Excel.Worksheet ws = excel.Sheet;
                ws.Range["J1"].Value2 = "Survey";
                ws.Range["J2"].Value2 = "Name";
                ws.Range["J3"].Value2 = "Age";
                UserProfile me = Configurator.ActiveUserProfile;
                // The form covers J1:K3, with the answer area K2:K3, and the flag after the areas
                // is true here.
                Assert.Equal(0, Functions.ConfigureOutObject(ObjType.FORM, new UserObj(me.userId, me.UserEmail.ToLower(), me.UserEmail), "bob@example.com",
                    "survey", ws.Range["J1:K3"], ws.Range["K2:K3"], true, false, out SSSObj obj, null, null));
                return obj;
            });
            // Bob answers by pushing a new version of the form's view with his values in the
            // answer column.
            host.PushAsBob(form.id, "survey", new[] { "Survey", "" }, new[] { "Name", "Bob" }, new[] { "Age", "42" });
            // Polled, since the answers are drawn in without any click.
            Assert.True(host.WaitFor(() => excel.Cells("K2:K3") == "Bob;42"));
        }

        /// <summary>
        /// Settings extras: the private key saved to a file and imported back through the
        /// background program, the About box's version.
        /// </summary>
        [Fact]
        public void SettingsSaveAndImportTheKeyAndShowAbout()
        {
            string key = System.IO.Path.Combine(AddinHost.Home, "key.xml"), version = null;
            Assert.Contains(Strings.EXPORT_KEY_FILE_OK, Settings("exportPrivateKeyButton", key));
            // The saved file must equal the privateKey.xml kept under the user's id folder.
            Assert.Equal(System.IO.File.ReadAllText(System.IO.Path.Combine(FileUtil.file_path, Configurator.config.id, "privateKey.xml")), System.IO.File.ReadAllText(key));
            Assert.Contains(Strings.IMPORT_KEY_FILE_OK, Settings("importPrivateKeyButton", key));

            host.Answers["About"] = f =>
            {
                version = ((BELLERO.Client.About)f).version_label.Text;
                f.Close();
            };
            Settings("About", null);
            Assert.StartsWith(Strings.VERSION + " ", version);
        }

        /// <summary>
        /// Reset forgets the account: the ribbon offers the sign-in again, which works as at the
        /// start (and leaves the account for the PowerPoint add-in's jobs).
        /// </summary>
        [Fact]
        public void ResetForgetsTheAccount()
        {
            // After the reset the add-in must be signed out; signing in again restores the account
            // for the later PowerPoint jobs.
            Settings("reset_button", null);
            Assert.False(Configurator.isAuthenticated());
            Assert.Equal(MenuStrings.RIBBON_SIGN_IN_LABEL, excel.Label("btnSettings"));
            Assert.False(excel.Enabled("btnExposeView"));

            excel.SignIn("alice@example.com", "alice-password");
            Assert.True(excel.Enabled("btnExposeView"));
        }

        /// <summary>
        /// A button of the settings form pressed (on its tab); a file dialog it opens gets file.
        /// </summary>
        private List<string> Settings(string button, string file)
        {
            // Both answers are rewritten on every call. A DialogForm answer not used by this click
            // stays in Answers for the next dialog.
            host.Answers["DialogForm"] = f =>
            {
                // Only a plain ComboBox, matched by exact type, gets the file; the last one found
                // in the dialog is used.
                AddinHost.All(f).Where(c => c.GetType() == typeof(ComboBox)).Last().Text = file;
                AddinHost.All(f).OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
            };
            host.Answers["ConfigureClientForm"] = f =>
            {
                Button pressed = AddinHost.Field<Button>(f, button);
                // PerformClick does nothing for a button that cannot be selected, and a button on
                // an unselected tab is not visible. So its tab is selected first.
                if (pressed.Parent is TabPage)
                    ((TabControl)pressed.Parent.Parent).SelectedTab = (TabPage)pressed.Parent;
                pressed.PerformClick();
                // Some buttons close the form themselves; Close is only called when it is still
                // open.
                if (!f.IsDisposed)
                    f.Close();
            };
            return excel.Click("btnSettings");
        }

        private void ImportAt(string cell, string description, string button = "btnImport")
        {
            host.Run(() => excel.Sheet.Range[cell].Select());
            host.Answers["ListForm"] = f =>
            {
                ListForm list = (ListForm)f;
                // The search must put the wanted view in the first row, since Rows[0] is taken
                // without checking. With no hits, that index throws.
                list.searchTextBox.Text = description;
                ((Button)list.Controls.Find("searchButton", true)[0]).PerformClick();
                list.grid.CurrentCell = list.grid.Rows[0].Cells["description"];
                // OnCellClick is protected, so reflection raises the grid's click as a user would
                // before the manual import.
                typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(list.grid, new object[] { new DataGridViewCellEventArgs(list.grid.CurrentCell.ColumnIndex, 0) });
                list.manualButton.PerformClick();
            };
            excel.Click(button);
        }

        /// <summary>
        /// Send from the ribbon; the version form gets a title and comment and is confirmed, or
        /// cancelled when comment is null.
        /// </summary>
        private List<string> Send(string comment = "")
        {
            host.Answers["VersionCommentForm"] = f =>
            {
                ((VersionCommentForm)f).titleTextBox.Text = "version";
                ((VersionCommentForm)f).commentTextBox.Text = comment ?? "";
                // A null comment presses Cancel. Any other value, "" included, fills the form and
                // presses OK.
                AddinHost.Field<Button>(f, comment == null ? "cancelButton" : "okButton").PerformClick();
            };
            return excel.Click("btnSend");
        }


        private void Edit(Action<EditObjectForm> act)
        {
            host.Answers["EditObjectForm"] = f =>
            {
                act((EditObjectForm)f);
                // Closes the form unless the action's click already disposed it, so the ribbon
                // click returns.
                if (!f.IsDisposed)
                    f.Close();
            };
            excel.Click("btnEdit");
        }

        private static void EditClick(EditObjectForm f, string description, string column)
        {
            DataGridView grid = f.importDataGrid;
            // First throws an InvalidOperationException when no row has this description.
            int row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["i_description"].Value == description).Index;
            // OnCellContentClick is protected. Raising it with the column's index and the row acts
            // as a click on that cell's button.
            typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { new DataGridViewCellEventArgs(grid.Columns[column].Index, row) });
        }
    }
}
