// Stand-in (replacement) for the outside servers, for running and testing here: the view server
// (push, push update, pull) and the history server (version list, one version's content).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BELLERO.Stubs
{
    internal partial class Server
    {
        /// <summary>
        /// The tutorial of the users file: a workbook view with one version, whose template is
        /// the workbook file beside the users file and whose cell data is empty.
        /// </summary>
        private void AddTutorial(JObject tutorial)
        {
            long now = NextTimestamp();
            var view = new StoredView
            {
                Id = Str(tutorial, "id"),
                ViewServer = viewServerName,
                Owner = new User { Id = "0", Email = (Str(tutorial, "owner") ?? "").ToLowerInvariant() },
                Description = Str(tutorial, "description"),
                Metadata = new JObject { ["excelType"] = "WORKBOOK" }.ToString(Formatting.None),
                ForEveryUser = true,
                CreationTime = now,
                LastUpdate = now,
                NextSeq = 2
            };
            byte[] workbook = File.ReadAllBytes(Path.Combine(users.Folder, Str(tutorial, "workbook")));
            view.OptionalFiles["template"] = Blob("template", 0, Convert.ToBase64String(workbook), "XLS");
            view.Versions.Add(new StoredVersion
            {
                Number = 1,
                Time = now,
                Sender = view.Owner.Email,
                Files = new JArray(Blob(null, 1, "", "CELL")),
                OptionalFiles = new JArray(view.OptionalFiles.Values)
            });
            views[view.Id] = view;
        }

        /// <summary>
        /// A FileBlob as the clients send it unencrypted: its data is base64 of the envelope
        /// {honey_ballooning, keys, data, algorithm NONE}.
        /// </summary>
        private static JObject Blob(string filename, long sequenceNumber, string data, string type)
        {
            string envelope = new JObject { ["honey_ballooning"] = false, ["keys"] = null, ["data"] = data, ["algorithm"] = "NONE" }.ToString(Formatting.None);
            return new JObject
            {
                ["filename"] = filename,
                ["sequenceNumber"] = sequenceNumber,
                ["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(envelope)),
                ["type"] = type
            };
        }

        /// <summary>
        /// PushResponse as Common's PushResponse reads it; lastRefresh is the push time in
        /// milliseconds (AsyncCommunication converts it with Convert.ToInt64).
        /// </summary>
        private static Reply PushReply(StoredView view, int statusCode, string message, long time)
        {
            return Reply.Json(new JObject
            {
                ["viewId"] = view.Id,
                ["viewServer"] = view.ViewServer,
                ["nextSeqNumAvailable"] = view.NextSeq,
                ["statusCode"] = statusCode,
                ["message"] = message,
                ["authenticationResponse"] = null,
                ["authorizationResponse"] = new JObject
                {
                    ["authorize"] = statusCode != 408,
                    ["message"] = message,
                    ["statusCode"] = statusCode
                },
                ["lastRefresh"] = time.ToString()
            });
        }

        private static long SeqOf(JToken file)
        {
            return Long(file, "sequenceNumber", 0);
        }

        /// <summary>
        /// POST /viewserver/push (new view) and /viewserver/push/{id} (update) with a
        /// ServerPushRequest. The files are stored as sent (their data is opaque here).
        /// Rules: a new view keeps its files' sequence numbers (numbered from 1 when they start
        /// below 1); an update whose first file is numbered below the view's next free number is
        /// stale: HTTP 200 with statusCode 403 and nextSeqNumAvailable (the callers read the
        /// status from the body; an HTTP error would throw before they see it). An update of an
        /// unknown view is HTTP 404 (API.pushUpdate matches "NotFound"), of a view the caller is
        /// not a member of statusCode 408. An update without files changes description, metadata
        /// and recipients only. Every stored version notifies the view's audience.
        /// </summary>
        private Reply Push(Request r, string id)
        {
            JObject body = r.Object();
            JArray files = body["fileList"] as JArray ?? new JArray();
            long now = NextTimestamp();
            StoredView view;

            if (id == null)
            {
                view = new StoredView
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ViewServer = Str(body, "viewServer") ?? viewServerName,
                    Owner = r.User,
                    CreationTime = now
                };
                if (files.Count > 0 && SeqOf(files[0]) < 1)
                {
                    for (int i = 0; i < files.Count; i++)
                    {
                        files[i]["sequenceNumber"] = i + 1;
                    }
                }
                views[view.Id] = view;
            }
            else
            {
                view = FindView(id);
                if (view == null)
                {
                    return Reply.Error(404, "View not found");
                }
                if (!IsMember(view, r.User))
                {
                    return PushReply(view, 408, "Not allowed to update this view", now);
                }
                if (files.Count > 0 && SeqOf(files[0]) < view.NextSeq)
                {
                    return PushReply(view, 403, "Bad sequence number", now);
                }
            }

            List<string> before = view.Permissions.Select(p => p.Mail).ToList();
            if (body["usersPermission"] is JArray)
            {
                view.Permissions = ReadPermissions(body["usersPermission"]);
            }
            view.Description = Str(body, "description") ?? view.Description;
            view.Metadata = MetadataText(body["metadata"]) ?? view.Metadata;

            foreach (JToken optional in body["optionalFileList"] as JArray ?? new JArray())
            {
                view.OptionalFiles[Str(optional, "filename") ?? ""] = optional;
            }

            if (files.Count > 0)
            {
                var version = new StoredVersion
                {
                    Number = SeqOf(files[files.Count - 1]),
                    Time = now,
                    Sender = r.User.Email,
                    Files = files,
                    OptionalFiles = new JArray(view.OptionalFiles.Values)
                };
                view.Versions.Add(version);
                view.NextSeq = version.Number + 1;
                view.LastUpdate = now;
                Notify(view, r.User, Audience(view), version.Number, now);
            }
            else
            {
                // Only the recipients added by this push hear about the view.
                Notify(view, r.User, Audience(view).Where(m => !before.Contains(m)), view.NextSeq - 1, now);
            }
            return PushReply(view, 200, "OK", now);
        }

        /// <summary>
        /// PullResponse {id, fileList, optionalFileList, seqNum, statusCode, message}.
        /// </summary>
        private static JObject PullJson(StoredView view, StoredVersion version, JToken optionalNames)
        {
            var names = optionalNames as JArray;
            var optional = new JArray();
            // A view with no version yet (a chart sends its template only) gives the optional files
            // sent with it.
            foreach (JToken file in version == null ? new JArray(view.OptionalFiles.Values) : version.OptionalFiles)
            {
                if (names == null || names.Any(n => (string)n == Str(file, "filename")))
                {
                    optional.Add(file);
                }
            }
            return new JObject
            {
                ["id"] = view.Id,
                ["fileList"] = version == null ? new JArray() : version.Files,
                ["optionalFileList"] = optional,
                ["seqNum"] = version == null ? view.NextSeq - 1 : version.Number,
                ["statusCode"] = 200,
                ["message"] = "OK"
            };
        }

        /// <summary>
        /// POST /viewserver/pull with a PullRequest: the files of the last version and the
        /// optional files named in optionalFilenameList. Unknown view: HTTP 404 with statusCode
        /// 404 in the body (either way API.pull throws).
        /// </summary>
        private Reply Pull(Request r)
        {
            JObject body = r.Object();
            StoredView view = FindView(ViewIdOf(body));
            if (view == null)
            {
                return Reply.Json(new JObject
                {
                    ["id"] = ViewIdOf(body),
                    ["fileList"] = null,
                    ["optionalFileList"] = null,
                    ["seqNum"] = 0,
                    ["statusCode"] = 404,
                    ["message"] = "View not found"
                }, 404);
            }
            if (!CanRead(view, r.User))
            {
                return Reply.Error(403, "Not allowed to read this view");
            }
            return Reply.Json(PullJson(view, view.Versions.LastOrDefault(), body["optionalFilenameList"]));
        }

        /// <summary>
        /// POST /history/getList with a ViewObj: [HistoryVersion {view_id, view_server,
        /// version_number, creation_time, tag, sender}], oldest first.
        /// </summary>
        private Reply GetVersionList(Request r)
        {
            StoredView view = FindView(ViewIdOf(r.Json()));
            if (view == null)
            {
                return Reply.Error(404, "View not found");
            }
            if (!CanRead(view, r.User))
            {
                return Reply.Error(403, "Not allowed to read this view");
            }
            var list = new JArray();
            foreach (StoredVersion version in view.Versions)
            {
                list.Add(new JObject
                {
                    ["view_id"] = view.Id,
                    ["view_server"] = view.ViewServer,
                    ["version_number"] = version.Number,
                    ["creation_time"] = version.Time,
                    ["tag"] = null,
                    ["sender"] = version.Sender
                });
            }
            return Reply.Json(list);
        }

        /// <summary>
        /// POST /history/getViewVersion with {viewObj, requiredVersion, fromVersion}:
        /// {pullResponses:[PullResponse]}: the required version alone when fromVersion is 0,
        /// else every version after fromVersion up to the required one, oldest first.
        /// </summary>
        private Reply GetViewVersion(Request r)
        {
            JObject body = r.Object();
            StoredView view = FindView(ViewIdOf(body["viewObj"]));
            if (view == null)
            {
                return Reply.Error(404, "View not found");
            }
            if (!CanRead(view, r.User))
            {
                return Reply.Error(403, "Not allowed to read this view");
            }

            long required = Long(body, "requiredVersion", 0);
            long from = Long(body, "fromVersion", 0);
            List<StoredVersion> selected = view.Versions
                .Where(v => from > 0 ? v.Number > from && v.Number <= required : v.Number == required).ToList();
            if (selected.Count == 0 || selected[selected.Count - 1].Number != required)
            {
                return Reply.Error(404, "Version not found");
            }
            return Reply.Json(new JObject { ["pullResponses"] = new JArray(selected.Select(v => PullJson(view, v, null))) });
        }
    }
}
