/*
 * Runs a pool of background workers that fetch missing history versions of views from the history
 * server. Callers pass views to the public DownloadMissingVersion, which appends them to a shared
 * linked-list queue under MessageQueueLocker and pulses the workers. Each worker takes one view at
 * a time from the head of the queue. For that view it asks the server for its version list, saves
 * every version that is absent locally, then prunes untagged local files. A failure puts the view
 * back at the tail of the queue, and Shutdown sets a flag and wakes all workers so they exit.
 */
using System;
using System.Threading;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using BELLERO.Client.Common;
using System.Collections.Concurrent;
using log4net;

namespace BELLERO.Notify
{
    public class HistoryKeeper
    {
        /// <summary>
        /// Keeps one lock object per file path; GetOrAdd returns the same object to every caller
        /// for the same path, and nothing here removes entries.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> fileLocks = new ConcurrentDictionary<string, object>();

        private static readonly ILog log = Logger.getLogger();

        private static Thread[] downloadHistoryPool = null;

        private static int numThread = 3;

        /// <summary>
        /// Holds pending views, oldest first. Code that touches it must hold MessageQueueLocker and
        /// pulse after adding, or idle workers stay asleep.
        /// </summary>
        public static LinkedList<View> messageQueue = new LinkedList<View>();

        public static object MessageQueueLocker = new object();

        /// <summary>
        /// Only Shutdown sets this flag; workers check it before and after waiting.
        /// </summary>
        private static bool interrupt = false;

        internal static object GetFileLock(string filePath)
        {
            return fileLocks.GetOrAdd(filePath, (string _) => new object());
        }

        /// <summary>
        /// Runs on the first use of HistoryKeeper, which is when the workers start. With numThread
        /// 3, the threads are named downloadHistory_1 to _3 and stored at slots 0 to 2. An
        /// exception is logged, and any threads already started keep running.
        /// </summary>
        static HistoryKeeper()
        {
            try
            {
                downloadHistoryPool = new Thread[numThread];
                for (int num = 1; num <= numThread; num++)
                {
                    Thread thread = new Thread(DownloadHistoryMain);
                    if (thread.Name == null)
                    {
                        thread.Name = "BELLERO.downloadHistory_" + num;
                    }

                    thread.Start();
                    downloadHistoryPool[num - 1] = thread;
                }

                log.Info("Started BELLERO.downloadHistory " + numThread + " threads");
            }
            catch (Exception e)
            {
                log.Error("Error in static HistoryKeeper()", e);
            }
        }

        /// <summary>
        /// The outer loop catches and logs any exception and re-enters the inner loop, so one
        /// failure does not end the worker thread.
        /// </summary>
        private static void DownloadHistoryMain()
        {
            while (!interrupt)
            {
                try
                {
                    while (!interrupt)
                    {
                        View view = null;
                        lock (MessageQueueLocker)
                        {
                            // A worker waits only when the queue is empty; Wait releases the lock
                            // while sleeping and retakes it on waking.
                            if (messageQueue.Count == 0 && !interrupt)
                            {
                                Monitor.Wait(MessageQueueLocker);
                                if (interrupt)
                                {
                                    break;
                                }
                            }

                            // The queue is checked again after waking because another worker woken
                            // by the same PulseAll may have taken the item, leaving view null for
                            // this pass.
                            if (messageQueue.Count > 0)
                            {
                                view = messageQueue.First.Value;
                                messageQueue.RemoveFirst();
                            }
                        }

                        // These settings are checked outside the lock; a dequeued view is dropped
                        // when versioning is off or no history server is set.
                        if (view != null && Configurator.config.versioningEnabled && Net.historyServer != null)
                        {
                            DownloadMissingVersion(view);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Send: ERROR", ex);
                }
            }
        }

        /// <summary>
        /// Only enqueues: when versioning is enabled it appends the views in order and wakes every
        /// worker. It then returns at once, without waiting for any download.
        /// </summary>
        public static string DownloadMissingVersion(List<View> views)
        {
            try
            {
                if (Configurator.config.versioningEnabled)
                {
                    lock (MessageQueueLocker)
                    {
                        foreach (View view in views)
                        {
                            messageQueue.AddLast(view);
                        }

                        Monitor.PulseAll(MessageQueueLocker);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception in DownloadMissingVersion", ex);
            }

            return "";
        }

        /// <summary>
        /// Asks the server which versions exist and fetches each one not yet recorded locally.
        /// Untagged local files are removed only when no fetch failed.
        /// </summary>
        private static void DownloadMissingVersion(View view)
        {
            try
            {
                if (!Configurator.config.versioningEnabled || Net.historyServer == null)
                {
                    return;
                }

                List<HistoryVersion> list = null;
                string metadata = null;
                if (view != null && view.metadata != null)
                {
                    metadata = view.metadata.ToString();
                }

                ViewObj viewObj = new ViewObj(view.id, view.view_server, metadata, null);
                try
                {
                    string data = JsonConvert.SerializeObject(viewObj);
                    long elapsed = 0L;
                    // A failed list request puts the view back at the tail and returns, so it is
                    // retried when a worker reaches it again.
                    list = JsonConvert.DeserializeObject<List<HistoryVersion>>(Net.doPostUTF8(Net.historyServer, "/history/getList", true, data, ref elapsed, false));
                }
                catch (Exception ex)
                {
                    log.Error("Exception in history/getList", ex);
                    lock (MessageQueueLocker)
                    {
                        messageQueue.AddLast(view);
                        Monitor.PulseAll(MessageQueueLocker);
                    }

                    return;
                }

                if (list != null)
                {
                    bool anyVersionFailed = false;
                    foreach (HistoryVersion remoteVersion in list)
                    {
                        // The local info file is read again for each remote version instead of
                        // once before the loop.
                        Dictionary<long, VersionInfo> localVersions = FileUtil.readInfoFileView(view);
                        string text = null;
                        try
                        {
                            if (localVersions == null || !localVersions.ContainsKey(remoteVersion.version_number))
                            {
                                long version_number = remoteVersion.version_number;
                                long fromVersion = 0L;
                                string data2 = JsonConvert.SerializeObject(new HistoryVersionRequest(viewObj, version_number, fromVersion));
                                long elapsed = 0L;
                                HistoryVersionResponse historyVersionResponse = JsonConvert.DeserializeObject<HistoryVersionResponse>(Net.doPostUTF8(Net.historyServer, "/history/getViewVersion", true, data2, ref elapsed, false));
                                // sendEmpty stays true unless the view already has a local
                                // template and a positive sequence number; for example, a view at
                                // sequence 0 is saved with sendEmpty true.
                                bool sendEmpty = true;
                                if (FileUtil.HaveView(view, ObjType.TEMPLATE) && FileUtil.getSequenceNumber(view) > 0)
                                {
                                    sendEmpty = false;
                                }

                                // Each pull response of the version is saved with the remote
                                // creation time and sender, marked as coming from history, and
                                // without taking a lock.
                                foreach (PullResponse pullResponse in historyVersionResponse.pullResponses)
                                {
                                    FileUtil.SaveView(pullResponse, view, sendEmpty, pullResponse.seqNum, remoteVersion.creation_time, setLock: false, fromHistory: true, remoteVersion.sender);
                                }
                            }
                            else if (localVersions.TryGetValue(remoteVersion.version_number, out var value) && (value.sender == null || value.sender == ""))
                            {
                                // When the version is already known locally, only a missing or
                                // empty sender is filled in from the server's entry.
                                value.sender = remoteVersion.sender;
                            }
                        }
                        catch (Exception ex2)
                        {
                            log.Error("DownloadMissingVersion: ERROR", ex2);
                            // One failed version does not stop the loop; the remaining versions
                            // are still tried.
                            anyVersionFailed = true;
                        }
                        finally
                        {
                            if (text != null && File.Exists(text))
                            {
                                File.Delete(text);
                            }

                            // After each remote version, a full collection and finalizer wait run
                            // under API.FinalizersLocker, so they never overlap other code holding
                            // that lock.
                            lock (API.FinalizersLocker)
                            {
                                GC.Collect();
                                GC.WaitForPendingFinalizers();
                            }
                        }
                    }

                    // If any version failed, the whole view is requeued and pruning is skipped, so
                    // local files are not removed on the basis of an incomplete download.
                    if (anyVersionFailed)
                    {
                        lock (MessageQueueLocker)
                        {
                            messageQueue.AddLast(view);
                            Monitor.PulseAll(MessageQueueLocker);
                        }

                        return;
                    }
                }

                // This runs when the list was fetched and every version succeeded, or when the
                // list deserialized to null, in which case null is passed.
                FileUtil.removeUntaggedFile(view, list);
            }
            catch (Exception ex3)
            {
                // Any other failure also puts the view back at the tail of the queue.
                log.Error("DownloadMissingVersion: ERROR", ex3);
                lock (MessageQueueLocker)
                {
                    messageQueue.AddLast(view);
                    Monitor.PulseAll(MessageQueueLocker);
                }
            }
        }

        /// <summary>
        /// Sets the flag and pulses so sleeping workers wake, see it and leave their loops. It does
        /// not wait for the threads to finish, and views still queued stay there.
        /// </summary>
        public static void Shutdown()
        {
            log.Info("Notify: Shutting down HistoryKeeper: start");
            interrupt = true;
            lock (MessageQueueLocker)
            {
                Monitor.PulseAll(MessageQueueLocker);
            }

            log.Info("Notify: Shutting down HistoryKeeper: done");
        }
    }
}
