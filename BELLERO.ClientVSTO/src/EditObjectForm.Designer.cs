namespace BELLERO.ClientVSTO
{
    partial class EditObjectForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button ok_button;
        private System.Windows.Forms.DataGridViewTextBoxColumn iuf_id;
        private System.Windows.Forms.DataGridViewTextBoxColumn iuf_description;
        private System.Windows.Forms.DataGridViewTextBoxColumn iuf_sender;
        private System.Windows.Forms.DataGridViewTextBoxColumn iuf_recipient;
        private System.Windows.Forms.DataGridViewTextBoxColumn iuf_workbook;
        private System.Windows.Forms.DataGridViewTextBoxColumn iuf_worksheet;
        public System.Windows.Forms.DataGridViewTextBoxColumn iuf_creationDate;
        private System.Windows.Forms.DataGridViewButtonColumn iuf_select;
        private System.Windows.Forms.DataGridViewButtonColumn iuf_delete;
        private System.Windows.Forms.DataGridViewButtonColumn iuf_update;
        private System.Windows.Forms.DataGridViewTextBoxColumn uf_id;
        private System.Windows.Forms.DataGridViewTextBoxColumn uf_description;
        private System.Windows.Forms.DataGridViewTextBoxColumn uf_sender;
        private System.Windows.Forms.DataGridViewTextBoxColumn uf_recipient;
        private System.Windows.Forms.DataGridViewTextBoxColumn uf_workbook;
        private System.Windows.Forms.DataGridViewTextBoxColumn uf_worksheet;
        public System.Windows.Forms.DataGridViewTextBoxColumn uf_creationDate;
        private System.Windows.Forms.DataGridViewButtonColumn uf_select;
        private System.Windows.Forms.DataGridViewButtonColumn uf_delete;
        private System.Windows.Forms.DataGridViewButtonColumn uf_submit;
        private System.Windows.Forms.DataGridViewTextBoxColumn if_id;
        private System.Windows.Forms.DataGridViewCheckBoxColumn if_auto;
        private System.Windows.Forms.DataGridViewTextBoxColumn if_description;
        private System.Windows.Forms.DataGridViewTextBoxColumn if_sender;
        private System.Windows.Forms.DataGridViewTextBoxColumn if_recipient;
        private System.Windows.Forms.DataGridViewTextBoxColumn if_workbook;
        private System.Windows.Forms.DataGridViewTextBoxColumn if_worksheet;
        public System.Windows.Forms.DataGridViewTextBoxColumn if_creationDate;
        private System.Windows.Forms.DataGridViewButtonColumn if_select;
        private System.Windows.Forms.DataGridViewButtonColumn if_delete;
        private System.Windows.Forms.DataGridViewButtonColumn if_refresh;
        public System.Windows.Forms.DataGridView usedFormDataGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn f_id;
        private System.Windows.Forms.DataGridViewCheckBoxColumn f_auto;
        private System.Windows.Forms.DataGridViewTextBoxColumn f_description;
        private System.Windows.Forms.DataGridViewTextBoxColumn f_sender;
        private System.Windows.Forms.DataGridViewTextBoxColumn f_recipient;
        private System.Windows.Forms.DataGridViewTextBoxColumn f_workbook;
        private System.Windows.Forms.DataGridViewTextBoxColumn f_worksheet;
        public System.Windows.Forms.DataGridViewTextBoxColumn f_creationDate;
        private System.Windows.Forms.DataGridViewButtonColumn f_select;
        private System.Windows.Forms.DataGridViewButtonColumn f_delete;
        private System.Windows.Forms.DataGridViewButtonColumn f_submit;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EditObjectForm));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            this.ok_button = new System.Windows.Forms.Button();
            this.iuf_update = new System.Windows.Forms.DataGridViewButtonColumn();
            this.iuf_delete = new System.Windows.Forms.DataGridViewButtonColumn();
            this.iuf_select = new System.Windows.Forms.DataGridViewButtonColumn();
            this.iuf_creationDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.iuf_worksheet = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.iuf_workbook = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.iuf_recipient = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.iuf_sender = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.iuf_description = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.iuf_id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.uf_submit = new System.Windows.Forms.DataGridViewButtonColumn();
            this.uf_delete = new System.Windows.Forms.DataGridViewButtonColumn();
            this.uf_select = new System.Windows.Forms.DataGridViewButtonColumn();
            this.uf_creationDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.uf_worksheet = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.uf_workbook = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.uf_recipient = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.uf_sender = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.uf_description = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.uf_id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.if_refresh = new System.Windows.Forms.DataGridViewButtonColumn();
            this.if_delete = new System.Windows.Forms.DataGridViewButtonColumn();
            this.if_select = new System.Windows.Forms.DataGridViewButtonColumn();
            this.if_creationDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.if_worksheet = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.if_workbook = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.if_recipient = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.if_sender = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.if_description = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.if_auto = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.if_id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.usedFormDataGrid = new System.Windows.Forms.DataGridView();
            this.f_submit = new System.Windows.Forms.DataGridViewButtonColumn();
            this.f_delete = new System.Windows.Forms.DataGridViewButtonColumn();
            this.f_select = new System.Windows.Forms.DataGridViewButtonColumn();
            this.f_creationDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.f_worksheet = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.f_workbook = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.f_recipient = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.f_sender = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.f_description = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.f_auto = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.f_id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Import = new System.Windows.Forms.TabPage();
            this.importDataGrid = new System.Windows.Forms.DataGridView();
            this.i_id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.i_description = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.i_creationDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.i_auto = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.i_notification = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.i_delete = new System.Windows.Forms.DataGridViewButtonColumn();
            this.i_force = new System.Windows.Forms.DataGridViewButtonColumn();
            this.i_workbook = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.i_worksheet = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.i_owner = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.i_users_permission = new System.Windows.Forms.DataGridViewComboBoxColumn();
            this.Encrypted = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.i_select = new System.Windows.Forms.DataGridViewButtonColumn();
            this.i_refresh = new System.Windows.Forms.DataGridViewButtonColumn();
            this.EditTab = new System.Windows.Forms.TabControl();
            this.Expose = new System.Windows.Forms.TabPage();
            this.exposeDataGrid = new System.Windows.Forms.DataGridView();
            this.e_id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.e_auto = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.e_description = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.e_sender = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.e_recipient = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.e_workbook = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.e_worksheet = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.e_creationDate = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.e_select = new System.Windows.Forms.DataGridViewButtonColumn();
            this.e_delete = new System.Windows.Forms.DataGridViewButtonColumn();
            this.e_update = new System.Windows.Forms.DataGridViewButtonColumn();
            ((System.ComponentModel.ISupportInitialize)(this.usedFormDataGrid)).BeginInit();
            this.Import.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.importDataGrid)).BeginInit();
            this.EditTab.SuspendLayout();
            this.Expose.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.exposeDataGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // ok_button
            // 
            resources.ApplyResources(this.ok_button, "ok_button");
            this.ok_button.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.ok_button.Name = "ok_button";
            this.ok_button.UseVisualStyleBackColor = true;
            // 
            // iuf_update
            // 
            this.iuf_update.FillWeight = 50F;
            resources.ApplyResources(this.iuf_update, "iuf_update");
            this.iuf_update.Name = "iuf_update";
            this.iuf_update.ReadOnly = true;
            this.iuf_update.Text = "Update";
            this.iuf_update.UseColumnTextForButtonValue = true;
            // 
            // iuf_delete
            // 
            resources.ApplyResources(this.iuf_delete, "iuf_delete");
            this.iuf_delete.Name = "iuf_delete";
            this.iuf_delete.ReadOnly = true;
            this.iuf_delete.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.iuf_delete.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            this.iuf_delete.Text = "Remove";
            this.iuf_delete.UseColumnTextForButtonValue = true;
            // 
            // iuf_select
            // 
            resources.ApplyResources(this.iuf_select, "iuf_select");
            this.iuf_select.Name = "iuf_select";
            this.iuf_select.ReadOnly = true;
            this.iuf_select.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.iuf_select.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            this.iuf_select.Text = "Select";
            this.iuf_select.UseColumnTextForButtonValue = true;
            // 
            // iuf_creationDate
            // 
            this.iuf_creationDate.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.iuf_creationDate, "iuf_creationDate");
            this.iuf_creationDate.Name = "iuf_creationDate";
            this.iuf_creationDate.ReadOnly = true;
            // 
            // iuf_worksheet
            // 
            this.iuf_worksheet.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.iuf_worksheet, "iuf_worksheet");
            this.iuf_worksheet.Name = "iuf_worksheet";
            this.iuf_worksheet.ReadOnly = true;
            // 
            // iuf_workbook
            // 
            this.iuf_workbook.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.iuf_workbook, "iuf_workbook");
            this.iuf_workbook.Name = "iuf_workbook";
            this.iuf_workbook.ReadOnly = true;
            // 
            // iuf_recipient
            // 
            this.iuf_recipient.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.iuf_recipient, "iuf_recipient");
            this.iuf_recipient.Name = "iuf_recipient";
            this.iuf_recipient.ReadOnly = true;
            // 
            // iuf_sender
            // 
            this.iuf_sender.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.iuf_sender, "iuf_sender");
            this.iuf_sender.Name = "iuf_sender";
            this.iuf_sender.ReadOnly = true;
            // 
            // iuf_description
            // 
            this.iuf_description.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            resources.ApplyResources(this.iuf_description, "iuf_description");
            this.iuf_description.Name = "iuf_description";
            this.iuf_description.ReadOnly = true;
            // 
            // iuf_id
            // 
            resources.ApplyResources(this.iuf_id, "iuf_id");
            this.iuf_id.Name = "iuf_id";
            this.iuf_id.ReadOnly = true;
            // 
            // uf_submit
            // 
            this.uf_submit.Name = "uf_submit";
            // 
            // uf_delete
            // 
            resources.ApplyResources(this.uf_delete, "uf_delete");
            this.uf_delete.Name = "uf_delete";
            this.uf_delete.ReadOnly = true;
            this.uf_delete.Text = "Remove";
            this.uf_delete.UseColumnTextForButtonValue = true;
            // 
            // uf_select
            // 
            resources.ApplyResources(this.uf_select, "uf_select");
            this.uf_select.Name = "uf_select";
            this.uf_select.ReadOnly = true;
            this.uf_select.Text = "Select";
            this.uf_select.UseColumnTextForButtonValue = true;
            // 
            // uf_creationDate
            // 
            this.uf_creationDate.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.uf_creationDate, "uf_creationDate");
            this.uf_creationDate.Name = "uf_creationDate";
            this.uf_creationDate.ReadOnly = true;
            // 
            // uf_worksheet
            // 
            this.uf_worksheet.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.uf_worksheet, "uf_worksheet");
            this.uf_worksheet.Name = "uf_worksheet";
            this.uf_worksheet.ReadOnly = true;
            // 
            // uf_workbook
            // 
            this.uf_workbook.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.uf_workbook, "uf_workbook");
            this.uf_workbook.Name = "uf_workbook";
            this.uf_workbook.ReadOnly = true;
            // 
            // uf_recipient
            // 
            this.uf_recipient.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.uf_recipient, "uf_recipient");
            this.uf_recipient.Name = "uf_recipient";
            this.uf_recipient.ReadOnly = true;
            // 
            // uf_sender
            // 
            this.uf_sender.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.uf_sender, "uf_sender");
            this.uf_sender.Name = "uf_sender";
            this.uf_sender.ReadOnly = true;
            // 
            // uf_description
            // 
            this.uf_description.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            resources.ApplyResources(this.uf_description, "uf_description");
            this.uf_description.Name = "uf_description";
            this.uf_description.ReadOnly = true;
            // 
            // uf_id
            // 
            resources.ApplyResources(this.uf_id, "uf_id");
            this.uf_id.Name = "uf_id";
            this.uf_id.ReadOnly = true;
            // 
            // if_refresh
            // 
            this.if_refresh.Name = "if_refresh";
            // 
            // if_delete
            // 
            resources.ApplyResources(this.if_delete, "if_delete");
            this.if_delete.Name = "if_delete";
            // 
            // if_select
            // 
            resources.ApplyResources(this.if_select, "if_select");
            this.if_select.Name = "if_select";
            // 
            // if_creationDate
            // 
            resources.ApplyResources(this.if_creationDate, "if_creationDate");
            this.if_creationDate.Name = "if_creationDate";
            // 
            // if_worksheet
            // 
            resources.ApplyResources(this.if_worksheet, "if_worksheet");
            this.if_worksheet.Name = "if_worksheet";
            // 
            // if_workbook
            // 
            resources.ApplyResources(this.if_workbook, "if_workbook");
            this.if_workbook.Name = "if_workbook";
            // 
            // if_recipient
            // 
            resources.ApplyResources(this.if_recipient, "if_recipient");
            this.if_recipient.Name = "if_recipient";
            // 
            // if_sender
            // 
            resources.ApplyResources(this.if_sender, "if_sender");
            this.if_sender.Name = "if_sender";
            // 
            // if_description
            // 
            resources.ApplyResources(this.if_description, "if_description");
            this.if_description.Name = "if_description";
            // 
            // if_auto
            // 
            this.if_auto.Name = "if_auto";
            // 
            // if_id
            // 
            this.if_id.Name = "if_id";
            // 
            // usedFormDataGrid
            // 
            resources.ApplyResources(this.usedFormDataGrid, "usedFormDataGrid");
            this.usedFormDataGrid.Name = "usedFormDataGrid";
            // 
            // f_submit
            // 
            this.f_submit.Name = "f_submit";
            // 
            // f_delete
            // 
            resources.ApplyResources(this.f_delete, "f_delete");
            this.f_delete.Name = "f_delete";
            // 
            // f_select
            // 
            resources.ApplyResources(this.f_select, "f_select");
            this.f_select.Name = "f_select";
            // 
            // f_creationDate
            // 
            resources.ApplyResources(this.f_creationDate, "f_creationDate");
            this.f_creationDate.Name = "f_creationDate";
            // 
            // f_worksheet
            // 
            resources.ApplyResources(this.f_worksheet, "f_worksheet");
            this.f_worksheet.Name = "f_worksheet";
            // 
            // f_workbook
            // 
            resources.ApplyResources(this.f_workbook, "f_workbook");
            this.f_workbook.Name = "f_workbook";
            // 
            // f_recipient
            // 
            resources.ApplyResources(this.f_recipient, "f_recipient");
            this.f_recipient.Name = "f_recipient";
            // 
            // f_sender
            // 
            resources.ApplyResources(this.f_sender, "f_sender");
            this.f_sender.Name = "f_sender";
            // 
            // f_description
            // 
            resources.ApplyResources(this.f_description, "f_description");
            this.f_description.Name = "f_description";
            // 
            // f_auto
            // 
            this.f_auto.Name = "f_auto";
            // 
            // f_id
            // 
            this.f_id.Name = "f_id";
            // 
            // Import
            // 
            this.Import.Controls.Add(this.importDataGrid);
            resources.ApplyResources(this.Import, "Import");
            this.Import.Name = "Import";
            this.Import.UseVisualStyleBackColor = true;
            // 
            // importDataGrid
            // 
            this.importDataGrid.AllowUserToAddRows = false;
            this.importDataGrid.AllowUserToDeleteRows = false;
            this.importDataGrid.AllowUserToResizeRows = false;
            this.importDataGrid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.importDataGrid.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.importDataGrid.BackgroundColor = System.Drawing.SystemColors.Window;
            this.importDataGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.importDataGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.i_id,
            this.i_description,
            this.i_creationDate,
            this.i_auto,
            this.i_notification,
            this.i_delete,
            this.i_force,
            this.i_workbook,
            this.i_worksheet,
            this.i_owner,
            this.i_users_permission,
            this.Encrypted,
            this.i_select,
            this.i_refresh});
            resources.ApplyResources(this.importDataGrid, "importDataGrid");
            this.importDataGrid.MultiSelect = false;
            this.importDataGrid.Name = "importDataGrid";
            this.importDataGrid.RowHeadersVisible = false;
            this.importDataGrid.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.importDataGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.importDataGrid.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.importDataGrid_CellContentClick);
            this.importDataGrid.DataError += new System.Windows.Forms.DataGridViewDataErrorEventHandler(this.importDataGrid_DataError);
            // 
            // i_id
            // 
            this.i_id.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.i_id, "i_id");
            this.i_id.Name = "i_id";
            this.i_id.ReadOnly = true;
            // 
            // i_description
            // 
            this.i_description.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.i_description.FillWeight = 85F;
            resources.ApplyResources(this.i_description, "i_description");
            this.i_description.Name = "i_description";
            this.i_description.ReadOnly = true;
            this.i_description.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            // 
            // i_creationDate
            // 
            this.i_creationDate.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.i_creationDate, "i_creationDate");
            this.i_creationDate.Name = "i_creationDate";
            this.i_creationDate.ReadOnly = true;
            // 
            // i_auto
            // 
            this.i_auto.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.ColumnHeader;
            resources.ApplyResources(this.i_auto, "i_auto");
            this.i_auto.Name = "i_auto";
            this.i_auto.ReadOnly = true;
            this.i_auto.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            this.i_auto.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // i_notification
            // 
            this.i_notification.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.ColumnHeader;
            resources.ApplyResources(this.i_notification, "i_notification");
            this.i_notification.Name = "i_notification";
            this.i_notification.ReadOnly = true;
            this.i_notification.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // i_delete
            // 
            this.i_delete.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.i_delete.FillWeight = 50F;
            resources.ApplyResources(this.i_delete, "i_delete");
            this.i_delete.Name = "i_delete";
            this.i_delete.Text = "Unlink";
            this.i_delete.UseColumnTextForButtonValue = true;
            // 
            // i_force
            // 
            this.i_force.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.i_force.FillWeight = 50F;
            resources.ApplyResources(this.i_force, "i_force");
            this.i_force.Name = "i_force";
            this.i_force.Text = "Force Update";
            this.i_force.UseColumnTextForButtonValue = true;
            // 
            // i_workbook
            // 
            this.i_workbook.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.i_workbook, "i_workbook");
            this.i_workbook.Name = "i_workbook";
            this.i_workbook.ReadOnly = true;
            // 
            // i_worksheet
            // 
            this.i_worksheet.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            resources.ApplyResources(this.i_worksheet, "i_worksheet");
            this.i_worksheet.Name = "i_worksheet";
            this.i_worksheet.ReadOnly = true;
            // 
            // i_owner
            // 
            this.i_owner.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.i_owner, "i_owner");
            this.i_owner.Name = "i_owner";
            this.i_owner.ReadOnly = true;
            // 
            // i_users_permission
            // 
            this.i_users_permission.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.i_users_permission.DefaultCellStyle = dataGridViewCellStyle1;
            this.i_users_permission.DisplayStyle = System.Windows.Forms.DataGridViewComboBoxDisplayStyle.ComboBox;
            this.i_users_permission.DropDownWidth = 2;
            resources.ApplyResources(this.i_users_permission, "i_users_permission");
            this.i_users_permission.Items.AddRange(new object[] {
            "A"});
            this.i_users_permission.Name = "i_users_permission";
            this.i_users_permission.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            // 
            // Encrypted
            // 
            this.Encrypted.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCellsExceptHeader;
            this.Encrypted.FillWeight = 60F;
            resources.ApplyResources(this.Encrypted, "Encrypted");
            this.Encrypted.Name = "Encrypted";
            this.Encrypted.ReadOnly = true;
            // 
            // i_select
            // 
            this.i_select.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.i_select.FillWeight = 50F;
            resources.ApplyResources(this.i_select, "i_select");
            this.i_select.Name = "i_select";
            this.i_select.Text = "Select";
            this.i_select.UseColumnTextForButtonValue = true;
            // 
            // i_refresh
            // 
            this.i_refresh.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.i_refresh.FillWeight = 50F;
            resources.ApplyResources(this.i_refresh, "i_refresh");
            this.i_refresh.Name = "i_refresh";
            this.i_refresh.Text = "Refresh";
            this.i_refresh.UseColumnTextForButtonValue = true;
            // 
            // EditTab
            // 
            resources.ApplyResources(this.EditTab, "EditTab");
            this.EditTab.Controls.Add(this.Import);
            this.EditTab.Controls.Add(this.Expose);
            this.EditTab.Name = "EditTab";
            this.EditTab.SelectedIndex = 0;
            this.EditTab.Tag = "";
            // 
            // Expose
            // 
            this.Expose.Controls.Add(this.exposeDataGrid);
            resources.ApplyResources(this.Expose, "Expose");
            this.Expose.Name = "Expose";
            this.Expose.UseVisualStyleBackColor = true;
            // 
            // exposeDataGrid
            // 
            this.exposeDataGrid.AllowUserToAddRows = false;
            this.exposeDataGrid.AllowUserToDeleteRows = false;
            this.exposeDataGrid.AllowUserToResizeColumns = false;
            this.exposeDataGrid.AllowUserToResizeRows = false;
            this.exposeDataGrid.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.exposeDataGrid.BackgroundColor = System.Drawing.SystemColors.Window;
            this.exposeDataGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.exposeDataGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.e_id,
            this.e_auto,
            this.e_description,
            this.e_sender,
            this.e_recipient,
            this.e_workbook,
            this.e_worksheet,
            this.e_creationDate,
            this.e_select,
            this.e_delete,
            this.e_update});
            resources.ApplyResources(this.exposeDataGrid, "exposeDataGrid");
            this.exposeDataGrid.MultiSelect = false;
            this.exposeDataGrid.Name = "exposeDataGrid";
            this.exposeDataGrid.ReadOnly = true;
            this.exposeDataGrid.RowHeadersVisible = false;
            this.exposeDataGrid.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.exposeDataGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.exposeDataGrid.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.exportDataGrid_CellContentClick);
            // 
            // e_id
            // 
            this.e_id.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.e_id, "e_id");
            this.e_id.Name = "e_id";
            this.e_id.ReadOnly = true;
            // 
            // e_auto
            // 
            this.e_auto.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.e_auto, "e_auto");
            this.e_auto.Name = "e_auto";
            this.e_auto.ReadOnly = true;
            this.e_auto.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.e_auto.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
            // 
            // e_description
            // 
            this.e_description.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            resources.ApplyResources(this.e_description, "e_description");
            this.e_description.Name = "e_description";
            this.e_description.ReadOnly = true;
            this.e_description.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            // 
            // e_sender
            // 
            this.e_sender.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.e_sender, "e_sender");
            this.e_sender.Name = "e_sender";
            this.e_sender.ReadOnly = true;
            // 
            // e_recipient
            // 
            this.e_recipient.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            this.e_recipient.DefaultCellStyle = dataGridViewCellStyle2;
            resources.ApplyResources(this.e_recipient, "e_recipient");
            this.e_recipient.Name = "e_recipient";
            this.e_recipient.ReadOnly = true;
            // 
            // e_workbook
            // 
            this.e_workbook.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.e_workbook, "e_workbook");
            this.e_workbook.Name = "e_workbook";
            this.e_workbook.ReadOnly = true;
            // 
            // e_worksheet
            // 
            this.e_worksheet.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.e_worksheet, "e_worksheet");
            this.e_worksheet.Name = "e_worksheet";
            this.e_worksheet.ReadOnly = true;
            // 
            // e_creationDate
            // 
            this.e_creationDate.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.e_creationDate, "e_creationDate");
            this.e_creationDate.Name = "e_creationDate";
            this.e_creationDate.ReadOnly = true;
            // 
            // e_select
            // 
            this.e_select.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle3.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.e_select.DefaultCellStyle = dataGridViewCellStyle3;
            this.e_select.FillWeight = 50F;
            resources.ApplyResources(this.e_select, "e_select");
            this.e_select.Name = "e_select";
            this.e_select.ReadOnly = true;
            this.e_select.Text = "Select";
            this.e_select.UseColumnTextForButtonValue = true;
            // 
            // e_delete
            // 
            this.e_delete.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.e_delete.FillWeight = 50F;
            resources.ApplyResources(this.e_delete, "e_delete");
            this.e_delete.Name = "e_delete";
            this.e_delete.ReadOnly = true;
            this.e_delete.Text = "Unlink";
            this.e_delete.UseColumnTextForButtonValue = true;
            // 
            // e_update
            // 
            this.e_update.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
            this.e_update.FillWeight = 50F;
            resources.ApplyResources(this.e_update, "e_update");
            this.e_update.Name = "e_update";
            this.e_update.ReadOnly = true;
            this.e_update.Text = "Update";
            this.e_update.UseColumnTextForButtonValue = true;
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.ok_button;
            this.Controls.Add(this.EditTab);
            this.Controls.Add(this.ok_button);
            this.MinimizeBox = false;
            this.Name = "EditObjectForm";
            this.ShowIcon = false;
            this.Load += new System.EventHandler(this.EditObjectForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.usedFormDataGrid)).EndInit();
            this.Import.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.importDataGrid)).EndInit();
            this.EditTab.ResumeLayout(false);
            this.Expose.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.exposeDataGrid)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.TabPage Import;
        public System.Windows.Forms.DataGridView importDataGrid;
        public System.Windows.Forms.TabControl EditTab;
        private System.Windows.Forms.TabPage Expose;
        public System.Windows.Forms.DataGridView exposeDataGrid;
        private System.Windows.Forms.DataGridViewTextBoxColumn e_id;
        private System.Windows.Forms.DataGridViewCheckBoxColumn e_auto;
        private System.Windows.Forms.DataGridViewTextBoxColumn e_description;
        private System.Windows.Forms.DataGridViewTextBoxColumn e_sender;
        private System.Windows.Forms.DataGridViewTextBoxColumn e_recipient;
        private System.Windows.Forms.DataGridViewTextBoxColumn e_workbook;
        private System.Windows.Forms.DataGridViewTextBoxColumn e_worksheet;
        private System.Windows.Forms.DataGridViewTextBoxColumn e_creationDate;
        private System.Windows.Forms.DataGridViewButtonColumn e_select;
        private System.Windows.Forms.DataGridViewButtonColumn e_delete;
        private System.Windows.Forms.DataGridViewButtonColumn e_update;
        private System.Windows.Forms.DataGridViewTextBoxColumn i_id;
        private System.Windows.Forms.DataGridViewTextBoxColumn i_description;
        private System.Windows.Forms.DataGridViewTextBoxColumn i_creationDate;
        private System.Windows.Forms.DataGridViewCheckBoxColumn i_auto;
        private System.Windows.Forms.DataGridViewCheckBoxColumn i_notification;
        private System.Windows.Forms.DataGridViewButtonColumn i_delete;
        private System.Windows.Forms.DataGridViewButtonColumn i_force;
        private System.Windows.Forms.DataGridViewTextBoxColumn i_workbook;
        private System.Windows.Forms.DataGridViewTextBoxColumn i_worksheet;
        private System.Windows.Forms.DataGridViewTextBoxColumn i_owner;
        private System.Windows.Forms.DataGridViewComboBoxColumn i_users_permission;
        private System.Windows.Forms.DataGridViewTextBoxColumn Encrypted;
        private System.Windows.Forms.DataGridViewButtonColumn i_select;
        private System.Windows.Forms.DataGridViewButtonColumn i_refresh;
    }
}
