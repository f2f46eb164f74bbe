using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using BELLERO.Client.Common;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace ClientPowerPoint
{
    /// <summary>
    /// The add-in's jobs on slides: an imported view is shown on its slide as a table shape named
    /// after the slide and the object (slide name, "_", localId), and is drawn again from the
    /// pulled data when a new version arrives. The background thread's jobs (notifications from
    /// Notify, queued actions) are here too.
    /// </summary>
    public static class Functions
    {
        /// <summary>
        /// Sizes used to fit a table to its text: the width of one character and the height of one
        /// line of the default table font, and the cell margins around them, in points.
        /// </summary>
        private const float CHAR_WIDTH = 7f;
        private const float LINE_HEIGHT = 14f;
        private const float CELL_MARGIN = 10f;

        private delegate void Repaste_Delegate(SSSObj obj, PullResponse pr);
        private delegate void UpdateIcon_Delegate(SSSObj obj, string icon, bool expand, long timestamp);

        private static Repaste_Delegate Repaste_Callback = new Repaste_Delegate(RepasteObjInSlide);

        #region Data on slides

        /// <summary>
        /// Reads a view data file as Notify stores it (0x1f between cells, 0x1e between rows) into
        /// a 1-based matrix of strings; an empty file gives one row holding one empty cell.
        /// </summary>
        public static object[,] ReadData(string fileName)
        {
            string data = File.ReadAllText(fileName, Encoding.UTF8);
            string[] rows = data.Split('\x1e');
            int cols = rows[0].Split('\x1f').Length;
            object[,] values = (object[,])Array.CreateInstance(typeof(object), new int[] { rows.Length, cols }, new int[] { 1, 1 });
            for (int r = 0; r < rows.Length; r++)
            {
                string[] cells = rows[r].Split('\x1f');
                for (int c = 0; c < cells.Length && c < cols; c++)
                {
                    values[r + 1, c + 1] = cells[c];
                }
            }
            return values;
        }

        /// <summary>
        /// Puts the pulled data of obj on its slide (obj.ws) as a table, in the colour picked in
        /// the import dialog and fitted to its text when asked, and returns the shape's name. With
        /// no data file nothing is pasted and null is returned.
        /// </summary>
        public static string pasteObjinSlide(PullResponse pr, SSSObj obj)
        {
            if (pr == null || string.IsNullOrEmpty(pr.fileName))
            {
                Logger.Error("pasteObjinSlide(). No data for viewId: " + obj.id);
                return null;
            }
            object[,] data = ReadData(pr.fileName);
            int rows = data.GetLength(0);
            int cols = data.GetLength(1);

            PowerPoint.Slide slide = obj.ws;
            PowerPoint.Shape shape = slide.Shapes.AddTable(rows, cols);
            PowerPoint.Table table = shape.Table;
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    PowerPoint.Shape cell = table.Cell(r, c).Shape;
                    cell.TextFrame.TextRange.Text = data[r, c] == null ? "" : data[r, c].ToString();
                    if (obj.isSelectedColor)
                    {
                        cell.Fill.ForeColor.RGB = ColorTranslator.ToOle(obj.selectedColor);
                    }
                }
            }

            if (obj.colsAutoFit)
            {
                for (int c = 1; c <= cols; c++)
                {
                    int longest = 1;
                    for (int r = 1; r <= rows; r++)
                    {
                        foreach (string line in table.Cell(r, c).Shape.TextFrame.TextRange.Text.Split('\n'))
                        {
                            longest = Math.Max(longest, line.Length);
                        }
                    }
                    table.Columns[c].Width = longest * CHAR_WIDTH + CELL_MARGIN;
                }
            }
            if (obj.rowsAutoFit)
            {
                for (int r = 1; r <= rows; r++)
                {
                    int lines = 1;
                    for (int c = 1; c <= cols; c++)
                    {
                        lines = Math.Max(lines, table.Cell(r, c).Shape.TextFrame.TextRange.Text.Split('\n').Length);
                    }
                    table.Rows[r].Height = lines * LINE_HEIGHT + CELL_MARGIN;
                }
            }

            shape.Name = slide.Name + "_" + obj.localId;
            Logger.Info("pasteObjinSlide(). " + shape.Name + " " + rows + "x" + cols);
            return shape.Name;
        }

        /// <summary>
        /// Draws obj again from a newer pulled version, in the place of its shape, and keeps the
        /// new version in its slide tag. An object whose shape is gone is left alone (the open
        /// handler unsubscribes it). Runs on the UI thread.
        /// </summary>
        private static void RepasteObjInSlide(SSSObj obj, PullResponse pr)
        {
            try
            {
                PowerPoint.Shape old = null;
                foreach (PowerPoint.Shape shape in obj.ws.Shapes)
                {
                    if (shape.Name == obj.namePPT)
                    {
                        old = shape;
                    }
                }
                if (old == null)
                {
                    Logger.Warn("RepasteObjInSlide(). Shape not found: " + obj.namePPT);
                    return;
                }
                float left = old.Left;
                float top = old.Top;
                old.Delete();

                string nameOnSlide = pasteObjinSlide(pr, obj);
                if (nameOnSlide == null)
                {
                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_ERROR, false, 0);
                    return;
                }
                PowerPoint.Shape pasted = obj.ws.Shapes[nameOnSlide];
                pasted.Left = left;
                pasted.Top = top;

                obj.namePPT = nameOnSlide;
                obj.sequenceNumber = pr.seqNum;
                obj.lastRefresh = DateTime.Now;
                obj.updated = true;
                lock (SSSObj.SSSObjListLocker)
                {
                    SSSObj.SaveSSSObjListInternal(obj);
                }
                UpdateIcon_Helper(obj, SSSTaskPane.ICON_SYNCED, false, 0);
            }
            catch (Exception e)
            {
                Logger.Error("Exception in RepasteObjInSlide " + obj.GetLocalKey(), e);
                UpdateIcon_Helper(obj, SSSTaskPane.ICON_ERROR, false, 0);
            }
        }

        /// <summary>
        /// Background job: pulls the last version of obj and draws it on its slide on the UI
        /// thread.
        /// </summary>
        private static void RefreshObject(SSSObj obj)
        {
            obj.sharingObj = null;
            PullResponse pr = API.pull(obj);
            Core.Dispatch(Repaste_Callback, obj, pr);
        }

        /// <summary>
        /// Draws every object of the presentation again from the last version of its view (the
        /// ribbon's synchronize job, on the UI thread).
        /// </summary>
        public static void RefreshPresentation(PowerPoint.Presentation pres)
        {
            List<SSSObj> objList;
            lock (SSSObj.SSSObjListLocker)
            {
                objList = SSSObj.GetWbObjListInternal(pres);
            }
            foreach (SSSObj obj in objList)
            {
                try
                {
                    obj.sharingObj = null;
                    RepasteObjInSlide(obj, API.pull(obj));
                }
                catch (Exception e)
                {
                    Logger.Error("RefreshPresentation(): error refreshing " + obj.GetLocalKey(), e);
                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_ERROR, false, 0);
                }
            }
        }

        #endregion

        #region Background

        /// <summary>
        /// Shows icon on the task pane node of obj; the task pane runs on the UI thread.
        /// </summary>
        public static void UpdateIcon_Helper(SSSObj obj, string icon, bool expand, long timestamp)
        {
            try
            {
                if (ThisAddIn.myUserControl == null)
                    return;
                if (Thread.CurrentThread == Core.dispatcher.Thread)
                    ThisAddIn.myUserControl.UpdateIcon(obj, icon, expand, timestamp);
                else
                    Core.Dispatch(new UpdateIcon_Delegate(ThisAddIn.myUserControl.UpdateIcon), obj, new object[] { icon, expand, timestamp });
            }
            catch (Exception e)
            {
                Logger.Error("Exception in UpdateIcon_Helper", e);
            }
        }

        /// <summary>
        /// Background job: handles the notifications Notify has sent, then the queued actions.
        /// </summary>
        public static void Background()
        {
            string message;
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

            PerformActions();
        }

        /// <summary>
        /// One notification line from Notify, a ClientResponse by its type.
        /// </summary>
        private static void HandleNotification(string message)
        {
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
                        // A new version of a view: automatic objects are drawn again, the others
                        // show that it waits on the server.
                        ClientUpdateResponse update = JsonConvert.DeserializeObject<ClientUpdateResponse>(message);
                        BELLERO.Client.Common.Message msg = update.message;
                        if (msg == null)
                            return;
                        DateTime time = msg.timestamp > 0 ? new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(msg.timestamp).ToLocalTime() : DateTime.Now;
                        foreach (SSSObj obj in GetObjects(msg.viewId, msg.viewServer))
                        {
                            // The version this object already shows (as the subscribe announces it).
                            if (msg.seqNum > 0 && msg.seqNum <= obj.sequenceNumber)
                                continue;
                            obj.lastUpdate = time;
                            if (obj.isAutomatic || update.forceRefresh)
                            {
                                try
                                {
                                    RefreshObject(obj);
                                }
                                catch (Exception e)
                                {
                                    Logger.Error("Background(): error refreshing " + obj.GetLocalKey(), e);
                                    UpdateIcon_Helper(obj, SSSTaskPane.ICON_ERROR, false, 0);
                                }
                            }
                            else
                            {
                                obj.updated = false;
                                UpdateIcon_Helper(obj, SSSTaskPane.ICON_UPDATED, false, msg.timestamp);
                            }
                        }
                    }
                    break;
                case SSSResponseType.DELETE_METADATA:
                    {
                        // The view is gone from the server: its objects can no longer be refreshed.
                        ClientDeleteMetadataResponse deleted = JsonConvert.DeserializeObject<ClientDeleteMetadataResponse>(message);
                        if (deleted.message == null)
                            return;
                        foreach (SSSObj obj in GetObjects(deleted.message.viewId, deleted.message.viewServer))
                        {
                            Logger.Info("View deleted: " + obj.GetLocalKey());
                            UpdateIcon_Helper(obj, SSSTaskPane.ICON_ERROR, false, 0);
                        }
                    }
                    break;
                case SSSResponseType.DELETE_USER:
                    {
                        // A forced logout of this user.
                        ClientDeletedUserResponse deletedUser = JsonConvert.DeserializeObject<ClientDeletedUserResponse>(message);
                        if (deletedUser.message != null && deletedUser.message.userId != null && deletedUser.message.userId == Configurator.config.id)
                        {
                            Logger.Info("User logged out by the server");
                            ThisAddIn.login_status = false;
                            ThisAddIn.InvalidateRibbon();
                        }
                    }
                    break;
                default:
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
                    if (obj.id == viewId && (viewServer == null || obj.view_server == viewServer))
                        ret.Add(obj);
                }
            }
            return ret;
        }

        /// <summary>
        /// Background job: performs the actions queued with Core.AddAction, oldest first. The
        /// (un)subscribe actions hold their whole serialized request; an imported object's
        /// subscription (SUBSCRIBE_RANGE) is Notify's subscribe request; GET_RANGE reports the
        /// import of its object.
        /// </summary>
        public static void PerformActions()
        {
            Core.ActionSSS action;
            while ((action = Core.getFirstAction()) != null)
            {
                try
                {
                    Logger.Info("PerformActions(): " + action.type);
                    string reply = null;
                    switch (action.type)
                    {
                        case SSSGetType.SUBSCRIBE_RANGE:
                            {
                                ClientSubscribeRequest request = JsonConvert.DeserializeObject<ClientSubscribeRequest>((string)action.obj);
                                reply = IPCommunication.doGet(SSSGetType.resubscribeSheet, JsonConvert.SerializeObject(
                                    new ClientSubscribeRequest(SSSGetType.resubscribeSheet, request.id, request.view_server, request.objType, request.sharingObj)));
                            }
                            break;
                        case SSSGetType.resubscribeSheet:
                        case SSSGetType.unsubscribeSheet:
                            reply = IPCommunication.doGet(action.type, (string)action.obj);
                            break;
                        case SSSGetType.GET_RANGE:
                            API.eventImport((SSSObj)action.obj);
                            break;
                        default:
                            Logger.Error("PerformActions(): unsupported action " + action.type);
                            break;
                    }
                    if (reply != null && reply.StartsWith("{\"SSS_ERROR\""))
                    {
                        Logger.Error(BELLERO.Client.Common.Error.GetMessageException(reply).ToString());
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Exception in PerformActions", e);
                }
            }
        }

        #endregion
    }
}
