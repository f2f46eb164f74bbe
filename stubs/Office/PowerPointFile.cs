// Stand-in for the PowerPoint interop types (Microsoft.Office.Interop.PowerPoint), which no
// registry serves. This file: reading and writing presentation files. They are not Office Open
// XML, whatever their extension: each is one XML document of this stand-in's own layout, holding
// what the stand-in keeps of a presentation (slides in order with their names and tags, the
// shapes on them with their names, places, and tables of text cells with sizes and fill colours):
//
//   <presentation slideCounter="3">
//     <slide name="Slide1" id="256">
//       <tag name="SSS.OBJECT.1234" value="{...}" />
//       <shape name="Slide1_1234" left="50" top="50">
//         <table>
//           <column width="100" />
//           <row height="40"><cell fill="255">text</cell></row>
//         </table>
//       </shape>
//     </slide>
//   </presentation>
//
// A cell's fill attribute is left out while no colour is set.
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.PowerPoint
{
    internal static class PowerPointFile
    {
        private static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        public static void Save(Presentation pres, string file)
        {
            XElement root = new XElement("presentation", new XAttribute("slideCounter", pres.slideCounter));
            foreach (Slide slide in pres.slides)
            {
                XElement xs = new XElement("slide", new XAttribute("name", slide.name), new XAttribute("id", slide.slideId));
                foreach (var tag in slide.tags)
                {
                    xs.Add(new XElement("tag", new XAttribute("name", tag.Key), new XAttribute("value", tag.Value)));
                }
                foreach (Shape shape in slide.shapes)
                {
                    XElement xsh = new XElement("shape", new XAttribute("name", shape.name),
                        new XAttribute("left", shape.Left.ToString(inv)), new XAttribute("top", shape.Top.ToString(inv)));
                    if (shape.table != null)
                    {
                        Table table = shape.table;
                        XElement xt = new XElement("table");
                        foreach (Column column in table.columns)
                        {
                            xt.Add(new XElement("column", new XAttribute("width", column.width.ToString(inv))));
                        }
                        for (int r = 0; r < table.rows.Count; r++)
                        {
                            XElement xr = new XElement("row", new XAttribute("height", table.rows[r].height.ToString(inv)));
                            for (int c = 0; c < table.columns.Count; c++)
                            {
                                Shape cellShape = table.cells[r, c].Shape;
                                XElement xc = new XElement("cell", cellShape.TextFrame.TextRange.text);
                                if (cellShape.Fill.ForeColor.rgb != -1)
                                {
                                    xc.Add(new XAttribute("fill", cellShape.Fill.ForeColor.rgb));
                                }
                                xr.Add(xc);
                            }
                            xt.Add(xr);
                        }
                        xsh.Add(xt);
                    }
                    xs.Add(xsh);
                }
                root.Add(xs);
            }
            new XDocument(root).Save(file);
        }

        /// <summary>
        /// Reads a file into a presentation that has no slides yet.
        /// </summary>
        public static void Load(Presentation pres, string file)
        {
            XElement root = XDocument.Load(file).Root;
            pres.slideCounter = (int)root.Attribute("slideCounter");
            foreach (XElement xs in root.Elements("slide"))
            {
                Slide slide = pres.AddSlide(pres.slides.Count + 1, (string)xs.Attribute("name"), (int)xs.Attribute("id"));
                foreach (XElement xt in xs.Elements("tag"))
                {
                    slide.tags.Add(new System.Collections.Generic.KeyValuePair<string, string>((string)xt.Attribute("name"), (string)xt.Attribute("value")));
                }
                Shapes shapes = new Shapes(slide);
                foreach (XElement xsh in xs.Elements("shape"))
                {
                    Shape shape = shapes.Load((string)xsh.Attribute("name"),
                        float.Parse((string)xsh.Attribute("left"), inv), float.Parse((string)xsh.Attribute("top"), inv));
                    XElement xtable = xsh.Element("table");
                    if (xtable != null)
                    {
                        var xcolumns = xtable.Elements("column").ToList();
                        var xrows = xtable.Elements("row").ToList();
                        Table table = new Table(shape, xrows.Count, xcolumns.Count, 0f, 0f);
                        for (int c = 0; c < xcolumns.Count; c++)
                        {
                            table.columns[c].width = float.Parse((string)xcolumns[c].Attribute("width"), inv);
                        }
                        for (int r = 0; r < xrows.Count; r++)
                        {
                            table.rows[r].height = float.Parse((string)xrows[r].Attribute("height"), inv);
                            var xcells = xrows[r].Elements("cell").ToList();
                            for (int c = 0; c < xcells.Count && c < xcolumns.Count; c++)
                            {
                                Shape cellShape = table.cells[r, c].Shape;
                                cellShape.TextFrame.TextRange.text = xcells[c].Value;
                                if (xcells[c].Attribute("fill") != null)
                                {
                                    cellShape.Fill.ForeColor.rgb = (int)xcells[c].Attribute("fill");
                                }
                            }
                        }
                        shape.table = table;
                    }
                }
            }
            if (pres.slides.Count > 0)
            {
                pres.window.view.slide = pres.slides[0];
            }
        }
    }
}
