/*
 * Defines the messages and data objects exchanged with the server: typed response envelopes,
 * notification messages, push and pull results, sharing records, view listings with their
 * metadata, version history and browse paging. The envelopes mirror the request side, with a base
 * carrying a numeric SSSResponseType and subclasses adding a payload. Most types hold fields that
 * their constructors copy from arguments. Several are marked so Newtonsoft.Json reads JSON through
 * a chosen constructor and then fills any public members that constructor does not take. Message
 * and ClientPullListResponse offer static Deserialize helpers, and ViewObj parses its metadata
 * from a JSON string.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace BELLERO.Client.Common
{
    public class ClientResponse
    {
        public SSSResponseType type { get;  set; }

        public ClientResponse(SSSResponseType type)
        {
            this.type = type;
        }

        /// <summary>
        /// Newtonsoft.Json picks this overload: the response type arrives as an integer and is cast
        /// to SSSResponseType without any range check.
        /// </summary>
        [JsonConstructor]
        public ClientResponse(int type)
        {
            this.type = (SSSResponseType)type;
        }
    }

    public class ClientUpdateResponse : ClientResponse
    {
        public Message message;
        /// <summary>
        /// The constructor defaults this to false, so it is true only when a caller passes true.
        /// </summary>
        public bool forceRefresh;

        public ClientUpdateResponse(SSSResponseType type, Message message, bool forceRefresh = false) : base(type)
        {
            this.type = type;
            this.message = message;
            this.forceRefresh = forceRefresh;
        }
    }

    public class ClientSbcResponse : ClientResponse
    {
        public SbcMessage message;

        public ClientSbcResponse(SSSResponseType type, SbcMessage message) : base(type)
        {
            this.type = type;
            this.message = message;
        }
    }

    public class ClientDeletedUserResponse : ClientResponse
    {
        public Message message;

        public ClientDeletedUserResponse(SSSResponseType type, Message message) : base(type)
        {
            this.type = type;
            this.message = message;
        }
    }

    public class ClientDeleteMetadataResponse : ClientResponse
    {
        public Message message;

        public ClientDeleteMetadataResponse(SSSResponseType type, Message message) : base(type)
        {
            this.type = type;
            this.message = message;
        }
    }

    public class ClientMessage : ClientResponse
    {
        /// <summary>
        /// Unlike the other envelopes, the payload here is plain text rather than a Message object.
        /// </summary>
        public string message;

        public ClientMessage(SSSResponseType type, string message) : base(type)
        {
            this.type = type;
            this.message = message;
        }
    }

    public class SbcMessage
    {
        /// <summary>
        /// Private setter: the value is fixed at construction, which is also the path
        /// Newtonsoft.Json takes through the marked constructor.
        /// </summary>
        public bool status { get; private set; }

        [JsonConstructor]
        public SbcMessage(bool status)
        {
            this.status = status;
        }
    }

    /// <summary>
    /// A notification record. fileName, seqNum and encrypted are not taken by any constructor, so
    /// they keep their defaults unless Newtonsoft.Json fills them from matching JSON members after
    /// construction.
    /// </summary>
    public class Message
    {
        public string fileName;
        public long seqNum;
        public string sender;
        public string senderId;
        public string description;
        public string metadata;
        public long timestamp;
        public ClientType clientType;
        public bool tagged;
        public bool encrypted;

        /// <summary>
        /// viewId, notificationType and viewServer have private setters, so code outside this class
        /// can only give them through a constructor.
        /// </summary>
        public string viewId { get; private set; }
        /// <summary>
        /// The enum is written and read by member name rather than by number, so renaming a
        /// NotificationType member changes the JSON text, while reordering members does not.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public NotificationType notificationType { get; private set; }
        public string viewServer { get; private set; }

        // Form lock fields
        public string formId { get; set; }
        public string formServer { get; set; }

        // Users affected by a forced logout
        public string userId { get; set; }
        public string senderMail { get; set; }

        /// <summary>
        /// Newtonsoft.Json matches these parameters to JSON members by name, ignoring case, so
        /// renaming a parameter stops existing JSON from filling it.
        /// </summary>
        [JsonConstructor]
        public Message(NotificationType notificationType, string sender, string senderMail, string description, string metadata, 
            long timestamp, string viewId, string viewServer, ClientType clientType, string formId, string formServer, string userId, string senderId, bool tagged)
        {
            this.notificationType = notificationType;
            this.sender = sender;
            this.senderMail = senderMail;
            this.description = description;
            this.metadata = metadata;
            this.timestamp = timestamp;
            this.viewId = viewId;
            this.viewServer = viewServer;

            this.clientType = clientType;

            this.formId = formId;
            this.formServer = formServer;

            this.userId = userId;

            this.senderId = senderId;

            this.tagged = tagged;
        }

        /// <summary>
        /// Chains to the full constructor, leaving formId, formServer, userId and senderId null and
        /// tagged false.
        /// </summary>
        public Message(NotificationType notificationType, string sender, string senderMail, string description, string metadata,
            long timestamp, string viewId, string viewServer, ClientType clientType)
            : this(notificationType, sender, senderMail, description, metadata, timestamp, viewId, viewServer, clientType, null, null, null, null, false)
        {
        }

        /// <summary>
        /// Parses JSON text through the marked constructor; ToString produces the JSON that this
        /// method reads.
        /// </summary>
        public static Message Deserialize(string serialized)
        {
            return JsonConvert.DeserializeObject<Message>(serialized);
        }

        /// <summary>
        /// Returns JSON rather than a short summary, so logging or concatenating a Message writes
        /// its whole serialized form.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// authorize is the outcome, and message and statusCode are stored beside it; the constructor
    /// does not check that they agree.
    /// </summary>
    public class AuthorizationResponse
    {
        public bool authorize;
        public string message;
        public int statusCode;

        public AuthorizationResponse(bool authorize, string message, int statusCode)
        {
            this.authorize = authorize;
            this.message = message;
            this.statusCode = statusCode;
        }
    }

    public class PushResponse
    {
        public string viewId { get; set; }
        public string viewServer { get; set; }
        public long nextSeqNumAvailable;
        public int statusCode; // also used as error code
        public string message;

        /// <summary>
        /// recipientsMail and isEncrypt are not constructor parameters, so they stay null and false
        /// unless JSON supplies them.
        /// </summary>
        public List<string> recipientsMail;

        public bool isEncrypt;
        public string lastRefresh;

        public AuthenticationResponse authenticationResponse;
        public AuthorizationResponse authorizationResponse;

        /// <summary>
        /// lastRefresh is optional, so JSON without it, or a caller that leaves it out, leaves it
        /// null.
        /// </summary>
        [JsonConstructor]
        public PushResponse(string viewId, string viewServer, long nextSeqNumAvailable, int statusCode, string message,
            AuthenticationResponse authenticationResponse, AuthorizationResponse authorizationResponse, string lastRefresh = null)
        {
            this.lastRefresh = lastRefresh;
            this.viewId = viewId;
            this.viewServer = viewServer;

            this.nextSeqNumAvailable = nextSeqNumAvailable;
            this.statusCode = statusCode;
            this.message = message;

            this.authenticationResponse = authenticationResponse;
            this.authorizationResponse = authorizationResponse;
        }
    }

    /// <summary>
    /// The file contents travel in data as a string, whereas FileDescriptor carries a path instead.
    /// </summary>
    public class FileBlob
    {
        public string filename;
        public long sequenceNumber;
        public string data;
        public FileType type;

        public FileBlob(string filename, long sequenceNumber, string data, FileType type)
        {
            this.filename = filename;
            this.sequenceNumber = sequenceNumber;
            this.data = data;
            this.type = type;
        }
    }

    public class Feature
    {
        /// <summary>
        /// Both parts are strings, so a caller must convert any typed value itself.
        /// </summary>
        public string name;
        public string value;

        public Feature(string name, string value)
        {
            this.name = name;
            this.value = value;
        }
    }

    /// <summary>
    /// Carries the same view identity and outcome fields as PushResponse, including the next
    /// sequence number and authentication and authorization results, but has no status code.
    /// </summary>
    public class ViewDescriptor
    {
        public string viewId;
        public string viewServer;
        public string message;
        public long nextAvailableSequenceNumber;
        public AuthenticationResponse authentication;
        public AuthorizationResponse authorization;

        public ViewDescriptor(string viewId, string viewServer, string message,
            long nextAvailableSequenceNumber, AuthenticationResponse authentication, AuthorizationResponse authorization)
        {
            this.viewId = viewId;
            this.viewServer = viewServer;
            this.message = message;
            this.nextAvailableSequenceNumber = nextAvailableSequenceNumber;
            this.authentication = authentication;
            this.authorization = authorization;
        }
    }

    public class AvailableView
    {
        /// <summary>
        /// id and view_server together name a view; the same pair appears as viewId and viewServer
        /// in Message, PushResponse and other types here.
        /// </summary>
        public string id;
        public string view_server;
        public string description;
        public string comment;
        public ClientType clientType;

        // used to know if the view pulled is a form or another type
        public ViewCategory category;

        public AvailableView(string id, string view_server, string description, string comment, 
            ClientType clientType, ViewCategory category)
        {
            this.id = id;
            this.view_server = view_server;

            this.description = description;
            this.comment = comment;
            this.clientType = clientType;

            this.category = category;
        }
    }

    public class ViewSharing
    {
        /// <summary>
        /// Links one sharing record, named by sharing_id and sharing_view_server, to one user and
        /// one view; SharingObj lists these links through ViewSharingObj.
        /// </summary>
        public string sharing_id;
        public string sharing_view_server;
        public string user_id;
        public string view_id;
        public string view_server;

        [JsonConstructor]
        public ViewSharing(string sharing_id, string sharing_view_server, string user_id, string view_id, string view_server)
        {
            this.sharing_id = sharing_id;
            this.sharing_view_server = sharing_view_server;
            this.user_id = user_id;
            this.view_id = view_id;
            this.view_server = view_server;
        }
    }

    public class Sharing
    {
        /// <summary>
        /// The flat form of a sharing record, with owner and locker given only as ids; SharingObj
        /// is the expanded form, with a full UserBase owner and per-user links.
        /// </summary>
        public string sharing_id;
        public string sharing_view_server;
        public string owner_id;
        public string locker_id;

        [JsonConstructor]
        public Sharing(string sharing_id, string sharing_view_server, string owner_id, string locker_id)
        {
            this.sharing_id = sharing_id;
            this.sharing_view_server = sharing_view_server;
            this.owner_id = owner_id;
            this.locker_id = locker_id;
        }
    }

    public class SharingObj
    {
        public string sharing_id;
        public string sharing_view_server;
        public UserBase owner;
        /// <summary>
        /// Each entry pairs a ViewSharing link with the UserBase it refers to, so callers need no
        /// separate user lookup.
        /// </summary>
        public List<ViewSharingObj> sharingViewsObj;

        [JsonConstructor]
        public SharingObj(string sharing_id, string sharing_view_server, UserBase owner, List<ViewSharingObj> sharingViewsObj)
        {
            this.sharing_id = sharing_id;
            this.sharing_view_server = sharing_view_server;
            this.owner = owner;
            this.sharingViewsObj = sharingViewsObj;
        }
    }

    public class ViewSharingObj
    {
        public ViewSharing viewSharing;
        public UserBase user;

        [JsonConstructor]
        public ViewSharingObj(ViewSharing viewSharing, UserBase user)
        {
            this.viewSharing = viewSharing;
            this.user = user;
        }
    }

    public class UserBase
    {
        /// <summary>
        /// Every member has a private setter, so a UserBase cannot be changed after construction.
        /// </summary>
        public string id { get; private set; }
        public string first_name { get; private set; }
        public string last_name { get; private set; }
        public string mail { get; private set; }
        public string ldap_username { get; private set; }

        [JsonConstructor]
        public UserBase(string id, string first_name, string last_name, string mail, string ldap_username)
        {
            this.id = id;
            this.first_name = first_name;
            this.last_name = last_name;
            // mail must not be null, since ToLower is called on it; storing it lowercase lets
            // addresses that differ only in case compare equal, for example MixedCase is kept as
            // mixedcase.
            this.mail = mail.ToLower();
            this.ldap_username = ldap_username;
        }
    }

    /// <summary>
    /// Describes a stored object: table shape for CSV data, whether a template and data are
    /// present, the object kind as ExcelType, a form's unlocked cell range, a co-editing link and
    /// whether formulas are exported.
    /// </summary>
    public class Metadata
    {
        //CSV file metadata
        public bool is_table;
        public bool has_headers;
        public int rows;
        public int cols;
        // new from v3
        public bool has_template;
        public bool has_data;
        /// <summary>
        /// ExcelType is written to and read from JSON by member name, not by number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ExcelType excelType;

        // Form metadata
        public bool is_form;
        public int unlockedRow;
        public int unlockedColumn;
        public int unlockedRows;
        public int unlockedCols;

        // Coedit
        public string coedit_id;
        public string coedit_viewserver;

        // Formula 
        public bool exportFormula;

        /// <summary>
        /// Only the first six parameters are required. The unlocked range defaults to zeros, the
        /// coedit fields to null and exportFormula to false, so JSON without those members still
        /// parses. has_template and has_data are not parameters and are filled from JSON afterwards
        /// when present.
        /// </summary>
        [JsonConstructor]
        public Metadata(bool is_table, bool has_headers, int rows, int cols,
                        ExcelType excelType, bool is_form, int unlockedRow = 0, int unlockedColumn = 0, int unlockedRows = 0, int unlockedCols = 0, string coedit_id = null, string coedit_viewserver = null, bool exportFormula = false)
        {
            this.is_table = is_table;
            this.has_headers = has_headers;
            this.rows = rows;
            this.cols = cols;
            this.excelType = excelType;
            this.is_form = is_form;
            this.unlockedRow = unlockedRow;
            this.unlockedColumn = unlockedColumn;
            this.unlockedRows = unlockedRows;
            this.unlockedCols = unlockedCols;
            this.coedit_id = coedit_id;
            this.coedit_viewserver = coedit_viewserver;
            this.exportFormula = exportFormula;
        }

        /// <summary>
        /// Takes the same fields as the JSON constructor, but the object kind comes as ObjType and
        /// is mapped to ExcelType: for example ObjType.CONNECTION becomes ExcelType.VIEW, and
        /// SHARING, FORM, SNAPSHOT, COEDIT and WORKBOOK map to members of the same name. Any other
        /// ObjType leaves excelType at its default value.
        /// </summary>
        public Metadata(bool is_table, bool has_headers, int rows, int cols, ObjType objType, bool is_form,
            int unlockedRow, int unlockedColumn, int unlockedRows, int unlockedCols, string coedit_id, string coedit_viewserver, bool exportFormula)
        {
            switch (objType)
            {
                case ObjType.CONNECTION: excelType = ExcelType.VIEW; break;
                case ObjType.SHARING: excelType = ExcelType.SHARING; break;
                case ObjType.FORM: excelType = ExcelType.FORM; break;
                case ObjType.SNAPSHOT: excelType = ExcelType.SNAPSHOT; break;
                case ObjType.COEDIT: excelType = ExcelType.COEDIT; break;
                case ObjType.WORKBOOK: excelType = ExcelType.WORKBOOK; break;
                default: break;
            }
            this.is_table = is_table;
            this.has_headers = has_headers;
            this.rows = rows;
            this.cols = cols;
            this.is_form = is_form;
            this.unlockedRow = unlockedRow;
            this.unlockedColumn = unlockedColumn;
            this.unlockedRows = unlockedRows;
            this.unlockedCols = unlockedCols;
            this.coedit_id = coedit_id;
            this.coedit_viewserver = coedit_viewserver;
            this.exportFormula = exportFormula;
        }

        /// <summary>
        /// Sets only excelType, using the same mapping; every other field stays at its default, so
        /// the object reads as not a table, not a form, zero rows and columns, and no co-edit link.
        /// </summary>
        public Metadata(ObjType objType)
        {
            switch (objType)
            {
                case ObjType.CONNECTION:
                    excelType = ExcelType.VIEW;
                    break;
                case ObjType.SHARING:
                    excelType = ExcelType.SHARING;
                    break;
                case ObjType.FORM:
                    excelType = ExcelType.FORM;
                    break;
                case ObjType.SNAPSHOT:
                    excelType = ExcelType.SNAPSHOT;
                    break;
                case ObjType.COEDIT:
                    excelType = ExcelType.COEDIT;
                    break;
                case ObjType.WORKBOOK:
                    excelType = ExcelType.WORKBOOK;
                    break;
                default:
                    break;
            }
        }
    }

    public class ClientPullListResponse
    {
        public string id;
        public string viewServer;
        // Last N versions
        public List<VersionInfo> versionsInfo;
        // Sequence number N+1
        public long seqNum;
        /// <summary>
        /// Stored as given; nothing here ties it to seqNum or to a position in versionsInfo.
        /// </summary>
        public long currentSeqNumIndex;

        public ClientPullListResponse(string id, string viewServer, List<VersionInfo> versionsInfo,
            long seqNum, long currentSeqNumIndex)
        {
            this.id = id;
            this.viewServer = viewServer;
            this.versionsInfo = versionsInfo;
            this.seqNum = seqNum;
            this.currentSeqNumIndex = currentSeqNumIndex;
        }

        /// <summary>
        /// Parses JSON through the single public constructor, matching its parameters to JSON
        /// members by name.
        /// </summary>
        public static ClientPullListResponse Deserialize(string serialized)
        {
            return JsonConvert.DeserializeObject<ClientPullListResponse>(serialized);
        }
    }

    public class VersionInfo
    {
        public string csvPath;
        public string csvFormulaPath;
        public string templatePath;
        public string tableMetadataPath;
        public bool taggedVersion;
        public bool decryptedVersion;
        /// <summary>
        /// A DateTime, unlike the long timestamps in Message and ViewObj.
        /// </summary>
        public DateTime timestamp;
        public long sequenceNumber;
        public string sender;
        public string title;
        public string comment;
        public bool hide;
        // Outgoing queue state: the server's status (-1 while unanswered), paused, not yet sent
        public int statusCode;
        public bool paused;
        public bool pending;

        /// <summary>
        /// statusCode, paused and pending are not constructor parameters: built in code they start
        /// as 0 and false, and from JSON they take whatever values the JSON holds.
        /// </summary>
        [JsonConstructor]
        public VersionInfo(string csvPath, string csvFormulaPath, string templatePath, string tableMetadataPath, bool taggedVersion, bool decryptedVersion,
            DateTime timestamp, long sequenceNumber, string sender, string title, string comment, bool hide)
        {
            this.csvPath = csvPath;
            this.csvFormulaPath = csvFormulaPath;
            this.templatePath = templatePath;
            this.tableMetadataPath = tableMetadataPath;
            this.taggedVersion = taggedVersion;
            this.decryptedVersion = decryptedVersion;
            this.timestamp = timestamp;
            this.sequenceNumber = sequenceNumber;
            this.sender = sender;
            this.title = title;
            this.comment = comment;
            this.hide = hide;
        }
    }

    public class BrowseRequest
    {
        public string filter;
        /// <summary>
        /// Both are nullable, so null stays distinct from 0 when serialized; for example fetch null
        /// and fetch 0 produce different JSON.
        /// </summary>
        public int? offset;
        public int? fetch;
        public BrowseSorting sorting;
        public bool includeViewPermissions;
        // Reload a cached list from the server
        public bool forceRequest;

        /// <summary>
        /// forceRequest comes last and defaults to false, so a caller must pass true to set it.
        /// </summary>
        public BrowseRequest(string filter, int? offset, int? fetch, BrowseSorting sorting, bool includeViewPermissions, bool forceRequest = false)
        {
            this.forceRequest = forceRequest;
            this.filter = filter;
            this.offset = offset;
            this.fetch = fetch;
            this.sorting = sorting;
            this.includeViewPermissions = includeViewPermissions;
        }
    }

    public class BrowseSorting
    {
        public string column;
        public Sorting sorting;

        public BrowseSorting(string column, Sorting sorting)
        {
            this.column = column;
            this.sorting = sorting;
        }
    }

    public class BrowseResponse 
    {
        /// <summary>
        /// Stored separately from views, so it need not equal views.Count.
        /// </summary>
        public int totalViews;
        public List<ViewObj> views;

        public BrowseResponse(int totalViews, List<ViewObj> views)
        {
            this.totalViews = totalViews;
            this.views = views;
        }       
    }

    public class BrowseResponseMarket
    {
        /// <summary>
        /// Each total is stored separately from its list, so neither has to match the count of that
        /// list.
        /// </summary>
        public int totalViews;
        public List<PublishedViewObj> views;
        public int totalAuthors;
        public List<AuthorObj> authors;

        public BrowseResponseMarket(int totalViews, List<PublishedViewObj> views, int totalAuthors, List<AuthorObj> authors)
        {
            this.totalViews = totalViews;
            this.views = views;
            this.totalAuthors = totalAuthors;
            this.authors = authors;
        }
    }

    public class AuthorObj
    {
        public string id;
        public string first_name;
        public string last_name;
        public string mail;
        public int publishedViews;

        public AuthorObj(string id, string first_name, string last_name, string mail, int publishedViews)
        {
            this.id = id;
            this.first_name = first_name;
            this.last_name = last_name;
            this.mail = mail;
            this.publishedViews = publishedViews;
        }
    }

    /// <summary>
    /// A view as it appears in a browse result: identity, owner, per-user permissions, creation
    /// time as a long, description, parsed metadata, encryption flag, client type, state and
    /// category.
    /// </summary>
    public class ViewObj
    {
        public string id { get; set; }
        public UserBase owner { get; set; }
        public List<UserPermissionObj> usersPermissionObj { get; set; }
        public long creation_time { get; set; }
        public string view_server { get; set; }
        public string description { get; set; }
        public Metadata metadata { get; set; }
        public bool encrypted { get; set; }
        public ClientType clientType { get; set; }
        public ViewState state { get; set; }
        public ViewCategory category { get; set; }

        /// <summary>
        /// metadata arrives as a JSON string and is parsed into a Metadata object here, so a
        /// malformed string makes construction throw.
        /// </summary>
        [JsonConstructor]
        public ViewObj(string id, UserBase owner, List<UserPermissionObj> usersPermissionObj, long creation_time, string view_server, string description, string metadata, bool encrypted, ClientType clientType, ViewState state, ViewCategory category)
        { 
            this.id = id;
            this.owner = owner;
            this.usersPermissionObj = usersPermissionObj;
            this.creation_time = creation_time;

            this.view_server = view_server;
            this.description = description;
            if (metadata != null)
                this.metadata = JsonConvert.DeserializeObject<Metadata>(metadata);
            else
                this.metadata = JsonConvert.DeserializeObject<Metadata>("");

            this.encrypted = encrypted;
            this.clientType = clientType;
            this.state = state;
            this.category = category;
        }

        /// <summary>
        /// With metadata already parsed. The optional parameter keeps a null metadata argument
        /// bound to the constructor above.
        /// </summary>
        public ViewObj(string id, UserBase owner, List<UserPermissionObj> usersPermissionObj, long creation_time, string view_server, string description, Metadata metadata, bool encrypted, ClientType clientType, ViewState state, ViewCategory category, bool parsed = true)
            : this(id, owner, usersPermissionObj, creation_time, view_server, description, (string)null, encrypted, clientType, state, category)
        {
            // Runs after the chained constructor has parsed its null string, and replaces that
            // result with the Metadata passed in, which may itself be null.
            this.metadata = metadata;
        }

        /// <summary>
        /// The view as the history server names it.
        /// </summary>
        public ViewObj(string id, string view_server, string metadata, UserBase owner)
            : this(id, owner, null, 0, view_server, null, metadata, false, ClientType.EXCEL, ViewState.PRIVATE, ViewCategory.OTHER)
        {
        }

        /// <summary>
        /// A view named by its id and view server only, as the Excel add-in asks Notify for a
        /// marketplace view.
        /// </summary>
        public ViewObj(string id, UserBase owner, List<UserPermissionObj> usersPermissionObj, long creation_time, string view_server)
            : this(id, owner, usersPermissionObj, creation_time, view_server, null, (string)null, false, ClientType.EXCEL, ViewState.PRIVATE, ViewCategory.OTHER)
        {
        }
    }

    public class UserPermissionObj
    {
        /// <summary>
        /// Pairs a full user with that user's permission entry, whose mail is stored lowercase.
        /// </summary>
        public UserBase user;
        public UserPermissionWs userPermission;

        public UserPermissionObj(UserBase user, UserPermissionWs userPermission)
        {
            this.user = user;
            this.userPermission = userPermission;
        }
    }

    public class PublishedViewObj
    {
        public string id;
        public string view_server;
        public UserBase owner;
        public string description;
        public string comment;
        public long publication_time;
        public ClientType client_type;

        /// <summary>
        /// This is the only constructor and it takes no arguments, so Newtonsoft.Json creates the
        /// object empty and then sets each public field from JSON by name.
        /// </summary>
        public PublishedViewObj() { }

    }
}
