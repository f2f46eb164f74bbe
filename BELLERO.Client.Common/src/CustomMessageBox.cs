/*
 * A message dialog form that shows text, an icon, one to three buttons and an optional checkbox,
 * and stores the button that closed it in the public dialog property. The constructor picks one of
 * four button layouts and sets a matching flag. The Panel1 paint handler reads that flag on every
 * repaint to size and right-align the buttons. Each button handler sets dialog and swClose before
 * closing, so the FormClosed handler writes Cancel only when the window was closed some other way,
 * such as the title-bar close box. When a link is passed, a link label replaces the plain label,
 * and clicking it starts that link.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using BELLERO.Client.Common;

namespace BELLERO.Client.Common {
    public class CustomMessageBox : Form {
        /// <summary>
        /// Holds the default DialogResult.None until a button handler or the FormClosed handler
        /// assigns it.
        /// </summary>
        public DialogResult dialog { get; private set; }
        /// <summary>
        /// The constructor's if/else chain sets at most one of these four layout flags. If Buttons
        /// is any other value and no special option is given, none is set and the paint handler
        /// keeps the designer layout.
        /// </summary>
        private bool special;
        private string specialText;
        private bool yesnocancel;
        private bool yesno;
        private bool ok;
        private string link;
        /// <summary>
        /// Set only by the button handlers, so that FormClosed can tell a button close from a user
        /// close.
        /// </summary>
        private bool swClose;
        private System.ComponentModel.IContainer components;
        private Button noButton;
        private Label messageLabel;
        public CheckBox notAskAgainCheckBox;
        private PictureBox pictureBox;
        private Button cancelButton;
        private Button yesButton;
        public SplitContainer splitContainer1;
        private LinkLabel messageLinkLabel;

        // Constructor
        public CustomMessageBox(string Message, string Title, MessageBoxButtons Buttons, Image Icon, bool NotAskOption = false, string link = null, string SpecialOption = null) {
            // Any exception during setup is logged, and the form is left partly configured rather
            // than failing construction.
            try {
                InitializeComponent();
                TopMost = true;
                this.Text = Title;
                // A null link shows the plain label. Otherwise the link label carries the message,
                // and the link is stored for the click handler.
                if (link == null) {
                    messageLabel.Text = Message;
                    messageLabel.Font = SystemFonts.MessageBoxFont;
                    // Centers the label vertically in Panel1. For example, a panel height of 100
                    // and a label height of 20 give y = 50 - 10 = 40.
                    messageLabel.Location = new Point(messageLabel.Location.X, splitContainer1.Panel1.Height / 2 - messageLabel.Height / 2);
                    messageLinkLabel.Visible = false;
                    messageLinkLabel.Enabled = false;
                }
                else {
                    this.link = link;
                    messageLinkLabel.Text = Message;
                    messageLinkLabel.Font = SystemFonts.MessageBoxFont;
                    // The link label is placed using the plain label's X position and height, not
                    // its own.
                    messageLinkLabel.Location = new Point(messageLabel.Location.X, splitContainer1.Panel1.Height / 2 - messageLabel.Height / 2);
                    messageLabel.Visible = false;
                    messageLabel.Enabled = false;
                }
                pictureBox.Image = Icon;
                pictureBox.Location = new Point(pictureBox.Location.X, splitContainer1.Panel1.Height / 2 - pictureBox.Height / 2);
                // A non-empty SpecialOption overrides Buttons. The yes button becomes OK, and the
                // no button shows the special text, so choosing it returns DialogResult.No.
                if (SpecialOption != null && !SpecialOption.Equals("")) {//special case
                    specialText = SpecialOption;
                    yesButton.Text = Strings.OK;
                    // Moves the OK button into the no button's slot. The paint handler later
                    // recomputes both positions.
                    yesButton.Location = noButton.Location;
                    special = true;
                    noButton.Text = SpecialOption;
                    noButton.Visible = true;
                    cancelButton.Visible = false;
                    this.Width = 400;
                    yesButton.Select();
                }
                else if (Buttons == MessageBoxButtons.YesNo) {
                    yesno = true;
                    yesButton.Text = Strings.YES;
                    noButton.Text = Strings.NO;
                    cancelButton.Visible = false;
                    this.Width = 400;
                    yesButton.Select();
                }
                else if (Buttons == MessageBoxButtons.OK) {
                    ok = true;
                    yesButton.Text = Strings.OK;
                    yesButton.Location = noButton.Location;
                    noButton.Visible = false;
                    cancelButton.Visible = false;
                    this.Width = 400;
                    yesButton.Select();

                }
                else if (Buttons == MessageBoxButtons.YesNoCancel) {
                    yesnocancel = true;
                    // Caps the label size for the three-button layout.
                    messageLabel.MaximumSize = new System.Drawing.Size(400, 100);
                    yesButton.Text = Strings.YES;
                    noButton.Text = Strings.NO;
                    cancelButton.Text = Strings.CANCEL;
                    this.Width = 500;
                    yesButton.Select();
                }
                

                // The checkbox gets its text only when requested; otherwise it is hidden.
                if (NotAskOption) {//not ask again
                    notAskAgainCheckBox.Text = Strings.NOT_ASK_AGAIN_LABEL;
                }
                else {
                    notAskAgainCheckBox.Visible = false;
                }
            }
            catch (Exception e) {
                Logger.Error("Exception in CustomMessageBox", e);
            }
        }

        // on click button No
        private void noButton_Click(object sender, EventArgs e) {
            try {
                // The result and swClose are set before Close, so FormClosed sees swClose true and
                // does not overwrite the result with Cancel.
                dialog = DialogResult.No;
                swClose = true;
                this.Close();
            }
            catch (Exception ex) {
                Logger.Error("Exception in noButton_Click", ex);
            }
        }

        // on click button Yes
        private void yesButton_Click(object sender, EventArgs e) {
            try {
                dialog = DialogResult.Yes;
                swClose = true;
                this.Close();
            }
            catch (Exception ex) {
                Logger.Error("Exception in yesButton_Click", ex);
            }
        }

        // on close the MessageBox
        private void CustomMessageBox_FormClosed(object sender, FormClosedEventArgs e) {
            try {
                // Only a user-initiated close that did not come from a button becomes Cancel.
                // Other close reasons leave dialog unchanged.
                if (e.CloseReason == CloseReason.UserClosing && !swClose)
                    dialog = DialogResult.Cancel;
            }
            catch(Exception ex) {
                Logger.Error("Exception in CustomMessageBox_FormClosed", ex);
            }
        }

        // on click button Cancel
        private void cancelButton_Click(object sender, EventArgs e) {
            try {
                // Follows the same pattern as the Yes and No handlers: result first, then the
                // flag, then Close.
                dialog = DialogResult.Cancel;
                swClose = true;
                this.Close();
            }
            catch (Exception ex) {
                Logger.Error("Exception in cancelButton_Click", ex);
            }
        }

        // on paint the first panel
        private void splitContainer1_Panel1_Paint(object sender, PaintEventArgs e) {
            try {
                // Runs on every Panel1 repaint. It puts the splitter at 70% of the container
                // height (a height of 200 gives 140) and then recenters the icon and label in the
                // resized panel.
                splitContainer1.SplitterDistance = splitContainer1.Height * 7 / 10;
                pictureBox.Location = new Point(pictureBox.Location.X, splitContainer1.Panel1.Height / 2 - pictureBox.Height / 2);
                messageLabel.Location = new Point(messageLabel.Location.X, splitContainer1.Panel1.Height / 2 - messageLabel.Height / 2);
                if (special) {
                    yesButton.Text = Strings.OK;
                    noButton.Text = specialText;
                    // Each button is 15% of Panel2's width, with 3% gaps, aligned from the right.
                    // For example, a width of 400 gives 60-pixel buttons and a 12-pixel gap, so
                    // noButton.X = 400 - 60 - 12 = 328 and yesButton.X = 328 - 12 - 60 = 256.
                    // Integer division truncates these values.
                    yesButton.Width = splitContainer1.Panel2.Width * 15 / 100;
                    noButton.Width = splitContainer1.Panel2.Width * 15 / 100;
                    noButton.Location = new Point(splitContainer1.Width - noButton.Width - splitContainer1.Panel2.Width * 3 / 100, splitContainer1.Panel2.Height / 2 - yesButton.Height / 2);
                    yesButton.Location = new Point(noButton.Location.X - splitContainer1.Panel2.Width * 3 / 100 - yesButton.Width, splitContainer1.Panel2.Height / 2 - yesButton.Height / 2);
                    cancelButton.Visible = false;
                    // The form width is reassigned on each paint: 400 for the special and YesNo
                    // layouts, 500 for YesNoCancel, and 380 for OK.
                    this.Width = 400;
                }
                if (yesnocancel) {
                    yesButton.Width = splitContainer1.Panel2.Width * 15 / 100;
                    noButton.Width = splitContainer1.Panel2.Width * 15 / 100;
                    cancelButton.Width = splitContainer1.Panel2.Width * 15 / 100;

                    // Cancel is placed rightmost, then No to its left, then Yes. All three are
                    // centered vertically using yesButton's height.
                    cancelButton.Location = new Point(splitContainer1.Width - cancelButton.Width - splitContainer1.Panel2.Width * 3 / 100, splitContainer1.Panel2.Height / 2 - yesButton.Height / 2);
                    noButton.Location = new Point(cancelButton.Location.X - splitContainer1.Panel2.Width * 3 / 100 - noButton.Width, splitContainer1.Panel2.Height / 2 - yesButton.Height / 2);
                    yesButton.Location = new Point(noButton.Location.X - splitContainer1.Panel2.Width * 3 / 100 - yesButton.Width, splitContainer1.Panel2.Height / 2 - yesButton.Height / 2);
                    noButton.Visible = true;
                    cancelButton.Visible = true;
                    this.Width = 500;
                }
                if (ok) {
                    yesButton.Text = Strings.OK;
                    yesButton.Width = splitContainer1.Panel2.Width * 15 / 100;
                    yesButton.Location = new Point(splitContainer1.Width - yesButton.Width - splitContainer1.Panel2.Width * 3 / 100, splitContainer1.Panel2.Height / 2 - yesButton.Height / 2);
                    noButton.Visible = false;
                    cancelButton.Visible = false;
                    this.Width = 380;

                }
                if (yesno) {
                    yesButton.Text = Strings.YES;
                    noButton.Text = Strings.NO;
                    yesButton.Width = splitContainer1.Panel2.Width * 15 / 100;
                    noButton.Width = splitContainer1.Panel2.Width * 15 / 100;
                    noButton.Location = new Point(splitContainer1.Width - noButton.Width - splitContainer1.Panel2.Width * 3 / 100, splitContainer1.Panel2.Height / 2 - yesButton.Height / 2);
                    yesButton.Location = new Point(noButton.Location.X - splitContainer1.Panel2.Width * 3 / 100 - yesButton.Width, splitContainer1.Panel2.Height / 2 - yesButton.Height / 2);
                    cancelButton.Visible = false;
                    this.Width = 400;

                }
            }
            catch (Exception ex) {
                Logger.Error("Exception in splitContainer1_Panel1_Paint", ex);
            }
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            try {
                // Marks the link visited and turns off TopMost so other windows can appear in
                // front before the stored link is started. A failure to start it is only logged.
                messageLinkLabel.LinkVisited = true;
                this.TopMost = false;
                System.Diagnostics.Process.Start(link);
            }
            catch(Exception ex) {
                Logger.Error("Exception in linkLabel1_LinkClicked", ex);
            }
        }

        /// <summary>
        /// Releases the designer component container when disposing, then lets the base form
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the controls and applies their localized layout and text from the form's
        /// resource file. It also wires the Panel1 Paint, button Click, LinkClicked and FormClosed
        /// handlers. Layout is suspended during setup and resumed at the end. The constructor calls
        /// this first because every later step uses these controls.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CustomMessageBox));
            this.splitContainer1 = new SplitContainer();
            this.messageLinkLabel = new LinkLabel();
            this.pictureBox = new PictureBox();
            this.messageLabel = new Label();
            this.cancelButton = new Button();
            this.yesButton = new Button();
            this.noButton = new Button();
            this.notAskAgainCheckBox = new CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.messageLinkLabel);
            this.splitContainer1.Panel1.Controls.Add(this.pictureBox);
            this.splitContainer1.Panel1.Controls.Add(this.messageLabel);
            resources.ApplyResources(this.splitContainer1.Panel1, "splitContainer1.Panel1");
            this.splitContainer1.Panel1.Paint += new PaintEventHandler(this.splitContainer1_Panel1_Paint);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.BackColor = SystemColors.Control;
            this.splitContainer1.Panel2.Controls.Add(this.cancelButton);
            this.splitContainer1.Panel2.Controls.Add(this.yesButton);
            this.splitContainer1.Panel2.Controls.Add(this.noButton);
            resources.ApplyResources(this.splitContainer1.Panel2, "splitContainer1.Panel2");
            // 
            // messageLinkLabel
            // 
            resources.ApplyResources(this.messageLinkLabel, "messageLinkLabel");
            this.messageLinkLabel.Name = "messageLinkLabel";
            this.messageLinkLabel.TabStop = true;
            this.messageLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // pictureBox
            // 
            resources.ApplyResources(this.pictureBox, "pictureBox");
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.TabStop = false;
            // 
            // messageLabel
            // 
            resources.ApplyResources(this.messageLabel, "messageLabel");
            this.messageLabel.AutoEllipsis = true;
            this.messageLabel.Name = "messageLabel";
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.BackColor = SystemColors.Control;
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = false;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // yesButton
            // 
            resources.ApplyResources(this.yesButton, "yesButton");
            this.yesButton.BackColor = SystemColors.Control;
            this.yesButton.Name = "yesButton";
            this.yesButton.UseVisualStyleBackColor = false;
            this.yesButton.Click += new EventHandler(this.yesButton_Click);
            // 
            // noButton
            // 
            resources.ApplyResources(this.noButton, "noButton");
            this.noButton.BackColor = SystemColors.Control;
            this.noButton.Name = "noButton";
            this.noButton.UseVisualStyleBackColor = false;
            this.noButton.Click += new EventHandler(this.noButton_Click);
            // 
            // notAskAgainCheckBox
            // 
            resources.ApplyResources(this.notAskAgainCheckBox, "notAskAgainCheckBox");
            this.notAskAgainCheckBox.BackColor = SystemColors.Control;
            this.notAskAgainCheckBox.Name = "notAskAgainCheckBox";
            this.notAskAgainCheckBox.UseVisualStyleBackColor = false;
            // 
            // CustomMessageBox
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = SystemColors.ControlLightLight;
            this.Controls.Add(this.notAskAgainCheckBox);
            this.Controls.Add(this.splitContainer1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CustomMessageBox";
            this.ShowIcon = false;
            this.FormClosed += new FormClosedEventHandler(this.CustomMessageBox_FormClosed);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
