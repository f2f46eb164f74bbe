/*
 * Keeps the metadata of each shared object placed on a PowerPoint slide (its range, remote range,
 * type, state, permissions and lock settings) and stores it as JSON in the slide's tags, under the
 * key "sss.object." followed by a per-instance local GUID. Constructors build an instance from
 * stored JSON, from a server view record, or from a new local addition; for a new addition the
 * permission list is derived from the sender and a recipient string according to the object type.
 * Save and Remove write and delete that tag. The static SSSObjList caches instances across open
 * presentations: GetObjList rebuilds it by reading every slide's tags and refreshing permissions
 * through an IPC request, and the Internal helpers read, add, save or drop entries of that cache.
 * Both tag reads and cache reads keep only objects that are recalled or disabled, or that list the
 * configured user.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Office = Microsoft.Office.Core;
using BELLERO.Client.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace ClientPowerPoint
{
    /// <summary>
    /// One instance describes one shared object on one slide. Members marked JsonIgnore hold live
    /// COM references and are left out of the JSON, so after deserialization they must be set
    /// again, as Deserialize does for the slide.
    /// </summary>
    public class SSSObj
    {
        /// <summary>
        /// GetLocalKey appends localId to this prefix to form the tag name. Every tag lookup
        /// upper-cases both sides first, so a tag whose name differs only in case still counts as
        /// the same key, and GetWsObjList picks up any tag that starts with this prefix in any
        /// case.
        /// </summary>
        public const string SSS_OBJ_TAG = "sss.object.";

        internal bool forceFullAnyway;

        public string id { get; set; } // id de SSSObj nel server
        public UserBase owner { get; set; }
        /// <summary>
        /// The setter is private, so only constructors and code inside this class replace the list.
        /// GetWsObjList overwrites it with the list returned by the server.
        /// </summary>
        public List<UserPermissionObj> usersPermissionObj { get; private set; }
        public string description { get; private set; }
        public long creation_time { get; set; }
        public bool is_table { get; set; }
        public bool has_headers { get; set; }
        public string view_server { get; set; }
        public int rows { get; set; }
        public int cols { get; set; }
        public long sequenceNumber { get; set; }
        public bool encrypted { get; set; }
        public bool is_form { get; set; }
        /// <summary>
        /// For objects built by the local-addition constructors, unlockedRow and unlockedColumn are
        /// stored as offsets from firstRow and firstCol, not as absolute sheet coordinates.
        /// unlockedRows and unlockedCols are sizes.
        /// </summary>
        public int unlockedRow { get; set; }
        public int unlockedColumn { get; set; }
        public int unlockedRows { get; set; }
        public int unlockedCols { get; set; }
        public bool readOnlyMode { get; set; }
        public string namePPT { get; set; }
        public bool updated { get; set; }
        /* Table */
        [JsonConverter(typeof(StringEnumConverter))]
        public ObjType type { get; set; }
        public string tableStyle { get; set; }
        /* new 1.3 */
        public string localId { get; private set; }
        /* new 1.5 */
        public bool isAutomatic { get; set; }
        /* new 1.5.1 */
        public bool isVersioning { get; set; }
        public VersionInfo versionInfo { get; set; }
        /* new 1.8.1 */
        public int firstRow { get; set; }
        public int firstCol { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public PartialType partialType { get; set; }
        /// <summary>
        /// Position and size of the object on the server side. The main local-addition constructor
        /// starts them at 1,1 with the same size as the local range.
        /// </summary>
        public int firstRemoteRow { get; set; }
        public int firstRemoteCol { get; set; }
        public int remoteRows { get; set; }
        public int remoteCols { get; set; }
        public DateTime lastRefresh { get; set; }
        public DateTime lastUpdate { get; set; }
        public string ListObjectName { get; set; }
        public NeedUpdate needUpdate { get; set; }
        public string hash { get; set; }
        public int deltaCount { get; set; }
        public ViewState state { get; set; }
        public ViewCategory category { get; set; }
        public string comment { get; set; }
        public string namesList { get; set; }
        /* 1.10.0 */
        public bool locked { get; set; }
        public bool manualLocked { get; set; }
        public LockSharing coedit { get; set; }
        public bool exportFormula { get; set; }

        /* This property follows only local formulas (tables on worksheet) */
        public Dictionary<string, TableName> tablesName { get; set; }

        /// <summary>
        /// The slide that owns the tag. Save, Remove and the cache filters use this reference, so
        /// it must be set before any of them runs.
        /// </summary>
        [JsonIgnore]
        public PowerPoint.Slide ws { get; set; }
        [JsonIgnore]
        public Excel.ChartObject chartObject { get; set; }
        public string chartName { get; set; }/* Used in search functions */
        public bool errorChart { get; set; }
        [JsonIgnore]
        public Excel.Chart wsChart { get; set; }
        [JsonIgnore]
        public string chartDataSheetName { get; set; }

        public bool rowsAutoFit { get; set; }
        public bool colsAutoFit { get; set; }

        public Color selectedColor { get; set; }
        public bool isSelectedColor { get; set; }

        /// <summary>
        /// Not written to the JSON and not set by any constructor, so it is null unless assigned
        /// elsewhere.
        /// </summary>
        [JsonIgnore]
        public SharingObj sharingObj { get; set; }

        /// <summary>
        /// Newtonsoft.Json calls this when rebuilding an object from a tag, matching parameters to
        /// JSON properties by name. Properties with public setters that the parameters do not cover
        /// are then assigned from the JSON, which overwrites the defaults set here.
        /// </summary>
        [JsonConstructor]
        public SSSObj(
            string localId, string id, List<UserPermissionObj> usersPermissionObj, string description, int rows, int cols,
            ObjType type, bool isAutomatic, int firstRow, int firstCol, PartialType partialType,
            int firstRemoteRow, int firstRemoteCol, int remoteRows, int remoteCols,
            long creation_time, DateTime lastRefresh, DateTime lastUpdate,
            bool is_table, bool has_headers, string originalRecipientString,
            int sequenceNumber, NeedUpdate needUpdate, int deltaCount,
            bool is_form, ViewState state, ViewCategory category,
            int unlockedRow, int unlockedColumn, int unlockedRows, int unlockedCols,
            bool locked, LockSharing lockSharing, Dictionary<string, TableName> tablesName, string chartName,  bool readOnlyMode, string comment)
        {
            // Stored data with no localId gets a fresh GUID. The tag key written by a later Save
            // then differs from the one the data was read from.
            if (localId == null)
            {
                this.localId = Guid.NewGuid().ToString();
            }
            else
            {
                this.localId = localId;
            }
            this.id = id;
            this.usersPermissionObj = usersPermissionObj;
            this.description = description;

            this.rows = rows;
            this.cols = cols;
            this.type = type;
            this.isAutomatic = isAutomatic;
            this.firstRow = firstRow;
            this.firstCol = firstCol;
            this.partialType = partialType;
            this.firstRemoteRow = firstRemoteRow;
            this.firstRemoteCol = firstRemoteCol;
            this.remoteRows = remoteRows;
            this.remoteCols = remoteCols;
            this.creation_time = creation_time;
            this.lastRefresh = lastRefresh;
            this.lastUpdate = lastUpdate;
            this.is_table = is_table;
            this.has_headers = has_headers;
            this.sequenceNumber = sequenceNumber;
            this.needUpdate = needUpdate;
            this.deltaCount = deltaCount;
            // These defaults apply only when the JSON lacks the property. For example, a stored
            // "isVersioning": true is written back by the setter after this constructor returns.
            this.encrypted = false;
            this.isVersioning = false;
            this.versionInfo = null;
            this.is_form = is_form;
            this.state = state;
            this.category = category;
            this.namesList = ""; 
            this.unlockedRow = unlockedRow;
            this.unlockedColumn = unlockedColumn;
            this.unlockedRows = unlockedRows;
            this.unlockedCols = unlockedCols;
            this.locked = locked;
            this.coedit = lockSharing;
            this.tablesName = tablesName;
            this.chartName = chartName;
            this.readOnlyMode = readOnlyMode;
            this.errorChart = false;
            this.comment = comment;
        }

        //for automatic regroup in PowerPoint
        public SSSObj(string id, string view_server, string description)
        {
            this.id = id;
            this.view_server = view_server;
            this.description = description;
        }

        //for adding in PowerPoint recovered from SharingList
        public SSSObj(ViewObj v)
        {
            this.id = v.id;
            this.usersPermissionObj = v.usersPermissionObj;
            this.view_server = v.view_server;
            this.description = v.description;
            this.creation_time = v.creation_time;
            this.is_table = v.metadata.is_table;
            this.has_headers = v.metadata.has_headers;
            this.rows = v.metadata.rows;
            this.cols = v.metadata.cols;
            // Row and column counts pick the range kind. -1 and -1 mean a full sheet, 0 and 0 a
            // chart, and anything else (for example 10 and 4) an interval.
            if (rows == -1 && cols == -1)
            {
                this.partialType = PartialType.FULL_SHEET;
            }
            else if(rows == 0 && cols == 0)
            {
                this.partialType = PartialType.CHART;
            }
            else
            {
                this.partialType = PartialType.INTERVAL;
            }
            // WORKSPACE is treated as a worksheet. An excelType not listed here leaves type at its
            // enum default.
            switch (v.metadata.excelType)
            {
                case ExcelType.WORKSHEET:
                case ExcelType.WORKSPACE:
                    this.type = ObjType.WORKSHEET;
                    break;
                case ExcelType.CLIENT_TABLE:
                    this.type = ObjType.CLIENT_TABLE;
                    break;
                case ExcelType.TABLE:
                    this.type = ObjType.TABLE;
                    break;
                case ExcelType.FORM:
                    this.type = ObjType.FORM;
                    break;
                case ExcelType.CHART:
                    this.type = ObjType.CHART;
                    break;
            }
            this.localId = Guid.NewGuid().ToString();
            this.needUpdate = NeedUpdate.NONE;
            this.deltaCount = 0;
            this.encrypted = v.encrypted;
            this.owner = v.owner;
            this.isVersioning = false;
            this.versionInfo = null;
            this.is_form = v.metadata.is_form;
            this.state = v.state;
            this.category = v.category;
            this.namesList = "";
            // A zero in the metadata means "not set". In that case the unlocked area falls back to
            // this object's own first row or column and its row or column count; the next three
            // checks do the same for the other values.
            if (v.metadata.unlockedRow == 0)
            {
                this.unlockedRow = this.firstRow;
            }
            else
            {
                this.unlockedRow = v.metadata.unlockedRow;
            }
            if (v.metadata.unlockedColumn == 0)
            {
                this.unlockedColumn = this.firstCol;
            }
            else
            {
                this.unlockedColumn = v.metadata.unlockedColumn;
            }
            if (v.metadata.unlockedRows == 0)
            {
                this.unlockedRows = this.rows;
            }
            else
            {
                this.unlockedRows = v.metadata.unlockedRows;
            }
            if (v.metadata.unlockedCols == 0)
            {
                this.unlockedCols = this.cols;
            }
            else
            {
                this.unlockedCols = v.metadata.unlockedCols;
            }
            this.exportFormula = v.metadata.exportFormula;

            this.locked = false;
            this.coedit = null;
            // A co-edit lock is rebuilt only for charts, and only when both the co-edit id and its
            // server are present. Every other case leaves coedit null.
            if (this.type == ObjType.CHART && v.metadata.coedit_id != null && v.metadata.coedit_viewserver != null)
            {
                this.coedit = new LockSharing(v.metadata.coedit_id, v.metadata.coedit_viewserver, null);
            }
            this.tablesName = new Dictionary<string, TableName>();
            this.readOnlyMode = true;
            this.errorChart = false;
        }

        //for adding in PowerPoint from common adding
        public SSSObj(PowerPoint.Slide ws, string description, UserObj sender, string recipientStr,
            int rows, int cols, ObjType type, bool isAutomatic, int firstRow, int firstCol, string view_server, bool locked, LockSharing lockSharing, bool exportFormula)
            : this(ws, description, sender, recipientStr, rows, cols, type, isAutomatic, firstRow, firstCol, view_server, firstRow, firstCol, rows, cols, locked, lockSharing, exportFormula)
        {
            //do nothing but chaining constructors
        }
        /// <summary>
        /// Builds a new chart-style object. It keeps the Excel chart references, fixes partialType
        /// to CHART and derives the permission list from the sender and the recipients the same way
        /// the main local-addition constructor does, but without the overlay entry. firstRow,
        /// firstCol and tablesName are not set here.
        /// </summary>
        public SSSObj(PowerPoint.Slide ws, string description, UserObj sender, string recipientStr, ObjType type, bool isAutomatic, string view_server, Excel.ChartObject chartObject, Excel.Chart wsChart)
        {
            this.localId = Guid.NewGuid().ToString();
            this.ws = ws;
            this.chartObject = chartObject;
            if (chartObject != null)
            {
                // When both references are given, the wsChart name set below replaces this one.
                this.chartName = chartObject.Name;
            }
            this.wsChart = wsChart;
            if (wsChart != null)
            {
                this.chartName = wsChart.Name;
            }
            this.errorChart = false;
            this.id = null;
            // The configured email is lower-cased only when it is not null; a null email stays
            // null.
            this.owner = new UserBase(Configurator.config.id,
                "", "", Configurator.config.email == null ? Configurator.config.email : Configurator.config.email.ToLower(), Configurator.config.user_name);
            this.usersPermissionObj = new List<UserPermissionObj>();
            UserPermissionObj owner = null;
            // The sender gets an entry only with a non-empty primary email. WORKSHEET, CHART and
            // CLIENT_TABLE give the sender OWNER, FORM and TABLE give READ, and any other type
            // adds no sender entry.
            if (sender != null && sender.primary_email != null && sender.primary_email.email != "")
            {
                switch (type)
                {
                    case ObjType.WORKSHEET:
                        owner = new UserPermissionObj(
                            new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username),
                                new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.OWNER));
                        break;
                    case ObjType.FORM:
                        owner = new UserPermissionObj(
                            new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username),
                            new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.READ));
                        break;
                    case ObjType.CHART:
                    case ObjType.CLIENT_TABLE:
                        owner = new UserPermissionObj(
                            new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username),
                            new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.OWNER));
                        break;
                    case ObjType.TABLE:
                        owner = new UserPermissionObj(
                            new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username),
                            new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.READ));
                        break;
                }
                if (owner != null)
                {
                    this.usersPermissionObj.Add(owner);
                }
            }
            if (recipientStr != null)
            {
                foreach (string recipient in (recipientStr).Split(new[] { ' ', ',', ';' }))
                {
                    UserPermissionObj recipientObj = null;
                    if (recipient.Trim() != "")
                    {
                        switch (type)
                        {
                            case ObjType.WORKSHEET:
                                // The sender is skipped as a worksheet recipient, so the OWNER
                                // entry added above is not joined by a READ entry for the same
                                // address.
                                if (recipient.Trim().ToLower() != sender?.primary_email?.email?.ToLower())
                                {
                                    recipientObj = new UserPermissionObj(new UserBase(null, null, null, recipient.Trim().ToLower(), null),
                                        new UserPermissionWs(recipient.Trim().ToLower(), ViewPermissionType.READ));
                                }
                                break;
                            case ObjType.FORM:
                                // For forms, a sender listed among the recipients loses the READ
                                // entry added above and gets an OWNER entry below. Every form
                                // recipient becomes OWNER. When no sender entry exists, owner is
                                // null and Remove simply finds nothing.
                                if (recipient.Trim().ToLower() == sender?.primary_email?.email?.ToLower())
                                {
                                    this.usersPermissionObj.Remove(owner);
                                }
                                recipientObj = new UserPermissionObj(new UserBase(null, null, null, recipient.Trim().ToLower(), null),
                                    new UserPermissionWs(recipient.Trim().ToLower(), ViewPermissionType.OWNER));
                                break;
                            case ObjType.CHART:
                            case ObjType.CLIENT_TABLE:
                                if (recipient.Trim().ToLower() != sender?.primary_email?.email?.ToLower())
                                {
                                    recipientObj = new UserPermissionObj(new UserBase(null, null, null, recipient.Trim().ToLower(), null),
                                        new UserPermissionWs(recipient.Trim().ToLower(), ViewPermissionType.OWNER));
                                }
                                break;
                            case ObjType.TABLE:
                                if (recipient.Trim().ToLower() != sender?.primary_email?.email?.ToLower())
                                {
                                    recipientObj = new UserPermissionObj(new UserBase(null, null, null, recipient.Trim().ToLower(), null),
                                        new UserPermissionWs(recipient.Trim().ToLower(), ViewPermissionType.READ));
                                }
                                break;
                        }
                        if (recipientObj != null)
                        {
                            this.usersPermissionObj.Add(recipientObj);
                        }
                    }
                }
            }
            this.description = description;
            this.type = type;
            // Client tables are always automatic and charts never are. Other types keep the
            // caller's choice.
            if (this.type == ObjType.CLIENT_TABLE)
            {
                this.isAutomatic = true;
            }
            else if (this.type == ObjType.CHART)
            {
                this.isAutomatic = false;
            }
            else
            {
                this.isAutomatic = isAutomatic;
            }
            partialType = PartialType.CHART;
            this.creation_time = 0L;
            this.is_table = false;
            this.has_headers = false;
            // New objects start at sequence number 1 with creation_time 0 and no server id. The
            // server is expected to assign those later.
            this.sequenceNumber = 1;
            this.view_server = view_server;
            this.needUpdate = NeedUpdate.NONE;
            this.deltaCount = 0;
            this.encrypted = false;
            this.isVersioning = false;
            this.versionInfo = null;
            if (type == ObjType.FORM)
            {
                this.is_form = true;
            }
            else
            {
                this.is_form = false;
            }
            this.namesList = "";
            this.unlockedRow -= this.firstRow;
            this.unlockedColumn -= this.firstCol;
            this.unlockedRows = unlockedRows;
            this.unlockedCols = unlockedCols;
            this.locked = locked;
            this.coedit = null;
            this.exportFormula = exportFormula;
            this.readOnlyMode = true;
        }
        /// <summary>
        /// Main constructor for a new local addition. The shorter overload chains here, passing
        /// firstRow and firstCol as the unlocked start and rows and cols as the unlocked size, so
        /// by default the whole range is unlocked.
        /// </summary>
        public SSSObj(PowerPoint.Slide ws, string description, UserObj sender, string recipientStr,
            int rows, int cols, ObjType type, bool isAutomatic, int firstRow, int firstCol, string view_server, int unlockedRow, int unlockedColumn, int unlockedRows, int unlockedCols, bool locked, LockSharing lockSharing, bool exportFormula)
        {
            this.localId = Guid.NewGuid().ToString();
            this.ws = ws;
            this.chartObject = null;
            this.id = null;
            // The owner's email is stored exactly as configured here, without lower-casing.
            this.owner = new UserBase(Configurator.config.id,
                "", "", Configurator.config.email, Configurator.config.user_name);
            this.usersPermissionObj = new List<UserPermissionObj>();
            UserPermissionObj owner = null;
            if (sender != null && sender.primary_email != null && sender.primary_email.email != "")
            {
                switch (type)
                {
                    case ObjType.WORKSHEET:
                        owner = new UserPermissionObj(
                            new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username),
                            new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.OWNER));
                        break;
                    case ObjType.FORM:
                        owner = new UserPermissionObj(
                            new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username),
                            new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.READ));
                        break;
                    case ObjType.CHART:
                    case ObjType.CLIENT_TABLE:
                        owner = new UserPermissionObj(
                            new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username),
                            new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.OWNER));
                        break;
                    case ObjType.TABLE:
                        owner = new UserPermissionObj(
                            new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username),
                            new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.READ));
                        break;
                }
                if (owner != null)
                {
                    this.usersPermissionObj.Add(owner);
                }
            }
            // Records whether the configured user was already named as a worksheet recipient, so
            // the overlay entry added after the loop is not duplicated.
            bool overlayAdded = false;
            if (recipientStr != null)
            {
                foreach (string recipient in (recipientStr).Split(new[] { ' ', ',', ';' }))
                {
                    UserPermissionObj recipientObj = null;
                    if (recipient.Trim() != "")
                    {
                        switch (type)
                        {
                            case ObjType.WORKSHEET:
                                if (recipient.Trim().ToLower() != sender?.primary_email?.email?.ToLower())
                                {
                                    recipientObj = new UserPermissionObj(new UserBase(null, null, null, recipient.Trim().ToLower(), null),
                                        new UserPermissionWs(recipient.Trim().ToLower(), ViewPermissionType.READ));
                                }

                                // Set even when this recipient is the sender. In that case no
                                // recipient entry was added, but the sender's own entry already
                                // covers the configured user.
                                if (Configurator.config.email != null && recipient.Trim().ToLower() == Configurator.config.email.ToLower())
                                {
                                    overlayAdded = true;
                                }
                                break;
                            case ObjType.FORM:
                                if (recipient.Trim().ToLower() == sender?.primary_email?.email?.ToLower())
                                {
                                    this.usersPermissionObj.Remove(owner);
                                }
                                recipientObj = new UserPermissionObj(new UserBase(null, null, null, recipient.Trim().ToLower(), null),
                                    new UserPermissionWs(recipient.Trim().ToLower(), ViewPermissionType.OWNER));
                                break;
                            case ObjType.CHART:
                            case ObjType.CLIENT_TABLE:
                                if (recipient.Trim().ToLower() != sender?.primary_email?.email?.ToLower())
                                {
                                    recipientObj = new UserPermissionObj(new UserBase(null, null, null, recipient.Trim().ToLower(), null),
                                        new UserPermissionWs(recipient.Trim().ToLower(), ViewPermissionType.OWNER));
                                }
                                break;
                            case ObjType.TABLE:
                                if (recipient.Trim().ToLower() != sender?.primary_email?.email?.ToLower())
                                {
                                    recipientObj = new UserPermissionObj(new UserBase(null, null, null, recipient.Trim().ToLower(), null),
                                        new UserPermissionWs(recipient.Trim().ToLower(), ViewPermissionType.READ));
                                }
                                break;
                        }
                        if (recipientObj != null)
                        {
                            this.usersPermissionObj.Add(recipientObj);
                        }
                    }
                }
            }
            if (Configurator.config.overlay && !overlayAdded && type == ObjType.WORKSHEET && sender != null && Configurator.config.email != null && Configurator.config.email.ToLower() != sender.primary_email?.email?.ToLower())
            {
                UserPermissionObj overlay = new UserPermissionObj(new UserBase(null, null, null, Configurator.config.email.ToLower(), null),
                    new UserPermissionWs(Configurator.config.email.ToLower(), ViewPermissionType.READ));
                this.usersPermissionObj.Add(overlay);
            }
            this.description = description;
            this.rows = rows;
            this.cols = cols;
            // A new object mirrors its local size remotely and starts at cell 1,1 on the server
            // side.
            this.remoteRows = rows;
            this.remoteCols = cols;
            this.type = type;
            if (this.type == ObjType.CLIENT_TABLE)
            {
                this.isAutomatic = true;
            }
            else if (this.type == ObjType.CHART)
            {
                this.isAutomatic = false;
            }
            else
            {
                this.isAutomatic = isAutomatic;
            }
            this.firstRow = firstRow;
            this.firstCol = firstCol;
            this.firstRemoteRow = 1;
            this.firstRemoteCol = 1;
            // NONE here, unlike the server-view constructor, which derives FULL_SHEET, CHART or
            // INTERVAL from the counts.
            partialType = PartialType.NONE;
            this.creation_time = 0L;
            this.is_table = false;
            this.has_headers = false;
            this.sequenceNumber = 1;
            this.view_server = view_server;
            this.needUpdate = NeedUpdate.NONE;
            this.deltaCount = 0;
            this.encrypted = false;
            this.isVersioning = false;
            this.versionInfo = null;
            if (type == ObjType.FORM)
            {
                this.is_form = true;
            }
            else
            {
                this.is_form = false;
            }
            this.namesList = "";
            this.unlockedRow = unlockedRow;
            this.unlockedColumn = unlockedColumn;
            this.unlockedRows = unlockedRows;
            this.unlockedCols = unlockedCols;
            this.locked = locked;
            this.coedit = lockSharing;
            this.exportFormula = exportFormula;
            this.tablesName = new Dictionary<string, TableName>();
            this.readOnlyMode = true;
            this.errorChart = false;
            // Converts the unlocked start to an offset from the object's first cell. Example:
            // unlockedRow 5 with firstRow 3 is stored as 2; through the shorter overload,
            // unlockedRow equals firstRow and becomes 0.
            this.unlockedRow -= this.firstRow;
            this.unlockedColumn -= this.firstCol;
        }

        /// <summary>
        /// Copies every field but takes a new localId, so saving the copy writes a separate tag.
        /// The permission list is a new list holding the same entries, while owner, versionInfo,
        /// coedit and the COM references are shared with the original.
        /// </summary>
        public SSSObj(SSSObj original)
        {
            this.id = original.id;
            this.owner = original.owner;
            this.usersPermissionObj = new List<UserPermissionObj>(original.usersPermissionObj);
            this.description = original.description;
            this.creation_time = original.creation_time;
            this.is_table = original.is_table;
            this.has_headers = original.has_headers;
            this.view_server = original.view_server;
            this.rows = original.rows;
            this.cols = original.cols;
            this.sequenceNumber = original.sequenceNumber;
            this.encrypted = original.encrypted;
            this.is_form = original.is_form;
            this.unlockedRow = original.unlockedRow;
            this.unlockedColumn = original.unlockedColumn;
            this.unlockedRows = original.unlockedRows;
            this.unlockedCols = original.unlockedCols;
            this.readOnlyMode = original.readOnlyMode;
            this.namePPT = original.namePPT;
            this.updated = original.updated;
            this.type = original.type;
            this.tableStyle = original.tableStyle;
            this.localId = Guid.NewGuid().ToString();
            this.isAutomatic = original.isAutomatic;
            this.isVersioning = original.isVersioning;
            this.versionInfo = original.versionInfo;
            this.firstRow = original.firstRow;
            this.firstCol = original.firstCol;
            this.partialType = original.partialType;
            this.firstRemoteRow = original.firstRemoteRow;
            this.firstRemoteCol = original.firstRemoteCol;
            this.remoteRows = original.remoteRows;
            this.remoteCols = original.remoteCols;
            this.lastRefresh = original.lastRefresh;
            this.lastUpdate = original.lastUpdate;
            this.ListObjectName = original.ListObjectName;
            this.needUpdate = original.needUpdate;
            this.hash = original.hash;
            this.deltaCount = original.deltaCount;
            this.state = original.state;
            this.category = original.category;
            this.comment = original.comment;
            this.namesList = original.namesList;
            this.locked = original.locked;
            this.manualLocked = original.manualLocked;
            this.coedit = original.coedit;
            this.exportFormula = original.exportFormula;
            this.isSelectedColor = original.isSelectedColor;
            this.selectedColor = original.selectedColor;
            this.colsAutoFit = original.colsAutoFit;
            this.rowsAutoFit = original.rowsAutoFit;
            // Each TableName is rebuilt, so editing the copy's table names leaves the original
            // untouched. A null original.tablesName gives an empty dictionary.
            this.tablesName = new Dictionary<string, TableName>();
            if (original.tablesName != null)
            foreach(var item in original.tablesName)
            {
                this.tablesName.Add(item.Key, new TableName(item.Value));
            }

            this.ws = original.ws;
            this.chartObject = original.chartObject;
            this.chartName = original.chartName;
            this.errorChart = original.errorChart;
            this.wsChart = original.wsChart;
            this.chartDataSheetName = original.chartDataSheetName;
        }

        /// <summary>
        /// Returns the same JSON that Save writes to the tag.
        /// </summary>
        public override string ToString()
        {
            return Serialize();
        }

        /// <summary>
        /// Example: localId "abc" gives "sss.object.abc". This is the tag name used by Save and
        /// Remove.
        /// </summary>
        public string GetLocalKey()
        {
            return SSS_OBJ_TAG + this.localId;
        }

        /// <summary>
        /// Writes the serialized object into the slide's tags, but only while the slide still holds
        /// a shape whose Name equals namePPT. Otherwise it returns without writing, and a null
        /// namePPT matches no shape. Errors are logged and rethrown to the caller.
        /// </summary>
        public void Save(bool overwrite, bool updateMenus = true)
        {
            try
            {
                string local_key = this.GetLocalKey();
                string serialized = Serialize();
                bool existSlide = false;
                // The loop does not stop at the first match. It only records whether any shape
                // carries the object's name.
                foreach(PowerPoint.Shape s in ws.Shapes)
                {
                    if(namePPT == s.Name)
                    {
                        existSlide = true;
                    }
                }
                if (!existSlide) { return; }
                // The slide's Parent is cast to a Presentation so its Saved flag can be cleared
                // after a change.
                PowerPoint.Presentation wb = (PowerPoint.Presentation)ws.Parent;
                PowerPoint.Tags tags = ws.Tags;
                // PowerPoint tag collections are 1-based, so indices run from 1 to Count
                // inclusive.
                for (int i = 1; i <= tags.Count; i++)
                {
                    string name = tags.Name(i).ToUpper();
                    string value = tags.Value(i);
                    if (name.Equals(local_key.ToUpper()))
                    {
                        // gi– esistente
                        if (serialized.Equals(tags.Value(i)))
                        {
                            // An identical stored value needs no write, so the tag and the
                            // presentation's Saved flag are left as they are.
                            return;
                        }
                        else
                        {
                            // Without overwrite, a different value under the same key is treated
                            // as a duplicate and raises an exception. With overwrite, the old tag
                            // is deleted and added again below.
                            if (!overwrite)
                            {
                                Logger.Error("Metadata.Save() ERROR: object already present. local_key = " + this.GetLocalKey());
                                throw new Exception("Duplicate import ID");
                            }
                            else
                            {
                                try
                                {
                                    tags.Delete(local_key);
                                    wb.Saved = Office.MsoTriState.msoFalse;
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("Metadata.Save() Exception removing property", ex);
                                    throw ex;
                                }
                            }
                        }
                    }
                }
                // Reached when no tag with this key existed or after the old one was deleted.
                try
                {
                    tags.Add(local_key, serialized);
                    // Clearing Saved marks the presentation as modified, so the new tag is kept
                    // only if the user saves it.
                    wb.Saved = Office.MsoTriState.msoFalse;
                }
                catch (Exception ex)
                {
                    Logger.Error("Metadata.Save() Exception adding property", ex);
                    throw ex;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in Save", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Deletes this object's tag from its slide through MetadataUtil._RemoveProperty, passing
        /// the upper-cased key. When no tag name matches, case-insensitively, nothing is removed.
        /// </summary>
        public void Remove()
        {
            string local_key = this.GetLocalKey();

            Logger.Info("_RemoveProperty(). Trying to remove id = " + local_key);

            PowerPoint.Tags tags = ws.Tags;
            for (int i = 1; i <= tags.Count; i++)
            {
                string name = tags.Name(i).ToUpper();
                if (name.Equals(local_key.ToUpper()))
                {
                    MetadataUtil._RemoveProperty(this.ws, local_key.ToUpper());
                    Logger.Info("_RemoveProperty() success");
                }
            }
        }

        /// <summary>
        /// The slide is not in the JSON, so it is attached here. Callers need it for Save and
        /// Remove.
        /// </summary>
        public static SSSObj Deserialize(PowerPoint.Slide ws, string serialized)
        {
            SSSObj obj = JsonConvert.DeserializeObject<SSSObj>(serialized, MetadataUtil.customJsonSettings);
            obj.ws = ws;
            return obj;
        }
        /// <summary>
        /// Reads a JSON array of objects. ws stays null on each element, so callers must set it
        /// before using the slide-bound methods.
        /// </summary>
        public static List<SSSObj> Deserialize(string serialized)
        {
            return JsonConvert.DeserializeObject<List<SSSObj>>(serialized, MetadataUtil.customJsonSettings);
        }

        /// <summary>
        /// Uses the shared MetadataUtil settings, so the output matches what Deserialize expects.
        /// </summary>
        public string Serialize()
        {
            return JsonConvert.SerializeObject(this, MetadataUtil.customJsonSettings);
        }

        /// <summary>
        /// Process-wide cache of the objects on open slides. The locker is taken only by the two
        /// list getters and getObjFromLocalId; the add, remove and save helpers use the list
        /// directly.
        /// </summary>
        public static List<SSSObj> SSSObjList = new List<SSSObj>();
        public static object SSSObjListLocker = new object();

        /// <summary>
        /// Removes only the objects that GetWsObjList returns, which are recalled or disabled ones
        /// and those listing the configured user. Other objects' tags stay on the slide.
        /// </summary>
        public static void RemoveAll(PowerPoint.Slide ws)
        {
            foreach(SSSObj obj in GetWsObjList(ws))
            {
                obj.Remove();
            }
        }

        /// <summary>
        /// Builds the visible objects of one slide from its tags. Each tagged object is
        /// deserialized, its permission list is replaced by the one the server returns for its id
        /// and view server, and it is kept only if its state is RECALLED or DISABLED or the
        /// configured user appears in the permissions. A failure on one tag is logged and that tag
        /// skipped.
        /// </summary>
        public static List<SSSObj> GetWsObjList(PowerPoint.Slide ws)
        {
            var obj = new List<SSSObj>();
            if (ws != null)
            {
                PowerPoint.Tags tags = ws.Tags;
                for (int i = 1; i <= tags.Count; i++)
                {
                    string name = tags.Name(i).ToUpper();
                    if (name.StartsWith(SSS_OBJ_TAG.ToUpper()))
                    {
                        try
                        {
                            SSSObj sss = SSSObj.Deserialize(ws, tags.Value(i));
                            // The request carries only the server id and view server of the stored
                            // object. The server's answer is read back as a ViewObj.
                            ViewObj v = new ViewObj(sss.id, null, null, 0, sss.view_server, null, null, false, ClientType.PowerPoint, ViewState.RECALLED, ViewCategory.Default);
                            string listPermisson = JsonConvert.SerializeObject(v);
                            string r = IPCommunication.doGet(SSSGetType.UsrPermUpdate, listPermisson);
                            v = JsonConvert.DeserializeObject<ViewObj>(r);
                            sss.usersPermissionObj = v.usersPermissionObj;
                            // The permissions from the response are applied before this check. An
                            // error response is then handed to Error.DeserializeException, and any
                            // exception from it lands in the catch below for this tag only.
                            if (r.StartsWith("{\"SSS_ERROR\""))
                            {
                                Error.DeserializeException(r);
                            }
                            if (sss.state == ViewState.RECALLED || sss.state == ViewState.DISABLED)
                            {
                                sss.ws = ws;
                                obj.Add(sss);
                            }
                            else
                            {
                                if (sss.usersPermissionObj != null)
                                {
                                    foreach (UserPermissionObj usersPermissionObj in sss.usersPermissionObj)
                                    {
                                        // Membership is checked against
                                        // Configurator.config.user_name: mail is compared
                                        // case-insensitively and ldap_username exactly.
                                        if (usersPermissionObj.user.mail.ToLower() == Configurator.config.user_name.ToLower() ||
                                            usersPermissionObj.user.ldap_username == Configurator.config.user_name)
                                        {
                                            sss.ws = ws;
                                            obj.Add(sss);
                                            break;
                                        }
                                    }
                                }
                            }                            
                        }
                        catch (Exception e)
                        {
                            Logger.Error("GetWsObjectList() ERROR", e);
                        }
                    }
                }
            }
            return obj;
        }
        /// <summary>
        /// Same visibility filter as GetWsObjList, but over the cached list and with no server
        /// request. Slides are matched by reference, so only objects whose ws is this very slide
        /// object are returned.
        /// </summary>
        public static List<SSSObj> GetWsObjListInternal(PowerPoint.Slide ws)
        {
            var obj = new List<SSSObj>();
            foreach (SSSObj sss in SSSObjList)
            {
                if (ReferenceEquals(sss.ws, ws))
                {
                    if (sss.state == ViewState.RECALLED || sss.state == ViewState.DISABLED)
                    {
                        obj.Add(sss);
                    }
                    else
                    {
                        foreach (UserPermissionObj usersPermissionObj in sss.usersPermissionObj)
                        {
                            if (usersPermissionObj.user.mail.ToLower() == Configurator.config.user_name.ToLower() ||
                                usersPermissionObj.user.ldap_username == Configurator.config.user_name)
                            {
                                obj.Add(sss);
                                break;
                            }
                        }
                    }
                }
            }
            return obj;
        }

        public static List<SSSObj> GetWbObjList(PowerPoint.Presentation wb)
        {
            // Gathers every slide's visible objects from tags, making one server request per
            // tagged object.
            var obj = new List<SSSObj>();
            foreach (PowerPoint.Slide ws in wb.Slides)
            {
                obj.AddRange(GetWsObjList(ws));
            }
            return obj;
        }
        //ritorna la lista degli oggetti SSS contenuti nel wb presente in SSSObjList
        public static List<SSSObj> GetWbObjListInternal(PowerPoint.Presentation wb)
        {
            // Cache-only counterpart of GetWbObjList. It reads SSSObjList slide by slide and makes
            // no server request.
            var obj = new List<SSSObj>();
            foreach (PowerPoint.Slide ws in wb.Slides)
            {
                obj.AddRange(GetWsObjListInternal(ws));
            }
            return obj;
        }

        /// <summary>
        /// Replaces the cache with a new list built from every open presentation. Each tagged
        /// object costs a server request, and the returned value is the new shared list itself.
        /// </summary>
        public static List<SSSObj> GetObjList()
        {
            SSSObjList = new List<SSSObj>();
            foreach (dynamic wb in Core.application.Presentations)
            {
                foreach (PowerPoint.Slide ws in wb.Slides)
                {
                    SSSObjList.AddRange(GetWsObjList(ws));
                }
            }       
            return SSSObjList;
        }
        /// <summary>
        /// Returns the shared list, not a copy; the lock covers only reading the reference.
        /// </summary>
        public static List<SSSObj> GetObjListInternal()
        {
            lock (SSSObjListLocker)
            {
                return SSSObjList;
            }
        }
        /// <summary>
        /// Same body as GetObjListInternal: it returns the shared list under the same lock.
        /// </summary>
        public static List<SSSObj> GetObjListInternalSafe()
        {
            lock (SSSObjListLocker)
            {
                return SSSObjList;
            }
        }

        /// <summary>
        /// Adds without checking for duplicates, so adding an object already in the cache lists it
        /// twice.
        /// </summary>
        public static void AddSSSObjListInternal(SSSObj obj)
        {
            SSSObjList.Add(obj);
        }
        /// <summary>
        /// Loads the presentation's objects from tags, with server requests, and appends them
        /// without a duplicate check.
        /// </summary>
        public static void AddSSSObjListInternal(PowerPoint.Presentation wb)
        {
            List<SSSObj> list = GetWbObjList(wb);
            SSSObjList.AddRange(list);
        }
        public static void AddSSSObjListInternal(List<SSSObj> list)
        {
            SSSObjList.AddRange(list);
        }
        /// <summary>
        /// Deletes the tag first, then drops the object from the cache. When it was cached, holds
        /// an Excel chart and its slide has no tags left, the slide itself is deleted too.
        /// </summary>
        public static bool DeleteSSSObjListInternal(SSSObj obj)
        {
            obj.Remove();
            bool r = SSSObjList.Remove(obj);
            if(r && obj.wsChart != null && obj.ws.Tags.Count == 0)
                obj.ws.Delete();
            return r;
        }
        /// <summary>
        /// Saves the object only if that same instance is in the cache, compared by reference. It
        /// writes once per occurrence and overwrites any differing tag.
        /// </summary>
        public static void SaveSSSObjListInternal(SSSObj obj)
        {
            foreach (SSSObj sss in SSSObjList)
            {
                if (sss == obj)
                {
                    obj.Save(true , true);
                }
            }
        }

        /// <summary>
        /// Saves, with overwrite, every cached object bound to this slide.
        /// </summary>
        public static void SaveSSSObjListInternal(PowerPoint.Slide ws)
        {
            foreach(SSSObj sss in SSSObjList)
            {
                if (sss.ws == ws)
                {
                    sss.Save(true , true);
                }
            }
        }
        /// <summary>
        /// Saves, with overwrite, every cached object whose slide belongs to this presentation.
        /// </summary>
        public static void SaveSSSObjListInternal(PowerPoint.Presentation wb)
        {
            foreach (SSSObj sss in SSSObjList)
            {
                if (sss.ws.Parent == wb)
                {
                    sss.Save(true , true);
                }
            }
        }
        /// <summary>
        /// Saves, with overwrite, every cached object. Any Save exception stops the loop and
        /// reaches the caller.
        /// </summary>
        public static void SaveSSSObjListInternal()
        {
            foreach (SSSObj sss in SSSObjList)
            {
                sss.Save(true , true);
            }
        }
        /// <summary>
        /// Walks from the end so that removing an item does not shift items not yet visited. With 3
        /// entries it checks indices 2, 1 and 0.
        /// </summary>
        public static void SaveAndRemoveSSSObjListInternal(PowerPoint.Presentation wb, bool updateMenus = true)
        {
            for (int i = SSSObjList.Count; i > 0; i--)
            {
                SSSObj sss = SSSObjList[i - 1];
                if (sss.ws.Parent == wb)
                {
                    sss.Save(true, updateMenus);
                    SSSObjList.Remove(sss);
                }
            }
        }

        /// <summary>
        /// Drops the presentation's objects from the cache without saving them, walking backwards
        /// for the same reason as above.
        /// </summary>
        public static void RemoveSSSObjListInternal(PowerPoint.Presentation wb)
        {
            for (int i = SSSObjList.Count; i > 0; i--)
            {
                SSSObj sss = SSSObjList[i - 1];
                if (sss.ws.Parent == wb)
                {
                    SSSObjList.Remove(sss);
                }
            }
        }
        public static void RemoveSSSObjListInternal(PowerPoint.Slide ws)
        {
            // Iterates over a snapshot array, because removing from the list inside a foreach over
            // the list itself would throw.
            foreach (SSSObj sss in SSSObjList.ToArray())
            {
                if (sss.ws == ws)
                {
                    SSSObjList.Remove(sss);
                }
            }
        }
        /// <summary>
        /// Drops the object from the cache only; its tag stays on the slide.
        /// </summary>
        public static void RemoveSSSObjInternal(SSSObj obj)
        {
            SSSObjList.Remove(obj);
        }

        /// <summary>
        /// Looks up the configured email in the permission list. The first match gives its
        /// permission type, except that a worksheet in read-only mode always reports READ. With no
        /// email, no list or no match it returns the enum value -1.
        /// </summary>
        public ViewPermissionType getPermission()
        {
            if (Configurator.config.email != null && usersPermissionObj != null)
            {
                foreach (UserPermissionObj userPermission in usersPermissionObj)
                {
                    if (userPermission.userPermission.mail.ToLower() == Configurator.config.email.ToLower())
                    {
                        if(this.readOnlyMode && this.type == ObjType.WORKSHEET)
                        {
                            return ViewPermissionType.READ;
                        }
                        return userPermission.userPermission.permissionType;
                    }
                }
            }
            return (ViewPermissionType)(-1);
        }

        /// <summary>
        /// Like getPermission but ignores readOnlyMode and skips entries without a mail. It returns
        /// the stored type of the first entry matching the configured email, or -1.
        /// </summary>
        public ViewPermissionType getRealPermission()
        {
            if (Configurator.config.email != null)
            {
                foreach (UserPermissionObj userPermission in usersPermissionObj)
                {
                    if (userPermission.userPermission.mail != null && userPermission.userPermission.mail.ToLower() == Configurator.config.email.ToLower())
                    {
                        return userPermission.userPermission.permissionType;
                    }
                }
            }
            return (ViewPermissionType)(-1);
        }

        //restituisce il SSSObj in SSSObjList contenente passato come argomento
        internal static SSSObj getObjFromLocalId(string localId)
        {
            // Searches a snapshot of the cache under the lock and returns the first object with
            // this localId, or null when none matches.
            lock (SSSObjListLocker)
            {
                foreach (SSSObj obj in SSSObjList.ToArray())
                {
                    if (obj.localId == localId)
                    {
                        return obj;
                    }
                }
            }
            return null;
        }
    }
}
