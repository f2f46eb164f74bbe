/*
 * Defines the numbers that identify requests, responses, notifications, object types, permissions
 * and views, plus static helpers for matrices, hashing, encryption, notification flags and process
 * owners. The enum values matter as numbers: an alias shares its target's value, so names used by
 * different parts decode to one request. getNotificationEnable and setNotificationEnable share one
 * file per view under file_path and take SSSFileLocker around every read and rewrite; set stores
 * only the flag, while get also keeps a dialog time. The encryption helpers work in pairs, each
 * output decodable only by the Decrypt method of the same algorithm and key. MatrixShift and
 * saveCSV both expect arrays whose indexes start at 1.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System;
using System.Management;
using Newtonsoft.Json;

namespace BELLERO.Client.Common
{
    /// <summary>
    /// A request's type travels on the pipes as this number, so every part gives one request one
    /// value: the names after DISCONNECT are the names the add-ins (BELLERO.ClientVSTO,
    /// ClientPowerPoint) and Notify (BELLERO.Notify) use, each equal to the request it means.
    /// </summary>
    public enum SSSGetType
    {
        /// <summary>
        /// Members without an initializer number upward from 0 in written order, so PULL is 0,
        /// LOGIN 14 and VERSION_INFO_HIDE_SHOW 45; adding, removing or reordering a name here
        /// changes the number every later name carries.
        /// </summary>
        PULL, PUSH, UPDATE, VIEW_LIST, OBJECTLIST_UPDATE, EVENT_CREATION, EVENT_UPDATE, EVENT_IMPORT, EVENT_REFRESH,
        EVENT_FORM, USER_FEATURES, GLOBAL_FEATURES, ADDRESSBOOK_CONTACTS, ADDRESSBOOK_GROUPS, LOGIN, GET_FORM, PULL_LIST,
        RECALCULATE, SUBSCRIBE, UNSUBSCRIBE, GET_TICKERS, GET_STOCK_VIEW, GET_CUSTOM_STOCK, TSPACE_SUBSCRIBE,
        TSPACE_UNSUBSCRIBE, CREATE_TSPACE_VIEW, PUBLISH_VIEW, GET_VIEW, VIEW_LIST_PUBLISHED, DELETE_FILE, UPDATE_KEY,
        LOCK_COEDIT, UNLOCK_COEDIT, GET_COEDIT_OBJ, GET_COEDIT, EVENT_UNLINK, UPDATE_ICON_UPDATED, CHECK_RECIPIENTS, REFRESH_HISTORY,
        /// <summary>
        /// DISCONNECT is pinned to 99 and the names after it continue from there, so VERSIONS_LIST
        /// is 100; a name added before DISCONNECT shifts the later names only up to
        /// VERSION_INFO_HIDE_SHOW, not DISCONNECT or anything after it.
        /// </summary>
        GET_TSPACE_VIEW, PUBLISHED_VIEW_DETAIL, SUBSCRIBE_LIST, REFRESH_LOGIN, VIEW_OWNED_LIST, GET_VERSION_INFO, VERSION_INFO_HIDE_SHOW, DISCONNECT = 99,
        // Requests only one part names (each its own value)
        VERSIONS_LIST, SUMMARY_LIST, SUMMARY_LIST_OWNED, CONTENT_FORM, GET_VIEW_DESCRIPTION, CHECK_KEY_AVAILABLE,
        GET_SUBSCRIBED_TICKERS, CLIENT_PPT_DISCONNECT, EVENT_LAYOUT, MERGE, MERGECO, GET_METADATA, POST_UPDATE_METADATA,
        TIPS_CALCULATION, SUBSCRIBE_RANGE, GET_RANGE, passLogin, ping, reset, setCalculationMode, calc, getCalcMode,
        getDisableCalc, exportCalcMode, importCalcMode, selectiveImport, selectiveExport, enableSelective, disableAllCalc,
        getOnlineToOnlineExport, undo, lockAndExecute, addWorksheet, existsGetForm, listGetForms, getStandardExcelFunctions,
        getProperty, computeProperty, undoProperty, checkPassword, exportStatus, exportCalcEngineDefinition,
        recalculateAllOther, getExportDumpFormat, setExportDumpFormat, addLogMessageToServer, changeMode, logoff,
        getRemoteVersionInfo, solveOPF, solveOSPF, solve, GET_SINGLE_RANGE_RUN, SINGLE_RUN_STOP, REGISTER_PRESENTATION,
        UNREGISTER_PRESENTATION, FORCE_UPDATE, PERMISSIONS, LOGOUT, REGISTER_DASHBOARD, UNREGISTER_DASHBOARD, STOCKPEERS,
        UNSUBSCRIBE_STOCK_MARKET, GETALLWORKBOOKS, GETALLFUNCTIONSANDSCHEMAS, RECALCULATE_WORKBOOKS, ACTIVATED_SPREADSHEET,
        UPDATE_SERVERS_LIST, PULL_PRESENTATION, PUSH_MAIN, UPDATE_NODE, GET_FUNCTION_INFO, GET_SERVER_INFO,
        GET_VALIDATION_SCHEMA_INFO, GET_DOCUMENTS_LIST, GET_FUNCTIONS_LIST, GET_SCHEMAS_LIST, GET_PERMISSIONS_LIST,
        GET_SERVERS_LIST, GET_GUID, ADDWORKBOOK, REMOVEWORKBOOK, SUBSCRIBE_STOCK_MARKET, RESTART_STOCK_MARKET,
        PUBLISH_WORKBOOK, SET_WORKBOOK_PROPERTIES, PING_VISUALISERS,
        // Notify's names
        DIRECT_PULL = PULL, PULL_VIEWS_LIST = PULL_LIST, DIRECT_PUSH = PUSH, DIRECT_UPDATE_PUSH = UPDATE,
        OBJECT_LIST = VIEW_LIST, OBJECT_LIST_OWNED = VIEW_OWNED_LIST, OBJECT_LIST_PUBLISHED = VIEW_LIST_PUBLISHED,
        OBJECT_LIST_UPDATE = OBJECTLIST_UPDATE, IS_SHARED = GET_COEDIT_OBJ, GET_SHARING = GET_COEDIT, LOCK = LOCK_COEDIT,
        RELEASE = UNLOCK_COEDIT, ADDRESS_BOOK = ADDRESSBOOK_CONTACTS, CONTACT_GROUPS = ADDRESSBOOK_GROUPS,
        CONFIG_CLIENT = LOGIN, CLIENT_DISCONNECT = DISCONNECT, VIEW_FORM = GET_FORM, TICKER_LIST = GET_TICKERS,
        GET_CUSTOM_STOCK_VIEW = GET_CUSTOM_STOCK, MARKET_SUBSCRIBE = TSPACE_SUBSCRIBE, MARKET_UNSUBSCRIBE = TSPACE_UNSUBSCRIBE,
        CREATE_MARKET_VIEW = CREATE_TSPACE_VIEW, GET_MARKET_VIEW = GET_TSPACE_VIEW, CHECK_VERSION = REFRESH_HISTORY,
        PUBLISH_VIEW_DETAIL = PUBLISHED_VIEW_DETAIL, UPDATE_VERSION_INFO = VERSION_INFO_HIDE_SHOW,
        // Notify's outgoing queue (creation, update of a published view, release of a co-edit lock)
        PushView = PUSH, PushUpdate = UPDATE, UnlockView = UNLOCK_COEDIT, CO_PUSH = UPDATE,
        // The Excel add-in's names
        login = LOGIN, pull = PULL, push = PUSH, objectListUpdate = OBJECTLIST_UPDATE, stop_notification = DISCONNECT,
        marketSubscribe = TSPACE_SUBSCRIBE, marketUnsubscribe = TSPACE_UNSUBSCRIBE, getVersionInfo = GET_VERSION_INFO,
        importPrivateKey = UPDATE_KEY, recalculateAll = RECALCULATE, refreshLogin = REFRESH_LOGIN, subscribe = SUBSCRIBE,
        clientSubscribe = SUBSCRIBE, SUBSCRIBE_VIEW = SUBSCRIBE, CLEAN_SUBSCRIBE_VIEW = SUBSCRIBE, UNSUBSCRIBE_VIEW = UNSUBSCRIBE,
        GET_ADDRESSBOOK = ADDRESSBOOK_CONTACTS, GET_CONTACT_GROUPS = ADDRESSBOOK_GROUPS, SSS_GET_VIEW_V2 = GET_VIEW,
        VIEW_HTTP = GET_VIEW,
        // The PowerPoint add-in's names
        PULL_MAIN = PULL_LIST, REQUEST_UPDATE = OBJECTLIST_UPDATE, CLOSE_CONNECTION = DISCONNECT,
        getAddressBook = ADDRESSBOOK_CONTACTS, getContactGroups = ADDRESSBOOK_GROUPS, UsrPermUpdate = GET_VIEW,
        resubscribeSheet = SUBSCRIBE, unsubscribeSheet = UNSUBSCRIBE, GET_CACHE_STATUS = GET_VERSION_INFO,
        EXPORT_CACHED_VALUES = VERSION_INFO_HIDE_SHOW
    }

    /// <summary>
    /// Numbers run from 0 (UPDATE) to 10 (UPDATE_CONTENT); the last two rows are aliases, so
    /// UPDATE_VIEW is 0 and STATUS_MESSAGE is 5.
    /// </summary>
    public enum SSSResponseType
    {
        UPDATE, FORM_UPDATE, SBC_STATE, FORCE_DELETE_METADATA, FORCE_DELETE_USER, CLIENT_MESSAGE, REFRESH_LOGIN,
        DISCONNECT, SSSError, SSSSuccess, UPDATE_CONTENT,
        UPDATE_VIEW = UPDATE, BE_SBC_SYNCED = SBC_STATE, DELETE_METADATA = FORCE_DELETE_METADATA,
        DELETE_USER = FORCE_DELETE_USER, STATUS_MESSAGE = CLIENT_MESSAGE
    }

    /// <summary>
    /// NEW_VIEW is 0 and FORM_UPDATE_RESPONSE 9; UPDATE is only another name for UPDATE_VIEW (1),
    /// not a separate notification.
    /// </summary>
    public enum NotificationType
    {
        NEW_VIEW, UPDATE_VIEW, CHANGE_RECIPIENTS,
        DELETED_USER, UPDATE_FORM, DELETE_METADATA, UNLINK_VIEW, IMPORT_VIEW, REFRESH_VIEW,
        FORM_UPDATE_RESPONSE, UPDATE = UPDATE_VIEW
    }

    /// <summary>
    /// UNKNOWN is 0, so a default ObjType reads as UNKNOWN; the last row gives mixed-case aliases,
    /// e.g. OpenData equals OPENDATA (4) and WorkBook equals WORKBOOK (9), so both spellings parse.
    /// </summary>
    public enum ObjType
    {
        UNKNOWN, CONNECTION, FORM, SNAPSHOT, OPENDATA, SHARING, SYNC, COEDIT, SLIDE, WORKBOOK,
        VIEW, CELL, COLUMN, CELLMATRIX, SHAREDVIEW, TEMPLATE, CHART, CLIENT_TABLE, CUB_VIEW_MDX, DATA_COLLECTOR,
        DATA_DESIGNER, DYNAMIC_LIST, DataSet, EXCEL99, EXCEL_CHART, EXCEL_RANGE, Exposition, FORMULA, FORMULA_ARRAY,
        Frm, Graph, IMPORT, INTERVAL, INTERVAL_PROPAGATE, INTERVAL_SHARE, INTERVAL_SHARE_RO, List, MAIL_ATT, OUTBOUND,
        OpenData_AUTO, OpenData_MANUAL, PARAMETERS, PIVOT_TABLE, PPT_DOC, PPT_SLIDE, PPT_TABLE, PRIVATE_DB,
        PULSEIMPORT, RANGE, RANGE_REF, Row, SHAPES, SHEET, SLIDER, TABLE, TOP, UPLFIRST, VIEW_CHART, VIEW_INTERVAL,
        VIEW_SHEET, WB, WORKSHEET, WebForm, lock_sharing, range_expose,
        OpenData = OPENDATA, Cell = CELL, Range = RANGE, Snapshot = SNAPSHOT, Table = TABLE, WorkBook = WORKBOOK
    }

    /// <summary>
    /// CoEdit is an alias of COEDIT (5), so both spellings parse to one value.
    /// </summary>
    public enum ExcelType
    {
        VIEW, SNAPSHOT, SHARING, OPENDATA,FORM, COEDIT, WORKBOOK,
        CELL, COLUMN, CELLMATRIX, SHAREDVIEW, COEDIT_VIEW, CHART, CLIENT_TABLE, EXCEL99_2000, MAIL_ATTACHMENT,
        SPREADSHEET, TABLE, WORKSHEET, WORKSPACE, CoEdit = COEDIT
    }

    /// <summary>
    /// EXCEL is 0 and POWERPOINT 1; every other name here maps onto one of these two values.
    /// </summary>
    public enum ClientType
    {
        EXCEL, POWERPOINT,
        // The Excel add-in as the parts name it
        CLIENT = EXCEL, ADDIN = EXCEL, VSTO2010 = EXCEL, PowerPoint = POWERPOINT
    }

    public enum FileType
    {
        FULL, DELTA, OPTIONAL, XLS, CELL, CELLO, INIT, NORMAL
    }

    public enum ViewState
    {
        PRIVATE, MARKET_READY, PUBLISHED, NONE, LOCK_VERSION, LOCK_NOSYNC, CONFIRMED, ACTIVATED, ACTIVE, CLOSED,
        DISABLED, FAIL, INTEGRITY_VIOLATED, PERMISSION_DENIED, RECALLED, SUCCESS
    }

    public enum ViewPermissionType
    {
        /// <summary>
        /// NULL is pinned at -1 so ONLY_PULL, the first counted name, is 0 and PUSH_AND_PULL 1;
        /// default(ViewPermissionType) is therefore ONLY_PULL, not NULL, and READ, R and RO are all
        /// 0.
        /// </summary>
        NULL = -1, ONLY_PULL, PUSH_AND_PULL, EDIT, EDIT_FORMULAS, ERROR, EditPermission, NONE, OWNER,
        UNKNOWN, VIEWER, READ = ONLY_PULL, R = ONLY_PULL, RO = ONLY_PULL, WRITE = PUSH_AND_PULL,
        // DOWNLOAD: whoever receives the data (R: a view's recipients, a form's creator), whose
        // objects BELLERO.ClientVSTO's RefreshAllSheet refreshes
        DOWNLOAD = ONLY_PULL,
        // D: what BELLERO.ClientVSTO's SSSObj gives whoever sends the data (a view's creator, a
        // form's and a co-edit's recipients), which its callers test as RW; VIEW: the sender whose
        // whole-sheet object BELLERO.ClientVSTO's protectSheet leaves editable
        Write = PUSH_AND_PULL, RW = PUSH_AND_PULL, D = PUSH_AND_PULL, VIEW = PUSH_AND_PULL
    }
    public enum ViewCategory
    {
        OTHER, STOCK, PRIVATE, Default, IMPORTED_NORMAL_VIEW, MARKET_CHART_VIEW, MARKET_INTERVAL_VIEW,
        MARKET_NORMAL_VIEW, MARKET_SHEET_VIEW, PERSONAL, USER
    }

    public enum Sorting
    {
        ASC, DESC
    }

    public static class CommonUtil
    {
        /// <summary>
        /// Identifies a view by its id and its server; the notification helpers turn the pair into
        /// the folder that holds the view's NotificationEnable.sss.
        /// </summary>
        public class ViewBase
        {
            public string id;
            public string view_server;

            public ViewBase(string id, string view_server)
            {
                this.id = id;
                this.view_server = view_server;
            }
        }

        /// <summary>
        /// Release_Candidate is an alias of RELEASE (3), so the two cannot be told apart once
        /// stored as a number.
        /// </summary>
        public enum ClientInstance
        {
            JARVIS, WWW, INTERNAL, RELEASE, Addin, Release_Candidate = RELEASE
        }

        /// <summary>
        /// These numbers are independent of ObjType: Connection matches ObjType.CONNECTION (1), but
        /// OpenData is 7 here while ObjType.OPENDATA is 4, so a cast turns OpenData into
        /// ObjType.COEDIT.
        /// </summary>
        public enum OBJECT_TYPE
        {
            Connection = 1,
            OpenData = 7
        }

        public enum ServerCodeLog
        {
            /// <summary>
            /// Codes come in sender/receiver pairs, the sender's even and the receiver's one
            /// higher, e.g. 5110 and 5111 for a new manual update.
            /// </summary>
            SSS_API_ADDIN_NEW_MANUAL_UPDATE_4_SENDER = 5110,
            SSS_API_ADDIN_NEW_MANUAL_UPDATE_4_RECEIVER = 5111,

            SSS_API_ADDIN_NEW_AUTOMATIC_UPDATE_4_SENDER = 5112,
            SSS_API_ADDIN_NEW_AUTOMATIC_UPDATE_4_RECEIVER = 5113,

            SSS_API_ADDIN_CHANGE_MANUAL2AUTO_UPDATE_4_SENDER = 5114,
            SSS_API_ADDIN_CHANGE_MANUAL2AUTO_UPDATE_4_RECEIVER = 5115,

            SSS_API_ADDIN_CHANGE_AUTO2MANUAL_UPDATE_4_SENDER = 5116,
            SSS_API_ADDIN_CHANGE_AUTO2MANUAL_UPDATE_4_RECEIVER = 5117,

            SSS_API_ADDIN_CLICK_AUTOMATIC_CHECKBOX = 5118,

            SSS_API_ADDIN_FIRSTSTART_EXCEL_VERSION = 5200,
            SSS_API_ADDIN_FIRSTSTART_WINDOWS_VERSION = 5201,

            // A view imported (connection, open data, form, snapshot), automatic or manual: the
            // receiver's new automatic or manual update; the message names the type.
            INFO_C_OPEN_CONN = SSS_API_ADDIN_NEW_AUTOMATIC_UPDATE_4_RECEIVER,
            INFO_C_OPEN_CONN_MANUAL = SSS_API_ADDIN_NEW_MANUAL_UPDATE_4_RECEIVER,
            INFO_C_IMPORT_FORM = SSS_API_ADDIN_NEW_AUTOMATIC_UPDATE_4_RECEIVER,
            INFO_C_IMPORT_FORM_MANUAL = SSS_API_ADDIN_NEW_MANUAL_UPDATE_4_RECEIVER,

            // Automatic update refused to an account without it (the upgrade message was shown)
            SS_ERROR_1228 = 1228,
            INFO_C_LOG_NOT_ALLOWED_BUT_3 = SS_ERROR_1228,
            EL_INC_SYNC = SS_ERROR_1228
        };



        /// <summary>
        /// Copies an array indexed from 1 in both dimensions into a same-sized array indexed from
        /// 0: for a 2×3 input with indexes [1..2,1..3], result[0,0] is m[1,1] and result[1,2] is
        /// m[2,3]. The reads at i + 1 and j + 1 reach GetLength, so the input's lower bounds must
        /// be 1.
        /// </summary>
        public static object[,] MatrixShift(object[,] m)
        {
            object[,] result = new object[m.GetLength(0), m.GetLength(1)];
            for (int i = 0; i < m.GetLength(0); ++i)
                for (int j = 0; j < m.GetLength(1); ++j)
                    result[i, j] = m[i + 1, j + 1];
            return result;
        }

        /// <summary>
        /// Turns each $CRLF$ placeholder into a CR LF pair, e.g. "a$CRLF$b" becomes "a\r\nb"; a
        /// null s throws on the Replace call.
        /// </summary>
        public static string NewlineEscape(string s)
        {
            return s.Replace("$CRLF$", "\r\n");
        }
        /// <summary>
        /// Key and IV for EncryptString and DecryptString; its ASCII bytes serve as both, so DES
        /// needs exactly 8 ASCII characters, and changing it at run time leaves earlier ciphertext
        /// undecodable by DecryptString.
        /// </summary>
        public static string secret = "CHANGEME";

        /// <summary>
        /// Root folder for per-view files under the roaming application-data folder; the
        /// notification helpers append the config id, the server and the view id beneath it.
        /// </summary>
        public static readonly string file_path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"ZALVOZO\SpreadSheetSpace\ViewFiles\");
        /// <summary>
        /// The notification helpers lock on this before touching their file, so threads of one
        /// process never read and rewrite the same file at once; it does not coordinate with other
        /// processes.
        /// </summary>
        public static object SSSFileLocker = new object();


        /// <summary>
        /// Returns the MD5 digest of input's UTF-8 bytes as 32 lowercase hex digits, two per byte
        /// via the x2 format; a null input throws from GetBytes.
        /// </summary>
        public static string getMd5Hash(string input)
        {
            var md5Hash = MD5.Create();
            byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));
            StringBuilder sBuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }
            return sBuilder.ToString();
        }

        /// <summary>
        /// Recomputes the hash of input and compares it ordinally ignoring case, so an uppercase
        /// hex digest of the same text also verifies; a null hash never matches.
        /// </summary>
        public static bool verifyMd5Hash(string input, string hash)
        {
            string hashOfInput = getMd5Hash(input);
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            if (comparer.Compare(hashOfInput, hash) == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// DES-encrypts data with secret as both key and IV and returns Base64. WriteLine appends a
        /// line break, which DecryptString's ReadLine strips again; text holding its own line break
        /// comes back only up to the first one. An empty string still yields ciphertext, while null
        /// gives null.
        /// </summary>
        public static string EncryptString(string data)
        {
            if (data == null) return null;
            MemoryStream memoryStream = new MemoryStream();
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            provider.Key = ASCIIEncoding.ASCII.GetBytes(secret);
            provider.IV = ASCIIEncoding.ASCII.GetBytes(secret);
            ICryptoTransform cryptoTransform = provider.CreateEncryptor();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
            StreamWriter streamWriter = new StreamWriter(cryptoStream);
            streamWriter.WriteLine(data);
            // Closing the writer also closes the CryptoStream, which writes the final padded
            // block; only then does memoryStream hold the whole ciphertext, and ToArray still
            // works on the closed MemoryStream.
            streamWriter.Close();
            cryptoStream.Close();
            return Convert.ToBase64String(memoryStream.ToArray());
        }

        /// <summary>
        /// Same as EncryptString but with mysecret as key and IV, so mysecret must be 8 ASCII
        /// characters; with mysecret equal to secret the output matches EncryptString's, and it
        /// pairs with DecryptStringDES under the same mysecret.
        /// </summary>
        public static string EncryptStringDES(string data, string mysecret)
        {
            if (data == null) return null;
            MemoryStream memoryStream = new MemoryStream();
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            provider.Key = ASCIIEncoding.ASCII.GetBytes(mysecret);
            provider.IV = ASCIIEncoding.ASCII.GetBytes(mysecret);
            ICryptoTransform cryptoTransform = provider.CreateEncryptor();
            CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
            StreamWriter streamWriter = new StreamWriter(cryptoStream);
            streamWriter.WriteLine(data);
            streamWriter.Close();
            cryptoStream.Close();
            return Convert.ToBase64String(memoryStream.ToArray());
        }

        /// <summary>
        /// AES-encrypts data with mysecret's ASCII bytes as key and its first 16 characters as the
        /// one-block IV, so mysecret must be 16, 24 or 32 ASCII characters. Unlike the DES pair it
        /// writes no trailing line break and DecryptStringAES reads to the end, so multi-line text
        /// round-trips whole.
        /// </summary>
        public static string EncryptStringAES(string data, string mysecret)
        {
            try
            {
                if (data == null) return null;
                using (Aes aes = Aes.Create())
                {
                    aes.Key = ASCIIEncoding.ASCII.GetBytes(mysecret);
                    aes.IV = ASCIIEncoding.ASCII.GetBytes(mysecret.Substring(0, 16));
                    ICryptoTransform cryptoTransform = aes.CreateEncryptor();
                    using (MemoryStream memoryStream = new MemoryStream())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write))
                        {
                            using (StreamWriter streamWriter = new StreamWriter(cryptoStream))
                            {
                                streamWriter.Write(data);
                            }
                            // The inner using has already disposed the writer and with it the
                            // CryptoStream, which flushed the final block, so reading memoryStream
                            // here gets the complete ciphertext.
                            return Convert.ToBase64String(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Reverses EncryptString: decodes Base64, DES-decrypts with secret and returns the first
        /// line of the plaintext. Null and empty input come back unchanged; text that is not Base64
        /// throws FormatException.
        /// </summary>
        public static string DecryptString(string data)
        {
            if (data == null || data == "") return data;
            DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
            provider.Key = ASCIIEncoding.ASCII.GetBytes(secret);
            provider.IV = ASCIIEncoding.ASCII.GetBytes(secret);
            MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(data));
            CryptoStream cryptoStream = new CryptoStream(memoryStream, provider.CreateDecryptor(), CryptoStreamMode.Read);
            StreamReader streamReader = new StreamReader(cryptoStream);
            // ReadLine stops at the line break EncryptString added, so the original text returns
            // without it; for plaintext with several lines only the first is returned.
            string value = streamReader.ReadLine();
            streamReader.Close();
            cryptoStream.Close();
            memoryStream.Close();

            return value;
        }

        /// <summary>
        /// Same as DecryptString with mysecret as key and IV; it reverses EncryptStringDES made
        /// under the same mysecret and passes null and empty input through.
        /// </summary>
        public static string DecryptStringDES(string data, string mysecret)
        {
            try
            {
                if (data == null || data == "") return data;
                DESCryptoServiceProvider provider = new DESCryptoServiceProvider();
                provider.Key = ASCIIEncoding.ASCII.GetBytes(mysecret);
                provider.IV = ASCIIEncoding.ASCII.GetBytes(mysecret);
                MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(data));
                CryptoStream cryptoStream = new CryptoStream(memoryStream, provider.CreateDecryptor(), CryptoStreamMode.Read);
                StreamReader streamReader = new StreamReader(cryptoStream);
                string value = streamReader.ReadLine();
                streamReader.Close();
                cryptoStream.Close();
                memoryStream.Close();
                return value;
            } catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Reverses EncryptStringAES with the same key and IV rule, returning the whole plaintext
        /// via ReadToEnd; null and empty input come back unchanged.
        /// </summary>
        public static string DecryptStringAES(string cipherText, string mysecret)
        {
            try
            {
                if (cipherText == null || cipherText == "") return cipherText;
                byte[] cipherBytes = Convert.FromBase64String(cipherText);

                using (Aes aes = Aes.Create())
                {
                    aes.Key = ASCIIEncoding.ASCII.GetBytes(mysecret);
                    aes.IV = ASCIIEncoding.ASCII.GetBytes(mysecret.Substring(0, 16));
                    using (MemoryStream memoryStream = new MemoryStream(cipherBytes))
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        {
                            using (StreamReader streamReader = new StreamReader(cryptoStream))
                            {
                                return streamReader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Writes a two-dimensional array as tab-separated text, one row per line, overwriting
        /// filePath. Inside each value CR LF, LF and CR become the control character 0x1B and tabs
        /// become 0x1A, so a cell never splits its row or column; null cells become empty fields. A
        /// row {"a\tb", null, "c"} is written as "a\x1Ab\t\tc".
        /// </summary>
        public static void saveCSV(object[,] values, string filePath)
        {
            using (var writer = new StreamWriter(filePath))
            {
                // Both loops run from 1 to GetLength inclusive, so the array's lower bounds must
                // be 1, as for MatrixShift.
                for (int i = 1; i <= values.GetLength(0); ++i)
                {
                    var sb = new StringBuilder();
                    for (int j = 1; j <= values.GetLength(1); ++j)
                    {
                        if (values[i, j] == null)
                            sb.Append("");
                        else
                            sb.Append(values[i, j].ToString()
                                .Replace("\r\n", "\x1b")
                                .Replace('\n', '\x1b')
                                .Replace('\r', '\x1b')
                                .Replace('\t', '\x1a'));
                        // The tab goes only between fields, so a row of n values gets n - 1 tabs
                        // and no trailing one.
                        if (j < values.GetLength(1))
                            sb.Append('\t');
                    }
                    writer.WriteLine(sb.ToString());
                }
            }
        }

        /// <summary>
        /// Decides whether a view's notification may show, using NotificationEnable.sss in the
        /// view's folder: line one holds the enabled flag, line two the time a dialog was last
        /// allowed. With timestamp 0 it only reads the flag and rewrites the file as read. With a
        /// timestamp and the flag on, it returns true and stores the new time if none is stored or
        /// at least 90 * 1000 has passed since the stored one, else false and keeps the old time.
        /// Any failure returns true.
        /// </summary>
        public static bool getNotificationEnable(ViewBase view, long timestamp = 0)
        {
            try
            {
                bool result = true;
                long dialog_timestamp = 0;
                // The folder is file_path / config id / server / view id, with ':' in the server
                // turned into '_' and '/' removed, e.g. "host:8080/" gives the segment
                // "host_8080"; a null view throws here and the outer catch returns true.
                string viewPath = Path.Combine(file_path, Configurator.config.id, view.view_server.Replace(":", "_").Replace("/", ""), view.id);
                string notificationPath = viewPath + @"\NotificationEnable.sss";

                lock (CommonUtil.SSSFileLocker)
                {
                    //まとめてExceptionにならないように必ず呼び出し手で定義してcatch, finallyで閉じなければならない
                    StreamWriter newTmplFilePath = null;
                    StreamReader streamReader = null;
                    try
                    {
                        //Directoryがない場合は作る
                        if (!Directory.Exists(viewPath)) Directory.CreateDirectory(viewPath);

                        //そのファイルがない場合には作る
                        if (!File.Exists(notificationPath))
                        {
                            File.Create(notificationPath).Close();
                        }

                        streamReader = new StreamReader(notificationPath);

                        // Reads at most two lines: an empty or new file leaves result true and
                        // dialog_timestamp 0, so a first call counts as enabled with no dialog
                        // shown yet. A line that is not a bool or a long throws, and the inner
                        // catch returns true before the writer opens, leaving the file as it was.
                        for (int i = 0; streamReader.Peek() >= 0 && i < 2; ++i)
                        {
                            string line = streamReader.ReadLine();
                            if (i == 0)
                                result = Convert.ToBoolean(line);
                            else if (i == 1)
                                dialog_timestamp = Convert.ToInt64(line);
                        }

                        // The reader must be closed before the writer below truncates and reopens
                        // the same file; closing it again in the finally block is allowed.
                        if (streamReader != null)
                        {
                            streamReader.Close();
                            streamReader.Dispose();
                        }

                        // Opening with append false empties the file, so each branch below writes
                        // the flag back; otherwise the next call would read an empty file and fall
                        // back to enabled.
                        newTmplFilePath = new StreamWriter(notificationPath, false);//上書き
                        // Example: stored True and 1000000. A call with timestamp 1050000 finds
                        // 1000000 + 90000 = 1090000 > 1050000, writes both lines back unchanged
                        // and returns false; a call with 1090000 passes, stores 1090000 and
                        // returns true.
                        if (result && timestamp != 0)
                        {
                            //OnではなくOffにしている途中ならファイルを開かないってことでおｋ
                            if (dialog_timestamp == 0//初めて出すとき
                                || (dialog_timestamp + 90 * 1000) <= timestamp)//90秒たっていたら
                            {
                                newTmplFilePath.WriteLine(result);
                                newTmplFilePath.WriteLine(timestamp);
                            }
                            else//ファイルありかつでNotificationが出ている状態
                            {
                                newTmplFilePath.WriteLine(result);
                                if (dialog_timestamp != 0)//出ているならtimestampを更新しちゃだめ
                                    newTmplFilePath.WriteLine(dialog_timestamp);
                                // The flag on disk stays true; only this call's answer is false,
                                // so the notification stays suppressed until the interval has
                                // passed.
                                result = false;//非表示(通知オフ)にして返す
                            }
                        }
                        else
                        {
                            // Reached when the flag is off or timestamp is 0: the file is
                            // rewritten as read and the stored flag is returned.
                            newTmplFilePath.WriteLine(result);
                            if (dialog_timestamp != 0)//出ているならtimestampを更新しちゃだめ
                                newTmplFilePath.WriteLine(dialog_timestamp);
                        }


                        return result;
                    }
                    catch
                    {
                        // A failure inside the lock, such as an inaccessible folder or malformed
                        // content, counts as enabled; the finally block still closes whichever
                        // stream was opened.
                        return true;
                    }
                    finally
                    {
                        if (streamReader != null)
                        {
                            streamReader.Close();
                            streamReader.Dispose();
                        }
                        if (newTmplFilePath != null)
                        {
                            newTmplFilePath.Close();
                            newTmplFilePath.Dispose();
                        }
                    }
                }
            }
            catch
            {
                // Failures before the lock, such as a null view, also yield true.
                return true;
            }
        }

        /// <summary>
        /// Overwrites the view's NotificationEnable.sss with just the flag, using the same folder
        /// rule and lock as getNotificationEnable. Dropping the second line clears the stored
        /// dialog time, so the next getNotificationEnable call with a timestamp and the flag on
        /// returns true at once. All errors are swallowed, so the caller gets no sign of a failed
        /// write.
        /// </summary>
        public static void setNotificationEnable(ViewBase view, bool enable)
        {
            try
            {
                string viewPath = Path.Combine(file_path, Configurator.config.id, view.view_server.Replace(":", "_").Replace("/", ""), view.id);
                string notificationPath = viewPath + @"\NotificationEnable.sss";

                lock (CommonUtil.SSSFileLocker)
                {
                    //まとめてExceptionにならないように必ず呼び出し手で定義してcatch, finallyで閉じなければならない
                    StreamWriter newTmplFilePath = null;
                    try
                    {
                        //Directoryがない場合は作る
                        if (!Directory.Exists(viewPath)) Directory.CreateDirectory(viewPath);

                        //そのファイルがない場合には作る
                        if (!File.Exists(notificationPath))
                        {
                            File.Create(notificationPath).Close();
                        }

                        newTmplFilePath = new StreamWriter(notificationPath, false);//上書き
                        newTmplFilePath.WriteLine(enable);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        if (newTmplFilePath != null)
                        {
                            newTmplFilePath.Close();
                            newTmplFilePath.Dispose();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Looks up the process with processId through WMI's Win32_Process class and returns the
        /// user name from its GetOwner method; returns null if no process matches or GetOwner
        /// reports non-zero for every match, and rethrows WMI errors.
        /// </summary>
        public static string GetProcessOwner(int processId)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT * FROM Win32_Process WHERE ProcessId = {processId}"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // GetOwner fills its two output parameters into this array, user name
                        // first and domain second; only the user name is returned.
                        var argList = new object[2];
                        var returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                        // A return value of 0 means GetOwner succeeded; any other value skips this
                        // match.
                        if (returnVal == 0)
                        {
                            return argList[0]?.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return null;
        }


    }
}
