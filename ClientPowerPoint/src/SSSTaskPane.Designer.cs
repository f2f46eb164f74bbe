namespace ClientPowerPoint
{
    partial class SSSTaskPane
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

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.syncTreeView = new System.Windows.Forms.TreeView();
            this.syncImageList = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // syncTreeView
            // 
            this.syncTreeView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.syncTreeView.HideSelection = false;
            this.syncTreeView.ImageIndex = 0;
            this.syncTreeView.ImageList = this.syncImageList;
            this.syncTreeView.Location = new System.Drawing.Point(0, 0);
            this.syncTreeView.Name = "syncTreeView";
            this.syncTreeView.SelectedImageIndex = 0;
            this.syncTreeView.ShowNodeToolTips = true;
            this.syncTreeView.Size = new System.Drawing.Size(300, 500);
            this.syncTreeView.TabIndex = 0;
            this.syncTreeView.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.syncTreeView_NodeMouseDoubleClick);
            // 
            // syncImageList
            // 
            this.syncImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.syncImageList.ImageSize = new System.Drawing.Size(16, 16);
            this.syncImageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // SSSTaskPane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.syncTreeView);
            this.Name = "SSSTaskPane";
            this.Size = new System.Drawing.Size(300, 500);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TreeView syncTreeView;
        private System.Windows.Forms.ImageList syncImageList;
    }
}
