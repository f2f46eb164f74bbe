/*
 * Wraps the client's HTTP calls to the view servers and the orchestrator, mostly as thin methods
 * that send a JSON string through Net and return the raw reply. pull, push and pushUpdate build
 * request objects, serialize them, and for each push decide whether content is encrypted by
 * checking the recipients' public keys. Subscribe and Unsubscribe keep a per-view reference count
 * in Sbc.subscriptionList. Subscribe also refreshes the view locally and queues an UPDATE message
 * for the Excel and PowerPoint queues and, when versioning is on, for HistoryKeeper.
 * ConfigureClient builds a candidate Config and checks it through ValidateCredentials, which
 * temporarily swaps Configurator.config and Net.orchestrator; ConfigureClient then either applies
 * and saves the candidate or restores the previous state.
 */
using log4net;
using Newtonsoft.Json;
using BELLERO.Client.Common;
using BELLERO.ClientVSTO;
using static BELLERO.Client.Common.Error;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Web;


namespace BELLERO.Notify
{
    /// <summary>
    /// Holds no state of its own besides the logger and FinalizersLocker; its methods read and
    /// write shared state held in Configurator, Net, Sbc, IPCommunication and HistoryKeeper.
    /// </summary>
    class API
    {

        private static readonly ILog log = Logger.getLogger();

        /// <summary>
        /// Taken around GC.WaitForPendingFinalizers: Mono wakes only one of the threads waiting
        /// for the finalizers, so a second waiter would stay blocked until the next collection.
        /// </summary>
        internal static readonly object FinalizersLocker = new object();

        /// <summary>
        /// Asks the view's own server for the view's data from sequenceNumber on, requesting table
        /// and version metadata, plus the template when getTemplate is true. The reply is written
        /// to a temp file and deserialized by streaming it back from that file. Any status other
        /// than 200 is logged and thrown as an Exception, and a created temp file is deleted on
        /// both success and failure.
        /// </summary>
        public static PullResponse pull(View view, long sequenceNumber, bool getTemplate = false)
        {
            String path = null;
            try
            {
                // Request items go in a fixed order: getTemplate=true gives [template,
                // tableMetadata, versionMetadata], and false gives [tableMetadata,
                // versionMetadata].
                List<String> requestData = new List<string>();
                if (getTemplate)
                {
                    requestData.Add("template");
                }
                requestData.Add("tableMetadata");
                requestData.Add("versionMetadata");
                
                String viewPullRequest = JsonConvert.SerializeObject(new PullRequest(view.id, view.view_server, requestData,
                        sequenceNumber, ObjType.VIEW, null, true));

                // Uses a client built from view.view_server rather than the default
                // Net.viewServer, so a view hosted on another server is pulled from that server.
                HttpClient viewServer = Net.getViewServerFromUri(view.view_server);
                long new_ts = 0;

                String responseJson = Net.doPostUTF8(viewServer, "/viewserver/pull", true, viewPullRequest, ref new_ts, false);
                // path is assigned only after the post has returned, so a failed request leaves it
                // null and the finally block skips deletion.
                path = Path.GetTempFileName();
                File.WriteAllText(path, responseJson);
                // Forces a full collection and waits for finalizers while holding
                // FinalizersLocker, so only one thread waits on the finalizers at a time.
                lock (FinalizersLocker)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }



                PullResponse pullResponse = null;

                // Both readers are disposed when this block ends, so the file is closed before the
                // finally block tries to delete it.
                using (StreamReader file = File.OpenText(path))
                using (JsonReader reader = new JsonTextReader(file))
                {
                    pullResponse = new JsonSerializer().Deserialize<PullResponse>(reader);
                }

                // Any status other than 200 is logged here and thrown. The catch below then logs
                // the same failure a second time as "Exception in pull" before it rethrows.
                if (pullResponse.statusCode != 200)
                {
                    log.Error("ERROR in pull. \nStatus code: " + pullResponse.statusCode + "\nMessage: " + pullResponse.message);
                    throw new Exception("ERROR in pull. \nStatus code: " + pullResponse.statusCode + "\nMessage: " + pullResponse.message);
                }

                


                return pullResponse;
            }
            catch (Exception e)
            {
                log.Error("Exception in pull", e);
                throw e;
            }
            finally
            {

                // A deletion failure is logged and swallowed, so it cannot replace the result or
                // the exception of the try block.
                if (path != null && File.Exists(path))
                {
                    try {

                        File.Delete(path);
                    }
                    catch (Exception e)
                    {
                        log.Error("ERROR DELETING TEMP FILE: " + path, e);
                    }
                }
                // A second forced collection runs after the file is removed, on success and
                // failure alike, and again only one thread waits at a time.
                lock (FinalizersLocker)
                {
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
        }


        /// <summary>
        /// Pushes a new sharing. When the request's state is NONE, it looks up the public keys of
        /// every recipient on the orchestrator; any other state turns encryption off. It posts to
        /// the default view server, removes the local file for the request, and stamps the response
        /// with the server's host name and the encryption choice. A 408 status throws a
        /// LanlerioException carrying the authorization message; every other status goes back to
        /// the caller unchanged.
        /// </summary>
        public static PushResponse push(PushRequest pushRequest)
        {
            PushResponse retValue = null;
            try
            {
                Boolean isEncrypt = true;
                long new_ts = 0;

                Util.PublicKeysResponse publicKeysR = null;

                // Example: a request in any state other than NONE skips the key lookup, so
                // publicKeysR stays null and ServerPushRequest receives null keys.
                if (pushRequest.state != ViewState.NONE)
                {
                    isEncrypt = false;
                }
                else
                {
                    // Each recipient mail is lower-cased before it is sent for the key lookup.
                    List<String> mailsList = new List<string>();

                    foreach (UserPermissionWs user in pushRequest.usersPermission)
                    {
                        mailsList.Add(user.mail.ToLower());
                    }

                    String usersMails = JsonConvert.SerializeObject(mailsList);

                    //Obtenemos las public keys de los usuarios con los que se va a compartir
                    publicKeysR = JsonConvert.DeserializeObject<Util.PublicKeysResponse>(Net.doPostUTF8(Net.orchestrator, "/keyMgmt/getKeys", true, usersMails, ref new_ts, false));    //buscamos la public key de los mails
                    // A null key response or key list leaves isEncrypt true. Compare pushUpdate,
                    // which treats a missing key list as "no encryption".
                    if (publicKeysR != null && publicKeysR.publicKeys != null)
                    {
                        foreach (Util.PublicKey pub in publicKeysR.publicKeys)
                        {
                            // A single missing key turns off encryption for the whole push; for
                            // example, the keys [k1, "", k3] give isEncrypt = false.
                            if (pub.key == null || pub.key.Equals(""))
                            {
                                isEncrypt = false;
                                break;
                            }
                        }
                    }
                    
                }

                // The fetched keys go into the server request even when isEncrypt is false.
                var serverPushRequest = new ServerPushRequest(pushRequest, isEncrypt, publicKeysR);

                String viewPushRequest = JsonConvert.SerializeObject(serverPushRequest);

                // Posts to the default Net.viewServer, whereas pull and pushUpdate pick the server
                // from a URI.
                retValue = JsonConvert.DeserializeObject<PushResponse>(Net.doPostUTF8(Net.viewServer, "/viewserver/push", true, viewPushRequest, ref new_ts, false));
                // The local file is removed as soon as the post returns and before the status is
                // checked, so it is gone even when the server reports an error.
                FileUtil.removeFile(pushRequest);
                retValue.viewServer = Net.viewServerHostname;
                retValue.isEncrypt = isEncrypt;
                
                if (retValue.statusCode != 200)
                {
                    if (retValue.statusCode == 408)
                    {
                        log.Error("Exception in push");
                        throw new LanlerioException(retValue.authorizationResponse.message);
                    }
                    
                }
                
                
                
            } catch (Exception e)
            {
                log.Error("Error in push: " + e);
                throw e;
            }
            return retValue;
        }


        /// <summary>
        /// Pushes an update to an existing view. It fetches the keys of the view's recipients,
        /// decides on encryption, posts to /viewserver/push/{id} on the view's own server and
        /// removes the local file. It returns the server's PushResponse re-serialized with the
        /// recipients' lower-cased mails and the encryption choice added. A 403 whose
        /// nextSeqNumAvailable is past the last file's sequence number makes it refresh the view
        /// locally and queue an UPDATE notification.
        /// </summary>
        public static string pushUpdate(PushRequest pushRequest)
        {
            String retValue = null;
            try
            {
                long new_ts = 0;
                // This View carries only the id and server, which is all the lookup of keys by
                // view is given.
                String jsonView = JsonConvert.SerializeObject(new View(pushRequest.id, null, null, 0, pushRequest.viewServer, "", ""));
                // Keys are fetched before the lock check, so the lookup runs even for locked
                // states; its result also supplies recipientsMail below.
                Util.PublicKeysResponse publicKeysResponse = JsonConvert.DeserializeObject<Util.PublicKeysResponse>(Net.doPostUTF8(Net.orchestrator, "/keyMgmt/getKeysByView", true, jsonView, ref new_ts, false));    //buscamos las public key de la view

                Boolean isEncrypt = true;

                // Locked states never encrypt. Otherwise a missing response or key list also means
                // no encryption, and a single null or empty key turns it off; for example, two
                // recipients where one has an empty key give false.
                if (pushRequest.state == ViewState.LOCK_VERSION || pushRequest.state == ViewState.LOCK_NOSYNC)
                {
                    isEncrypt = false;
                }
                else
                {
                    if (publicKeysResponse != null && publicKeysResponse.publicKeys != null)
                    {
                        foreach(Util.PublicKey pub in publicKeysResponse.publicKeys)
                        {
                            if (pub.key == null || pub.key.Equals(""))
                            {
                                isEncrypt = false;
                                break;
                            }
                        }
                    } else {

                        isEncrypt = false;
                    }
                    
                }
                
                var serverPushRequest = new ServerPushRequest(pushRequest, isEncrypt, publicKeysResponse);

                String viewPushRequest = JsonConvert.SerializeObject(serverPushRequest);

                // The reply is kept as a string because it is deserialized below and re-serialized
                // with the added fields as the return value.
                retValue = Net.doPostUTF8(Net.getViewServerFromUri(pushRequest.viewServer), "/viewserver/push/" + pushRequest.id, true, viewPushRequest, ref new_ts, false);
                FileUtil.removeFile(pushRequest);

                // recipientsMail lists every user the key response returned, whether or not the
                // push is encrypted; it is empty when the response or its list is null.
                List<String> mailsList = new List<string>();
                if (publicKeysResponse != null && publicKeysResponse.publicKeys!= null)
                {
                    foreach (Util.PublicKey pub in publicKeysResponse.publicKeys)
                    {
                        mailsList.Add(pub.userMail.ToLower());
                    }
                }

                
                PushResponse pushResp = JsonConvert.DeserializeObject<PushResponse>(retValue);

                if (pushResp.statusCode != 200)
                {
                    //Si es que nos esta haciendo el push con un seqNum anterior a lo que nos devuelve el servidor. Esto puede pasar cuando hemos reinstalado el addin.
                    //Actualizamos la vista en local (ya que parece que estamos desincronizados) pero no hacemos el push con los datos actuales.
                    try
                    {
                        // Example: if the last file has sequence number 5 and the server answers
                        // 403 with nextSeqNumAvailable 8, the local copy is behind, so the view is
                        // refreshed from sequence 0 and an UPDATE is queued. With
                        // nextSeqNumAvailable 5 or less nothing happens here. An empty fileList
                        // throws on the index, and the catch below logs it.
                        if (pushResp.statusCode == 403 && pushResp.nextSeqNumAvailable > serverPushRequest.fileList[serverPushRequest.fileList.Count - 1].sequenceNumber)
                        {
                            Message message = new Message(NotificationType.UPDATE, "", "", "", "", 0, pushRequest.id, pushRequest.viewServer, ClientType.EXCEL, "", "", "", "", false);
                            View view = new View(message.viewId, null, null, 0, message.viewServer, null, "");
                            SharingObj mvp = null;

                            // A failed refresh is only logged, and the UPDATE notification is
                            // queued either way.
                            if (!FileUtil.refreshView(view, 0, false, "", ref mvp))
                            {
                                log.Error("Error in update view after nextSeqNumAvailable error");
                            }

                            IPCommunication.AddNotificationMessage(SSSResponseType.UPDATE, message);
                        }

                    }
                    catch (Exception ex)
                    {
                        log.Error("Error in update view after nextSeqNumAvailable error during refreshView", ex);
                    }

                }
				// These fields are added on every path that reaches this line, including non-200
				// replies, so callers find the status inside the returned JSON instead of getting
				// an exception.
				pushResp.recipientsMail = mailsList; 
                pushResp.isEncrypt = isEncrypt;
                retValue = JsonConvert.SerializeObject(pushResp);

            } catch (Exception e)
            {
                log.Error("Error in push: " + e, e);
                // A "NotFound" LanlerioException is replaced by a user-facing message pointing to
                // the web console. Other exceptions are rethrown as they are.
                if (e is LanlerioException && e.Message.Equals("NotFound"))
                {
                    throw new LanlerioException("The View has been deleted on the server or you can't update it. You can check the status of your Views by clicking the 'web console' button on the SpreadSheetSpace menu.");
                }
                else
                {
                    throw e;
                }
            }
            return retValue;
			
        }
        
		/// <summary>
		/// body is appended to the query string as given, with no encoding here. Whether the
		/// request is authenticated depends on Configurator.isAuthenticated(), whereas most calls
		/// in this class always pass true.
		/// </summary>
		internal static string GetPublishedList(string body)
        {
            return Net.doGetUTF8(Net.orchestrator, "viewsMarket/getViewsPublic?searchText=" + body, Configurator.isAuthenticated(), null);
        }

        /// <summary>
        /// Paging variant of GetPublishedList: it posts a JSON body to the same path, with the same
        /// conditional authentication.
        /// </summary>
        internal static string GetPublishedListPaging(string jsonRequest)
        {
            long new_ts = 0;

            return Net.doPostUTF8(Net.orchestrator, "viewsMarket/getViewsPublic", Configurator.isAuthenticated(), jsonRequest, ref new_ts, false);
        }

        /// <summary>
        /// Plain GET of viewsMgmt/getViews. GetObjectListPaging posts a JSON body to the same path
        /// instead.
        /// </summary>
        public static string GetObjectList()
        {
            return Net.doGetUTF8(Net.orchestrator, "viewsMgmt/getViews", true, null);
        }

        public static string GetObjectListPaging(string jsonRequest)
        {
            long new_ts = 0;

            return Net.doPostUTF8(Net.orchestrator, "viewsMgmt/getViews", true, jsonRequest, ref new_ts, false);
        }

        /// <summary>
        /// Same as GetObjectListPaging, but on viewsMgmt/getOwned.
        /// </summary>
        public static string GetOwnedObjectListPaging(string jsonRequest)
        {
            long new_ts = 0;

            return Net.doPostUTF8(Net.orchestrator, "viewsMgmt/getOwned", true, jsonRequest, ref new_ts, false);
        }

        internal static string GetSSSObjectUpdates(string jsonRequest)
        {
            long new_ts = 0;

            return Net.doPostUTF8(Net.orchestrator, "history/lastupdate", true, jsonRequest, ref new_ts, false);
        }

    /// <summary>
    /// Each event method discards the reply body and returns, as a decimal string, the timestamp
    /// that doPostUTF8 wrote into new_ts. The result is "0" if the call left it unchanged.
    /// </summary>
    internal static string eventCreation(string json)
        {
            long new_ts = 0;
            Net.doPostUTF8(Net.orchestrator, "event/creation", true, json, ref new_ts, false);
            return new_ts.ToString();
        }
        internal static string eventImport(string json)
        {
            long new_ts = 0;
            Net.doPostUTF8(Net.orchestrator, "event/import", true, json, ref new_ts, false);
            return new_ts.ToString();
        }

        internal static string eventRefresh(string json)
        {
            long new_ts = 0;
            Net.doPostUTF8(Net.orchestrator, "event/refresh", true, json, ref new_ts, false);
            return new_ts.ToString();
        }
        internal static string eventUpdate(string json)
        {
            long new_ts = 0;
            Net.doPostUTF8(Net.orchestrator, "event/update", true, json, ref new_ts, false);
            return new_ts.ToString();
        }
        internal static string eventForm(string json)
        {
            long new_ts = 0;
            Net.doPostUTF8(Net.orchestrator, "event/form", true, json, ref new_ts, false);
            return new_ts.ToString();
        }
        /// <summary>
        /// Same pattern as eventCreation, for unlink events.
        /// </summary>
        internal static string eventUnlink(string json)
        {
            long new_ts = 0;
            Net.doPostUTF8(Net.orchestrator, "event/unlink", true, json, ref new_ts, false);
            return new_ts.ToString();
        }


        internal static string getSharingObj(string json)
        {
            long new_ts = 0;
            return Net.doPostUTF8(Net.orchestrator, "viewsMgmt/getSharingObj", true, json, ref new_ts, false);
        }
        

        internal static string getSharing(string json)
        {
            long new_ts = 0;
            return Net.doPostUTF8(Net.orchestrator, "viewsMgmt/getSharing", true, json, ref new_ts, false);
        }

        internal static string lockSharing(string json)
        {
            long new_ts = 0;
            return Net.doPostUTF8(Net.orchestrator, "lockSharing/lock", true, json, ref new_ts, false);
        }

        internal static string unlockSharing(string json)
        {
            long new_ts = 0;
            return Net.doPostUTF8(Net.orchestrator, "lockSharing/unlock", true, json, ref new_ts, false);
        }

       

        /// <summary>
        /// With throwException false, a failure is returned as a serialized ErrorMessage instead of
        /// being thrown, so callers receive one of two JSON shapes. The error is logged only on the
        /// throwing path.
        /// </summary>
        internal static string getUserFeatures(bool throwException = true)
        {
            try
            {
                return Net.doGetUTF8(Net.orchestrator, "features", true, null);
            }
            catch (Exception e)
            {
                if (throwException)
                {
                    log.Error("Exception in getUserFeatures", e);
                    throw e;
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(new ErrorMessage(e.Message));
            }
        }

        internal static string GetStockView(string jsonRequest)
        {
            long new_ts = 0;

            return Net.doPostUTF8(Net.orchestrator, "viewsMgmt/getStockView", true, jsonRequest, ref new_ts, false);
        }

        /// <summary>
        /// Creates a new HttpClient for the external stock-quote host on every call, with a 300000
        /// ms (five minute) timeout and no authentication, instead of using the shared orchestrator
        /// client.
        /// </summary>
        internal static string GetCustomStockView(string jsonRequest)
        {
            
            long new_ts = 0;
            
            return Net.doPostUTF8(new HttpClient(new HttpClientHandler()) {
                BaseAddress = new Uri( "https://stock.quotes.example/" ),
                Timeout = TimeSpan.FromMilliseconds(300000)
            }, "stockondemand/stockOnDemand", false, jsonRequest, ref new_ts, false);
        }

        /// <summary>
        /// Uses the same external host, timeout and unauthenticated setup as GetCustomStockView,
        /// with a GET for the ticker list. Failures are logged and rethrown.
        /// </summary>
        internal static string getTickers()
        {
            try
            {
                
                return Net.doGetUTF8(new HttpClient(new HttpClientHandler())
                {
                    BaseAddress = new Uri("https://stock.quotes.example/"),
                    Timeout = TimeSpan.FromMilliseconds(300000)
                }, "stockondemand/tickerList", false, null);

            }
            catch (Exception e)
            {
                log.Error("Exception in getTickers", e);
                throw e;
            }
        }

        internal static string MarketSubscribe(string jsonRequest)
        {
            long new_ts = 0;

            return Net.doPostUTF8(Net.orchestrator, "viewsMgmt/subscribeView", true, jsonRequest, ref new_ts, false);
        }

        internal static string MarketUnsubscribe(string jsonRequest)
        {
            long new_ts = 0;

            return Net.doPostUTF8(Net.orchestrator, "viewsMgmt/unsubscribeView", true, jsonRequest, ref new_ts, false);
        }
        internal static string CreateMarketView(string jsonRequest)
        {
            long new_ts = 0;

            return Net.doPostUTF8(Net.orchestrator, "viewsMgmt/createView", true, jsonRequest, ref new_ts, false);
        }
        internal static string publishView(string body)
        {
            long new_ts = 0;

            return Net.doPostUTF8(Net.orchestrator, "viewsMgmt/publishView", true, body, ref new_ts, false);
        }
        
        /// <summary>
        /// Makes no server call and only decrements the local reference count stored under
        /// "{id}_{view_server}". The entry is removed when the count reaches zero, and "NOK" is
        /// returned when the key is absent. Example: a count of 2 becomes 1 and stays; a count of 1
        /// becomes 0 and the entry is removed.
        /// </summary>
        internal static string Unsubscribe(ClientUnsubscribeRequest clientUnsubscribeRequest)
        {
            int numSub = 0;
            if (Sbc.subscriptionList.TryGetValue(clientUnsubscribeRequest.id + "_" + clientUnsubscribeRequest.view_server, out numSub))
            {
                Sbc.subscriptionList[clientUnsubscribeRequest.id + "_" + clientUnsubscribeRequest.view_server]--;

                // The dictionary entry and this local copy are both decremented, and the local
                // copy decides whether the entry is removed.
                numSub--;
                if (numSub == 0)
                {
                    Sbc.subscriptionList.Remove(clientUnsubscribeRequest.id + "_" + clientUnsubscribeRequest.view_server);
                }
                return "OK";
            }
            else
            {

                return "NOK";
            }

        }

        /// <summary>
        /// Increments the reference count under "{id}_{view_server}", adding the entry at 1 if it
        /// is new. It then refreshes the view locally and queues an UPDATE carrying the refreshed
        /// seqNum and file name. Every call refreshes and notifies, even when the view was already
        /// subscribed, and returns "OK" whatever refreshView reports.
        /// </summary>
        internal static string Subscribe(ClientSubscribeRequest clientSubscribeRequest)
        {

            int numSub = 0;
            if (Sbc.subscriptionList.TryGetValue(clientSubscribeRequest.id + "_" + clientSubscribeRequest.view_server, out numSub))
            {
                Sbc.subscriptionList[clientSubscribeRequest.id + "_" + clientSubscribeRequest.view_server]++;
            }
            else
            {
                Sbc.subscriptionList.Add(clientSubscribeRequest.id + "_" + clientSubscribeRequest.view_server, 1);
            }

            ExcelType exceltype;

            // Unknown object types fall back to WORKBOOK, the same mapping as VIEW.
            switch (clientSubscribeRequest.objType)
            {
                case ObjType.VIEW: exceltype = ExcelType.WORKBOOK; break;
                case ObjType.CELL: exceltype = ExcelType.CELL; break;
                case ObjType.COLUMN: exceltype = ExcelType.COLUMN; break;
                case ObjType.CELLMATRIX: exceltype = ExcelType.CELLMATRIX; break;
                case ObjType.SHAREDVIEW: exceltype = ExcelType.SHAREDVIEW; break;
                default: exceltype = ExcelType.WORKBOOK; break;
            }
            Metadata metadata = null;
            // Only shared views carry their own id and server inside the metadata; every other
            // type gets the short constructor.
            if (exceltype == ExcelType.SHAREDVIEW)
            {
                metadata = new Metadata(false, false, 0, 0, exceltype, false, 0,0,0, 0, clientSubscribeRequest.id, clientSubscribeRequest.view_server);
            }
            else
            {
                metadata = new Metadata(false, false, 0, 0, exceltype, false);
            }
            
            String metadataJson = JsonConvert.SerializeObject(metadata);

            View view;
            // The metadata reaches refreshView as JSON inside the View.
            view = new View(clientSubscribeRequest.id, null, null, 0, clientSubscribeRequest.view_server,"", metadataJson);

            // mvp is passed by ref, so refreshView may reassign this local variable;
            // clientSubscribeRequest.sharingObj itself is not updated through it.
            SharingObj mvp = clientSubscribeRequest.sharingObj;
            
            FileUtil.refreshView(view, 0, false, "", ref mvp);
            

            // The timestamp is milliseconds since the Unix epoch in UTC; for example, one second
            // after the epoch gives 1000.
            Message message = new Message(NotificationType.UPDATE, null, null, null, null, (long)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds), 
                clientSubscribeRequest.id, clientSubscribeRequest.view_server, ClientType.EXCEL, null, null, null, null,false);
            // seqNum and fileName are read from view after refreshView has run, so they carry the
            // view's state after the refresh.
            message.seqNum = view.seqNum;
            message.fileName = view.filename;
            var clientResponseStr = JsonConvert.SerializeObject(new ClientUpdateResponse(SSSResponseType.UPDATE, message, false));

            // Each queue has its own lock, and Pulse wakes one waiting consumer on that queue. The
            // same JSON string is queued for both the Excel and the PowerPoint consumers.
            lock (IPCommunication.MessageQueueLocker)
            {
                IPCommunication.messageQueue.AddLast(clientResponseStr);
                Monitor.Pulse(IPCommunication.MessageQueueLocker);
            }

            lock (IPCommunication.MessageQueueLockerPPT)
            {
                IPCommunication.messageQueuePPT.AddLast(clientResponseStr);
                Monitor.Pulse(IPCommunication.MessageQueueLockerPPT);
            }

            // The HistoryKeeper queue receives the View object itself rather than the JSON
            // message, and PulseAll wakes every thread waiting on its lock.
            if (Configurator.config.versioningEnabled)
            {
                lock (HistoryKeeper.MessageQueueLocker)
                {
                    HistoryKeeper.messageQueue.AddLast(view);
                    Monitor.PulseAll(HistoryKeeper.MessageQueueLocker);
                }
            }
            return "OK";
        }

        /// <summary>
        /// Unauthenticated GET. Unlike getUserFeatures, it logs the failure whether or not it
        /// rethrows; with throwException false it returns a serialized ErrorMessage.
        /// </summary>
        internal static string getGlobalFeatures(bool throwException = true)
        {
            try
            {
                return Net.doGetUTF8(Net.orchestrator, "features/global", false, null);
            }
            catch (Exception e)
            {
                log.Error("Exception in getGlobalFeatures", e);
                if (throwException)
                {
                    throw e;
                }
                return Newtonsoft.Json.JsonConvert.SerializeObject(new ErrorMessage(e.Message));
            }
        }

        internal static string getAddressBook()
        {
            try
            {
                return Net.doGetUTF8(Net.orchestrator, "addressbook/getContacts", true, null);
            }
            catch (Exception e)
            {
                log.Error("Exception in getAddressBook", e);
                throw e;
            }
        }

        internal static string getContactGroups()
        {
            try
            {
                return Net.doGetUTF8(Net.orchestrator, "addressbook/getGroups", true, null);
            }
            catch (Exception e)
            {
                log.Error("Exception in getContactGroups", e);
                throw e;
            }
        }

        /// <summary>
        /// Validates a login and, unless it is a test run, makes it the active configuration.
        /// Switching to another user name is refused while any other client type is still
        /// connected. The server URL is built from the typed address and port when an address is
        /// given; otherwise serverAddress is used as is. It returns the active config's id after a
        /// real apply, or test.id otherwise.
        /// </summary>
        internal static string ConfigureClient(ClientLogin clientLogin, ClientType clientType)
        {
            log.Debug("UI_ConfigureClient()");
            bool httpProtocol = false;
            try
            {
                log.Info("UI_ConfigureClient() " + clientLogin.serverAddress);
                // The switch check runs only when a config exists and the user name differs. Every
                // ClientType other than the caller's must report disconnected, and any type other
                // than EXCEL or POWERPOINT makes checkClientChangeConfig return false, which
                // blocks the switch.
                if (Configurator.config != null && !clientLogin.userName.Equals(Configurator.config.user_name))
                {
                    foreach (ClientType ct in Enum.GetValues(typeof(ClientType)))
                    {
                        if (!ct.Equals(clientType) && !checkClientChangeConfig(ct))
                        {
                            log.Error(Strings.ERROR_CLOSE_CLIENT_BEFORE_CHANGE_USER + ct.ToString());
                            throw new LanlerioException(Strings.ERROR_CLOSE_CLIENT_BEFORE_CHANGE_USER + ct.ToString());
                        }

                    }
                }

                String serverPath = null;
                // A typed address takes precedence over serverAddress, and useHttps sets the
                // protocol in both branches.
                if (clientLogin.serverIPAdressTextBox != null && !clientLogin.serverIPAdressTextBox.Equals(""))
                {

                    serverPath = clientLogin.serverIPAdressTextBox;
                    httpProtocol = clientLogin.useHttps;
                    if (clientLogin.serverPort != 0)
                    {
                        int start = 0, end = 0;
                        char[] tokens = { '/' };
                        for (int i = 0; i < 3; i++)
                        {
                            end = serverPath.IndexOfAny(tokens, start);
                            if (end < 0)
                            {
                                break;
                            }
                            start = end + 1;
                        }
                        if (end < 0)
                        {
                            serverPath = ((httpProtocol) ? "https" : "http")
                                    + "://" + serverPath + ":" + clientLogin.serverPort + "/orchestrator/";
                        }
                        else
                        {
                            serverPath = ((httpProtocol) ? "https" : "http") 
                                    + "://" + serverPath.Substring(0, end) + ":" + clientLogin.serverPort + serverPath.Substring(end, serverPath.Length - end) + "/orchestrator/";
                        }
                    }
                }
                else
                {
                    httpProtocol = clientLogin.useHttps;
                    serverPath = clientLogin.serverAddress;
                    
                }

                bool useProxy = false;
                string proxy = null;
                decimal port = 0;
                bool useCredentials = false;
                string userName = null;
                string password = null;
                string proxyDomain = null;

                // Proxy host and port are copied only when useProxy is set, and proxy credentials
                // only when useCredentials is set; otherwise they stay null or 0.
                if (clientLogin.useProxy)
                {
                    useProxy = true;
                    proxy = clientLogin.proxy;
                    port = clientLogin.port;
                }

                if (clientLogin.useCredentials)
                {
                    useCredentials = true;
                    userName = clientLogin.proxyUserName;
                    password = clientLogin.proxyPassword;


                }

                if (clientLogin.proxyDomain != "")
                {
                    proxyDomain = clientLogin.proxyDomain;
                }
                

                // Most settings are copied from the current Configurator.config. The login
                // supplies the server path, certificate flag, user name, password (passed through
                // CommonUtil.EncryptString), proxy settings and culture.
                var test = new Config(serverPath, clientLogin.untrusted_cert, Configurator.config.httpProtocol, 
                        Configurator.config.id, clientLogin.userName,  clientLogin.userName,
                        CommonUtil.EncryptString(clientLogin.password), 
                        useProxy, proxy, port, useCredentials, userName, password, proxyDomain,
                        clientLogin.culture, Configurator.config.notAskAgain, Configurator.config.firstRun, Configurator.config.showOpenData,
                        Configurator.config.activation, Configurator.config.formEnabled, Configurator.config.versioningEnabled, 
                        Configurator.config.versionLimits, Configurator.config.autoVersioningEnabled, Configurator.config.sharingEnabled
                        ,Configurator.config.autoHighlightsEnabled, Configurator.config.fullRibbonEnabled, Configurator.config.showTspaceButtons);
                

                // The previous config, its id and email, and the orchestrator client are captured
                // before validation. ValidateCredentials writes the new id and email into the old
                // config object as well and may replace Net.orchestrator.
                bool validCredentials = true;
                String userIdOld = Configurator.config.id;
                String emailOld = Configurator.config.email;
                Config configBeforeTest = Configurator.config;
                var orchestratorBeforeTest = Net.orchestrator;
                try
                {
                     validCredentials = ValidateCredentials(test, httpProtocol);
                }
                catch (Exception e)
                {
                    validCredentials = false;
                    log.Error("Error in API.ValidateCredentials: " + e.Message, e);
                    throw e;
                }
                // A config is applied, saved and signalled only when the credentials are valid and
                // this is not a test run. A test run, or invalid credentials, returns test.id; a
                // valid test run restores the previous config, with the identity that
                // ValidateCredentials copied into it, and the orchestrator.
                if (validCredentials && !clientLogin.testConfig)
                {
                    // Apply order: install the config, load global then user features (both throw
                    // on failure here), save, generate keys, and only then signal the waiting
                    // threads.
                    Configurator.config = test;
                    log.Info("Global feature");
                    Config.SetGlobalFeature(Newtonsoft.Json.JsonConvert.DeserializeObject<List<BELLERO.Client.Common.Feature>>(getGlobalFeatures()));
                    log.Info("Feature");
                    Config.SetUserFeature(Newtonsoft.Json.JsonConvert.DeserializeObject<List<BELLERO.Client.Common.Feature>>(getUserFeatures()));
                    // The ribbon setting is reset from simplifiedRibbon only when no id was known
                    // or the user id changed, so the same user keeps the value copied from the old
                    // config.
                    if (userIdOld == null || !userIdOld.Equals(Configurator.config.id))
                    {
                        Configurator.config.fullRibbonEnabled = !Configurator.config.simplifiedRibbon;

                    }
                    Configurator.config.updateHistoryTaskpaneLanguage = true;

                    Configurator.Save(Configurator.config);

                    // A failure to generate keys is only logged, and the login still completes.
                    if (!Util.GenerateKey())
                    {
                        log.Error("Error in generation of Keys");
                    }

                    Configurator.configSignal.Set();
                    Notify._doNotifyStartMessage.Set();
                    Notify.restartUpgrade();
                  
                } else
                {
                    if (validCredentials)
                    {
                        // Resets id and email to the values captured before validation, because
                        // ValidateCredentials wrote the new ones into this same object.
                        configBeforeTest.id = userIdOld;
                        configBeforeTest.email = emailOld;
                        Configurator.config = configBeforeTest;
                        Net.orchestrator = orchestratorBeforeTest;
                        // sbc is restarted again so it runs against the restored orchestrator
                        // rather than the one installed during validation.
                        if (Notify.sbc != null)
                        {
                            Notify.sbc.Restart();
                        }
                    }
                    return test.id;
                    
                }
            }
            catch (Exception ex)
            {
                log.Error("Error: " + ex.Message, ex);
                
                throw ex;
            }
            return Configurator.config.id;
        }

        /// <summary>
        /// Returns true only when IPCommunication reports the given client type as disconnected;
        /// unknown types and any exception give false.
        /// </summary>
        private static bool checkClientChangeConfig(ClientType client)
        {
            log.Info("checkClientChangeConfig " + client.ToString());
            try
            {
                switch (client)
                {
                    case ClientType.EXCEL:
                        {
                            if (IPCommunication.ClientDisconnect)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    case ClientType.POWERPOINT:
                        {
                            if (IPCommunication.ClientPPTDisconnect)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    default: return false;
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception in checkClientChangeConfig",ex);
            }
            return false;
        }

        /// <summary>
        /// Temporarily installs test as Configurator.config so that the calls below see it as the
        /// active config. A reply starting with "Error" or a null AuthenticationResponse restores
        /// the old config and returns false. On success, test stays installed, the user id and
        /// lower-cased email are written to both configs, Net.orchestrator becomes the temporary
        /// client, and sbc is restarted if it exists.
        /// </summary>
        public static bool ValidateCredentials(Config test, bool httpProtocol)
        {
            log.Info("ValidateCredentials(). ");
            Config oldConfig = Configurator.config;
            Configurator.config = test;
            try
            {
                long new_ts = 0;
                HttpClient tempOrchestrator = Net.getTempOrchestrator();
                // The client timestamp is DateTime.Now formatted in the current culture and placed
                // into the query string as is.
                String response = Net.doPostUTF8(tempOrchestrator, "login?action=loginFromAddin&clientTimeStamp=" + DateTime.Now.ToString(), true, "", ref new_ts, true);
                if (response.StartsWith("Error"))
                {
                    Configurator.config = oldConfig;
                    log.Info("ValidateCredentials() NOK");
                    return false;
                }

                AuthenticationResponse authResponse = AuthenticationResponse.Deserialize(response);
                if (authResponse != null)
                {
                    Configurator.config.id = authResponse.userId;
                    oldConfig.id = authResponse.userId;
                    // A null email stays null; any other email is lower-cased.
                    Configurator.config.email = authResponse.email == null ? authResponse.email : authResponse.email.ToLower();
                    oldConfig.email = authResponse.email == null ? authResponse.email : authResponse.email.ToLower();
                    Configurator.config.httpProtocol = httpProtocol;
                    Net.orchestrator = tempOrchestrator;
                    if (Notify.sbc != null)
                    {
                        Notify.sbc.Restart();
                    }
                    log.Info("ValidateCredentials() OK");
                    return true;
                }

                Configurator.config = oldConfig;
                log.Info("ValidateCredentials() NOK");
                return false;
            }
            catch (Exception e)
            {
                log.Info("ValidateCredentials() error", e);
                Configurator.config = oldConfig;
                // An "Unauthorized" LanlerioException is rethrown with the localized
                // UNAUTH_COMM_ERROR text. Every other exception propagates unchanged.
                if (e is LanlerioException && e.Message.Equals("Unauthorized"))
                {
                    throw new LanlerioException(Strings.UNAUTH_COMM_ERROR);
                }
                throw e;
            }
        }

        /// <summary>
        /// new_ts is passed on to doPostUTF8 by ref, so the caller receives whatever timestamp that
        /// call writes.
        /// </summary>
        public static List<History> checkNotification(String jsonRequest, ref long new_ts)
        {
            return JsonConvert.DeserializeObject<List<History>>(Net.doPostUTF8(Net.orchestrator, "history/checkNotification", true, jsonRequest, ref new_ts, false));
        }

        internal static string checkRecipients(string request)
        {
            long new_ts = 0;
            return Net.doPostUTF8(Net.orchestrator, "checkRecipients", true, request, ref new_ts, false);
        }

		internal static string GetForm(string jsonRequest)
        {
            long new_ts = 0;
            return Net.doPostUTF8(Net.orchestrator, "viewsMgmt/getForm", true, jsonRequest, ref new_ts, false);
        }

        /// <summary>
        /// Only id and view_server are read from the JSON and inserted into the query as given; the
        /// request is authenticated.
        /// </summary>
        internal static string GetView(string jsonRequest)
        {
            ViewObj viewObj = JsonConvert.DeserializeObject<ViewObj>(jsonRequest);

            return Net.doGetUTF8(Net.orchestrator, "viewsMgmt/getView?" + "viewId=" + viewObj.id + "&viewServer=" + viewObj.view_server, true, null);
        }

        /// <summary>
        /// Same query as GetView, on the market path and without authentication.
        /// </summary>
        internal static string GetMarketView(string jsonRequest)
        {
            ViewObj viewObj = JsonConvert.DeserializeObject<ViewObj>(jsonRequest);
            
            return Net.doGetUTF8(Net.orchestrator, "viewsMarket/getMarketView?" + "viewId=" + viewObj.id + "&viewServer=" + viewObj.view_server, false, null);
        }

        /// <summary>
        /// A queued request is done; its reply goes to the add-in on the notification pipe.
        /// </summary>
        internal static void Ack(string requestId)
        {
            log.Info("Request completed: " + requestId);
        }

        /// <summary>
        /// marketId is inserted into the query as given, and the request is not authenticated.
        /// </summary>
        internal static string GetPublishedViewDetail(string marketId)
        {
            return Net.doGetUTF8(Net.orchestrator, "viewsMarket/getPublishedViewDetail?" + "marketId=" + marketId, false, null);

        }

    }
}
