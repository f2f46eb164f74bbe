using BELLERO.Client.Common;
using Microsoft.Office.Interop.Excel;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Small dialog helpers of the add-in's forms for choosing and showing Excel ranges.
    /// </summary>
    internal static class ClientUtil
    {
        /// <summary>
        /// Asks the user for a range address, such as B2:D10 or Sheet2!A1, starting from the
        /// current selection. The address is resolved by Excel, an unqualified one on the active
        /// sheet; an address Excel cannot resolve throws. Cancel returns null. The parent is taken
        /// off TopMost while the prompt is open, so the prompt is not hidden behind it.
        /// </summary>
        public static Range PromptForRangeAddress(Form parent, string title, string prompt)
        {
            Microsoft.Office.Interop.Excel.Application app = Addin._excelApplication;
            bool parentTopMost = parent != null && parent.TopMost;

            using (Form dialog = new Form())
            using (System.Windows.Forms.Label promptLabel = new System.Windows.Forms.Label())
            using (System.Windows.Forms.TextBox addressBox = new System.Windows.Forms.TextBox())
            using (System.Windows.Forms.Button okButton = new System.Windows.Forms.Button())
            using (System.Windows.Forms.Button cancelButton = new System.Windows.Forms.Button())
            {
                dialog.Text = title;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(360, 110);

                promptLabel.Text = prompt;
                promptLabel.SetBounds(12, 12, 336, 20);

                addressBox.SetBounds(12, 38, 336, 20);
                // The current selection is offered first, as the address the user most likely
                // means.
                dynamic selection = app.Selection;
                if (selection is Range)
                {
                    addressBox.Text = ((Range)selection).get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                }

                okButton.Text = Strings.OK;
                okButton.DialogResult = DialogResult.OK;
                okButton.SetBounds(192, 74, 75, 25);
                cancelButton.Text = Strings.CANCEL;
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.SetBounds(273, 74, 75, 25);

                dialog.Controls.AddRange(new Control[] { promptLabel, addressBox, okButton, cancelButton });
                dialog.AcceptButton = okButton;
                dialog.CancelButton = cancelButton;

                try
                {
                    if (parent != null)
                        parent.TopMost = false;
                    if (dialog.ShowDialog(parent) != DialogResult.OK)
                        return null;
                }
                finally
                {
                    if (parent != null)
                        parent.TopMost = parentTopMost;
                }

                return app.Range[addressBox.Text.Trim()];
            }
        }

        /// <summary>
        /// Writes the range's address into the box in the same external form as the dialog's own
        /// boxes ([Book]Sheet!$A$1:$B$2); no range leaves the box empty.
        /// </summary>
        public static void ShowRangeAddress(Range range, System.Windows.Forms.TextBox textBox)
        {
            if (range == null)
            {
                textBox.Text = "";
                return;
            }
            textBox.Text = range.get_Address(true, true, XlReferenceStyle.xlA1, true, Type.Missing);
        }
    }
}
