using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// The add-in's task pane: a tree with one node per open workbook and, under it, one node per
    /// linked object (SSSObj) of that workbook. Double-clicking an object selects it in Excel.
    /// The control lives as long as the add-in; the custom task pane showing it is made again for
    /// each document window (reCreateSSSTaskpane).
    /// </summary>
    public partial class SSSTaskPane : UserControl
    {
        public const string ICON_WORKBOOK = "workbook";
        public const string ICON_SYNCED = "synced";
        public const string ICON_ERROR = "error";
        public const string ICON_UPDATED = "updated";

        private const int DEFAULT_WIDTH = 300;

        /// <summary>
        /// Last icon set by UpdateIcon per object localId. The tree is rebuilt often, so the icon
        /// is kept here and not only on the node.
        /// </summary>
        private Dictionary<string, string> iconByLocalId = new Dictionary<string, string>();

        public SSSTaskPane()
        {
            InitializeComponent();
            syncImageList.Images.Add(ICON_WORKBOOK, CreateIcon(Color.SeaGreen, true));
            syncImageList.Images.Add(ICON_SYNCED, CreateIcon(Color.LimeGreen, false));
            syncImageList.Images.Add(ICON_ERROR, CreateIcon(Color.Red, false));
            syncImageList.Images.Add(ICON_UPDATED, CreateIcon(Color.Orange, false));
        }

        /// <summary>
        /// A 16x16 image: a sheet-like square for workbooks, a filled dot for object states.
        /// </summary>
        private static Bitmap CreateIcon(Color color, bool square)
        {
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.Clear(Color.Transparent);
                if (square)
                {
                    g.FillRectangle(brush, 1, 2, 14, 12);
                    g.DrawLine(Pens.White, 1, 6, 15, 6);
                    g.DrawLine(Pens.White, 1, 10, 15, 10);
                    g.DrawLine(Pens.White, 6, 2, 6, 14);
                }
                else
                {
                    g.FillEllipse(brush, 3, 3, 10, 10);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Rebuilds the tree from the open workbooks and the in-memory object list. Workbook nodes
        /// keep the expanded state they had, unless changeMode asks for a fresh layout; the node of
        /// the active workbook is expanded when expandActiveWorkbook is set.
        /// </summary>
        public void populateSyncTreeView(bool expandActiveWorkbook, bool changeMode = false)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<bool, bool>(populateSyncTreeView), expandActiveWorkbook, changeMode);
                return;
            }
            try
            {
                List<SSSObj> sssObjectsList;
                lock (SSSObj.SSSObjListLocker)
                {
                    sssObjectsList = new List<SSSObj>(SSSObj.GetObjListInternal());
                }

                List<Workbook> expandedWorkbooks = new List<Workbook>();
                object selectedTag = syncTreeView.SelectedNode != null ? syncTreeView.SelectedNode.Tag : null;
                if (!changeMode)
                {
                    foreach (TreeNode wbNode in syncTreeView.Nodes)
                    {
                        if (wbNode.IsExpanded)
                        {
                            expandedWorkbooks.Add((Workbook)wbNode.Tag);
                        }
                    }
                }

                syncTreeView.BeginUpdate();
                try
                {
                    syncTreeView.Nodes.Clear();
                    TreeNode selectedNode = null;
                    foreach (Workbook wb in Addin._excelApplication.Workbooks)
                    {
                        TreeNode wbNode = new TreeNode(wb.Name);
                        wbNode.Tag = wb;
                        wbNode.ToolTipText = wb.FullName;
                        wbNode.ImageKey = ICON_WORKBOOK;
                        wbNode.SelectedImageKey = ICON_WORKBOOK;

                        foreach (SSSObj obj in sssObjectsList)
                        {
                            Workbook objWb = null;
                            try
                            {
                                objWb = (Workbook)obj.ws.Parent;
                            }
                            catch (Exception)
                            {
                                // The sheet of a stale object is gone; the sheet activate handler
                                // rebinds or removes it.
                            }
                            if (objWb == wb)
                            {
                                TreeNode objNode = CreateObjNode(obj);
                                wbNode.Nodes.Add(objNode);
                                if (obj == selectedTag)
                                {
                                    selectedNode = objNode;
                                }
                            }
                        }

                        syncTreeView.Nodes.Add(wbNode);
                        if (wb == selectedTag)
                        {
                            selectedNode = wbNode;
                        }
                        if (expandedWorkbooks.Contains(wb) || (expandActiveWorkbook && wb == Addin.ActiveWorkbook))
                        {
                            wbNode.Expand();
                        }
                    }
                    if (selectedNode != null)
                    {
                        syncTreeView.SelectedNode = selectedNode;
                    }
                }
                finally
                {
                    syncTreeView.EndUpdate();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in populateSyncTreeView", e);
            }
        }

        private TreeNode CreateObjNode(SSSObj obj)
        {
            TreeNode objNode = new TreeNode(obj.description);
            objNode.Name = obj.localId;
            objNode.Tag = obj;
            string icon = GetIcon(obj);
            objNode.ImageKey = icon;
            objNode.SelectedImageKey = icon;
            objNode.ToolTipText = GetToolTip(obj);
            return objNode;
        }

        /// <summary>
        /// A broken chart shows the error icon; otherwise the last icon given by UpdateIcon, synced
        /// when there was none.
        /// </summary>
        private string GetIcon(SSSObj obj)
        {
            if (obj.errorChart)
            {
                return ICON_ERROR;
            }
            string icon;
            if (obj.localId != null && iconByLocalId.TryGetValue(obj.localId, out icon))
            {
                return icon;
            }
            return ICON_SYNCED;
        }

        /// <summary>
        /// Description, sheet, and the times of the last refresh and of the last update; a
        /// timestamp (milliseconds since 1970, UTC, as notifications carry it) stands for the last
        /// update when given.
        /// </summary>
        private static string GetToolTip(SSSObj obj, long timestamp = 0)
        {
            DateTime lastUpdate = obj.lastUpdate;
            if (timestamp > 0)
            {
                lastUpdate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(timestamp);
            }

            string sheetName = null;
            try
            {
                sheetName = obj.wsChart != null ? obj.wsChart.Name : obj.ws.Name;
            }
            catch (Exception)
            {
            }

            string toolTip = obj.description;
            if (sheetName != null)
            {
                toolTip += Environment.NewLine + sheetName;
            }
            if (obj.lastRefresh != default(DateTime))
            {
                toolTip += Environment.NewLine + Strings.REFRESH_BUTTON + ": " + obj.lastRefresh.ToLocalTime().ToString();
            }
            if (lastUpdate != default(DateTime))
            {
                toolTip += Environment.NewLine + Strings.UPDATE_BUTTON + ": " + lastUpdate.ToLocalTime().ToString();
            }
            return toolTip;
        }

        private TreeNode FindWorkbookNode(Workbook wb)
        {
            foreach (TreeNode wbNode in syncTreeView.Nodes)
            {
                if (wbNode.Tag == wb)
                {
                    return wbNode;
                }
            }
            return null;
        }

        private TreeNode FindObjNode(SSSObj obj)
        {
            foreach (TreeNode wbNode in syncTreeView.Nodes)
            {
                foreach (TreeNode objNode in wbNode.Nodes)
                {
                    if (objNode.Tag == obj)
                    {
                        return objNode;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the node of a closing workbook (wb) or of an unlinked object (obj) out of the
        /// tree; either may be null.
        /// </summary>
        public void removeNode(Workbook wb, SSSObj obj)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<Workbook, SSSObj>(removeNode), wb, obj);
                return;
            }
            try
            {
                if (wb != null)
                {
                    TreeNode wbNode = FindWorkbookNode(wb);
                    if (wbNode != null)
                    {
                        foreach (TreeNode objNode in wbNode.Nodes)
                        {
                            ForgetIcon((SSSObj)objNode.Tag);
                        }
                        wbNode.Remove();
                    }
                }
                if (obj != null)
                {
                    TreeNode objNode = FindObjNode(obj);
                    if (objNode != null)
                    {
                        objNode.Remove();
                    }
                    ForgetIcon(obj);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in removeNode", e);
            }
        }

        private void ForgetIcon(SSSObj obj)
        {
            if (obj.localId != null)
            {
                iconByLocalId.Remove(obj.localId);
            }
        }

        public void expandWorkbookNode(Workbook wb)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<Workbook>(expandWorkbookNode), wb);
                return;
            }
            try
            {
                TreeNode wbNode = FindWorkbookNode(wb);
                if (wbNode != null)
                {
                    wbNode.Expand();
                    wbNode.EnsureVisible();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in expandWorkbookNode", e);
            }
        }

        /// <summary>
        /// A custom task pane belongs to one document window. When another window becomes active
        /// the pane is made again there with this control, keeping whether it was shown
        /// (Addin.Visible2013) and its width.
        /// </summary>
        public void reCreateSSSTaskpane()
        {
            object window = Addin._excelApplication.ActiveWindow;
            int width = DEFAULT_WIDTH;
            if (Addin.ctp != null)
            {
                if (Addin.ctp.Window == window)
                {
                    return;
                }
                Addin.Visible2013 = Addin.ctp.Visible;
                width = Addin.ctp.Width;
                Addin.ctp.VisibleChanged -= new EventHandler(ctp_VisibleChanged);
                Addin.ctp.Dispose();
                Addin.ctp = null;
            }

            CustomTaskPane newCtp = new CustomTaskPane(this, MenuStrings.SPREADSHEETSPACE, window);
            newCtp.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
            newCtp.Width = width;
            newCtp.Visible = Addin.Visible2013;
            newCtp.VisibleChanged += new EventHandler(ctp_VisibleChanged);
            Addin.ctp = newCtp;
        }

        /// <summary>
        /// The ribbon shows whether the pane is open, so it is redrawn when that changes.
        /// </summary>
        private void ctp_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                if (Addin.ctp != null && Addin.ctp.Visible)
                {
                    populateSyncTreeView(true, false);
                }
                Addin.InvalidateRibbon();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in ctp_VisibleChanged", ex);
            }
        }

        /// <summary>
        /// Shows the new refresh and update times of obj after its data was written.
        /// </summary>
        public void syncTreeView_updateTimestamps(SSSObj obj)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<SSSObj>(syncTreeView_updateTimestamps), obj);
                return;
            }
            try
            {
                TreeNode objNode = FindObjNode(obj);
                if (objNode != null)
                {
                    objNode.Text = obj.description;
                    objNode.ToolTipText = GetToolTip(obj);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in syncTreeView_updateTimestamps", e);
            }
        }

        /// <summary>
        /// Sets the state icon of obj ("synced", "error", "updated": a newer version waits on the
        /// server). A timestamp above 0 is the time of that version (milliseconds since 1970, UTC).
        /// With expand the node is brought into view.
        /// </summary>
        public void UpdateIcon(SSSObj obj, string icon, bool expand, long timestamp)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<SSSObj, string, bool, long>(UpdateIcon), obj, icon, expand, timestamp);
                return;
            }
            try
            {
                iconByLocalId[obj.localId] = icon;

                TreeNode objNode = FindObjNode(obj);
                if (objNode != null)
                {
                    objNode.ImageKey = GetIcon(obj);
                    objNode.SelectedImageKey = objNode.ImageKey;
                    objNode.ToolTipText = GetToolTip(obj, timestamp);
                    if (expand)
                    {
                        objNode.EnsureVisible();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in UpdateIcon", e);
            }
        }

        /// <summary>
        /// Marks the given objects in the tree: the first becomes the selected node and every
        /// one is brought into view.
        /// </summary>
        public void selectNodes(List<SSSObj> list)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<List<SSSObj>>(selectNodes), list);
                return;
            }
            try
            {
                TreeNode firstNode = null;
                foreach (SSSObj obj in list)
                {
                    TreeNode objNode = FindObjNode(obj);
                    if (objNode != null)
                    {
                        objNode.EnsureVisible();
                        if (firstNode == null)
                        {
                            firstNode = objNode;
                        }
                    }
                }
                if (firstNode != null)
                {
                    syncTreeView.SelectedNode = firstNode;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in selectNodes", e);
            }
        }

        private void syncTreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            try
            {
                SSSObj obj = e.Node.Tag as SSSObj;
                if (obj != null)
                {
                    RibbonUI.Select(obj);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in syncTreeView_NodeMouseDoubleClick", ex);
            }
        }
    }
}
