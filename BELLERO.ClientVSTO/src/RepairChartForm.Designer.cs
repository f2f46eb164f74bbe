namespace BELLERO.ClientVSTO
{
    partial class RepairChartForm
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
            this.messageLabel = new System.Windows.Forms.Label();
            this.chartNameLabel = new System.Windows.Forms.Label();
            this.chartNameTextBox = new System.Windows.Forms.TextBox();
            this.ok = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.Location = new System.Drawing.Point(12, 9);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(336, 32);
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "The chart of this object cannot be found. Select in Excel the chart to link, then press OK.";
            // 
            // chartNameLabel
            // 
            this.chartNameLabel.AutoSize = true;
            this.chartNameLabel.Location = new System.Drawing.Point(12, 53);
            this.chartNameLabel.Name = "chartNameLabel";
            this.chartNameLabel.TabIndex = 1;
            this.chartNameLabel.Text = "Chart:";
            // 
            // chartNameTextBox
            // 
            this.chartNameTextBox.Location = new System.Drawing.Point(60, 50);
            this.chartNameTextBox.Name = "chartNameTextBox";
            this.chartNameTextBox.ReadOnly = true;
            this.chartNameTextBox.Size = new System.Drawing.Size(288, 20);
            this.chartNameTextBox.TabIndex = 2;
            // 
            // ok
            // 
            this.ok.Enabled = false;
            this.ok.Location = new System.Drawing.Point(273, 82);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 3;
            this.ok.Text = "OK";
            this.ok.UseVisualStyleBackColor = true;
            this.ok.Click += new System.EventHandler(this.ok_Click);
            // 
            // RepairChartForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(360, 117);
            this.Controls.Add(this.ok);
            this.Controls.Add(this.chartNameTextBox);
            this.Controls.Add(this.chartNameLabel);
            this.Controls.Add(this.messageLabel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "RepairChartForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label messageLabel;
        private System.Windows.Forms.Label chartNameLabel;
        public System.Windows.Forms.TextBox chartNameTextBox;
        public System.Windows.Forms.Button ok;
    }
}
