using System.Windows.Forms;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Greets the user on the first new or opened workbook of a session. The caller fills
    /// welcomeLabel and opens the tutorial after an OK result when shouldOpenTutorial is set.
    /// </summary>
    public partial class WelcomeForm : Form
    {
        /// <summary>
        /// True when the user left the tutorial box ticked.
        /// </summary>
        public bool shouldOpenTutorial
        {
            get { return tutorialCheckBox.Checked; }
        }

        public WelcomeForm()
        {
            InitializeComponent();
            this.Text = Strings.SPREADSHEETSPACE;
            okButton.Text = Strings.OK;
        }
    }
}
