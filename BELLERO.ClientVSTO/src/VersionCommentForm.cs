using System.Windows.Forms;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Asks for the title and comment of a new version before an update is sent. The caller reads
    /// both boxes after an OK result; Cancel skips the update.
    /// </summary>
    public partial class VersionCommentForm : Form
    {
        public VersionCommentForm()
        {
            InitializeComponent();
            this.Text = Strings.MSGBOX_TITLE;
            okButton.Text = Strings.OK;
            cancelButton.Text = Strings.CANCEL;
        }
    }
}
