using System;
using System.Collections.Generic;
using System.Threading;
using BELLERO.Client.Common;
using BELLERO.ClientVSTO;
using log4net;
using Newtonsoft.Json;

namespace BELLERO.Notify
{
    /// <summary>
    /// Polls the orchestrator for notifications (history/checkNotification) while a user is logged
    /// in. A new version of a subscribed view is downloaded by the incoming queue, which tells the
    /// add-ins; of any other view the add-ins are told directly. isConnected follows the last poll;
    /// the outgoing queue sends only while it is true and is woken when it comes back.
    /// </summary>
    public class Sbc
    {
        private static readonly ILog log = Logger.getLogger();

        /// <summary>
        /// Subscriptions of the add-ins, counted per "id_viewServer".
        /// </summary>
        public static Dictionary<string, int> subscriptionList = new Dictionary<string, int>();

        public static int pollMilliseconds = 5000;

        public bool isConnected { get; private set; }

        private long lastCheck = 0;
        private volatile bool interrupt = false;
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly Thread thread;

        public Sbc()
        {
            thread = new Thread(SbcMain);
            thread.Name = "SSS.sbc";
            thread.IsBackground = true;
            thread.Start();
            log.Info("Started SSS.sbc thread");
        }

        /// <summary>
        /// After a login: polls at once, from the start, for the new account.
        /// </summary>
        public void Restart()
        {
            lastCheck = 0;
            wake.Set();
        }

        public void Shutdown()
        {
            interrupt = true;
            wake.Set();
            thread.Join(5000);
        }

        private void SbcMain()
        {
            while (!interrupt)
            {
                if (Configurator.isAuthenticated() && Net.orchestrator != null)
                    Check();
                wake.WaitOne(pollMilliseconds);
            }
        }

        private void Check()
        {
            List<History> histories;
            try
            {
                long new_ts = lastCheck;
                histories = API.checkNotification(JsonConvert.SerializeObject(new Dictionary<string, long> { { "timestamp", lastCheck } }), ref new_ts);
                lastCheck = new_ts;
            }
            catch (Exception e)
            {
                log.Error("Exception in checkNotification: " + e.Message);
                SetConnected(false);
                return;
            }
            SetConnected(true);
            foreach (History history in histories ?? new List<History>())
            {
                try
                {
                    View view = new View(history.view_id, null, null, history.seqNum, history.viewServer, null, null);
                    if (subscriptionList.ContainsKey(history.view_id + "_" + history.viewServer))
                    {
                        SharingObj sharingObj = null;
                        AsyncCommunication.AddIncomingAction(view, ref sharingObj);
                    }
                    else
                    {
                        IPCommunication.AddNotificationMessage(SSSResponseType.UPDATE_VIEW, new Message(NotificationType.UPDATE_VIEW, null, null, null, null, history.eventTime, history.view_id, history.viewServer, ClientType.EXCEL));
                    }
                    if (Configurator.config.versioningEnabled)
                        HistoryKeeper.DownloadMissingVersion(new List<View> { view });
                }
                catch (Exception e)
                {
                    log.Error("Exception handling notification of " + history.view_id, e);
                }
            }
        }

        private void SetConnected(bool connected)
        {
            if (connected == isConnected)
                return;
            isConnected = connected;
            log.Info("Server connection: " + connected);
            IPCommunication.AddNotificationMessage(SSSResponseType.BE_SBC_SYNCED, new SbcMessage(connected));
            if (connected)
                AsyncCommunication.TriggerOutgoingQueue();
        }
    }
}
