// Stand-in (replacement) for the outside servers, for running and testing here: the in-memory
// state and the dispatch of every path to its handler.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BELLERO.Stubs
{
    internal class Permission
    {
        public string Mail;
        // Echoed back as the client sent it (ViewPermissionType travels as a number).
        public JToken Type;
    }

    internal class StoredVersion
    {
        // The sequence number of the version's last file; the history server's version_number.
        public long Number;
        public long Time;
        public string Sender;
        public JArray Files;
        public JArray OptionalFiles;
    }

    internal class StoredView
    {
        public string Id;
        public string ViewServer;
        public User Owner;
        public List<Permission> Permissions = new List<Permission>();
        public string Description;
        // Metadata travels as a JSON string (ViewObj's constructor parses it).
        public string Metadata;
        public bool Encrypted;
        public JToken ClientType = 0;
        public JToken State = 0;
        public JToken Category = 0;
        public long CreationTime;
        public long LastUpdate;
        public long NextSeq = 1;
        public List<StoredVersion> Versions = new List<StoredVersion>();
        // The latest optional file of each name ("template", "tableMetadata", ...).
        public Dictionary<string, JToken> OptionalFiles = new Dictionary<string, JToken>();
        public bool Published;
        // The tutorial: every user may read it.
        public bool ForEveryUser;
        public long PublicationTime;
        public string Comment;
    }

    internal class Notification
    {
        public User Recipient;
        public StoredView View;
        public long SeqNum;
        public long Time;
    }

    internal partial class Server
    {
        private readonly object sync = new object();
        private readonly Users users;
        private readonly string packageFolder;
        private readonly string viewServerName;
        private readonly Dictionary<string, StoredView> views = new Dictionary<string, StoredView>();
        // Co-edit locks: sharing id -> the user holding the lock.
        private readonly Dictionary<string, User> locks = new Dictionary<string, User>();
        private readonly List<Notification> notifications = new List<Notification>();
        private long lastTimestamp;

        public Server(Users users, string packageFolder, string viewServerName)
        {
            this.users = users;
            this.packageFolder = packageFolder;
            this.viewServerName = viewServerName;
            if (users.Tutorial != null)
            {
                AddTutorial(users.Tutorial);
            }
        }

        /// <summary>
        /// Milliseconds since 1970 (UTC), strictly increasing, so it can serve as a polling cursor.
        /// </summary>
        public long NextTimestamp()
        {
            lock (sync)
            {
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
                lastTimestamp = Math.Max(now, lastTimestamp + 1);
                return lastTimestamp;
            }
        }

        public Reply Handle(Request r)
        {
            r.User = users.Authenticate(r.UserName, r.Password);
            if (r.Path == "login")
            {
                return Login(r);
            }
            if (r.User == null && !IsAnonymous(r.Path))
            {
                return Reply.Error(401, "Unauthorized");
            }
            if (r.Path == "upgrade")
            {
                return Upgrade(r);
            }

            lock (sync)
            {
                return Dispatch(r);
            }
        }

        /// <summary>
        /// The calls the clients make without credentials (authenticate=false in API.cs).
        /// </summary>
        private static bool IsAnonymous(string path)
        {
            return path == "features/global" || path.StartsWith("viewsMarket/", StringComparison.Ordinal);
        }

        private Reply Dispatch(Request r)
        {
            switch (r.Path)
            {
                case "features/global":
                    return Reply.Json(users.GlobalFeatures);
                case "features":
                    return Reply.Json(r.User.Features);
                case "keyMgmt/getKeys":
                    return GetKeys(r);
                case "keyMgmt/getKeysByView":
                    return GetKeysByView(r);
                case "keyMgmt/setKey":
                    return SetKey(r);
                case "viewsMgmt/getViews":
                    return BrowseViews(r, false);
                case "viewsMgmt/getOwned":
                    return BrowseViews(r, true);
                case "viewsMgmt/getView":
                case "viewsMgmt/getForm":
                case "viewsMgmt/getStockView":
                    return GetView(r);
                case "viewsMgmt/getSharingObj":
                    return GetSharingObj(r);
                case "viewsMgmt/getSharing":
                    return GetSharing(r);
                case "lockSharing/lock":
                    return Lock(r, true);
                case "lockSharing/unlock":
                    return Lock(r, false);
                case "viewsMgmt/subscribeView":
                    return Subscribe(r, true);
                case "viewsMgmt/unsubscribeView":
                    return Subscribe(r, false);
                case "viewsMgmt/createView":
                    return CreateView(r);
                case "viewsMgmt/publishView":
                    return PublishView(r);
                case "viewsMarket/getViewsPublic":
                    return GetViewsPublic(r);
                case "viewsMarket/getMarketView":
                    return GetPublishedView(r.Query["viewId"]);
                case "viewsMarket/getPublishedViewDetail":
                    return GetPublishedView(r.Query["marketId"]);
                case "addressbook/getContacts":
                    return GetContacts(r);
                case "addressbook/getGroups":
                    return GetGroups(r);
                case "checkRecipients":
                    return CheckRecipients(r);
                case "history/checkNotification":
                    return CheckNotification(r);
                case "history/lastupdate":
                    return LastUpdate(r);
                case "history/getList":
                    return GetVersionList(r);
                case "history/getViewVersion":
                    return GetViewVersion(r);
                case "viewserver/push":
                    return Push(r, null);
                case "viewserver/pull":
                    return Pull(r);
                case "event/creation":
                case "event/import":
                case "event/refresh":
                case "event/update":
                case "event/form":
                case "event/unlink":
                    return Event(r);
            }

            if (r.Path.StartsWith("viewserver/push/", StringComparison.Ordinal))
            {
                return Push(r, r.Path.Substring("viewserver/push/".Length));
            }
            return Reply.Error(404, "Unknown path: " + r.Path);
        }

        // ---- helpers shared by the handlers ----

        /// <summary>
        /// The first of the named properties that holds a non-empty value, as text.
        /// </summary>
        internal static string Str(JToken token, params string[] names)
        {
            var obj = token as JObject;
            if (obj == null)
            {
                return null;
            }
            foreach (string name in names)
            {
                JToken value = obj[name];
                if (value != null && value.Type != JTokenType.Null)
                {
                    string text = value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.None);
                    if (text != "")
                    {
                        return text;
                    }
                }
            }
            return null;
        }

        internal static long Long(JToken token, string name, long fallback)
        {
            var obj = token as JObject;
            JToken value = obj == null ? null : obj[name];
            if (value == null || value.Type == JTokenType.Null)
            {
                return fallback;
            }
            return (long)value;
        }

        /// <summary>
        /// The id of the view a request names: id (ViewObj, View, PullRequest), viewId or view_id.
        /// </summary>
        private static string ViewIdOf(JToken body)
        {
            return Str(body, "id", "viewId", "view_id");
        }

        private StoredView FindView(string id)
        {
            StoredView view;
            if (id != null && views.TryGetValue(id, out view))
            {
                return view;
            }
            return null;
        }

        private static bool HasPermission(StoredView view, User user)
        {
            return user != null && view.Permissions.Any(p => p.Mail == user.Email);
        }

        private static bool IsMember(StoredView view, User user)
        {
            return user != null && (view.Owner == user || HasPermission(view, user));
        }

        private static bool CanRead(StoredView view, User user)
        {
            return view.Published || view.ForEveryUser && user != null || IsMember(view, user);
        }

        /// <summary>
        /// Mail addresses from a JSON array of strings or of objects with a mail field, or from an
        /// object holding such an array.
        /// </summary>
        private static List<string> Mails(JToken token)
        {
            var result = new List<string>();
            var obj = token as JObject;
            if (obj != null)
            {
                token = obj["mails"] ?? obj["recipients"] ?? obj["usersPermission"] ?? obj["users"];
            }
            var array = token as JArray;
            if (array == null)
            {
                return result;
            }
            foreach (JToken item in array)
            {
                string mail = item.Type == JTokenType.String ? (string)item : Str(item, "mail", "userMail", "emailAddress");
                if (!string.IsNullOrWhiteSpace(mail))
                {
                    result.Add(mail.Trim().ToLowerInvariant());
                }
            }
            return result;
        }

        private static List<Permission> ReadPermissions(JToken usersPermission)
        {
            var result = new List<Permission>();
            foreach (JToken item in usersPermission as JArray ?? new JArray())
            {
                string mail = Str(item, "mail");
                if (mail != null && !result.Any(p => p.Mail == mail.ToLowerInvariant()))
                {
                    result.Add(new Permission { Mail = mail.ToLowerInvariant(), Type = item["permissionType"] ?? 0 });
                }
            }
            return result;
        }

        /// <summary>
        /// Metadata as a JSON string, whether the client sent a string or an object.
        /// </summary>
        private static string MetadataText(JToken metadata)
        {
            if (metadata == null || metadata.Type == JTokenType.Null)
            {
                return null;
            }
            return metadata.Type == JTokenType.String ? (string)metadata : metadata.ToString(Formatting.None);
        }

        /// <summary>
        /// ViewObj as Common's ViewObj constructor reads it (metadata as a JSON string).
        /// </summary>
        private JObject ViewJson(StoredView view)
        {
            var permissions = new JArray();
            foreach (Permission permission in view.Permissions)
            {
                permissions.Add(new JObject
                {
                    ["user"] = users.UserBase(permission.Mail),
                    ["userPermission"] = new JObject { ["mail"] = permission.Mail, ["permissionType"] = permission.Type }
                });
            }
            return new JObject
            {
                ["id"] = view.Id,
                ["owner"] = users.UserBase(view.Owner.Email),
                ["usersPermissionObj"] = permissions,
                ["creation_time"] = view.CreationTime,
                ["view_server"] = view.ViewServer,
                ["description"] = view.Description,
                ["metadata"] = view.Metadata,
                ["encrypted"] = view.Encrypted,
                ["clientType"] = view.ClientType,
                ["state"] = view.State,
                ["category"] = view.Category
            };
        }

        /// <summary>
        /// History as BELLERO.ClientVSTO History.cs reads it; also the shape of history/lastupdate.
        /// </summary>
        private static JObject HistoryJson(StoredView view, User recipient, long time, long seqNum)
        {
            return new JObject
            {
                ["view_id"] = view.Id,
                ["viewServer"] = view.ViewServer,
                ["recipient_id"] = recipient.Id,
                ["event_time"] = time,
                ["seqNum"] = seqNum
            };
        }

        /// <summary>
        /// Filter (description or owner mail, case-insensitive), sorting (a column naming
        /// description or a time; ASC/0 or DESC/1) and paging (offset, fetch; fetch 0 = all) of a
        /// BrowseRequest.
        /// </summary>
        private static List<StoredView> Page(IEnumerable<StoredView> source, JObject request, out int total)
        {
            string filter = Str(request, "filter");
            if (filter != null)
            {
                string text = filter.ToLowerInvariant();
                source = source.Where(v => (v.Description ?? "").ToLowerInvariant().Contains(text) || v.Owner.Email.Contains(text));
            }

            var sorting = request["sorting"] as JObject;
            string column = (Str(sorting, "column") ?? "").ToLowerInvariant();
            string order = Str(sorting, "sorting") ?? "";
            bool descending = order == "1" || order.Equals("DESC", StringComparison.OrdinalIgnoreCase);
            if (column.Contains("description"))
            {
                source = descending ? source.OrderByDescending(v => v.Description) : source.OrderBy(v => v.Description);
            }
            else
            {
                source = descending ? source.OrderByDescending(v => v.CreationTime) : source.OrderBy(v => v.CreationTime);
            }

            List<StoredView> all = source.ToList();
            total = all.Count;
            int offset = (int)Math.Max(0, Long(request, "offset", 0));
            int fetch = (int)Long(request, "fetch", 0);
            return all.Skip(offset).Take(fetch > 0 ? fetch : int.MaxValue).ToList();
        }

        /// <summary>
        /// A History entry for each user the view goes to (owner, recipients, subscribers) who has
        /// an account here, except the sender.
        /// </summary>
        private void Notify(StoredView view, User sender, IEnumerable<string> mails, long seqNum, long time)
        {
            foreach (string mail in mails.Distinct())
            {
                User recipient = users.Find(mail);
                if (recipient != null && recipient != sender)
                {
                    notifications.Add(new Notification { Recipient = recipient, View = view, SeqNum = seqNum, Time = time });
                }
            }
        }

        private static IEnumerable<string> Audience(StoredView view)
        {
            return new[] { view.Owner.Email }.Concat(view.Permissions.Select(p => p.Mail));
        }
    }
}
