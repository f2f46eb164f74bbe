namespace BELLERO.ClientVSTO
{
    partial class AddressBookForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.contactsLabel = new System.Windows.Forms.Label();
            this.contactsListBox = new System.Windows.Forms.CheckedListBox();
            this.groupsLabel = new System.Windows.Forms.Label();
            this.groupsListBox = new System.Windows.Forms.CheckedListBox();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // contactsLabel
            // 
            this.contactsLabel.AutoSize = true;
            this.contactsLabel.Location = new System.Drawing.Point(12, 9);
            this.contactsLabel.Name = "contactsLabel";
            this.contactsLabel.TabIndex = 0;
            this.contactsLabel.Text = "Contacts";
            // 
            // contactsListBox
            // 
            this.contactsListBox.CheckOnClick = true;
            this.contactsListBox.FormattingEnabled = true;
            this.contactsListBox.IntegralHeight = false;
            this.contactsListBox.Location = new System.Drawing.Point(12, 27);
            this.contactsListBox.Name = "contactsListBox";
            this.contactsListBox.Size = new System.Drawing.Size(360, 200);
            this.contactsListBox.TabIndex = 1;
            // 
            // groupsLabel
            // 
            this.groupsLabel.AutoSize = true;
            this.groupsLabel.Location = new System.Drawing.Point(12, 236);
            this.groupsLabel.Name = "groupsLabel";
            this.groupsLabel.TabIndex = 2;
            this.groupsLabel.Text = "Groups";
            // 
            // groupsListBox
            // 
            this.groupsListBox.CheckOnClick = true;
            this.groupsListBox.FormattingEnabled = true;
            this.groupsListBox.IntegralHeight = false;
            this.groupsListBox.Location = new System.Drawing.Point(12, 254);
            this.groupsListBox.Name = "groupsListBox";
            this.groupsListBox.Size = new System.Drawing.Size(360, 100);
            this.groupsListBox.TabIndex = 3;
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(216, 366);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 4;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(297, 366);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 5;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // AddressBookForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(384, 401);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.groupsListBox);
            this.Controls.Add(this.groupsLabel);
            this.Controls.Add(this.contactsListBox);
            this.Controls.Add(this.contactsLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddressBookForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label contactsLabel;
        private System.Windows.Forms.CheckedListBox contactsListBox;
        private System.Windows.Forms.Label groupsLabel;
        private System.Windows.Forms.CheckedListBox groupsListBox;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
