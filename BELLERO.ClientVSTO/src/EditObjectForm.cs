/*
 * Lists import and expose entries in two tabbed grids and hands each button-cell click to
 * RibbonUI.EditObjectActions with the row, column and grid. The constructor sets localized button
 * captions and selects the Import tab, and Load then removes the Expose tab.
 */
using Newtonsoft.Json;
using BELLERO.Client.Common;
using System;
using System.Windows.Forms;

namespace BELLERO.ClientVSTO
{
    public partial class EditObjectForm : Form
    {
        public ObjType type;
        public EditObjectForm()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so these captions replace the designer's literal
            // button texts.
            iuf_update.Text = Strings.UPDATE_BUTTON;
            iuf_delete.Text = Strings.DELETE_BUTTON;
            iuf_select.Text = Strings.SELECT_BUTTON;

            uf_delete.Text = Strings.DELETE_BUTTON;
            uf_select.Text = Strings.SELECT_BUTTON;

            // -- ------------ EXPOSE
            e_select.Text = Strings.SELECT_BUTTON;
            e_delete.Text = Strings.UNLINK_BUTTON;
            e_update.Text = Strings.UPDATE_BUTTON;

            i_select.Text = Strings.SELECT_BUTTON;
            i_delete.Text = Strings.UNLINK_BUTTON;
            i_refresh.Text = Strings.REFRESH_BUTTON;
            i_force.Text = Strings.FORCE_BUTTON;
            // Initial Tab

            EditTab.SelectedTab = EditTab.TabPages["Import"];

        }
        private void EditObjectForm_Load(object sender, EventArgs e)
        {
            // The key matches the Name given to the tab in the designer; the grid and its columns
            // still exist after removal but are not shown.
            EditTab.TabPages.RemoveByKey("Expose");
        }
        private void importDataGrid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                int c = e.ColumnIndex;
                int r = e.RowIndex;
                // Header clicks arrive with RowIndex -1 and are filtered out here; the column
                // index is passed on unchecked.
                if (0 <= r && r < importDataGrid.RowCount)
                {
                    RibbonUI.EditObjectActions(this, r, c, importDataGrid);
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so a failing action does not propagate out of the grid's
                // event.
                Logger.Error("Error on importDataGrid_CellContentClick()", ex);
            }
        }
        private void exportDataGrid_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                int c = e.ColumnIndex;
                int r = e.RowIndex;
                if (0 <= r && r < exposeDataGrid.RowCount)
                {
                    RibbonUI.EditObjectActions(this, r, c, exposeDataGrid);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error on exportDataGrid_CellContentClick()", ex);
            }
        }
        /// <summary>
        /// Having any handler attached stops DataGridView from showing its default error dialog.
        /// </summary>
        private void importDataGrid_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {

        }
        /// <summary>
        /// Returns the Import grid's column.
        /// </summary>
        public DataGridViewTextBoxColumn getCreationDate()
        {
            return i_creationDate;
        }
    }
}
