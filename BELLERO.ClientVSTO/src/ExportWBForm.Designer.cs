namespace BELLERO.ClientVSTO
{
    partial class ExportWBForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExportWBForm));
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.WsChecklistDataGridView = new System.Windows.Forms.DataGridView();
            this.WorksheetName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Export = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.DeleteBELLEROObj = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.HideWorksheet = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.VeryHideWorksheet = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.addressBookButton = new System.Windows.Forms.Button();
            this.description = new System.Windows.Forms.TextBox();
            this.recipient = new System.Windows.Forms.TextBox();
            this.descriprionLabel = new System.Windows.Forms.Label();
            this.toLabel = new System.Windows.Forms.Label();
            this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.addSenderToRecipient = new System.Windows.Forms.Button();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.WsChecklistDataGridView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            resources.ApplyResources(this.cancelButton, "cancelButton");
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.errorProvider.SetError(this.cancelButton, resources.GetString("cancelButton.Error"));
            this.errorProvider.SetIconAlignment(this.cancelButton, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("cancelButton.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.cancelButton, ((int)(resources.GetObject("cancelButton.IconPadding"))));
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            resources.ApplyResources(this.okButton, "okButton");
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.errorProvider.SetError(this.okButton, resources.GetString("okButton.Error"));
            this.errorProvider.SetIconAlignment(this.okButton, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("okButton.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.okButton, ((int)(resources.GetObject("okButton.IconPadding"))));
            this.okButton.Name = "okButton";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.errorProvider.SetError(this.label2, resources.GetString("label2.Error"));
            this.errorProvider.SetIconAlignment(this.label2, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("label2.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.label2, ((int)(resources.GetObject("label2.IconPadding"))));
            this.label2.Name = "label2";
            // 
            // WsChecklistDataGridView
            // 
            resources.ApplyResources(this.WsChecklistDataGridView, "WsChecklistDataGridView");
            this.WsChecklistDataGridView.AllowUserToAddRows = false;
            this.WsChecklistDataGridView.AllowUserToDeleteRows = false;
            this.WsChecklistDataGridView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.WsChecklistDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.WsChecklistDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.WorksheetName,
            this.Export,
            this.DeleteBELLEROObj,
            this.HideWorksheet,
            this.VeryHideWorksheet});
            this.errorProvider.SetError(this.WsChecklistDataGridView, resources.GetString("WsChecklistDataGridView.Error"));
            this.errorProvider.SetIconAlignment(this.WsChecklistDataGridView, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("WsChecklistDataGridView.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.WsChecklistDataGridView, ((int)(resources.GetObject("WsChecklistDataGridView.IconPadding"))));
            this.WsChecklistDataGridView.Name = "WsChecklistDataGridView";
            this.WsChecklistDataGridView.CellValueChanged += new System.Windows.Forms.DataGridViewCellEventHandler(this.WsChecklistDataGridView_CellValueChanged);
            this.WsChecklistDataGridView.CurrentCellDirtyStateChanged += new System.EventHandler(this.WsChecklistDataGridView_CurrentCellDirtyStateChanged);
            // 
            // WorksheetName
            // 
            this.WorksheetName.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            resources.ApplyResources(this.WorksheetName, "WorksheetName");
            this.WorksheetName.Name = "WorksheetName";
            this.WorksheetName.ReadOnly = true;
            // 
            // Export
            // 
            resources.ApplyResources(this.Export, "Export");
            this.Export.Name = "Export";
            // 
            // DeleteBELLEROObj
            // 
            resources.ApplyResources(this.DeleteBELLEROObj, "DeleteBELLEROObj");
            this.DeleteBELLEROObj.Name = "DeleteBELLEROObj";
            // 
            // HideWorksheet
            // 
            resources.ApplyResources(this.HideWorksheet, "HideWorksheet");
            this.HideWorksheet.Name = "HideWorksheet";
            // 
            // VeryHideWorksheet
            // 
            resources.ApplyResources(this.VeryHideWorksheet, "VeryHideWorksheet");
            this.VeryHideWorksheet.Name = "VeryHideWorksheet";
            // 
            // addressBookButton
            // 
            resources.ApplyResources(this.addressBookButton, "addressBookButton");
            this.errorProvider.SetError(this.addressBookButton, resources.GetString("addressBookButton.Error"));
            this.errorProvider.SetIconAlignment(this.addressBookButton, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("addressBookButton.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.addressBookButton, ((int)(resources.GetObject("addressBookButton.IconPadding"))));
            this.addressBookButton.Name = "addressBookButton";
            this.addressBookButton.UseVisualStyleBackColor = true;
            this.addressBookButton.Click += new System.EventHandler(this.addressBookButton_Click);
            // 
            // description
            // 
            resources.ApplyResources(this.description, "description");
            this.errorProvider.SetError(this.description, resources.GetString("description.Error"));
            this.errorProvider.SetIconAlignment(this.description, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("description.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.description, ((int)(resources.GetObject("description.IconPadding"))));
            this.description.Name = "description";
            // 
            // recipient
            // 
            resources.ApplyResources(this.recipient, "recipient");
            this.errorProvider.SetError(this.recipient, resources.GetString("recipient.Error"));
            this.errorProvider.SetIconAlignment(this.recipient, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("recipient.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.recipient, ((int)(resources.GetObject("recipient.IconPadding"))));
            this.recipient.Name = "recipient";
            // 
            // descriprionLabel
            // 
            resources.ApplyResources(this.descriprionLabel, "descriprionLabel");
            this.errorProvider.SetError(this.descriprionLabel, resources.GetString("descriprionLabel.Error"));
            this.errorProvider.SetIconAlignment(this.descriprionLabel, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("descriprionLabel.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.descriprionLabel, ((int)(resources.GetObject("descriprionLabel.IconPadding"))));
            this.descriprionLabel.Name = "descriprionLabel";
            // 
            // toLabel
            // 
            resources.ApplyResources(this.toLabel, "toLabel");
            this.errorProvider.SetError(this.toLabel, resources.GetString("toLabel.Error"));
            this.errorProvider.SetIconAlignment(this.toLabel, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("toLabel.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.toLabel, ((int)(resources.GetObject("toLabel.IconPadding"))));
            this.toLabel.Name = "toLabel";
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            resources.ApplyResources(this.errorProvider, "errorProvider");
            // 
            // addSenderToRecipient
            // 
            resources.ApplyResources(this.addSenderToRecipient, "addSenderToRecipient");
            this.errorProvider.SetError(this.addSenderToRecipient, resources.GetString("addSenderToRecipient.Error"));
            this.errorProvider.SetIconAlignment(this.addSenderToRecipient, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("addSenderToRecipient.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.addSenderToRecipient, ((int)(resources.GetObject("addSenderToRecipient.IconPadding"))));
            this.addSenderToRecipient.Name = "addSenderToRecipient";
            this.addSenderToRecipient.UseVisualStyleBackColor = true;
            this.addSenderToRecipient.Click += new System.EventHandler(this.addSenderToRecipient_Click);
            // 
            // checkBox1
            // 
            resources.ApplyResources(this.checkBox1, "checkBox1");
            this.errorProvider.SetError(this.checkBox1, resources.GetString("checkBox1.Error"));
            this.errorProvider.SetIconAlignment(this.checkBox1, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("checkBox1.IconAlignment"))));
            this.errorProvider.SetIconPadding(this.checkBox1, ((int)(resources.GetObject("checkBox1.IconPadding"))));
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // ExportWBForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.cancelButton;
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.addSenderToRecipient);
            this.Controls.Add(this.addressBookButton);
            this.Controls.Add(this.description);
            this.Controls.Add(this.recipient);
            this.Controls.Add(this.descriprionLabel);
            this.Controls.Add(this.toLabel);
            this.Controls.Add(this.WsChecklistDataGridView);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.KeyPreview = true;
            this.Name = "ExportWBForm";
            this.Load += new System.EventHandler(this.ExportWBForm_Load);
            this.Shown += new System.EventHandler(this.ExportWBForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.WsChecklistDataGridView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.DataGridView WsChecklistDataGridView;
        private System.Windows.Forms.Button addressBookButton;
        public System.Windows.Forms.TextBox description;
        public System.Windows.Forms.TextBox recipient;
        private System.Windows.Forms.Label descriprionLabel;
        private System.Windows.Forms.Label toLabel;
        private System.Windows.Forms.ErrorProvider errorProvider;
        public System.Windows.Forms.Button addSenderToRecipient;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.DataGridViewTextBoxColumn WorksheetName;
        private System.Windows.Forms.DataGridViewCheckBoxColumn Export;
        private System.Windows.Forms.DataGridViewCheckBoxColumn DeleteBELLEROObj;
        private System.Windows.Forms.DataGridViewCheckBoxColumn HideWorksheet;
        private System.Windows.Forms.DataGridViewCheckBoxColumn VeryHideWorksheet;
    }
}
