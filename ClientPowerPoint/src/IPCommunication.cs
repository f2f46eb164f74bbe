/*
 * Links the PowerPoint add-in to a local notify component over two named pipes, each named from
 * the current user name. The static constructor starts a background thread that connects to the
 * "-Notify2PPT" pipe. It reads one notification per line into a shared queue, wakes
 * Core.TriggerBackgroundThread, and reconnects in a loop until interrupt is set. getFirstMessage
 * drains that queue one entry at a time. doGet opens a fresh "-PPT2Notify" pipe per call, writes
 * one JSON line built from the request type and reads one reply line, with SSSPipeLocker letting
 * one call through at a time. Shutdown sets interrupt, unblocks the receive thread and joins it.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using System.Collections.Generic;
using BELLERO.Client.Common;

namespace ClientPowerPoint
{
    // From notification component: notify about new events in the SSS
    class IPCommunication
    {
        /// <summary>
        /// Replaced by the receive thread on every reconnect; Shutdown reads it to choose how to
        /// unblock that thread.
        /// </summary>
        private static NamedPipeClientStream pipeNotify2PPT = null;
        /// <summary>
        /// Holds the stream of the most recent doGet call; each call closes its own stream through
        /// a local copy instead.
        /// </summary>
        private static NamedPipeClientStream pipePPT2Notify = null;

        private static Thread receiveNotify = null;

        /// <summary>
        /// Notifications in arrival order, oldest first; touched only under MessageQueueLocker,
        /// which is public so other code can take the same lock.
        /// </summary>
        private static LinkedList<string> messageQueue = new LinkedList<string>();
        public static Object MessageQueueLocker = new Object();

        /// <summary>
        /// Set once by Shutdown; the receive loop checks it after connecting, after each read and
        /// before starting another connection pass.
        /// </summary>
        private static bool interrupt = false;
        /// <summary>
        /// Held for the whole connect, write and read of doGet, so requests from different threads
        /// never share or interleave on the outbound pipe.
        /// </summary>
        public static Object SSSPipeLocker = new Object();

        /// <summary>
        /// Runs on first use of any member, so even a call to getFirstMessage starts the receive
        /// thread; IsBackground lets the process exit if Shutdown never joins it.
        /// </summary>
        static IPCommunication()
        {
            receiveNotify = new Thread(new ThreadStart(ReceiveNotifyMain));
            receiveNotify.IsBackground = true;
            receiveNotify.Name = "SSS.receiveNotifyPPT";
            receiveNotify.Start();
            Logger.Info("Started SSS.receiveNotifyPPT thread");
        }

        /// <summary>
        /// Each pass of the outer loop builds a new client stream, because a closed or disposed
        /// stream cannot connect again; any exception ends only the current pass.
        /// </summary>
        private static void ReceiveNotifyMain()
        {
            StreamReader reader = null;

            while (!interrupt)
            {
                try
                {
                    pipeNotify2PPT = new NamedPipeClientStream(
                        ".",
                        Environment.UserName + "-Notify2PPT",
                        PipeDirection.In
                    );

                    Logger.Info("Connecting to Notify component...");

                    // Connect without a timeout blocks until a server end with this name exists;
                    // Shutdown relies on this by creating that server end itself when the pipe is
                    // not connected.
                    pipeNotify2PPT.Connect();

                    // Status is raised only when not shutting down; the finally block lowers it
                    // again on every way out of the pass.
                    if (!interrupt && !ThisAddIn.notify_status)
                    {
                        ThisAddIn.notify_status = true;
                    }

                    reader = new StreamReader(pipeNotify2PPT);

                    while (pipeNotify2PPT.IsConnected && !interrupt)
                    {
                        // ReadLine blocks until a full line arrives; during shutdown the connected
                        // branch of Shutdown sends CLOSE_CONNECTION so this read returns and
                        // interrupt is seen right after.
                        string notification = reader.ReadLine();

                        if (interrupt)
                        {
                            break;
                        }

                        // Same lock as getFirstMessage, so an append and a removal never run on
                        // the LinkedList at once.
                        lock (MessageQueueLocker)
                        {
                            messageQueue.AddLast(notification);
                        }

                        // The signal comes after the message is already in the queue, so a
                        // consumer woken by it can find the message.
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
                    // Runs after exceptions too, so the status stays false while the loop is
                    // waiting to reconnect.
                    ThisAddIn.notify_status = false;

                    if (reader != null)
                    {
                        reader.Close();
                        reader.Dispose();
                    }

                    if (pipeNotify2PPT != null)
                    {
                        pipeNotify2PPT.Close();
                        pipeNotify2PPT.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Removes and returns the oldest notification, or null when the queue is empty; after
        /// lines "a" then "b" arrive, three calls return "a", "b", null.
        /// </summary>
        public static string getFirstMessage()
        {
            lock (MessageQueueLocker)
            {
                if (messageQueue.Count == 0)
                {
                    return null;
                }
                else
                {
                    string message = messageQueue.First.Value;

                    messageQueue.RemoveFirst();

                    return message;
                }
            }
        }

        /// <summary>
        /// One request per connection: connect, send one JSON line, read one reply line, close.
        /// Exceptions are logged and not rethrown, so a failure before the reply is read yields the
        /// empty string.
        /// </summary>
        internal static String doGet(BELLERO.Client.Common.SSSGetType getType, string request)
        {
            String response = "";
            StreamReader reader = null;
            StreamWriter writer = null;
            NamedPipeClientStream pipe = null;

            try
            {
                lock (SSSPipeLocker)
                {
                    // Every call creates a new client stream, stored both in the local used by the
                    // finally block and in the shared field.
                    pipe = pipePPT2Notify = new NamedPipeClientStream(".",
                                                            Environment.UserName + "-PPT2Notify",
                                                            PipeDirection.InOut);

                    pipePPT2Notify.Connect();

                    writer = new StreamWriter(pipePPT2Notify);
                    // AutoFlush pushes the request line onto the pipe at WriteLine, before this
                    // side starts waiting on ReadLine; otherwise the request could stay buffered
                    // while both ends wait.
                    writer.AutoFlush = true;

                    string jsonRequest = null;
                    // Picks the request wrapper by type. Types mapped to ClientRequest ignore
                    // request. The passthrough types send request unchanged, so the caller
                    // supplies the full JSON. PULL and PUSH types parse request as JSON first, so
                    // bad input throws inside the try and the call returns "". A type not listed
                    // leaves jsonRequest null, and WriteLine(null) then sends only a line
                    // terminator.
                    switch (getType)
                    {
                        case SSSGetType.GET_SINGLE_RANGE_RUN:
                        case SSSGetType.SINGLE_RUN_STOP:
                        case SSSGetType.REGISTER_PRESENTATION:
                        case SSSGetType.UNREGISTER_PRESENTATION:
                        case SSSGetType.FORCE_UPDATE:
                        case SSSGetType.PERMISSIONS:
                        case SSSGetType.LOGOUT:
                        case SSSGetType.REGISTER_DASHBOARD:
                        case SSSGetType.UNREGISTER_DASHBOARD:
                        case SSSGetType.STOCKPEERS:
                        case SSSGetType.UNSUBSCRIBE_STOCK_MARKET:
                        case SSSGetType.GETALLWORKBOOKS:
                        case SSSGetType.GETALLFUNCTIONSANDSCHEMAS:
                        case SSSGetType.RECALCULATE_WORKBOOKS:
                        case SSSGetType.ACTIVATED_SPREADSHEET:
                        case SSSGetType.UPDATE_SERVERS_LIST:
                        case SSSGetType.PULL_PRESENTATION:
                            jsonRequest = JsonConvert.SerializeObject(new GenericRequest(getType, request));
                            break;
                        case SSSGetType.VIEW_LIST:
                        case SSSGetType.EVENT_IMPORT:
                            jsonRequest = JsonConvert.SerializeObject(new GenericRequest(getType, request));
                            break;
                        case SSSGetType.REQUEST_UPDATE:
                            jsonRequest = JsonConvert.SerializeObject(new ClientObjectListUpdateRequest(getType, request));
                            break;
                        case SSSGetType.PULL:
                        case SSSGetType.PULL_MAIN:
                            jsonRequest = JsonConvert.SerializeObject(new ClientPullRequest(getType, JsonConvert.DeserializeObject<PullRequest>(request)));
                            break;
                        case SSSGetType.PUSH:
                        case SSSGetType.PUSH_MAIN:
                        case SSSGetType.UPDATE_NODE:
                            jsonRequest = JsonConvert.SerializeObject(new ClientPushRequest(getType, JsonConvert.DeserializeObject<PushRequest>(request)));
                            break;
                        case SSSGetType.UsrPermUpdate:
                        case SSSGetType.GET_FUNCTION_INFO:
                        case SSSGetType.GET_SERVER_INFO:
                        case SSSGetType.GET_VALIDATION_SCHEMA_INFO:
                            jsonRequest = JsonConvert.SerializeObject(new ClientGetFormRequest(getType, request));
                            break;
                        case SSSGetType.GET_DOCUMENTS_LIST:
                        case SSSGetType.GET_FUNCTIONS_LIST:
                        case SSSGetType.GET_SCHEMAS_LIST:
                        case SSSGetType.GET_PERMISSIONS_LIST:
                        case SSSGetType.GET_SERVERS_LIST:
                        case SSSGetType.CLOSE_CONNECTION:
                        case SSSGetType.getAddressBook:
                        case SSSGetType.getContactGroups:
                            jsonRequest = JsonConvert.SerializeObject(new ClientRequest(getType));
                            break;
                        case SSSGetType.LOGIN:
                            jsonRequest = JsonConvert.SerializeObject(new ClientLoginRequest(getType, request));
                            break;
                        case SSSGetType.GET_GUID:
                            jsonRequest = JsonConvert.SerializeObject(new ClientRecalculateRequest(getType, request));
                            break;
                        case SSSGetType.ADDWORKBOOK:
                        case SSSGetType.REMOVEWORKBOOK:
                            jsonRequest = JsonConvert.SerializeObject(new ClientGetStockViewRequest(getType, request));
                            break;
                        case SSSGetType.SUBSCRIBE_STOCK_MARKET:
                        case SSSGetType.RESTART_STOCK_MARKET:
                            jsonRequest = JsonConvert.SerializeObject(new ClientMarketSubscribeRequest(getType, request));
                            break;
                        case SSSGetType.resubscribeSheet:
                        case SSSGetType.unsubscribeSheet:
                        case SSSGetType.addLogMessageToServer:
                        case SSSGetType.PUBLISH_WORKBOOK:
                            jsonRequest = request;
                            break;
                        case SSSGetType.SET_WORKBOOK_PROPERTIES:
                            jsonRequest = request;
                            break;
                        case SSSGetType.PING_VISUALISERS:
                            jsonRequest = JsonConvert.SerializeObject(new ClientRequest(getType));
                            break;
                        case SSSGetType.GET_CACHE_STATUS:
                        case SSSGetType.EXPORT_CACHED_VALUES:
                            jsonRequest = JsonConvert.SerializeObject(new ClientVersionInfoRequest(getType, request));
                            break;
                    }

                    writer.WriteLine(jsonRequest);

                    reader = new StreamReader(pipePPT2Notify);

                    response = reader.ReadLine();

                    // Login counts as successful when the reply differs from the serialized
                    // UNAUTH_COMM_ERROR message; the check is an exact string comparison, so any
                    // other reply text sets login_status.
                    if ((getType == SSSGetType.LOGIN) && (!response.Equals(JsonConvert.SerializeObject(new Error.ErrorMessage(BELLERO.Client.Common.Strings.UNAUTH_COMM_ERROR)))))
                    {
                        ThisAddIn.login_status = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message, e);
            }
            finally
            {
                // Disposing a StreamWriter or StreamReader also closes the pipe beneath it by
                // default; the explicit pipe close below covers a failure before either was
                // created.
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

            return response;
        }

        /// <summary>
        /// interrupt is set before the receive thread is unblocked, so that thread leaves its loop
        /// instead of starting a new connection pass.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                if (receiveNotify != null)
                {
                    Logger.Info("Shutting down receiveNotify thread...");

                    interrupt = true;

                    if (pipeNotify2PPT != null)
                    {
                        if (pipeNotify2PPT.IsConnected)
                        {
                            // Send a kill signal to notifyComponent to shutdown running pipe thread
                            String resCode = doGet(SSSGetType.CLOSE_CONNECTION, "");
                            // A reply starting with the SSS_ERROR key is passed to
                            // Error.DeserializeException; anything thrown there is caught below
                            // and logged.
                            if (resCode.StartsWith("{\"SSS_ERROR\""))
                            {
                                BELLERO.Client.Common.Error.DeserializeException(resCode);
                            }
                        }
                        else
                        {
                            // Create a pipe and send a kill signal to notifyComponent
                            NamedPipeServerStream pipeClientStream = new NamedPipeServerStream(Environment.UserName + "-Notify2PPT", PipeDirection.InOut);
                            // The receive thread is blocked in Connect on this same name, so this
                            // server end lets it connect, see interrupt and exit its loop;
                            // WaitForConnection returns once that connection is made, and errors
                            // while waiting are ignored so shutdown carries on.
                            try
                            {
                                pipeClientStream.WaitForConnection();
                            }
                            catch { }
                            pipeClientStream.Close();
                            pipeClientStream.Dispose();
                        }
                    }

                    // Wait thread to exit
                    receiveNotify.Join();

                    Logger.Info("Shutting receiveNotify Thread done");
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so Shutdown returns normally even if
                // signalling or joining failed.
                Logger.Error("Exception in IPCommunication Shutdown", e);
            }
        }
    }
}
