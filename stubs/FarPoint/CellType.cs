// Stand-in for the FarPoint Spread grid (FarPoint.Win.Spread.CellType), which no registry serves:
// only what the grid needs to show its cells.
using System;
using System.Globalization;

namespace FarPoint.Win.Spread.CellType
{
    /// <summary>
    /// The default cell type: shows a value as general text, numbers and dates in the current
    /// culture.
    /// </summary>
    public class GeneralCellType
    {
        public virtual string Format(object value)
        {
            if (value == null)
            {
                return "";
            }
            if (value is IFormattable formattable)
            {
                return formattable.ToString(null, CultureInfo.CurrentCulture);
            }
            return value.ToString();
        }
    }
}
