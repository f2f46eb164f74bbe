/*
 * Keeps the settings and the saved accounts in memory and in one JSON file shared between
 * processes. Load reads that file twice, once as Config and once as ConfigUserProfiles, and then
 * rebuilds the feature snapshot. Save folds the Config into the account for its server and user,
 * makes that account the active one and writes everything back. Every read and write of the file
 * holds one named mutex, so processes that open it by the same name take turns. Culture values
 * pass through a private converter in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BELLERO.Client.Common
{
    /// <summary>
    /// Holds the current settings and the saved accounts, and keeps them in the settings file
    /// (Common.configfile_path). The file is one JSON object: the fields of Config, read by the
    /// upgrader as well, plus ActiveProfileId and UserProfiles of ConfigUserProfiles.
    /// </summary>
    public static class Configurator
    {
        public delegate void MenuInvalidateDelegateType();
        public static MenuInvalidateDelegateType menuInvalidateDelegate;

        public const bool defaulUntrustedCert = false;
        public const bool httpProtocol = true;
        public static readonly string defaultServerAddress = "www.viewhost.example";
        public static readonly string createUserAddress = "https://" + defaultServerAddress + "/registration";
        public static readonly string serverInstance = "WWW";
        public static readonly CommonUtil.ClientInstance clientType = CommonUtil.ClientInstance.WWW;
        public static readonly IEnumerable<Culture> cultures = new List<Culture> { new Culture(null), new Culture("en-US") };

        /// <summary>
        /// A named auto-reset event that starts unsignaled, so each Set releases a single waiter
        /// and then resets.
        /// </summary>
        public static readonly EventWaitHandle configSignal = new EventWaitHandle(false, EventResetMode.AutoReset, Common.configSignalName);
        /// <summary>
        /// Created without ownership; Load and Write each wait on it so that their file access
        /// never overlaps.
        /// </summary>
        private static readonly Mutex configMutex = new Mutex(false, Common.configMutexName);

        /// <summary>
        /// Reading and writing share these settings, so a Culture goes out as its name and comes
        /// back from it.
        /// </summary>
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings { Converters = { new CultureConverter() } };

        /// <summary>
        /// Init, Save and ResetConfig replace this whole object rather than changing its fields.
        /// </summary>
        public static Config config { get; set; }
        /// <summary>
        /// Load replaces this object only when the file exists and parses; Save and ResetConfig
        /// change it in place.
        /// </summary>
        public static ConfigUserProfiles userProfiles = new ConfigUserProfiles();
        public static UserFeature userFeature = new UserFeature();

        public static UserProfile ActiveUserProfile
        {
            get { return userProfiles.GetActiveProfile(); }
        }

        /// <summary>
        /// Loads the settings at an add-in's start.
        /// </summary>
        public static void Init()
        {
            config = Load();
        }

        /// <summary>
        /// Reads the settings file; a missing or unreadable file gives an empty first-run Config.
        /// </summary>
        public static Config Load()
        {
            configMutex.WaitOne();
            try
            {
                // When the file is missing, userProfiles and userFeature keep whatever values they
                // already had.
                if (!File.Exists(Common.configfile_path))
                    return new Config();
                string json = File.ReadAllText(Common.configfile_path);
                // The same text feeds both types, and each type takes only its own properties; a
                // JSON null falls back to an empty object.
                Config loaded = JsonConvert.DeserializeObject<Config>(json, settings) ?? new Config();
                userProfiles = JsonConvert.DeserializeObject<ConfigUserProfiles>(json, settings) ?? new ConfigUserProfiles();
                UpdateUserFeature(loaded);
                return loaded;
            }
            catch (Exception)
            {
                return new Config();
            }
            finally
            {
                // The mutex is released on every path, including the early return for a missing
                // file.
                configMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Makes c the current settings, records it in the account of its server and user (which
        /// becomes the active one) and writes the file.
        /// </summary>
        public static void Save(Config c)
        {
            config = c;
            // Without a server URI and a user name, no account is touched; the features and the
            // file are still updated.
            if (c.baseURI != null && !string.IsNullOrEmpty(c.user_name))
            {
                UserProfile profile = userProfiles.UserProfiles.Find(p => p.ServerUrl == c.baseURI.ToString() && p.UserEmail == c.user_name);
                if (profile == null)
                {
                    profile = new UserProfile(c.user_name, c.password, c.baseURI.ToString());
                    profile.ProfileId = Guid.NewGuid().ToString();
                    profile.Alias = c.user_name.Split('@')[0];
                    userProfiles.UserProfiles.Add(profile);
                }
                // A new account and an existing one both receive every field below, so each save
                // overwrites the stored values.
                profile.PasswordEncrypted = c.password;
                profile.userId = c.id;
                profile.useProxy = c.useProxy;
                profile.proxy = c.proxy;
                profile.port = c.port;
                profile.useCredentials = c.useCredentials;
                profile.proxy_user_name = c.proxy_user_name;
                profile.proxy_password = c.proxy_password;
                profile.proxy_domain = c.proxy_domain;
                profile.culture = c.culture;
                // A missing notAskAgain counts as "0" before it is completed.
                profile.notAskAgain = UserProfile.CompleteNotAskAgain(c.notAskAgain ?? "0");
                profile.firstRun = c.firstRun;
                profile.formEnabled = c.formEnabled;
                profile.sharingEnabled = c.sharingEnabled;
                profile.fullRibbonEnabled = c.fullRibbonEnabled;
                profile.showTspaceButtons = c.showTspaceButtons;
                profile.autoVersioningEnabled = c.autoVersioningEnabled;
                profile.versionLimits = c.versionLimits;
                profile.autoHighlightsEnabled = c.autoHighlightsEnabled;
                profile.activation = c.activation;
                userProfiles.ActiveProfileId = profile.ProfileId;
            }
            UpdateUserFeature(c);
            Write(c);
        }

        /// <summary>
        /// Writes the active account, changed in place by its callers, back to the file.
        /// </summary>
        public static void UpdateActiveUserProfile()
        {
            // When config is null, an empty Config is written together with the current accounts.
            Write(config ?? new Config());
        }

        /// <summary>
        /// True when the active account has a user id from a successful login.
        /// </summary>
        public static bool isAuthenticated()
        {
            UserProfile profile = ActiveUserProfile;
            // An account without a user id, or no active account at all, counts as logged out.
            return profile != null && !string.IsNullOrEmpty(profile.userId);
        }

        /// <summary>
        /// Logs out: forgets the active account and starts again from an empty configuration.
        /// </summary>
        public static void ResetConfig()
        {
            userProfiles.ActiveProfileId = null;
            // Accounts are matched against the Config that is about to be dropped; with no config
            // or no baseURI, nothing is removed.
            userProfiles.UserProfiles.RemoveAll(p => config != null && config.baseURI != null && p.ServerUrl == config.baseURI.ToString() && p.UserEmail == config.user_name);
            config = new Config();
            Write(config);
        }

        public static bool IsValidEmail(string email)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(email) && new System.Net.Mail.MailAddress(email).Address == email.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static void UpdateUserFeature(Config c)
        {
            // A new instance is built on each call, so code still holding the old instance keeps
            // its old values.
            userFeature = new UserFeature
            {
                authenticationType = c.authenticationType,
                addressbookType = c.addressbookType,
                publicRegistration = c.publicRegistration,
                enableUnauthentication = c.enableUnauthentication,
                supportMail = c.supportMail,
                tspaceLink = c.tspaceLink,
                versioningEnabled = c.versioningEnabled,
                useAutomatic = c.useAutomatic,
                useSync = c.useSync,
                useStock = c.useStock,
                history_size = c.history_size,
                simplifiedRibbon = c.simplifiedRibbon,
                tspace = c.tspace,
                publisher = c.publisher,
                syncAddin = c.syncAddin,
                globalUser = c.globalUser,
                useServices = c.useServices,
                addressbook = c.addressbook,
                overlay = c.overlay
            };
        }

        private static void Write(Config c)
        {
            configMutex.WaitOne();
            try
            {
                JsonSerializer serializer = JsonSerializer.Create(settings);
                JObject file = JObject.FromObject(c, serializer);
                // The account properties are merged into the same top-level object, so one file
                // carries both shapes that Load reads.
                file.Merge(JObject.FromObject(userProfiles, serializer));
                // The folder is created first, because WriteAllText does not create missing
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(Common.configfile_path));
                File.WriteAllText(Common.configfile_path, file.ToString());
            }
            finally
            {
                configMutex.ReleaseMutex();
            }
        }
    
        /// <summary>
        /// A culture is kept in the file as its name ("" for the system language).
        /// </summary>
        private class CultureConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(Culture);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // A null or non-string token yields new Culture(null).
                return new Culture(reader.Value as string);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(((Culture)value).GetName());
            }
        }
    }
}
