using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using BELLERO.Client.Common;
using Error = BELLERO.Client.Common.Error;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ClientPowerPoint
{
    /// <summary>
    /// The add-in's ribbon: the ribbon XML (Ribbon.xml, embedded in this assembly), the callbacks
    /// Office calls with an IRibbonControl, the list of views the import dialog (ListForm) shows
    /// and its preview.
    /// </summary>
    public class RibbonUI : IRibbonExtensibility
    {
        /// <summary>
        /// Logical name of the ribbon XML embedded in this assembly (see the csproj).
        /// </summary>
        private const string RIBBON_RESOURCE = "ClientPowerPoint.Ribbon.xml";

        /// <summary>
        /// The preview shows at most this many rows and columns of a view.
        /// </summary>
        private const int PREVIEW_ROWS_LIMIT = 100;
        private const int PREVIEW_COLS_LIMIT = 50;

        /// <summary>
        /// False while the add-in is switched off: the background thread skips its work and the
        /// ribbon jobs are disabled.
        /// </summary>
        public volatile bool on = true;

        /// <summary>
        /// A presentation is open, so there is a slide to import into.
        /// </summary>
        private bool hasPresentation = false;

        #region Toolbar
        /// <summary>
        /// Called by the event handlers with whether a presentation is there (false while the last
        /// one closes); the ribbon is redrawn with the new state.
        /// </summary>
        public void refreshToolbar(bool presentationOpen)
        {
            hasPresentation = presentationOpen;
            ThisAddIn.InvalidateRibbon();
        }

        /// <summary>
        /// Connected to Notify and logged in: the jobs that talk to the server can run.
        /// </summary>
        private static bool IsConnected()
        {
            return ThisAddIn.notify_status && (ThisAddIn.login_status || Configurator.isAuthenticated());
        }
        #endregion

        #region List of views
        /// <summary>
        /// Fills the list form with one page of the views sent to the user, from the background
        /// program. The page, the search text and the sorted column come from the form, and the
        /// paging buttons and label are set from the total.
        /// </summary>
        public void ShowList(ListForm form)
        {
            try
            {
                string filter = form.searchTextBox.Text.Trim();
                // The grid's creation_date column shows the view's creation_time.
                string column = form.sortedColumn.Name == "creation_date" ? "creation_time" : form.sortedColumn.Name;
                Sorting sorting = form.sortOrder == SortOrder.Ascending ? Sorting.ASC : Sorting.DESC;
                BrowseRequest request = new BrowseRequest(filter == "" ? null : filter, form.offset, form.fetch, new BrowseSorting(column, sorting), true);

                string reply = IPCommunication.doGet(SSSGetType.VIEW_LIST, JsonConvert.SerializeObject(request));
                if (reply.StartsWith("{\"SSS_ERROR\""))
                {
                    Logger.Error("Error retrieving the list of views");
                    Error.DeserializeException(reply);
                }
                BrowseResponse response = JsonConvert.DeserializeObject<BrowseResponse>(reply);

                form.grid.Rows.Clear();
                form.list_obj.Clear();
                foreach (ViewObj view in response.views)
                {
                    SSSObj obj = new SSSObj(view);
                    form.grid.Rows.Add(
                        obj,
                        false,
                        obj.description,
                        obj.owner != null ? obj.owner.mail : "",
                        obj.getRealPermission().ToString(),
                        obj.type == ObjType.FORM ? Strings.FORM_LABEL : Strings.VIEW_LABEL,
                        new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(obj.creation_time).ToLocalTime().ToString(),
                        obj.rows > 0 ? obj.rows.ToString() : "",
                        obj.cols > 0 ? obj.cols.ToString() : "",
                        obj.partialType == PartialType.FULL_SHEET ? Strings.YES : Strings.NO,
                        obj.is_table ? Strings.YES : Strings.NO,
                        view.metadata != null && view.metadata.excelType == ExcelType.OPENDATA ? Strings.YES : Strings.NO,
                        obj.encrypted ? Strings.YES : Strings.NO,
                        obj.creation_time);
                }

                form.pagePreviousButton.Enabled = form.offset > 0;
                form.pageNextButton.Enabled = form.offset + response.views.Count < response.totalViews;
                if (response.views.Count == 0)
                {
                    form.pageLabel.Text = Strings.NO_ITEMS;
                }
                else
                {
                    form.pageLabel.Text = (form.offset + 1) + "-" + (form.offset + response.views.Count) + " / " + response.totalViews;
                }
                Logger.Info("ShowList(). " + response.views.Count + " of " + response.totalViews + " views shown");
            }
            catch (Exception e)
            {
                Logger.Error("Exception in ShowList", e);
                ProgressBarHandler.CloseProgressBar();
                Error.HandleException(e, form);
            }
        }

        /// <summary>
        /// Shows the data of a listed view in the form's preview: the view clicked in the grid (e),
        /// or obj when given. The listed view already carries its permissions (ShowList asks for
        /// them), so only its last version is pulled, and its cells, up to the preview limits, are
        /// copied into the preview sheet. unauthenticated tells a user browsing without an account;
        /// the pull through Notify is the same for both.
        /// </summary>
        public void LoadPreview(ListForm form, DataGridViewCellEventArgs e, SSSObj obj, bool unauthenticated)
        {
            try
            {
                if (obj == null)
                {
                    obj = (SSSObj)form.grid["sssObj", e.RowIndex].Value;
                }

                object[,] data = null;
                PullResponse pullResponse = API.pull(obj);
                if (pullResponse.fileName != null && pullResponse.fileName != "")
                {
                    data = Functions.ReadData(pullResponse.fileName);
                }

                int rows = data == null ? 0 : data.GetLength(0);
                int cols = data == null ? 0 : data.GetLength(1);
                int previewRows = Math.Min(rows, PREVIEW_ROWS_LIMIT);
                int previewCols = Math.Min(cols, PREVIEW_COLS_LIMIT);

                form.preview_Sheet1.RowCount = 0;
                form.preview_Sheet1.ColumnCount = 0;
                form.preview_Sheet1.RowCount = previewRows;
                form.preview_Sheet1.ColumnCount = previewCols;
                for (int r = 0; r < previewRows; r++)
                {
                    for (int c = 0; c < previewCols; c++)
                    {
                        form.preview_Sheet1.Cells[r, c].Value = data[data.GetLowerBound(0) + r, data.GetLowerBound(1) + c];
                    }
                }

                form.trows = rows;
                form.tcols = cols;
                form.selected = false;
                form.selected_first_row = 1;
                form.selected_first_col = 1;
                form.selected_rows = rows;
                form.selected_cols = cols;
                form.preview_label.Text = Strings.SELECTION_SIZE + rows.ToString() + "x" + cols.ToString();
                Logger.Info("LoadPreview(). viewId: " + obj.id + " " + rows + "x" + cols + (unauthenticated ? " (unauthenticated)" : ""));
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in LoadPreview", ex);
                form.preview_Sheet1.RowCount = 0;
                form.preview_Sheet1.ColumnCount = 0;
                ProgressBarHandler.CloseProgressBar();
                Error.HandleException(ex, form);
            }
        }

        /// <summary>
        /// The import list, filled with its first page before it is shown.
        /// </summary>
        private void ShowListForm()
        {
            using (ListForm listForm = new ListForm(ObjFilter.RECEIVED))
            {
                ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_SHOW_LIST);
                ShowList(listForm);
                ProgressBarHandler.CloseProgressBar();
                listForm.StartPosition = FormStartPosition.CenterParent;
                listForm.ShowDialog();
            }
        }
        #endregion

        #region Ribbon
        /// <summary>
        /// Office asks for the ribbon XML once; it is the same for every ribbon id.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(RIBBON_RESOURCE))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// onLoad callback: the loaded ribbon is kept by the add-in, which invalidates it.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            ThisAddIn.ribbonUI = ribbonUI;
        }

        /// <summary>
        /// onAction callback of the buttons. Errors are logged and shown; they never reach Office.
        /// </summary>
        public void OnAction(IRibbonControl control)
        {
            try
            {
                Logger.Info("OnAction(). " + control.Id);
                switch (control.Id)
                {
                    case "btnImport":
                        ShowListForm();
                        break;
                    case "btnSynchronize":
                        ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_UPDATE_IMPORT);
                        try
                        {
                            Functions.RefreshPresentation(Core.application.ActivePresentation);
                        }
                        finally
                        {
                            ProgressBarHandler.CloseProgressBar();
                        }
                        break;
                    case "btnStatus":
                        // The status is asked again when the ribbon is redrawn below.
                        break;
                    default:
                        Logger.Error("OnAction(). Unknown control " + control.Id);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in OnAction " + control.Id, e);
                Error.HandleException(e, null);
            }
            ThisAddIn.InvalidateRibbon();
        }

        /// <summary>
        /// onAction callback of the toggle buttons; pressed is the new state.
        /// </summary>
        public void OnToggle(IRibbonControl control, bool pressed)
        {
            try
            {
                Logger.Info("OnToggle(). " + control.Id + " " + pressed);
                switch (control.Id)
                {
                    case "tglConsole":
                        ThisAddIn.ctp.Visible = pressed;
                        ThisAddIn.VisiblePane = pressed;
                        break;
                    case "tglSwitch":
                        on = pressed;
                        if (!on && ThisAddIn.ctp != null)
                        {
                            ThisAddIn.ctp.Visible = false;
                        }
                        if (on)
                        {
                            // Notifications and actions queued while off are handled now.
                            Core.TriggerBackgroundThread();
                            Core.TriggerBackgroundThreadActions();
                        }
                        break;
                    default:
                        Logger.Error("OnToggle(). Unknown control " + control.Id);
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in OnToggle " + control.Id, e);
                Error.HandleException(e, null);
            }
            ThisAddIn.InvalidateRibbon();
        }

        public string GetLabel(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "tabBellero": return MenuStrings.SPREADSHEETSPACE;
                case "grpImport": return MenuStrings.RIBBON_GROUP_IMPORT_LABEL;
                case "grpUpdate": return MenuStrings.RIBBON_GROUP_UPDATE_LABEL;
                case "grpActions": return MenuStrings.RIBBON_GROUP_ACTIONS_LABEL;
                case "btnImport": return MenuStrings.RIBBON_IMPORT_LABEL;
                case "btnSynchronize": return MenuStrings.PPT_RIBBON_SYNCHRONIZE_PRESENTATION_LABEL;
                case "tglConsole": return MenuStrings.CONSOLE;
                case "btnStatus": return MenuStrings.RIBBON_STATUS_LABEL;
                case "tglSwitch": return on ? MenuStrings.RIBBON_SWITCH_OFF_LABEL : MenuStrings.RIBBON_SWITCH_ON_LABEL;
                default: return "";
            }
        }

        public string GetScreentip(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "btnImport": return MenuStrings.RIBBON_IMPORT_SCREENTIP;
                case "btnSynchronize": return MenuStrings.PPT_RIBBON_SYNCHRONIZE_PRESENTATION_LABEL;
                case "tglConsole": return MenuStrings.RIBBON_CONSOLE_SCREENTIP;
                case "btnStatus":
                    if (!ThisAddIn.notify_status)
                    {
                        return MenuStrings.RIBBON_STATUS_DISCONNECTED_SCREENTIP;
                    }
                    return IsConnected() ? MenuStrings.RIBBON_STATUS_CONNECTED_SCREENTIP : MenuStrings.RIBBON_STATUS_UNAUTHORIZED_SCREENTIP;
                case "tglSwitch": return MenuStrings.RIBBON_TOGGLE_SCREENTIP;
                default: return "";
            }
        }

        public string GetSupertip(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "btnImport": return MenuStrings.RIBBON_IMPORT_SUPERTIP;
                case "btnSynchronize": return MenuStrings.RIBBON_SYNC_ALL;
                case "tglConsole": return MenuStrings.RIBBON_CONSOLE_SUPERTIP;
                case "btnStatus":
                    if (!ThisAddIn.notify_status)
                    {
                        return MenuStrings.RIBBON_STATUS_DISCONNECTED_SUPERTIP;
                    }
                    return IsConnected() ? MenuStrings.RIBBON_STATUS_CONNECTED_SUPERTIP : MenuStrings.RIBBON_STATUS_REFRESH;
                case "tglSwitch": return MenuStrings.RIBBON_TOGGLE_SUPERTIP;
                default: return "";
            }
        }

        /// <summary>
        /// The status button shows the connection state.
        /// </summary>
        public Bitmap GetImage(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "btnStatus":
                    if (!ThisAddIn.notify_status)
                    {
                        return SystemIcons.Error.ToBitmap();
                    }
                    return IsConnected() ? SystemIcons.Information.ToBitmap() : SystemIcons.Warning.ToBitmap();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Jobs need the add-in switched on, the connection and a presentation.
        /// </summary>
        public bool GetEnabled(IRibbonControl control)
        {
            // A presentation closed while others stay open: the next one's window activates.
            bool ready = on && IsConnected() && (hasPresentation || ThisAddIn.ActivePresentation != null);
            switch (control.Id)
            {
                case "btnImport":
                    return ready;
                case "btnSynchronize":
                    return ready && ThisAddIn.ActivePresentation != null;
                case "tglConsole":
                    return on && ThisAddIn.ctp != null;
                default:
                    return true;
            }
        }

        public bool GetPressed(IRibbonControl control)
        {
            switch (control.Id)
            {
                case "tglConsole":
                    return ThisAddIn.ctp != null && ThisAddIn.ctp.Visible;
                case "tglSwitch":
                    return on;
                default:
                    return false;
            }
        }
        #endregion
    }
}
