/*
 * Takes a snapshot of the visual formatting of every series in an Excel chart object and returns
 * one string-keyed dictionary per series, in the order the series collection enumerates them. Each
 * property group (fill, line, markers, border, data labels, shadow, 3-D) is read in its own try
 * block, so a group that throws is logged as a warning and left out of that series' dictionary
 * while later groups and series still run. A failure outside those groups, such as while
 * enumerating the collection, is caught by the outer handler and ends the loop early. Values are
 * boxed exactly as the interop objects return them.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;


namespace BELLERO.ClientVSTO
{
    internal partial class Functions
    {
        /// <summary>
        /// For each chart series, backup the entire formatting that can affect appearance
        /// </summary>
        /// <param name="chart">Chart to back up</param>
        /// <returns>List of dictionaries, one per series, containing its format properties</returns>
        private static List<Dictionary<string, object>> BackupChartSeriesFormats(ChartObject chart)
        {
            // The list is created before the outer try, so the method always returns a non-null
            // list: empty when the chart has no series or the first access fails, and partial when
            // a later series fails.
            List<Dictionary<string, object>> listOfSeriesFormats = new List<Dictionary<string, object>>();
            try
            {
                // Calling SeriesCollection() without an index yields the whole collection, which
                // is cast so it can be enumerated here.
                foreach (Series series in (SeriesCollection)chart.Chart.SeriesCollection())
                {
                    // Keys are fixed strings, so any code that reapplies this backup must look up
                    // the same names; a missing key means its group could not be read.
                    var seriesFormat = new Dictionary<string, object>();

                    // Saves fill of the series (interior color, transparency, etc.)
                    try
                    {
                        // Assignments already made in a group stay in the dictionary when a later
                        // line of that group throws; for example, if BackColor.RGB fails,
                        // fillVisible and fillForeColor are kept but fillTransparency is not.
                        seriesFormat["fillVisible"] = series.Format.Fill.Visible;
                        seriesFormat["fillForeColor"] = series.Format.Fill.ForeColor.RGB;
                        seriesFormat["fillBackColor"] = series.Format.Fill.BackColor.RGB;
                        seriesFormat["fillTransparency"] = series.Format.Fill.Transparency;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Unable to save series fill properties", ex);
                    }

                    // Saves line properties of the series (for example, color, weight, and visibility)
                    try
                    {
                        seriesFormat["lineColor"] = series.Format.Line.ForeColor.RGB;
                        seriesFormat["lineTransparency"] = series.Format.Line.Transparency;
                        seriesFormat["lineWeight"] = series.Format.Line.Weight;
                        seriesFormat["lineDashStyle"] = series.Format.Line.DashStyle;
                        seriesFormat["lineVisible"] = series.Format.Line.Visible;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Unable to save series line properties", ex);
                    }

                    // Saves the data marker style, size and colors of the series markers
                    try
                    {
                        // Marker settings are read from the Series object itself rather than from
                        // its Format object.
                        seriesFormat["markerStyle"] = series.MarkerStyle;
                        seriesFormat["markerSize"] = series.MarkerSize;
                        seriesFormat["markerForegroundColor"] = series.MarkerForegroundColor;
                        seriesFormat["markerBackgroundColor"] = series.MarkerBackgroundColor;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Unable to save series marker properties", ex);
                    }

                    // Saves the color, line style and weight of the series border lines
                    try
                    {
                        seriesFormat["borderColor"] = series.Border.Color;
                        seriesFormat["borderLineStyle"] = series.Border.LineStyle;
                        seriesFormat["borderWeight"] = series.Border.Weight;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Unable to save series border properties", ex);
                    }

                    // Saves the data label formatting
                    try
                    {
                        // Because labels is dynamic, its members are resolved at runtime, and a
                        // lookup failure is raised here as an exception that the catch logs,
                        // skipping the remaining label keys.
                        dynamic labels = series.DataLabels();
                        seriesFormat["dataLabelFontName"] = labels.Font.Name;
                        seriesFormat["dataLabelFontSize"] = labels.Font.Size;
                        seriesFormat["dataLabelFontColor"] = labels.Font.Color;
                        seriesFormat["dataLabelFontBold"] = labels.Font.Bold;
                        seriesFormat["dataLabelFontItalic"] = labels.Font.Italic;
                        seriesFormat["dataLabelPosition"] = labels.Position;
                        seriesFormat["dataLabelShowValue"] = labels.ShowValue;
                        seriesFormat["dataLabelShowCategoryName"] = labels.ShowCategoryName;
                        seriesFormat["dataLabelShowSeriesName"] = labels.ShowSeriesName;
                        seriesFormat["dataLabelFillForeColor"] = labels.Format.Fill.ForeColor.RGB;
                        seriesFormat["dataLabelLineForeColor"] = labels.Format.Line.ForeColor.RGB;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Unable to save series data label properties", ex);
                    }

                    // Saves the shadow formatting of the series
                    try
                    {
                        ShadowFormat shadow = series.Format.Shadow;
                        // The shadow state is stored as a plain bool, whereas fillVisible and
                        // lineVisible keep the raw value returned by Visible.
                        bool visible = shadow.Visible == Microsoft.Office.Core.MsoTriState.msoTrue;
                        seriesFormat["shadowVisible"] = visible;
                        // Offset, transparency and style are stored only for a visible shadow, so
                        // when shadowVisible is false those four keys are absent.
                        if (visible)
                        {
                            seriesFormat["shadowOffsetX"] = shadow.OffsetX;
                            seriesFormat["shadowOffsetY"] = shadow.OffsetY;
                            seriesFormat["shadowTransparency"] = shadow.Transparency;
                            seriesFormat["shadowStyle"] = shadow.Style;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Unable to save series shadow properties", ex);
                    }

                    // Saves formatting for three-dimensional (3-D) series
                    try
                    {
                        ThreeDFormat threeD = series.Format.ThreeD;
                        seriesFormat["threeDBevelTopType"] = threeD.BevelTopType;
                        seriesFormat["threeDBevelTopDepth"] = threeD.BevelTopDepth;
                        seriesFormat["threeDBevelBottomType"] = threeD.BevelBottomType;
                        seriesFormat["threeDBevelBottomDepth"] = threeD.BevelBottomDepth;
                        seriesFormat["threeDDepth"] = threeD.Depth;
                        seriesFormat["threeDExtrusionColor"] = threeD.ExtrusionColor.RGB;
                        seriesFormat["threeDContourColor"] = threeD.ContourColor.RGB;
                        seriesFormat["threeDContourWidth"] = threeD.ContourWidth;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Unable to save series 3D properties", ex);
                    }

                    // The dictionary is added even if every group failed, so list position still
                    // lines up with series position for the series that were reached.
                    listOfSeriesFormats.Add(seriesFormat);
                }
            }
            catch (Exception ex)
            {
                // Reached only for errors outside the per-group handlers; series added before the
                // failure are kept.
                Logger.Warn("Exception performing backup of series formats", ex);
            }

            return listOfSeriesFormats;
        }
    }
}
