/*
 * Holds the client's settings: server address, login, proxy, culture, prompt suppression flags and
 * server-driven feature switches. The long constructors check the user name, password and server
 * URL, and throw LanlerioException when a check fails. They also force proxy and proxy-credential
 * fields to null or zero when those options are off, and give each feature switch a fixed default.
 * The parameterless constructor builds an empty, incomplete config. Prompt suppression lives in a
 * six-character '0'/'1' string read and written by position. The two static feature methods write
 * into the shared Configurator.config rather than the instance, then save it.
 */
using System;
using System.Collections.Generic;


namespace BELLERO.Client.Common
{
    public class Config
    {
        /// <summary>
        /// When the validating constructor sets it, it is absolute, uses http or https and ends
        /// with '/'. The parameterless constructor leaves it null, which makes IsComplete false.
        /// </summary>
        public Uri baseURI { get; set; }

        public bool untrusted_cert { get; set; }

        public bool httpProtocol { get; set; }

        public string id { get; set; }

        public string user_name { get; set; }

        public string email { get; set; }

        public string password { get; set; }
        public bool useProxy { get; set; }
        public string proxy { get; set; }
        public Int32 port { get; set; }
        public bool useCredentials { get; set; }
        public string proxy_user_name { get; set; }
        public string proxy_password { get; set; }
        public string proxy_domain { get; set; }

        public Culture culture { get; set; }
        public bool useAutomatic { get; set; }
        public bool useSync { get; set; }
        public string authenticationType { get; set; }
        public string addressbookType { get; set; }
        public bool addressbook { get; set; }
        public bool useServices { get; set; }
        public bool syncAddin { get; set; }
        public bool useStock { get; set; }
        /// <summary>
        /// Defaults to 5 in both constructors and whenever SetUserFeature gets no history_size
        /// feature.
        /// </summary>
        public int history_size { get; set; }
        public bool publicRegistration { get; set; }
        public bool tspace { get; set; }
        public bool publisher { get; set; }
        public bool tspaceLink { get; set; }
        public bool simplifiedRibbon { get; set; }
        public bool globalUser { get; set; }
        public string supportMail { get; set; }
        /// <summary>
        /// Six '0'/'1' characters, one per TypeNotAskAgain value after All, in declaration order:
        /// index 0 is Welcome and index 5 is ExposeHiddenSnapshot. The full constructors store
        /// whatever string they are given, so CompleteNotAskAgain can pad a shorter one before the
        /// indexed accessors use it.
        /// </summary>
        public string notAskAgain { get; set; }
        public bool firstRun { get; set; }
        public bool showOpenData { get; set; }
        public bool updateHistoryTaskpaneLanguage { get; set; }
        public bool formEnabled { get; set; }
        public bool sharingEnabled { get; set; }
        public bool fullRibbonEnabled { get; set; }
        public bool versioningEnabled { get; set; }
        public bool autoVersioningEnabled { get; set; }

        public int versionLimits { get; set; }

        public bool overlay { get; set; }
        public bool autoHighlightsEnabled { get; set; }
        public bool showTspaceButtons { get; set; }
        public bool enableUnauthentication { get; set; }
        public bool activation { get; set; }

        // constructor completo per impostare i campi del file di configurazione
        public Config(String url, Boolean untrusted_cert, Boolean httpProtocol, string id,
            String user_name, string email, String password, bool useProxy, string proxy, decimal port, bool useCredentials, string proxyUserName,
           String proxyPassword, String proxyDomain, string culture_id, string notAskAgain, bool firstRun, bool showOpenData, bool activation,
            bool formEnabled, bool versioningEnabled, int versionLimits, bool autoVersioningEnabled, bool sharingEnabled, bool autoHighlightsEnabled, bool fullRibbonEnabled, bool showTspaceButtons)
            : this(url, untrusted_cert, httpProtocol, id,
            user_name, email == null ? email : email.ToLower(), password, useProxy, proxy, port, useCredentials, proxyUserName,
           proxyPassword, proxyDomain, new Culture(culture_id), notAskAgain, firstRun, showOpenData, activation, formEnabled, versioningEnabled, versionLimits, autoVersioningEnabled, sharingEnabled, autoHighlightsEnabled, fullRibbonEnabled, showTspaceButtons)
        {

        }
        /// <summary>
        /// The culture_id overload lowercases email, wraps the id in a new Culture and forwards
        /// here. Validation failures surface as LanlerioException carrying VALIDATION_MISSING_PARM
        /// or VALIDATION_SERVER_URL.
        /// </summary>
        public Config(String url, Boolean untrusted_cert, Boolean httpProtocol, string id,
            string user_name, string email, string password, bool useProxy, string proxy, decimal port, bool useCredentials, string proxyUserName,
           string proxyPassword, string proxyDomain, Culture culture, string notAskAgain, bool firstRun, bool showOpenData, bool activation,
            bool formEnabled, bool versioningEnabled, int versionLimits, bool autoVersioningEnabled, bool sharingEnabled, bool autoHighlightsEnabled, bool fullRibbonEnabled, bool showTspaceButtons)
        {
            // Only empty strings are rejected here. A null user name or password passes this
            // check, and IsComplete then reports the config as incomplete.
            if (user_name == "" || password == "")
                throw new LanlerioException(Strings.VALIDATION_MISSING_PARM);

            this.id = id;
            this.user_name = user_name;
            this.email = email == null ? email : email.ToLower();
            this.password = password;
            try
            {
                if (url[url.Length - 1] != '/')
                {
                    this.baseURI = new Uri(url + "/", UriKind.Absolute);
                }
                else
                {
                    this.baseURI = new Uri(url, UriKind.Absolute);
                }
            } catch (Exception)
            {
                throw new LanlerioException(Strings.VALIDATION_SERVER_URL);
            }
            if(this.baseURI.Scheme != Uri.UriSchemeHttp && this.baseURI.Scheme != Uri.UriSchemeHttps)
            {
                throw new LanlerioException(Strings.VALIDATION_SERVER_URL);
            }
           
            this.culture = culture;
            this.httpProtocol = httpProtocol;
            this.untrusted_cert = untrusted_cert;
            this.useProxy = useProxy;
            // With the proxy off, the passed proxy host and port are dropped, so later reads see
            // null and 0.
            if (useProxy)
            {
                this.proxy = proxy;
                // The explicit decimal-to-Int32 cast truncates any fraction (8080.9 becomes 8080)
                // and throws OverflowException outside the Int32 range.
                this.port = (Int32)port;
            }
            else
            {
                this.proxy = null;
                this.port = 0;
            }
            this.useCredentials = useCredentials;
            // Proxy credentials depend on useCredentials alone, not on useProxy, and all three are
            // cleared together when it is false.
            if (useCredentials)
            {
                this.proxy_user_name = proxyUserName;
                this.proxy_password = proxyPassword;
                this.proxy_domain = proxyDomain;
            }
            else
            {
                this.proxy_user_name = null;
                this.proxy_password = null;
                this.proxy_domain = null;
            }
            this.notAskAgain = notAskAgain;
            this.firstRun = firstRun;
            this.showOpenData = showOpenData;
            this.updateHistoryTaskpaneLanguage = true;
            this.activation = activation;

            // These switches are not constructor parameters: they start at fixed defaults here,
            // and the static SetUserFeature and SetGlobalFeature later assign them on
            // Configurator.config.
            useAutomatic = false;
            useSync = false;
            useStock = false;
            history_size = 5;

            //global feature default value
            authenticationType = "LOCAL";
            addressbookType = "LOCAL";
            addressbook = false;
            useServices = false;
            this.formEnabled = formEnabled;
            this.versioningEnabled = versioningEnabled;
            this.autoHighlightsEnabled = autoHighlightsEnabled;
            this.versionLimits = versionLimits;
            this.autoVersioningEnabled = autoVersioningEnabled;
            this.sharingEnabled = sharingEnabled;
            publicRegistration = false;
            tspace = false;
            publisher = false;
            globalUser = false;
            tspaceLink = false;
            enableUnauthentication = false;
            this.fullRibbonEnabled = fullRibbonEnabled;
            this.showTspaceButtons = showTspaceButtons;
        }

        /// <summary>
        /// Builds a config with no server, user or password, so IsComplete returns false until
        /// those are filled in.
        /// </summary>
        public Config()
        {
            this.baseURI = null;
            // The certificate flag comes from Configurator's static defaults, and so does
            // httpProtocol. The httpProtocol false set just below is replaced by the later
            // Configurator.httpProtocol assignment.
            this.untrusted_cert = Configurator.defaulUntrustedCert;
            this.httpProtocol = false;
            this.id = null;
            this.user_name = null;
            this.email = null;
            this.password = null;
            this.culture = new Culture(null);
            this.useProxy = false;
            this.proxy = null;
            this.port = 0;
            this.useCredentials = false;
            this.proxy_user_name = null;
            this.proxy_password = null;
            this.proxy_domain = null;
            this.useAutomatic = false;
            this.useSync = false;
            this.authenticationType = "LOCAL";
            this.addressbookType = "LOCAL";
            this.addressbook = false;
            // notAskAgain is still null at this point. The All branch starts from an empty string,
            // so this yields '000000' without reading the old value.
            this.SetNotAskAgain(TypeNotAskAgain.All, false);
            this.firstRun = true;
            this.useServices = false;
            this.useStock = useStock;
            this.history_size = 5;
            this.activation = true;

            this.updateHistoryTaskpaneLanguage = true;
            this.showOpenData = true;
            this.httpProtocol = Configurator.httpProtocol;
            this.formEnabled = false;
            this.autoHighlightsEnabled = false;
            this.versionLimits = 0;
            this.autoVersioningEnabled = false;
            this.sharingEnabled = false;
            // Assigning these properties to themselves keeps their initial false value on a new
            // object.
            this.publicRegistration = this.publicRegistration;
            this.globalUser = this.globalUser;
            this.tspace = this.tspace;
            this.publisher = this.publisher;
            this.tspaceLink = this.tspaceLink;
            this.overlay = false;
            this.enableUnauthentication = this.enableUnauthentication;
            this.showTspaceButtons = false;

        }

        /// <summary>
        /// Requires baseURI, a non-null, non-empty user name and a non-null password. An empty
        /// password still counts as complete, and id and email are not checked.
        /// </summary>
        public bool IsComplete()
        {
            if (this.baseURI != null &&
                this.user_name != null && this.user_name != "" &&
                this.password != null)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// The password, proxy password, id and email are not part of this text. The culture is
        /// appended through its own ToString, and a null baseURI prints as empty.
        /// </summary>
        public override String ToString()
        {
            return "Config: " + (this.baseURI == null ? "" : this.baseURI.ToString()) + ", " +
                this.untrusted_cert + ", " +
                this.user_name + ", " +
                this.useProxy + ", " +
                this.proxy + ", " +
                this.port + ", " +
                this.useCredentials + ", " +
                this.proxy_user_name + ", " +
                this.proxy_domain + ", " +
                "culture " + culture;
        }

        /// <summary>
        /// The six values after All map in order to positions 0 through 5 of notAskAgain. All is
        /// not a position; it stands for all six at once.
        /// </summary>
        public enum TypeNotAskAgain
        {
            All,
            Welcome,
            Opendata,
            ExposeTable,
            ExposeHidden,
            PublishGuide,
            ExposeHiddenSnapshot
        }

        /// <summary>
        /// Each single-flag case swaps one character with Remove then Insert, writing '1' for true
        /// and '0' for false via Convert.ToInt32. Example: '000000' with Opendata and true becomes
        /// '010000'. These cases need the string to reach that index, or Remove throws
        /// ArgumentOutOfRangeException. All rebuilds the six characters from scratch and works even
        /// when the field is null.
        /// </summary>
        public void SetNotAskAgain(TypeNotAskAgain typeNotAskAgain, bool value)
        {
            switch (typeNotAskAgain) // 6 digits
            {
                case TypeNotAskAgain.Welcome:
                    this.notAskAgain = this.notAskAgain.Remove(0, 1).Insert(0, System.Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.Opendata:
                    this.notAskAgain = this.notAskAgain.Remove(1, 1).Insert(1, System.Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.ExposeTable:
                    this.notAskAgain = this.notAskAgain.Remove(2, 1).Insert(2, System.Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.ExposeHidden:
                    this.notAskAgain = this.notAskAgain.Remove(3, 1).Insert(3, System.Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.PublishGuide:
                    this.notAskAgain = this.notAskAgain.Remove(4, 1).Insert(4, System.Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.ExposeHiddenSnapshot:
                    this.notAskAgain = this.notAskAgain.Remove(5, 1).Insert(5, System.Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.All:
                    this.notAskAgain = "";
                    for (Int32 i = 0; i < 6; i++)
                    {
                        this.notAskAgain += System.Convert.ToInt32(value).ToString();
                    }
                    break;
            }

        }

        /// <summary>
        /// A position counts as set only when it holds '1'. All has no position, falls to the
        /// default and returns false. A string too short for the index throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool GetNotAskAgain(TypeNotAskAgain typeNotAskAgain)
        {
            switch (typeNotAskAgain) // 6 digits
            {
                case TypeNotAskAgain.Welcome:
                    return this.notAskAgain[0] == '1';
                case TypeNotAskAgain.Opendata:
                    return this.notAskAgain[1] == '1';
                case TypeNotAskAgain.ExposeTable:
                    return this.notAskAgain[2] == '1';
                case TypeNotAskAgain.ExposeHidden:
                    return this.notAskAgain[3] == '1';
                case TypeNotAskAgain.PublishGuide:
                    return this.notAskAgain[4] == '1';
                case TypeNotAskAgain.ExposeHiddenSnapshot:
                    return this.notAskAgain[5] == '1';
                default:
                    return false;
            }
        }

        /// <summary>
        /// Right-pads with '0' up to six characters, so '10' becomes '100000'. A string of six or
        /// more characters comes back unchanged, and null throws on Length.
        /// </summary>
        public static string CompleteNotAskAgain(string partial)
        {
            for (Int32 i = partial.Length; i < 6; i++)
            {
                partial += "0";
            }
            return partial;
        }

        /// <summary>
        /// Reads server-wide features by name into the shared Configurator.config and saves it.
        /// Each of the seven settings is written on every call. A missing feature, or a null list,
        /// resets that setting to its default, so passing a partial list resets the settings it
        /// leaves out.
        /// </summary>
        public static void SetGlobalFeature(List<Feature> features)
        {
            string addressbook = null, authType = null, publicRegistration = null, tspaceLink = null, supportMail = null, history = null, unauthentication = null;
            if (features != null)
            {
                foreach (Feature f in features)
                {
                    // Names are matched exactly and case-sensitively, and unknown names are
                    // ignored. When a name repeats, its last value is kept. MARKETPLACE_LINK and
                    // TSPACE_LINK both feed tspaceLink, so whichever comes later in the list wins.
                    switch (f.name)
                    {
                        case "ADDRESSBOOK_TYPE": addressbook = f.value; break;
                        case "AUTHENTICATION_TYPE": authType = f.value; break;
                        case "PUBLIC_REGISTRATION": publicRegistration = f.value; break;
                        case "MARKETPLACE_LINK": tspaceLink = f.value; break;
                        case "TSPACE_LINK": tspaceLink = f.value; break;
                        // Only this value is lowercased, and a null value under this name throws
                        // NullReferenceException.
                        case "SUPPORT_MAIL": supportMail = f.value.ToLower(); break;
                        case "ENABLE_HISTORY": history = f.value; break;
                        case "ENABLE_UNAUTHENTICATION": unauthentication = f.value; break;
                    }
                }
            }
            if (addressbook != null)
            {
                Configurator.config.addressbookType = addressbook;
            }
            else
            {
                Configurator.config.addressbookType = "LOCAL";
            }

            if (authType != null)
            {
                Configurator.config.authenticationType = authType;
            }
            else
            {
                Configurator.config.authenticationType = "LOCAL";
            }

            if (publicRegistration != null)
            {
                // Convert.ToBoolean accepts 'true' or 'false' in any case, with surrounding
                // spaces. Any other text throws FormatException and stops the method before the
                // save.
                Configurator.config.publicRegistration = Convert.ToBoolean(publicRegistration);
            }
            else
            {
                Configurator.config.publicRegistration = false;
            }

            if (tspaceLink != null)
            {
                Configurator.config.tspaceLink = Convert.ToBoolean(tspaceLink);
            }
            else
            {
                Configurator.config.tspaceLink = false;
            }

            if (supportMail != null)
            {
                Configurator.config.supportMail = supportMail;
            }
            else
            {
                // Without a SUPPORT_MAIL feature, the address falls back to a fixed default.
                Configurator.config.supportMail = "support@sheethelp.example";
            }

            if (history != null)
            {
                // ENABLE_HISTORY drives versioningEnabled, the same switch the constructors take
                // as a parameter.
                Configurator.config.versioningEnabled = Convert.ToBoolean(history);
            }
            else
            {
                Configurator.config.versioningEnabled = false;
            }

            if (unauthentication != null)
            {
                Configurator.config.enableUnauthentication = Convert.ToBoolean(unauthentication);
            }
            else
            {
                Configurator.config.enableUnauthentication = false;
            }
          
            // Saving comes after all seven assignments. A parse failure above therefore leaves
            // earlier fields changed in memory but not saved.
            Configurator.Save(Configurator.config);
        }

        /// <summary>
        /// Per-user counterpart of SetGlobalFeature, with the same reset-to-default on missing
        /// features and the same save at the end. Boolean switches here need an exact match with
        /// 'true' or 'True', so 'TRUE' or ' true' give false instead of throwing.
        /// </summary>
        public static void SetUserFeature(List<Feature> features)
        {
            string automatic = null, services = null, logging = null, addressbook = null, sync_addin = null, history_size = null, stock_values = null, tspace = null, publisher = null, global_user = null, overlay = null, syncAddin = null, simplifiedRibbon = null;
            if (features != null)
            {
                foreach (Feature f in features)
                {
                    switch (f.name)
                    {
                        case "services": services = f.value; break;
                        case "automatic": automatic = f.value; break;
                        case "ALLOW_ADDIN_LOGGING": logging = f.value; break;
                        case "addressbook": addressbook = f.value; break;
                        // 'sync' sets useSync, while the separate 'syncAddin' name below sets
                        // syncAddin.
                        case "sync": sync_addin = f.value; break;
                        case "history_size": history_size = f.value; break;
                        case "stock_values": stock_values = f.value; break;
                        // 'market' and 'tspace' both fill the tspace variable, and the later entry
                        // in the list wins.
                        case "market": tspace = f.value; break;
                        case "tspace": tspace = f.value; break;
                        case "publisher": publisher = f.value; break;
                        case "global_user": global_user = f.value; break;
                        case "overlay": overlay = f.value; break;
                        case "syncAddin": syncAddin = f.value; break;
                        case "simplifiedRibbon": simplifiedRibbon = f.value; break;
                    }
                }
            }




            if (automatic == "true" || automatic == "True")
            {
                Configurator.config.useAutomatic = true;
            }
            else
            {
                Configurator.config.useAutomatic = false;
            }

            if (services == "true" || services == "True")
            {
                Configurator.config.useServices = true;
            }
            else
            {
                Configurator.config.useServices = false;
            }


            if (addressbook == "true" || addressbook == "True")
            {
                Configurator.config.addressbook = true;
            }
            else
            {
                Configurator.config.addressbook = false;
            }

            if (sync_addin == "true" || sync_addin == "True")
            {
                Configurator.config.useSync = true;
            }
            else
            {
                Configurator.config.useSync = false;
            }

            // int.Parse turns '10' into 10 but throws FormatException or OverflowException on
            // other text, before the save. A missing feature restores 5.
            if (history_size != null)
            {
                Configurator.config.history_size = int.Parse(history_size);
            }
            else
            {
                Configurator.config.history_size = 5;
            }


            if (stock_values == "true" || stock_values == "True")
            {
                Configurator.config.useStock = true;
            }
            else
            {
                Configurator.config.useStock = false;
            }

            if (tspace == "true" || tspace == "True")
            {
                Configurator.config.tspace = true;
            }
            else
            {
                Configurator.config.tspace = false;
            }

            if (publisher == "true" || publisher == "True")
            {
                Configurator.config.publisher = true;
            }
            else
            {
                Configurator.config.publisher = false;
            }

            if (global_user == "true" || global_user == "True")
            {
                Configurator.config.globalUser = true;
            }
            else
            {
                Configurator.config.globalUser = false;
            }

            if (overlay == "true" || overlay == "True")
            {
                Configurator.config.overlay = true;
            }
            else
            {
                Configurator.config.overlay = false;
            }

            if (syncAddin == "true" || syncAddin == "True")
            {
                Configurator.config.syncAddin = true;
            }
            else
            {
                Configurator.config.syncAddin = false;
            }

            if (simplifiedRibbon == "true" || simplifiedRibbon == "True")
            {
                Configurator.config.simplifiedRibbon = true;
            }
            else
            {
                Configurator.config.simplifiedRibbon = false;
            }


            // Saves the shared config once every switch above has been assigned.
            Configurator.Save(Configurator.config);
        }


    }

}
