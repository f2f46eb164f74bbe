// Stand-in for the FarPoint Spread grid (FarPoint.Win.Spread), which no registry serves: only the
// members that the project's code uses and what a preview needs to show a grid of values. A sheet
// keeps its values in memory; the FpSpread showing it redraws when they change.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using FarPoint.Win.Spread.Model;

namespace FarPoint.Win.Spread
{
    /// <summary>
    /// What the user may do in a sheet: edit its cells (Normal) or only select them (ReadOnly).
    /// </summary>
    public enum OperationMode
    {
        Normal = 0,
        ReadOnly = 1
    }

    /// <summary>
    /// A sheet of cells, zero-based: RowCount x ColumnCount values.
    /// </summary>
    public class SheetView : ISupportInitialize
    {
        private readonly Dictionary<(int Row, int Column), object> values = new Dictionary<(int Row, int Column), object>();
        private int rowCount;
        private int columnCount;
        private ReferenceStyle referenceStyle;
        private OperationMode operationMode;
        private bool columnHeaderVisible;
        private bool rowHeaderVisible;
        private bool initializing;

        /// <summary>
        /// Raised on a change: true when the sheet's shape or look changed, false when only
        /// values did.
        /// </summary>
        internal event Action<bool> Changed;

        public SheetView()
        {
            Cells = new Cells(this);
            Reset();
        }

        public string SheetName { get; set; }

        /// <summary>
        /// A1 heads the columns with letters, R1C1 with numbers.
        /// </summary>
        public ReferenceStyle ReferenceStyle
        {
            get { return referenceStyle; }
            set { referenceStyle = value; OnChanged(true); }
        }

        public OperationMode OperationMode
        {
            get { return operationMode; }
            set { operationMode = value; OnChanged(true); }
        }

        public bool ColumnHeaderVisible
        {
            get { return columnHeaderVisible; }
            set { columnHeaderVisible = value; OnChanged(true); }
        }

        public bool RowHeaderVisible
        {
            get { return rowHeaderVisible; }
            set { rowHeaderVisible = value; OnChanged(true); }
        }

        /// <summary>
        /// The number of rows; making it smaller drops the values of the rows that go.
        /// </summary>
        public int RowCount
        {
            get { return rowCount; }
            set
            {
                rowCount = value;
                Drop(k => k.Row >= value);
                OnChanged(true);
            }
        }

        /// <summary>
        /// The number of columns; making it smaller drops the values of the columns that go.
        /// </summary>
        public int ColumnCount
        {
            get { return columnCount; }
            set
            {
                columnCount = value;
                Drop(k => k.Column >= value);
                OnChanged(true);
            }
        }

        /// <summary>
        /// The cells, as Cells[row, column].
        /// </summary>
        public Cells Cells { get; private set; }

        public object GetValue(int row, int column)
        {
            values.TryGetValue((row, column), out object value);
            return value;
        }

        /// <summary>
        /// Sets a cell's value; null empties the cell. The cell must lie inside the sheet.
        /// </summary>
        public void SetValue(int row, int column, object value)
        {
            if (row < 0 || row >= rowCount || column < 0 || column >= columnCount)
            {
                throw new ArgumentOutOfRangeException(nameof(row), "Cell (" + row + ", " + column + ") is outside the sheet of " + rowCount + "x" + columnCount + ".");
            }
            if (value == null)
            {
                values.Remove((row, column));
            }
            else
            {
                values[(row, column)] = value;
            }
            OnChanged(false);
        }

        /// <summary>
        /// Empties a block of cells; a count of -1 takes every row or column. The sheet keeps
        /// only values, so dataOnly clears the same as a full clear.
        /// </summary>
        public void ClearRange(int row, int column, int rowCount, int columnCount, bool dataOnly)
        {
            Drop(k => (rowCount < 0 || (k.Row >= row && k.Row < row + rowCount))
                && (columnCount < 0 || (k.Column >= column && k.Column < column + columnCount)));
            OnChanged(false);
        }

        /// <summary>
        /// Returns the sheet to a new sheet's state: no cells, headers shown, editable, A1.
        /// </summary>
        public void Reset()
        {
            bool wasInitializing = initializing;
            initializing = true;
            values.Clear();
            SheetName = "Sheet1";
            RowCount = 0;
            ColumnCount = 0;
            ReferenceStyle = ReferenceStyle.A1;
            OperationMode = OperationMode.Normal;
            ColumnHeaderVisible = true;
            RowHeaderVisible = true;
            initializing = wasInitializing;
            OnChanged(true);
        }

        public void BeginInit()
        {
            initializing = true;
        }

        public void EndInit()
        {
            initializing = false;
            OnChanged(true);
        }

        private void Drop(Predicate<(int Row, int Column)> match)
        {
            List<(int Row, int Column)> keys = new List<(int Row, int Column)>();
            foreach ((int Row, int Column) key in values.Keys)
            {
                if (match(key))
                {
                    keys.Add(key);
                }
            }
            foreach ((int Row, int Column) key in keys)
            {
                values.Remove(key);
            }
        }

        private void OnChanged(bool layout)
        {
            if (!initializing)
            {
                Changed?.Invoke(layout);
            }
        }
    }

    /// <summary>
    /// The cells of a sheet.
    /// </summary>
    public class Cells
    {
        private readonly SheetView sheet;

        internal Cells(SheetView sheet)
        {
            this.sheet = sheet;
        }

        public Cell this[int row, int column]
        {
            get { return new Cell(sheet, row, column); }
        }
    }

    /// <summary>
    /// One cell of a sheet.
    /// </summary>
    public class Cell
    {
        private readonly SheetView sheet;
        private readonly int row;
        private readonly int column;

        internal Cell(SheetView sheet, int row, int column)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
        }

        public object Value
        {
            get { return sheet.GetValue(row, column); }
            set { sheet.SetValue(row, column, value); }
        }
    }
}
