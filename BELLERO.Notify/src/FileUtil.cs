using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BELLERO.Client.Common;
using log4net;
using Newtonsoft.Json;

namespace BELLERO.Notify
{
    /// <summary>
    /// The local store of the views: file_path/&lt;userId|unAuth&gt;/&lt;view server&gt;/&lt;view id&gt;/ holds
    /// one data file per version (&lt;seq&gt;.csv), the latest optional files under their names and
    /// versions.sss, the VersionInfo of every version by sequence number. Files waiting in the
    /// outgoing queue are copied to &lt;user&gt;/pending/&lt;localId&gt;/.
    /// </summary>
    public static class FileUtil
    {
        private static readonly ILog log = Logger.getLogger();

        public static readonly string file_path = CommonUtil.file_path;

        private const string infoFileName = "versions.sss";

        /// <summary>
        /// The active user's folder (unAuth before a login), created when missing.
        /// </summary>
        public static string UserFolder()
        {
            string folder = Path.Combine(file_path, Configurator.isAuthenticated() ? Configurator.ActiveUserProfile.userId : "unAuth");
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string ViewFolder(string id, string viewServer)
        {
            // As CacheManager formats a view server: "host:8080/x" -> "host_8080x".
            string folder = Path.Combine(UserFolder(), (viewServer ?? "").Replace(":", "_").Replace("/", ""), id);
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static long ToUnixMs(DateTime time)
        {
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// Pulls the last version from the view server into the store; the reply names the local
        /// data file and optional files.
        /// </summary>
        public static ClientPullResponse Pull(PullRequest pullRequest, long sequenceNumber)
        {
            View view = new View(pullRequest.id, null, null, 0, pullRequest.viewServer, null, null);
            bool getTemplate = (pullRequest.optionalFilenameList != null && pullRequest.optionalFilenameList.Contains("template")) || !HaveView(view, ObjType.TEMPLATE);
            PullResponse pullResponse = API.pull(view, sequenceNumber > 0 ? sequenceNumber : pullRequest.clientSeqNum, getTemplate);
            SaveView(pullResponse, view, false, pullResponse.seqNum, ToUnixMs(DateTime.Now), false, false, null);
            List<string> optional = Directory.GetFiles(ViewFolder(view.id, view.view_server))
                .Where(f => !f.EndsWith(".csv") && !f.EndsWith(infoFileName)).ToList();
            return new ClientPullResponse(view.id, view.view_server, view.filename, optional, view.seqNum, pullRequest.sharingObj);
        }

        /// <summary>
        /// The versions kept locally, oldest first.
        /// </summary>
        public static ClientPullListResponse PullList(PullRequest pullRequest)
        {
            View view = new View(pullRequest.id, null, null, 0, pullRequest.viewServer, null, null);
            Dictionary<long, VersionInfo> info = readInfoFileView(view) ?? new Dictionary<long, VersionInfo>();
            long last = info.Count == 0 ? 0 : info.Keys.Max();
            return new ClientPullListResponse(view.id, view.view_server, info.OrderBy(i => i.Key).Select(i => i.Value).ToList(), last + 1, last);
        }

        /// <summary>
        /// Brings the view up to the server's last version; sets view.seqNum and view.filename.
        /// False when the download or the save failed.
        /// </summary>
        public static bool refreshView(View view, long sequenceNumber, bool setLock, string sender, ref SharingObj sharingObj)
        {
            try
            {
                PullResponse pullResponse = API.pull(view, sequenceNumber > 0 ? sequenceNumber : getSequenceNumber(view), !HaveView(view, ObjType.TEMPLATE));
                SaveView(pullResponse, view, false, pullResponse.seqNum, ToUnixMs(DateTime.Now), setLock, false, sender);
                return true;
            }
            catch (Exception e)
            {
                log.Error("Exception in refreshView " + view.id, e);
                return false;
            }
        }

        /// <summary>
        /// Writes a pulled version: its data file as &lt;seq of the last file&gt;.csv (an empty one
        /// when sendEmpty and the reply has no file) and its optional files, and records it. Sets
        /// view.seqNum and view.filename to the store's newest version.
        /// </summary>
        public static void SaveView(PullResponse pullResponse, View view, bool sendEmpty, long seq, long time, bool setLock, bool fromHistory, string sender)
        {
            string folder = ViewFolder(view.id, view.view_server);
            lock (HistoryKeeper.GetFileLock(folder))
            {
                Dictionary<long, VersionInfo> info = readInfoFileView(view) ?? new Dictionary<long, VersionInfo>();
                foreach (FileBlob blob in pullResponse.optionalFileList ?? new List<FileBlob>())
                {
                    // A workbook (FileType.XLS) travels as base64 of its bytes (ServerPushRequest).
                    if (blob.type == FileType.XLS)
                        File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(blob.filename)), Convert.FromBase64String(Util.Decrypt(blob.data) ?? ""));
                    else
                        File.WriteAllText(Path.Combine(folder, Path.GetFileName(blob.filename)), Util.Decrypt(blob.data) ?? "");
                }
                List<FileBlob> files = pullResponse.fileList ?? new List<FileBlob>();
                if (files.Count > 0 || sendEmpty)
                {
                    long version = files.Count > 0 ? files[files.Count - 1].sequenceNumber : seq;
                    string csvPath = Path.Combine(folder, version + ".csv");
                    // A stored version does not change; rewriting it would empty the file under an
                    // add-in that is reading it.
                    if (!info.ContainsKey(version) || !File.Exists(csvPath))
                        File.WriteAllText(csvPath, string.Concat(files.Select(f => Util.Decrypt(f.data))));
                    string templatePath = Path.Combine(folder, "template");
                    string tableMetadataPath = Path.Combine(folder, "tableMetadata");
                    info[version] = new VersionInfo(csvPath, null, File.Exists(templatePath) ? templatePath : null, File.Exists(tableMetadataPath) ? tableMetadataPath : null,
                        false, true, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(time).ToLocalTime(), version, sender, null, null, false);
                    writeInfoFileView(view, info);
                }
                if (info.Count > 0)
                {
                    view.seqNum = info.Keys.Max();
                    view.filename = info[view.seqNum].csvPath;
                }
            }
        }

        public static Dictionary<long, VersionInfo> readInfoFileView(View view)
        {
            string path = Path.Combine(ViewFolder(view.id, view.view_server), infoFileName);
            return File.Exists(path) ? JsonConvert.DeserializeObject<Dictionary<long, VersionInfo>>(File.ReadAllText(path)) : null;
        }

        private static void writeInfoFileView(View view, Dictionary<long, VersionInfo> info)
        {
            File.WriteAllText(Path.Combine(ViewFolder(view.id, view.view_server), infoFileName), JsonConvert.SerializeObject(info));
        }

        /// <summary>
        /// TEMPLATE: the view's template is stored; any other type: a version is stored.
        /// </summary>
        public static bool HaveView(View view, ObjType type)
        {
            if (type == ObjType.TEMPLATE)
                return File.Exists(Path.Combine(ViewFolder(view.id, view.view_server), "template"));
            return readInfoFileView(view)?.Count > 0;
        }

        public static long getSequenceNumber(View view)
        {
            Dictionary<long, VersionInfo> info = readInfoFileView(view);
            return info == null || info.Count == 0 ? 0 : info.Keys.Max();
        }

        /// <summary>
        /// Drops the local versions the history server no longer lists, except tagged ones.
        /// </summary>
        public static void removeUntaggedFile(View view, List<HistoryVersion> versions)
        {
            if (versions == null)
                return;
            string folder = ViewFolder(view.id, view.view_server);
            lock (HistoryKeeper.GetFileLock(folder))
            {
                Dictionary<long, VersionInfo> info = readInfoFileView(view);
                if (info == null)
                    return;
                foreach (long seq in info.Keys.ToList())
                {
                    if (!info[seq].taggedVersion && !versions.Any(v => v.version_number == seq))
                    {
                        if (info[seq].csvPath != null)
                            File.Delete(info[seq].csvPath);
                        info.Remove(seq);
                    }
                }
                writeInfoFileView(view, info);
            }
        }

        /// <summary>
        /// The add-in's push files are deleted once the view server has them.
        /// </summary>
        public static void removeFile(PushRequest pushRequest)
        {
            foreach (FileDescriptor file in (pushRequest.files ?? new List<FileDescriptor>()).Concat(pushRequest.optionalFileList ?? new List<FileDescriptor>()))
            {
                if (file.filepath != null && File.Exists(file.filepath))
                    File.Delete(file.filepath);
            }
        }

        /// <summary>
        /// Keeps a copy of a queued push's data and template, named in versionInfo, so the version
        /// can be shown while it waits.
        /// </summary>
        public static void SavePendingViewFiles(PushRequest pushRequest, ref VersionInfo versionInfo)
        {
            string folder = Path.Combine(UserFolder(), "pending", pushRequest.localId ?? pushRequest.id ?? "none");
            Directory.CreateDirectory(folder);
            string prefix = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            FileDescriptor data = pushRequest.files?.LastOrDefault(f => File.Exists(f.filepath));
            if (data != null)
            {
                versionInfo.csvPath = prefix + ".csv";
                File.Copy(data.filepath, versionInfo.csvPath);
            }
            FileDescriptor template = pushRequest.optionalFileList?.FirstOrDefault(f => f.filename == "template" && File.Exists(f.filepath));
            if (template != null)
            {
                versionInfo.templatePath = prefix + ".template";
                File.Copy(template.filepath, versionInfo.templatePath);
            }
        }

        public static void RemovePendingViewFiles(VersionInfo versionInfo)
        {
            foreach (string path in new[] { versionInfo?.csvPath, versionInfo?.templatePath })
            {
                if (path != null && File.Exists(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// The versions of a view kept locally.
        /// </summary>
        public static List<VersionInfo> GetVersionInfo(VersionInfoRequest request)
        {
            return PullList(new PullRequest(request.id, request.viewServer, null, 0)).versionsInfo;
        }

        /// <summary>
        /// Hides or shows the version whose time (milliseconds since 1970) is targetTimestamp.
        /// </summary>
        public static bool UpdateVersionInfo(VersionInfoRequest request)
        {
            View view = new View(request.id, null, null, 0, request.viewServer, null, null);
            string folder = ViewFolder(view.id, view.view_server);
            lock (HistoryKeeper.GetFileLock(folder))
            {
                Dictionary<long, VersionInfo> info = readInfoFileView(view);
                VersionInfo version = info?.Values.FirstOrDefault(v => ToUnixMs(v.timestamp).ToString() == request.targetTimestamp);
                if (version == null)
                    return false;
                version.hide = request.hide;
                writeInfoFileView(view, info);
                return true;
            }
        }
    }
}
