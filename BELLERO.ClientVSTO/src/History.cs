/*
 * Records a view, its server, a recipient, an event time and a sequence number. Json.NET reads the
 * time from an event_time parameter into eventTime.
 */
using BELLERO.Client.Common;
using Newtonsoft.Json;

namespace BELLERO.ClientVSTO
{
    public class History
    {
        public string view_id;
        public string viewServer;
        public string recipient_id;
        public long eventTime;
        public long seqNum;

        /// <summary>
        /// Leaves every string null and eventTime zero; seqNum keeps its default of zero.
        /// </summary>
        public History()
        {
            view_id = null;
            viewServer = null;
            recipient_id = null;
            eventTime = 0;
        }

        [JsonConstructor]
        public History(string view_id, string viewServer, string recipient_id, long event_time, long seqNum)
        {
            this.view_id = view_id;
            this.viewServer = viewServer;
            this.recipient_id = recipient_id;
            this.eventTime = event_time;
            this.seqNum = seqNum;
        }
    }
}
