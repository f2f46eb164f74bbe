namespace BELLERO.ClientVSTO
{
    partial class ConfigureOutObjectForm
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
            this.ctrlHost = new System.Windows.Forms.Integration.ElementHost();
            this.SuspendLayout();
            // 
            // ctrlHost
            // 
            this.ctrlHost.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ctrlHost.Location = new System.Drawing.Point(0, 0);
            this.ctrlHost.Name = "ctrlHost";
            this.ctrlHost.Size = new System.Drawing.Size(520, 640);
            this.ctrlHost.TabIndex = 0;
            // 
            // ConfigureOutObjectForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(520, 640);
            this.Controls.Add(this.ctrlHost);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigureOutObjectForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Integration.ElementHost ctrlHost;
    }
}
