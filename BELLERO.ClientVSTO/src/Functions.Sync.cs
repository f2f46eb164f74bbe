/*
 * Moves views between Excel and the server through IPCommunication. Imports pull a view and either
 * write it into a sheet or open it as a workbook of its own, while exposures read a sheet's data
 * and template into temporary files and push them. Each SSSObj carries the position, permission,
 * sequence number and state that these methods read and update; the object list is guarded by
 * SSSObj.SSSObjListLocker and the pending deltas by locking Core.memoryDelta. Excel work belongs
 * on the dispatcher thread, so a method called from another thread hands it over with
 * Core.Dispatch and a callback. The background jobs first drain incoming notifications, then push
 * the pending changes of automatic objects, and separately run the action queue that the other
 * methods fill with Core.AddAction.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BELLERO.Client.Common;
using Newtonsoft.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    ///This class contains all the functions needed to interact with Excel (clean a range, add a sheet, apply colors...)
    ///Most of these functions manipulate the Excel Spreadsheet directly
    /// </summary>
    partial class Functions
    {
        #region Import

        ///<summary>Download the last version of an imported object and write it into its place</summary>
        ///<remarks>updateTemplate also applies the view's template (layout, names, tables); propagation is passed on to the data writer</remarks>
        public static int UpdateImport(SSSObj obj, bool isManual, bool updateTemplate, bool propagation)
        {
            Logger.Info("UpdateImport(). " + obj.GetLocalKey() + " manual: " + isManual + " template: " + updateTemplate);
            int ret;

            // Unprotecting comes first so the template, table and data writes below can change
            // locked cells. It sits before the try, so the protectSheet in finally only pairs with
            // a call that has already been made.
            unprotectSheet(obj);
            try
            {
                // The template is requested only when updateTemplate is set. The response's
                // optionalFileName lists local files, which are matched below by name suffix.
                PullResponse pullResponse = API.pull(obj, updateTemplate, true, false, true);

                if (obj.partialType == PartialType.WORKBOOK)
                {
                    // A workbook view is not written into a sheet: its new version opens as a
                    // workbook of its own.
                    if (Thread.CurrentThread == Core.dispatcher.Thread)
                        PutXLS_HelperUI(obj, pullResponse);
                    else
                        Core.Dispatch(PutXLS_HelperUICallback, obj, pullResponse);
                    // A workbook view counts as fully written once it is opened. With ret 0, the
                    // sequence number and the synced icon below advance as for a sheet. The open
                    // runs directly on the dispatcher thread, or goes through Core.Dispatch when a
                    // background caller gets here.
                    ret = 0;
                }
                else
                {
                    // The tables dictionary exists only for full-sheet shares, as in
                    // UpdateAllImport: the tables are moved out while the sheet is rewritten.
                    Dictionary<String, Table> tables = obj.partialType == PartialType.FULL_SHEET ? new Dictionary<String, Table>() : null;
                    // innerNames, outerNames and generateNames are filled by GetXLS_Helper through
                    // ref while the template is applied, then handed to RestoreNamesHelper once
                    // the data is written. Without a template update they stay empty and unused.
                    List<NamedRange> innerNames = new List<NamedRange>();
                    List<NamedRange> outerNames = new List<NamedRange>();
                    bool generateNames = true;
                    // Both stay null unless updateTemplate is set. The restore calls at the end
                    // run only in the same updateTemplate branch, so they never see a null.
                    Dictionary<int, Tuple<string, int, object, XlAutoFilterOperator, object, bool, XlSortOrder>> savedFiltersAndOrder = null;
                    List<int> hiddenColumns = null;

                    // This call and RestoreTablesToFullsheet must bracket _HandleGetDataFS. The
                    // tables leave the dictionary's sheet before the data write and come back
                    // after it, with the same dictionary instance carrying them across.
                    if (obj.partialType == PartialType.FULL_SHEET)
                        MoveTablesFromFullsheet(obj, tables);

                    if (updateTemplate)
                    {
                        String templateFileName = null;
                        String tableMetadataFileName = null;
                        // If several files end with the same suffix, the last one in the list
                        // wins. The bare "template" suffix also matches any longer name ending in
                        // it.
                        foreach (String str in pullResponse.optionalFileName)
                        {
                            if (str.EndsWith("template.xls") || str.EndsWith("template.xlsx") || str.EndsWith("template"))
                            {
                                templateFileName = str;
                            }
                            if (str.EndsWith("tableMetadata"))
                            {
                                tableMetadataFileName = str;
                            }
                        }
                        // Same order as RefreshAllSheet: filters, order and hidden columns are
                        // kept across the template, which rebuilds the sheet.
                        savedFiltersAndOrder = SaveFiltersAndOrder(obj.ws);
                        hiddenColumns = GetHiddenColumns(obj.ws);
                        // The first true marks this as an update of a placed object;
                        // ConfigureInObject passes false and true instead. A null
                        // templateFileName, when no template was listed, is passed on unchanged.
                        GetXLS_Helper(obj, templateFileName, tables, ref innerNames, ref outerNames, ref generateNames, true, false);
                        // Tables described in the pulled metadata are rebuilt into the same
                        // dictionary. That dictionary is null for shares that are not full sheets.
                        if (tableMetadataFileName != null)
                            GetTableFromMetadata_Helper(obj, tables, tableMetadataFileName);
                    }

                    // The result of the data write drives the rest. A -1 becomes an exception
                    // below and 0 moves the sequence number forward. Any other value leaves the
                    // local version unchanged, while the metadata action and refresh event still
                    // go out.
                    ret = _HandleGetDataFS(obj, pullResponse, false, tables, propagation, true);

                    // Tables come back only after the data is in place, and propagation is passed
                    // on as given by the caller.
                    if (obj.partialType == PartialType.FULL_SHEET)
                        RestoreTablesToFullsheet(obj, tables, pullResponse, propagation);

                    if (updateTemplate)
                    {
                        // Names, filters, sort order and hidden columns are restored last, so they
                        // apply to the cells as rewritten by the template and the data.
                        RestoreNamesHelper(obj, innerNames, outerNames, generateNames);
                        RestoreFiltersAndOrderHelper(obj.ws, savedFiltersAndOrder);
                        RehideColumnsHelper(obj.ws, hiddenColumns);
                    }
                }

                // Throwing here routes the failure through the catch below, which sets the error
                // icon and rethrows. finally still protects the sheet again.
                if (ret == -1)
                {
                    Logger.Error("Exception in UpdateImport");
                    throw new LanlerioException(Strings.GENERIC_NEW_ERROR);
                }
                // The sequence number moves forward only after a complete write.
                if (ret == 0)
                {
                    // The pulled seqNum becomes the local version. HandleNotification later skips
                    // messages whose seqNum is at or below it.
                    obj.sequenceNumber = pullResponse.seqNum;
                    obj.lastRefresh = DateTime.Now;
                    if (Addin.myUserControl != null)
                        UpdateIcon_Helper(obj, SSSTaskPane.ICON_SYNCED, false);
                }

                // Queued after every refresh that did not throw, workbook views included.
                // PerformActions later reads the view again on the background thread and copies
                // its permissions and state onto obj.
                Core.AddAction(new Core.ActionSSS(SSSGetType.GET_METADATA, obj));
                Core.TriggerBackgroundThreadActions();

                // SendEvent only logs its own failures, so a refused event does not turn a written
                // import into an error.
                SendEvent(SSSGetType.EVENT_REFRESH, JsonConvert.SerializeObject(new RefreshEvent(obj.id, obj.view_server)));
            }
            catch (Exception e)
            {
                Logger.Error("Exception in UpdateImport", e);
                // The error icon is set before rethrowing. Callers that log and carry on, such as
                // Background and HandleNotification, therefore still leave a visible mark on the
                // node.
                if (Addin.myUserControl != null)
                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_ERROR, false);
                throw e;
            }
            finally
            {
                // The sheet is protected again even when the pull fails.
                protectSheet(obj);
            }
            Logger.Info("UpdateImport() done. result: " + ret);
            return ret;
        }

        /// <summary>
        /// First import of a listed or pasted view into the place set on obj (sheet, first cell,
        /// size). Returns 0 when the data is written and -1 when it could not be.
        /// </summary>
        public static int ConfigureInObject(SSSObj obj)
        {
            Logger.Info("ConfigureInObject(). id: " + obj.id + " type: " + obj.type + " partialType: " + obj.partialType);
            try
            {
                // A snapshot is a one-off copy: it is neither subscribed nor kept in the list.
                bool isSnapshot = obj.type == ObjType.Snapshot;

                if (!isSnapshot)
                {
                    // Notify keeps the subscription and sends the view's updates from now on; the
                    // request is queued like the ones of a login.
                    string cpr = JsonConvert.SerializeObject(new ClientSubscribeRequest(SSSGetType.clientSubscribe, obj.id, obj.view_server, obj.type, obj.sharingObj));
                    // The subscribe request is queued as an action of type clientSubscribe
                    // carrying the already serialized string. The trigger wakes the background
                    // worker instead of sending the request on this thread.
                    Core.AddAction(new Core.ActionSSS(SSSGetType.clientSubscribe, cpr));
                    Core.TriggerBackgroundThreadActions();
                }

                // Unlike a plain refresh, the first pull always asks for the template, because the
                // place has none of the view's layout yet.
                PullResponse pullResponse = API.pull(obj, true, true, false, true);

                // ret stays 0 for workbook views, which are opened rather than written into cells.
                int ret = 0;
                if (obj.partialType == PartialType.WORKBOOK)
                {
                    PutXLS_HelperUI(obj, pullResponse);
                }
                else
                {
                    String templateFileName = null;
                    String tableMetadataFileName = null;
                    foreach (String str in pullResponse.optionalFileName)
                    {
                        if (str.EndsWith("template.xls") || str.EndsWith("template.xlsx") || str.EndsWith("template"))
                        {
                            templateFileName = str;
                        }
                        if (str.EndsWith("tableMetadata"))
                        {
                            tableMetadataFileName = str;
                        }
                    }

                    // Only full-sheet shares get a tables dictionary; for every other kind the
                    // helpers receive null.
                    Dictionary<String, Table> tables = obj.partialType == PartialType.FULL_SHEET ? new Dictionary<String, Table>() : null;
                    List<NamedRange> names = new List<NamedRange>();
                    List<NamedRange> conflictNames = new List<NamedRange>();
                    bool overrideExistingNames = true;

                    // The check starts at the cell firstRow, firstCol with configureNewObject
                    // true, so obj.rows and obj.cols are measured from there. It returns before
                    // anything is written, while the subscription queued above stays queued.
                    if (showWarningMessage(obj, (Excel.Range)obj.ws.Cells[obj.firstRow, obj.firstCol], true, 1) == -1)
                    {
                        return -1;
                    }

                    // first_import lets a full sheet without template get a new sheet of its own.
                    GetXLS_Helper(obj, templateFileName, tables, ref names, ref conflictNames, ref overrideExistingNames, false, true);
                    if (tableMetadataFileName != null)
                        GetTableFromMetadata_Helper(obj, tables, tableMetadataFileName);

                    // The true after pullResponse marks a first import, and propagation is passed
                    // as true.
                    ret = _HandleGetDataFS(obj, pullResponse, true, tables, true, true);

                    // Here RestoreTablesToFullsheet gets no propagation argument, unlike the call
                    // in UpdateImport.
                    if (obj.partialType == PartialType.FULL_SHEET)
                        RestoreTablesToFullsheet(obj, tables, pullResponse);
                    RestoreNamesHelper(obj, names, conflictNames, overrideExistingNames);
                }

                // A -1 from the data write returns before the sequence number is set or the object
                // is saved. A failed first import therefore adds nothing to the list.
                if (ret == -1)
                {
                    Logger.Error("Error in ConfigureInObject: data not written");
                    return -1;
                }

                obj.sequenceNumber = pullResponse.seqNum;
                obj.lastRefresh = DateTime.Now;
                // Only this first import sets lastUpdate along with lastRefresh; UpdateImport sets
                // lastRefresh alone.
                obj.lastUpdate = DateTime.Now;

                if (!isSnapshot)
                {
                    // Save and add happen under the same lock that Background and GetObjects take
                    // to copy or scan the list. Other threads therefore see the object only once
                    // both steps are done.
                    lock (SSSObj.SSSObjListLocker)
                    {
                        obj.Save(false);
                        SSSObj.AddSSSObjListInternal(obj);
                    }
                    // Editable objects keep their changes here until they are sent.
                    if (obj.getPermission() != ViewPermissionType.READ)
                    {
                        // ContainsKey avoids a second entry for the same localId. CheckUpdate and
                        // UpdateExposure look this entry up to find recorded deltas.
                        lock (Core.memoryDelta)
                        {
                            if (!Core.memoryDelta.ContainsKey(obj.localId))
                                Core.memoryDelta.Add(obj.localId, new List<FileBlob>());
                        }
                    }
                }

                // The import event is sent for snapshots too, even though they were neither saved
                // nor subscribed.
                SendEvent(SSSGetType.EVENT_IMPORT, JsonConvert.SerializeObject(new ImportEvent(obj.id, obj.view_server)));
                Logger.Info("ConfigureInObject() done. " + obj.GetLocalKey());
                return 0;
            }
            catch (Exception e)
            {
                Logger.Error("Exception in ConfigureInObject", e);
                // Expected failures return -1 above, while exceptions reach the caller after
                // logging.
                throw e;
            }
        }

        /// <summary>
        /// Returns true when obj holds changes not sent yet: a pending full or delta update,
        /// recorded deltas, or, for an object the user sends (D), cells whose content no longer
        /// has the hash of the last send. With updateIcon the task pane shows the object as changed.
        /// </summary>
        public static bool CheckUpdate(SSSObj obj, bool updateIcon)
        {
            bool pending;
            // memoryDelta is shared with the threads that record and send deltas, so it is read
            // only under its own lock.
            lock (Core.memoryDelta)
            {
                List<FileBlob> deltas = null;
                // Either an update flag other than NONE or at least one recorded delta is enough.
                // A missing or null entry counts as no deltas.
                pending = obj.needUpdate != NeedUpdate.NONE
                    || (Core.memoryDelta.TryGetValue(obj.localId, out deltas) && deltas != null && deltas.Count > 0);
            }
            // The hash comparison runs only when nothing else is pending. It also requires an
            // earlier send that left a hash, an object that is not a chart, and the permission D.
            if (!pending && obj.hash != null && obj.partialType != PartialType.CHART && obj.getPermission() == ViewPermissionType.D)
            {
                // Reading cells needs the UI thread. From any other thread the read goes through
                // the dispatcher, and its boxed result is cast back.
                ResponsePutData current = Thread.CurrentThread == Core.dispatcher.Thread ? PutDataUI(obj) : (ResponsePutData)Core.Dispatch(PutDataUICallback, obj);
                // The values matrix is flattened by _MatrixToData and hashed with MD5, and any
                // difference from obj.hash marks the object pending. A null read or null values
                // leaves pending false.
                pending = current != null && current.values != null && CommonUtil.getMd5Hash(_MatrixToData(current.values)) != obj.hash;
            }
            // Background passes updateIcon false, so its periodic checks never change the task
            // pane by themselves.
            if (pending && updateIcon && Addin.myUserControl != null)
            {
                UpdateIcon_Helper(obj, SSSTaskPane.ICON_UPDATED, false);
            }
            return pending;
        }

        /// <summary>
        /// A -1 means the data of obj cannot be placed at range: it would run past the sheet's
        /// last row or column. The user is told; the caller selects the range and stops.
        /// </summary>
        public static int showWarningMessage(SSSObj obj, Excel.Range range, bool configureNewObject, int count)
        {
            // A null range, a full sheet and a chart are not checked and return 0 at once.
            if (range == null || obj.partialType == PartialType.FULL_SHEET || obj.partialType == PartialType.CHART)
            {
                return 0;
            }
            // A new object takes the view's size; a placed one its remote size.
            int rows = configureNewObject ? obj.rows : obj.remoteRows;
            // Only interval-like objects reach this point, so rows and cols are real cell counts.
            int cols = configureNewObject ? obj.cols : obj.remoteCols;
            // Example: a range starting at row 5 with 10 rows ends on row 5 + 10 - 1 = 14. The
            // warning comes only when that last row exceeds Core.rowsLimits, or when the last
            // column likewise exceeds Core.colsLimits.
            if (range.Row + rows - 1 > Core.rowsLimits || range.Column + cols - 1 > Core.colsLimits)
            {
                Logger.Error("showWarningMessage(). Object " + count + " (" + obj.GetLocalKey() + ") over the sheet limits");
                // count only identifies the object in the log. The box is modal, so the caller
                // resumes only after the user closes it.
                using (var temp = new CustomMessageBox(Strings.OVER_LIMITS_ERROR_SSS, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Warning.ToBitmap(), false))
                    temp.ShowDialog();
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// The view of obj no longer exists on the server: the object is unsubscribed and dropped
        /// from the workbook, as an unlink without confirmation. The cells keep their last data.
        /// </summary>
        public static void HandleDeleted(SSSObj obj, bool throw_exception)
        {
            try
            {
                // Background and HandleNotification call this from their own thread, so the work
                // is redone on the dispatcher thread with the same throw_exception flag. This call
                // returns as soon as Core.Dispatch returns.
                if (Thread.CurrentThread != Core.dispatcher.Thread)
                {
                    Core.Dispatch(HandleDeletedCallback, obj, throw_exception);
                    return;
                }
                Logger.Info("HandleDeleted(). " + obj.GetLocalKey());
                // Queuing the unsubscribe and removing the object happen inside one list lock, so
                // no scan under that lock sees the object between the two steps.
                lock (SSSObj.SSSObjListLocker)
                {
                    var request = JsonConvert.SerializeObject(new ClientUnsubscribeRequest(SSSGetType.UNSUBSCRIBE, obj.id, obj.view_server));
                    Core.AddAction(new Core.ActionSSS(SSSGetType.UNSUBSCRIBE, request));
                    Core.TriggerBackgroundThreadActions();
                    SSSObj.DeleteSSSObjListInternal(obj);
                }
                if (Addin.myUserControl != null)
                {
                    // The task pane node is removed outside the list lock; the cells of the sheet
                    // are not touched.
                    Addin.myUserControl.removeNode(null, obj);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in HandleDeleted", e);
                // UpdateAllExposuresSheet and UpdateAllSheet pass true, so a failure ends their
                // loop. Background and HandleNotification pass false, and the failure only reaches
                // the log.
                if (throw_exception)
                    throw e;
            }
        }

        /// <summary>
        /// Opens a form for its recipient: the form's permissions and state are read again from
        /// the server (unless given) and its unlocked area becomes editable for a user who may fill it.
        /// </summary>
        public static void ActivateForm(SSSObj obj, ViewObj form)
        {
            Logger.Info("ActivateForm(). " + obj.GetLocalKey());
            try
            {
                if (form == null)
                {
                    // With no form given, the form is fetched by id and view server, sending obj's
                    // current state and category. The remaining fields are empty.
                    form = API.getForm(new ViewObj(obj.id, null, null, 0, obj.view_server, "", "", false, ClientType.VSTO2010, obj.state, obj.category));
                }
                // Permissions and state are copied before getRealPermission is read, so the mode
                // below follows the server's answer rather than the old local values.
                obj.usersPermissionObj = form.usersPermissionObj;
                obj.state = form.state;
                obj.is_form = true;
                // Only a user who may write (RW, or D as the form's recipients get) fills the
                // form; everyone else sees it read-only.
                ViewPermissionType permission = obj.getRealPermission();
                obj.readOnlyMode = permission != ViewPermissionType.RW && permission != ViewPermissionType.D;
                // protectSheet runs after is_form and readOnlyMode change, so it sees the new
                // values.
                protectSheet(obj);
                if (Addin.myUserControl != null)
                {
                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_SYNCED, false);
                }
            }
            catch (Exception e)
            {
                // Failures are only logged. The caller gets no exception, and obj keeps whichever
                // fields were set before the failure.
                Logger.Error("Exception in ActivateForm", e);
            }
        }

        /// <summary>
        /// Opens the tutorial: a workbook view opened in a workbook of its own. Before a login the
        /// tutorial view is subscribed at the next login instead.
        /// </summary>
        public static void OpenTutorialFile()
        {
            Logger.Info("OpenTutorialFile()");
            // Without a login, nothing is sent. The flag makes the next login subscribe the
            // tutorial view, and the user is told to log in.
            if (!Configurator.isAuthenticated())
            {
                Core.subscribeTutorialView = true;
                using (var temp = new CustomMessageBox(Strings.USER_LOG_TSPACE, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Information.ToBitmap(), false))
                    temp.ShowDialog();
                return;
            }
            // showProgress records whether the bar is shown. The catch closes it before the error
            // is reported and clears the flag, so finally does not close it a second time.
            bool showProgress = false;
            try
            {
                ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_IMPORT);
                showProgress = true;

                SSSObj obj = new SSSObj(BELLERO.Client.Common.Common.tutorialViewId, BELLERO.Client.Common.Common.tutorialViewServer, MenuStrings.RIBBON_TUTORIAL);
                // Marking the object as a workbook view lets PutXLS_HelperUI open it as a file of
                // its own. The object is never added to the list.
                obj.partialType = PartialType.WORKBOOK;

                string viewSubscriptionSerialized = JsonConvert.SerializeObject(new ViewSubscription(obj.id, obj.view_server));
                // This subscribe request is sent synchronously, not queued. An error reply is
                // logged and handed to DeserializeException.
                string result = IPCommunication.doGet(SSSGetType.subscribe, viewSubscriptionSerialized);
                if (result.StartsWith("{\"SSS_ERROR\""))
                {
                    Logger.Error("Unable to subscribe user to Tutorial View");
                    BELLERO.Client.Common.Error.DeserializeException(result);
                }

                // The pull asks for the template, since a workbook view has nothing else to open.
                PullResponse pullResponse = API.pull(obj, true, false, false, true);
                PutXLS_HelperUI(obj, pullResponse);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in OpenTutorialFile", e);
                if (showProgress)
                {
                    ProgressBarHandler.CloseProgressBar();
                    showProgress = false;
                }
                // HandleException reports the failure to the user, so this method itself never
                // throws.
                BELLERO.Client.Common.Error.HandleException(e, null);
            }
            finally
            {
                if (showProgress)
                    ProgressBarHandler.CloseProgressBar();
            }
        }

        /// <summary>
        /// Opens a pulled workbook view: its template is copied under the view's description and
        /// opened, and obj is bound to the first sheet.
        /// </summary>
        public static void PutXLS_HelperUI(SSSObj obj, PullResponse newWorkbook)
        {
            Logger.Info("PutXLS_HelperUI(). id: " + obj.id);
            string template = null;
            if (newWorkbook.optionalFileName != null)
            {
                // When several files have names beginning with "template", the last one wins. A
                // missing list and a listed file no longer on disk both end in
                // LanlerioMissingFileException.
                foreach (string str in newWorkbook.optionalFileName)
                {
                    if (Path.GetFileName(str).StartsWith("template"))
                        template = str;
                }
            }
            if (template == null || !File.Exists(template))
            {
                Logger.Error("PutXLS_HelperUI(). No template in the view " + obj.id);
                throw new LanlerioMissingFileException();
            }

            // The copy keeps the local store untouched while the user works on the workbook.
            string name = obj.description == null || obj.description.Trim() == "" ? obj.id : obj.description;
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            string target = Path.Combine(Path.GetTempPath(), name + ".xlsx");
            // The overwrite flag lets a later open of the same view or description replace an
            // earlier copy of the same name.
            File.Copy(template, target, true);

            Workbook wb = null;
            // The add-in's workbook events are switched off while Excel opens the copy.
            // AddAllEvents in finally turns them back on even when Open throws.
            Core.RemoveAllEvents();
            try
            {
                // The arguments are the path, UpdateLinks left missing and ReadOnly false, so the
                // user can edit the opened copy.
                wb = Core.application.Workbooks.Open(target, Type.Missing, false);
            }
            finally
            {
                Core.AddAllEvents();
            }
            // Excel collections start at 1, so this binds obj to the first sheet. UpdateImport and
            // ConfigureInObject use obj.ws after this returns.
            obj.ws = (Worksheet)wb.Worksheets[1];
            Logger.Info("PutXLS_HelperUI() done: " + target);
        }

        #endregion

        #region Exposure

        /// <summary>
        /// Sends the current content of a published object. showOK marks a call made by the user:
        /// the whole object goes out with its template; otherwise (automatic sync) only its data
        /// or its recorded deltas. force sends even when nothing changed. Returns 0 once sent.
        /// </summary>
        public static int UpdateExposure(SSSObj obj, bool showOK, bool force, string title, string comment)
        {
            Logger.Info("UpdateExposure(). " + obj.GetLocalKey() + " force: " + force + " title: " + title);
            // Every temporary path created below is listed here so the finally block removes it,
            // whether the push succeeds or throws.
            List<string> tempFiles = new List<string>();
            try
            {
                // A null comment keeps the one already on obj.
                if (comment != null)
                {
                    obj.comment = comment;
                }

                List<FileDescriptor> files = new List<FileDescriptor>();
                List<FileDescriptor> optionalFiles = new List<FileDescriptor>();
                // seq starts from the local version, and each file sent takes the next number.
                long seq = obj.sequenceNumber;

                List<FileBlob> deltas = null;
                // The delta list is copied under the lock, so the loop below works on a fixed list
                // while other threads may still append to the original.
                lock (Core.memoryDelta)
                {
                    if (Core.memoryDelta.TryGetValue(obj.localId, out deltas) && deltas != null)
                        deltas = new List<FileBlob>(deltas);
                }

                // The delta route needs all four conditions: an automatic call without showOK, no
                // force, a DELTA flag and at least one delta. Anything else, including a FULL
                // flag, reads the cells again.
                if (!showOK && !force && obj.needUpdate == NeedUpdate.DELTA && deltas != null && deltas.Count > 0)
                {
                    // The recorded snapshot and deltas go out in their order.
                    foreach (FileBlob blob in deltas)
                    {
                        // Each blob is base64 decoded and written as UTF-8 text to its own
                        // temporary file. Example: with seq 7 and two blobs, the files are sent as
                        // 8 and 9, in list order.
                        string deltaPath = Path.GetTempFileName();
                        tempFiles.Add(deltaPath);
                        File.WriteAllText(deltaPath, Encoding.UTF8.GetString(Convert.FromBase64String(blob.data)));
                        seq++;
                        files.Add(new FileDescriptor(deltaPath, null, seq, blob.type));
                    }
                }
                else
                {
                    ResponsePutData responsePutData = PutData_Helper(obj, true);
                    // A null buffer adds no data file. For a chart, or on the UI thread, the push
                    // still goes out with only the optional files.
                    if (responsePutData.buffer != null)
                    {
                        string dataPath = Path.GetTempFileName();
                        tempFiles.Add(dataPath);
                        File.WriteAllBytes(dataPath, responsePutData.buffer);
                        seq++;
                        files.Add(new FileDescriptor(dataPath, null, seq, FileType.FULL));
                    }
                    else if (obj.partialType != PartialType.CHART && Thread.CurrentThread != Core.dispatcher.Thread)
                    {
                        // The UI thread refused the read; the background loop tries again.
                        throw new RejectedCallException("UpdateExposure: data not read");
                    }
                    // Table layout goes with every full send, as a tableMetadata optional file
                    // with sequence 0.
                    if (responsePutData.listTableInWs != null)
                    {
                        string tablePath = Path.GetTempFileName();
                        tempFiles.Add(tablePath);
                        File.WriteAllText(tablePath, responsePutData.listTableInWs);
                        optionalFiles.Add(new FileDescriptor(tablePath, "tableMetadata", 0, FileType.OPTIONAL));
                    }
                    // A manual send or a chart carries the template. An automatic send of a range
                    // carries data only.
                    if (showOK || obj.partialType == PartialType.CHART)
                    {
                        optionalFiles.Add(new FileDescriptor(GetTemplate(obj, tempFiles), "template", 0, FileType.XLS));
                    }
                }

                // PushObject throws on any refusal, so the state updates below run only after the
                // server has accepted the push.
                PushResponse pushResponse = PushObject(obj, SSSGetType.UPDATE, files, optionalFiles, force);

                // The server's next free number minus one becomes the local version. Example: a
                // reply of 10 leaves sequenceNumber at 9, whatever seq reached locally.
                obj.sequenceNumber = pushResponse.nextSeqNumAvailable - 1;
                obj.encrypted = pushResponse.isEncrypt;
                obj.lastUpdate = DateTime.Now;
                obj.needUpdate = NeedUpdate.NONE;
                obj.deltaCount = 0;
                // The live list is cleared in place rather than removed, so the entry that
                // CheckUpdate reads stays present and empty.
                lock (Core.memoryDelta)
                {
                    List<FileBlob> sent;
                    if (Core.memoryDelta.TryGetValue(obj.localId, out sent) && sent != null)
                        sent.Clear();
                }
                if (Addin.myUserControl != null)
                {
                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_SYNCED, false);
                }

                SendEvent(SSSGetType.EVENT_UPDATE, JsonConvert.SerializeObject(new UpdateEvent(obj.id, obj.view_server, pushResponse.isEncrypt)));
                Logger.Info("UpdateExposure() done. seqNum: " + obj.sequenceNumber);
                return 0;
            }
            catch (Exception e)
            {
                Logger.Error("Exception in UpdateExposure", e);
                // A RejectedCallException keeps the current icon, since the object is tried again
                // on a later background run.
                if (Addin.myUserControl != null && !(e is RejectedCallException))
                {
                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_ERROR, false);
                }
                throw e;
            }
            finally
            {
                // Notify deletes what it sent; whatever is left is removed here.
                DeleteTempFiles(tempFiles);
            }
        }

        ///<summary>Send an update of every published object on the sheet</summary>
        ///<remarks>Same mechanism as UpdateAllImportSheet, for exposures</remarks>
        public static void UpdateAllExposuresSheet(Excel.Worksheet ws)
        {
            Logger.Info("UpdateAllExposuresSheet()");
            int nb = 0;
            // The whole loop holds SSSObjListLocker, and GetWsObjListInternal yields the objects
            // placed on ws.
            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj obj in SSSObj.GetWsObjListInternal(ws))
                {
                    // Objects with errorChart set and objects the user may not write (anything but
                    // RW) are skipped and not counted in nb.
                    if (obj.errorChart) continue;
                    if (obj.getPermission() != ViewPermissionType.RW) continue;
                    nb++;
                    try
                    {
                        // Both flags are false, so each object sends its recorded deltas or its
                        // data without the template.
                        UpdateExposure(obj, false, false, null, null);
                    }
                    catch (LanlerioMissingViewException)
                    {
                        // A view gone from the server is unlinked with throw_exception true, so a
                        // failure there also ends the loop.
                        HandleDeleted(obj, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in UpdateAllExposuresSheet", e);
                        // Any other failure stops the loop and reaches the caller; objects later
                        // in the list are not sent.
                        throw e;
                    }
                }
                // One trigger after the loop sends the unsubscribe actions that HandleDeleted may
                // have queued.
                Core.TriggerBackgroundThreadActions();
            }
            Logger.Info("Update All Exposures terminated. " + nb + " exposures processed");
        }

        ///<summary>Send every published object on the sheet with its template</summary>
        ///<remarks>Returns -1 when a newer version on the server stops the update; the object's range is selected</remarks>
        public static int UpdateAllSheet(Excel.Worksheet ws)
        {
            Logger.Info("UpdateAllSheet()");
            int nb = 0;
            // The bar opened here is closed in the old-version branch, before the modal message
            // appears.
            ProgressBarHandler.DisplayProgressBar(Strings.PROGRESSBAR_WAIT, Strings.PROGRESSBAR_UPDATE_EXPOSURE);
            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj obj in SSSObj.GetWsObjListInternal(ws))
                {
                    if (obj.errorChart) continue;
                    if (obj.getPermission() != ViewPermissionType.RW) continue;
                    nb++;
                    try
                    {
                        // showOK true sends every object whole, with its template.
                        UpdateExposure(obj, true, false, null, null);
                    }
                    catch (LanlerioExceptionPushOldVersion)
                    {
                        ProgressBarHandler.CloseProgressBar();
                        using (var temp = new CustomMessageBox(Strings.ERROR_PUSH_OLD_VERSION, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Warning.ToBitmap(), false))
                            temp.ShowDialog();
                        // GetRange can return null, in which case nothing is selected.
                        Excel.Range r = obj.GetRange(false);
                        if (r != null)
                            r.Select();
                        // The first refused object ends the method; objects after it in the list
                        // are not sent.
                        return -1;
                    }
                    catch (LanlerioMissingViewException)
                    {
                        HandleDeleted(obj, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in UpdateAllSheet", e);
                        throw e;
                    }
                }
                Core.TriggerBackgroundThreadActions();
            }
            Logger.Info("Update All Sheet terminated. " + nb + " exposures processed");
            return 0;
        }

        /// <summary>
        /// Publishes the selection (range, embedded chart or chart sheet) as a new object of the
        /// kind chosen in the form. Returns 0 when published, -2 when the user must change the
        /// recipients, -1 on failure.
        /// </summary>
        public static int ConfigureOutObject(ObjType type, UserObj sender, string recipients, string description, Excel.Range range, Excel.Range unlockedRange,
            bool isAutomatic, bool exportFormula, out SSSObj obj, Excel.ChartObject chartObject, Excel.Chart wsChart, ViewState state = ViewState.ACTIVE,
            object outboundConfiguration = null, SchedulingOptions schedulingOptions = null, List<CoEditSubArea> coEditSubAreas = null)
        {
            Logger.Info("ConfigureOutObject(). type: " + type);
            obj = null;
            List<string> tempFiles = new List<string>();
            try
            {
                // Recipients are checked before anything is built, so a -2 leaves obj null and
                // nothing is pushed.
                if (CheckRecipients(recipients) == -2)
                {
                    return -2;
                }

                // The permission kinds of the SSSObj constructors: a form goes to its recipients
                // as UPLFIRST, a co-edit as COEDIT, every other share as INTERVAL.
                ObjType objType;
                // OUTBOUND is folded into COEDIT. SNAPSHOT and SYNC fall to INTERVAL here, and the
                // snapshot type is set again after the object is built.
                switch (type)
                {
                    case ObjType.FORM:
                        objType = ObjType.UPLFIRST;
                        break;
                    case ObjType.COEDIT:
                    case ObjType.OUTBOUND:
                        objType = ObjType.COEDIT;
                        break;
                    default:
                        objType = ObjType.INTERVAL;
                        break;
                }

                if (chartObject != null || wsChart != null)
                {
                    // An embedded chart takes the sheet that holds it. A chart sheet (wsChart
                    // alone) leaves the worksheet null.
                    Excel.Worksheet chartWs = chartObject != null ? (Excel.Worksheet)chartObject.Parent : null;
                    obj = new SSSObj(chartWs, description, sender, recipients, objType, isAutomatic, null, chartObject, wsChart);
                }
                else
                {
                    // Without a separate unlocked range, the whole shared range counts as
                    // unlocked.
                    if (unlockedRange == null)
                        unlockedRange = range;
                    obj = new SSSObj(range.Worksheet, description, sender, recipients, range.Rows.Count, range.Columns.Count, objType, isAutomatic, range.Row, range.Column, null,
                        unlockedRange.Row, unlockedRange.Column, unlockedRange.Rows.Count, unlockedRange.Columns.Count, false, null, exportFormula);
                    // SYNC always gives a full sheet, and so does any range that
                    // RibbonUI.IsFullSheet recognizes.
                    if (type == ObjType.SYNC || RibbonUI.IsFullSheet(range))
                    {
                        obj.partialType = PartialType.FULL_SHEET;
                    }
                    else
                    {
                        obj.partialType = PartialType.INTERVAL;
                    }
                    // has_headers is read from the range's ListObject and becomes false when there
                    // is none.
                    obj.is_table = isTableRange(range.Worksheet, range);
                    if (obj.is_table)
                    {
                        ListObject table = range.ListObject;
                        obj.has_headers = table != null && table.ShowHeaders;
                    }
                }
                if (type == ObjType.SNAPSHOT)
                {
                    obj.type = ObjType.SNAPSHOT;
                }
                obj.state = state;
                obj.exportFormula = exportFormula;
                obj.readOnlyMode = false;

                if (schedulingOptions != null || coEditSubAreas != null || outboundConfiguration != null)
                {
                    Logger.Info("ConfigureOutObject(). scheduling: " + JsonConvert.SerializeObject(schedulingOptions) + " sub-areas: " + JsonConvert.SerializeObject(coEditSubAreas));
                }

                List<FileDescriptor> files = new List<FileDescriptor>();
                List<FileDescriptor> optionalFiles = new List<FileDescriptor>();
                // The data file takes obj.sequenceNumber as set by the constructor, with no
                // increment as in UpdateExposure.
                ResponsePutData responsePutData = PutData_Helper(obj, true);
                if (responsePutData.buffer != null)
                {
                    string dataPath = Path.GetTempFileName();
                    tempFiles.Add(dataPath);
                    File.WriteAllBytes(dataPath, responsePutData.buffer);
                    files.Add(new FileDescriptor(dataPath, null, obj.sequenceNumber, FileType.FULL));
                }
                if (responsePutData.listTableInWs != null)
                {
                    string tablePath = Path.GetTempFileName();
                    tempFiles.Add(tablePath);
                    File.WriteAllText(tablePath, responsePutData.listTableInWs);
                    optionalFiles.Add(new FileDescriptor(tablePath, "tableMetadata", 0, FileType.OPTIONAL));
                }
                // A new object always carries its template, which GetTemplate builds from a copy
                // of the workbook.
                optionalFiles.Add(new FileDescriptor(GetTemplate(obj, tempFiles), "template", 0, FileType.XLS));

                // The push type creates a new view, so obj.id is only known from the reply.
                PushResponse pushResponse = PushObject(obj, SSSGetType.push, files, optionalFiles, false);

                obj.id = pushResponse.viewId;
                obj.view_server = pushResponse.viewServer;
                obj.sequenceNumber = pushResponse.nextSeqNumAvailable - 1;
                obj.encrypted = pushResponse.isEncrypt;
                // creation_time is milliseconds since 1970-01-01 UTC. Example: one second after
                // that instant gives 1000.
                obj.creation_time = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
                obj.lastUpdate = DateTime.Now;
                obj.lastRefresh = DateTime.Now;

                // A snapshot is sent once and not followed.
                if (obj.type != ObjType.SNAPSHOT && obj.ws != null)
                {
                    lock (SSSObj.SSSObjListLocker)
                    {
                        obj.Save(false);
                        SSSObj.AddSSSObjListInternal(obj);
                    }
                    lock (Core.memoryDelta)
                    {
                        if (!Core.memoryDelta.ContainsKey(obj.localId))
                            Core.memoryDelta.Add(obj.localId, new List<FileBlob>());
                    }
                    protectSheet(obj);
                    if (Addin.myUserControl != null)
                    {
                        // The tree view is rebuilt so the new node appears.
                        Addin.myUserControl.populateSyncTreeView(true, false);
                    }
                }

                // The creation event goes out for snapshots and chart sheets too.
                SendEvent(SSSGetType.EVENT_CREATION, JsonConvert.SerializeObject(new UpdateEvent(obj.id, obj.view_server, obj.encrypted)));
                Logger.Info("ConfigureOutObject() done. id: " + obj.id);
                return 0;
            }
            catch (LanlerioException e)
            {
                // LanlerioException goes back to the caller unchanged. Any other exception shows
                // the generic error box and returns -1.
                Logger.Error("Exception in ConfigureOutObject", e);
                throw e;
            }
            catch (Exception e)
            {
                Logger.Error("Exception in ConfigureOutObject", e);
                using (var temp = new CustomMessageBox(Strings.GENERIC_NEW_ERROR, Strings.MSGBOX_TITLE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Error.ToBitmap(), false))
                    temp.ShowDialog();
                return -1;
            }
            finally
            {
                // Data, table and template files are removed here whatever the outcome.
                DeleteTempFiles(tempFiles);
            }
        }

        /// <summary>
        /// Sends the workbook saved at path to the recipients. Returns 0 when sent, -2 when the
        /// user must change the recipients and -1 on failure.
        /// </summary>
        public static int ExportWorkbook(string path, UserObj user, string recipients, string description)
        {
            Logger.Info("ExportWorkbook(). " + description);
            List<string> tempFiles = new List<string>();
            try
            {
                if (CheckRecipients(recipients) == -2)
                {
                    return -2;
                }

                // The object is built without a sheet and is only used to describe the push; it is
                // never saved or listed.
                SSSObj obj = new SSSObj(description, user, recipients, ObjType.WORKBOOK, false, null);

                // Notify removes the files it sends, so it gets a copy of the saved workbook.
                string templatePath = Path.GetTempFileName();
                tempFiles.Add(templatePath);
                // GetTempFileName already created the file, so the copy needs its overwrite flag.
                File.Copy(path, templatePath, true);
                List<FileDescriptor> optionalFiles = new List<FileDescriptor>();
                optionalFiles.Add(new FileDescriptor(templatePath, "template", 0, FileType.XLS));

                // No data files go out, only the template. PushObject maps ObjType.WORKBOOK to
                // ExcelType.WORKBOOK.
                PushResponse pushResponse = PushObject(obj, SSSGetType.push, new List<FileDescriptor>(), optionalFiles, false);

                SendEvent(SSSGetType.EVENT_CREATION, JsonConvert.SerializeObject(new UpdateEvent(pushResponse.viewId, pushResponse.viewServer, pushResponse.isEncrypt)));
                Logger.Info("ExportWorkbook() done. id: " + pushResponse.viewId);
                return 0;
            }
            catch (Exception e)
            {
                Logger.Error("Exception in ExportWorkbook", e);
                // Any exception becomes -1 with only a log entry, unlike ConfigureOutObject, which
                // shows a message box.
                return -1;
            }
            finally
            {
                DeleteTempFiles(tempFiles);
            }
        }

        /// <summary>
        /// The object as a workbook of its own (the template sent with it): the workbook of obj is
        /// saved to copy_filename, and the object's part of it is cut into dest_filename.
        /// </summary>
        public static byte[] GetWorkbook(SSSObj obj, Workbook wb, string copy_filename, string dest_filename)
        {
            Logger.Info("GetWorkbook(). " + obj.GetLocalKey());
            try
            {
                // The copies _PutXLS_Sub opens are no workbooks of the user: no events for them.
                Core.RemoveAllEvents();
                // SaveCopyAs writes the whole workbook to copy_filename without changing wb's own
                // path. _PutXLS_Sub then works only on that copy.
                wb.SaveCopyAs(copy_filename);
                _PutXLS_Sub(copy_filename, dest_filename, obj);
                // The bytes are read back so the caller can write them where it likes; both files
                // stay on disk for the caller to delete.
                return File.ReadAllBytes(dest_filename);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in GetWorkbook", e);
                throw e;
            }
            finally
            {
                // _PutXLS_Sub leaves the events off after its SaveAs.
                Core.AddAllEvents();
            }
        }

        /// <summary>
        /// Writes the template of obj to a new temporary file (listed in tempFiles) and returns its
        /// path. The Excel work runs on the UI thread.
        /// </summary>
        private static string GetTemplate(SSSObj obj, List<string> tempFiles)
        {
            // GetTempFileName creates two empty files, while destPath is only a name with an .xlsx
            // extension. All three are listed in tempFiles, so the caller's cleanup removes them
            // even if the export fails.
            string copyPath = Path.GetTempFileName();
            string destPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xlsx");
            string templatePath = Path.GetTempFileName();
            tempFiles.Add(copyPath);
            tempFiles.Add(destPath);
            tempFiles.Add(templatePath);

            // A chart sheet has a workbook as its parent; every other object reaches the workbook
            // through its worksheet.
            Workbook wb = obj.wsChart != null ? (Workbook)obj.wsChart.Parent : (Workbook)obj.ws.Parent;
            byte[] xls;
            // From a background thread, the export runs on the dispatcher thread with its extra
            // arguments packed into one array, and the boxed byte array is cast back.
            if (Thread.CurrentThread == Core.dispatcher.Thread)
                xls = GetWorkbook(obj, wb, copyPath, destPath);
            else
                xls = (byte[])Core.Dispatch(GetWorkbook_Callback, obj, new object[] { wb, copyPath, destPath });
            // The exported bytes are written to a third file, whose path is what the push lists as
            // the template.
            File.WriteAllBytes(templatePath, xls);
            return templatePath;
        }

        /// <summary>
        /// Sends obj with its files through Notify: push for a new view, UPDATE for a published
        /// one. A 403 means the server holds a newer version.
        /// </summary>
        private static PushResponse PushObject(SSSObj obj, SSSGetType pushType, List<FileDescriptor> files, List<FileDescriptor> optionalFiles, bool force)
        {
            List<UserPermissionWs> usersPermission = new List<UserPermissionWs>();
            // The permission objects are unwrapped into the list the request carries; a null list
            // gives an empty one.
            if (obj.usersPermissionObj != null)
            {
                foreach (UserPermissionObj userPermission in obj.usersPermissionObj)
                {
                    usersPermission.Add(userPermission.userPermission);
                }
            }

            // The inverse of SSSObj(ViewObj): rows and cols of -1 mark a full sheet, 0 a chart.
            ExcelType excelType;
            // Example: a full sheet of any size sends rows and cols of -1, and a chart sends 0 and
            // 0. Every other kind sends its own counts.
            int rows = obj.rows, cols = obj.cols;
            switch (obj.type)
            {
                case ObjType.UPLFIRST: excelType = ExcelType.FORM; break;
                case ObjType.COEDIT: excelType = ExcelType.COEDIT; break;
                case ObjType.MAIL_ATT: excelType = ExcelType.MAIL_ATTACHMENT; break;
                case ObjType.EXCEL99: excelType = ExcelType.EXCEL99_2000; break;
                case ObjType.WORKBOOK: excelType = ExcelType.WORKBOOK; break;
                case ObjType.SNAPSHOT: excelType = ExcelType.SNAPSHOT; break;
                default: excelType = obj.partialType == PartialType.CHART ? ExcelType.CHART : ExcelType.SPREADSHEET; break;
            }
            if (obj.partialType == PartialType.FULL_SHEET)
            {
                rows = -1;
                cols = -1;
            }
            else if (obj.partialType == PartialType.CHART)
            {
                rows = 0;
                cols = 0;
            }
            // Metadata goes into the request as a JSON string. Without a coedit, both sharing
            // fields are null.
            Metadata metadata = new Metadata(obj.is_table, obj.has_headers, rows, cols, excelType, obj.is_form, obj.unlockedRow, obj.unlockedColumn, obj.unlockedRows, obj.unlockedCols,
                obj.coedit != null ? obj.coedit.sharing_id : null, obj.coedit != null ? obj.coedit.sharing_viewserver : null, obj.exportFormula);

            PushRequest pushRequest = new PushRequest(obj.id, obj.view_server, optionalFiles, files, Configurator.config.id, usersPermission, obj.description, true,
                JsonConvert.SerializeObject(metadata), ClientType.EXCEL, obj.state);
            pushRequest.encrypted = obj.encrypted;
            // Each push gets a fresh requestId. localId lets HandleNotification find the object
            // again through getObjFromLocalId when a queued result comes back.
            pushRequest.requestId = Guid.NewGuid().ToString();
            pushRequest.localId = obj.localId;
            pushRequest.forcePush = force;
            pushRequest.isAutomatic = obj.isAutomatic;
            pushRequest.category = obj.category;

            // Replies beginning with the SSS_ERROR object are logged and handed to
            // DeserializeException; anything else is read as a PushResponse.
            string reply = IPCommunication.doGet(pushType, JsonConvert.SerializeObject(pushRequest));
            if (reply.StartsWith("{\"SSS_ERROR\""))
            {
                Logger.Error("Error in push. viewId: " + obj.id + " view_server: " + obj.view_server);
                BELLERO.Client.Common.Error.DeserializeException(reply);
            }
            PushResponse pushResponse = JsonConvert.DeserializeObject<PushResponse>(reply);
            // 403 has its own exception: UpdateAllSheet shows a message for it, and Background
            // downloads the newer version instead.
            if (pushResponse.statusCode == 403)
            {
                Logger.Error("Push refused: newer version on the server. nextSeqNumAvailable: " + pushResponse.nextSeqNumAvailable);
                throw new LanlerioExceptionPushOldVersion();
            }
            // Any status other than 200 or 403 throws with the server's message, or the generic
            // one when that is null.
            if (pushResponse.statusCode != 200)
            {
                Logger.Error("Push refused. Status code: " + pushResponse.statusCode + " message: " + pushResponse.message);
                throw new LanlerioException(pushResponse.message ?? Strings.GENERIC_NEW_ERROR);
            }
            return pushResponse;
        }

        /// <summary>
        /// Asks the server which recipients it does not know. Without public registration they
        /// cannot receive anything: the user is told and -2 returned.
        /// </summary>
        private static int CheckRecipients(string recipients)
        {
            List<string> mails = new List<string>();
            // Spaces, commas and semicolons all separate entries, and empty pieces are dropped.
            // Example: "Ann;Bob, ,Cy" gives "ann", "bob" and "cy".
            foreach (string mail in (recipients ?? "").Split(new char[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                mails.Add(mail.Trim().ToLower());
            }
            // No recipients means nothing to check, so no request is sent.
            if (mails.Count == 0)
            {
                return 0;
            }
            string reply = IPCommunication.doGet(SSSGetType.CHECK_RECIPIENTS, JsonConvert.SerializeObject(mails));
            if (reply.StartsWith("{\"SSS_ERROR\""))
            {
                BELLERO.Client.Common.Error.DeserializeException(reply);
            }
            CheckRecipientsResponse check = JsonConvert.DeserializeObject<CheckRecipientsResponse>(reply);
            // Unknown users block the share only when public registration is off; a null reply or
            // list passes as 0.
            if (check != null && check.unknownUsers != null && check.unknownUsers.Count > 0 && !check.publicRegistration)
            {
                Logger.Info("CheckRecipients(). Unknown users: " + string.Join(";", check.unknownUsers));
                using (var temp = new CustomMessageBox(Strings.VALIDATION_RECIPIENT + "\r\n" + string.Join("; ", check.unknownUsers), Strings.MSGBOX_TITLE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Warning.ToBitmap(), false))
                    temp.ShowDialog();
                return -2;
            }
            return 0;
        }

        /// <summary>
        /// Each path is deleted if it still exists. A failure is logged and the remaining paths are
        /// still tried, so cleanup never throws.
        /// </summary>
        private static void DeleteTempFiles(List<string> tempFiles)
        {
            foreach (string f in tempFiles)
            {
                try
                {
                    if (File.Exists(f))
                        File.Delete(f);
                }
                catch (Exception ex)
                {
                    Logger.Error("Exception deleting " + f, ex);
                }
            }
        }

        /// <summary>
        /// Records an event of the view on the server. A failure is only logged.
        /// </summary>
        private static void SendEvent(SSSGetType eventType, string body)
        {
            try
            {
                string reply = IPCommunication.doGet(eventType, body);
                if (reply.StartsWith("{\"SSS_ERROR\""))
                {
                    // GetMessageException extracts the SSS_ERROR text for the log, and nothing is
                    // raised.
                    Logger.Error("Error in " + eventType + ": " + BELLERO.Client.Common.Error.GetMessageException(reply).SSS_ERROR);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Exception in " + eventType, e);
            }
        }

        #endregion

        #region Background

        /// <summary>
        /// Shows icon on the task pane node of obj; the task pane runs on the UI thread.
        /// </summary>
        public static void UpdateIcon_Helper(SSSObj obj, string icon, bool expand = false, long timestamp = 0)
        {
            try
            {
                if (Addin.myUserControl == null)
                    return;
                // From another thread, the call goes through the dispatcher with icon, expand and
                // timestamp packed into one array in that order.
                if (Thread.CurrentThread == Core.dispatcher.Thread)
                    Addin.myUserControl.UpdateIcon(obj, icon, expand, timestamp);
                else
                    Core.Dispatch(UpdateIcon_Callback, obj, new object[] { icon, expand, timestamp });
            }
            catch (Exception e)
            {
                // Failures are only logged, so an icon change never breaks the sync operation that
                // asked for it.
                Logger.Error("Exception in UpdateIcon_Helper", e);
            }
        }

        /// <summary>
        /// Background job: handles the notifications Notify has sent, then sends the pending
        /// changes of the automatic published objects.
        /// </summary>
        public static void Background()
        {
            string message;
            // All waiting notifications are handled before any push. Each one has its own try, so
            // one bad message does not stop the rest.
            while ((message = IPCommunication.getFirstMessage()) != null)
            {
                try
                {
                    HandleNotification(message);
                }
                catch (Exception e)
                {
                    Logger.Error("Exception handling notification: " + message, e);
                }
            }

            List<SSSObj> objList;
            lock (SSSObj.SSSObjListLocker)
            {
                // The list is copied under the lock and the loop runs on the copy. UpdateExposure,
                // UpdateImport and HandleDeleted can then take the lock themselves.
                objList = new List<SSSObj>(SSSObj.GetObjListInternal());
            }
            foreach (SSSObj obj in objList)
            {
                // Only automatic objects that are not versioning, not errorChart and not read-only
                // are sent.
                if (!obj.isAutomatic || obj.errorChart || obj.isVersioning) continue;
                if (obj.getPermission() == ViewPermissionType.READ) continue;
                // CheckUpdate is called without touching icons; an object with nothing pending is
                // skipped.
                if (!CheckUpdate(obj, false)) continue;
                try
                {
                    // Both flags false: recorded deltas or the data alone are sent, without the
                    // template.
                    UpdateExposure(obj, false, false, null, null);
                }
                catch (LanlerioExceptionPushOldVersion)
                {
                    // As on enabling sync: the newer version is downloaded instead.
                    UpdateImport(obj, false, false, true);
                }
                catch (LanlerioMissingViewException)
                {
                    // throw_exception false keeps one deleted view from ending the loop.
                    HandleDeleted(obj, false);
                }
                catch (RejectedCallException e)
                {
                    // A refused UI read ends the whole job; the remaining objects wait for the
                    // next run.
                    throw e;
                }
                catch (Exception e)
                {
                    Logger.Error("Background(): error sending " + obj.GetLocalKey(), e);
                }
            }
        }

        /// <summary>
        /// One notification line from Notify, a ClientResponse by its type.
        /// </summary>
        private static void HandleNotification(string message)
        {
            // The message is first read as the base type only to learn its type; each case reads
            // it again as its own type.
            ClientResponse response = JsonConvert.DeserializeObject<ClientResponse>(message);
            if (response == null)
                return;
            Logger.Info("Notification: " + response.type);
            switch (response.type)
            {
                case SSSResponseType.UPDATE:
                case SSSResponseType.UPDATE_CONTENT:
                case SSSResponseType.SSSSuccess:
                    {
                        // A new version of a view: stored by Notify for subscribed views, or only
                        // announced for the others.
                        ClientUpdateResponse update = JsonConvert.DeserializeObject<ClientUpdateResponse>(message);
                        BELLERO.Client.Common.Message msg = update.message;
                        if (msg == null)
                            return;
                        // timestamp is milliseconds since 1970-01-01 UTC, shown in local time; a
                        // value of 0 or less uses the current time. Example: 86400000 is one day
                        // after that instant.
                        DateTime time = msg.timestamp > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(msg.timestamp).ToLocalTime() : DateTime.Now;
                        // GetObjects returns a copied list, so UpdateImport and HandleDeleted
                        // below can lock the object list themselves.
                        foreach (SSSObj obj in GetObjects(msg.viewId, msg.viewServer))
                        {
                            // The answer to this add-in's own push carries its own version.
                            if (msg.seqNum > 0 && msg.seqNum <= obj.sequenceNumber)
                                continue;
                            // Example: for an object at 12, a message with seqNum 12 is skipped
                            // and 13 passes; a seqNum of 0 is never skipped. lastUpdate is set
                            // even for objects the checks below leave alone.
                            obj.lastUpdate = time;
                            // Objects this user sends are not overwritten by their own view; what
                            // the user receives (a form's answers to its owner too) is.
                            if (obj.getPermission() == ViewPermissionType.RW && !obj.readOnlyMode)
                                continue;
                            // Automatic objects, or any object when the server forces a refresh,
                            // are rewritten at once; the others only get the updated icon with the
                            // message time.
                            if ((obj.isAutomatic || update.forceRefresh) && !obj.isVersioning && !obj.errorChart)
                            {
                                try
                                {
                                    // The refresh skips the template and keeps propagation, and
                                    // each object's failure is caught so the remaining objects are
                                    // still handled.
                                    UpdateImport(obj, false, false, true);
                                }
                                catch (LanlerioMissingViewException)
                                {
                                    HandleDeleted(obj, false);
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Background(): error refreshing " + obj.GetLocalKey(), e);
                                }
                            }
                            else if (Addin.myUserControl != null)
                            {
                                UpdateIcon_Helper(obj, SSSTaskPane.ICON_UPDATED, false, msg.timestamp);
                            }
                        }
                    }
                    break;
                case SSSResponseType.SSSError:
                    {
                        // The result of a queued push of one of this add-in's objects.
                        ClientPushResponse pushResponse = JsonConvert.DeserializeObject<ClientPushResponse>(message);
                        // local_id is the localId that PushObject put on the request; an object no
                        // longer in the list ends the handling.
                        SSSObj obj = SSSObj.getObjFromLocalId(pushResponse.local_id);
                        if (obj == null || pushResponse.pushResponse == null)
                            return;
                        if (pushResponse.pushResponse.statusCode == 200)
                        {
                            // Same arithmetic as after a direct push: a next free number of 10
                            // leaves the local version at 9.
                            obj.sequenceNumber = pushResponse.pushResponse.nextSeqNumAvailable - 1;
                            obj.lastUpdate = DateTime.Now;
                            if (Addin.myUserControl != null)
                                UpdateIcon_Helper(obj, SSSTaskPane.ICON_SYNCED, false);
                        }
                        else
                        {
                            Logger.Error("Push of " + obj.GetLocalKey() + " failed. Status code: " + pushResponse.pushResponse.statusCode + " message: " + pushResponse.pushResponse.message);
                            if (Addin.myUserControl != null)
                                UpdateIcon_Helper(obj, SSSTaskPane.ICON_ERROR, false);
                        }
                    }
                    break;
                case SSSResponseType.BE_SBC_SYNCED:
                    {
                        ClientSbcResponse sbc = JsonConvert.DeserializeObject<ClientSbcResponse>(message);
                        Logger.Info("Server connection: " + (sbc.message != null && sbc.message.status));
                        // The menus are refreshed on the dispatcher thread, and the callback gets
                        // no argument.
                        Core.Dispatch(HandleUpdateMenusCallback, null);
                    }
                    break;
                case SSSResponseType.DELETE_METADATA:
                    {
                        ClientDeleteMetadataResponse deleted = JsonConvert.DeserializeObject<ClientDeleteMetadataResponse>(message);
                        if (deleted.message == null)
                            return;
                        foreach (SSSObj obj in GetObjects(deleted.message.viewId, deleted.message.viewServer))
                        {
                            HandleDeleted(obj, false);
                        }
                    }
                    break;
                case SSSResponseType.DELETE_USER:
                    {
                        // A forced logout of this user.
                        ClientDeletedUserResponse deletedUser = JsonConvert.DeserializeObject<ClientDeletedUserResponse>(message);
                        // Only a message naming the logged-in user's id logs this add-in out; a
                        // null id or any other id is ignored.
                        if (deletedUser.message != null && deletedUser.message.userId != null && deletedUser.message.userId == Configurator.config.id)
                        {
                            Logger.Info("User logged out by the server");
                            Addin.login_status = false;
                            Core.Dispatch(HandleUpdateMenusCallback, null);
                        }
                    }
                    break;
                case SSSResponseType.STATUS_MESSAGE:
                    {
                        ClientMessage clientMessage = JsonConvert.DeserializeObject<ClientMessage>(message);
                        Logger.Info("Status message: " + clientMessage.message);
                        // NewlineEscape prepares the server's text for the box, which waits until
                        // the user closes it.
                        using (var temp = new CustomMessageBox(BELLERO.Client.Common.Error.NewlineEscape(clientMessage.message), Strings.MSGBOX_TITLE, MessageBoxButtons.OK, System.Drawing.SystemIcons.Information.ToBitmap(), false))
                            temp.ShowDialog();
                    }
                    break;
                default:
                    // Types with no case here are logged and dropped.
                    Logger.Info("Notification not handled: " + response.type);
                    break;
            }
        }

        /// <summary>
        /// The objects of the list that show the view id on view_server.
        /// </summary>
        private static List<SSSObj> GetObjects(string viewId, string viewServer)
        {
            List<SSSObj> ret = new List<SSSObj>();
            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj obj in SSSObj.GetObjListInternal())
                {
                    // A null viewServer matches the id on any server. Example: id "v1" with null
                    // picks every object showing v1, whatever its view_server.
                    if (obj.id == viewId && (viewServer == null || obj.view_server == viewServer))
                        ret.Add(obj);
                }
            }
            return ret;
        }

        /// <summary>
        /// Background job: performs the actions queued with Core.AddAction, oldest first.
        /// </summary>
        public static void PerformActions()
        {
            Core.ActionSSS action;
            // Actions come off the queue oldest first, each in its own try, so one failing action
            // does not stop the ones behind it.
            while ((action = Core.getFirstAction()) != null)
            {
                try
                {
                    Logger.Info("PerformActions(): " + action.type);
                    switch (action.type)
                    {
                        case SSSGetType.SUBSCRIBE:
                        case SSSGetType.UNSUBSCRIBE:
                            {
                                // The request is already serialized by whoever queued it.
                                string reply = IPCommunication.doGet(action.type, (string)action.obj);
                                // Subscription errors are only logged; the action is not queued
                                // again.
                                if (reply.StartsWith("{\"SSS_ERROR\""))
                                {
                                    Logger.Error(BELLERO.Client.Common.Error.GetMessageException(reply).ToString());
                                }
                            }
                            break;
                        case SSSGetType.GET_METADATA:
                            {
                                // The object's permissions and state as the server has them now.
                                SSSObj obj = (SSSObj)action.obj;
                                // Only the id and view server identify the view here; the reply's
                                // permissions and state are what get used.
                                ViewObj vnew = new ViewObj(obj.id, null, null, 0, obj.view_server, null, null, false, ClientType.VSTO2010, ViewState.PUBLISHED, ViewCategory.USER);
                                string reply = IPCommunication.doGet(SSSGetType.SSS_GET_VIEW_V2, JsonConvert.SerializeObject(vnew));
                                if (reply.StartsWith("{\"SSS_ERROR\""))
                                {
                                    Logger.Error("PerformActions, error retrieving view. viewId: " + obj.id + " viewServer: " + obj.view_server);
                                    // break leaves the switch without changing obj, so its
                                    // permissions and state stay as they were.
                                    break;
                                }
                                vnew = JsonConvert.DeserializeObject<ViewObj>(reply);
                                // These replace the values on the shared SSSObj from this
                                // background thread, outside any lock.
                                obj.usersPermissionObj = vnew.usersPermissionObj;
                                obj.state = vnew.state;
                            }
                            break;
                        case SSSGetType.POST_UPDATE_METADATA:
                            {
                                // A published object was unlinked: the server records it.
                                SSSObj obj = (SSSObj)action.obj;
                                // The unlink event goes through SendEvent, so a failure is only
                                // logged.
                                SendEvent(SSSGetType.EVENT_UNLINK, JsonConvert.SerializeObject(new CommonUtil.ViewBase(obj.id, obj.view_server)));
                            }
                            break;
                        default:
                            Logger.Error("PerformActions(): unsupported action " + action.type);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A failing action is logged and dropped; the loop goes on with the next one.
                    Logger.Error("Exception in PerformActions", e);
                }
            }
        }

        #endregion
    }
}
