// Stand-in for the FarPoint Spread grid (FarPoint.Win.Spread.Model), which no registry serves:
// only the members that the project's code uses.
namespace FarPoint.Win.Spread.Model
{
    /// <summary>
    /// How a sheet names its cells: A1 (lettered columns) or R1C1 (numbered columns).
    /// </summary>
    public enum ReferenceStyle
    {
        A1 = 0,
        R1C1 = 1
    }

    /// <summary>
    /// A block of cells, zero-based. A count of -1 stands for every row (a whole column was
    /// selected) or every column (a whole row), and both -1 for the whole sheet.
    /// </summary>
    public class CellRange
    {
        public CellRange(int row, int column, int rowCount, int columnCount)
        {
            Row = row;
            Column = column;
            RowCount = rowCount;
            ColumnCount = columnCount;
        }

        public int Row { get; private set; }

        public int Column { get; private set; }

        public int RowCount { get; private set; }

        public int ColumnCount { get; private set; }
    }
}
