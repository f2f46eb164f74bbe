/*
 * Runs two background worker threads. One downloads and refreshes views taken from an in-memory
 * incoming queue. The other sends push, push-update and unlock operations from a saved outgoing
 * queue, grouped into one element per local id. The static constructor creates the wait events,
 * starts the incoming thread, loads the saved outgoing queue and only then starts the outgoing
 * thread. Public methods add, delete, suspend, resume and acknowledge operations under the
 * outgoing queue's lock, save it to a per-user file and set an auto-reset event to wake the
 * sender. Results reach clients through IPCommunication message queues and tray notifications, and
 * Shutdown sets a manual quit event that both threads watch.
 */
using log4net;
using BELLERO.Client.Common;
using static BELLERO.Client.Common.Error;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BELLERO.Notify
{
    /// <summary>
    /// All members are static, and the static constructor runs before the first member is used, so
    /// calling any method starts both worker threads.
    /// </summary>
    class AsyncCommunication
    {
        private static ILog log = Logger.getLogger();

        /// <summary>
        /// The outgoing thread calls this with "sync" and a tooltip while an operation is being
        /// sent, and with two nulls once no sendable work is left.
        /// </summary>
        public delegate void UpdateIconDelegateType(string iconName = null, string tooltipText = null);
        /// <summary>
        /// Set from outside; while it is null, the icon calls are skipped by the null-conditional
        /// invoke.
        /// </summary>
        public static UpdateIconDelegateType updateIconDelegate;

        private static Thread inThread = null, outThread = null;

        /// <summary>
        /// Views waiting for download, first in first out. It is locked on itself, filled by
        /// AddIncomingAction and emptied one view per wake-up of the incoming thread.
        /// </summary>
        private static LinkedList<(View view, SharingObj sharingObj)> incomingQueue = new LinkedList<(View, SharingObj)>();
        /// <summary>
        /// Elements in sending order, each holding an ordered list of operations for one local id
        /// and tagged with a user id. Elements of other users can sit in it but are skipped by
        /// every lookup that filters on the active user. It is locked on itself and saved to disk
        /// after changes.
        /// </summary>
        private static LinkedList<OutgoingElement> outgoingQueue = new LinkedList<OutgoingElement>();

        /// <summary>
        /// Auto-reset events: a Set releases one waiting WaitAny and then clears, so several Sets
        /// made before the thread waits again give only one wake-up. For that reason the worker
        /// threads set their own event again while work remains.
        /// </summary>
        private static AutoResetEvent _inEvent, _outEvent;
        /// <summary>
        /// Manual-reset, so once set it stays set, and both thread loops and the retry delay all
        /// see it.
        /// </summary>
        private static ManualResetEvent _quitEvent;

        /// <summary>
        /// Per-element failure count at which a failure is reported and the element paused; a 452
        /// status is exempt from it and keeps retrying.
        /// </summary>
        private const int MAX_ERROR_RETRY = 2;

        /// <summary>
        /// Order matters here. The events are created before the threads, because both loops wait
        /// on them as soon as they start, and the saved queue is loaded before the outgoing thread
        /// starts, so its first pass sees the restored operations.
        /// </summary>
        static AsyncCommunication()
        {
            try
            {
                _inEvent = new AutoResetEvent(false);
                _outEvent = new AutoResetEvent(false);
                _quitEvent = new ManualResetEvent(false);

                inThread = new Thread(AsyncCommunicationIncomingMain);
                if (inThread.Name == null)
                    inThread.Name = "SSS.asyncCommunication_in";
                inThread.Start();
                log.Info("Started " + inThread.Name + " thread");

                outThread = new Thread(AsyncCommunicationOutgoingMain);
                if (outThread.Name == null)
                    outThread.Name = "SSS.asyncCommunication_out";

                //Need read queue from file or deadlock can happen (error on thread using file wait forever)
                ReadQueueFromFile();

                // ReadQueueFromFile sets _outEvent when it restores work, so this thread's first
                // wait returns at once.
                outThread.Start();
                log.Info("Started " + outThread.Name + " thread");

            }
            catch (Exception e)
            {
                // Errors are only logged and not rethrown, so the type still initialises with
                // whatever was created before the failure.
                log.Error("Error in static AsyncCommunication()", e);
            }
        }

        /// <summary>
        /// Loop of the incoming thread: it waits for quit or _inEvent, takes the head view under
        /// the lock and downloads it after releasing the lock, until _quitEvent is set.
        /// </summary>
        private static void AsyncCommunicationIncomingMain()
        {
            View view = null;
            SharingObj sharingObj = null;

            // Quit comes first because WaitAny returns the lowest index among signalled handles,
            // so quit wins when both are set.
            WaitHandle[] waitHandles = new WaitHandle[] { _quitEvent, _inEvent };

            // Minus one millisecond means wait without a time-out.
            TimeSpan timeOut = TimeSpan.FromMilliseconds(-1);

            while (true)
            {
                int i = WaitHandle.WaitAny(waitHandles, timeOut);
                try
                {
                    switch (i)
                    {
                        //Quit
                        case 0:
                            return;

                        //Event triggered
                        case 1:
                            {
                                // Cleared on each pass so that a wake-up with an empty queue
                                // downloads nothing instead of repeating the previous view.
                                view = null;
                                sharingObj = null;

                                //Get element
                                lock (incomingQueue)
                                {
                                    if (incomingQueue.Count > 0)
                                    {
                                        var incomingElement = incomingQueue.First.Value;
                                        view = incomingElement.view;
                                        sharingObj = incomingElement.sharingObj;
                                        incomingQueue.RemoveFirst();
                                        // Views queued together set the auto-reset event once:
                                        // the next wake-up takes the rest.
                                        if (incomingQueue.Count > 0)
                                            _inEvent.Set();
                                    }
                                }

                                // The download runs outside the lock so producers are not blocked
                                // during it; a failed refresh puts the view back through
                                // AddIncomingAction.
                                if (view != null)
                                    DownloadUpdatedView(view, ref sharingObj);

                                break;
                            }
                        default:
                            break;
                    }
                }
                catch (TaskCanceledException)
                {
                    log.Info("SSS.asyncCommunication_in has been cancelled!");
                    // Setting the manual quit event makes the next WaitAny here return 0, and it
                    // also ends the outgoing thread.
                    _quitEvent.Set();
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// Loop of the outgoing thread. Each pass picks one operation under the lock and sends it
        /// without the lock. It then applies the result under the lock again and re-arms _outEvent
        /// if sendable work remains. Finally it waits with back-off when the send failed and a
        /// retry is due.
        /// </summary>
        private static void AsyncCommunicationOutgoingMain()
        {
            // Used only by the retry back-off at the end of a pass; MAX_MS_DELAY and DELAY_STEP
            // feed the same calculation.
            Random _random = new Random();
            int MAX_MS_DELAY = 60000;
            int DELAY_STEP = 2000;

            string unlockResponse = null;

            PushResponse pushResponse = null;
           
            OutgoingElement outgoingElement = null;
            OutgoingOperation outgoingOperation = null;

            WaitHandle[] waitHandles = new WaitHandle[] { _quitEvent, _outEvent };

            TimeSpan timeOut = TimeSpan.FromMilliseconds(-1);

            while (true)
            {
                var i = WaitHandle.WaitAny(waitHandles, timeOut);
                try
                {
                    switch (i)
                    {
                        //Quit
                        case 0:
                            return;

                        //Event triggered
                        case 1:
                            {
                                // The previous pass's results are cleared so that a pass with
                                // nothing to send, or a send that fails before assigning them,
                                // does not act on stale values.
                                outgoingElement = null;
                                outgoingOperation = null;
                                pushResponse = null;
                                unlockResponse = null;

                                lock (outgoingQueue)
                                {
                                    //If there is outgoing request pending and connection active
                                    if (Notify.sbc.isConnected)
                                    {
                                        // Nothing is picked while disconnected, so
                                        // outgoingOperation stays null and the pass only reaches
                                        // the icon check at the end.
                                        if (outgoingQueue.Count > 0)
                                        {
                                            //Get first element
                                            outgoingElement = GetFirstElement();
                                            // GetFirstElement skips paused elements, other users'
                                            // elements and elements with nothing left to send, so
                                            // it can return null while the queue is not empty.
                                            if (outgoingElement != null)
                                            {
                                                //Get first element, this could contains more than one operation
                                                outgoingOperation = GetFirstOperation(outgoingElement);
                                                // Send still not done operations to the server
                                                outgoingOperation.inProgress = true;
                                                // inProgress is set under the lock before sending,
                                                // so SuspendAllOperations leaves this operation
                                                // unsuspended and reports that one is running.
                                                SetSyncIcon(outgoingOperation);
                                            }
                                        }
                                    }
                                }

                                // Holds the exception text of a failed call for the retry-limit
                                // handling further down.
                                string exception_message = null;
                                // The network calls below run without the queue lock, so other
                                // threads may add, delete or suspend operations meanwhile; every
                                // change to shared element fields takes the lock again.
                                if (outgoingOperation != null)
                                {
                                    switch (outgoingOperation.operationType)
                                    {
                                        case BELLERO.Client.Common.SSSGetType.PushView:
                                            try
                                            {
                                                pushResponse = API.push(outgoingOperation.pushRequest);
                                                exception_message = null;
                                            }
                                            catch (TaskCanceledException tce)
                                            {
                                                log.Error("Exception in AsyncCommunication: task canceled exception");
                                                exception_message = tce.Message;
                                                // A failed call is turned into a response with
                                                // status 452. The result handling counts it as a
                                                // failure but never reports it at the retry limit;
                                                // instead it moves the element behind another
                                                // sendable one, or waits. The break leaves the
                                                // switch and skips the success check.
                                                pushResponse = new Client.Common.PushResponse(outgoingElement.viewId, outgoingElement.viewServer, 0, 452, exception_message, null, null, "");
                                                break;
                                            }
                                            catch (Exception e)
                                            {
                                                log.Error("Exception in AsyncCommunication: push", e);
                                                exception_message = e.Message;
                                                pushResponse = new Client.Common.PushResponse(outgoingElement.viewId, outgoingElement.viewServer, 0, 452, exception_message, null, null, "");
                                                break;
                                            }

                                            // On 200, the element takes the view id, server and
                                            // next sequence number assigned by the server, and
                                            // later PushUpdate operations of the same element copy
                                            // these into their requests.
                                            if (pushResponse != null && pushResponse.statusCode == 200)
                                            {
                                                lock (outgoingQueue)
                                                {
                                                    //Update element with new viewId
                                                    outgoingElement.viewId = pushResponse.viewId;
                                                    outgoingElement.viewServer = pushResponse.viewServer;
                                                    outgoingElement.nextSeqNumAvailable = pushResponse.nextSeqNumAvailable;
                                                }

                                                //Add to CacheManager
                                                CacheManager.Instance.AddOwnedView(outgoingOperation.pushRequest, pushResponse);
                                            }
                                            break;

                                        case BELLERO.Client.Common.SSSGetType.PushUpdate:

                                            String response = "";
                                            try
                                            {
                                                // Under the lock, the request takes the element's
                                                // current view id and server, which an earlier
                                                // PushView in the same element may have set after
                                                // this operation was queued. Unless the push is
                                                // forced, its file numbers are moved up to the
                                                // element's next free sequence number when they lie
                                                // below it.
                                                lock (outgoingQueue)
                                                {
                                                    //Update viewId if changed
                                                    if ((outgoingOperation.pushRequest.id != outgoingElement.viewId) && (outgoingElement.viewId != null))
                                                        outgoingOperation.pushRequest.id = outgoingElement.viewId;
                                                    if ((outgoingOperation.pushRequest.viewServer != outgoingElement.viewServer) && (outgoingElement.viewServer != null))
                                                        outgoingOperation.pushRequest.viewServer = outgoingElement.viewServer;

                                                    //Update sequence number if not forcePush
                                                    if (outgoingOperation.pushRequest.forcePush == false)
                                                        UpdateSequenceNumber(outgoingOperation, outgoingElement.nextSeqNumAvailable);
                                                }
                                                
                                                // The reply is raw JSON and is deserialized below
                                                // only when this call did not throw.
                                                response = API.pushUpdate(outgoingOperation.pushRequest);
                                                exception_message = null;
                                            }
                                            catch (TaskCanceledException tce)
                                            {
                                                log.Error("Exception in AsyncCommunication: task canceled exception");
                                                exception_message = tce.Message;
                                                pushResponse = new Client.Common.PushResponse(outgoingElement.viewId, outgoingElement.viewServer, 0, 452, exception_message, null, null, "");
                                                break;
                                            }
                                            catch (Exception e)
                                            {
                                                log.Error("Exception in AsyncCommunication: pushUpdate", e);
                                                exception_message = e.Message;
                                                pushResponse = new Client.Common.PushResponse(outgoingElement.viewId, outgoingElement.viewServer, 0, 452, exception_message, null, null, "");
                                                break;
                                            }

                                            // A reply whose status is not 200 falls through to the
                                            // failure handling below.
                                            pushResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<PushResponse>(response);
                                            if (pushResponse != null && pushResponse.statusCode == 200)
                                            {
                                                lock (outgoingQueue)
                                                {
                                                    // Only the next sequence number changes, since id
                                                    // and server were already set on the request above.
                                                    outgoingElement.nextSeqNumAvailable = pushResponse.nextSeqNumAvailable;
                                                }

                                                //Update data on Scheduling Manager
                                                SchedulingManager.Instance.HandleFormUpdate(outgoingOperation.pushRequest.id, outgoingOperation.pushRequest.viewServer, Convert.ToInt64(pushResponse.lastRefresh));
                                            }
                                            break;

                                        // Success is judged from the reply text, not from a status
                                        // code. pushResponse stays null here, which selects the
                                        // unlock branches of the result handling.
                                        case BELLERO.Client.Common.SSSGetType.UnlockView:
                                            try
                                            {
                                                unlockResponse = API.unlockSharing(Newtonsoft.Json.JsonConvert.SerializeObject(outgoingOperation.viewSharing));
                                            }
                                            catch (Exception e)
                                            {
                                                log.Error("Exception in AsyncCommunication: unlock", e);
                                                // unlockResponse stays null after an exception, so
                                                // the result takes the generic failure branch with
                                                // pushResponse null.
                                                exception_message = e.Message;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                }

                                // Both flags are decided under the lock but acted on after it, so
                                // the back-off delay never holds the queue lock.
                                bool hasSucceed = false, needWait = false;
                                lock (outgoingQueue)
                                {
                                    // Both are null when nothing was picked, and then only the
                                    // re-arm check at the end of the lock runs.
                                    if ((outgoingElement != null) && (outgoingOperation != null))
                                    {
                                        //When operation done remove from queue
                                        if ((pushResponse != null) && (pushResponse.statusCode == 200))
                                        {
                                            // A successful push stays in the element with its 200
                                            // response stored, which GetFirstOperation skips;
                                            // AckCompletedPendingAction can remove it later.
                                            ClientPushResponse cePushResponse = new ClientPushResponse(BELLERO.Client.Common.SSSResponseType.SSSError, outgoingElement.localId, outgoingOperation.pushRequest.requestId, outgoingOperation.operationType, pushResponse);

                                            //Success push response
                                            outgoingOperation.pushResponse = cePushResponse;
                                            outgoingOperation.inProgress = false;

                                            // Reset error counter
                                            outgoingElement.errorCounter = 0;

                                            // completedCount counts operations kept with a 200
                                            // response. With three operations of which two were
                                            // already done, it becomes 3 and equals Count. The
                                            // element is then paused, so GetFirstElement and
                                            // HasPendingOperations stop seeing it.
                                            outgoingElement.completedCount++;

                                            //If no more operations pause element
                                            if (outgoingElement.outgoingOperations.Count == outgoingElement.completedCount)
                                                outgoingElement.paused = true;

                                            // After the lock is released, this leads to removing
                                            // the operation's pending view files.
                                            hasSucceed = true;

                                            //Save queue to file
                                            WriteQueueToFile();

                                            //Add response in message queue
                                            API.Ack(outgoingOperation.pushRequest.requestId);

                                            //If auth user not anonymous add notification message
                                            if (outgoingElement.userId == Configurator.ActiveUserProfile.userId)
                                            {
                                                // Only the active user's clients are told. They get
                                                // first the raw push response, then a
                                                // FORM_UPDATE_RESPONSE message that is also copied
                                                // to the PowerPoint queue. Each Pulse wakes one
                                                // thread waiting on that locker.
                                                string message = Newtonsoft.Json.JsonConvert.SerializeObject(cePushResponse);
                                                lock (IPCommunication.MessageQueueLocker)
                                                {
                                                    log.Info("add push response message: " + message);
                                                    IPCommunication.messageQueue.AddLast(message);
                                                    System.Threading.Monitor.Pulse(IPCommunication.MessageQueueLocker); /* we notify the waiting thread that now the queue is not empty */
                                                }

                                                //Create message
                                                Message message2 = new Message(BELLERO.Client.Common.NotificationType.FORM_UPDATE_RESPONSE, null, null, null, null, Convert.ToInt64(pushResponse.lastRefresh), outgoingOperation.pushRequest.id, outgoingOperation.pushRequest.viewServer, 0);
                                                // nextSeqNumAvailable was just updated from this
                                                // reply, so minus one is the number just stored; a
                                                // reply of 8 gives seqNum 7.
                                                message2.seqNum = outgoingElement.nextSeqNumAvailable - 1;
                                                ClientUpdateResponse clientUpdateResponse = new ClientUpdateResponse(BELLERO.Client.Common.SSSResponseType.SSSSuccess, message2);

                                                string message3 = Newtonsoft.Json.JsonConvert.SerializeObject(clientUpdateResponse);
                                                lock (IPCommunication.MessageQueueLocker)
                                                {
                                                    log.Info("add Message: " + message3);
                                                    IPCommunication.messageQueue.AddLast(message3);
                                                    System.Threading.Monitor.Pulse(IPCommunication.MessageQueueLocker); /* we notify the waiting thread that now the queue is not empty */
                                                }

                                                /* store the message in a separate queue just for PowerPoint operations */
                                                lock (IPCommunication.MessageQueueLockerPPT)
                                                {
                                                    IPCommunication.messageQueuePPT.AddLast(message3);
                                                    System.Threading.Monitor.Pulse(IPCommunication.MessageQueueLockerPPT); /* we notify the waiting thread that now the queue is not empty */
                                                }

                                                // Automatic updates finish without a toast.
                                                // Creations and manual updates show one, with the
                                                // creation text chosen for PushView.
                                                if (outgoingOperation.operationType == BELLERO.Client.Common.SSSGetType.PushView || outgoingOperation.pushRequest.isAutomatic == false)
                                                {
                                                    String message4 = String.Format(Client.Common.Strings.NOTIFICATION_OPERATION_COMPLETED_UPDATE_MESSAGE, outgoingOperation.pushRequest.description);
                                                    if (outgoingOperation.operationType == BELLERO.Client.Common.SSSGetType.PushView)
                                                        message4 = String.Format(Client.Common.Strings.NOTIFICATION_OPERATION_COMPLETED_CREATION_MESSAGE, outgoingOperation.pushRequest.description);

                                                    //Add notification message for user
                                                    CustomApplicationContext.ShowNotification(Client.Common.Strings.NOTIFICATION_OPERATION_COMPLETED_TITLE, message4);
                                                }
                                            }
                                        }
                                        else if (unlockResponse != null && !unlockResponse.StartsWith("{\"SSS_ERROR\""))
                                        {
                                            // Reset error counter
                                            outgoingElement.errorCounter = 0;

                                            // A successful unlock is removed at once rather than
                                            // kept for acknowledgement, so completedCount is not
                                            // changed.
                                            outgoingElement.outgoingOperations.Remove(outgoingOperation);

                                            //If no more operations pause element
                                            if (outgoingElement.outgoingOperations.Count == 0)
                                                outgoingElement.paused = true;

                                            //Save queue to file
                                            WriteQueueToFile();
                                        }
                                        else if (unlockResponse != null && unlockResponse.StartsWith("{\"SSS_ERROR\""))
                                        {
                                            // On the first server error the element stays active,
                                            // and because needWait stays false, the re-arm below
                                            // retries it at once without delay. The second error
                                            // reaches MAX_ERROR_RETRY and is reported, which
                                            // pauses the element and resets the counter.
                                            outgoingElement.errorCounter++;
                                            if (outgoingElement.errorCounter == MAX_ERROR_RETRY)
                                            {
                                                SendErrorMessageToClient(outgoingElement, outgoingOperation, pushResponse, unlockResponse);
                                            }
                                        }
                                        else
                                        {
                                            // Any other outcome is a failure: a non-200 or missing
                                            // push reply, a push call that threw, or an unlock
                                            // that threw. By default the thread waits before the
                                            // retry.
                                            needWait = true;
                                            // Mark that the request has failed
                                            outgoingElement.errorCounter++;

                                            bool retryLimitReached = false;
                                            // At the limit, every failure except 452 is reported
                                            // and pauses the element; a 452 goes on to the
                                            // handling below with no limit.
                                            if (outgoingElement.errorCounter >= AsyncCommunication.MAX_ERROR_RETRY)
                                            {
                                                if (pushResponse == null || pushResponse.statusCode != 452)
                                                {
                                                    log.Error("AsyncCommunication: Max error retry limit reached");
                                                    if (pushResponse == null)
                                                    {
                                                        if (exception_message == null)
                                                            exception_message = "";
                                                        else
                                                            exception_message = Newtonsoft.Json.JsonConvert.SerializeObject(new Client.Common.Error.ErrorMessage(exception_message));
                                                            
                                                        // With no response at all, a status 498 response is
                                                        // built. It carries the exception text as serialized
                                                        // ErrorMessage JSON, or an empty text when there was
                                                        // none, so the client still receives a push
                                                        // response.
                                                        pushResponse = new Client.Common.PushResponse(outgoingElement.viewId, outgoingElement.viewServer, 0, 498, exception_message, null, null, "");
                                                    }
                                                    SendErrorMessageToClient(outgoingElement, outgoingOperation, pushResponse, unlockResponse);
                                                    retryLimitReached = true;
                                                }
                                            }

                                            if (!retryLimitReached)
                                            {
                                                // Handle bad sequence number
                                                if (pushResponse != null && pushResponse.statusCode == 403)
                                                {
                                                    // Status 403 is treated as a bad sequence number.
                                                    // The metadata is parsed from the request to learn
                                                    // whether the view is a co-edit.
                                                    Metadata metadata = Newtonsoft.Json.JsonConvert.DeserializeObject<Metadata>(outgoingOperation.pushRequest.metadata);
                                                    long operationSequenceNumber = 0;
                                                    if (outgoingOperation.pushRequest?.files != null && outgoingOperation.pushRequest.files[0] != null)
                                                        operationSequenceNumber = outgoingOperation.pushRequest.files[0].sequenceNumber;

                                                    // Coauto update automatic recovery of next sequenceNumber prossible push
                                                    // Coedit creation also, file to be pushed have no sequenceNumber
                                                    if ((metadata.excelType == ExcelType.CoEdit && operationSequenceNumber > 0) || outgoingOperation.pushRequest.forcePush)
                                                    {
                                                        // Co-edit operations whose first file already had a
                                                        // number, and forced pushes, renumber every file
                                                        // from the server's next free number and retry
                                                        // without waiting; a reply of 12 with three files
                                                        // gives 12, 13 and 14. errorCounter is not reset, so
                                                        // a second failure in a row reaches the limit.
                                                        int fileIndex = 0;
                                                        operationSequenceNumber = pushResponse.nextSeqNumAvailable;
                                                        if (outgoingOperation.pushRequest.files != null)
                                                        {
                                                            foreach (var file in outgoingOperation.pushRequest.files)
                                                            {
                                                                file.sequenceNumber = operationSequenceNumber + fileIndex;
                                                                fileIndex++;
                                                            }
                                                        }
                                                        needWait = false;
                                                    }
                                                    else
                                                    {
                                                        // Any other 403 is reported and the element paused.
                                                        log.Error("AsyncCommunication: Bad sequence number");
                                                        SendErrorMessageToClient(outgoingElement, outgoingOperation, pushResponse, unlockResponse);
                                                    }
                                                }
                                                else if (pushResponse != null && pushResponse.statusCode == 452)
                                                {
                                                    // Change element order if not is first
                                                    if (HasOtherFirstElement(outgoingElement))
                                                    {
                                                        // Moving this element to the back lets another
                                                        // sendable element go first without delay. When it
                                                        // is the only one, the thread waits and then retries
                                                        // it.
                                                        outgoingQueue.Remove(outgoingElement);
                                                        outgoingQueue.AddLast(outgoingElement);
                                                        needWait = false;
                                                    }
                                                }
                                                else
                                                {
                                                    // Every other status is reported and pauses the
                                                    // element; only statuses other than 500 and 429 are
                                                    // also logged. A null response below the limit is
                                                    // not reported and is retried after the wait.
                                                    if  (pushResponse != null && pushResponse.statusCode != 500 && pushResponse.statusCode != 429)
                                                    {
                                                        log.Error("AsyncCommunication: (" + pushResponse.statusCode + ") " + pushResponse.message);
                                                        SendErrorMessageToClient(outgoingElement, outgoingOperation, pushResponse, unlockResponse);
                                                    }
                                                    else if (pushResponse != null)
                                                    {
                                                        SendErrorMessageToClient(outgoingElement, outgoingOperation, pushResponse, unlockResponse);
                                                    }
                                                }
                                            }

                                            // Update IPC queue with with not hasSucceed
                                            WriteQueueToFile();
                                        }
                                    }

                                    // Check if still have something to process on queue to trigger thread and verify not other element;
                                    // while the server is unreachable the poller triggers it when the connection is back
                                    if (outgoingQueue.Count > 0)
                                    {
                                        // Because _outEvent is auto-reset, the thread re-arms
                                        // itself while sendable work remains; otherwise the sync
                                        // icon is cleared.
                                        if (GetFirstElement() != null && Notify.sbc.isConnected)
                                            _outEvent.Set();
                                        else
                                            RemoveSyncIcon();
                                    }
                                    else
                                        RemoveSyncIcon();
                                }

                                // Runs after the lock is released, so the file cleanup does not
                                // hold up other users of the queue.
                                if (hasSucceed)
                                {
                                  //Delete none views in metadata cache
                                  if (outgoingOperation != null)
                                     FileUtil.RemovePendingViewFiles(outgoingOperation.versionInfo);
                                }
                                else
                                {
                                    // Waiting on _quitEvent instead of sleeping lets Shutdown end
                                    // the thread during the delay.
                                    if (needWait)
                                    {
                                        //Wait with max limit and exponential delay with random value to avoid operation retries at same time
                                        try
                                        {
                                            var retryNumber = outgoingElement.errorCounter;
                                            // Retry delay grows with errorCounter and is capped at
                                            // MAX_MS_DELAY. With DELAY_STEP 2000: errorCounter 1
                                            // gives an upper limit of 4000, 2 gives 8000, 5 or
                                            // more gives 60000. The cap is taken before the cast,
                                            // so the counter of a 452, which has no retry limit,
                                            // cannot overflow it.
                                            var upperMillisecondLimit = (int)Math.Min(MAX_MS_DELAY, DELAY_STEP * Math.Pow(2d, retryNumber));
                                            // Random.Next excludes the upper bound, so
                                            // errorCounter 1 waits 2000 to 3999 ms. After a report
                                            // the counter is back to 0, giving 1000 to 1999 ms.
                                            var retryDelayMilliseconds = _random.Next(upperMillisecondLimit / 2, upperMillisecondLimit);
                                            if (_quitEvent.WaitOne(TimeSpan.FromMilliseconds(retryDelayMilliseconds)))
                                                return;
                                        }
                                        catch (Exception e)
                                        {
                                            log.Error("Exception in wait to retry", e);
                                        }
                                    }
                                }

                                break;
                            }
                        default:
                            break;
                    }
                }
                catch (TaskCanceledException)
                {
                    log.Info("SSS.asyncCommunication_out has been cancelled!");
                    _quitEvent.Set();
                }
                catch (Exception e)
                {
                    // Other exceptions are logged and the loop waits for the next trigger; a pass
                    // that throws before the re-arm check does not set _outEvent again.
                    log.Error("SSS.asyncCommunication_out exception", e);
                }
            }
        }

        /// <summary>
        /// Removes, from the element with the given local id, every operation whose version
        /// sequence number is at or above the requested one, and deletes their pending view files.
        /// For example, operations numbered 3, 4 and 5 with seqNum 4 leave only 3. Returns false
        /// when the active user has no element with that local id.
        /// </summary>
        public static bool DeleteOutgoingAction(PendingVersion pendingVersionDelete)
        {
            lock (outgoingQueue)
            {
                long seqNum = pendingVersionDelete.versionInfo.sequenceNumber;
                log.Info("Delete operations present in outgoing queue from seqNum: " + seqNum);
                
                OutgoingElement outgoingElement = GetOutgoingElement(pendingVersionDelete.localId);
                if (outgoingElement != null)
                {
                    if (seqNum == 1)
                    {
                        foreach (var outgoingOperation in outgoingElement.outgoingOperations)
                        {
                            FileUtil.RemovePendingViewFiles(outgoingOperation.versionInfo);
                        }
                        // seqNum 1 covers the whole history, so the element itself is removed
                        // instead of being emptied.
                        outgoingQueue.Remove(outgoingElement);
                    }
                    else
                    {
                        // Matches are collected first and removed afterwards, because changing a
                        // LinkedList during its foreach throws.
                        List<OutgoingOperation> removeOutgoingOperation = new List<OutgoingOperation>();
                        foreach (var outgoingOperation in outgoingElement.outgoingOperations)
                        {
                            if (outgoingOperation.versionInfo.sequenceNumber >= seqNum)
                                removeOutgoingOperation.Add(outgoingOperation);
                        }

                        // Delete required files and not completed operations in queue
                        foreach (var outgoingOperation in removeOutgoingOperation)
                        {
                            FileUtil.RemovePendingViewFiles(outgoingOperation.versionInfo);
                            outgoingElement.outgoingOperations.Remove(outgoingOperation);
                        }

                        //If no more operations delete element
                        if (outgoingElement.outgoingOperations.Count == 0)
                            outgoingQueue.Remove(outgoingElement);

                    }

                    //Save queue to file
                    WriteQueueToFile();

                    // Wakes the outgoing thread so it looks at the queue and the sync icon again
                    // after the deletion.
                    _outEvent.Set();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Removes the first operation with the given request id, but only when its version
        /// sequence number is the highest in the element, and decrements completedCount for it.
        /// With operations 5 and 6 and the request on 5, nothing is removed and false is returned.
        /// An emptied element is removed from the queue.
        /// </summary>
        public static bool AckCompletedPendingAction(PendingVersion pendingVersionAck)
        {
            lock (outgoingQueue)
            {
                string requestId = pendingVersionAck.requestId;
                log.Info("Delete operations present in outgoing queue for requestId: " + requestId);

                OutgoingElement outgoingElement = GetOutgoingElement(pendingVersionAck.localId);
                if (outgoingElement != null)
                {
                    // Starts at -1 so that any sequence number, 0 included, becomes the first
                    // maximum.
                    long lastSequenceNumber = -1;
                    OutgoingOperation deleteOutgoingOperation = null;
                    foreach (var outgoingOperation in outgoingElement.outgoingOperations)
                    {
                        if (outgoingOperation.versionInfo.sequenceNumber > lastSequenceNumber)
                            lastSequenceNumber = outgoingOperation.versionInfo.sequenceNumber;
                        if (deleteOutgoingOperation == null)
                        {
                            if (outgoingOperation.pushRequest.requestId.Equals(requestId))
                                deleteOutgoingOperation = outgoingOperation;
                        }
                    }

                    // Delete first found completed request if it is in last snapshot
                    if (deleteOutgoingOperation != null && deleteOutgoingOperation.versionInfo.sequenceNumber == lastSequenceNumber)
                    {
                        outgoingElement.outgoingOperations.Remove(deleteOutgoingOperation);
                        outgoingElement.completedCount--;
                    }
                    else
                        return false;

                    //If no more operations delete element
                    if (outgoingElement.outgoingOperations.Count == 0)
                        outgoingQueue.Remove(outgoingElement);

                        //Save queue to file
                    WriteQueueToFile();

                    _outEvent.Set();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Removes every UnlockView operation from each active-user element with this view id and
        /// server; emptied elements are paused, not removed. Returns true when at least one element
        /// matched, even if none held an unlock operation.
        /// </summary>
        internal static bool DeleteUnlockAction(string viewId, string viewServer)
        {
            lock (outgoingQueue)
            {
                List<OutgoingElement> outgoingElements = GetOutgoingElement(viewId, viewServer);
                if (outgoingElements != null && outgoingElements.Count > 0)
                {
                    foreach (var outgoingElement in outgoingElements)
                    { 
                        List<OutgoingOperation> removeOutgoingOperation = new List<OutgoingOperation>();
                        foreach (var outgoingOperation in outgoingElement.outgoingOperations)
                        {
                            if (outgoingOperation.operationType == BELLERO.Client.Common.SSSGetType.UnlockView)
                                removeOutgoingOperation.Add(outgoingOperation);
                        }

                        // Delete Unlock operations
                        foreach (var outgoingOperation in removeOutgoingOperation)
                            outgoingElement.outgoingOperations.Remove(outgoingOperation);

                        //If no more operations pause element
                        if (outgoingElement.outgoingOperations.Count == 0)
                            outgoingElement.paused = true;

                        //Save queue to file
                        WriteQueueToFile();

                        _outEvent.Set();
                    }
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// status true pauses the element; false resumes it and clears each operation's error
        /// status and paused flag. Nothing is saved or signalled when the status is unchanged, but
        /// true is still returned if the element exists.
        /// </summary>
        public static bool SetStatusOutgoingAction(PendingVersion pendingVersion, bool status)
        {
            lock (outgoingQueue)
            {
                log.Info("Set status operations present in outgoing queue: " + status);

                OutgoingElement outgoingElement = GetOutgoingElement(pendingVersion.localId);
                if (outgoingElement != null)
                {
                    if (outgoingElement.paused != status)
                    {
                        outgoingElement.paused = status;
                        if (!status)
                        {
                            foreach (var outgoingOperation in outgoingElement.outgoingOperations)
                            {
                                // -1 replaces the status code that SendErrorMessageToClient stored
                                // when the operation failed.
                                outgoingOperation.versionInfo.statusCode = -1;
                                outgoingOperation.versionInfo.paused = status;
                            }
                        }
                        //Save queue to file
                        WriteQueueToFile();

                        _outEvent.Set();
                    }
                    return true;
                }
                else
                    log.Error("PendingVersion with seqNum " + pendingVersion.versionInfo.sequenceNumber + " not found");

                return false;
            }
        }

        /// <summary>
        /// The tooltip text depends on the operation type; any other type gets an empty text.
        /// </summary>
        private static void SetSyncIcon(OutgoingOperation outgoingOperation)
        {
            if (outgoingOperation != null)
            {
                string message = "";
                if (outgoingOperation.operationType == BELLERO.Client.Common.SSSGetType.PushUpdate)
                    message = String.Format(Client.Common.Strings.NOTIFY_TOOLTIP_UPDATING, outgoingOperation.pushRequest.description);
                else if (outgoingOperation.operationType == BELLERO.Client.Common.SSSGetType.PushView)
                    message = String.Format(Client.Common.Strings.NOTIFY_TOOLTIP_CREATING, outgoingOperation.pushRequest.description);
                else if (outgoingOperation.operationType == BELLERO.Client.Common.SSSGetType.UnlockView)
                    message = "Unlock Coedit";

                updateIconDelegate?.Invoke("sync", message);
            }
        }

        /// <summary>
        /// Passes null for both, the same as the delegate's default arguments.
        /// </summary>
        private static void RemoveSyncIcon()
        {
            updateIconDelegate?.Invoke(null, null);
        }

        /// <summary>
        /// Shared failure path. It pauses the element, clears inProgress and resets errorCounter,
        /// so the element is not sent again until SetStatusOutgoingAction or AddOutgoingAction
        /// un-pauses it. Push failures store the error response on the operation and its status on
        /// versionInfo, then reach the active user's client and a toast; unlock failures only show
        /// a toast.
        /// </summary>
        private static void SendErrorMessageToClient(OutgoingElement outgoingElement, OutgoingOperation outgoingOperation, PushResponse pushResponse, string unlockResponse)
        {
            outgoingElement.paused = true;
            outgoingOperation.inProgress = false;
            outgoingElement.errorCounter = 0;

            if (pushResponse != null)
            {
                ClientPushResponse cePushResponse = new ClientPushResponse(Client.Common.SSSResponseType.SSSError, outgoingElement.localId, outgoingOperation.pushRequest.requestId, outgoingOperation.operationType, pushResponse);

                //Error push response
                outgoingOperation.pushResponse = cePushResponse;
                // This stays on versionInfo until a resume resets it to -1.
                outgoingOperation.versionInfo.statusCode = pushResponse.statusCode;

                //If auth user not anonymous add notification message
                if (outgoingElement.userId == Configurator.ActiveUserProfile.userId)
                {
                    string message = Newtonsoft.Json.JsonConvert.SerializeObject(cePushResponse);
                    lock (IPCommunication.MessageQueueLocker)
                    {
                        log.Info("add push response message: " + message);
                        IPCommunication.messageQueue.AddLast(message);
                        System.Threading.Monitor.Pulse(IPCommunication.MessageQueueLocker); /* we notify the waiting thread that now the queue is not empty */
                    }

                    string message2 = String.Format(Client.Common.Strings.NOTIFICATION_OPERATION_FAILED_UPDATE_MESSAGE, outgoingOperation.pushRequest.description);
                    if (outgoingOperation.operationType == BELLERO.Client.Common.SSSGetType.PushView)
                        message2 = String.Format(Client.Common.Strings.NOTIFICATION_OPERATION_FAILED_CREATION_MESSAGE, outgoingOperation.pushRequest.description);

                    //Add notification message for user
                    CustomApplicationContext.ShowNotification(Client.Common.Strings.NOTIFICATION_OPERATION_FAILED_TITLE, message2);
                }
            }
            else if (unlockResponse != null)
            {
                //If auth user not anonymous add notification message
                if (outgoingElement.userId == Configurator.ActiveUserProfile.userId)
                {
                    string message2 = String.Format(Client.Common.Strings.NOTIFICATION_OPERATION_FAILED_UNLOCK_MESSAGE, outgoingOperation.pushRequest.description);

                    //Add notification message for user
                    CustomApplicationContext.ShowNotification(Client.Common.Strings.NOTIFICATION_OPERATION_FAILED_TITLE, message2);
                }
            }
        }

        /// <summary>
        /// Returns the first element that is not paused, belongs to the active user and has an
        /// operation to send, in queue order. The callers here hold the queue lock.
        /// </summary>
        public static OutgoingElement GetFirstElement()
        {
            foreach (var queueElement in outgoingQueue)
            {
                if (queueElement.paused == false && queueElement.userId == Configurator.ActiveUserProfile.userId && GetFirstOperation(queueElement) != null)
                    return queueElement;
            }
            return null;
        }

        /// <summary>
        /// Returns the first operation that is not suspended and not completed, or null. A
        /// completed push stays in the list until it is acknowledged.
        /// </summary>
        public static OutgoingOperation GetFirstOperation(OutgoingElement outgoingElement)
        {
            foreach (var outgoingOperation in outgoingElement.outgoingOperations)
            {
                // A stored 200 marks the operation done. An error response stored by
                // SendErrorMessageToClient does not, so a failed operation is sent again once its
                // element is resumed.
                if (outgoingOperation.suspended == false && outgoingOperation.pushResponse?.pushResponse?.statusCode != 200)
                    return outgoingOperation;
            }
            return null;
        }

        /// <summary>
        /// Uses the same filter as GetFirstElement but excludes thisOe. It tells the 452 path
        /// whether moving the element to the back lets anything else go first, and it is called
        /// under the queue lock.
        /// </summary>
        public static bool HasOtherFirstElement(OutgoingElement thisOe)
        { 
           foreach (var queueElement in outgoingQueue)
            {
                if (queueElement.paused == false && queueElement.userId == Configurator.ActiveUserProfile.userId && !queueElement.Equals(thisOe) && GetFirstOperation(queueElement) != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes the view through FileUtil.refreshView. On success it posts a
        /// FORM_UPDATE_RESPONSE to the main and PowerPoint message queues; on a false result it
        /// re-queues the view. An exception is only logged, and the view is not re-queued.
        /// </summary>
        public static void DownloadUpdatedView(View view, ref SharingObj sharingObj)
        {
            try
            {
                if (FileUtil.refreshView(view, 0, true, "", ref sharingObj) == true)
                {
                    //Create message
                    Message message2 = new Message(BELLERO.Client.Common.NotificationType.FORM_UPDATE_RESPONSE, null, null, null, null, (Int64)(DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1))).TotalMilliseconds, view.id, view.view_server, 0);
                    message2.seqNum = view.seqNum;
                    message2.fileName = view.filename;
                    ClientUpdateResponse clientUpdateResponse = new ClientUpdateResponse(BELLERO.Client.Common.SSSResponseType.SSSSuccess, message2);

                    string message = Newtonsoft.Json.JsonConvert.SerializeObject(clientUpdateResponse);
                    lock (IPCommunication.MessageQueueLocker)
                    {
                        log.Info("add Message: " + message);
                        IPCommunication.messageQueue.AddLast(message);
                        System.Threading.Monitor.Pulse(IPCommunication.MessageQueueLocker); /* we notify the waiting thread that now the queue is not empty */
                    }
                    /* store the message in a separate queue just for PowerPoint operations */
                    lock (IPCommunication.MessageQueueLockerPPT)
                    {
                        IPCommunication.messageQueuePPT.AddLast(message);
                        System.Threading.Monitor.Pulse(IPCommunication.MessageQueueLockerPPT); /* we notify the waiting thread that now the queue is not empty */
                    }
                }
                else // exception on processing the file data, we should retry until the data is consistent
                {
                    log.Error("Error downloading update for view: " + view.id + " view_server: " + view.view_server);
                    // The view goes to the tail, so other queued views are processed first. There
                    // is no retry limit, and AddIncomingAction sets _inEvent, so the retry follows
                    // without delay.
                    AsyncCommunication.AddIncomingAction(view, ref sharingObj);
                }
            }
            catch (Exception e)
            {
                log.Error("DownloadUpdatedView Exception: ", e);
            }
            return;
        }

        /// <summary>
        /// Appends the view to the tail and signals the incoming thread; it can be called from any
        /// thread, including the incoming thread itself.
        /// </summary>
        public static void AddIncomingAction(View view, ref SharingObj sharingObj)
        {
            lock (incomingQueue)
            {
                log.Info("Adding view to incoming queue");
                incomingQueue.AddLast((view, sharingObj));

                _inEvent.Set();
            }
        }

        /// <summary>
        /// Finds or creates the active user's element for localId, appends the operation, saves the
        /// queue and wakes the sender. A new element for a PushUpdate takes the request's view id
        /// and server. An existing element is resumed, each operation's error status is cleared,
        /// and view id and server are taken from viewSharing when present.
        /// </summary>
        public static void AddOutgoingAction(string localId, OutgoingOperation outgoingOperation)
        {
            lock (outgoingQueue)
            {
                log.Info("Adding operation to outgoing queue");

                OutgoingElement outgoingElement = GetOutgoingElement(localId);
                if (outgoingElement == null)
                {
                    outgoingElement = new OutgoingElement(localId);
                  
                    //Store viewId and viewServer if sharing operation
                    if (outgoingOperation.operationType == BELLERO.Client.Common.SSSGetType.PushUpdate)
                    {
                        outgoingElement.viewId = outgoingOperation.pushRequest.id;
                        outgoingElement.viewServer = outgoingOperation.pushRequest.viewServer;
                    }                  

                    outgoingQueue.AddLast(outgoingElement);
                }
                else
                {
                    outgoingElement.paused = false;

                    foreach (var oo in outgoingElement.outgoingOperations)
                    {
                        oo.versionInfo.statusCode = -1;
                        oo.versionInfo.paused = false;
                    }

                    if (outgoingOperation.viewSharing != null)
                    {
                        outgoingElement.viewId = outgoingOperation.viewSharing.sharing_id;
                        outgoingElement.viewServer = outgoingOperation.viewSharing.sharing_view_server;
                    }
                }

                //Reset sequenceNumber of new snapshot if already have views
                if (outgoingOperation.pushRequest != null && !outgoingOperation.pushRequest.forcePush && outgoingElement.outgoingOperations.Count > 0)
                {
                    // For a non-forced request appended behind earlier operations, numbering
                    // continues after the last file of the last operation, even one that is
                    // completed and awaiting acknowledgement. A last file of 9 lets a PushUpdate
                    // whose first file is below 10 start at 10.
                    OutgoingOperation oo = outgoingElement.outgoingOperations.Last.Value;
                    if (oo != null && oo.pushRequest != null && oo.pushRequest.files != null && oo.pushRequest.files.Count > 0)
                        UpdateSequenceNumber(outgoingOperation, oo.pushRequest.files[oo.pushRequest.files.Count - 1].sequenceNumber + 1);
                }
                
                outgoingElement.outgoingOperations.AddLast(outgoingOperation);

                //Save queue to file
                WriteQueueToFile();

                _outEvent.Set();
            }
        }

        /// <summary>
        /// Applies only to a PushUpdate with files and a positive next number, and only when the
        /// first file lies below that number. Files 4 and 5 with next 7 become 7 and 8, and
        /// versionInfo takes 8; files already at or above the next number keep their values.
        /// </summary>
        private static void UpdateSequenceNumber(OutgoingOperation outgoingOperation, long nextSeqNumAvailable)
        {
            if (outgoingOperation.operationType == BELLERO.Client.Common.SSSGetType.PushUpdate)
            {
                // Recovery of next sequenceNumber prossible push
                if (nextSeqNumAvailable > 0 && outgoingOperation.pushRequest != null && outgoingOperation.pushRequest.files != null && outgoingOperation.pushRequest.files[0].sequenceNumber < nextSeqNumAvailable)
                {
                    int i = 0;
                    foreach (var file in outgoingOperation.pushRequest.files)
                    {
                        file.sequenceNumber = nextSeqNumAvailable + i;
                        i++;
                    }
                    outgoingOperation.versionInfo.sequenceNumber = outgoingOperation.pushRequest.files[outgoingOperation.pushRequest.files.Count - 1].sequenceNumber;
                }
            }
        }

        /// <summary>
        /// True when the active user has any unpaused element, even if all its operations are
        /// suspended or done.
        /// </summary>
        public static bool HasPendingOperations()
        {
            lock (outgoingQueue)
            {
                foreach (var outgoingElement in outgoingQueue)
                {
                    if (outgoingElement.userId == Configurator.ActiveUserProfile.userId && !outgoingElement.paused)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// True while the outgoing thread is sending an operation of an unpaused active-user
        /// element.
        /// </summary>
        public static bool HasPendingInProgressOperations()
        {
            lock (outgoingQueue)
            {
                foreach (var outgoingElement in outgoingQueue)
                {
                    if (outgoingElement.userId == Configurator.ActiveUserProfile.userId && !outgoingElement.paused)
                    {
                        foreach (var outgoingOperation in outgoingElement.outgoingOperations)
                        {
                            if (outgoingOperation.inProgress)
                                return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Marks every operation of the active user's unpaused elements as suspended, except one
        /// being sent. That one is left alone and reported by returning true, so the caller knows a
        /// send is still running. GetFirstOperation skips suspended operations, so nothing more is
        /// sent, and paused elements are not touched.
        /// </summary>
        public static bool SuspendAllOperations()
        {
            bool hasInProgressOperation = false;
            lock (outgoingQueue)
            {
                foreach (var outgoingElement in outgoingQueue)
                {
                    if (outgoingElement.userId == Configurator.ActiveUserProfile.userId && !outgoingElement.paused)
                    {
                        foreach (var outgoingOperation in outgoingElement.outgoingOperations)
                        {
                            if (outgoingOperation.inProgress)
                                hasInProgressOperation = true;
                            else
                                outgoingOperation.suspended = true;
                        }
                    }
                }

                //Save queue to file
                WriteQueueToFile();

                return hasInProgressOperation;
            }
        }

        /// <summary>
        /// Same as the overload above, but only for the first unpaused element whose local id or
        /// view id equals id.
        /// </summary>
        public static bool SuspendAllOperations(string id)
        {
            bool hasInProgressOperation = false;
            lock (outgoingQueue)
            {
                foreach (var outgoingElement in outgoingQueue)
                {
                    if (outgoingElement.userId == Configurator.ActiveUserProfile.userId && !outgoingElement.paused)
                    {
                        if (outgoingElement.localId == id || outgoingElement.viewId == id)
                        {
                            foreach (var outgoingOperation in outgoingElement.outgoingOperations)
                            {
                                if (outgoingOperation.inProgress)
                                    hasInProgressOperation = true;
                                else
                                    outgoingOperation.suspended = true;
                            }
                            break;
                        }
                    }
                }

                //Save queue to file
                WriteQueueToFile();

                return hasInProgressOperation;
            }
        }

        /// <summary>
        /// For the first matching element, each suspended operation becomes a PendingVersion handed
        /// to DeleteOutgoingAction. That call removes it and every later-numbered operation, or the
        /// whole element for seqNum 1. Deletion runs after the walk, and taking the lock again
        /// there works because Monitor locks are re-entrant on the same thread.
        /// </summary>
        public static void DeleteAllSuspendedOperations(string id)
        {
            lock (outgoingQueue)
            {
                List<PendingVersion> deletePendingVersion = new List<PendingVersion>();
                foreach (var outgoingElement in outgoingQueue)
                {
                    if (outgoingElement.userId == Configurator.ActiveUserProfile.userId && !outgoingElement.paused)
                    {
                        if (outgoingElement.localId == id || outgoingElement.viewId == id)
                        {
                            var node = outgoingElement.outgoingOperations.First;
                            while (node != null)
                            {
                                var nextNode = node.Next;
                                if (node.Value.suspended)
                                {
                                    OutgoingOperation outgoingOperation = node.Value;
                                    PendingVersion pendingVersion = new PendingVersion(outgoingOperation.pushRequest?.localId, outgoingOperation.pushRequest?.id, outgoingOperation.pushRequest?.viewServer, outgoingOperation.versionInfo, outgoingOperation.pushRequest?.requestId);
                                    deletePendingVersion.Add(pendingVersion);
                                }
                                node = nextNode;
                            }
                            break;
                        }
                    }
                }

                foreach (var pendingVersion in deletePendingVersion)
                    AsyncCommunication.DeleteOutgoingAction(pendingVersion);
            }
        }

        /// <summary>
        /// Collects every operation of every element of the active user, paused or not and
        /// suspended or not, and deletes each through DeleteOutgoingAction. Once a seqNum 1
        /// operation removes its element, further calls for that element return false.
        /// </summary>
        public static void DeleteAllViewsSuspendedOperations()
        {
            try
            {
                lock (outgoingQueue)
                {
                    List<PendingVersion> deletePendingVersion = new List<PendingVersion>();
                    foreach (var outgoingElement in outgoingQueue)
                    {
                        if (outgoingElement.userId == Configurator.ActiveUserProfile.userId)
                        {
                            // Add all operations to delete list
                            var node = outgoingElement.outgoingOperations.First;
                            while (node != null)
                            {
                                var nextNode = node.Next;
                                OutgoingOperation outgoingOperation = node.Value;
                                PendingVersion pendingVersion = new PendingVersion(outgoingOperation.pushRequest?.localId, outgoingOperation.pushRequest?.id, outgoingOperation.pushRequest?.viewServer, outgoingOperation.versionInfo, outgoingOperation.pushRequest?.requestId);
                                deletePendingVersion.Add(pendingVersion);
                                node = nextNode;
                            }
                        }
                    }

                    foreach (var pendingVersion in deletePendingVersion)
                        AsyncCommunication.DeleteOutgoingAction(pendingVersion);
                }
            }
            catch (Exception e)
            {
                log.Error("Exception in DeleteAllViewsSuspendedOperations", e);
            }
        }

        /// <summary>
        /// Clears suspended on all operations of the active user, paused elements included, and
        /// saves. It does not set _outEvent, so sending resumes at the next trigger.
        /// </summary>
        public static void RestartAllSuspendedOperations()
        {
            lock (outgoingQueue)
            {
                foreach (var outgoingElement in outgoingQueue)
                {
                    if (outgoingElement.userId == Configurator.ActiveUserProfile.userId)
                    {
                        foreach (var outgoingOperation in outgoingElement.outgoingOperations)
                        {
                            if (outgoingOperation.suspended)
                                outgoingOperation.suspended = false;
                        }
                    }
                }

                //Save queue to file
                WriteQueueToFile();
            }
        }

        /// <summary>
        /// Returns the first element of the active user with this local id, or null. The lock is
        /// re-entrant, so callers already holding it can use this.
        /// </summary>
        public static OutgoingElement GetOutgoingElement(string localId)
        {
            lock (outgoingQueue)
            {
                foreach (var outgoingElement in outgoingQueue)
                {
                    if (outgoingElement.userId == Configurator.ActiveUserProfile.userId && outgoingElement.localId == localId)
                        return outgoingElement;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns all active-user elements with this view id and server; the list is empty, not
        /// null, when none match.
        /// </summary>
        public static List<OutgoingElement> GetOutgoingElement(string viewId, string viewServer)
        {
            List<OutgoingElement> ret = new List<OutgoingElement>();

            lock (outgoingQueue)
            {
                foreach (var outgoingElement in outgoingQueue)
                {
                    if (outgoingElement.userId == Configurator.ActiveUserProfile.userId && outgoingElement.viewId == viewId && outgoingElement.viewServer == viewServer)
                        ret.Add(outgoingElement);
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the last operation appended to the element, completed or not, or null when the
        /// element is missing or empty.
        /// </summary>
        public static OutgoingOperation GetLastOutgoingOperation(string localId)
        {
            lock (outgoingQueue)
            {
                OutgoingElement outgoingElement = GetOutgoingElement(localId);
                
                if (outgoingElement != null && outgoingElement.outgoingOperations != null && outgoingElement.outgoingOperations.Count > 0)
                    return outgoingElement.outgoingOperations.Last?.Value;
 
                return null;
            }
        }

        /// <summary>
        /// Loads the queue from outgoingQueue.sss in the active user's folder under
        /// FileUtil.file_path, or in the unAuth folder when no one is signed in. A missing or empty
        /// file gives a new empty queue; a read or parse error is logged and leaves the queue as it
        /// was.
        /// </summary>
        public static void ReadQueueFromFile()
        {
            try
            {
                lock (outgoingQueue)
                {
                    string fileName = Path.Combine(Path.Combine(FileUtil.file_path, Configurator.isAuthenticated() ? Configurator.ActiveUserProfile.userId : "unAuth"), "outgoingQueue.sss");
                    if (System.IO.File.Exists(fileName))
                    {
                        string text = System.IO.File.ReadAllText(fileName);
                        if (text != null && text != "")
                        {
                            // Replaces the queue object, so anything queued in memory before the
                            // call is dropped.
                            outgoingQueue = Newtonsoft.Json.JsonConvert.DeserializeObject<LinkedList<OutgoingElement>>(text);

                            _outEvent.Set();
                            return;
                        }
                    }

                    outgoingQueue = new LinkedList<OutgoingElement>();
                }
            }
            catch (Exception e)
            {
                log.Error("Error on read outgoinQueue file: ", e);
            }
        }

        /// <summary>
        /// Writes the whole queue as JSON over the same file ReadQueueFromFile reads, in the folder
        /// chosen by the sign-in state at the time of writing. Errors are only logged, so the
        /// in-memory queue carries on even when saving fails.
        /// </summary>
        private static void WriteQueueToFile()
        {
            try
            {
                lock (outgoingQueue)
                {
                    string text = Newtonsoft.Json.JsonConvert.SerializeObject(outgoingQueue);

                    string fileName = Path.Combine(Path.Combine(FileUtil.file_path, Configurator.isAuthenticated() ? Configurator.ActiveUserProfile.userId : "unAuth"), "outgoingQueue.sss");
                    System.IO.File.WriteAllText(fileName, text);
                }
            }
            catch (Exception e)
            {
                log.Error("Error on write outgoinQueue file: ", e);
            }
        }

        /// <summary>
        /// Asks for one pass of the outgoing thread; several calls before it waits again give a
        /// single pass.
        /// </summary>
        public static void TriggerOutgoingQueue()
        {
            _outEvent.Set();
        }

        /// <summary>
        /// Sets the quit event and returns without joining the threads. A send already under way
        /// finishes first, and a thread in its back-off delay returns at once.
        /// </summary>
        public static void Shutdown()
        {
            log.Info("Notify: Shutting down AsyncCommunication: start");

            _quitEvent.Set(); //To terminate IncomingRequest and OutgoingRequest Threads

            log.Info("Notify: Shutting down AsyncCommunication: done");
        }

        /// <summary>
        /// Returns a new list holding the same element objects: changing the list leaves the queue
        /// alone, but changes to elements are shared. Returns null on an exception.
        /// </summary>
        internal static List<OutgoingElement> getOutgoingQueueList()
        {
            try
            {
                lock (outgoingQueue)
                {
                    return outgoingQueue.ToList<OutgoingElement>();
                }
            }
            catch (Exception e)
            {
                log.Error("exception in getOutgoingQueueList", e);
                return null;
            }
        }
    }
}
