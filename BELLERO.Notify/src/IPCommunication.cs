/*
 * Runs the local named-pipe channels between this process and two kinds of callers, a client and a
 * PowerPoint side, with one outbound and one inbound pipe each, all named after the current
 * Windows user. The static constructor creates the four pipes and then starts one thread per pipe.
 * The two send threads drain their own message queue, which AddNotificationMessage fills and
 * signals through a Monitor. The two receive threads take one JSON request per connection,
 * dispatch on its type to API, FileUtil and related helpers, write one reply line and disconnect.
 * Shutdown raises the shared interrupt flag, wakes every blocked thread and joins it.
 */
using log4net;
using Newtonsoft.Json;
using BELLERO.Client.Common;
using static BELLERO.Client.Common.Error;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace BELLERO.Notify
{
    /// <summary>
    /// Holds all state in static members, so there is one set of pipes and threads per process,
    /// created on the first access to any member of the class.
    /// </summary>
    public class IPCommunication
    {
        /// <summary>
        /// Shared logger used by all four worker threads and by Shutdown.
        /// </summary>
        private static ILog log = Logger.getLogger();

        /// <summary>
        /// Outbound pipes are created with PipeDirection.Out because Notify only writes to them.
        /// The inbound pipes use InOut because each request is read and its reply written on the
        /// same connection.
        /// </summary>
        private static NamedPipeServerStream pipeNotify2Client = null;
        private static NamedPipeServerStream pipeClient2Notify = null;
        private static NamedPipeServerStream pipePPT2Notify = null;
        private static NamedPipeServerStream pipeNotify2PPT = null;
        
        /// <summary>
        /// Each thread owns exactly one pipe. Shutdown later joins each of them by these
        /// references.
        /// </summary>
        private static Thread sendNotify = null;
        private static Thread receiveNotify = null;
        private static Thread receivePPTNotify = null;
        private static Thread sendPPTNotify = null;

        /// <summary>
        /// Pending push messages for the client, one JSON line each. Every access is made under
        /// MessageQueueLocker, and SendNotifyMain waits and pulses on that same object. Messages
        /// stay queued while no client is connected and are sent after the next connection, oldest
        /// first.
        /// </summary>
        public static LinkedList<string> messageQueue = new LinkedList<string>();
        public static Object MessageQueueLocker = new Object();

        /// <summary>
        /// Same role as messageQueue, but for the PowerPoint side. It is guarded by
        /// MessageQueueLockerPPT and drained by sendPPTNotifyMain.
        /// </summary>
        public static LinkedList<string> messageQueuePPT = new LinkedList<string>();
        public static Object MessageQueueLockerPPT = new Object();

        /// <summary>
        /// Set once by Shutdown and read by every worker loop. Once it is true, each loop exits at
        /// its next check, then closes and disposes its pipe.
        /// </summary>
        static bool interrupt = false;
        /// <summary>
        /// True whenever no client is attached to the outbound client pipe. The CLIENT_DISCONNECT
        /// request also sets it, so that SendNotifyMain drops the current connection after its next
        /// pass.
        /// </summary>
        public static bool ClientDisconnect = true;
        /// <summary>
        /// Counterpart of ClientDisconnect for the outbound PowerPoint pipe, read by
        /// sendPPTNotifyMain.
        /// </summary>
        public static bool ClientPPTDisconnect = true;

        /// <summary>
        /// Creates all four pipes before starting any thread, so the thread bodies always find
        /// their pipe already assigned. If a pipe cannot be created, for example because another
        /// process already holds that name, the exception escapes the type initializer and the
        /// class cannot be used.
        /// </summary>
        static IPCommunication()
        {
            // Names are built as "<user>-<direction>". Each Windows user therefore gets a separate
            // set, and the client side must connect using the same names.
            pipeNotify2Client = CreateUserPipe(Environment.UserName + "-Notify2Client", PipeDirection.Out);
            pipeClient2Notify = CreateUserPipe(Environment.UserName + "-Client2Notify", PipeDirection.InOut);
            pipeNotify2PPT = CreateUserPipe(Environment.UserName + "-Notify2PPT", PipeDirection.Out);
            pipePPT2Notify = CreateUserPipe(Environment.UserName + "-PPT2Notify", PipeDirection.InOut);

            // Threads start in the order receive, send, receive, send. Each one blocks right away
            // in WaitForConnection until a peer connects.
            receiveNotify = new Thread(ReceiveNotifyMain);
            receiveNotify.Name = "SSS.receiveNotify";
            receiveNotify.Start();
            log.Info("Started SSS.receiveNotify thread");
            sendNotify = new Thread(SendNotifyMain);
            sendNotify.Name = "SSS.sendNotify";
            sendNotify.Start();
            log.Info("Started SSS.sendNotify thread");

            receivePPTNotify = new Thread(ReceivePPTNotifyMain);
            receivePPTNotify.Name = "SSS.receivePPTNotify";
            receivePPTNotify.Start();
            log.Info("Started SSS.receivePPTNotify thread");
            sendPPTNotify = new Thread(sendPPTNotifyMain);
            sendPPTNotify.Name = "SSS.sendPPTNotify";
            sendPPTNotify.Start();
            log.Info("Started SSS.sendPPTNotify thread");
        }

        // pipes are restricted to the current user on the local machine; where PipeSecurity is not
        // implemented (Mono) the pipe is created without it
        private static NamedPipeServerStream CreateUserPipe(string name, PipeDirection direction)
        {
            try
            {
                PipeSecurity security = new PipeSecurity();
                // Grants the current user full control of the pipe.
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
                // Adds an explicit deny for the well-known Network SID, so connections made over
                // the network are refused even if another rule would allow them.
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
                // Allows one server instance per name, so each pipe serves a single peer at a
                // time. While a peer is attached, any further client connect waits or times out.
                return new NamedPipeServerStream(name, direction, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
            }
            catch (NotImplementedException)
            {
                // Fallback without an ACL. It keeps the same direction, instance count and byte
                // mode as the secured path.
                return new NamedPipeServerStream(name, direction, 1, PipeTransmissionMode.Byte, PipeOptions.None);
            }
        }



        /// <summary>
        /// Send loop for the client push channel. It waits for a client, then repeatedly waits on
        /// MessageQueueLocker until a message arrives or a disconnect or shutdown is signalled.
        /// Each message is written as one line. When the connection ends, the loop returns to
        /// WaitForConnection.
        /// </summary>
        private static void SendNotifyMain()
        {
            StreamWriter write = null;
            while (!interrupt)
            {
                try
                {
                    log.Info("Waiting for client connection...");
                    // Marked as disconnected before blocking, so that requests handled by other
                    // threads see the true state while no client is attached.
                    ClientDisconnect = true;
                    // Blocks until a client connects. During Shutdown, a throwaway client
                    // connection is what makes this call return.
                    pipeNotify2Client.WaitForConnection();
                    ClientDisconnect = false;
                    log.Info("Client connected.");
                    // The writer is not disposed, because disposing a StreamWriter also closes the
                    // pipe stream that is reused for the next connection. AutoFlush sends each
                    // line immediately instead of buffering it.
                    write = new StreamWriter(pipeNotify2Client);
                    write.AutoFlush = true;

                    while (!interrupt)
                    {
                        lock (MessageQueueLocker)
                        {
                            // wait while there are not message to send
                            if (messageQueue.Count == 0 && !interrupt)
                            {
                                // Releases the lock while waiting. It wakes on a Pulse from
                                // AddNotificationMessage, from the CLIENT_DISCONNECT handler, or
                                // from Shutdown.
                                System.Threading.Monitor.Wait(MessageQueueLocker);
                                if (interrupt)
                                {
                                    break;
                                }
                            }
                            // könnte immer noch leer sein, falls die erste Bedingung war
                            if (messageQueue.Count > 0)
                            {
                                // The message is removed before it is written. If WriteLine fails,
                                // that message is not put back into the queue.
                                String message = messageQueue.First.Value;
                                messageQueue.RemoveFirst();
                                write.WriteLine(message);
                            }
                            // Checked on every pass, after at most one message has been sent. A
                            // disconnect pulse with queued messages therefore still delivers one
                            // message before the pipe is disconnected and the loop waits for a new
                            // client.
                            if (ClientDisconnect)
                            {
                                if (pipeNotify2Client != null)
                                {
                                    pipeNotify2Client.Disconnect();
                                }
                                break;
                            }
                        }
                    }
                }
                catch (IOException ex)
                {
                    // An IOException usually means the client closed its end. Disconnect resets
                    // the server side so the outer loop can accept the next client.
                    log.Error("Send: IOException", ex);

                    if (pipeNotify2Client != null)
                    {
                        pipeNotify2Client.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception is only logged, and the outer loop calls
                    // WaitForConnection again.
                    log.Error("Send: ERROR",ex);
                }
            }
            // Reached only once interrupt is set. It releases the pipe handle so this thread owns
            // no resources after Join.
            if (pipeNotify2Client != null)
            {
                if (pipeNotify2Client.IsConnected)
                {
                    pipeNotify2Client.Disconnect();
                }
                pipeNotify2Client.Close();
                pipeNotify2Client.Dispose();
            }
        }

        /// <summary>
        /// Request/response loop for the client. Each connection carries exactly one request line,
        /// which is parsed, dispatched on its type, answered with one line, and then disconnected.
        /// </summary>
        private static void ReceiveNotifyMain()
        {
            while (!interrupt)
            {
                try
                {
                    // Shutdown wakes this call by connecting a throwaway client.
                    pipeClient2Notify.WaitForConnection();

                    // Exits after the shutdown wake-up connection without reading from it.
                    if (interrupt)
                        break;

                    // The reader is left undisposed for the same reason as the writers: disposing
                    // it would close the pipe stream.
                    StreamReader reader = new StreamReader(pipeClient2Notify);
                    string rawjson = reader.ReadLine();

                    // First pass reads only the type field. Each case then deserializes the same
                    // raw line again into the request class it needs.
                    ClientRequest clientRequest = JsonConvert.DeserializeObject<ClientRequest>(rawjson);

                    // Stays empty for types with no handling here, such as VERSIONS_LIST, so the
                    // client still gets a reply, just an empty line.
                    string response = "";

                    switch (clientRequest.type)
                    {
                        // The reply is the Pull result serialized to JSON.
                        case SSSGetType.DIRECT_PULL:
                            var jsonPullRequestMessage = JsonConvert.DeserializeObject<ClientPullRequest>(rawjson);
                            response = JsonConvert.SerializeObject(FileUtil.Pull(jsonPullRequestMessage.pullRequest, 0));
                            break;
                        case SSSGetType.PULL_VIEWS_LIST:
                            jsonPullRequestMessage = JsonConvert.DeserializeObject<ClientPullRequest>(rawjson);
                            response = JsonConvert.SerializeObject(FileUtil.PullList(jsonPullRequestMessage.pullRequest));
                            break;
                        case SSSGetType.DIRECT_PUSH:
                            var jsonPushRequestMessage = JsonConvert.DeserializeObject<ClientPushRequest>(rawjson);
                            response = JsonConvert.SerializeObject(API.push(jsonPushRequestMessage.pushRequest));
                            break;
                        case SSSGetType.DIRECT_UPDATE_PUSH:
                            jsonPushRequestMessage = JsonConvert.DeserializeObject<ClientPushRequest>(rawjson);
                            // pushUpdate already returns a string, which is sent unchanged, unlike
                            // DIRECT_PUSH where the result is serialized.
                            response = API.pushUpdate(jsonPushRequestMessage.pushRequest);
                            break;
                        case SSSGetType.OBJECT_LIST:
                            GenericRequest jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.GetObjectListPaging(jsonRequest.body);
                            break;
                        case SSSGetType.OBJECT_LIST_OWNED:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.GetOwnedObjectListPaging(jsonRequest.body);
                            break;
                        case SSSGetType.OBJECT_LIST_PUBLISHED:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.GetPublishedListPaging(jsonRequest.body);
                            break;
                        case SSSGetType.OBJECT_LIST_UPDATE:
                            var jsonObjectListUpdateRequestMessage = JsonConvert.DeserializeObject<ClientObjectListUpdateRequest>(rawjson);
                            response = API.GetSSSObjectUpdates(jsonObjectListUpdateRequestMessage.body);
                            break;
                        case SSSGetType.EVENT_CREATION:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.eventCreation(jsonRequest.body);
                            break;
                        case SSSGetType.EVENT_UPDATE:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.eventUpdate(jsonRequest.body);
                            break;
                        case SSSGetType.EVENT_IMPORT:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.eventImport(jsonRequest.body);
                            break;
                        case SSSGetType.EVENT_REFRESH:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.eventRefresh(jsonRequest.body);
                            break;
                        case SSSGetType.EVENT_FORM:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.eventForm(jsonRequest.body);
                            break;
                        case SSSGetType.EVENT_UNLINK:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.eventUnlink(jsonRequest.body);
                            break;
                        case SSSGetType.IS_SHARED:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.getSharingObj(jsonRequest.body);
                            break;
                        case SSSGetType.GET_SHARING:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.getSharing(jsonRequest.body);
                            break;
                        case SSSGetType.LOCK:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.lockSharing(jsonRequest.body);
                            break;
                        case SSSGetType.RELEASE:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.unlockSharing(jsonRequest.body);
                            break;
                        case SSSGetType.VERSIONS_LIST:
                            // These types are accepted but not handled, so they all answer with an
                            // empty line.
                            break;
                        case SSSGetType.SUMMARY_LIST:
                            break;
                        case SSSGetType.SUMMARY_LIST_OWNED:
                            break;
                        case SSSGetType.USER_FEATURES:
                            response = API.getUserFeatures(false);
                            break;
                        case SSSGetType.GLOBAL_FEATURES:
                            response = API.getGlobalFeatures(false);
                            break;
                        case SSSGetType.ADDRESS_BOOK:
                            response = API.getAddressBook();
                            break;
                        case SSSGetType.CONTACT_GROUPS:
                            response = API.getContactGroups();
                            break;
                        case SSSGetType.CONFIG_CLIENT:
                            var jsonClientLoginRequestMessage = JsonConvert.DeserializeObject<ClientLoginRequest>(rawjson);
                            ClientLogin cl = JsonConvert.DeserializeObject<ClientLogin>(jsonClientLoginRequestMessage.body);
                            // Replaces the current configuration with a fresh Load before
                            // ConfigureClient runs, so the call uses the stored settings.
                            // ClientType.CLIENT marks this pipe, and the PowerPoint pipe passes
                            // POWERPOINT.
                            Configurator.config = Configurator.Load();
                            response = API.ConfigureClient(cl, ClientType.CLIENT);
                            break;
                        case SSSGetType.RECALCULATE:
                            log.Info("recalculate called");
                            var jsonClientRecalculateRequestMessage = JsonConvert.DeserializeObject<ClientRecalculateRequest>(rawjson);
                            // Builds the HTTPS URL from Configurator.defaultServerAddress and
                            // posts the request body. The server's raw reply is logged and
                            // forwarded to the client.
                            RestClient restClient = new RestClient("https://" + Configurator.defaultServerAddress + "/SSSServices/rest/SSSServices/recalculate", HttpVerb.POST, jsonClientRecalculateRequestMessage.body);
                            response = restClient.MakeRequest();
                            log.Info(response);
                            break;
                        case SSSGetType.CLIENT_DISCONNECT:
                            // Tells SendNotifyMain to drop its outbound connection. Pulse must be
                            // called while holding the monitor, otherwise it throws
                            // SynchronizationLockException, which is why the lock is taken.
                            ClientDisconnect = true;
                            lock (MessageQueueLocker)
                            {
                                Monitor.Pulse(MessageQueueLocker);
                            }
                            response = "OK";
                            break;
                        case SSSGetType.VIEW_FORM:
                            var jsonGetFormRequestMessage = JsonConvert.DeserializeObject<ClientGetFormRequest>(rawjson);
                            response = API.GetForm(jsonGetFormRequestMessage.body);
                            break;
                        case SSSGetType.CONTENT_FORM:
                            break;
                        case SSSGetType.SUBSCRIBE:
                            var jsonSubscribeRequestMessage = JsonConvert.DeserializeObject<ClientSubscribeRequest>(rawjson);
                            response = API.Subscribe(jsonSubscribeRequestMessage);
                            break;
                        case SSSGetType.UNSUBSCRIBE:
                            var jsonUnsubscribeRequestMessage = JsonConvert.DeserializeObject<ClientUnsubscribeRequest>(rawjson);
                            response = API.Unsubscribe(jsonUnsubscribeRequestMessage);
                            break;
                        case SSSGetType.TICKER_LIST:
                            //if we get a message that a pullTickers should be started, we pull the Ticker and send the serialized tickers back.
                            response = API.getTickers();
                            break;
                        case SSSGetType.GET_STOCK_VIEW:
                            //if we get a message that we should pull a StockView, we call the appropriate method
                            var jsonGetStockViewRequest = JsonConvert.DeserializeObject<ClientGetStockViewRequest>(rawjson);
                            response = API.GetStockView(jsonGetStockViewRequest.body);
                            break;
                        case SSSGetType.GET_CUSTOM_STOCK_VIEW:
                            //if we get a message that we should pull a StockView, we call the appropriate method
                           jsonGetStockViewRequest = JsonConvert.DeserializeObject<ClientGetStockViewRequest>(rawjson);
                            response = API.GetCustomStockView(jsonGetStockViewRequest.body);
                            break;
                        case SSSGetType.MARKET_SUBSCRIBE:
                            var jsonClientMarketSubscribeRequest = JsonConvert.DeserializeObject<ClientMarketSubscribeRequest>(rawjson);
                            response = API.MarketSubscribe(jsonClientMarketSubscribeRequest.body);
                            break;
                        case SSSGetType.MARKET_UNSUBSCRIBE:
                            var jsonClientMarketUnSubscribeRequest = JsonConvert.DeserializeObject<ClientMarketSubscribeRequest>(rawjson);
                            response = API.MarketUnsubscribe(jsonClientMarketUnSubscribeRequest.body);
                            break;
                        case SSSGetType.CREATE_MARKET_VIEW:
                            jsonPushRequestMessage = JsonConvert.DeserializeObject<ClientPushRequest>(rawjson);
                            // The push request is serialized back to a JSON string, because
                            // CreateMarketView takes JSON text rather than the object.
                            response = API.CreateMarketView(JsonConvert.SerializeObject(jsonPushRequestMessage.pushRequest));
                            break;
                        case SSSGetType.PUBLISH_VIEW:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.publishView(jsonRequest.body);
                            break;
                        case SSSGetType.GET_VIEW:
                            var jsonClientGetViewRequest = JsonConvert.DeserializeObject<ClientGetFormRequest>(rawjson);
                            response = API.GetView(jsonClientGetViewRequest.body);
                            break;
                        case SSSGetType.GET_MARKET_VIEW:
                            var jsonClientDownloadMarketViewRequest = JsonConvert.DeserializeObject<ClientGetFormRequest>(rawjson);
                            response = API.GetMarketView(jsonClientDownloadMarketViewRequest.body);
                            break;
                        case SSSGetType.UPDATE_KEY:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            // The bool is sent as text, so the client receives "True" or "False".
                            bool result = Util.UpdateKey(jsonRequest.body);
                            response = result.ToString();
                            break;
                        case SSSGetType.GET_VIEW_DESCRIPTION:
                            break;
                        case SSSGetType.CHECK_KEY_AVAILABLE:
                            break;
                        case SSSGetType.CHECK_RECIPIENTS:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.checkRecipients(jsonRequest.body);
                            break;
                        case SSSGetType.CHECK_VERSION:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            // The body is a JSON array, which is parsed into a List of View before
                            // the missing versions are downloaded.
                            response = HistoryKeeper.DownloadMissingVersion(JsonConvert.DeserializeObject<List<View>>(jsonRequest.body));
                            break;
                        case SSSGetType.PUBLISH_VIEW_DETAIL:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.GetPublishedViewDetail(jsonRequest.body);
                            break;
                        case SSSGetType.GET_SUBSCRIBED_TICKERS:
                            break;
                        case SSSGetType.CLIENT_PPT_DISCONNECT:
                            // A disconnect request for the PowerPoint side arriving on the client
                            // pipe is forwarded as a DISCONNECT message on the PowerPoint push
                            // queue. The pulse wakes sendPPTNotifyMain to deliver it.
                            lock (MessageQueueLockerPPT)
                            {
                                ClientResponse cr = new ClientResponse(SSSResponseType.DISCONNECT);
                                String rep = JsonConvert.SerializeObject(cr);
                                messageQueuePPT.AddLast(rep);
                                Monitor.Pulse(MessageQueueLockerPPT);
                            }
                            response = "OK";
                            break;
                        case SSSGetType.EVENT_LAYOUT:
                            break;
                        case SSSGetType.GET_VERSION_INFO:
                            // The body is itself a JSON string inside the outer request, so it is
                            // deserialized twice: first the envelope, then the VersionInfoRequest.
                            VersionInfoRequest verInfo = JsonConvert.DeserializeObject<VersionInfoRequest>(JsonConvert.DeserializeObject<ClientVersionInfoRequest>(rawjson).body);
                            response = JsonConvert.SerializeObject(FileUtil.GetVersionInfo(verInfo));
                            break;
                        case SSSGetType.UPDATE_VERSION_INFO:
                            VersionInfoRequest updVerInfo = JsonConvert.DeserializeObject<VersionInfoRequest>(JsonConvert.DeserializeObject<ClientVersionInfoRequest>(rawjson).body);
                            // The boolean result is mapped to the reply strings "OK" or "ERROR".
                            response = FileUtil.UpdateVersionInfo(updVerInfo) ? "OK" : "ERROR";
                            break;
                    }
                    // With AutoFlush, the reply line is pushed into the pipe before Disconnect is
                    // called below.
                    StreamWriter write = new StreamWriter(pipeClient2Notify);
                    write.AutoFlush = true;
                    write.WriteLine(response);

                    // Frees the single server instance so the next WaitForConnection can accept
                    // another request.
                    pipeClient2Notify.Disconnect();
                }
                catch (Exception ex)
                {
                    // Parsing failures, unknown payload shapes and exceptions from any handler all
                    // land here.
                    log.Error("Response: ERROR", ex);

                    if (pipeClient2Notify != null)
                    {
                        ErrorMessage message = new ErrorMessage(ex.Message);
                        // The pipe may already be broken, so a failure to send the ErrorMessage
                        // JSON is logged and not rethrown.
                        try
                        {
                            StreamWriter write = new StreamWriter(pipeClient2Notify);
                            write.AutoFlush = true;
                            write.WriteLine(JsonConvert.SerializeObject(message));
                        }
                        catch (IOException writeEx)
                        {
                            log.Error("Response: could not send error reply", writeEx);
                        }
                        // Disconnects whether or not the error reply was sent, so the loop can
                        // accept the next request.
                        pipeClient2Notify.Disconnect();
                    }
                }
            }
            // Cleanup after the loop, the same pattern as in SendNotifyMain.
            if (pipeClient2Notify != null)
            {
                if (pipeClient2Notify.IsConnected)
                {
                    pipeClient2Notify.Disconnect();
                }
                pipeClient2Notify.Close();
                pipeClient2Notify.Dispose();
            }
        }

        //this thread is handling the communication of powerpoint to Notify with named pipes
        //only communication to powerpoint is passiv
        private static void ReceivePPTNotifyMain()
        {
            // Same one-request-per-connection protocol as ReceiveNotifyMain, but with a smaller
            // set of accepted types.
            while (!interrupt)
            {
                try
                {
                    pipePPT2Notify.WaitForConnection();

                    if (interrupt)
                        break;

                    StreamReader reader = new StreamReader(pipePPT2Notify);
                    string rawjson = reader.ReadLine();

                    ClientRequest clientRequest = JsonConvert.DeserializeObject<ClientRequest>(rawjson);

                    string response = "";

                    // Unlisted types fall to default and answer with an empty line.
                    switch (clientRequest.type)
                    {
                        case SSSGetType.DIRECT_PULL:
                            var jsonPullRequestMessage = JsonConvert.DeserializeObject<ClientPullRequest>(rawjson);
                            response = JsonConvert.SerializeObject(FileUtil.Pull(jsonPullRequestMessage.pullRequest, 0));
                            break;
                        case SSSGetType.OBJECT_LIST:
                            GenericRequest jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.GetObjectListPaging(jsonRequest.body);
                            break;
                        case SSSGetType.GET_VIEW:
                            var jsonClientGetViewRequest = JsonConvert.DeserializeObject<ClientGetFormRequest>(rawjson);
                            response = API.GetView(jsonClientGetViewRequest.body);
                            break;
                        case SSSGetType.SUBSCRIBE:
                            var jsonSubscribeRequestMessage = JsonConvert.DeserializeObject<ClientSubscribeRequest>(rawjson);
                            response = API.Subscribe(jsonSubscribeRequestMessage);
                            break;
                        case SSSGetType.UNSUBSCRIBE:
                            var jsonUnsubscribeRequestMessage = JsonConvert.DeserializeObject<ClientUnsubscribeRequest>(rawjson);
                            response = API.Unsubscribe(jsonUnsubscribeRequestMessage);
                            break;
                        case SSSGetType.OBJECT_LIST_UPDATE:
                            var jsonObjectListUpdateRequestMessage = JsonConvert.DeserializeObject<ClientObjectListUpdateRequest>(rawjson);
                            response = API.GetSSSObjectUpdates(jsonObjectListUpdateRequestMessage.body);
                            break;
                        case SSSGetType.PULL_VIEWS_LIST:
                            jsonPullRequestMessage = JsonConvert.DeserializeObject<ClientPullRequest>(rawjson);
                            response = JsonConvert.SerializeObject(FileUtil.PullList(jsonPullRequestMessage.pullRequest));
                            break;
                        case SSSGetType.EVENT_IMPORT:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.eventImport(jsonRequest.body);
                            break;
                        case SSSGetType.EVENT_REFRESH:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            response = API.eventRefresh(jsonRequest.body);
                            break;
                        case SSSGetType.CONFIG_CLIENT:
                            var jsonClientLoginRequestMessage = JsonConvert.DeserializeObject<ClientLoginRequest>(rawjson);
                            ClientLogin cl = JsonConvert.DeserializeObject<ClientLogin>(jsonClientLoginRequestMessage.body);
                            Configurator.config = Configurator.Load();
                            // Same configuration step as on the client pipe, but registered as
                            // ClientType.POWERPOINT.
                            response = API.ConfigureClient(cl, ClientType.POWERPOINT);
                            break;
                        case SSSGetType.USER_FEATURES:
                            response = API.getUserFeatures(false);
                            break;
                        case SSSGetType.GLOBAL_FEATURES:
                            response = API.getGlobalFeatures(false);
                            break;
                        case SSSGetType.CLIENT_DISCONNECT:
                            // On this pipe, CLIENT_DISCONNECT affects the PowerPoint push channel.
                            // It sets ClientPPTDisconnect and wakes sendPPTNotifyMain.
                            ClientPPTDisconnect = true;
                            lock (MessageQueueLockerPPT)
                            {
                                Monitor.Pulse(MessageQueueLockerPPT);
                            }
                            response = "OK";
                            break;
                        case SSSGetType.CLIENT_PPT_DISCONNECT:
                            // The reverse of the client-side case: a DISCONNECT message is queued
                            // for the client push channel and SendNotifyMain is woken.
                            lock (MessageQueueLocker)
                            {
                                ClientResponse cr = new ClientResponse(SSSResponseType.DISCONNECT);
                                String rep = JsonConvert.SerializeObject(cr);
                                messageQueue.AddLast(rep);
                                Monitor.Pulse(MessageQueueLocker);
                            }
                            response = "OK";
                            break;
                        case SSSGetType.UPDATE_KEY:
                            jsonRequest = JsonConvert.DeserializeObject<GenericRequest>(rawjson);
                            bool result = Util.UpdateKey(jsonRequest.body);
                            response = result.ToString();
                            break;
                        case SSSGetType.GET_VERSION_INFO:
                            VersionInfoRequest verInfo = JsonConvert.DeserializeObject<VersionInfoRequest>(JsonConvert.DeserializeObject<ClientVersionInfoRequest>(rawjson).body);
                            response = JsonConvert.SerializeObject(FileUtil.GetVersionInfo(verInfo));
                            break;
                        case SSSGetType.UPDATE_VERSION_INFO:
                            VersionInfoRequest updVerInfo = JsonConvert.DeserializeObject<VersionInfoRequest>(JsonConvert.DeserializeObject<ClientVersionInfoRequest>(rawjson).body);
                            response = FileUtil.UpdateVersionInfo(updVerInfo) ? "OK" : "ERROR";
                            break;
                        default:
                            break;
                    }
                    // Reply handling matches ReceiveNotifyMain: one flushed line, then Disconnect.
                    StreamWriter write = new StreamWriter(pipePPT2Notify);
                    write.AutoFlush = true;
                    write.WriteLine(response);

                    pipePPT2Notify.Disconnect();
                }
                catch (Exception ex)
                {
                    log.Error("Response: ERROR", ex);

                    if (pipePPT2Notify != null)
                    {
                        ErrorMessage message = new ErrorMessage(ex.Message);
                        try
                        {
                            StreamWriter write = new StreamWriter(pipePPT2Notify);
                            write.AutoFlush = true;
                            write.WriteLine(JsonConvert.SerializeObject(message));
                        }
                        catch (IOException writeEx)
                        {
                            log.Error("Response: could not send error reply", writeEx);
                        }
                        pipePPT2Notify.Disconnect();
                    }
                }
            }
            if (pipePPT2Notify != null)
            {
                if (pipePPT2Notify.IsConnected)
                {
                    pipePPT2Notify.Disconnect();
                }
                pipePPT2Notify.Close();
                pipePPT2Notify.Dispose();
            }
        }

        /// <summary>
        /// Send loop for the PowerPoint push channel. It follows the same steps as SendNotifyMain,
        /// but uses messageQueuePPT, MessageQueueLockerPPT, ClientPPTDisconnect and pipeNotify2PPT.
        /// </summary>
        private static void sendPPTNotifyMain()
        {
            StreamWriter write = null;
            while (!interrupt)
            {
                try
                {
                    log.Info("Waiting for client connection...");
                    // Marked as disconnected while no PowerPoint peer is attached.
                    ClientPPTDisconnect = true;
                    pipeNotify2PPT.WaitForConnection();
                    ClientPPTDisconnect = false;
                    log.Info("Client connected.");
                    write = new StreamWriter(pipeNotify2PPT);
                    write.AutoFlush = true;

                    while (!interrupt)
                    {
                        lock (MessageQueueLockerPPT)
                        {
                            // wait while there are not message to send
                            if (messageQueuePPT.Count == 0 && !interrupt)
                            {
                                // Woken by AddNotificationMessage, the CLIENT_PPT_DISCONNECT
                                // request on the client pipe, CLIENT_DISCONNECT on the PowerPoint
                                // pipe, or Shutdown.
                                System.Threading.Monitor.Wait(MessageQueueLockerPPT);
                                if (interrupt)
                                {
                                    break;
                                }
                            }
                            // könnte immer noch leer sein, falls die erste Bedingung war
                            if (messageQueuePPT.Count > 0)
                            {
                                // The message is dequeued before the write, so a failed write does
                                // not re-queue it.
                                String message = messageQueuePPT.First.Value;
                                messageQueuePPT.RemoveFirst();
                                write.WriteLine(message);
                            }
                            // Checked after each pass. A DISCONNECT message queued together with
                            // the flag can be written before the pipe is dropped.
                            if (ClientPPTDisconnect)
                            {
                                if (pipeNotify2PPT != null)
                                {
                                    pipeNotify2PPT.Disconnect();
                                }
                                break;
                            }
                        }
                    }
                }
                catch (IOException ex)
                {
                    // Resets the pipe after the peer went away, so the outer loop can wait for a
                    // new connection.
                    log.Error("Send: IOException", ex);

                    if (pipeNotify2PPT != null)
                    {
                        pipeNotify2PPT.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Send: ERROR", ex);
                }
            }
            // Final cleanup once interrupt is set.
            if (pipeNotify2PPT != null)
            {
                if (pipeNotify2PPT.IsConnected)
                {
                    pipeNotify2PPT.Disconnect();
                }
                pipeNotify2PPT.Close();
                pipeNotify2PPT.Dispose();
            }
        }

        /// <summary>
        /// Serializes one notification into the response shape for its type and appends it to both
        /// push queues, so the client and PowerPoint each receive their own copy. The message must
        /// match the cast for its type, such as Message, SbcMessage or string; a mismatch throws
        /// InvalidCastException to the caller before anything is queued.
        /// </summary>
        public static void AddNotificationMessage(BELLERO.Client.Common.SSSResponseType type, object message)
        {
            String response = null;

            // Types not listed leave response null. A null is then queued, and WriteLine(null)
            // sends an empty line.
            switch (type)
            {
                case SSSResponseType.UPDATE_VIEW:
                    // UPDATE_VIEW and UPDATE_CONTENT share the same wrapper, which carries the
                    // type and the Message.
                    response = JsonConvert.SerializeObject(new ClientUpdateResponse(type, (Message)message, false));
                    break;
                case SSSResponseType.UPDATE_CONTENT:
                    response = JsonConvert.SerializeObject(new ClientUpdateResponse(type, (Message)message, false));
                    break;
                case SSSResponseType.BE_SBC_SYNCED:
                    response = JsonConvert.SerializeObject(new ClientSbcResponse(type, (SbcMessage)message));
                    break;
                case SSSResponseType.DELETE_METADATA:
                    response = JsonConvert.SerializeObject(new ClientDeleteMetadataResponse(type, (Message)message));
                    break;
                case SSSResponseType.DELETE_USER:
                    response = JsonConvert.SerializeObject(new ClientDeletedUserResponse(type, (Message)message));
                    break;
                case SSSResponseType.STATUS_MESSAGE:
                    // Status messages carry plain text, so message must be a string here.
                    response = JsonConvert.SerializeObject(new ClientMessage(type, (string)message));
                    break;
            }

            // Each queue is locked separately, so at most one of the two locks is held at any
            // time. The pulse wakes the send thread if it is waiting.
            lock (MessageQueueLocker)
            {
                messageQueue.AddLast(response);
                Monitor.Pulse(MessageQueueLocker);
            }

            // The same serialized string is queued for PowerPoint as well.
            lock (MessageQueueLockerPPT)
            {
                messageQueuePPT.AddLast(response);
                Monitor.Pulse(MessageQueueLockerPPT);
            }
        }

        /// <summary>
        /// Stops all four threads, one after another. For each thread it wakes any blocking call,
        /// then waits in Join, which has no timeout. A thread still busy with a request delays the
        /// return until that request finishes.
        /// </summary>
        public static void Shutdown()
        {
            log.Info("Notify: Shutting down IPCommunication: start");
            // Set first, so that every loop sees it as soon as it is woken.
            interrupt = true;

            if (sendNotify != null)
            {
                log.Info("Shutting down SSS.sendNotify thread: start");
                // Wakes SendNotifyMain if it is in Monitor.Wait. It then sees interrupt, leaves
                // its inner loop, and the outer loop ends.
                lock(MessageQueueLocker)
                {
                    Monitor.Pulse(MessageQueueLocker);
                }              
                if (pipeNotify2Client != null)
                {
                    // Connecting a throwaway client makes a pending WaitForConnection return.
                    // Direction In matches the server's Out pipe. If a real client is still
                    // attached, the single instance is busy, the 100 ms connect fails, and the
                    // empty catch ignores that.
                    var temp = new NamedPipeClientStream(".", Environment.UserName + "-Notify2Client", PipeDirection.In);
                    try
                    {
                        temp.Connect(100);
                    }
                    catch { }
                    temp.Close();
                    temp.Dispose();
                }
                // Blocks until the send thread has closed and disposed its pipe.
                sendNotify.Join();
                log.Info("Shutting down SSS.sendNotify thread: done");
            }
            if (receiveNotify != null)
            {
                log.Info("Shutting down SSS.receiveNotify thread: start");
                if (pipeClient2Notify != null)
                {
                    // InOut matches the inbound server pipe. The connection wakes
                    // ReceiveNotifyMain, which then breaks on the interrupt check without reading.
                    var temp = new NamedPipeClientStream(".", Environment.UserName + "-Client2Notify", PipeDirection.InOut);
                    try
                    {
                        temp.Connect(100);
                    }
                    catch { }
                    temp.Close();
                    temp.Dispose();
                }
                // Returns after ReceiveNotifyMain has closed and disposed pipeClient2Notify.
                receiveNotify.Join();
                log.Info("Shutting down SSS.receiveNotify thread: done");
            }
            if (receivePPTNotify != null)
            {
                log.Info("Shutting down SSS.receivePPTNotify thread: start");
                if (pipePPT2Notify != null)
                {
                    // Same wake-up connection for the PowerPoint request pipe.
                    var temp = new NamedPipeClientStream(".", Environment.UserName + "-PPT2Notify", PipeDirection.InOut);
                    try
                    {
                        temp.Connect(100);
                    }
                    catch { }
                    temp.Close();
                    temp.Dispose();
                }
                receivePPTNotify.Join();
                log.Info("Shutting down SSS.receivePPTNotify thread: done");
            }
            if (sendPPTNotify != null)
            {
                log.Info("Shutting down SSS.sendPPTNotify thread: start");
                // Wakes sendPPTNotifyMain from Monitor.Wait, the same as for the client sender.
                lock (MessageQueueLockerPPT)
                {
                    Monitor.Pulse(MessageQueueLockerPPT);
                }
                if (pipeNotify2PPT != null)
                {
                    // Dummy connection with direction In for the Out server pipe, ignored if it
                    // fails or times out.
                    var temp = new NamedPipeClientStream(".", Environment.UserName + "-Notify2PPT", PipeDirection.In);
                    try
                    {
                        temp.Connect(100);
                    }
                    catch { }
                    temp.Close();
                    temp.Dispose();
                }
                // Last join. After it returns, all four pipes have been closed.
                sendPPTNotify.Join();
                log.Info("Shutting down SSS.sendPPTNotify thread: done");
            }
            log.Info("Notify: Shutting down IPCommunication: done");
        }
    }
}
