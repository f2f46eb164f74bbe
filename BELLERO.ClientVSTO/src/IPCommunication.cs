/*
 * Talks to a local "Notify" process over two named pipes whose names are built from the current
 * Windows user name. A background thread, started the first time the class is touched, keeps
 * reconnecting to the inbound pipe. It queues each line it receives and wakes the core background
 * worker, which drains the queue through getFirstMessage. doGet sends one request per fresh
 * outbound connection, serialising the payload by request type and returning the single-line
 * reply. Addin.notify_status is shared state: the reader thread sets it on connect and clears it
 * on disconnect, and doGet refuses to send while it is false. Shutdown sets the interrupt flag and
 * then unblocks the reader thread so it can exit.
 */
using Newtonsoft.Json;
using BELLERO.Client.Common;
using static BELLERO.Client.Common.Error;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Net.Sockets;
using Microsoft.Office.Interop.Excel;

namespace BELLERO.ClientVSTO
{
    class IPCommunication
    {
        /// <summary>
        /// Inbound pipe, replaced on every reconnect attempt; Shutdown reads it to decide how to
        /// wake the reader thread.
        /// </summary>
        private static NamedPipeClientStream pipeNotify2Client = null;
        /// <summary>
        /// Reassigned by every doGet call while SSSPipeLocker is held, so it only ever refers to
        /// the most recent request's pipe.
        /// </summary>
        private static NamedPipeClientStream pipeClient2Notify = null;
        private static Thread receiveNotify = null;

        /// <summary>
        /// FIFO of raw notification lines: the reader thread appends at the end and getFirstMessage
        /// removes from the front, both under MessageQueueLocker.
        /// </summary>
        private static LinkedList<string> messageQueue = new LinkedList<string>();
        public static object MessageQueueLocker = new object();


        /// <summary>
        /// Set only by Shutdown; it stops the reconnect loop and suppresses the menu refresh when
        /// the connection drops.
        /// </summary>
        private static bool interrupt = false;

        /// <summary>
        /// Dispatched through Core.Dispatch whenever the notify or login status changes, so the
        /// ribbon menus reflect the new state.
        /// </summary>
        private static UpdateMenusDelegate HandleUpdateMenusCallback = new UpdateMenusDelegate(RibbonUI.UpdateMenus);


        /// <summary>
        /// Runs once, before the first use of any member, so the reader thread is already
        /// connecting by the time doGet or Shutdown is first called. As a background thread, it
        /// does not keep the process alive.
        /// </summary>
        static IPCommunication()
        {
            receiveNotify = new Thread(receiveNotifyMain);
            receiveNotify.IsBackground = true;
            receiveNotify.Name = "SSS.receiveNotify";
            receiveNotify.Start();
            Logger.Info("Started SSS.receiveNotify thread");
        }

        /// <summary>
        /// The outer loop reconnects after every disconnect or exception until interrupt is set;
        /// each pass connects, reads until the pipe closes, then releases the reader and pipe in
        /// finally.
        /// </summary>
        private static void receiveNotifyMain()
        {
            StreamReader reader = null;
            while (!interrupt)
            {
                try
                {
                    pipeNotify2Client = new NamedPipeClientStream(".", System.Environment.UserName + "-Notify2Client", PipeDirection.In);
                    Logger.Info("Connecting to Notify component...");
                    // Connect with no timeout blocks until a Notify server pipe with this name
                    // accepts the connection, which is why Shutdown may need to create one itself.
                    pipeNotify2Client.Connect();
                    // notify_status flips to true and the menus refresh only on the first
                    // successful connect after it was cleared.
                    if(!interrupt && !Addin.notify_status)
                    {
                        Addin.notify_status = true;
                        Core.Dispatch(HandleUpdateMenusCallback);
                    }
                    reader = new StreamReader(pipeNotify2Client);
                    while (pipeNotify2Client.IsConnected && !interrupt)
                    {
                        // ReadLine blocks until Notify sends a complete line, and the interrupt
                        // check right after it drops a line that arrives during shutdown.
                        string msg = reader.ReadLine();
                        if (interrupt)
                            break;
                        lock(MessageQueueLocker)
                        {
                            messageQueue.AddLast(msg);
                        }
                        // Each queued line signals the background worker once, so the consumer
                        // side can drain one message per signal.
                        Core.TriggerBackgroundThread();
                    }
                    Logger.Info("Disconnected from Notify or interrupt flag has been set...");
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                }
                finally
                {
                    // Runs after every connection ends, whether normally or by exception, so doGet
                    // starts refusing requests until the next connect.
                    Addin.notify_status = false;
                    if (!interrupt)
                    {
                        Core.Dispatch(HandleUpdateMenusCallback);
                    }
                    if (reader != null)
                    {
                        reader.Close();
                        reader.Dispose();
                    }
                    if (pipeNotify2Client != null)
                    {
                        pipeNotify2Client.Close();
                        pipeNotify2Client.Dispose();
                    }
                }
            }
        }

        private delegate void UpdateMenusDelegate(Workbook closingWb);

        /// <summary>
        /// Returns the oldest queued line and removes it, or null when the queue is empty.
        /// </summary>
        public static string getFirstMessage()
        {
            lock (MessageQueueLocker)
            {
                if(messageQueue.Count == 0)
                {
                    return null;
                }
                var the_message = messageQueue.First.Value;
                messageQueue.RemoveFirst();
                return the_message;
            }
        }

        public static object SSSPipeLocker = new object();
        /// <summary>
        /// Holds SSSPipeLocker for the whole exchange, so only one request is ever in flight over
        /// the pipe. It returns an error JSON without connecting when Notify is offline, and "" if
        /// anything throws.
        /// </summary>
        internal static string doGet(SSSGetType getType, string request)
        {
            string ret = "";
            StreamReader reader = null;
            StreamWriter writer = null;
            NamedPipeClientStream pipe = null;

            try
            {
                lock (SSSPipeLocker)
                {
                    if(!Addin.notify_status)
                    {
                        return JsonConvert.SerializeObject(new ErrorMessage(Strings.ERROR_NOTIFY_STATUS));
                    }
                    // A new pipe per call; the local pipe keeps this call's instance for cleanup
                    // in finally.
                    pipe = pipeClient2Notify = new NamedPipeClientStream(".", System.Environment.UserName + "-Client2Notify", PipeDirection.InOut);
                    pipeClient2Notify.Connect();
                    writer = new StreamWriter(pipeClient2Notify);
                    // Without AutoFlush, the WriteLine below could stay buffered while ReadLine
                    // waits for a reply that never comes.
                    writer.AutoFlush = true;

                    string toSend = null;
                    switch (getType)
                    {
                        case SSSGetType.login:
                        case SSSGetType.ping:
                        case SSSGetType.reset:
                        case SSSGetType.setCalculationMode:
                        case SSSGetType.calc:
                        case SSSGetType.getCalcMode:
                        case SSSGetType.getDisableCalc:
                        case SSSGetType.exportCalcMode:
                        case SSSGetType.importCalcMode:
                        case SSSGetType.selectiveImport:
                        case SSSGetType.selectiveExport:
                        case SSSGetType.enableSelective:
                        case SSSGetType.disableAllCalc:
                        case SSSGetType.getOnlineToOnlineExport:
                        case SSSGetType.GET_COEDIT:
                        case SSSGetType.PUBLISHED_VIEW_DETAIL:
                        case SSSGetType.CHECK_RECIPIENTS:
                        case SSSGetType.EVENT_CREATION:
                        case SSSGetType.EVENT_UPDATE:
                        case SSSGetType.EVENT_IMPORT:
                        case SSSGetType.EVENT_REFRESH:
                        case SSSGetType.EVENT_UNLINK:
                        case SSSGetType.VIEW_LIST:
                        case SSSGetType.VIEW_OWNED_LIST:
                        case SSSGetType.LOCK_COEDIT:
                        case SSSGetType.UNLOCK_COEDIT:
                        case SSSGetType.importPrivateKey:
                            // The request string goes inside a generic envelope together with the
                            // type.
                            toSend = JsonConvert.SerializeObject(new GenericRequest(getType, request));
                            break;
                        case SSSGetType.objectListUpdate:
                            toSend = JsonConvert.SerializeObject(new ClientObjectListUpdateRequest(getType, request));
                            break;
                        case SSSGetType.pull:
                        case SSSGetType.undo:
                            // request must be PullRequest JSON here; a parse failure throws, is
                            // logged below, and the caller receives "".
                            toSend = JsonConvert.SerializeObject(new ClientPullRequest(getType, JsonConvert.DeserializeObject<PullRequest>(request)));
                            break;

                        case SSSGetType.push:
                        case SSSGetType.lockAndExecute:
                        case SSSGetType.addWorksheet:
                        case SSSGetType.UPDATE:
                            // As with pull, the string is parsed as PushRequest JSON before being
                            // wrapped.
                            toSend = JsonConvert.SerializeObject(new ClientPushRequest(getType, JsonConvert.DeserializeObject<PushRequest>(request)));
                            break;
                        case SSSGetType.existsGetForm:
                        case SSSGetType.listGetForms:
                        case SSSGetType.getStandardExcelFunctions:
                        case SSSGetType.GET_FORM:
                        case SSSGetType.GET_VIEW:
                        case SSSGetType.GET_TSPACE_VIEW:
                            toSend = JsonConvert.SerializeObject(new ClientGetFormRequest(getType, request));
                            break;
                        case SSSGetType.getProperty:
                        case SSSGetType.computeProperty:
                        case SSSGetType.undoProperty:
                        case SSSGetType.checkPassword:
                        case SSSGetType.exportStatus:
                        case SSSGetType.exportCalcEngineDefinition:
                        case SSSGetType.stop_notification:
                        case SSSGetType.GLOBAL_FEATURES:
                        case SSSGetType.USER_FEATURES:
                        case SSSGetType.refreshLogin:
                        case SSSGetType.GET_ADDRESSBOOK:
                        case SSSGetType.GET_CONTACT_GROUPS:
                            // These types carry no payload, so request is ignored.
                            toSend = JsonConvert.SerializeObject(new ClientRequest(getType));
                            break;
                        case SSSGetType.passLogin:
                            toSend = JsonConvert.SerializeObject(new ClientLoginRequest(getType, request));
                            break;
                        case SSSGetType.recalculateAll:
                        case SSSGetType.recalculateAllOther:
                            toSend = JsonConvert.SerializeObject(new ClientRecalculateRequest(getType, request));
                            break;
                        case SSSGetType.getExportDumpFormat:
                        case SSSGetType.setExportDumpFormat:
                            toSend = JsonConvert.SerializeObject(new ClientGetStockViewRequest(getType, request));
                            break;
                        case SSSGetType.marketSubscribe:
                        case SSSGetType.marketUnsubscribe:
                            toSend = JsonConvert.SerializeObject(new ClientMarketSubscribeRequest(getType, request));
                            break;
                        case SSSGetType.addLogMessageToServer:
                            // The caller supplies the complete message, which is sent as-is.
                            toSend = request;
                            break;
                        case SSSGetType.changeMode:
                        // Queued (un)subscribe actions hold the whole serialized request.
                        case SSSGetType.SUBSCRIBE:
                        case SSSGetType.UNSUBSCRIBE:
                            // changeMode falls through to this branch too, so it is always sent
                            // verbatim.
                            toSend = request;
                            // A direct subscribe (tutorial, workbook open) sends only a ViewSubscription.
                            if (getType == SSSGetType.SUBSCRIBE && request.Contains("\"view_id\""))
                            {
                                ViewSubscription viewSubscription = JsonConvert.DeserializeObject<ViewSubscription>(request);
                                toSend = JsonConvert.SerializeObject(new ClientSubscribeRequest(getType, viewSubscription.view_id, viewSubscription.view_server, ObjType.VIEW));
                            }
                            break;
                        case SSSGetType.logoff:
                            toSend = JsonConvert.SerializeObject(new ClientRequest(getType));
                            break;
                        case SSSGetType.getVersionInfo:
                        case SSSGetType.getRemoteVersionInfo:
                            toSend = JsonConvert.SerializeObject(new ClientVersionInfoRequest(getType, request));
                            break;
                        // The solve types leave toSend null, and WriteLine(null) sends just a line
                        // terminator.
                        case SSSGetType.solveOPF:
                            break;
                        case SSSGetType.solveOSPF:
                            break;
                        case SSSGetType.solve:
                            break;
                    }
                    writer.WriteLine(toSend);

                    reader = new StreamReader(pipeClient2Notify);

                    // The reply is exactly one line, and ReadLine blocks until Notify answers.
                    ret = reader.ReadLine();

                    // login_status is only ever set to true here; any reply other than the
                    // unauthorized error counts as success, and the menus refresh either way.
                    if (getType == SSSGetType.passLogin)
                    {
                        if (!ret.Equals(JsonConvert.SerializeObject(new ErrorMessage(Strings.UNAUTH_COMM_ERROR))))
                        {//server authenticated msg
                            Addin.login_status = true;
                        }
                        Core.Dispatch(HandleUpdateMenusCallback);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the caller sees ret as it stood when the
                // exception occurred, usually "".
                Logger.Error(ex.Message, ex);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                    writer.Dispose();
                }
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                // This call's own pipe: the field may already hold another thread's request.
                if (pipe != null)
                {
                    pipe.Close();
                    pipe.Dispose();
                }
            }
            return ret;
        }

#pragma warning disable CS0618 // Type or member is obsolete
        /// <summary>
        /// Shutdown sets interrupt first, so that once the reader thread is woken it leaves its
        /// loop instead of reconnecting.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                if (receiveNotify != null)
                {
                    Logger.Info("Shutting down receiveNotify thread...");
                    interrupt = true;
                    if (pipeNotify2Client != null)
                    {
                        if (pipeNotify2Client.IsConnected)
                        {
                            // While connected, stop_notification asks Notify to end the session,
                            // which lets the reader thread's blocking ReadLine return.
                            string msg = doGet(SSSGetType.stop_notification, "");
                            // Error replies start with the SSS_ERROR key and are handed to
                            // DeserializeException; any exception this produces is logged by the
                            // catch below.
                            if (msg.StartsWith("{\"SSS_ERROR\""))
                            {
                                DeserializeException(msg);
                            }
                        }
                        else
                        {
                            // When not connected, the reader thread is stuck in Connect; serving a
                            // pipe with the same name lets that Connect succeed, after which the
                            // thread sees interrupt and exits.
                            NamedPipeServerStream dummy = new NamedPipeServerStream(Environment.UserName + "-Notify2Client", PipeDirection.InOut);
                            try
                            {
                                //block until notify connects
                                dummy.WaitForConnection();
                            }
                            catch
                            {
                                //can not connect to a Named pipe that does not exist. want to silence the exception from now on...
                            }
                            dummy.Close();
                            dummy.Dispose();
                        }
                    }
                    // Join has no timeout, so Shutdown returns only after the reader thread has
                    // finished.
                    receiveNotify.Join();
                    Logger.Info("Shutting receiveNotify Thread done");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in IPCommunication Shutdown", ex);
            }
        }
#pragma warning restore CS0618 // Type or member is obsolete
    }
}
