/*
 * Both ways into the schedules, HandleFormUpdate and the one-minute timer running CheckDeadlines,
 * read the whole JSON file, change entries and write it back while holding the lock on the single
 * instance. Because of that lock their read-modify-write cycles never interleave. The file is the
 * only state, and nothing is kept in memory between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BELLERO.Client.Common;
using log4net;
using Newtonsoft.Json;

namespace BELLERO.Notify
{
    /// <summary>
    /// The schedules of the user's views (schedules.sss in the user's folder). A timer checks
    /// them every minute: a passed reminder is shown once, a passed deadline without an update
    /// makes the entry OVERDUE. An update of the view completes the entry.
    /// </summary>
    public class SchedulingManager
    {
        private static readonly ILog log = Logger.getLogger();
        private static readonly object instanceLock = new object();
        private static SchedulingManager instance;

        private readonly Timer timer;

        public static SchedulingManager Instance
        {
            get
            {
                lock (instanceLock)
                {
                    // The first access creates the instance, and with it the timer.
                    return instance ?? (instance = new SchedulingManager());
                }
            }
        }

        private SchedulingManager()
        {
            // The first check runs one minute after creation and then every minute; keeping the
            // timer in a field keeps it referenced while the instance lives.
            timer = new Timer(_ => CheckDeadlines(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        private static string FileName()
        {
            return Path.Combine(FileUtil.UserFolder(), "schedules.sss");
        }

        private List<ScheduleEntry> Read()
        {
            // A missing file reads as an empty list.
            return File.Exists(FileName()) ? JsonConvert.DeserializeObject<List<ScheduleEntry>>(File.ReadAllText(FileName())) : new List<ScheduleEntry>();
        }

        private void Write(List<ScheduleEntry> entries)
        {
            File.WriteAllText(FileName(), JsonConvert.SerializeObject(entries));
        }

        /// <summary>
        /// An update of the view was sent at lastRefreshMs (milliseconds since 1970).
        /// </summary>
        public void HandleFormUpdate(string viewId, string viewServer, long lastRefreshMs)
        {
            try
            {
                lock (this)
                {
                    List<ScheduleEntry> entries = Read();
                    // An entry is matched on both view id and view server; only the first match is
                    // updated.
                    ScheduleEntry entry = entries.FirstOrDefault(e => e.ViewId == viewId && e.ViewServer == viewServer);
                    if (entry == null)
                        return;
                    // Milliseconds since 1970 UTC, turned into local time to match NextDeadline,
                    // which CheckDeadlines compares with DateTime.Now; e.g. 86400000 is 1970-01-02
                    // 00:00 UTC.
                    entry.LastUpdateTimestamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(lastRefreshMs).ToLocalTime();
                    // An update at or before the deadline completes the entry; a later one only
                    // records the time and leaves the status as it was.
                    if (entry.LastUpdateTimestamp <= entry.NextDeadline)
                        entry.Status = ScheduleStatus.COMPLETED;
                    Write(entries);
                }
            }
            catch (Exception e)
            {
                log.Error("Exception in HandleFormUpdate", e);
            }
        }

        private void CheckDeadlines()
        {
            try
            {
                lock (this)
                {
                    List<ScheduleEntry> entries = Read();
                    DateTime now = DateTime.Now;
                    // Only PENDING entries are checked. A passed deadline is handled first, so its
                    // reminder is then never shown.
                    foreach (ScheduleEntry entry in entries.Where(e => e.Status == ScheduleStatus.PENDING))
                    {
                        if (entry.NextDeadline < now)
                        {
                            entry.Status = ScheduleStatus.OVERDUE;
                        }
                        else if (entry.NextReminder != default(DateTime) && entry.NextReminder < now)
                        {
                            // Clearing the reminder before showing it, and writing the list below,
                            // makes it show only once.
                            entry.NextReminder = default(DateTime);
                            CustomApplicationContext.ShowNotification(Strings.SPREADSHEETSPACE, entry.Description + ": " + entry.NextDeadline.ToString("g"));
                        }
                    }
                    // With no entries nothing is written, so no file is created.
                    if (entries.Count > 0)
                        Write(entries);
                }
            }
            catch (Exception e)
            {
                log.Error("Exception in CheckDeadlines", e);
            }
        }
    }
}
