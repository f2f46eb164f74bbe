using System.Windows.Forms;
using BELLERO.Client.Common;

namespace BELLERO.Client
{
    /// <summary>
    /// The about box opened from the settings form, which fills version_label.
    /// </summary>
    public partial class About : Form
    {
        public About()
        {
            InitializeComponent();
            this.Text = Strings.SPREADSHEETSPACE;
            nameLabel.Text = Strings.SPREADSHEETSPACE;
            okButton.Text = Strings.OK;
        }
    }
}
