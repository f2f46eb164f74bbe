using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows;

namespace BELLERO.Notify
{
    /// <summary>
    /// Host Form that contains the WPF PendingOperations control.
    /// </summary>
    public partial class PendingOperationsForm : Form
    {
        private ElementHost ctrlHost;
        private PendingOperations wpfControl;

        public PendingOperationsForm()
        {
            InitializeComponent();

            // ElementHost setup
            ctrlHost = new ElementHost();
            ctrlHost.Dock = DockStyle.Fill;
            ctrlHost.AutoSize = true;

            // Passing the form lets the control close its host.
            wpfControl = new PendingOperations(this);
            ctrlHost.Child = wpfControl;

            this.Controls.Add(ctrlHost);
            this.Text = BELLERO.Client.Common.Strings.OUTGOING_OPERATION_LABEL;

            StartPosition = FormStartPosition.CenterParent;

            // Subscribe to event from WPF control
            wpfControl.CloseRequested += (s, e) => { Close(); };
        }

        public void LoadData(List<OutgoingElement> outgoingElements)
        {
            // Invoking the WPF control method to populate the table
            wpfControl.LoadData(outgoingElements);
        }
    }
}
