using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using BELLERO.Client.Common;

using FarPoint.Win.Spread;

namespace BELLERO.ClientVSTO
{
    public partial class ListForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;


        #region declaration vars
        public DataGridView grid;
        public SplitContainer splitContainer1;
        public System.Windows.Forms.Label rangeLabel;
        public Boolean isPublic;
        public string publicId;
        public Boolean selected = false;
        public int selected_first_row;
        public int selected_first_col;
        public int selected_rows;
        public int selected_cols;
        public int trows;
        public int tcols;
        public Button cancel_button;
        public Button manualButton;
        public FpSpread preview;
        public SheetView preview_Sheet1;
        public System.Windows.Forms.Label preview_label;
        public System.Windows.Forms.CheckBox AutomaticCheckBox;
        private Button searchButton;
        public TextBox searchTextBox;
        public Button pageNextButton;
        public System.Windows.Forms.Label pageLabel;
        public Button pagePreviousButton;
        private DataGridViewTextBoxColumn belleroObj;
        private DataGridViewCheckBoxColumn MultipleImport;
        private DataGridViewTextBoxColumn description;
        private DataGridViewTextBoxColumn owner;
        private DataGridViewTextBoxColumn permission;
        private DataGridViewTextBoxColumn Type;
        private DataGridViewTextBoxColumn creation_date;
        private DataGridViewTextBoxColumn rows;
        private DataGridViewTextBoxColumn cols;
        private DataGridViewTextBoxColumn Fullsheet;
        private DataGridViewTextBoxColumn Table;
        private DataGridViewTextBoxColumn OpenData;
        private DataGridViewTextBoxColumn Encrypted;
        private DataGridViewTextBoxColumn TimeStamp;
        #endregion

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ListForm));
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.grid = new System.Windows.Forms.DataGridView();
            this.belleroObj = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.MultipleImport = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.description = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.owner = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.permission = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Type = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.creation_date = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.rows = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.cols = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Fullsheet = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Table = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.OpenData = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.Encrypted = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.TimeStamp = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.preview = new FarPoint.Win.Spread.FpSpread();
            this.preview_Sheet1 = new FarPoint.Win.Spread.SheetView();
            this.cancel_button = new System.Windows.Forms.Button();
            this.manualButton = new System.Windows.Forms.Button();
            this.rangeLabel = new System.Windows.Forms.Label();
            this.preview_label = new System.Windows.Forms.Label();
            this.AutomaticCheckBox = new System.Windows.Forms.CheckBox();
            this.searchTextBox = new System.Windows.Forms.TextBox();
            this.searchButton = new System.Windows.Forms.Button();
            this.pageNextButton = new System.Windows.Forms.Button();
            this.pageLabel = new System.Windows.Forms.Label();
            this.pagePreviousButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)this.splitContainer1).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.preview)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.preview_Sheet1)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(this.grid);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.preview);
            // 
            // grid
            // 
            this.grid.AllowUserToAddRows = false;
            this.grid.AllowUserToDeleteRows = false;
            this.grid.AllowUserToResizeRows = false;
            this.grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.grid.AutoSizeRowsMode = System.Windows.Forms.DataGridViewAutoSizeRowsMode.AllCells;
            this.grid.BackgroundColor = System.Drawing.SystemColors.Window;
            this.grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.belleroObj,
            this.MultipleImport,
            this.description,
            this.owner,
            this.permission,
            this.Type,
            this.creation_date,
            this.rows,
            this.cols,
            this.Fullsheet,
            this.Table,
            this.OpenData,
            this.Encrypted,
            this.TimeStamp});
            resources.ApplyResources(this.grid, "grid");
            this.grid.MultiSelect = false;
            this.grid.Name = "grid";
            this.grid.ReadOnly = true;
            this.grid.RowHeadersVisible = false;
            this.grid.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            this.grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.grid.CellClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.grid_CellClick);
            this.grid.ColumnHeaderMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.grid_ColumnHeaderMouseClick);
            this.grid.RowEnter += new System.Windows.Forms.DataGridViewCellEventHandler(this.grid_RowEnter);
            // 
            // belleroObj
            // 
            resources.ApplyResources(this.belleroObj, "belleroObj");
            this.belleroObj.Name = "belleroObj";
            this.belleroObj.ReadOnly = true;
            this.belleroObj.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // MultipleImport
            // 
            this.MultipleImport.FillWeight = 30F;
            resources.ApplyResources(this.MultipleImport, "MultipleImport");
            this.MultipleImport.Name = "MultipleImport";
            this.MultipleImport.ReadOnly = true;
            // 
            // description
            // 
            this.description.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dataGridViewCellStyle1.WrapMode = DataGridViewTriState.True;
            this.description.DefaultCellStyle = dataGridViewCellStyle1;
            this.description.FillWeight = 300F;
            resources.ApplyResources(this.description, "description");
            this.description.Name = "description";
            this.description.ReadOnly = true;
            this.description.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            // 
            // owner
            // 
            resources.ApplyResources(this.owner, "owner");
            this.owner.Name = "owner";
            this.owner.ReadOnly = true;
            this.owner.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // permission
            // 
            this.permission.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.permission, "permission");
            this.permission.Name = "permission";
            this.permission.ReadOnly = true;
            this.permission.Resizable = DataGridViewTriState.True;
            this.permission.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Type
            // 
            resources.ApplyResources(this.Type, "Type");
            this.Type.Name = "Type";
            this.Type.ReadOnly = true;
            this.Type.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // creation_date
            // 
            this.creation_date.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            dataGridViewCellStyle2.WrapMode = DataGridViewTriState.True;
            this.creation_date.DefaultCellStyle = dataGridViewCellStyle2;
            this.creation_date.FillWeight = 75F;
            resources.ApplyResources(this.creation_date, "creation_date");
            this.creation_date.Name = "creation_date";
            this.creation_date.ReadOnly = true;
            this.creation_date.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Programmatic;
            // 
            // rows
            // 
            this.rows.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.rows, "rows");
            this.rows.Name = "rows";
            this.rows.ReadOnly = true;
            this.rows.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // cols
            // 
            this.cols.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            resources.ApplyResources(this.cols, "cols");
            this.cols.Name = "cols";
            this.cols.ReadOnly = true;
            this.cols.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Fullsheet
            // 
            this.Fullsheet.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.Fullsheet.FillWeight = 60F;
            resources.ApplyResources(this.Fullsheet, "Fullsheet");
            this.Fullsheet.Name = "Fullsheet";
            this.Fullsheet.ReadOnly = true;
            this.Fullsheet.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Table
            // 
            this.Table.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.Table.FillWeight = 60F;
            resources.ApplyResources(this.Table, "Table");
            this.Table.Name = "Table";
            this.Table.ReadOnly = true;
            this.Table.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // OpenData
            // 
            this.OpenData.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.OpenData.FillWeight = 60F;
            resources.ApplyResources(this.OpenData, "OpenData");
            this.OpenData.Name = "OpenData";
            this.OpenData.ReadOnly = true;
            this.OpenData.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // Encrypted
            // 
            this.Encrypted.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            this.Encrypted.FillWeight = 60F;
            resources.ApplyResources(this.Encrypted, "Encrypted");
            this.Encrypted.Name = "Encrypted";
            this.Encrypted.ReadOnly = true;
            this.Encrypted.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            // 
            // TimeStamp
            // 
            resources.ApplyResources(this.TimeStamp, "TimeStamp");
            this.TimeStamp.Name = "TimeStamp";
            this.TimeStamp.ReadOnly = true;
            // 
            // preview
            // 
            resources.ApplyResources(this.preview, "preview");
            this.preview.AutoClipboard = false;
            this.preview.Name = "preview";
            this.preview.Sheets.AddRange(new FarPoint.Win.Spread.SheetView[] {
            this.preview_Sheet1});
            this.preview.SelectionChanged += new FarPoint.Win.Spread.SelectionChangedEventHandler(this.preview_SelectionChanges);
            this.preview.SelectionChanging += new FarPoint.Win.Spread.SelectionChangingEventHandler(this.preview_SelectionChanging);
            this.preview.CellClick += new FarPoint.Win.Spread.CellClickEventHandler(this.preview_CellClick);
            // 
            // preview_Sheet1
            // 
            this.preview_Sheet1.Reset();
            this.preview_Sheet1.SheetName = "Sheet1";
            // Formulas and custom names must be loaded with R1C1 reference style
            this.preview_Sheet1.ReferenceStyle = FarPoint.Win.Spread.Model.ReferenceStyle.R1C1;
            this.preview_Sheet1.OperationMode = FarPoint.Win.Spread.OperationMode.ReadOnly;
            this.preview_Sheet1.ReferenceStyle = FarPoint.Win.Spread.Model.ReferenceStyle.A1;
            // 
            // cancel_button
            // 
            resources.ApplyResources(this.cancel_button, "cancel_button");
            this.cancel_button.DialogResult = DialogResult.Cancel;
            this.cancel_button.Name = "cancel_button";
            this.cancel_button.UseVisualStyleBackColor = true;
            this.cancel_button.Click += new System.EventHandler(this.cancel_button_Click);
            // 
            // manualButton
            // 
            resources.ApplyResources(this.manualButton, "manualButton");
            this.manualButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.manualButton.Name = "manualButton";
            this.manualButton.UseVisualStyleBackColor = true;
            this.manualButton.Click += new System.EventHandler(this.btn_Click);
            // 
            // rangeLabel
            // 
            resources.ApplyResources(this.rangeLabel, "rangeLabel");
            this.rangeLabel.Name = "rangeLabel";
            // 
            // preview_label
            // 
            resources.ApplyResources(this.preview_label, "preview_label");
            this.preview_label.Name = "preview_label";
            // 
            // AutomaticCheckBox
            // 
            resources.ApplyResources(this.AutomaticCheckBox, "AutomaticCheckBox");
            this.AutomaticCheckBox.Name = "AutomaticCheckBox";
            this.AutomaticCheckBox.UseVisualStyleBackColor = true;
            this.AutomaticCheckBox.CheckedChanged += new System.EventHandler(this.AutomaticCheckBox_CheckedChanged);
            // 
            // searchTextBox
            // 
            resources.ApplyResources(this.searchTextBox, "searchTextBox");
            this.searchTextBox.Name = "searchTextBox";
            this.searchTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.searchTextBox_KeyDown);
            // 
            // searchButton
            // 
            resources.ApplyResources(this.searchButton, "searchButton");
            this.searchButton.Name = "searchButton";
            this.searchButton.UseVisualStyleBackColor = true;
            this.searchButton.Click += new System.EventHandler(this.searchButton_Click);
            // 
            // pageNextButton
            // 
            resources.ApplyResources(this.pageNextButton, "pageNextButton");
            this.pageNextButton.Name = "pageNextButton";
            this.pageNextButton.UseVisualStyleBackColor = true;
            this.pageNextButton.Click += new System.EventHandler(this.pageNextButton_Click);
            // 
            // pageLabel
            // 
            this.pageLabel.BorderStyle = BorderStyle.Fixed3D;
            resources.ApplyResources(this.pageLabel, "pageLabel");
            this.pageLabel.Name = "pageLabel";
            // 
            // pagePreviousButton
            // 
            resources.ApplyResources(this.pagePreviousButton, "pagePreviousButton");
            this.pagePreviousButton.Name = "pagePreviousButton";
            this.pagePreviousButton.UseVisualStyleBackColor = true;
            this.pagePreviousButton.Click += new System.EventHandler(this.pagePreviousButton_Click);
            // 
            // ListForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.cancel_button;
            this.Controls.Add(this.pagePreviousButton);
            this.Controls.Add(this.pageLabel);
            this.Controls.Add(this.pageNextButton);
            this.Controls.Add(this.searchButton);
            this.Controls.Add(this.searchTextBox);
            this.Controls.Add(this.AutomaticCheckBox);
            this.Controls.Add(this.preview_label);
            this.Controls.Add(this.rangeLabel);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.manualButton);
            this.Controls.Add(this.cancel_button);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ListForm";
            this.Shown += new System.EventHandler(this.ListForm_Shown);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ListForm_KeyDown);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.preview)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.preview_Sheet1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
