/*
 * Builds a standalone .xlsx workbook from one BELLERO object. It opens a copy of the source
 * workbook and a new blank workbook in the same Excel instance, then fills the new one in one of
 * three ways. For FULL_SHEET it copies the whole sheet and carries over the theme, storing chart
 * data on a very hidden sheet. For a cell range it pastes column widths, rows, formats and values
 * in several passes and trims the columns around them. For CHART it pastes the chart and stores
 * its data on a hidden sheet. Names are either cleaned in place or filtered to the exported range
 * and re-created, with their list written back to obj.namesList. The Excel clipboard is shared by
 * every step, so each Copy must be followed by its own paste before the next Copy, and both
 * workbooks are always closed in the finally block.
 */
using FarPoint.Win.Spread;
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Net.NetworkInformation;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    partial class Functions
    {
        //Copies the selected part of obj from copy_filename into a new workbook saved as dest_filename.
        private static void _PutXLS_Sub(String copy_filename, String dest_filename, SSSObj obj)
        {
            Logger.Info("PutXLS(). Cutting...");
            // These COM references are declared before the try so that the finally block can close
            // whichever workbooks were opened before a failure.
            Workbook copy_wb = null;
            Workbook dest_wb = null;
            Worksheet srcWs = null;

            Worksheet dstWs = null;
            Range copyRange = null;
            ChartObject chart = null;
            // In CHART mode only one of chart (an embedded chart object) and ObjWorkSheet (a chart
            // sheet taken from obj.wsChart) is filled.
            global::Microsoft.Office.Interop.Excel.Chart ObjWorkSheet = null;

            // wsNames reads the names of the opened copy for partial exports, and dstNames reads
            // the names of the new workbook.
            global::Microsoft.Office.Interop.Excel.Names wsNames = null;
            global::Microsoft.Office.Interop.Excel.Names dstNames = null;

            try
            {
                // The same Workbooks collection opens the copy and adds the destination, so both
                // live in one Excel instance and Sheet.Copy and clipboard pastes work between
                // them.
                Workbooks catWB = Core.application.Workbooks;
                // The copy is opened writable (ReadOnly false) because the full-sheet path removes
                // BELLERO objects from its sheets before the theme is read; it is still never
                // saved, since Saved is forced to true before closing.
                copy_wb = catWB.Open(copy_filename, Type.Missing, false);


                //We may want to cut only a worksheet, partial selection or a range.
                Excel.Worksheet ws = obj.ws;
                // obj.ws belongs to the live workbook, so the matching sheet in the opened copy is
                // found by name. In CHART mode this lookup is skipped and srcWs stays null until
                // it is reused for the hidden data sheet.
                if (obj.partialType != PartialType.CHART)
                    srcWs = copy_wb.Worksheets[ws.Name];
                //And we want to paste everything in a single new sheet
                dest_wb = catWB.Add(1);

                //To copy in workbook Excel 2002 sheet names must be different
                copy_wb.Activate();
                // dstWs starts as the single blank sheet created by Add(1). The FULL_SHEET branch
                // later replaces it with the copied sheet.
                dstWs = dest_wb.Sheets[1];

                if (obj.partialType == PartialType.CHART)
                {
                    // Any failure while picking the chart, including reading obj.chartObject or
                    // obj.wsChart, is reported as the same LanlerioDeleteChartException.
                    try
                    {
                        // If both are set, the embedded chart object takes precedence over the
                        // chart sheet.
                        if (obj.chartObject != null)
                        {
                            chart = obj.chartObject;
                        }
                        else if (obj.wsChart != null)
                        {
                            ObjWorkSheet = obj.wsChart;
                        }
                        else
                        {
                            // This throw is caught by the catch just below, which raises the same
                            // exception type again.
                            throw new Client.Common.LanlerioDeleteChartException();
                        }
                    }
                    catch
                    {
                        throw new Client.Common.LanlerioDeleteChartException();
                    }
                }

                // copiar los datos existentes de los graficos de las hojas seleccionadas 
                else if (obj.partialType == PartialType.FULL_SHEET)
                {
                    //If we write the whole worksheet, we paste it from new (avoiding this, we wouldn't get theme as colors or fonts)
                    srcWs.Copy(Type.Missing, dest_wb.Sheets[dest_wb.Sheets.Count]);

                    // Any failure while removing objects or moving the theme is only logged, so
                    // the export goes on with the destination's default theme.
                    try
                    {
                        //We remove the BELLERO objects from the copied workbook
                        foreach (Excel.Worksheet copiedWs in copy_wb.Worksheets)
                        {
                            // This runs after the sheet was already copied into dest_wb, so the
                            // copy there still holds its BELLERO objects. Those are removed from
                            // dstWs further down.
                            SSSObj.RemoveAll(copiedWs);
                        }

                        //First, we update selected theme with Theme of temporal excel file, which does not applies any Stile
                        //We do it in this order because in dest (temporal by excel) has no style applied and then we will have
                        //nice desing of lanlerio (src) testing on Libre Office we dont get this behaviour, it is only impacting Excel
                        Excel.Worksheet aux = copy_wb.Worksheets[1] as Worksheet;
                        // The theme is read through ActiveWorkbook, so the copy must be the active
                        // workbook at this point.
                        aux.Activate();
                        // If there is no active workbook this yields null, and the whole theme
                        // transfer is skipped.
                        OfficeTheme theme = (Core.application.ActiveWorkbook?.Theme);

                        if (theme != null)
                        {
                            // Both schemes are written to fixed file names in the temp folder and
                            // are overwritten on each export. The CHART branch uses the same two
                            // paths.
                            theme.ThemeColorScheme.Save(Path.GetTempPath() + "tmpColorScheme.xml");
                            theme.ThemeFontScheme.Save(Path.GetTempPath() + "tmpFontScheme.xml");

                            //Second, we update selected LanleRio file with new Theme, clean from styles
                            aux = dest_wb.Worksheets[1] as Worksheet;
                            aux.Activate();

                            // These loads apply to dest_wb only because its first sheet was
                            // activated just above.
                            Core.application.ActiveWorkbook.Theme.ThemeColorScheme.Load(Path.GetTempPath() + "tmpColorScheme.xml");
                            Core.application.ActiveWorkbook.Theme.ThemeFontScheme.Load(Path.GetTempPath() + "tmpFontScheme.xml");

                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in get Theme", e);
                    }

                    // Deletes the blank sheet made by Add(1). The copied sheet was placed after
                    // it, so it now becomes the first sheet. Excel cannot delete the only sheet,
                    // which is why the copy had to come first.
                    dest_wb.Activate();
                    (dest_wb.Worksheets[1] as Worksheet).Activate();
                    (dest_wb.Worksheets[1] as Worksheet).Delete();

                    // From here on dstWs is the copied sheet, not the deleted blank one.
                    dstWs = dest_wb.Worksheets[1] as Worksheet;
                    // When the object is not a Graph, the source data of every chart on the copied
                    // sheet is stored on a separate hidden sheet through CopyChartValues.
                    if (dstWs.ChartObjects(Type.Missing).Count > 0
                        && obj.type != Client.Common.ObjType.Graph)
                    {
                        //Insert hidden worksheet after the last one
                        Worksheet dest_chartSheet = null;
                        // The new sheet is added after the last one so that dstWs stays
                        // Worksheets[1]. dstWs is activated again because Add makes the new sheet
                        // active.
                        dest_chartSheet = dest_wb.Worksheets.Add(After: dest_wb.Worksheets[dest_wb.Worksheets.Count]) as Worksheet;
                        dstWs.Activate();

                        // A very hidden sheet cannot be unhidden from the Excel interface, only
                        // from code.
                        dest_chartSheet.Visible = XlSheetVisibility.xlSheetVeryHidden;
                        String wsPattern = @"BELLERO_CHART_DATA";
                        // SetWorksheetName receives the pattern, and the name it actually assigns
                        // is read back on the next line rather than assumed.
                        SetWorksheetName(dest_chartSheet, wsPattern);
                        String new_WS_name = dest_chartSheet.Name;

                        // start_row and series_id are passed by ref. This way each chart's data is
                        // written below that of the previous chart on the same hidden sheet, and
                        // the series numbering carries on instead of restarting.
                        int start_row = 1;
                        int series_id = 0;
                        foreach (ChartObject chartObject in dstWs.ChartObjects(Type.Missing))
                        {
                            //InsertarÃ­amos Title a los charts
                            if (chartObject.Chart.HasTitle)
                                chartObject.Chart.ChartTitle.Text = chartObject.Chart.ChartTitle.Text;

                            // As with the chart title just above, each primary axis title gets its
                            // displayed text written back as fixed text, so it no longer depends
                            // on a linked cell.
                            foreach (Axis item in (chartObject.Chart.Axes(Type.Missing, XlAxisGroup.xlPrimary)))
                            {
                                if (item.HasTitle)
                                    item.AxisTitle.Text = item.AxisTitle.Text;
                            }

                            CopyChartValues(chartObject, dstWs, dest_chartSheet, ref start_row, ref series_id);
                        }
                    }

                    //Se manda la hoja como tipo grafica
                    if (obj.type == Client.Common.ObjType.Graph)
                    {
                        // For Graph objects the used range is copied and pasted as values onto its
                        // own top-left cell, which turns every formula on the exported sheet into
                        // a constant.
                        Range rng = dstWs.UsedRange;
                        rng.Copy(Type.Missing);
                        dstWs.Cells[rng.Row, rng.Column].PasteSpecial(XlPasteType.xlPasteValues);
                    }
                    // Removes the BELLERO objects that the sheet copy brought into the
                    // destination.
                    SSSObj.RemoveAll(dstWs);
                    // Leaving copyRange null skips the range-pasting block below, because the full
                    // sheet is already in place.
                    copyRange = null;//no copia todo el sheet
                }
                else if (obj.type == Client.Common.ObjType.Graph)//es sheet, se manda graph
                {
                    // traemos los datos de la columna
                    copyRange = srcWs.Range[srcWs.Cells[obj.firstRow, obj.firstCol], srcWs.Cells[obj.firstRow + obj.remoteRows - 1, obj.firstCol + obj.remoteCols - 1]].SpecialCells(XlCellType.xlCellTypeVisible, Type.Missing);
                }
                else if (obj.partialType == PartialType.INTERVAL)
                {
                    // For example, firstRow 3, firstCol 2, rows 4 and cols 5 give B3:F6. Unlike
                    // the Graph case above, this uses rows/cols rather than remoteRows/remoteCols
                    // and keeps hidden cells.
                    copyRange = srcWs.Range[srcWs.Cells[obj.firstRow, obj.firstCol], srcWs.Cells[obj.firstRow + obj.rows - 1, obj.firstCol + obj.cols - 1]];
                }

                Logger.Debug("Retrieving names to export...");
                // namedList holds the names to re-create in the destination. namesList is the same
                // set joined with ':', for example "Total:Header".
                List<NamedRange> namedList = new List<NamedRange>();
                String namesList = "";

                if (obj.partialType != PartialType.CHART)
                {
                    // Copying a full sheet already brought its names into dest_wb, so they are
                    // cleaned in place there instead of being rebuilt.
                    if (obj.partialType == PartialType.FULL_SHEET)
                    {
                        dstNames = dest_wb.Names;
                        if (dstNames != null)
                        {
                            foreach (Excel.Name name in dstNames)
                            {
                                // Names containing _xlfn are left untouched and are not listed.
                                if (name != null && name.Name != null && !name.Name.Contains("_xlfn"))
                                {
                                    try
                                    {
                                        // A name whose text or reference, in either invariant or
                                        // local form, contains REF! is deleted.
                                        if (name.Name.Contains("REF!") || name.NameLocal.Contains("REF!")
                                            || name.RefersTo.ToString().Contains("REF!") || name.RefersToLocal.ToString().Contains("REF!"))
                                        {
                                            name.Delete();
                                        }
                                        else if (Core.IsXLCVErr(Core.application.Evaluate(name.RefersTo), Core.CVErrEnum.ErrName))
                                        {
                                            // A name whose RefersTo evaluates to the error that
                                            // Core.IsXLCVErr matches as ErrName is deleted as
                                            // well.
                                            name.Delete();
                                        }
                                        else
                                        {
                                            // The ':' separator is added only between entries, so
                                            // one name gives "A" and two give "A:B".
                                            if (!namesList.Equals(""))
                                                namesList += ":";
                                            namesList += name.Name;
                                        }
                                    }
                                    catch
                                    {
                                        // If reading or deleting the name fails, the name stays in
                                        // the workbook but is left out of namesList.
                                        Logger.Debug("Error removing name: " + name.Name);
                                    }
                                }
                            }
                            dstNames = null;
                        }

                    }
                    else
                    {
                        // For partial exports, names are read from the source copy and kept only
                        // when they lie wholly inside copyRange.
                        wsNames = copy_wb.Names;
                        if (wsNames != null)
                        {
                            // Intersect is called through the Application of obj.ws, even though
                            // both ranges belong to the opened copy.
                            Excel.Application application = obj.ws.Application;
                            Excel.Worksheet worksheet = copyRange.Worksheet;

                            foreach (Excel.Name name in wsNames)
                            {
                                if (name != null && name.Name != null && !name.Name.Contains("_xlfn"))
                                {
                                    Excel.Range local = null;
                                    try
                                    {
                                        // RefersToRange throws for names that point to constants,
                                        // formulas or other names; those names are skipped.
                                        local = name.RefersToRange;
                                    }
                                    catch
                                    {
                                        Logger.Debug("Cannot evaluate RefersToRange for name: " + name.Name + ", this name refers to other names or formulas -> Skipping");
                                        continue;
                                    }

                                    Excel.Worksheet nameWS = local.Worksheet;

                                    //Only names inside selected worksheet
                                    {
                                        // Only names on the sheet with the same name as the copied
                                        // range's sheet are considered.
                                        if (local != null && nameWS.Name.Equals(worksheet.Name))
                                        {
                                            Excel.Range result = application.Intersect(local, copyRange,
              Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing, Type.Missing,
              Type.Missing, Type.Missing, Type.Missing);
                                            // The name is kept only when its intersection with the
                                            // copy has as many rows and columns as the name
                                            // itself. For example, a name on B2:B10 against a copy
                                            // of A1:C5 intersects to B2:B5, which is 4 rows
                                            // instead of 9, so it is dropped.
                                            if (result != null && result.Rows.Count == local.Rows.Count && result.Columns.Count == local.Columns.Count)
                                            {
                                                NamedRange namedRange = new NamedRange(name.Name, name.NameLocal, name.RefersTo.ToString(), name.RefersToLocal.ToString());
                                                // The offsets are 1 minus the copy's first row and
                                                // column. A copy starting at C5 gives -4 and -2, the
                                                // shift that brings C5 to A1, where the range is
                                                // pasted.
                                                namedRange.OffsetNamedRange(obj.ws, (1 - copyRange.Row), (1 - copyRange.Column));
                                                namedList.Add(namedRange);

                                                if (!namesList.Equals(""))
                                                    namesList += ":";
                                                namesList += name.Name;
                                            }
                                        }
                                    }
                                }
                            }
                            wsNames = null;
                        }
                    }
                }
                // This is written even when empty, as in CHART mode, where no names are gathered.
                obj.namesList = namesList;
                Logger.Debug("Exporting names: " + obj.namesList);


                //"Original" or "Copied"
                if (copyRange != null)
                {
                    // The Graph path works on visible cells only and ends with values and number
                    // formats instead of formulas.
                    if (obj.type == Client.Common.ObjType.Graph)
                    {
                        // traemos datos de la columna
                        Range copyRange2 = null;

                        // The first paste puts column widths at the same column index as the
                        // source, so the widths line up before the left-hand columns are removed.
                        copyRange.SpecialCells(XlCellType.xlCellTypeVisible, Type.Missing).Copy(Type.Missing);

                        copyRange2 = dest_wb.Sheets[1].Cells[1, copyRange.Column];
                        copyRange2.PasteSpecial(XlPasteType.xlPasteColumnWidths);

                        //0) Columns width gets copied from range                       
                        Range copyAllRowsAllCols = srcWs.Rows[string.Format("{0}:{1}", obj.firstRow, (obj.firstRow + obj.rows) - 1)].SpecialCells(XlCellType.xlCellTypeVisible, Type.Missing);
                       
                        // Whole visible source rows are copied into row 1 of the destination,
                        // bringing row heights along. Cells outside the selected columns are
                        // trimmed afterwards.
                        copyAllRowsAllCols.Copy(dest_wb.Sheets[1].Rows[(Object)1]);

                        //2) Remove gap between left column and original columns                        
                        if (copyRange.Column > 1)
                        {
                            // Deletes whole columns A up to the one before the copy's first
                            // column, so the data starts in column A. A copy starting at column D
                            // removes A:C.
                            dest_wb.Sheets[1].Range[dest_wb.Sheets[1].Cells[1, 1],
                            dest_wb.Sheets[1].Cells[obj.rows + 1, copyRange.Column - 1]].EntireColumn.Delete(Type.Missing);
                        }

                        //3)Paste formats, in first cel transfers also col widths
                        copyRange.SpecialCells(XlCellType.xlCellTypeVisible, Type.Missing).Copy(Type.Missing);
                        // The full paste with the source theme brings formats and widths, and the
                        // values paste right after overwrites formulas with their results.
                        dest_wb.Sheets[1].Cells[(object)1, (object)1].PasteSpecial(XlPasteType.xlPasteAllUsingSourceTheme);
                        //4)Paste values. Can not be all in single PasteSpecial()                    
                        copyRange.SpecialCells(XlCellType.xlCellTypeVisible, Type.Missing).Copy(Type.Missing);
                        // Copy is called again before this paste because each PasteSpecial uses
                        // whatever was last placed on the clipboard.
                        dest_wb.Sheets[1].Cells[(object)1, (object)1].PasteSpecial(XlPasteType.xlPasteValuesAndNumberFormats);

                        //5) Remove the cells at the right of the copied columns
                        dest_wb.Sheets[1].Range[dest_wb.Sheets[1].Cells[(object)1, (object)(obj.cols + 1)],
                            dest_wb.Sheets[1].Cells[(Object)(obj.rows + 1), (Object)(dest_wb.Sheets[1].Columns.Count)]].Delete((Object)XlDeleteShiftDirection.xlShiftToLeft);

                        //Remove buttons and lock file as an independent Excel.Table
                        {
                            // The gridline setting of the window that was active before the switch
                            // is copied onto the destination window.
                            bool bgridlines = Core.application.ActiveWindow.DisplayGridlines;
                            dest_wb.Sheets[1].Activate();
                            Core.application.ActiveWindow.DisplayGridlines = bgridlines;

                            // If A1 lies in a table, Unlist turns it back into a plain range.
                            if (dest_wb.Sheets[1].Cells[1, 1].ListObject != null)
                                dest_wb.Sheets[1].Cells[1, 1].ListObject.Unlist();
                        }
                    }
                    //Create Excel.Table from range.
                    else
                    {
                        //Store ShowAutoFilterDropDown before deleting the rows.
                        bool origShowAutoFilterDropDown = false;
                        if (obj.is_table)
                        {
                            // The drop-down flag is read before ShowAllData changes the table,
                            // then restored on the exported table further down.
                            origShowAutoFilterDropDown = copyRange.ListObject.ShowAutoFilterDropDown;
                            //Removing filter and hiding auto filter drop down simplifies getting dimensions, 
                            //allows saving filters with auto filter drop down hidden
                            copyRange.ListObject.AutoFilter?.ShowAllData();
                        }

                        {
                            //1) Copy full columns from original sheet (range can be only some rows & cols)
                            Range copyInterestingCols = dest_wb.Sheets[1].Cells[1, copyRange.Column];
                            // The range must be on the clipboard before the column-width paste on
                            // the next line.
                            copyRange.Copy(Type.Missing);

                            copyInterestingCols.PasteSpecial(XlPasteType.xlPasteColumnWidths);

                            //0) Columns width gets copied from range                       
                            Range copyAllRowsAllCols = srcWs.Rows[string.Format("{0}:{1}", obj.firstRow, (obj.firstRow + obj.rows) - 1)];
                            // Unlike the Graph path, whole rows are copied here, including hidden
                            // ones.
                            copyAllRowsAllCols.Copy(dest_wb.Sheets[1].Rows[(Object)1]);

                            //1) Remove gap between left column and original columns                        
                            if (copyRange.Column > 1)
                            {
                                // This uses the same gap removal as the Graph path: column D as
                                // the first copied column deletes A:C.
                                dest_wb.Sheets[1].Range[dest_wb.Sheets[1].Cells[1, 1],
                                dest_wb.Sheets[1].Cells[obj.rows + 1, copyRange.Column - 1]].EntireColumn.Delete(Type.Missing);
                            }

                            
                            //2)Paste formats, in first cel transfers also col widths
                            copyRange.Copy(Type.Missing);
                            // Here a single full paste is enough because formulas are kept.
                            dest_wb.Sheets[1].Cells[(object)1, (object)1].PasteSpecial(XlPasteType.xlPasteAllUsingSourceTheme);

                            //3) Remove the cells at the right of the copied columns
                            dest_wb.Sheets[1].Range[dest_wb.Sheets[1].Cells[(object)1, (object)(obj.cols + 1)],
                                dest_wb.Sheets[1].Cells[(Object)(1 + obj.rows), (Object)(dest_wb.Sheets[1].Columns.Count)]].Delete((Object)XlDeleteShiftDirection.xlShiftToLeft);
                        }
                        
                        //Remove buttons and lock file as an independent Excel.Table
                        {
                            // The gridline setting is carried over exactly as in the Graph path.
                            bool bgridlines = Core.application.ActiveWindow.DisplayGridlines;
                            dest_wb.Sheets[1].Activate();
                            Core.application.ActiveWindow.DisplayGridlines = bgridlines;

                            if(obj.is_table)
                                if (dest_wb.Sheets[1].ListObjects.Count > 0)
                                {
                                    // Only the first table of the exported sheet gets the stored
                                    // drop-down flag, and only when it shows both headers and the
                                    // autofilter. A failure to set it is just logged.
                                    var spreadList = dest_wb.Sheets[1].ListObjects[1];
                                    if (spreadList.ShowHeaders && spreadList.ShowAutoFilter)
                                    {
                                        try
                                        {
                                            spreadList.ShowAutoFilterDropDown = origShowAutoFilterDropDown;
                                        }
                                        catch
                                        {
                                            Logger.Error("Exception in set ShowAutoFilterDropDown");
                                        }
                                    }
                                  
                                }
                        }
                    }
                }
                // The chart is copied only here, right before Paste, so that no earlier Copy in
                // this method replaces it on the clipboard.
                if (obj.partialType == PartialType.CHART)
                {
                    try
                    {
                        if (obj.chartObject != null)
                        {
                            chart.Copy();
                        }
                        else if (obj.wsChart != null)
                        {
                            ObjWorkSheet.ChartArea.Copy();
                        }
                        else
                        {
                            throw new Client.Common.LanlerioDeleteChartException();
                        }
                    }
                    catch
                    {
                        throw new Client.Common.LanlerioDeleteChartException();
                    }

                    // Pastes into the first sheet of the new workbook.
                    dest_wb.Worksheets[1].Paste();
                    //Get theme from file temporary
                    try
                    {
                        // Moves the theme the same way as the full-sheet path, through the same
                        // temp files but without the null check. Any failure is only logged.
                        copy_wb.Worksheets[1].Activate();
                        Core.application.ActiveWorkbook.Theme.ThemeColorScheme.Save(Path.GetTempPath() + "tmpColorScheme.xml");
                        Core.application.ActiveWorkbook.Theme.ThemeFontScheme.Save(Path.GetTempPath() + "tmpFontScheme.xml");
                        dest_wb.Worksheets[1].Activate();
                        Core.application.ActiveWorkbook.Theme.ThemeColorScheme.Load(Path.GetTempPath() + "tmpColorScheme.xml");
                        Core.application.ActiveWorkbook.Theme.ThemeFontScheme.Load(Path.GetTempPath() + "tmpFontScheme.xml");
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in Chart theme", e);
                    }

                    // Each pasted chart gets its titles, axis titles and data labels fixed to
                    // their displayed text.
                    foreach (ChartObject chartObject in dest_wb.Worksheets[1].ChartObjects(Type.Missing))
                    {

                        if (chartObject.Chart.HasTitle)
                            chartObject.Chart.ChartTitle.Text = chartObject.Chart.ChartTitle.Text;

                        foreach (Axis item in (chartObject.Chart.Axes(Type.Missing, XlAxisGroup.xlPrimary)))
                        {
                            if (item.HasTitle)
                                item.AxisTitle.Text = item.AxisTitle.Text;
                        }

                        // Each point that shows a data label gets its label text written back as
                        // fixed text.
                        foreach (var item in chartObject.Chart.SeriesCollection(Type.Missing))
                        {
                            Excel.Series serie = item as Excel.Series;
                            Excel.Points points = serie.Points(Type.Missing) as Excel.Points;
                            foreach (var psa in points)
                            {
                                Excel.Point point = psa as Excel.Point;
                                if (point.HasDataLabel)
                                {
                                    point.DataLabel.Text = point.DataLabel.Text;
                                }
                            }
                        }

                        //We move chart data to new AND HIDDEN worksheet
                        srcWs = dest_wb.Worksheets.Add(Type.Missing, dstWs, Type.Missing, Type.Missing) as Worksheet;
                        // The hidden sheet is added after dstWs, the destination's first sheet,
                        // and dstWs is activated again because Add makes the new sheet active.
                        dstWs.Activate();

                        srcWs.Visible = XlSheetVisibility.xlSheetVeryHidden;
                        String wsPattern = @"BELLERO_CHART_DATA";
                        SetWorksheetName(srcWs, wsPattern);

                        // The counters restart for every chart. Values are read against obj.ws,
                        // the live sheet, rather than the opened copy.
                        int start_row = 1;
                        int series_id = 0;
                        CopyChartValues(chartObject, obj.ws, srcWs, ref start_row, ref series_id);
                    }
                }

                //If we copy graphic objects, we must remove the names in the Export excel
                if (obj.partialType != PartialType.FULL_SHEET)
                {
                    // For every export except FULL_SHEET, all destination names apart from _xlfn
                    // ones are deleted, ignoring errors, and then rebuilt from namedList.
                    Logger.Debug("Removing local names...");
                    dstNames = dest_wb.Names;
                    if (dstNames != null)
                    {
                        foreach (Excel.Name name in dstNames)
                        {
                            if (name != null && name.Name != null && !name.Name.Contains("_xlfn"))
                            {
                                try { name.Delete(); }
                                catch { }
                            }
                        }
                    }
                    Logger.Debug("Local names removed");
                    // names is the sheet-level collection of dstWs, used for names that were
                    // scoped to a sheet.
                    Names names = dstWs.Names;
                    //Add
                    if (namedList.Count > 0)
                    {
                        foreach (NamedRange namedRange in namedList)
                        {
                            try
                            {
                                // Names without '!' are added at workbook level. Sheet-scoped ones
                                // keep only the part after the last '!', so "Sheet1!Total" becomes
                                // "Total" on dstWs.
                                if (!namedRange.nameLocal.Contains("!"))
                                    dstNames.Add(namedRange.nameLocal, namedRange.refersToLocal, Type.Missing, Type.Missing, Type.Missing,
                                             Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                                else
                                {
                                    //If it contains "!" we add it to the current sheet if is inside
                                    names.Add(namedRange.nameLocal.Substring(namedRange.nameLocal.LastIndexOf('!') + 1), namedRange.refersToLocal, Type.Missing, Type.Missing, Type.Missing,
                                             Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                                }

                            }
                            catch (Exception ex)
                            {
                                // A name that fails to be added is logged with all four of its
                                // forms, and the remaining names are still processed.
                                Logger.Error("Error adding name: " + namedRange.name +
                                    " local: " + namedRange.nameLocal +
                                    " refersTo: " + namedRange.refersTo +
                                    " local: " + namedRange.refersToLocal, ex);
                                Logger.Error("InnerException: " + ex.InnerException);
                            }
                        }
                    }
                    //Release COM objects
                    if (dstNames != null)
                    {
                        // Setting these to null only drops the managed references.
                        dstNames = null;
                    }
                    if (names != null)
                    {
                        names = null;
                    }
                    Logger.Debug("Names management end");

                }
                //Remove original ws Excel.Tables
                if (obj.is_table && obj.partialType == PartialType.FULL_SHEET
                    && obj.type != Client.Common.ObjType.Range
                    && obj.type != Client.Common.ObjType.Table
                    && obj.type != Client.Common.ObjType.List
                    && dstWs.ListObjects.Count > 0)
                {
                    //Get spreadsheet table's ranks formated to place into table objects later.
                    Range spreadTable = dstWs.ListObjects[1].Range;
                    
                    //Print cell data tp shake up all styles(empty cells getting assigned ListObject styles) and avoid old cells styles to be applied.
                    dstWs.UsedRange.Value2 = dstWs.UsedRange.Value2;

                    // The first table is resized through ResizeTableWithFilters, using the range
                    // captured before the Value2 rewrite.
                    if (dstWs.ListObjects.Count > 0)
                        ResizeTableWithFilters(dstWs.ListObjects[1], spreadTable);
                    else if (obj.has_headers)
                        dstWs.ListObjects.Add(XlListObjectSourceType.xlSrcRange,
                                                spreadTable, Type.Missing, XlYesNoGuess.xlYes, Type.Missing);
                    else
                        dstWs.ListObjects.Add(XlListObjectSourceType.xlSrcRange,
                                                spreadTable, Type.Missing, XlYesNoGuess.xlNo, Type.Missing);
                }
                
                // Turning off CheckCompatibility keeps SaveAs from stopping on Excel's
                // compatibility checker.
                dest_wb.CheckCompatibility = false;
                Core.RemoveAllEvents();
                // Saved as xlOpenXMLWorkbook (.xlsx), keeping the access mode unchanged.
                // Core.RemoveAllEvents runs just before this.
                dest_wb.SaveAs(dest_filename, XlFileFormat.xlOpenXMLWorkbook, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            }
            catch (Exception e)
            {
                // Logs the exception and up to two levels of inner exceptions, then rethrows the
                // original.
                Logger.Error("Exception in _PutXls_Sub", e);
                if (e.InnerException != null)
                {
                    Logger.Error("Innerexception", e.InnerException);
                    if (e.InnerException.InnerException != null)
                        Logger.Error(e.InnerException.InnerException.ToString());
                }
                throw;
            }
            finally
            {
                try
                {
                    Logger.Debug("Close() WB 1/2");
                    // The clipboard, which the copies above used, is cleared before either
                    // workbook closes.
                    ClearClipboard();
                    if (copy_wb != null)
                    {
                        // Marking each workbook as saved lets Close proceed without a save prompt.
                        // The copy is thus never written, and the destination is kept only through
                        // the SaveAs above.
                        copy_wb.Saved = true;
                        copy_wb.Close();
                    }
                    if (dest_wb != null)
                    {
                        dest_wb.Saved = true;
                        dest_wb.Close();
                    }
                    Logger.Debug("Close() WB 2/2");
                }
                catch (Exception e)
                {
                    // An error while closing is logged and thrown again, and it replaces any
                    // exception raised in the try block.
                    Logger.Error("Exception in finaly _PutXLS_Sub", e);
                    throw e;
                }
            }
        }
    }
}
