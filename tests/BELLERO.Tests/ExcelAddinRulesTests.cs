/*
 * Tests Excel add-in rules that need no running host: formula shifting, address building and area
 * checks, object metadata kept as sheet custom properties, and restoring filters and table names
 * after a refresh. NewSheet sets the add-in's shared static state first: the dispatcher, a saved
 * and loaded configuration, the application and the task pane. Only then does it hand back the
 * first sheet of a new workbook. The formula test calls the parser alone; the other tests each
 * build a fresh sheet this way.
 */
using System.Collections.Generic;
using System.Linq;
using BELLERO.Client.Common;
using BELLERO.ClientVSTO;
using Microsoft.Office.Interop.Excel;
using Xunit;

namespace BELLERO.Tests
{
    /// <summary>
    /// The rules the Excel add-in's jobs rest on that run without a host: formula shifting, the
    /// address helpers and the metadata kept in sheet properties, on the Excel stand-in.
    /// </summary>
    public class ExcelAddinRulesTests
    {
        /// <summary>
        /// Order matters: the configuration is saved before Configurator.Init so that Init loads
        /// it, and the application and task pane are in place before any Functions call.
        /// </summary>
        private static Worksheet NewSheet(out Application app)
        {
            app = new Application();
            Core.dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            Configurator.Save(CommonTests.NewConfig("http://127.0.0.1:1/orchestrator", "alice@example.com", CommonUtil.EncryptString("x")));
            Configurator.Init();
            Addin._excelApplication = app;
            // As at the add-in's start, the task pane exists before Functions is first touched.
            if (Addin.myUserControl == null)
                Addin.myUserControl = new SSSTaskPane();
            Workbook wb = app.Workbooks.Add();
            return (Worksheet)wb.Sheets[1];
        }

        [Fact]
        public void ShiftFormulaMovesReferencesButNotTextFunctionsOrOtherSheets()
        {
            // The second argument moves columns and the third moves rows, and dollar signs do not
            // hold a reference in place: with 2 and 3, $A$1 becomes $C$4 and B$2 becomes D$5.
            Assert.Equal("=$C$4*D$5+$E6", Parser.ShiftFormula("=$A$1*B$2+$C3", 2, 3, "Data"));
            // A prefix naming the given sheet is dropped as the references shift, so Data!B2:C3
            // moved one column and one row becomes C3:D4.
            Assert.Equal("=B2+C3:D4", Parser.ShiftFormula("=Data!A1+Data!B2:C3", 1, 1, "Data"));
            Assert.Equal("=\"see A1\"&C2", Parser.ShiftFormula("=\"see A1\"&B2", 1, 0, "Data"));
            // Function names that look like cell addresses, such as LOG10, are left alone; text
            // inside quotes stays unshifted too.
            Assert.Equal("=LOG10(A2)+SUM(B2:C3)", Parser.ShiftFormula("=LOG10(A1)+SUM(B1:C2)", 0, 1, "Data"));
            // A formula that points at any other sheet gives #REF, while text with no leading
            // equals sign comes back unchanged.
            Assert.Equal("#REF", Parser.ShiftFormula("=Other!A1", 1, 1, "Data"));
            Assert.Equal("hello A1", Parser.ShiftFormula("hello A1", 1, 1, "Data"));
        }

        [Fact]
        public void AddressHelpersJoinAreasAndTellWhatLiesInside()
        {
            Worksheet ws = NewSheet(out Application app);
            // Row 2 and column 28 give AB2, because column 27 is AA; the flag adds the dollar
            // signs.
            Assert.Equal("$AB$2", Functions.ToExcelAddress(2, 28, true));
            Assert.Equal("AB2", Functions.ToExcelAddress(2, 28, false));

            Range published = Functions.joinAreasInRange("$A$1:$B$4,$D$2", ws);
            Assert.Equal("$A$1:$B$4,$D$2", published.get_Address(true, true, XlReferenceStyle.xlA1));
            Assert.True(Functions.IsRangeInside(ws.Range["B2:B3"], published));
            Assert.True(Functions.IsRangeInside(ws.Range["D2"], published));
            // A range must lie wholly inside one of the areas: C4 falls outside both A1:B4 and D2,
            // so B4:C4 fails.
            Assert.False(Functions.IsRangeInside(ws.Range["B4:C4"], published));

            Worksheet other = (Worksheet)((Workbook)ws.Parent).Sheets.Add();
            // Matching cells on a different sheet still count as outside.
            Assert.False(Functions.IsRangeInside(other.Range["A1"], published));
        }

        [Fact]
        public void AnObjectsMetadataIsKeptInItsSheetAndRemovedWithIt()
        {
            Worksheet ws = NewSheet(out Application app);
            ws.Cells[1, 1].Value2 = "kept";
            // The values read back show the last two numbers as first row and column (2, 3) and
            // the two before ObjType as rows and columns (3, 2).
            SSSObj obj = new SSSObj(ws, "Prices", new UserObj(), "bob@example.com", 3, 2, ObjType.RANGE, false, 2, 3,
                "http://127.0.0.1:1/", false, null, false);
            obj.id = "view-1";
            obj.Save(false, false);

            CustomProperty saved = ws.CustomProperties.Cast<CustomProperty>().Single(p => p.Name == obj.GetLocalKey());
            SSSObj read = SSSObj.Deserialize(ws, saved.Value);
            Assert.Equal("view-1", read.id);
            Assert.Equal("Prices", read.description);
            Assert.Equal(new[] { 2, 3, 3, 2 }, new[] { read.firstRow, read.firstCol, read.rows, read.cols });
            Assert.Same(ws, read.ws);

            // A changed object is saved again over its property only when it overwrites.
            obj.comment = "second version";
            // A second save without overwrite throws because a property under the same local key
            // already exists.
            Assert.ThrowsAny<System.Exception>(() => obj.Save(false, false));
            obj.Save(true, false);
            CustomProperty resaved = ws.CustomProperties.Cast<CustomProperty>().Single(p => p.Name == obj.GetLocalKey());
            Assert.Equal("second version", SSSObj.Deserialize(ws, resaved.Value).comment);

            MetadataUtil._AddStringProperty(ws, "other", "value");
            // Remove deletes only the object's own property and leaves an unrelated one in place.
            obj.Remove();
            Assert.Equal(new[] { "other" }, ws.CustomProperties.Cast<CustomProperty>().Select(p => p.Name).ToArray());
            Assert.Equal("value", MetadataUtil._ReadStringProperty(ws, "other"));
        }

        /// <summary>
        /// What a refresh with the view's template puts back: a sheet's filter that does not start
        /// in column A, and names that refer to tables renamed in this workbook, each to its own.
        /// </summary>
        [Fact]
        public void ARefreshKeepsTheFiltersAndTheRenamedTablesOfTheSheet()
        {
            Worksheet ws = NewSheet(out Application app);
            ws.Range["B1"].Value2 = "Item"; ws.Range["B2"].Value2 = "apples"; ws.Range["B3"].Value2 = "pears";
            // The filter starts in column B, so restoring it must keep its place and not assume
            // column A.
            ws.Range["B1:B3"].AutoFilter(1, "=pears");
            var filters = Functions.SaveFiltersAndOrderHelper(ws);
            ws.AutoFilterMode = false;
            Functions.RestoreFiltersAndOrder(ws, filters);
            Assert.Equal("=pears", ws.AutoFilter.Filters[1].Criteria1);

            SSSObj obj = new SSSObj(ws, "Tables", new UserObj(), "bob@example.com", 3, 2, ObjType.RANGE, false, 1, 1, "http://127.0.0.1:1/", false, null, false);
            obj.tablesName["Table2"] = new TableName("Table2", "Table1");
            obj.tablesName["Table3"] = new TableName("Table3", "Table2");
            // Each name is renamed once through the map: Table1[Qty] becomes Table2[Qty] and stops
            // there, and Table2[Item] becomes Table3[Item] without being chained onward.
            var names = new List<NamedRange> { new NamedRange("Qty", "Qty", "=Table1[Qty]", "=Table1[Qty]"), new NamedRange("Item", "Item", "=Table2[Item]", "=Table2[Item]") };
            Functions.UpdateTableNamesInNamedRanges(obj, names);
            Assert.Equal(new[] { "=Table2[Qty]", "=Table3[Item]" }, names.Select(n => n.refersToLocal));
        }
    }
}
