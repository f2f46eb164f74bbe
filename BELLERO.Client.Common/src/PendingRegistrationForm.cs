/*
 * Builds a small fixed dialog telling the user their registration is still pending. A message
 * label fills the window above an OK button docked along the bottom, and either a click or Enter
 * closes it with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BELLERO.Client.Common
{
    /// <summary>
    /// Told to the user when the server answers that the registration is still pending (HTTP 425).
    /// </summary>
    public class PendingRegistrationForm : Form
    {
        public PendingRegistrationForm()
        {
            Label message = new Label();
            message.Text = Error.NewlineEscape(Strings.PENDING_REGISTRATION_ERROR);
            message.Dock = DockStyle.Fill;
            message.Padding = new Padding(12);
            Button ok = new Button();
            ok.Text = Strings.OK;
            // Clicking closes a modal dialog with no click handler needed.
            ok.DialogResult = DialogResult.OK;
            ok.Dock = DockStyle.Bottom;
            this.Text = Strings.SPREADSHEETSPACE;
            this.ClientSize = new Size(380, 160);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.AcceptButton = ok;
            // The Fill label goes in before the bottom-docked button, so the button takes its
            // strip first and the label fills the rest.
            this.Controls.Add(message);
            this.Controls.Add(ok);
        }
    }
}
