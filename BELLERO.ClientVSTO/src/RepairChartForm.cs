using System;
using System.Windows.Forms;
using BELLERO.Client.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Relinks an object whose chart can no longer be found (Core.selectedChartObj) to a chart the
    /// user selects in Excel. It is shown modeless: while it is open, Core.CommandBars_OnUpdate
    /// writes the name of the active chart into chartNameTextBox and enables ok.
    /// </summary>
    public partial class RepairChartForm : Form
    {
        public RepairChartForm()
        {
            InitializeComponent();
            this.Text = Strings.MSGBOX_TITLE;
            ok.Text = Strings.OK;
        }

        /// <summary>
        /// Binds the object to the active chart: an embedded chart through its ChartObject (whose
        /// name the metadata keeps), a chart sheet through wsChart.
        /// </summary>
        private void ok_Click(object sender, EventArgs e)
        {
            try
            {
                SSSObj obj = Core.selectedChartObj;
                Excel.Chart chart = Core.activeChart;
                if (obj != null && chart != null)
                {
                    if (chart.Parent is Excel.ChartObject)
                    {
                        obj.chartObject = (Excel.ChartObject)chart.Parent;
                        obj.wsChart = null;
                        obj.chartName = obj.chartObject.Name;
                    }
                    else
                    {
                        obj.wsChart = chart;
                        obj.chartObject = null;
                        obj.chartName = chart.Name;
                    }
                    obj.errorChart = false;
                    Logger.Info("RepairChartForm. Chart relinked " + obj.GetLocalKey());

                    if (Addin.myUserControl != null)
                    {
                        Addin.myUserControl.populateSyncTreeView(true, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error in RepairChartForm ok_Click", ex);
            }
            this.Close();
        }
    }
}
