/*
 * Copies the first sheet of an external template workbook into the local workbook for one tracked
 * object. The code opens the template with event handlers detached, unhides the template sheet,
 * and on a template update collects its defined names and asks the user about clashes with local
 * names. The partial type then selects one of four paths: replace a chart and relocate its hidden
 * data sheet, move the whole template sheet in, copy into an existing styled table, or copy a
 * range or the whole grid. Each path wraps its Excel calls in
 * Core.RemoveAllEvents/Core.AddAllEvents. On every exit, including the early return and
 * exceptions, the finally block empties the clipboard, closes the template without saving, hides
 * the chart data sheet and turns alerts back on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{

    internal partial class Functions
    {
        /// <summary>
        /// Imports the first sheet of the template workbook into obj's place: a whole sheet, a cell
        /// range or table, or a chart with its hidden data sheet. Names found in the template are
        /// appended to names, and those clashing with local names go to conflictNames.
        /// overrideExistingNames is set only when a clash is found and the user picks Yes or No.
        /// Cancel throws LanlerioAbortException. With no template file, only a first FULL_SHEET
        /// import does anything: it creates an empty, renamed sheet.
        /// </summary>
        private static void _GetXLS_Sub(SSSObj obj, string template, bool template_update, bool first_import, Dictionary<string, Table> tables, ref List<NamedRange> names, 
            ref List<NamedRange> conflictNames, ref bool overrideExistingNames)
        {
            // Declared outside the try so the finally block can close the template; it stays null
            // when no template exists or Workbooks.Open throws, and then Close is skipped.
            Workbook wbTemplateOriginal = null;
            // newPasteRng is the source range in the template and selectedRange the destination in
            // obj.ws. A FULL_SHEET import that leaves newPasteRng null takes the branch that moves
            // the whole template sheet instead of copying cells.
            Range newPasteRng = null, selectedRange = null;
            Microsoft.Office.Interop.Excel.Names nmsTemplate = null;
            Microsoft.Office.Interop.Excel.Names nmsObj = null;
            // Set only for PartialType.CHART; a non-null value routes execution into the chart
            // branch further down, which returns early.
            ChartObject tmpChart = null;

            try
            {
                Worksheet tplImportedWs;
                Range importedUsedRngBackup;

                // Without a readable template nothing can be copied. The return still passes
                // through the finally block, which closes nothing but does call HideChartDataSheet
                // and re-enable alerts.
                if (template == null || !System.IO.File.Exists(template))
                {
                    if (obj.partialType == PartialType.FULL_SHEET)
                    {
                        if (first_import)
                        {
                            // Creating new ws 
                            ((Workbook)obj.ws.Parent).Worksheets.Add(
                                (Worksheet)((Workbook)obj.ws.Parent).Worksheets[1], System.Type.Missing,
                                1, System.Type.Missing);
                            // Worksheets.Add with Before set to the current first sheet and Count
                            // 1 inserts the new sheet at position 1, so index 1 now returns it.
                            obj.ws = (Worksheet)((Workbook)obj.ws.Parent).Worksheets[1];
                            // Replaces the characters Excel rejects in sheet names: "Q1/Q2: sales"
                            // becomes "Q1-Q2_ sales". No length cut is applied here; the
                            // full-sheet path further down maps ':' to a space instead and
                            // truncates itself.
                            string wsname = obj.description.Replace('/', '-').Replace('\\', '-').Replace(':', '_')
                                .Replace('?', ' ').Replace('*', ' ').Replace('[', '(').Replace(']', ')');
                            SetWorksheetName(obj.ws, wsname);
                        }
                    }
                    return;
                }

                // Alerts stay off while the template is opened and sheets are deleted or moved, so
                // Excel raises no confirmation dialogs; the finally block turns them back on.
                Core.application.DisplayAlerts = false;

                Logger.Info("_GetXLS_Sub(). Opening the file");
                
                // Handlers are detached so the local add-in does not react to the template
                // workbook opening; the inner finally reattaches them whether or not Open
                // succeeds.
                Core.RemoveAllEvents();
                try
                {
                    // The second argument of Workbooks.Open is UpdateLinks; false stops external
                    // links in the template from being refreshed while it is open.
                    wbTemplateOriginal = Core.application.Workbooks.Open(template, 
                                                                          false, 
                                                                          Type.Missing, 
                                                                          Type.Missing, 
                                                                          Type.Missing, 
                                                                          Type.Missing,
                                                                          Type.Missing, 
                                                                          Type.Missing, 
                                                                          Type.Missing,
                                                                          Type.Missing, 
                                                                          Type.Missing, 
                                                                          Type.Missing, 
                                                                          Type.Missing, 
                                                                          Type.Missing, 
                                                                          Type.Missing);
                }
                catch (Exception e1)
                {
                    Logger.Error("Exception in _GetXls_Sub", e1);
                    // Rethrown after logging; the outer catch logs it again and the outer finally
                    // still runs.
                    throw e1;
                }
                finally
                {
                    Core.AddAllEvents();
                }

                // Only the template's first sheet is imported; any other template sheet is used
                // only as a chart data sheet, through GetChartDataSheetFromTemplate.
                tplImportedWs = ((Worksheet)((_Workbook)wbTemplateOriginal).Sheets[1]);

                #region MAKE EVERYTHING VISIBLE

                // else the part of the template that is not visible is not copied
                if (obj.type != ObjType.CHART)
                {
                    // A failure here is only logged, and the import continues with whatever rows
                    // or columns stayed hidden.
                    try
                    {
                        // auto-filter on the ws MUST be removed
                        if (tplImportedWs.AutoFilter != null)
                        {
                            // Rows hidden by an active filter would be left out of the copy;
                            // turning AutoFilterMode off removes the filter before the explicit
                            // unhide below.
                            tplImportedWs.AutoFilterMode = false;
                        }

                        // Unhides every column and then every row of the template sheet.
                        tplImportedWs.Columns.EntireColumn.Hidden = false;
                        tplImportedWs.Rows.EntireRow.Hidden = false;
                    }
                    catch (Exception e)
                    {
                        Logger.Error("_GetXLS_Sub. Failed to make the entire worksheet visible.", e);
                    }
                }

                #endregion

                // Read before any cut, move or copy changes the template sheet, so the extents
                // computed below describe the template as it was opened.
                importedUsedRngBackup = tplImportedWs.UsedRange;

                // With no view permission, every data validation rule is deleted from the template
                // cells before anything is copied, so the local copy carries none.
                if (obj.getPermission() == ViewPermissionType.NONE)
                {
                    tplImportedWs.Cells.Validation.Delete();
                }

                // get new closing rows
                int rngLastRow = importedUsedRngBackup.Row + importedUsedRngBackup.Rows.Count - 1;
                // get new closing cols
                int rngLastCol = importedUsedRngBackup.Column + importedUsedRngBackup.Columns.Count - 1;

                // Name collection and the conflict prompt happen only on a template update. With
                // template_update false, names and conflictNames come back unchanged and
                // overrideExistingNames is never written.
                if (template_update)
                {
                    // in this way we can paste (copy/pasteSpecial) without selecting
                    try
                    {
                        ((_Worksheet)tplImportedWs).Activate();
                        // Selects every cell on the activated template sheet; a failure is ignored
                        // because the paste steps below do not depend on the selection succeeding.
                        tplImportedWs.Cells.Select();
                    }
                    catch
                    {
                        // selecting a non visible range raises an exception
                    }

                    // Template names are recorded first, then compared with local names, and then
                    // any clash is put to the user before any local sheet is changed.
                    Logger.Debug("Retrieving names...");
                    nmsTemplate = wbTemplateOriginal.Names;
                    if (nmsTemplate != null)
                    {
                        foreach (Name n in nmsTemplate)
                        {
                            // Names containing "_xlfn", the prefix Excel uses for internal
                            // function placeholders, are skipped and left in the template.
                            if (n != null && n.Name != null && !n.Name.Contains("_xlfn"))
                            {
                                try
                                {
                                    // Each name is recorded with its name, local name and both
                                    // reference formulas, then deleted from the template. A
                                    // failure on one name is logged and the loop goes on; a name
                                    // whose read failed is left in place and is not added.
                                    NamedRange tmpName = new NamedRange(n.Name, n.NameLocal, n.RefersTo.ToString(), n.RefersToLocal.ToString());
                                    names.Add(tmpName);
                                    n.Delete();
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Error in nameRange", e);
                                }
                            }
                        }
                        // Reset so the same variable can hold the local workbook's Names
                        // collection next.
                        nmsTemplate = null;
                    }

                    // obj.namesList is split on ':' into the names this object already owns;
                    // "Rate:Data!Total" gives {"Rate", "Data!Total"}. It stays null when the
                    // object has no list, and then every clash is reported.
                    string[] remoteNameslist = null;
                    if (obj.namesList != null)
                        remoteNameslist = obj.namesList.Split(':');

                    // process only wb names (remoteNameslist is a workbook-only names list)
                    List<NamedRange> wbNames = names.Where(name => !name.nameLocal.Contains("!")).ToList();
                    // Each local workbook name is compared by local name with every workbook-scope
                    // template name. The inner loop stops at the first match, so each local name
                    // adds at most one entry to conflictNames.
                    nmsTemplate = ((Workbook)obj.ws.Parent).Names;
                    if (nmsTemplate != null)
                    {
                        if (wbNames.Count > 0)
                        {
                            foreach (Name n in nmsTemplate)
                            {
                                foreach (NamedRange wbName in wbNames)
                                {
                                    if (n.NameLocal.Equals(wbName.nameLocal))
                                    {
                                        // On a re-import, a clash with a name already in
                                        // obj.namesList belongs to this object and is not
                                        // reported. On the first import the same clash is a
                                        // conflict, because the object owns no names yet.
                                        if (!first_import && remoteNameslist != null && Array.IndexOf(remoteNameslist, wbName.nameLocal) >= 0)
                                            break;
                                        conflictNames.Add(new NamedRange(wbName));
                                        break;
                                    }
                                }
                            }
                        }
                        nmsTemplate = null;
                    }

                    // search for conflicting names on the ws scope
                    if (obj.partialType != PartialType.FULL_SHEET)
                    {
                        List<NamedRange> wsNames = names.Where(name => name.nameLocal.Contains("!")).ToList();

                        nmsObj = obj.ws.Names;
                        if (nmsObj != null)
                        {
                            if (wsNames.Count > 0)
                            {
                                foreach (object wsName in nmsObj)
                                {
                                    // Only the part after the last '!' is compared: local
                                    // "Data!Total" and template "'My Sheet'!Total" both reduce to
                                    // "Total", so sheet prefixes do not matter.
                                    string[] nameSplitted = ((Name)wsName).NameLocal.Split('!');

                                    foreach (NamedRange remoteName in wsNames)
                                    {
                                        string tmpName = remoteName.nameLocal.Substring(remoteName.nameLocal.LastIndexOf('!') + 1);
                                        if (nameSplitted[nameSplitted.Length - 1].Equals(tmpName))
                                        {
                                            // On a re-import, a clash is ignored when any owned
                                            // name ends with "!" plus the bare name, for example
                                            // "Data!Total" for "Total".
                                            if (!first_import && remoteNameslist != null && remoteNameslist.FirstOrDefault(objName => objName.EndsWith("!" + tmpName)) != null)
                                                break;
                                            conflictNames.Add(new NamedRange(remoteName));
                                            break;
                                        }
                                    }
                                }
                            }
                            nmsObj = null;
                        }
                    }
                    Logger.Debug("Names retrieval completed");

                    // The user is asked only when a clash was found; otherwise
                    // overrideExistingNames keeps the value the caller passed in.
                    if (conflictNames.Count > 0)
                    {
                        string confNames = NamedRange.ToString(conflictNames);
                        Logger.Debug("Found already existing names: " + confNames);
                        string msg = string.Format(Strings.CONFLICTING_NAMES, confNames);

                        // 0x40000: topmost message box
                        var result = MessageBox.Show(msg, Strings.SPREADSHEETSPACE,
                                                     MessageBoxButtons.YesNoCancel,
                                                     MessageBoxIcon.Question, MessageBoxDefaultButton.Button3, (MessageBoxOptions)0x40000);
                        switch (result)
                        {
                            case DialogResult.Yes:
                                Logger.Debug("Override existing names");
                                overrideExistingNames = true;
                                break;

                            case DialogResult.No:
                                Logger.Debug("Keep existing names");
                                overrideExistingNames = false;
                                break;

                            // Cancel and any other result, such as closing the dialog, throw
                            // LanlerioAbortException. It passes through the outer catch and
                            // finally, so the template is still closed unsaved.
                            case DialogResult.Cancel:
                            default:
                                Logger.Debug("Abort operation");
                                Logger.Error("Exception in _GetXLS_Sub. User choose to abort operation due to conflicting names");
                                throw new LanlerioAbortException();
                        }
                    }
                }

                // This chain sets the source and destination ranges for each partial type before
                // any local content is changed.
                if (obj.partialType == PartialType.FULL_SHEET)
                {
                    // Only a re-import of an existing full sheet copies cells, from A1 to the last
                    // used template cell. A first import or a non-update leaves newPasteRng null,
                    // which moves the whole template sheet.
                    if (template_update && !first_import)
                        newPasteRng = tplImportedWs.Range[tplImportedWs.Cells[1, 1], tplImportedWs.Cells[rngLastRow, rngLastCol]];
                    else
                        newPasteRng = null;

                    // The destination anchor for full-sheet copies is A1 of the local sheet.
                    selectedRange = obj.ws.Cells[1, 1];
                }
                else if (obj.partialType == PartialType.INTERVAL)
                {
                    // Only a built-in Light, Medium or Dark table style is kept. A custom style,
                    // or a template sheet with no table, leaves tableStyle null, which sends the
                    // object to the general copy branch instead of the table branch.
                    if (obj.is_table)
                    {
                        try
                        {
                            obj.tableStyle = ((TableStyle)tplImportedWs.ListObjects[1].TableStyle).Name;
                            if (!obj.tableStyle.Contains("TableStyleMedium")
                                && !obj.tableStyle.Contains("TableStyleDark")
                                && !obj.tableStyle.Contains("TableStyleLight"))
                            {
                                obj.tableStyle = null;
                            }
                        }
                        catch
                        {
                            obj.tableStyle = null;
                        }
                    }
                    // Worked example: firstRemoteRow 2, firstRemoteCol 3, remoteRows 5 and
                    // remoteCols 4 give source C2:F6 in the template. The next line gives the
                    // same-sized destination, so with firstRow 10 and firstCol 1 it is A10:D14.
                    newPasteRng = tplImportedWs.Range[tplImportedWs.Cells[obj.firstRemoteRow, obj.firstRemoteCol], tplImportedWs.Cells[obj.firstRemoteRow + obj.remoteRows - 1, obj.firstRemoteCol + obj.remoteCols - 1]];
                    selectedRange = obj.ws.Range[obj.ws.Cells[obj.firstRow, obj.firstCol], obj.ws.Cells[obj.firstRow + obj.remoteRows - 1, obj.firstCol + obj.remoteCols - 1]];
                    // With firstRow 10 and firstCol 1, each name is shifted by 9 rows and 0
                    // columns, so a name on template row 1 ends up on local row 10.
                    foreach (NamedRange nr in names)
                    {
                        // offset computation is template ws relative
                        nr.OffsetNamedRange(obj.ws, obj.firstRow - 1, obj.firstCol - 1);
                    }
                }
                else if (obj.partialType == PartialType.CHART)
                {
                    // The first chart object on the template sheet is the one imported.
                    tmpChart = ((ChartObject)((_Worksheet)tplImportedWs).ChartObjects(1));
                }
                else
                {
                    // ERROR!
                    Logger.Error("Exception in _GetXls_Sub");
                    // Any other partial type stops here, before the local workbook has been
                    // changed; the finally block still closes the template.
                    throw new Exception("Unsupported partialType");
                }

                // The chart branch ends with its own return, so none of the range or sheet
                // branches below run for charts.
                if (tmpChart != null)
                {
                    // pos is the chart count on the local sheet before pasting. On a first import
                    // the pasted chart is appended at pos + 1 (2 existing charts give index 3). On
                    // an update the old chart is deleted first, so the new one sits at index pos.
                    int pos = ((ChartObjects)((_Worksheet)obj.ws).ChartObjects(System.Type.Missing)).Count;

                    if (first_import)
                    {
                        // Cut and Paste go through the clipboard; the chart is removed from the
                        // template, which is closed unsaved anyway.
                        tmpChart.Cut();
                        ((_Worksheet)obj.ws).Paste(System.Type.Missing, System.Type.Missing);
                        obj.chartObject = ((ChartObject)((_Worksheet)obj.ws).ChartObjects(pos + 1));
                        obj.chartName = obj.chartObject.Name;
                    }
                    else if (obj.chartObject != null)
                    {
                        try
                        {
                            //backup chart dimensions
                            double tTop = obj.chartObject.Top;
                            // The saved position and size are written back after the paste,
                            // because the pasted chart does not keep the replaced chart's
                            // geometry.
                            double tLeft = obj.chartObject.Left;
                            double tHeight = obj.chartObject.Height;
                            double tWidth = obj.chartObject.Width;

                            //find chart links in all objects of the worksheet
                            List<SSSObj> wsObjects = SSSObj.GetWsObjListInternal(obj.ws);
                            List<SSSObj> linkedChartObjs = new List<SSSObj>();

                            foreach (SSSObj tmpobj in wsObjects)
                            {
                                if ((tmpobj.partialType == PartialType.CHART) && (tmpobj.chartObject.Name == obj.chartObject.Name))
                                {
                                    linkedChartObjs.Add(tmpobj);
                                }
                            }

                            //delete chart
                            obj.chartObject.Delete();
                            // The old chart is deleted before the paste, which makes the count
                            // return to pos and puts the new chart at index pos.
                            tmpChart.Cut();
                            ((_Worksheet)obj.ws).Paste(System.Type.Missing, System.Type.Missing);
                            ChartObject tc = ((ChartObject)((_Worksheet)obj.ws).ChartObjects(pos));

                            //update chart links with the new object
                            foreach (SSSObj tmpobj in linkedChartObjs)
                            {
                                // Every linked object now refers to the new chart object.
                                tmpobj.chartObject = tc;
                            }

                            obj.chartName = obj.chartObject.Name;

                            //restore chart dimensions
                            obj.chartObject.Top = tTop;
                            obj.chartObject.Left = tLeft;
                            obj.chartObject.Height = tHeight;
                            obj.chartObject.Width = tWidth;
                        }
                        catch
                        {
                            // Any failure while replacing the chart is reported as
                            // LanlerioDeleteChartException; the original exception is not kept.
                            throw new LanlerioDeleteChartException();
                        }
                    }
                    else if (obj.wsChart != null)
                    {
                        //Paste chart option for CHART SHEETS DOWNLOAD and IMPORT UPDATE.
                        try
                        {
                            // The chart sheet's name is saved first because the old sheet is
                            // deleted, and the new sheet takes over that name afterwards.
                            string wsChartName = obj.wsChart.Name;
                            tmpChart.Name = wsChartName;

                            // Create the new chart sheet that receives the chart
                            Chart tempWS = (Chart)Addin.ActiveWorkbook.Charts.Add(System.Type.Missing, obj.wsChart, 1, System.Type.Missing);

                            //delete chart
                            obj.wsChart.Delete();
                            // Paste chart in the new created chart sheet
                            tmpChart.Cut();
                            ((_Chart)tempWS).Paste(System.Type.Missing);
                            // Renamed only after the old sheet is gone, so the name is free.
                            tempWS.Name = wsChartName;

                            obj.wsChart = tempWS;
                            obj.chartName = wsChartName;
                        }
                        catch
                        {
                            throw new LanlerioDeleteChartException();
                        }
                    }
                    else
                    {
                        // A re-import with neither an embedded chart nor a chart sheet on record
                        // cannot be placed and throws.
                        Logger.Error("not found current chartObject");
                        throw new LanlerioException("not found current chartObject");
                    }

                    // Moving CHART DATA SHEET (save its data)
                    try
                    {
                        // The target workbook is taken from whichever chart holder is set; with
                        // neither set, the old data sheet is not deleted.
                        Workbook ss_wb = null;
                        if (obj.chartObject != null)
                        {
                            ss_wb = (Workbook)obj.ws.Parent;
                        }
                        else if (obj.wsChart != null)
                        {
                            ss_wb = (Workbook)obj.wsChart.Parent;
                        }

                        if (obj.chartDataSheetName != null && ss_wb != null)
                        {
                            try
                            {
                                // The previous data sheet is unhidden and deleted. If it no longer
                                // exists, the Worksheets lookup throws and the failure is only
                                // logged, so the new data sheet still gets placed.
                                Worksheet toHide = (Worksheet)ss_wb.Worksheets[obj.chartDataSheetName];
                                toHide.Visible = XlSheetVisibility.xlSheetVisible;
                                toHide.Delete();
                            }
                            catch (Exception e)
                            {
                                Logger.Error("Error deleting chart data sheet", e);
                            }
                        }

                        // Excel keeps at least one visible sheet in every workbook, so a blank
                        // sheet is added to the template after the imported one before sheets are
                        // moved out.
                        wbTemplateOriginal.Worksheets.Add(System.Type.Missing, tplImportedWs, 1, System.Type.Missing);
                        Worksheet ws_n = GetChartDataSheetFromTemplate(wbTemplateOriginal);
                        // The template's data sheet is hidden before it is moved, so it arrives in
                        // the local workbook already hidden.
                        ws_n.Visible = XlSheetVisibility.xlSheetHidden;
                        int idx = 1;
                        Worksheet chosenSheet = null;
                        if (obj.chartObject != null)
                        {
                            ((_Worksheet)ws_n).Move(obj.ws, System.Type.Missing);
                            
                            // Chart data sheets should be moved to before bof object
                            idx = obj.ws.Index - 1;
                        }
                        else if (obj.wsChart != null)
                        {
                            object beforeSheet = null;
                            idx = 1;

                            // For a chart sheet, the data sheet goes before the first sheet,
                            // worksheet or chart sheet, that is not very hidden. With a very
                            // hidden sheet 1 and a visible sheet 2, idx stops at 2 and the moved
                            // data sheet takes index 2.
                            for (; idx <= ss_wb.Sheets.Count; idx++)
                            {
                                beforeSheet = ss_wb.Sheets[idx];
                                if (beforeSheet is Microsoft.Office.Interop.Excel.Worksheet)
                                {
                                    // ws or cs visibilities are indipendent
                                    if (((Microsoft.Office.Interop.Excel.Worksheet)beforeSheet).Visible == XlSheetVisibility.xlSheetVeryHidden)
                                        continue;

                                    break;
                                }
                                else if (beforeSheet is Microsoft.Office.Interop.Excel.Chart)
                                {
                                    // ws or cs visibilities are indipendent
                                    if (((Microsoft.Office.Interop.Excel.Chart)beforeSheet).Visible == XlSheetVisibility.xlSheetVeryHidden)
                                        continue;
                                    break;
                                }
                                else
                                {
                                    // no valid object found
                                    beforeSheet = null;
                                }
                            }
                            ((_Worksheet)ws_n).Move(beforeSheet, System.Type.Missing);
                        }

                        // The name is read back from the sheet now at idx because Excel renames a
                        // moved sheet whose name already exists in the target workbook, for
                        // example "Data (2)".
                        chosenSheet = (Worksheet)ss_wb.Sheets[idx];
                        obj.chartDataSheetName = chosenSheet.Name;
                    }
                    catch (Exception ex)
                    {
                        // A failure while relocating the data sheet is only logged; the chart
                        // itself has already been imported.
                        Logger.Error("Error moving chart data sheet", ex);
                    }
                    // Ends the chart import; the finally block still closes the template and hides
                    // the data sheet.
                    return;
                }
                else if (newPasteRng == null)
                {
                    // full sheet import: the template ws is moved into the local workbook
                    Core.RemoveAllEvents();
                    // Kept because after the move tplImportedWs and obj.ws are the same sheet, and
                    // its name changes below; the name rewrite at the end needs the template's
                    // original name.
                    string templateWsName = tplImportedWs.Name;
                    Workbook ss_wb = null;
                    try
                    {
                        // As in the chart branch, a blank sheet is added so the template keeps a
                        // visible sheet once its first sheet is moved out.
                        wbTemplateOriginal.Worksheets.Add(System.Type.Missing, tplImportedWs, 1, System.Type.Missing);
                        MoveTablesFromImportWs(obj, tplImportedWs, tables);
                        ss_wb = (Workbook)obj.ws.Parent;

                        int firstVisible = 1;
                        Worksheet firstVisibleWs = null;
                        // Finds the first local sheet that is not very hidden and moves the
                        // template sheet before it. If sheet 1 is very hidden and sheet 2 is
                        // visible, firstVisible is 2 and the imported sheet lands at index 2.
                        for (firstVisible = 1; firstVisible <= ss_wb.Sheets.Count; firstVisible++)
                        {
                            firstVisibleWs = (Worksheet)ss_wb.Sheets[firstVisible];
                            if (firstVisibleWs.Visible != XlSheetVisibility.xlSheetVeryHidden)
                                break;
                        }
                        ((_Worksheet)tplImportedWs).Move(firstVisibleWs, System.Type.Missing);

                        // Absolute last row and column of the template's used range; the next
                        // full-sheet update clears formats over A1 to this corner.
                        obj.lastTemplateColCount = rngLastCol;
                        obj.lastTemplateRowCount = rngLastRow;

                        // The moved sheet is read back by the index it was moved to and becomes
                        // the object's sheet.
                        obj.ws = (Worksheet)ss_wb.Worksheets[firstVisible];
                        // The add-in's active sheet is set to the first worksheet of the workbook,
                        // which differs from obj.ws when very hidden sheets come first.
                        Addin.ActiveWorksheet = (Worksheet)((Workbook)obj.ws.Parent).Worksheets[1];
                        Addin.ActiveWorkbook = (Workbook)obj.ws.Parent;

                        // When the imported sheet has embedded charts, the template's chart data
                        // sheet is brought in as well, and the old one is deleted first.
                        if (((ChartObjects)((_Worksheet)obj.ws).ChartObjects(System.Type.Missing)).Count > 0)
                        {
                            try
                            {
                                if (obj.chartDataSheetName != null)
                                {
                                    try
                                    {
                                        Worksheet toHide = (Worksheet)ss_wb.Worksheets[obj.chartDataSheetName];
                                        toHide.Visible = XlSheetVisibility.xlSheetVisible;
                                        toHide.Delete();
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error("Error deleting chart data sheet", e);
                                    }
                                }

                                Worksheet ws_n = GetChartDataSheetFromTemplate(wbTemplateOriginal);
                                ws_n.Visible = XlSheetVisibility.xlSheetHidden;
                                ((_Worksheet)ws_n).Move((Worksheet)ss_wb.Sheets[firstVisible], System.Type.Missing);
                                Worksheet chosenSheet = (Worksheet)ss_wb.Sheets[firstVisible];
                                obj.chartDataSheetName = chosenSheet.Name;
                            }
                            catch (Exception ex)
                            {
                                Logger.Error("Error moving chart data sheet", ex);
                            }
                        }
                    }
                    catch (Exception e1)
                    {
                        Logger.Error("Exception in _GetXls_Sub", e1);
                        // Rethrown after logging; the inner finally reattaches events before the
                        // outer catch runs.
                        throw e1;
                    }
                    finally
                    {
                        Core.AddAllEvents();
                    }

                    SSSObj.RemoveAll(obj.ws);

                    int attempt = 0;
                    bool nameAssigned = false;
                    // In this path ':' becomes a space, so "Q1/Q2: sales" becomes "Q1-Q2  sales";
                    // the text has the same length as obj.description.
                    string wsname = obj.description.Replace('/', '-').Replace('\\', '-').Replace('?', ' ')
                        .Replace('*', ' ').Replace(':', ' ').Replace('[', '(').Replace(']', ')');
                    do
                    {
                        string candidate;
                        if (attempt == 0)
                            candidate = wsname.Substring(0, Math.Min(obj.description.Length, 31));
                        else
                            candidate = wsname.Substring(0, Math.Min(obj.description.Length, 31 - (attempt.ToString().Length + 3))) + " (" + attempt.ToString() + ")";

                        try
                        {
                            // Setting Name throws when the candidate is taken or invalid; the
                            // catch logs it and the loop tries the next suffix. An identical name
                            // is not set again.
                            if (obj.ws.Name != candidate)
                                obj.ws.Name = candidate;
                            nameAssigned = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug("Name unavailable. " + candidate, ex);
                        }
                        attempt++;
                    } while (attempt != 100);

                    // A failed rename is only logged; the import still completes.
                    if (!nameAssigned)
                        Logger.Error("Name assign failed");

                    // References in both name lists that point at the template sheet's original
                    // name are rewritten to the local sheet's final name.
                    NamedRange.UpdateWorksheetName(names, templateWsName, obj.ws.Name);
                    NamedRange.UpdateWorksheetName(conflictNames, templateWsName, obj.ws.Name);
                }
                else if (obj.partialType == PartialType.INTERVAL && obj.is_table && obj.tableStyle != null)
                {
                    Logger.Info("GetXLS(). Copying and Pasting");

                    Core.RemoveAllEvents();
                    try
                    {
                        if (template_update)
                        {
                            if (obj.is_table)
                            {
                                ListObject table = tplImportedWs.ListObjects[1];
                                // Row count of the template table's full range, headers and totals
                                // included; it positions the totals row further down.
                                int originalRows = table.Range.Rows.Count;
                                // Widens the source from the stored interval to the whole table
                                // containing it.
                                newPasteRng = newPasteRng.ListObject.Range;

                                if (first_import)
                                {
                                    // Creating the pasting range (destination range)
                                    Range pastingRng = obj.ws.Cells[obj.firstRow, obj.firstCol];
                                    bool autofilterDropDownVisible = false;
                                    // The drop-down state is read from the template table before
                                    // the cut, so it can be applied to the table as it stands
                                    // after the move.
                                    autofilterDropDownVisible = table.ShowAutoFilterDropDown;

                                    // Range.Cut with a destination moves the whole table,
                                    // including its table object, to the local anchor cell. The
                                    // anchor is then resolved again to reach the moved table.
                                    newPasteRng.Cut(pastingRng);
                                    selectedRange = obj.ws.Range[obj.ws.Cells[obj.firstRow, obj.firstCol], obj.ws.Cells[obj.firstRow + obj.remoteRows - 1, obj.firstCol + obj.remoteCols - 1]];

                                    pastingRng = obj.ws.Cells[obj.firstRow, obj.firstCol];
                                    ListObject newTable = pastingRng.ListObject;
                                    // The drop-down setting can only be applied when the table
                                    // shows both headers and the filter; a failure is logged and
                                    // ignored.
                                    if (newTable.ShowHeaders && newTable.ShowAutoFilter)
                                    {
                                        try
                                        {
                                            newTable.ShowAutoFilterDropDown = autofilterDropDownVisible;
                                        }
                                        catch
                                        {
                                            Logger.Error("Exception in set ShowAutoFilterDropDown");
                                        }
                                    }
                                }
                                else
                                {
                                    // On a re-import the existing local table is kept, and only
                                    // its display options are taken from the template table.
                                    ListObject listObject = obj.GetRange(false).ListObject;

                                    listObject.ShowHeaders = table.ShowHeaders; // table header only when requested by user
                                    if (table.ShowHeaders && table.ShowAutoFilter)
                                    {
                                        try
                                        {
                                            listObject.ShowAutoFilterDropDown = table.ShowAutoFilterDropDown;
                                        }
                                        catch
                                        {
                                            Logger.Error("Exception in set ShowAutoFilterDropDown");
                                        }
                                    }
                                    listObject.ShowTableStyleColumnStripes = table.ShowTableStyleColumnStripes;
                                    listObject.ShowTableStyleFirstColumn = table.ShowTableStyleFirstColumn;
                                    listObject.ShowTableStyleLastColumn = table.ShowTableStyleLastColumn;
                                    listObject.ShowTableStyleRowStripes = table.ShowTableStyleRowStripes;
                                    listObject.ShowTotals = table.ShowTotals;

                                    int backupObjRows = listObject.Range.Rows.Count;
                                    int backupObjCols = listObject.Range.Columns.Count;

                                    // resize the table to fit the pasted values
                                    int totalsOffset = (newPasteRng.Rows.Count >= listObject.Range.Rows.Count || !listObject.ShowTotals) ? 0 : 1;
                                    int newLastRow = listObject.Range.Row + newPasteRng.Rows.Count - totalsOffset - 1;
                                    ResizeTableWithFilters(listObject, obj.ws.Range[obj.ws.Cells[listObject.Range.Row, listObject.Range.Column],
                                        obj.ws.Cells[newLastRow, listObject.Range.Column + newPasteRng.Columns.Count - 1]]);

                                    int newObjRows = listObject.Range.Rows.Count;
                                    int newObjCols = listObject.Range.Columns.Count;

                                    //Clear columns/rows out of the template bounds
                                    if (backupObjRows > newObjRows)
                                    {
                                        //table is shrinked
                                        ((Range)obj.ws.Range[obj.ws.Cells[listObject.Range.Row + newObjRows, listObject.Range.Column], obj.ws.Cells[listObject.Range.Row + backupObjRows - 1, listObject.Range.Column + backupObjCols - 1]]).Clear();
                                    }
                                    // Same for columns: the cleared block runs from the first
                                    // column past the new width to the old last column, over the
                                    // old row span.
                                    if (backupObjCols > newObjCols)
                                    {
                                        //table is shrinked
                                        ((Range)obj.ws.Range[obj.ws.Cells[listObject.Range.Row, listObject.Range.Column + newObjCols], obj.ws.Cells[listObject.Range.Row + backupObjRows - 1, listObject.Range.Column + backupObjCols - 1]]).Clear();
                                    }

                                    // if we have only one row on source table
                                    if (table.Range.Rows.Count == 1)
                                    {
                                        Range rngSource = tplImportedWs.Cells[newPasteRng.Row, newPasteRng.Column];
                                        Range rngDest = obj.ws.Cells[listObject.Range.Row, listObject.Range.Column];
                                        string tmpName = rngDest.ListObject.Name;

                                        rngSource.Copy(rngDest);

                                        if (table.Range.Columns.Count > 1) // more than one column
                                        {
                                            Range rngHeaderRest = tplImportedWs.Range[tplImportedWs.Cells[newPasteRng.Row, newPasteRng.Column + 1], tplImportedWs.Cells[newPasteRng.Row, newPasteRng.Column + newPasteRng.Columns.Count - 1]];
                                            Range rngHeaderRestDest = obj.ws.Cells[listObject.Range.Row, listObject.Range.Column + 1];
                                            rngHeaderRest.Copy(rngHeaderRestDest);
                                        }
                                        else
                                            rngDest.ListObject.Name = tmpName;
                                    }
                                    else
                                    {
                                        // paste the first row to list object first row
                                        Range rngHeader = tplImportedWs.Range[tplImportedWs.Cells[newPasteRng.Row, newPasteRng.Column], tplImportedWs.Cells[newPasteRng.Row, newPasteRng.Column + newPasteRng.Columns.Count - 1]];
                                        Range rngDest = obj.ws.Cells[listObject.Range.Row, listObject.Range.Column];
                                        // The template's first row is copied onto the local
                                        // table's first row.
                                        rngHeader.Copy(rngDest);

                                        // Without totals, template rows 2 to last are copied to
                                        // the table starting at its second row.
                                        if (!listObject.ShowTotals)
                                        {
                                            Range rngBody = tplImportedWs.Range[tplImportedWs.Cells[newPasteRng.Row + 1, newPasteRng.Column], tplImportedWs.Cells[newPasteRng.Row + newPasteRng.Rows.Count - 1, newPasteRng.Column + newPasteRng.Columns.Count - 1]];
                                            Range rngBodyDest = obj.ws.Cells[listObject.Range.Row + 1, listObject.Range.Column];
                                            rngBody.Copy(rngBodyDest);
                                        }
                                        else
                                        {
                                            // With totals shown, the body stops one row short of
                                            // the template's last row, and that last row is copied
                                            // on its own as the totals row.
                                            Range rngBody = tplImportedWs.Range[tplImportedWs.Cells[newPasteRng.Row + 1, newPasteRng.Column], tplImportedWs.Cells[newPasteRng.Row + newPasteRng.Rows.Count - 2, newPasteRng.Column + newPasteRng.Columns.Count - 1]];
                                            Range rngBodyDest = obj.ws.Cells[listObject.Range.Row + 1, listObject.Range.Column];
                                            rngBody.Copy(rngBodyDest);

                                            // paste the last row (totals) to list object last row
                                            Range rngTotals = tplImportedWs.Range[tplImportedWs.Cells[newPasteRng.Row + newPasteRng.Rows.Count - 1, newPasteRng.Column], tplImportedWs.Cells[newPasteRng.Row + newPasteRng.Rows.Count - 1, newPasteRng.Column + newPasteRng.Columns.Count - 1]];
                                            // The totals row goes to the table's first row plus
                                            // originalRows - 1: with the table at row 5 and a
                                            // 6-row template table, the totals land on row 10.
                                            Range rngTotalsDest = obj.ws.Cells[listObject.Range.Row + originalRows - 1, listObject.Range.Column];
                                            rngTotals.Copy(rngTotalsDest);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                newPasteRng.Copy(selectedRange);

                                if (obj.type == ObjType.PRIVATE_DB)
                                {
                                    try
                                    {
                                        List<HyperlinkInfo> tmp = BackupHyperlinks(newPasteRng);
                                        selectedRange.ClearContents();
                                        RestoreHyperlinks(selectedRange, tmp);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error("Exception ClearContents in _GetXls_Sub2", e);
                                    }
                                }
                            }
                        }

                        // The template sheet still has its own name here, so name references to it
                        // can be rewritten to the local sheet's name.
                        NamedRange.UpdateWorksheetName(names, tplImportedWs.Name, obj.ws.Name);
                        NamedRange.UpdateWorksheetName(conflictNames, tplImportedWs.Name, obj.ws.Name);

                        obj.lastTemplateColCount = rngLastCol;
                        obj.lastTemplateRowCount = rngLastRow;
                    }
                    catch (Exception e2)
                    {
                        Logger.Error("Exception in _GetXls_Sub2", e2);
                        throw e2;
                    }
                    finally
                    {
                        Core.AddAllEvents();
                    }
                }
                else
                {
                    // Handles full-sheet re-imports, plain intervals, and tables whose style was
                    // not a built-in one.
                    Logger.Info("GetXLS(). Copying and Pasting");

                    Core.RemoveAllEvents();
                    try
                    {
                        if (template_update)
                        {
                            // A table copied without its built-in style gets its header row and
                            // body copied in two calls; the body goes to the row below the
                            // destination's top row.
                            if (obj.is_table && obj.partialType == PartialType.INTERVAL)
                            {
                                // copy header and data separately
                                Worksheet srcWs = newPasteRng.Worksheet;
                                Range rngHeader = srcWs.Range[srcWs.Cells[newPasteRng.Row, newPasteRng.Column],
                                    srcWs.Cells[newPasteRng.Row, newPasteRng.Column + newPasteRng.Columns.Count - 1]];
                                Range rngBody = srcWs.Range[srcWs.Cells[newPasteRng.Row + 1, newPasteRng.Column],
                                    srcWs.Cells[newPasteRng.Row + newPasteRng.Rows.Count - 1, newPasteRng.Column + newPasteRng.Columns.Count - 1]];
                                Range rngHeaderDest = selectedRange;
                                Range rngBodyDest = obj.ws.Cells[selectedRange.Row + 1, selectedRange.Column];

                                rngHeader.Copy(rngHeaderDest);
                                rngBody.Copy(rngBodyDest);
                            }
                            else if (obj.partialType == PartialType.FULL_SHEET)
                            {
                                // Formats from the previous import are cleared over A1 to the last
                                // stored template corner, so a 20-row, 8-column extent clears
                                // A1:H20. Nothing is cleared when no extent was stored yet.
                                if (obj.lastTemplateRowCount > 0 && obj.lastTemplateColCount > 0)
                                {
                                    if (!(bool)((Range)obj.ws.Range[obj.ws.Cells[1, 1], obj.ws.Cells[obj.lastTemplateRowCount, obj.lastTemplateColCount]]).ClearFormats())
                                        Logger.Error("FAILED TO CLEAR FORMATS!!!!!!!!!!!!!");
                                }

                                MoveTablesFromImportWs(obj, tplImportedWs, tables);

                                // Rows.Count and Columns.Count on the whole sheet give the full
                                // grid size, so the copy below covers every cell of the template
                                // sheet.
                                int wsRows = tplImportedWs.Rows.Count;
                                int wsCols = tplImportedWs.Columns.Count;
                                if (((ChartObjects)((_Worksheet)tplImportedWs).ChartObjects(System.Type.Missing)).Count > 0)
                                {
                                    Worksheet tmpWS = null;
                                    try
                                    {
                                        tmpWS = GetChartDataSheetFromTemplate(wbTemplateOriginal);
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error("Error retrieving chart data sheet from template", e);
                                    }

                                    // With no data sheet found in the template, the whole grid is
                                    // cut instead of copied; otherwise it is copied.
                                    if (tmpWS == null)
                                    {
                                        tplImportedWs.Range[tplImportedWs.Cells[1, 1], tplImportedWs.Cells[wsRows, wsCols]].Cut(selectedRange);
                                    }
                                    else
                                    {
                                        tplImportedWs.Range[tplImportedWs.Cells[1, 1], tplImportedWs.Cells[wsRows, wsCols]].Copy(selectedRange);
                                    }

                                    try
                                    {
                                        Worksheet hideWS = null;
                                        Workbook ss_wb = (Workbook)obj.ws.Parent;
                                        // The local data sheet is looked up by its stored name. A
                                        // missing sheet makes the lookup throw, which is only
                                        // logged and leaves hideWS null.
                                        if (obj.chartDataSheetName != null)
                                        {
                                            try
                                            {
                                                hideWS = (Worksheet)ss_wb.Worksheets[obj.chartDataSheetName];
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Error("Error deleting chart data sheet", e);
                                            }
                                        }

                                        // No local data sheet yet: the template's data sheet is
                                        // hidden, moved before the first sheet that is not very
                                        // hidden, and its name, possibly renamed by Excel, is
                                        // recorded.
                                        if (hideWS == null && tmpWS != null)
                                        {
                                            // no prior pasted chart data, needs to be moved here
                                            int idx = 1;
                                            Worksheet firstVisibleWs = null;
                                            for (idx = 1; idx <= ss_wb.Sheets.Count; idx++)
                                            {
                                                firstVisibleWs = (Worksheet)ss_wb.Sheets[idx];
                                                if (firstVisibleWs.Visible != XlSheetVisibility.xlSheetVeryHidden)
                                                    break;
                                            }
                                            tmpWS.Visible = XlSheetVisibility.xlSheetHidden;
                                            ((_Worksheet)tmpWS).Move((Worksheet)ss_wb.Sheets[idx], System.Type.Missing);
                                            hideWS = (Worksheet)ss_wb.Sheets[idx];
                                            obj.chartDataSheetName = hideWS.Name;
                                        }
                                        else if (hideWS != null)
                                        {
                                            // An existing local data sheet keeps its name and
                                            // place. Its used range is cleared and refilled from
                                            // A1 with the template data, from A1 to the far corner
                                            // of the template's used range.
                                            hideWS.UsedRange.Clear();
                                            if (tmpWS != null)
                                            {
                                                // paste from template
                                                Range tmpRng = tmpWS.Range[tmpWS.Cells[1, 1], tmpWS.UsedRange];
                                                Range hideRng = hideWS.Cells[1, 1];
                                                tmpRng.Copy(hideRng);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Error("Error moving chart data sheet", e);
                                    }
                                }
                                else
                                {
                                    // Without charts, the whole template grid is copied to A1 of
                                    // the local sheet.
                                    tplImportedWs.Range[tplImportedWs.Cells[1, 1], tplImportedWs.Cells[wsRows, wsCols]].Copy(selectedRange);
                                }
                            }
                            else
                            {
                                newPasteRng.Copy(selectedRange);
                            }

                            // For PRIVATE_DB objects the pasted values are removed but hyperlinks
                            // are saved first and restored afterwards, so formatting and links
                            // stay and the values go. A full sheet clears its used range; other
                            // types clear only the destination.
                            if (obj.type == ObjType.PRIVATE_DB)
                            {
                                try
                                {
                                    List<HyperlinkInfo> tmp = BackupHyperlinks(obj.GetRange(false));
                                    if (obj.partialType == PartialType.FULL_SHEET)
                                        obj.ws.UsedRange.ClearContents();
                                    else
                                        selectedRange.ClearContents();
                                    RestoreHyperlinks(obj.GetRange(false), tmp);
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Exception ClearContents in _GetXls_Sub", e);
                                }
                            }
                        }

                        NamedRange.UpdateWorksheetName(names, tplImportedWs.Name, obj.ws.Name);
                        NamedRange.UpdateWorksheetName(conflictNames, tplImportedWs.Name, obj.ws.Name);

                        // Stored for the next full-sheet update's format clearing.
                        obj.lastTemplateColCount = rngLastCol;
                        obj.lastTemplateRowCount = rngLastRow;
                    }
                    catch (Exception e2)
                    {
                        Logger.Error("Exception in _GetXls_Sub3", e2);
                        throw e2;
                    }
                    finally
                    {
                        Core.AddAllEvents();
                    }
                }
            }
            catch (Exception e2)
            {
                Logger.Error("Exception in _GetXls_Sub", e2);
                // Every failure, including the user's abort, reaches the caller after the finally
                // block below has run.
                throw e2;
            }
            finally
            {
                // Alerts are switched off and events detached again so that closing the unsaved
                // template raises no prompt and triggers no local handler.
                Core.application.DisplayAlerts = false;
                Core.RemoveAllEvents();
                try
                {
                    Logger.Debug("Close() WB 1/2");
                    // The Cut and Copy steps above leave template content on the clipboard, so it
                    // is emptied before the template closes.
                    ClearClipboard();

                    // close this tmp workbook
                    if (wbTemplateOriginal != null)
                    {
                        ((_Workbook)wbTemplateOriginal).Close(false, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    }
                    // Runs on every exit path, including the early return when no template file
                    // exists.
                    HideChartDataSheet(obj);
                    Logger.Debug("Close() WB 2/2");
                }
                catch (Exception e2)
                {
                    Logger.Error("Exception in _GetXLS_Sub", e2);
                    // An exception thrown here replaces any exception already propagating from the
                    // try block.
                    throw e2;
                }
                finally
                {
                    Core.AddAllEvents();
                }

                try
                {
                    // Alerts are turned back on last, in their own try, so a failure here is only
                    // logged and does not mask the import's outcome.
                    Core.application.DisplayAlerts = true;
                }
                catch (Exception e2)
                {
                    Logger.Error("Exception in set of Core.application.DisplayAlerts", e2);
                }
            }
        }
    }
}
