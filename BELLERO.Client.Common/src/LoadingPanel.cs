/*
 * User control showing a message above a progress bar; its properties read and write the child
 * label and bar directly, so there is no separate state to keep in sync.
 */
using System.Windows.Forms;

namespace BELLERO.Client.Common
{
    public partial class LoadingPanel : UserControl
    {
        public LoadingPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Localizable lets the designer keep the message text per culture in resources.
        /// </summary>
        [System.ComponentModel.Browsable(true), System.ComponentModel.Category("Custom"),
         System.ComponentModel.Localizable(true)]
        public string Message
        {
            get
            {
                return this.message.Text;
            }
            set
            {
                this.message.Text = value;
            }
        }

        [System.ComponentModel.Browsable(true), System.ComponentModel.Category("Custom")]
        public int ProgressValue
        {
            get
            {
                return this.progressBar.Value;
            }
            set
            {
                // Values are clamped because ProgressBar.Value throws outside Minimum to Maximum;
                // with a 0 to 100 range, 150 becomes 100 and -5 becomes 0.
                if (value < this.progressBar.Minimum)
                {
                    value = this.progressBar.Minimum;
                }
                if (value > this.progressBar.Maximum)
                {
                    value = this.progressBar.Maximum;
                }
                this.progressBar.Value = value;
            }
        }

        [System.ComponentModel.Category("Custom")]
        public bool IsIndeterminate
        {
            get
            {
                // True while the bar animates as Marquee, the style the designer sets; false
                // switches it to Continuous.
                return this.progressBar.Style == ProgressBarStyle.Marquee;
            }
            set
            {
                this.progressBar.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            }
        }
    }
}
