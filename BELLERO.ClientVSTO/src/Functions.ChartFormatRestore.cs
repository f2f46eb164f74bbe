/*
 * Reapplies saved formatting to each series of an Excel chart from a list of per-series property
 * dictionaries, where list entry i-1 holds the settings for series i. Every key is optional: only
 * keys present are written, so a missing key leaves that part of the series' current formatting as
 * it is. Properties are split into seven groups (fill, line, marker, border, data labels, shadow
 * and 3D), each in its own try/catch. A failure in one group is logged through Logger.Warn, and
 * the loop moves on to the next group and then the next series. An outer catch logs errors from
 * reading the series collection itself instead of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using System.Drawing;
using Newtonsoft.Json;
using System.Timers;

namespace BELLERO.ClientVSTO
{
	partial class Functions
	{
		/// <summary>
		/// The casts below unbox, so each dictionary value must be boxed as the exact type its cast
		/// expects: int for colors, float for sizes, offsets and transparencies, bool for flags,
		/// and int or the matching enum for styles. A boxed double where float is expected, or a
		/// long where int is expected, throws InvalidCastException, which ends that property group
		/// for this series.
		/// </summary>
		private static void RestoreChartSeriesFormats(ChartObject chart, List<Dictionary<string, object>> seriesFormat)
		{
			try
			{
				// The Excel series collection is 1-based and the list is 0-based, hence
				// seriesIndex - 1 below, and Count is read again on each pass. If the list has
				// fewer entries than the chart has series, the indexer throws inside every group's
				// try. For example, with 3 series and 2 entries, series 3 produces seven warnings
				// and keeps its formatting.
				for (int seriesIndex = 1; seriesIndex <= chart.Chart.SeriesCollection().Count; seriesIndex++)
				{
					var series = (Series)chart.Chart.SeriesCollection(seriesIndex);
					series.Select();

					// Restore series format properties if present
					try
					{
						// Series Fill Properties
						if (seriesFormat[seriesIndex - 1].TryGetValue("fillVisible", out object fillVisible))
						{ series.Format.Fill.Visible = (Microsoft.Office.Core.MsoTriState)fillVisible; }
						// Colors are Office packed RGB integers, with red in the lowest byte.
						if (seriesFormat[seriesIndex - 1].TryGetValue("fillForeColor", out object fillForeColor))
						{ series.Format.Fill.ForeColor.RGB = (int)fillForeColor; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("fillBackColor", out object fillBackColor))
						{ series.Format.Fill.BackColor.RGB = (int)fillBackColor; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("fillTransparency", out object fillTransparency))
						{
							// A transparency outside 0 to 1, including NaN, falls back to 0, which
							// is fully opaque. For example, 0.4 is kept and 1.2 becomes 0.
							float transparency = (float)fillTransparency;
							series.Format.Fill.Transparency = (transparency >= 0f && transparency <= 1f) ? transparency : 0f;
						}
					}
					catch (Exception ex)
					{ Logger.Warn("Unable to restore series fill properties", ex); }

					try
					{
						// Series Line Properties
						if (seriesFormat[seriesIndex - 1].TryGetValue("lineColor", out object lineColor))
						{ series.Format.Line.ForeColor.RGB = (int)lineColor; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("lineTransparency", out object lineTransparency))
						{
							float transparency = (float)lineTransparency;
							series.Format.Line.Transparency = (transparency >= 0f && transparency <= 1f) ? transparency : 0f;
						}
						// A negative saved weight is skipped, so the line keeps its current
						// weight.
						if (seriesFormat[seriesIndex - 1].TryGetValue("lineWeight", out object lineWeight) && (float)lineWeight >= 0)
						{ series.Format.Line.Weight = (float)lineWeight; }
						// Office reports the Mixed dash style for a line that has more than one
						// dash style, and it is not a style that can be set, so it is skipped and
						// the current dash style stays.
						if (seriesFormat[seriesIndex - 1].TryGetValue("lineDashStyle", out object lineDashStyle) && (Microsoft.Office.Core.MsoLineDashStyle)lineDashStyle != Microsoft.Office.Core.MsoLineDashStyle.msoLineDashStyleMixed)
						{ series.Format.Line.DashStyle = (Microsoft.Office.Core.MsoLineDashStyle)lineDashStyle; }
						// Visibility is written after color, transparency, weight and dash style,
						// so the saved visible state is applied last.
						if (seriesFormat[seriesIndex - 1].TryGetValue("lineVisible", out object lineVisible))
						{ series.Format.Line.Visible = (Microsoft.Office.Core.MsoTriState)lineVisible; }
					}
					catch (Exception ex)
					{ Logger.Warn("Unable to restore series line properties", ex); }

					try
					{
						// Series Marker Properties
						if (seriesFormat[seriesIndex - 1].TryGetValue("markerStyle", out object markerStyle))
						{ series.MarkerStyle = (Microsoft.Office.Interop.Excel.XlMarkerStyle)markerStyle; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("markerSize", out object markerSize))
						{ series.MarkerSize = (int)markerSize; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("markerForegroundColor", out object markerForegroundColor))
						{ series.MarkerForegroundColor = (int)markerForegroundColor; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("markerBackgroundColor", out object markerBackgroundColor))
						{ series.MarkerBackgroundColor = (int)markerBackgroundColor; }
					}
					catch (Exception ex)
					{ Logger.Warn("Unable to restore series marker properties", ex); }
					
					try
					{
						// Series Border Properties
						if (seriesFormat[seriesIndex - 1].TryGetValue("borderColor", out object borderColor))
						{ series.Border.Color = (int)borderColor; }
						// Border weight is an int here, unlike the float line weight, and a
						// negative value is skipped.
						if (seriesFormat[seriesIndex - 1].TryGetValue("borderWeight", out object borderWeight) && (int)borderWeight >= 0)
						{ series.Border.Weight = (int)borderWeight; }
					}
					catch (Exception ex)
					{ Logger.Warn("Unable to restore series border properties", ex); }

					// Each assignment fetches the series' DataLabels again. If any one of them
					// throws, the remaining label properties for this series are skipped.
					try
					{
						// Series Data Label Properties
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelFontName", out object dataLabelFontName))
						{ series.DataLabels().Font.Name = (string)dataLabelFontName; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelFontSize", out object dataLabelFontSize))
						{ series.DataLabels().Font.Size = (float)dataLabelFontSize; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelFontColor", out object dataLabelFontColor))
						{ series.DataLabels().Font.Color = (int)dataLabelFontColor; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelFontBold", out object dataLabelFontBold))
						{ series.DataLabels().Font.Bold = (bool)dataLabelFontBold; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelFontItalic", out object dataLabelFontItalic))
						{ series.DataLabels().Font.Italic = (bool)dataLabelFontItalic; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelPosition", out object dataLabelPosition))
						{ series.DataLabels().Position = (XlDataLabelPosition)dataLabelPosition; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelShowValue", out object dataLabelShowValue))
						{ series.DataLabels().ShowValue = (bool)dataLabelShowValue; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelShowCategoryName", out object dataLabelShowCategoryName))
						{ series.DataLabels().ShowCategoryName = (bool)dataLabelShowCategoryName; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelShowSeriesName", out object dataLabelShowSeriesName))
						{ series.DataLabels().ShowSeriesName = (bool)dataLabelShowSeriesName; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelFillForeColor", out object dataLabelFillForeColor))
						{ series.DataLabels().Format.Fill.ForeColor.RGB = (int)dataLabelFillForeColor; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("dataLabelLineForeColor", out object dataLabelLineForeColor))
						{ series.DataLabels().Format.Line.ForeColor.RGB = (int)dataLabelLineForeColor; }
					}
					catch (Exception ex)
					{ Logger.Warn("Unable to restore series data label properties", ex); }

					try
					{
						// Series Shadow Properties
						if (seriesFormat[seriesIndex - 1].TryGetValue("shadowVisible", out object shadowVisible))
						{
							// Shadow visibility is stored as a bool, unlike fill and line
							// visibility, which are stored as MsoTriState values, so it is mapped
							// to msoTrue or msoFalse here.
							bool visible = (bool)shadowVisible;
							series.Format.Shadow.Visible = visible ? Microsoft.Office.Core.MsoTriState.msoTrue : Microsoft.Office.Core.MsoTriState.msoFalse;
							
							// Offsets, transparency and style are applied only when the shadow is
							// visible. For a hidden shadow, any saved values for these are
							// ignored.
							if (visible)
							{
								if (seriesFormat[seriesIndex - 1].TryGetValue("shadowOffsetX", out object shadowOffsetX))
								{ series.Format.Shadow.OffsetX = (float)shadowOffsetX; }
								if (seriesFormat[seriesIndex - 1].TryGetValue("shadowOffsetY", out object shadowOffsetY))
								{ series.Format.Shadow.OffsetY = (float)shadowOffsetY; }
								if (seriesFormat[seriesIndex - 1].TryGetValue("shadowTransparency", out object shadowTransparency))
								{
									float transparency = (float)shadowTransparency;
									// Transparency uses the same rule as fill and line: any value
									// outside 0 to 1 becomes 0.
									series.Format.Shadow.Transparency = (transparency >= 0f && transparency <= 1f) ? transparency : 0f;
								}
								if (seriesFormat[seriesIndex - 1].TryGetValue("shadowStyle", out object shadowStyle))
								{ series.Format.Shadow.Style = (Microsoft.Office.Core.MsoShadowStyle)shadowStyle; }
							}
						}
					}
					catch (Exception ex)
					{ Logger.Warn("Unable to restore series shadow properties", ex); }

					// The 3D values are written without range checks. If Office rejects one, the
					// group stops there, and properties already written stay applied.
					try
					{
						// Series 3D Format Properties
						if (seriesFormat[seriesIndex - 1].TryGetValue("threeDBevelTopDepth", out object threeDBevelTopDepth))
						{ series.Format.ThreeD.BevelTopDepth = (float)threeDBevelTopDepth; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("threeDBevelBottomDepth", out object threeDBevelBottomDepth))
						{ series.Format.ThreeD.BevelBottomDepth = (float)threeDBevelBottomDepth; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("threeDDepth", out object threeDDepth))
						{ series.Format.ThreeD.Depth = (float)threeDDepth; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("threeDExtrusionColor", out object threeDExtrusionColor))
						{ series.Format.ThreeD.ExtrusionColor.RGB = (int)threeDExtrusionColor; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("threeDContourColor", out object threeDContourColor))
						{ series.Format.ThreeD.ContourColor.RGB = (int)threeDContourColor; }
						if (seriesFormat[seriesIndex - 1].TryGetValue("threeDContourWidth", out object threeDContourWidth))
						{ series.Format.ThreeD.ContourWidth = (float)threeDContourWidth; }
					}
					catch (Exception ex)
					{ Logger.Warn("Unable to restore series 3D properties", ex); }
				}
			}
			catch (Exception ex)
			{ Logger.Warn("Exception restoring series formats", ex); }
		}
	}
}
