// Stand-in for the FarPoint Spread grid (FarPoint.Win.Spread), which no registry serves: the
// events of the grid that the project's code handles.
using System;
using System.Windows.Forms;
using FarPoint.Win.Spread.Model;

namespace FarPoint.Win.Spread
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public delegate void SelectionChangingEventHandler(object sender, SelectionChangingEventArgs e);

    public delegate void CellClickEventHandler(object sender, CellClickEventArgs e);

    /// <summary>
    /// A selection the user has finished making.
    /// </summary>
    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(SheetView view, CellRange range)
        {
            View = view;
            Range = range;
        }

        public SheetView View { get; private set; }

        public CellRange Range { get; private set; }
    }

    /// <summary>
    /// A selection the user is still extending with the mouse.
    /// </summary>
    public class SelectionChangingEventArgs : EventArgs
    {
        public SelectionChangingEventArgs(SheetView view, CellRange range)
        {
            View = view;
            Range = range;
        }

        public SheetView View { get; private set; }

        public CellRange Range { get; private set; }
    }

    /// <summary>
    /// A click on a cell or a header, zero-based; -1 for the header's own row or column.
    /// </summary>
    public class CellClickEventArgs : EventArgs
    {
        public CellClickEventArgs(SheetView view, int row, int column, MouseButtons button, bool columnHeader, bool rowHeader)
        {
            View = view;
            Row = row;
            Column = column;
            Button = button;
            ColumnHeader = columnHeader;
            RowHeader = rowHeader;
        }

        public SheetView View { get; private set; }

        public int Row { get; private set; }

        public int Column { get; private set; }

        public MouseButtons Button { get; private set; }

        public bool ColumnHeader { get; private set; }

        public bool RowHeader { get; private set; }
    }
}
