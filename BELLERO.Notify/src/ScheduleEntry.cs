/*
 * A property bag for one view's schedule: its ViewId and ViewServer, options, previous and next
 * deadlines, next reminder, last update time, status and an ownership flag. It has no logic of its
 * own.
 */
using System;
using Newtonsoft.Json;
using BELLERO.Client.Common;
using log4net;

namespace BELLERO.Notify
{
    public class ScheduleEntry
    {
        public string ViewId { get; set; }
        public string ViewServer { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The scheduling options.
        /// </summary>
        public SchedulingOptions Options { get; set; }

        public DateTime PreviousDeadline { get; set; }
        /// <summary>Scheduled deadline.</summary>
        public DateTime NextDeadline { get; set; }

        /// <summary>Next reminder alarm time.</summary>
        public DateTime NextReminder { get; set; }

        public DateTime LastUpdateTimestamp { get; set; }

        public ScheduleStatus Status { get; set; }

        public bool IsOwner { get; set; }
    }
}
