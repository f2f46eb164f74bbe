using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using BELLERO.Client.Common;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ClientPowerPoint
{
    /// <summary>
    /// The add-in's task pane: a tree with one node per open presentation and, under it, one node
    /// per imported object (SSSObj) on its slides. Double-clicking an object selects its shape in
    /// PowerPoint. The control lives as long as the add-in; the custom task pane showing it is made
    /// again for each document window (reCreateSSSTaskpane).
    /// </summary>
    public partial class SSSTaskPane : UserControl
    {
        public const string ICON_PRESENTATION = "presentation";
        public const string ICON_SYNCED = "synced";
        public const string ICON_ERROR = "error";
        public const string ICON_UPDATED = "updated";
        public const string ICON_VERSION = "versionHistorySelected";

        private const int DEFAULT_WIDTH = 300;

        /// <summary>
        /// Last icon set by UpdateIcon per object localId. The tree is rebuilt often, so the icon
        /// is kept here and not only on the node.
        /// </summary>
        private Dictionary<string, string> iconByLocalId = new Dictionary<string, string>();

        public SSSTaskPane()
        {
            InitializeComponent();
            syncImageList.Images.Add(ICON_PRESENTATION, CreateIcon(Color.OrangeRed, true));
            syncImageList.Images.Add(ICON_SYNCED, CreateIcon(Color.LimeGreen, false));
            syncImageList.Images.Add(ICON_ERROR, CreateIcon(Color.Red, false));
            syncImageList.Images.Add(ICON_UPDATED, CreateIcon(Color.Orange, false));
            syncImageList.Images.Add(ICON_VERSION, CreateIcon(Color.SteelBlue, false));
        }

        /// <summary>
        /// A 16x16 image: a slide-like frame for presentations, a filled dot for object states.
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
                    g.FillRectangle(brush, 1, 3, 14, 10);
                    g.FillRectangle(Brushes.White, 3, 5, 10, 6);
                }
                else
                {
                    g.FillEllipse(brush, 3, 3, 10, 10);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Rebuilds the tree from the open presentations and the in-memory object list.
        /// Presentation nodes keep the expanded state they had; the node of the active
        /// presentation is expanded when expandActivePresentation is set.
        /// </summary>
        public void populateSyncTreeView(bool expandActivePresentation)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<bool>(populateSyncTreeView), expandActivePresentation);
                return;
            }
            try
            {
                List<SSSObj> sssObjectsList;
                lock (SSSObj.SSSObjListLocker)
                {
                    sssObjectsList = new List<SSSObj>(SSSObj.GetObjListInternal());
                }

                List<PowerPoint.Presentation> expandedPresentations = new List<PowerPoint.Presentation>();
                object selectedTag = syncTreeView.SelectedNode != null ? syncTreeView.SelectedNode.Tag : null;
                foreach (TreeNode presNode in syncTreeView.Nodes)
                {
                    if (presNode.IsExpanded)
                    {
                        expandedPresentations.Add((PowerPoint.Presentation)presNode.Tag);
                    }
                }

                syncTreeView.BeginUpdate();
                try
                {
                    syncTreeView.Nodes.Clear();
                    TreeNode selectedNode = null;
                    foreach (PowerPoint.Presentation pres in ThisAddIn._pptApplication.Presentations)
                    {
                        TreeNode presNode = new TreeNode(pres.Name);
                        presNode.Tag = pres;
                        presNode.ToolTipText = pres.FullName;
                        presNode.ImageKey = ICON_PRESENTATION;
                        presNode.SelectedImageKey = ICON_PRESENTATION;

                        foreach (SSSObj obj in sssObjectsList)
                        {
                            PowerPoint.Presentation objPres = null;
                            try
                            {
                                objPres = (PowerPoint.Presentation)obj.ws.Parent;
                            }
                            catch (Exception)
                            {
                                // The slide of a stale object is gone; the presentation open
                                // handler unsubscribes it.
                            }
                            if (objPres == pres)
                            {
                                TreeNode objNode = CreateObjNode(obj);
                                presNode.Nodes.Add(objNode);
                                if (obj == selectedTag)
                                {
                                    selectedNode = objNode;
                                }
                            }
                        }

                        syncTreeView.Nodes.Add(presNode);
                        if (pres == selectedTag)
                        {
                            selectedNode = presNode;
                        }
                        if (expandedPresentations.Contains(pres) || (expandActivePresentation && pres == ThisAddIn.ActivePresentation))
                        {
                            presNode.Expand();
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
        /// The last icon given by UpdateIcon; synced when there was none.
        /// </summary>
        private string GetIcon(SSSObj obj)
        {
            string icon;
            if (obj.localId != null && iconByLocalId.TryGetValue(obj.localId, out icon))
            {
                return icon;
            }
            return ICON_SYNCED;
        }

        /// <summary>
        /// Description, slide, and the times of the last refresh and of the last update; a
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

            string slideName = null;
            try
            {
                slideName = obj.ws.Name;
            }
            catch (Exception)
            {
            }

            string toolTip = obj.description;
            if (slideName != null)
            {
                toolTip += Environment.NewLine + slideName;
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

        private TreeNode FindPresentationNode(PowerPoint.Presentation pres)
        {
            foreach (TreeNode presNode in syncTreeView.Nodes)
            {
                if (presNode.Tag == pres)
                {
                    return presNode;
                }
            }
            return null;
        }

        private TreeNode FindObjNode(SSSObj obj)
        {
            foreach (TreeNode presNode in syncTreeView.Nodes)
            {
                foreach (TreeNode objNode in presNode.Nodes)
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
        /// Takes the node of a closing presentation (pres) or of a removed object (obj) out of the
        /// tree; either may be null.
        /// </summary>
        public void removeNode(PowerPoint.Presentation pres, SSSObj obj)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<PowerPoint.Presentation, SSSObj>(removeNode), pres, obj);
                return;
            }
            try
            {
                if (pres != null)
                {
                    TreeNode presNode = FindPresentationNode(pres);
                    if (presNode != null)
                    {
                        foreach (TreeNode objNode in presNode.Nodes)
                        {
                            ForgetIcon((SSSObj)objNode.Tag);
                        }
                        presNode.Remove();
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

        public void expandWorkbookNode(PowerPoint.Presentation pres)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<PowerPoint.Presentation>(expandWorkbookNode), pres);
                return;
            }
            try
            {
                TreeNode presNode = FindPresentationNode(pres);
                if (presNode != null)
                {
                    presNode.Expand();
                    presNode.EnsureVisible();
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
        /// (ThisAddIn.VisiblePane) and its width. With no presentation open there is no window, and
        /// the pane belongs to none.
        /// </summary>
        public void reCreateSSSTaskpane()
        {
            object window = null;
            try
            {
                window = ThisAddIn._pptApplication.ActiveWindow;
            }
            catch (COMException)
            {
                // No presentation is open.
            }
            int width = DEFAULT_WIDTH;
            if (ThisAddIn.ctp != null)
            {
                if (ThisAddIn.ctp.Window == window)
                {
                    return;
                }
                ThisAddIn.VisiblePane = ThisAddIn.ctp.Visible;
                width = ThisAddIn.ctp.Width;
                ThisAddIn.ctp.VisibleChanged -= new EventHandler(ctp_VisibleChanged);
                ThisAddIn.ctp.Dispose();
                ThisAddIn.ctp = null;
            }

            CustomTaskPane newCtp = new CustomTaskPane(this, MenuStrings.SPREADSHEETSPACE, window);
            newCtp.DockPosition = Microsoft.Office.Core.MsoCTPDockPosition.msoCTPDockPositionRight;
            newCtp.Width = width;
            newCtp.Visible = ThisAddIn.VisiblePane;
            newCtp.VisibleChanged += new EventHandler(ctp_VisibleChanged);
            ThisAddIn.ctp = newCtp;
        }

        /// <summary>
        /// The ribbon shows whether the pane is open, so it is redrawn when that changes.
        /// </summary>
        private void ctp_VisibleChanged(object sender, EventArgs e)
        {
            try
            {
                if (ThisAddIn.ctp != null && ThisAddIn.ctp.Visible)
                {
                    populateSyncTreeView(true);
                }
                ThisAddIn.InvalidateRibbon();
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in ctp_VisibleChanged", ex);
            }
        }

        /// <summary>
        /// Sets the state icon of obj ("synced", "error", "updated": a newer version waits on the
        /// server, "versionHistorySelected"). A timestamp above 0 is the time of that version
        /// (milliseconds since 1970, UTC). With expand the node is brought into view.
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
        /// Selects the object's shape on its slide, which the window then shows.
        /// </summary>
        private void syncTreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            try
            {
                SSSObj obj = e.Node.Tag as SSSObj;
                if (obj != null)
                {
                    foreach (PowerPoint.Shape shape in obj.ws.Shapes)
                    {
                        if (shape.Name == obj.namePPT)
                        {
                            shape.Select();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in syncTreeView_NodeMouseDoubleClick", ex);
            }
        }
    }
}
