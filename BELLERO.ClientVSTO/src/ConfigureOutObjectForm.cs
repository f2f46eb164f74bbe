using System.Windows.Forms;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// WinForms host of the WPF publish dialog ConfigureOutObjectFormNew_UI. The control closes this
    /// form itself and toggles its TopMost and Cursor. Its constructor reads the Excel selection
    /// and can throw, so building this form can throw too.
    /// </summary>
    public partial class ConfigureOutObjectForm : Form
    {
        public ConfigureOutObjectFormNew_UI ui;

        public ConfigureOutObjectForm(ObjType type, string senderEmail)
        {
            InitializeComponent();
            this.Text = Strings.MSGBOX_TITLE;

            // Passing the form lets the control close its host.
            ui = new ConfigureOutObjectFormNew_UI(type, senderEmail, this);
            ctrlHost.Child = ui;
        }
    }
}
