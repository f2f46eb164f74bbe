// Stand-in (replacement) for the outside servers, for running and testing here: the orchestrator
// calls of BELLERO.Notify API.cs (login, features, keys, view lists, sharing and locks, market,
// address book, events, notifications).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BELLERO.Stubs
{
    internal partial class Server
    {
        /// <summary>
        /// POST login?action=loginFromAddin: AuthenticationResponse, or 401 with a text starting
        /// with "Error" (API.ValidateCredentials treats both as bad credentials).
        /// </summary>
        private Reply Login(Request r)
        {
            if (r.User == null)
            {
                return Reply.Text(401, "Error: wrong user name or password");
            }
            return Reply.Json(new JObject
            {
                ["userId"] = r.User.Id,
                ["statusCode"] = 200,
                ["email"] = r.User.Email,
                ["message"] = "OK"
            });
        }

        private Reply KeysReply(IEnumerable<string> mails)
        {
            var keys = new JArray();
            foreach (string mail in mails.Distinct())
            {
                User user = users.Find(mail);
                keys.Add(new JObject { ["userMail"] = mail, ["key"] = user == null ? "" : user.PublicKey });
            }
            return Reply.Json(new JObject { ["publicKeys"] = keys });
        }

        /// <summary>
        /// POST keyMgmt/getKeys with a JSON array of mails. Key "" = no key (no encryption).
        /// </summary>
        private Reply GetKeys(Request r)
        {
            return KeysReply(Mails(r.Json()));
        }

        /// <summary>
        /// POST keyMgmt/getKeysByView with a View: the keys of the view's recipients.
        /// </summary>
        private Reply GetKeysByView(Request r)
        {
            StoredView view = FindView(ViewIdOf(r.Json()));
            if (view == null)
            {
                return Reply.Error(404, "View not found");
            }
            return KeysReply(view.Permissions.Select(p => p.Mail));
        }

        /// <summary>
        /// POST keyMgmt/setKey with {"key": "public key text"} (or a JSON string): stores the
        /// caller's public key for getKeys/getKeysByView.
        /// </summary>
        private Reply SetKey(Request r)
        {
            JToken body = r.Json();
            string key = body != null && body.Type == JTokenType.String ? (string)body : Str(body, "key");
            r.User.PublicKey = key ?? "";
            return Reply.Json(new JObject { ["userMail"] = r.User.Email, ["key"] = r.User.PublicKey });
        }

        /// <summary>
        /// viewsMgmt/getViews (views others sent to the caller, subscriptions included) and
        /// viewsMgmt/getOwned: BrowseResponse {totalViews, views:[ViewObj]}.
        /// </summary>
        private Reply BrowseViews(Request r, bool owned)
        {
            IEnumerable<StoredView> source = views.Values.Where(v => owned ? v.Owner == r.User : v.Owner != r.User && HasPermission(v, r.User));
            int total;
            List<StoredView> page = Page(source, r.Object(), out total);
            return Reply.Json(new JObject
            {
                ["totalViews"] = total,
                ["views"] = new JArray(page.Select(ViewJson))
            });
        }

        /// <summary>
        /// GET viewsMgmt/getView?viewId=&amp;viewServer=, POST viewsMgmt/getForm and getStockView
        /// with a ViewObj: the ViewObj with its usersPermissionObj.
        /// </summary>
        private Reply GetView(Request r)
        {
            string id = r.Query["viewId"] ?? ViewIdOf(r.Json());
            StoredView view = FindView(id);
            if (view == null)
            {
                return Reply.Error(404, "View not found");
            }
            if (!CanRead(view, r.User))
            {
                return Reply.Error(403, "Not allowed to read this view");
            }
            return Reply.Json(ViewJson(view));
        }

        // ---- co-edit sharing and locks ----

        private static string CoeditId(StoredView view)
        {
            try
            {
                return view.Metadata == null ? null : Str(JObject.Parse(view.Metadata), "coedit_id");
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The sharing a request names: sharing_id (ViewSharing, LockObject), else the coedit_id
        /// in the metadata of the view it names, else that view's id when other views name it as
        /// their coedit_id. Null for a view in no sharing.
        /// </summary>
        private string SharingIdOf(JToken body)
        {
            string sharingId = Str(body, "sharing_id");
            if (sharingId != null)
            {
                return sharingId;
            }
            StoredView view = FindView(ViewIdOf(body));
            if (view == null)
            {
                return null;
            }
            if (CoeditId(view) != null)
            {
                return CoeditId(view);
            }
            return views.Values.Any(v => CoeditId(v) == view.Id) ? view.Id : null;
        }

        /// <summary>
        /// The views of a sharing: the view with the sharing's id and every view whose metadata
        /// names it as coedit_id.
        /// </summary>
        private List<StoredView> SharingMembers(string sharingId)
        {
            return views.Values.Where(v => v.Id == sharingId || CoeditId(v) == sharingId).OrderBy(v => v.CreationTime).ToList();
        }

        private JObject SharingJson(string sharingId)
        {
            List<StoredView> members = SharingMembers(sharingId);
            StoredView main = FindView(sharingId) ?? members.FirstOrDefault();
            User locker;
            locks.TryGetValue(sharingId, out locker);
            return new JObject
            {
                ["sharing_id"] = sharingId,
                ["sharing_view_server"] = main == null ? viewServerName : main.ViewServer,
                ["owner_id"] = main == null ? null : main.Owner.Id,
                ["locker_id"] = locker == null ? null : locker.Id
            };
        }

        /// <summary>
        /// POST viewsMgmt/getSharingObj: SharingObj {sharing_id, sharing_view_server, owner,
        /// sharingViewsObj:[{viewSharing, user}]}, or null when the view is in no sharing.
        /// </summary>
        private Reply GetSharingObj(Request r)
        {
            string sharingId = SharingIdOf(r.Json());
            List<StoredView> members = sharingId == null ? new List<StoredView>() : SharingMembers(sharingId);
            if (members.Count == 0)
            {
                return Reply.Json(null);
            }

            StoredView main = FindView(sharingId) ?? members[0];
            string sharingServer = main.ViewServer;
            var list = new JArray();
            foreach (StoredView member in members)
            {
                list.Add(new JObject
                {
                    ["viewSharing"] = new JObject
                    {
                        ["sharing_id"] = sharingId,
                        ["sharing_view_server"] = sharingServer,
                        ["user_id"] = member.Owner.Id,
                        ["view_id"] = member.Id,
                        ["view_server"] = member.ViewServer
                    },
                    ["user"] = users.UserBase(member.Owner.Email)
                });
            }
            return Reply.Json(new JObject
            {
                ["sharing_id"] = sharingId,
                ["sharing_view_server"] = sharingServer,
                ["owner"] = users.UserBase(main.Owner.Email),
                ["sharingViewsObj"] = list
            });
        }

        /// <summary>
        /// POST viewsMgmt/getSharing: Sharing {sharing_id, sharing_view_server, owner_id, locker_id}.
        /// </summary>
        private Reply GetSharing(Request r)
        {
            string sharingId = SharingIdOf(r.Json());
            if (sharingId == null)
            {
                return Reply.Error(404, "Sharing not found");
            }
            return Reply.Json(SharingJson(sharingId));
        }

        /// <summary>
        /// POST lockSharing/lock and lockSharing/unlock (ViewSharing or LockObject): the Sharing
        /// with its locker on success; a 200 reply starting with {"SSS_ERROR" when another user
        /// holds the lock (AsyncCommunication reads the unlock reply's text).
        /// </summary>
        private Reply Lock(Request r, bool take)
        {
            string sharingId = SharingIdOf(r.Json());
            if (sharingId == null)
            {
                return Reply.Error(200, "Sharing not found");
            }

            User holder;
            if (locks.TryGetValue(sharingId, out holder) && holder != r.User)
            {
                return Reply.Error(200, "The sharing is locked by " + holder.Email);
            }
            if (take)
            {
                locks[sharingId] = r.User;
            }
            else
            {
                locks.Remove(sharingId);
            }
            return Reply.Json(SharingJson(sharingId));
        }

        // ---- market ----

        private JObject PublishedJson(StoredView view)
        {
            return new JObject
            {
                ["id"] = view.Id,
                ["view_server"] = view.ViewServer,
                ["owner"] = users.UserBase(view.Owner.Email),
                ["description"] = view.Description,
                ["comment"] = view.Comment,
                ["publication_time"] = view.PublicationTime,
                ["client_type"] = view.ClientType
            };
        }

        /// <summary>
        /// POST viewsMgmt/createView with a PushRequest: registers a view (no files: the request's
        /// files are paths on the client) and answers a PushResponse.
        /// </summary>
        private Reply CreateView(Request r)
        {
            JObject body = r.Object();
            long now = NextTimestamp();
            var view = new StoredView
            {
                Id = Guid.NewGuid().ToString("N"),
                ViewServer = Str(body, "viewServer") ?? viewServerName,
                Owner = r.User,
                Permissions = ReadPermissions(body["usersPermission"]),
                Description = Str(body, "description"),
                Metadata = MetadataText(body["metadata"]),
                Encrypted = (bool?)body["encrypted"] ?? false,
                ClientType = body["clientType"] ?? 0,
                State = body["state"] ?? 0,
                Category = body["category"] ?? 0,
                CreationTime = now,
                LastUpdate = now
            };
            views[view.Id] = view;
            return PushReply(view, 200, "OK", now);
        }

        /// <summary>
        /// POST viewsMgmt/publishView with {id (or viewId), comment, description}: the owner puts
        /// the view on the market. Answers the PublishedViewObj.
        /// </summary>
        private Reply PublishView(Request r)
        {
            JObject body = r.Object();
            StoredView view = FindView(ViewIdOf(body));
            if (view == null)
            {
                return Reply.Error(404, "View not found");
            }
            if (view.Owner != r.User)
            {
                return Reply.Error(403, "Only the owner can publish a view");
            }
            view.Published = true;
            view.PublicationTime = NextTimestamp();
            view.Comment = Str(body, "comment") ?? view.Comment;
            view.Description = Str(body, "description") ?? view.Description;
            return Reply.Json(PublishedJson(view));
        }

        /// <summary>
        /// POST viewsMgmt/subscribeView / unsubscribeView with {id, view_server}: the caller joins
        /// (read permission) or leaves a published view. Answers the ViewObj.
        /// </summary>
        private Reply Subscribe(Request r, bool subscribe)
        {
            StoredView view = FindView(ViewIdOf(r.Json()));
            if (view == null || !CanRead(view, r.User))
            {
                return Reply.Error(404, "View not found");
            }
            if (subscribe && !IsMember(view, r.User))
            {
                // ViewPermissionType ONLY_PULL.
                view.Permissions.Add(new Permission { Mail = r.User.Email, Type = 0 });
            }
            if (!subscribe)
            {
                view.Permissions.RemoveAll(p => p.Mail == r.User.Email);
            }
            return Reply.Json(ViewJson(view));
        }

        /// <summary>
        /// viewsMarket/getViewsPublic: GET ?searchText= or POST BrowseRequest ->
        /// BrowseResponseMarket {totalViews, views:[PublishedViewObj], totalAuthors, authors}.
        /// </summary>
        private Reply GetViewsPublic(Request r)
        {
            JObject request = r.Method == "GET" ? new JObject { ["filter"] = r.Query["searchText"] } : r.Object();
            int total;
            List<StoredView> page = Page(views.Values.Where(v => v.Published), request, out total);
            var authors = new JArray();
            foreach (var group in views.Values.Where(v => v.Published).GroupBy(v => v.Owner))
            {
                authors.Add(new JObject
                {
                    ["id"] = group.Key.Id,
                    ["first_name"] = group.Key.FirstName,
                    ["last_name"] = group.Key.LastName,
                    ["mail"] = group.Key.Email,
                    ["publishedViews"] = group.Count()
                });
            }
            return Reply.Json(new JObject
            {
                ["totalViews"] = total,
                ["views"] = new JArray(page.Select(PublishedJson)),
                ["totalAuthors"] = authors.Count,
                ["authors"] = authors
            });
        }

        /// <summary>
        /// GET viewsMarket/getMarketView?viewId= and getPublishedViewDetail?marketId= (the market
        /// id is the view id): the ViewObj of a published view.
        /// </summary>
        private Reply GetPublishedView(string id)
        {
            StoredView view = FindView(id);
            if (view == null || !view.Published)
            {
                return Reply.Error(404, "Published view not found");
            }
            return Reply.Json(ViewJson(view));
        }

        // ---- address book ----

        /// <summary>
        /// GET addressbook/getContacts: every other user, {contactList:[AddressBookContact]}.
        /// </summary>
        private Reply GetContacts(Request r)
        {
            var list = new JArray(users.All.Where(u => u != r.User).Select(u => Users.Contact(r.User, u)));
            return Reply.Json(new JObject { ["contactList"] = list });
        }

        /// <summary>
        /// GET addressbook/getGroups: the groups named in the users file,
        /// {groupList:[{owner, name, contactList}]}.
        /// </summary>
        private Reply GetGroups(Request r)
        {
            var list = new JArray();
            foreach (string name in users.All.SelectMany(u => u.Groups).Distinct())
            {
                list.Add(new JObject
                {
                    ["owner"] = r.User.Id,
                    ["name"] = name,
                    ["contactList"] = new JArray(users.All.Where(u => u.Groups.Contains(name)).Select(u => Users.Contact(r.User, u)))
                });
            }
            return Reply.Json(new JObject { ["groupList"] = list });
        }

        /// <summary>
        /// POST checkRecipients with the recipients' mails: {publicRegistration, unknownUsers}.
        /// </summary>
        private Reply CheckRecipients(Request r)
        {
            bool publicRegistration = users.GlobalFeatures.Any(f => Str(f, "name") == "PUBLIC_REGISTRATION"
                && string.Equals(Str(f, "value"), "true", StringComparison.OrdinalIgnoreCase));
            var unknown = new JArray(Mails(r.Json()).Distinct().Where(m => users.Find(m) == null));
            return Reply.Json(new JObject { ["publicRegistration"] = publicRegistration, ["unknownUsers"] = unknown });
        }

        // ---- events and notifications ----

        /// <summary>
        /// POST event/{creation,import,refresh,update,form,unlink}: only the timestamp matters to
        /// the caller; it is both the X-Timestamp header and {"new_ts"} in the body.
        /// </summary>
        private Reply Event(Request r)
        {
            long now = NextTimestamp();
            return new Reply(200, new JObject { ["new_ts"] = now }.ToString(Newtonsoft.Json.Formatting.None)) { Timestamp = now };
        }

        /// <summary>
        /// POST history/checkNotification with the cursor (a number, or {"timestamp": n}; empty = 0):
        /// the caller's History entries newer than the cursor. X-Timestamp is the next cursor.
        /// </summary>
        private Reply CheckNotification(Request r)
        {
            JToken body = r.Json();
            long since = 0;
            if (body != null && (body.Type == JTokenType.Integer || body.Type == JTokenType.String))
            {
                long.TryParse(body.ToString(), out since);
            }
            else if (body is JObject)
            {
                since = Long(body, "timestamp", Long(body, "new_ts", 0));
            }

            var list = new JArray(notifications.Where(n => n.Recipient == r.User && n.Time > since)
                .Select(n => HistoryJson(n.View, r.User, n.Time, n.SeqNum)));
            return new Reply(200, list.ToString(Newtonsoft.Json.Formatting.None)) { Timestamp = NextTimestamp() };
        }

        /// <summary>
        /// POST history/lastupdate with a list of views (or {"views": [...]}; empty = all the
        /// caller's views): one History entry per view with its last sequence number and time.
        /// </summary>
        private Reply LastUpdate(Request r)
        {
            JToken body = r.Json();
            if (body is JObject)
            {
                body = body["views"];
            }
            IEnumerable<StoredView> source;
            if (body is JArray)
            {
                source = ((JArray)body).Select(v => FindView(ViewIdOf(v))).Where(v => v != null).Distinct();
            }
            else
            {
                source = views.Values.Where(v => IsMember(v, r.User));
            }
            var list = new JArray(source.Where(v => CanRead(v, r.User)).Select(v => HistoryJson(v, r.User, v.LastUpdate, v.NextSeq - 1)));
            return Reply.Json(list);
        }
    }
}
