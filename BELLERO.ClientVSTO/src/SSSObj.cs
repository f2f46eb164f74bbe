/*
 * Holds the settings of one shared Excel object (an interval, full sheet, chart, workbook or form)
 * and stores them as JSON in a worksheet custom property whose name is a fixed tag plus a local
 * GUID. The constructors build an instance in one of three ways: from a server ViewObj, from
 * stored JSON, or from local creation inputs. When built from creation inputs, they also derive
 * the permission list from the sender and a recipient string. A static list, SSSObjList, caches
 * the loaded objects, and the Add, Save and Remove helpers keep that cache, the sheet properties
 * and Core.memoryDelta (keyed by localId) in step. Instance helpers turn the stored coordinates
 * into Excel ranges and resolve the configured user's permission.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using System.Xml.Serialization;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    /// <summary>
    /// Classe di memorizzazione parametri dell'oggetto SSS (INTERVAL, FULLSHEET, CHART).
    /// Dati per integrazione protocollo interno sorgente
    /// </summary>
    public class SSSObj
    {
        /// <summary>
        /// Prefix of every custom property this class writes. GetLocalKey appends localId to it,
        /// while RemoveAll and GetWsObjList use it to pick these properties out from a sheet's
        /// other properties.
        /// </summary>
        public const string SSS_OBJ_TAG = "sss.object.";
        internal int lastRowCount;
        internal int lastColCount;
        internal int lastTemplateRowCount;
        internal int lastTemplateColCount;
        internal bool forceFullAnyway;
        /// <summary>
        /// id univoco dell'oggetto, in locale corrisponde a GObj.local_refid ma può non coincidere su joinview (tra server diversi)
        /// </summary>
        public string id { get; set; }
        /// <summary>
        /// The creation constructors fill this from Configurator.config, and the ViewObj
        /// constructor copies it from the view. It is not a parameter of the JSON constructor, so
        /// on load it is filled through its public setter after the constructor has run.
        /// </summary>
        public UserBase owner { get; set; }
        public List<UserPermissionObj> usersPermissionObj { get; set; }
        /// <summary>
        /// The setter is private, so only the constructors assign it; the JSON constructor does so
        /// through its description parameter.
        /// </summary>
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
        public int unlockedRow { get; set; }
        public int unlockedColumn { get; set; }
        public int unlockedRows { get; set; }
        public int unlockedCols { get; set; }
        public bool readOnlyMode { get; set; }

        /// <summary>
        /// Written as the enum member's name rather than its number, so the stored JSON reads, for
        /// example, "INTERVAL".
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ObjType type { get; set; }
        public string tableStyle { get; set; }
        /// <summary>
        /// Identity of the object inside this client: it forms part of the property key, is the key
        /// for Core.memoryDelta and is the value getObjFromLocalId searches for. The ViewObj,
        /// workbook, chart and interval constructors each create a new GUID, the JSON constructor
        /// keeps the stored one, and the three-argument constructor does not assign it.
        /// </summary>
        public string localId { get; private set; }
        
      
        public bool isAutomatic { get; set; }
        public bool isVersioning { get; set; }
        public VersionInfo versionInfo { get; set; }
        public int firstRow { get; set; }
        public int firstCol { get; set; }


        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public PartialType partialType { get; set; }
        /// <summary>
        /// Start of the region on the remote side. The interval constructor sets it to 1, and
        /// GetRange sizes non-table intervals with remoteRows and remoteCols rather than rows and
        /// cols.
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
        public bool locked { get; set; }
        public bool manualLocked { get; set; }
        public LockSharing coedit { get; set; }
        public bool exportFormula { get; set; }
        public Dictionary<string, TableName> tablesName { get; set; }

        /// <summary>
        /// Ogetto non serializzabile, va inizializzato dopo inserimento della proprietà
        /// </summary>
        [JsonIgnore]
        public Worksheet ws { get; set; }

        /// <summary>
        /// Ogetto non serializzabile, va inizializzato dopo inserimento della proprietà
        /// </summary>
        [JsonIgnore]
        public ChartObject chartObject { get; set; }
        /// <summary>
        /// Deserialize uses this name to find the chart again, either among the workbook's chart
        /// sheets or among the sheet's embedded chart objects, because the chart references
        /// themselves are not written to the JSON.
        /// </summary>
        public string chartName { get; set; }
        public bool errorChart { get; set; }


        /// <summary>
        /// Oggetto non serializzabile, va inizializzato dopo inserimento della proprietà
        /// </summary>
        [JsonIgnore]
        public Chart wsChart { get; set; }

        public string chartDataSheetName { get; set; }

        /// <summary>
        /// Oggetto non serializzabile, va inizializzato dopo inserimento della proprietà
        /// </summary>
        [JsonIgnore]
        public SharingObj sharingObj { get; set; }

        

        /// <summary>
        /// Used when loading a stored property: JSON members are matched to these parameters by
        /// name. Public settable members with no matching parameter, such as owner, view_server,
        /// coedit, exportFormula and encrypted, are then set from the JSON after the constructor
        /// runs. So the fixed values assigned below for encrypted, isVersioning, versionInfo,
        /// namesList and errorChart only remain when the JSON lacks those members.
        /// </summary>
        [JsonConstructor]
        public SSSObj(string localId, string id, List<UserPermissionObj> usersPermissionObj, string description, int rows, int cols, ObjType type, bool isAutomatic, int firstRow, int firstCol, PartialType partialType, int firstRemoteRow, int firstRemoteCol, 
            int remoteRows, int remoteCols, long creation_time, DateTime lastRefresh, DateTime lastUpdate, bool is_table, bool has_headers,string originalRecipientString,
            int sequenceNumber, NeedUpdate needUpdate, int deltaCount, bool is_form, ViewState state, ViewCategory category, int unlockedRow, int unlockedColumn, int unlockedRows, int unlockedCols, bool locked, LockSharing lockSharing, Dictionary<string, TableName> tablesName,string chartName,bool readOnlyMode,string comment)
        {
            // JSON without a localId gets a fresh GUID, so the object still receives a usable key
            // instead of null.
            if (localId == null)
                this.localId = Guid.NewGuid().ToString();
            else
                this.localId = localId;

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

        /// <summary>
        /// Sets only id, view_server and description. localId, the permission list, ws and every
        /// other member keep their defaults, so GetLocalKey on such an instance returns the bare
        /// tag.
        /// </summary>
        public SSSObj(string id, string view_server, string description)
        {
            this.id = id;
            this.view_server = view_server;
            this.description = description;
        }

        /// <summary>
        /// Costruttore richiamato in fase di getForm
        /// </summary>
        /// <param name="v"></param>
        public SSSObj(ViewObj v)
        {
            // Builds the local copy of a view received from the server. Sizes and flags come from
            // v.metadata, while localId is always new, so importing the same view twice yields two
            // distinct property keys.
            this.id = v.id;
            this.usersPermissionObj = v.usersPermissionObj;
            this.view_server = v.view_server;
            this.description = v.description;
            this.creation_time = v.creation_time;
            this.is_table = v.metadata.is_table;
            this.has_headers = v.metadata.has_headers;
            this.rows = v.metadata.rows;
            this.cols = v.metadata.cols;

            // The partial type follows from the metadata. A WORKBOOK excel type wins; after that,
            // rows and cols both -1 mean a full sheet, both 0 mean a chart, and anything else is
            // an interval. For example, rows 10 and cols 4 give INTERVAL, and rows -1 with cols 5
            // also gives INTERVAL, because both values must match.
            if (v.metadata.excelType == ExcelType.WORKBOOK)
            {
                this.partialType = PartialType.WORKBOOK;
                
            }
            else if ((this.rows == -1) && (this.cols == -1))
            {
                this.partialType = PartialType.FULL_SHEET;
            }
            else if ((this.rows == 0) && (this.cols == 0))
            {
                this.partialType = PartialType.CHART;
            }
            else
            {
                this.partialType = PartialType.INTERVAL;
            }


            // SPREADSHEET and CHART both map to INTERVAL, so a chart is told apart only by
            // partialType. An excel type not listed here leaves type at the enum's default value.
            switch (v.metadata.excelType)
            {
                case ExcelType.SPREADSHEET:
                case ExcelType.CHART:
                    this.type = ObjType.INTERVAL;
                    break;
                case ExcelType.EXCEL99_2000:
                    this.type = ObjType.EXCEL99;
                    break;
                case ExcelType.FORM:
                    this.type = ObjType.UPLFIRST;
                    break;
                case ExcelType.MAIL_ATTACHMENT:
                    this.type = ObjType.MAIL_ATT;
                    break;
                case ExcelType.COEDIT:
                    this.type = ObjType.COEDIT;
                    break;
                case ExcelType.WORKBOOK:
                    this.type = ObjType.WORKBOOK;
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

            // A zero in the metadata means no unlocked area was given, so the whole object is used
            // instead. firstRow and firstCol are still 0 at this point, so the fallback start is
            // offset 0, which is the object's own first cell once GetUnlockedRange adds firstRow
            // back. The size falls back to rows and cols, so a full sheet (-1, -1) yields -1 and
            // GetUnlockedRange then returns all cells.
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
            // A co-edit link is created only for COEDIT views whose metadata carry both the
            // co-edit id and its view server; in every other case coedit stays null.
            if (this.type == ObjType.COEDIT)
            {
                if (v.metadata.coedit_id != null && v.metadata.coedit_viewserver!=null)
                {
                    this.coedit = new LockSharing(v.metadata.coedit_id, v.metadata.coedit_viewserver, null);
                }                
            }
            this.tablesName = new Dictionary<string, TableName>();
            // Imported objects start read-only: while this flag is set, getPermission reports R
            // for INTERVAL objects whatever permission is stored.
            this.readOnlyMode = true;
            this.errorChart = false;
        }

        /// <summary>
        /// Costruttore da richiamare in fase di updateForm quando si possiede l'istanza del worksheet associato al 
        /// sss.object da salvare
        /// </summary>       
        public SSSObj(Worksheet ws, string description, UserObj sender, string recipientStr, int rows, int cols, ObjType type, bool isAutomatic, int firstRow, int firstCol, string view_server,
           bool locked, LockSharing lockSharing,bool exportFormula)
            : this(ws, description, sender, recipientStr, rows, cols, type, isAutomatic, firstRow, firstCol, view_server, firstRow, firstCol, rows, cols, locked, lockSharing, exportFormula)
        {
        }

        /// <summary>
        /// Workbook-level constructor. Permissions are built only when type is WORKBOOK: the sender
        /// gets D and each recipient gets R. For any other type the list stays empty. partialType
        /// is always WORKBOOK here.
        /// </summary>
        public SSSObj(string description, UserObj sender, string recipientStr,  ObjType type, bool isAutomatic, string view_server)
        {
            this.localId = Guid.NewGuid().ToString();
           
            this.id = null; /* valore null fino a quando l'oggetto non viene inviato al server per la prima volta */

            // The owner is the user in Configurator.config, with the email lowercased when one is
            // present.
            this.owner = new BELLERO.Client.Common.UserBase(Configurator.config.id, "", "", Configurator.config.email == null ? Configurator.config.email : Configurator.config.email.ToLower(), Configurator.config.user_name);            
            this.usersPermissionObj = new List<UserPermissionObj>();
            UserPermissionObj creatorPermission = null;
            // A creator entry needs a sender whose primary email is present and not empty; without
            // one, only recipients end up in the list.
            if (sender != null && sender.primary_email!=null && sender.primary_email.email != "")
            {
                if (type == ObjType.WORKBOOK)
                {
                    creatorPermission = new UserPermissionObj(new UserBase(sender.id,sender.first_name,sender.last_name,sender.primary_email.email.ToLower(),sender.ldap_username), new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.D));
                }
                

                if (creatorPermission != null)
                {
                    usersPermissionObj.Add(creatorPermission);
                }
            }
            if (recipientStr != null)
            {
                // Recipients may be separated by spaces, commas or semicolons. Runs of separators
                // produce empty tokens, which the Trim check skips. For example, "x; Y" splits
                // into "x", "" and "Y" and yields two entries, the second stored as "y".
                foreach (string recipientEmail in recipientStr.Split(new char[] { ' ', ',', ';' }))
                {
                    UserPermissionObj other = null;
                    if (!recipientEmail.Trim().Equals(""))
                    {
                        if (type == ObjType.WORKBOOK)
                        {
                            other = new UserPermissionObj(new UserBase(null, null, null, recipientEmail.Trim().ToLower(), null), new UserPermissionWs(recipientEmail.Trim().ToLower(), ViewPermissionType.R)); ;
                        }
                        
                        if (other != null)
                        {
                            usersPermissionObj.Add(other);
                        }
                    }
                }
            }
            this.description = description;       
            this.type = type;          
            this.partialType = PartialType.WORKBOOK;
            this.creation_time = 0;
            this.is_table = false;
            this.has_headers = false;
            this.sequenceNumber = 1;
            this.view_server = view_server;
           
            this.needUpdate = NeedUpdate.NONE;
            this.deltaCount = 0;
            this.encrypted = false;
            this.isVersioning = false;
            this.versionInfo = null;
            this.is_form = false;
            this.namesList = "";
            this.unlockedRow -= firstRow;
            this.unlockedColumn -= firstCol;
            this.unlockedRows = unlockedRows;
            this.unlockedCols = unlockedCols;
            this.locked = locked;
            
            this.coedit = null;
            this.exportFormula = exportFormula;
            this.readOnlyMode = true;
        }

        /// <summary>
        /// Chart constructor. The object is tied to a chart rather than a cell range, so
        /// partialType is CHART and GetRange returns null for it. Creator and recipient permissions
        /// follow the same per-type rules as the interval constructor below, but no overlay entry
        /// is added for the configured user.
        /// </summary>
        public SSSObj(Worksheet ws, string description, UserObj sender, string recipientStr, ObjType type, bool isAutomatic, string view_server,
          ChartObject chartObject, Chart wsChart)
        {
            this.localId = Guid.NewGuid().ToString();
            this.ws = ws;
            
            this.chartObject=chartObject;
            // chartName is taken from the embedded chart object and then from the chart sheet, so
            // when both are passed the chart sheet's name wins.
            if (chartObject != null)
            {
                this.chartName = chartObject.Name;
            }

            this.wsChart = wsChart;
            if (wsChart != null)
            {
                this.chartName = wsChart.Name;
            }

            this.errorChart = false;
            this.id = null; /* valore null fino a quando l'oggetto non viene inviato al server per la prima volta */
            this.owner = new BELLERO.Client.Common.UserBase(Configurator.config.id, "", "", Configurator.config.email == null ? Configurator.config.email : Configurator.config.email.ToLower(), Configurator.config.user_name);            
            this.usersPermissionObj = new List<UserPermissionObj>();
            UserPermissionObj creatorPermission = null;
            if (sender != null && sender.primary_email!=null && sender.primary_email.email != "")
            {
                // Creator permission by type: INTERVAL, COEDIT and MAIL_ATT give the sender D,
                // while UPLFIRST and EXCEL99 give R. Any other type adds no creator entry.
                switch (type)
                {
                    case ObjType.INTERVAL:
                        //creator
                       creatorPermission = new UserPermissionObj(new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username), new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.D));
                        break;
                    case ObjType.UPLFIRST:
                        //creator
                        creatorPermission = new UserPermissionObj(new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username), new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.R));                       
                        break;
                    case ObjType.COEDIT:
                    case ObjType.MAIL_ATT:
                        creatorPermission = new UserPermissionObj(new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username), new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.D));
                        break;
                    case ObjType.EXCEL99:
                        creatorPermission = new UserPermissionObj(new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username), new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.R));
                        break;
                }

                if (creatorPermission != null)
                {
                    usersPermissionObj.Add(creatorPermission);
                }
            }
            if (recipientStr != null)
            {
                foreach (string recipientEmail in recipientStr.Split(new char[] { ' ', ',', ';' }))
                {
                    UserPermissionObj other = null;
                    if (!recipientEmail.Trim().Equals(""))
                    {
                        // INTERVAL adds every recipient with R, the sender included. UPLFIRST
                        // gives recipients D and, when the sender is among them, first drops the
                        // sender's R entry so that only the D entry remains. COEDIT, MAIL_ATT and
                        // EXCEL99 skip the sender and give the other recipients D, D and R
                        // respectively.
                        switch (type)
                        {
                            case ObjType.INTERVAL:
                                other = new UserPermissionObj(new UserBase(null, null, null, recipientEmail.Trim().ToLower(), null), new UserPermissionWs(recipientEmail.Trim().ToLower(), ViewPermissionType.R)); ;
                                break;
                            case ObjType.UPLFIRST:
                                if (recipientEmail.Trim().ToLower() == sender.primary_email.email.ToLower())
                                {
                                    usersPermissionObj.Remove(creatorPermission);
                                }
                                other = new UserPermissionObj(new UserBase(null, null, null, recipientEmail.Trim().ToLower(), null), new UserPermissionWs(recipientEmail.Trim().ToLower(), ViewPermissionType.D));                                
                                break;
                            case ObjType.COEDIT:
                            case ObjType.MAIL_ATT:
                                if (recipientEmail.Trim().ToLower() != sender.primary_email.email.ToLower())
                                {
                                    other = new UserPermissionObj(new UserBase(null, null, null, recipientEmail.Trim().ToLower(), null), new UserPermissionWs(recipientEmail.Trim().ToLower(), ViewPermissionType.D));
                                }
                                break;
                            case ObjType.EXCEL99:
                                if (recipientEmail.Trim().ToLower() != sender.primary_email.email.ToLower())
                                {
                                    other = new UserPermissionObj(new UserBase(null, null, null, recipientEmail.Trim().ToLower(), null), new UserPermissionWs(recipientEmail.Trim().ToLower(), ViewPermissionType.R));
                                }
                                break;
                        }                      
                        if (other != null)
                        {
                            usersPermissionObj.Add(other);
                        }
                    }
                }
            }           
            this.description = description;
            this.type = type;
            // Mail attachments are always automatic and co-edit objects never are, whatever
            // isAutomatic says; all other types take the argument.
            if (type == ObjType.MAIL_ATT)
            {
                this.isAutomatic = true; //allegati accodati per default automaticamente
            }
            else if (type == ObjType.COEDIT)
            {
                this.isAutomatic = false;
            }
            else
            {
                this.isAutomatic = isAutomatic;
            }
            
         
            this.partialType = PartialType.CHART;
            this.creation_time = 0;           
            this.is_table = false;
            this.has_headers = false;
            this.sequenceNumber = 1;
            this.view_server = view_server;
            
            this.needUpdate = NeedUpdate.NONE;
            this.deltaCount = 0;
            this.encrypted = false;
            this.isVersioning = false;
            this.versionInfo = null;
            // Only UPLFIRST objects are marked as forms.
            if (type == ObjType.UPLFIRST)
            {
                this.is_form = true;
            }
            else
            {
                this.is_form = false;
            }
            this.namesList = "";
            this.unlockedRow -= firstRow;
            this.unlockedColumn -= firstCol;
            this.unlockedRows = unlockedRows;
            this.unlockedCols = unlockedCols;
            this.locked = locked;
           
            this.coedit = null;
            this.exportFormula = exportFormula;
            this.readOnlyMode = true;
        }

        /// <summary>
        /// Interval constructor, also reached through the shorter overload above. That overload
        /// passes the object's own start and size as the unlocked area, so its stored offsets come
        /// out as 0. Unlike the other creation constructors, this one stores the owner's email as
        /// configured, without lowercasing it.
        /// </summary>
        public SSSObj(Worksheet ws, string description, UserObj sender, string recipientStr, int rows, int cols, ObjType type, bool isAutomatic, int firstRow, int firstCol, string view_server,
            int unlockedRow, int unlockedColumn, int unlockedRows, int unlockedCols, bool locked, LockSharing lockSharing,bool exportFormula)
        {
            this.localId = Guid.NewGuid().ToString();
            this.ws = ws;
            this.chartObject = null;
            this.id = null; /* valore null fino a quando l'oggetto non viene inviato al server per la prima volta */

            this.owner = new BELLERO.Client.Common.UserBase(Configurator.config.id, "", "", Configurator.config.email, Configurator.config.user_name);
            this.usersPermissionObj = new List<UserPermissionObj>();
            UserPermissionObj creatorPermission = null;
            if (sender != null && sender.primary_email!=null && sender.primary_email.email != "")
            {
                // Creator entries use the same per-type rules as the chart constructor: D for
                // INTERVAL, COEDIT and MAIL_ATT, and R for UPLFIRST and EXCEL99.
                switch (type)
                {
                    case ObjType.INTERVAL:
                        creatorPermission = new UserPermissionObj(new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username), new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.D));
                        break;
                    case ObjType.UPLFIRST:
                        creatorPermission = new UserPermissionObj(new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username), new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.R));                       
                        break;
                    case ObjType.COEDIT:
                    case ObjType.MAIL_ATT:
                        creatorPermission = new UserPermissionObj(new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username), new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.D));
                        break;
                    case ObjType.EXCEL99:
                        creatorPermission = new UserPermissionObj(new UserBase(sender.id, sender.first_name, sender.last_name, sender.primary_email.email.ToLower(), sender.ldap_username), new UserPermissionWs(sender.primary_email.email.ToLower(), ViewPermissionType.R));
                        break;
                      
                }

                if (creatorPermission != null)
                {
                    usersPermissionObj.Add(creatorPermission);
                }
            }
            // Set when the configured user is one of the INTERVAL recipients, so the overlay step
            // below adds no second entry for that user.
            bool currentUserIsRecipient = false;
            if (recipientStr != null)
            {
                foreach (string recipientEmail in recipientStr.Split(new char[] { ' ', ',', ';' }))
                {
                    UserPermissionObj recipientPermission = null;
                    if (!recipientEmail.Trim().Equals(""))
                    {
                        // Recipient entries follow the same per-type rules as in the chart
                        // constructor, with the sender handled the same way.
                        switch (type)
                        {
                            case ObjType.INTERVAL:
                                recipientPermission = new UserPermissionObj(new UserBase(null, null, null, recipientEmail.Trim().ToLower(), null), new UserPermissionWs(recipientEmail.Trim().ToLower(), ViewPermissionType.R));
                                //in caso Selezionato me stesso come recipient non duplico la richiesta
                                if (recipientEmail.Trim().ToLower() == Configurator.config.email.ToLower())
                                {
                                    currentUserIsRecipient = true;
                                }
                                break;
                            case ObjType.UPLFIRST:
                                if (recipientEmail.Trim().ToLower() == sender.primary_email.email.ToLower())
                                {
                                    usersPermissionObj.Remove(creatorPermission);
                                }
                                recipientPermission = new UserPermissionObj(new UserBase(null, null, null, recipientEmail.Trim().ToLower(), null), new UserPermissionWs(recipientEmail.Trim().ToLower(), ViewPermissionType.D));
                                break;
                            case ObjType.COEDIT:
                            case ObjType.MAIL_ATT:
                                if (recipientEmail.Trim().ToLower() != sender.primary_email.email.ToLower())
                                {
                                    recipientPermission = new UserPermissionObj(new UserBase(null, null, null, recipientEmail.Trim().ToLower(), null), new UserPermissionWs(recipientEmail.Trim().ToLower(), ViewPermissionType.D));
                                }
                                break;
                            case ObjType.EXCEL99:
                                if (recipientEmail.Trim().ToLower() != sender.primary_email.email.ToLower())
                                {
                                    recipientPermission = new UserPermissionObj(new UserBase(null, null, null, recipientEmail.Trim().ToLower(), null), new UserPermissionWs(recipientEmail.Trim().ToLower(), ViewPermissionType.R));
                                }
                                break;

                        }

                        if (recipientPermission != null)
                        {
                            usersPermissionObj.Add(recipientPermission);
                        }
                    }
                }
            }
            // With overlay on, an INTERVAL created by someone else, where the configured user is
            // not a recipient, also gets an R entry for the configured user. For example, with
            // sender A, recipient B and configured user C, the list ends as A with D, B with R and
            // C with R.
            if (Configurator.config.overlay && !currentUserIsRecipient && type ==  ObjType.INTERVAL && sender!=null && Configurator.config.email != null && Configurator.config.email.ToLower() != sender.primary_email.email.ToLower() )
            {
                //CREATA INTERVALLO CUI SI È INTERLOCUTORI SE SI VUOLE ANCHE L'OVERLAY CREO LA PERMISSION RELATIVA ALL'INTERVALLO
                //Il client recepisce in questo modo dal server una proprietà SSSObj che richiede il sharing automatico dell'intervallo del creatore dell'oggetto
                UserPermissionObj interlocutorPermission = new UserPermissionObj(new UserBase(null, null, null, Configurator.config.email.ToLower(), null), new UserPermissionWs(Configurator.config.email.ToLower(), ViewPermissionType.R));
                usersPermissionObj.Add(interlocutorPermission);
            }
            this.description = description;
            this.firstRow = firstRow;
            this.firstCol = firstCol;
            this.rows = rows;
            this.cols = cols;
           
            // The remote copy starts with the same size as the local range and is anchored at row
            // 1, column 1 of the remote side.
            this.remoteRows = rows;
            this.remoteCols = cols;
            this.type = type;
            if (type == ObjType.MAIL_ATT)
            {
                this.isAutomatic = true; //allegati accodati per default automaticamente
            }
            else if (type == ObjType.COEDIT)
            {
                this.isAutomatic = false;
            }
            else
            {
                this.isAutomatic = isAutomatic;
            }
            this.firstRemoteRow = 1;
            this.firstRemoteCol = 1;
            // GetRange has no branch of its own for NONE, so it falls into the general branch and
            // is handled like an interval.
            this.partialType = PartialType.NONE;
            this.creation_time = 0;           
            this.is_table = false;
            this.has_headers = false;
            this.sequenceNumber = 1;
            this.view_server = view_server;
          
            this.needUpdate = NeedUpdate.NONE;
            this.deltaCount = 0;
            this.encrypted = false;
            this.isVersioning = false;
            this.versionInfo = null;
            if (type == ObjType.UPLFIRST)
            {
                this.is_form = true;
            }
            else
            {
                this.is_form = false;
            }
            this.namesList = "";
            // The unlocked start is stored as an offset from the object's start, and
            // GetUnlockedRange adds firstRow and firstCol back. For example, firstRow 5 with
            // unlockedRow 7 stores 2, which later maps back to row 7.
            this.unlockedRow = unlockedRow - this.firstRow;
            this.unlockedColumn = unlockedColumn - this.firstCol;
            this.unlockedRows = unlockedRows;
            this.unlockedCols = unlockedCols;
            this.locked = locked;
          
            this.coedit = lockSharing;
            this.exportFormula = exportFormula;
            this.tablesName = new Dictionary<string, TableName>();
            this.readOnlyMode = true;
            this.errorChart = false;
        }

        /// <summary>
        /// Returns the same JSON text that Save stores in the property.
        /// </summary>
        public override string ToString()
        {
            return this.Serialize();
        }

        /// <summary>
        /// Property name for this object: the tag followed by the GUID held in localId.
        /// </summary>
        public string GetLocalKey()
        {
            return SSS_OBJ_TAG + this.localId;
        }


        /// <summary>
        /// Salvataggio oggetto su xml.
        /// Se l'oggetto è già presente viene sovrascritto
        /// </summary>
        public void Save(bool overwrite, bool updateMenus = true)
        {
            // Writes this object's JSON into a custom property of ws, whose Parent must be a
            // Workbook. If a property with the same key already holds identical JSON, the call
            // ends at once, without marking the workbook changed or refreshing the menus. A
            // different value throws unless overwrite is set; with overwrite, the old property is
            // deleted and a new one added. Every exception is logged and rethrown.
            try
            {
                string key = this.GetLocalKey();
                string value = this.Serialize();

                var wb = (Workbook)ws.Parent;
                CustomProperties customProperties = ws.CustomProperties;

                /* Controllo che la proprietà non sia già stata aggiunta */
                for (int i = 1; i <= customProperties.Count; i++)
                {
                    if (customProperties[i].Name == key)
                    {
                        if (value.Equals(customProperties[i].Value))
                        {
                            // Nessuna modifica: la proprietà è già stata aggiunta
                            return;
                        }
                        if (!overwrite)
                        {
                            Logger.Error("Metadata.Save() ERROR: object already present. local_key = " + this.GetLocalKey());
                            throw new Exception("Duplicate import ID");
                        }

                        try
                        {
                            // The loop stops at the first property with this key, so only that one
                            // is deleted before the new property is added below.
                            customProperties[i].Delete();
                            // Marking the workbook as unsaved makes Excel treat the changed
                            // properties as pending, so they are written with the file.
                            wb.Saved = false;
                            break;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Metadata.Save() Exception removing property", ex);
                            throw (ex);
                        }

                    }

                }

                try
                {                    
                    customProperties.Add(key, value);
                    wb.Saved = false;

                }
                catch (Exception e)
                {
                    Logger.Error("Metadata.Save() Exception adding property", e);
                    throw (e);
                }

                // Callers that save many objects in a row can pass false to skip the ribbon
                // refresh; SaveAndRemoveSSSObjListInternal forwards its own flag here.
                if (updateMenus)
                {
                    RibbonUI.UpdateMenus(null);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in Save", ex);
                throw (ex);
            }
        }

        /// <summary>
        /// Rimozione oggetto da xml
        /// </summary>
        public void Remove()
        {
            // Deletes the first property of ws whose name starts with this object's key. The loop
            // stops after one removal, and the ribbon is refreshed even when nothing matched.
            Logger.Info("_RemoveProperty(). Trying to remove id = "+this.GetLocalKey());

            foreach (CustomProperty cp in ws.CustomProperties)
            {
                if (cp.Name.StartsWith(this.GetLocalKey()))
                {
                    MetadataUtil._RemoveProperty(ws, cp.Name);
                    Logger.Info("_RemoveProperty() success");
                    break;
                }
            }
            RibbonUI.UpdateMenus(null);
        }


        /// <summary>
        /// Caricamento oggetto da stringa serializzata
        /// </summary>
        /// <param name="serialized">stringa serializzata</param>
        public static SSSObj Deserialize(Worksheet ws, string serialized)
        {
            // Rebuilds an object from property JSON and reattaches the live Excel objects the JSON
            // cannot carry: ws always, and for CHART objects the chart found by chartName. A sheet
            // named SSS_WSCHART_METADATA holds the objects for chart sheets, so there the chart is
            // taken from the workbook's Charts collection. On any other sheet the embedded
            // ChartObjects are searched from index 1, and if none matches, chartObject stays null.
            SSSObj obj = JsonConvert.DeserializeObject<SSSObj>(serialized, MetadataUtil.customJsonSettings);
            obj.ws = ws;
            
            if (obj.partialType == PartialType.CHART)
            {
                if (ws.Name == "SSS_WSCHART_METADATA")
                {
                    //l'oggetto creato appartiene ai metadati sheet
                    Workbook wb = (Workbook)ws.Parent;
                    obj.wsChart = (Chart)wb.Charts[obj.chartName];
                }
                else
                {   //oggetto non appartenente all'interfaccia worbbook
                    ChartObjects chartObjects = ((_Worksheet)obj.ws).ChartObjects();
                    for (int i = 1; i <= chartObjects.Count; i++)
                    {
                        if (chartObjects.Item(i).Name == obj.chartName)
                        {
                            obj.chartObject = (ChartObject)chartObjects.Item(i);
                            break;
                        }
                    }
                }
            }
                   
            return obj;
        }

        public static List<SSSObj> Deserialize(string serialized)
        {
            // Reads a JSON array. Unlike the worksheet overload, it attaches no ws or chart, so
            // Save, Remove and the range methods need ws assigned on the results first.
            return JsonConvert.DeserializeObject<List<SSSObj>>(serialized, MetadataUtil.customJsonSettings);
        }

        public string Serialize()
        {
            // Uses MetadataUtil.customJsonSettings, the same settings both Deserialize overloads
            // read with, so writing and reading follow one configuration.
            return JsonConvert.SerializeObject(this, MetadataUtil.customJsonSettings);
        }


        /// <summary>
        /// Rimozione di tutti gli oggetti SSS.Object associati ad un determinato foglio
        /// </summary>
        /// <param name="ws"></param>
        public static void RemoveAll(Worksheet ws)
        {
            //Creo lista ausiliaria, perché ovviamente non si può cancellare all'interno di un ciclo for.


            List<string> lock_SSSOBJList = new List<string>();
            // A null sheet leaves the name list empty, so nothing is removed and the menus are not
            // refreshed.
            if (ws != null)
            {
                foreach (CustomProperty cp in ws.CustomProperties)
                {
                    if (cp.Name.StartsWith(SSS_OBJ_TAG))
                    {
                        lock_SSSOBJList.Add(cp.Name);
                    }
                }
            }
            // The property names are collected first, so removal runs on that separate list
            // while each removal deletes from the sheet's own collection.
            foreach (string propName in lock_SSSOBJList)
            {
                Logger.Info("_RemoveProperty(). Trying to remove id = " + propName);
                MetadataUtil._RemoveProperty(ws, propName);
                Logger.Info("_RemoveProperty() success");
            }
            // The ribbon is refreshed only when at least one property was removed.
            if (lock_SSSOBJList.Count > 0)
            {
                RibbonUI.UpdateMenus(null);
            }
        }

        /// <summary>
        /// Lista di tutti gli oggetti in metadata (letti da metadata o anche da file)
        /// </summary>
        public static List<SSSObj> GetWsObjList(Worksheet ws)
        {

            // Loads every object stored on ws and replaces each one's permission list with the
            // current one from the server; SSSObjList is not touched. Every object costs one
            // remote lookup: forms go through API.getForm and other types through
            // IPCommunication.doGet. Objects whose lookup fails, or whose JSON cannot be read, are
            // logged and left out of the result.
            List<SSSObj> SSSOBJList = new List<SSSObj>();
            if (ws != null)
            {
                foreach (CustomProperty cp in ws.CustomProperties)
                {
                    if (cp.Name.StartsWith(SSS_OBJ_TAG))
                    {
                        // Ho trovato un elemento, va analizzato
                        try
                        {
                            SSSObj currObj = SSSObj.Deserialize(ws, cp.Value);


                            /* Retrieve dello stato corrente delle permission in caso di cambiamento */
         

                            ViewObj vnew;
                            if (currObj.type == ObjType.UPLFIRST)
                            {
                                try
                                {
                                    // A failing form lookup skips only this object; the loop
                                    // continues with the next property.
                                    vnew = API.getForm(new ViewObj(currObj.id, null, null, 0, currObj.view_server, "", "", false, ClientType.VSTO2010, currObj.state, currObj.category));
                                    
                                }
                                catch(Exception ex)
                                {
                                    Logger.Error("GetWsObjList, error retrieving form. viewId: "+currObj.id+" viewServer: "+currObj.view_server);
                                    continue;
                                }
                               
                            }
                            else
                            {
                                // Non-form objects are looked up with state PUBLISHED and category
                                // USER rather than the stored values; only the id and view server
                                // come from the object.
                                vnew = new ViewObj(currObj.id, null, null, 0, currObj.view_server, null, null, false, ClientType.VSTO2010, ViewState.PUBLISHED, ViewCategory.USER);
                               
                                string viewserialized = Newtonsoft.Json.JsonConvert.SerializeObject(vnew);
                                string file = IPCommunication.doGet(SSSGetType.SSS_GET_VIEW_V2, viewserialized);
                                // Error replies are recognised by their opening text: a reply
                                // beginning with {"SSS_ERROR" causes this object to be skipped.
                                if (file.StartsWith("{\"SSS_ERROR\""))
                                {
                                    Logger.Error("GetWsObjList, error retrieving view. viewId: " + currObj.id + " viewServer: " + currObj.view_server);
                                    continue;
                                }
                                vnew = Newtonsoft.Json.JsonConvert.DeserializeObject<ViewObj>(file);

                            }
                                  

                            // Only the permission list is taken from the fresh view; every other
                            // member stays as stored in the property.
                            currObj.usersPermissionObj = vnew.usersPermissionObj;

                            // Both branches attach ws and add the object, so every object that
                            // gets this far is returned whatever its state.
                            if (currObj.state == ViewState.PUBLISHED || currObj.state == ViewState.PERMISSION_DENIED)
                            {

                                /* Resumfiamo la cartella dalla quale stavamo lavorando */
                                currObj.ws = ws;
                                SSSOBJList.Add(currObj);
                            }
                            else
                            {
                                currObj.ws = ws;
                                SSSOBJList.Add(currObj);
                            }

                        }
                        catch (Exception ex)
                        {
                            // Any other exception, such as unreadable JSON or a failing IPC call,
                            // drops just this object, and the loop goes on.
                            Logger.Error("GetWsObjectList() ERROR", ex);
                        }
                    }

                }
            }
            return SSSOBJList;
        }

        public static List<SSSObj> GetWsObjListInternal(Worksheet ws)
        {
            // Filters the cached list by sheet reference, without reading the sheet or contacting
            // the server.
            List<SSSObj> SSSOBJList = new List<SSSObj>();
      
            foreach (SSSObj currObj in SSSObjList)
            {
                if (currObj.ws == ws)
                {
                    SSSOBJList.Add(currObj);
                }
            }           
            return SSSOBJList;
        }

        public static List<SSSObj> GetWbObjList(Workbook wb)
        {
            // Workbook-wide form of GetWsObjList, with one server lookup per stored object on each
            // worksheet; the cache is not changed.
            List<SSSObj> ret = new List<SSSObj>();
            foreach (Worksheet ws in wb.Worksheets)
            {
                ret.AddRange(GetWsObjList(ws));                             
            }
            return ret;
        }

        public static List<SSSObj> GetWbObjListInternal(Workbook wb)
        {
            // Same per-worksheet grouping as above, but taken from the cache only.
            List<SSSObj> ret = new List<SSSObj>();
            foreach (Worksheet ws in wb.Worksheets)
            {
                ret.AddRange(GetWsObjListInternal(ws));
            }
            return ret;
        }

        /// <summary>
        /// Process-wide cache of loaded objects, shared by every static helper below. GetObjList
        /// assigns a new list, so a reference obtained earlier does not see later changes.
        /// </summary>
        public static List<SSSObj> SSSObjList = new List<SSSObj>();
        /// <summary>
        /// Lock object for SSSObjList; in this class, GetObjListInternalSafe and getObjFromLocalId
        /// take it.
        /// </summary>
        public static object SSSObjListLocker = new object();

        /// <summary>
        /// Get SSSObjList - ricerca all'interno di tutti i fogli di lavoro di tutti i file
        /// </summary>
        /// <returns></returns>
        public static List<SSSObj> GetObjList()
        {
            // Rebuilds the cache from scratch over every open workbook and worksheet, with the
            // server lookups of GetWsObjList. The new list is assigned before it is filled.
            SSSObjList = new List<SSSObj>();
            foreach (Workbook wb in Core.application.Workbooks)
            {
                foreach (Worksheet ws in wb.Worksheets)
                {
                    SSSObjList.AddRange(SSSObj.GetWsObjList(ws));
                }
            }
            return SSSObjList;
        }

        public static List<SSSObj> GetObjListInternal()
        {
            // Returns the cache as it stands, without reading any sheet.
            return SSSObjList;
        }

        /// <summary>
        /// Lista safe rispetto ad accessi concorrenti, blocca l'accesso alla lista da parte di altri thread fino a quando il richiamante
        /// non termina il lavoro
        /// </summary>
        /// <returns></returns>
        public static List<SSSObj> GetObjListInternalSafe()
        {
            lock (SSSObj.SSSObjListLocker)
            {
                return SSSObjList;
            }
        }

        public static void AddSSSObjListInternal(SSSObj obj)
        {
            // Appends without checking whether the object is already cached.
            SSSObjList.Add(obj);
        }

        public static void AddSSSObjListInternal(Workbook wb)
        {
            // Reads the workbook's sheets, with server lookups, and appends the results. Objects
            // already cached for this workbook are not filtered out, so a second call adds them
            // again.
            List<SSSObj> lstObj = SSSObj.GetWbObjList(wb);
            SSSObjList.AddRange(lstObj);

        }

        public static void AddSSSObjListInternal(List<SSSObj> list)
        {
            SSSObjList.AddRange(list);

        }

        public static bool DeleteSSSObjListInternal(SSSObj obj)
        {
            // Removes one object everywhere: its sheet property, its Core.memoryDelta entry and
            // its cache entry. The sheet is unprotected before the property is removed.
            Functions.unprotectSheet(obj);
            obj.Remove();
            
                // Entries in Core.memoryDelta are keyed by localId, and every removal from it in
                // this class takes a lock on that object.
                lock (Core.memoryDelta)
                {

                    Core.memoryDelta.Remove(obj.localId);
                }
            // False means the object was not in the cache; by then its property and memoryDelta
            // entry have already been removed.
            bool retVal = SSSObjList.Remove(obj);
            // For a chart-sheet object, once this removal leaves its worksheet with no custom
            // properties, that worksheet is hidden and deleted. The property removal runs earlier,
            // so the count already reflects it.
            if (retVal && obj.wsChart!=null && obj.ws.CustomProperties.Count == 0)
            {
                obj.ws.Visible = XlSheetVisibility.xlSheetHidden;
                obj.ws.Delete();
            }
            return retVal;
        }

        /// <summary>
        /// Salvataggio oggetti obj
        /// </summary>
        public static void SaveSSSObjListInternal(SSSObj obj)
        {
            foreach (SSSObj currObj in SSSObj.SSSObjList)
            {
                // Matches by reference, so only the cached instance itself is saved, with
                // overwrite.
                if (currObj == obj)
                    currObj.Save(true);
            }
        }

        /// <summary>
        /// Salvataggio del foglio di lavoro ws
        /// </summary>
        public static void SaveSSSObjListInternal(Worksheet ws)
        {
            foreach (SSSObj currObj in SSSObj.SSSObjList)
            {
                // Saves every cached object on ws, overwriting any stored property whose value
                // differs.
                if (currObj.ws == ws)
                    currObj.Save(true);
            }
        }

        /// <summary>
        /// Salvataggio del workbook wb
        /// </summary>
        public static void SaveSSSObjListInternal(Workbook wb)
        {
            foreach (SSSObj currObj in SSSObj.SSSObjList)
            {
                // Objects belonging to wb are found through each object's ws.Parent, so every
                // cached object needs ws set.
                if (currObj.ws.Parent == wb)
                    currObj.Save(true);
            }
        }

        /// <summary>
        /// Salvataggio degli oggetti contenuti in SSSObj.SSSObjList
        /// </summary>
        public static void SaveSSSObjListInternal()
        {
            foreach (SSSObj currObj in SSSObj.SSSObjList)
            {
                // Saves every cached object with overwrite; properties whose value is unchanged
                // return early inside Save.
                currObj.Save(true);
            }
        }


        /// <summary>
        /// Salvataggio e rimozione dalla lista degli oggetti contenuti in SSSObj.SSSObjList in base
        /// al workbook del foglio corrente (savebin->save + rimozione dalla lista SSSObj.SSSObjList)
        /// </summary>
        /// <param name="wb"></param>
        public static void SaveAndRemoveSSSObjListInternal(Workbook wb,bool updateMenus = true)
        {
            // Walks from the end so that removing an item does not shift the ones still to be
            // visited; with Count 3, for example, the indices read are 2, 1 and 0. Each matching
            // object is saved before its memoryDelta entry and cache entry are removed.
            for (int index = SSSObjList.Count; index > 0; index--)
            {
                SSSObj currObj = SSSObjList[index-1];
                if (currObj.ws.Parent == wb)
                {
                    currObj.Save(true,updateMenus);
                    lock (Core.memoryDelta)
                    {

                        Core.memoryDelta.Remove(currObj.localId);
                    }
                    SSSObjList.Remove(currObj);                   
                }
            }
        }

        /// <summary>
        /// Rimuove gli oggetti contenuti in SSSObj.SSSObjList in base
        /// al workbook del foglio corrente
        /// </summary>
        public static void RemoveSSSObjListInternal(Workbook wb)
        {
            // Same backwards walk without saving, so changes made only in memory to these objects
            // are not written to the sheets.
            for (int index = SSSObjList.Count; index > 0; index--)
            {
                SSSObj currObj = SSSObjList[index - 1];
                if (currObj.ws.Parent == wb)
                {
                    lock (Core.memoryDelta)
                    {

                        Core.memoryDelta.Remove(currObj.localId);
                    }
                    SSSObjList.Remove(currObj);
                }
            }
        }

        public static void RemoveSSSObjListInternal(Worksheet ws)
        {

            // Same backwards walk for one worksheet, matched by reference.
            for (int index = SSSObjList.Count; index > 0; index--)
            {
                SSSObj currObj = SSSObjList[index - 1];
                if (currObj.ws == ws)
                {
                    lock (Core.memoryDelta)
                    {
                        Core.memoryDelta.Remove(currObj.localId);
                    }
                    SSSObjList.Remove(currObj);
                }
            }
        }

        public static void RemoveSSSObjInternal(SSSObj obj)
        {
            // Drops one object from memoryDelta and the cache, leaving its sheet property in
            // place.
            lock (Core.memoryDelta)
            {

                Core.memoryDelta.Remove(obj.localId); 
            }
            SSSObjList.Remove(obj);
        }

        /// <summary>
        /// Ritorna un range a partire da locked_row e locked_column
        /// </summary>
        /// <returns></returns>
        public Range GetUnlockedRange ()
        {
            // Converts the stored unlocked area into an Excel range. A size of -1 in either
            // direction selects all cells. Otherwise the start is the object's start plus the
            // stored offset: firstRow 5, unlockedRow 2 and unlockedRows 3 give rows 7 to 9, and
            // columns work the same way.
            try
            {
                if (this.unlockedCols==-1 || this.unlockedRows == -1)
                {
                    return this.ws.Cells;
                }
                Range range = this.ws.Cells;
                Range topLeft = range[this.firstRow + this.unlockedRow, this.firstCol + this.unlockedColumn];
                Range bottomRight = range[this.firstRow + this.unlockedRow+this.unlockedRows-1, this.firstCol + this.unlockedColumn + this.unlockedCols - 1];
                return ws.Range[topLeft, bottomRight];
            }

            catch (Exception ex)
            {
                Logger.Error("Exception in GetUnlockedRange", ex);
                throw (ex);
            }
        }

        /// <summary>
        /// Ritorna il range cui è associato l'oggetto
        /// </summary>
        /// <returns></returns>
        public Range GetRange(bool usedRangeFromA1=false)
        {
            // Returns the range the object covers, or null for CHART objects, so callers must
            // handle null.
            try
            {
                if (this.partialType == PartialType.FULL_SHEET)
                {
                    //full sheet incluse formule esterne
                    if (usedRangeFromA1)
                    {
                        // Stretches from A1 to the bottom-right corner of UsedRange, so empty
                        // leading rows and columns are included. For example, UsedRange C3:E10
                        // (Row 3, 8 rows, Column 3, 3 columns) gives an end cell at row 3+8-1=10,
                        // column 3+3-1=5, so the result is A1:E10.
                        Range sheetRange = this.ws.UsedRange;
                        Range begin = this.ws.Cells[1, 1];
                        Range end = this.ws.Cells[sheetRange.Row + sheetRange.Rows.Count - 1, sheetRange.Column + sheetRange.Columns.Count - 1];
                        return ws.Range[begin, end];

                    }
                    return this.ws.Cells;
                }
                else if (this.partialType == PartialType.CHART)
                {
                    return null;
                }
                else
                {
                    /* lastamo l'excel Range dell'oggetto */
                    if (this.is_table)
                    {
                        // For tables, the stored rows and cols locate a cell block. If Excel
                        // reports a ListObject there, the table's current range is returned and
                        // the object's position and sizes are overwritten from it, so a table that
                        // grew or moved is followed. These updates stay in memory until Save runs.
                        Range range = this.ws.Cells;
                        Range topLeft = range[this.firstRow, this.firstCol];
                        Range bottomRight = range[this.firstRow + this.rows - 1, this.firstCol + this.cols - 1];
                        Range sheetRange = ws.Range[topLeft, bottomRight];
                        
                        ListObject list = null;
                        try
                        {
                            // A failed ListObject read is only logged, and the stored cell block
                            // is then returned unchanged.
                            list = sheetRange.ListObject;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Error in GetRange() with table", ex);
                        }

                        if (list != null)
                        {

                            Range tableRange = null;
                            tableRange = list.Range;
                            Range tableRows = tableRange.Rows;
                            Range tableColumns = tableRange.Columns;
                            this.rows = tableRows.Count;
                            this.cols = tableColumns.Count;
                            this.remoteRows = tableRows.Count;
                            this.remoteCols = tableColumns.Count;
                            this.firstRow = tableRange.Row;
                            this.firstCol = tableRange.Column;

                            return tableRange;
                        }

                        return sheetRange;
                        
                    }

                    /* lastamo l'excel Range dell'oggetto */
                    Range rangeSheet = this.ws.Cells;
                    // Non-table intervals take their size from remoteRows and remoteCols, not from
                    // rows and cols.
                    Range sheetFirstRange = rangeSheet[this.firstRow, this.firstCol];
                    Range sheetLastRange = rangeSheet[this.firstRow + this.remoteRows - 1, this.firstCol + this.remoteCols - 1];
                    return ws.Range[sheetFirstRange, sheetLastRange];
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in GetRange", ex);
                throw (ex);
            }
        }

     

        public ViewPermissionType getPermission()
        {
            // Looks for the configured user's entry, comparing emails case-insensitively, and
            // stops at the first match. For that match, INTERVAL objects in read-only mode report
            // R, other INTERVAL objects defer to getRealPermission, which considers all of the
            // user's entries, and every other type returns the entry's own permission. No matching
            // entry, or no list at all, gives ERROR.
            if (this.usersPermissionObj != null)
            {
                foreach (UserPermissionObj userPermission in this.usersPermissionObj)
                {
                    if (userPermission.userPermission.mail != null && Configurator.config.email != null && userPermission.userPermission.mail.ToLower() == Configurator.config.email.ToLower())
                    {
                        if (readOnlyMode && type == ObjType.INTERVAL)
                        {
                            return ViewPermissionType.R;
                        }
                        if (type == ObjType.INTERVAL)
                        {
                            return getRealPermission();
                        }
                        return userPermission.userPermission.permissionType;

                    }
                }
            }
            return ViewPermissionType.ERROR;
        }

        public ViewPermissionType getRealPermission()
        {
            // Starts at ERROR and takes each matching entry's permission while the current result
            // is ERROR or R, so the first non-R permission found is kept. For example, entries R
            // then D give D, and D then R also give D.
            ViewPermissionType ret = ViewPermissionType.ERROR;
            if (this.usersPermissionObj != null)
            {
                foreach (UserPermissionObj userPermission in this.usersPermissionObj)
                {
                    if (userPermission.userPermission.mail != null && Configurator.config.email != null && userPermission.userPermission.mail.ToLower() == Configurator.config.email.ToLower())
                    {
                        if (ret== ViewPermissionType.ERROR || ret== ViewPermissionType.R)
                        {
                            ret = userPermission.userPermission.permissionType;
                        } 
                    }
                }
            }
            return ret;
        }
        internal static SSSObj getObjFromLocalId(string localId)
        {
            // Linear search of the cache under SSSObjListLocker; returns null when no cached
            // object has that localId.
            lock (SSSObj.SSSObjListLocker)
            {
                foreach (SSSObj currObj in SSSObj.SSSObjList)
                {
                    if (currObj.localId == localId)
                    {
                        return currObj;
                    }
                }
            }
            return null;
        }
    }
}
