/*
 * Thirteen named Excel actions, numbered 1 to 13.
 */
namespace BELLERO.ClientVSTO
{
    public enum ExcelAction
    {
        /// <summary>
        /// Starting at 1 leaves 0, the default of an unassigned value, matching no named action.
        /// </summary>
        PASTE = 1,
        CLEAR,
        DELETE,
        INSERT_CELLS,
        DELETE_ROW,
        ADD_TABLE_ROW,
        INSERT_ROWS,
        DELETE_COLUMN,
        ADD_TABLE_COLUMN,
        INSERT_COLUMNS,
        DRAG_AND_DROP,
        CUT_CELLS,
        COPIED_CELLS
    }
}
