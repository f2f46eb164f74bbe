/*
 * Holds one user's server, credential, proxy, culture and feature-toggle settings, plus a
 * collection of such profiles with one marked active. Both types have a parameterless constructor
 * and a Json.NET constructor, so the same classes serve for building settings in code and for
 * reading them back from JSON. Callers resolve the current profile by matching the active id
 * against each profile's ProfileId.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BELLERO.Upgrade
{
    /// <summary>
    /// Plain settings record with no validation; apart from Alias, every value is stored exactly as
    /// received.
    /// </summary>
    public class UserProfile
    {
        public string Alias
        {
            get; set;
        }
        public string ProfileId
        {
            get; set;
        }
        public string ServerUrl
        {
            get; set;
        }
        public string UserEmail
        {
            get; set;
        }
        public string PasswordEncrypted
        {
            get; set;
        }
        public string userId
        {
            get; set;
        }
        public bool useProxy
        {
            get; set;
        }
        public string proxy
        {
            get; set;
        }
        public int port
        {
            get; set;
        }
        public bool useCredentials
        {
            get; set;
        }
        public string proxy_user_name
        {
            get; set;
        }
        public string proxy_password
        {
            get; set;
        }
        public string proxy_domain
        {
            get; set;
        }
        public Culture culture
        {
            get; set;
        }
        public string notAskAgain
        {
            get; set;
        }
        public bool firstRun
        {
            get; set;
        }
        public bool formEnabled
        {
            get; set;
        }
        public bool sharingEnabled
        {
            get; set;
        }
        public bool fullRibbonEnabled
        {
            get; set;
        }
        public bool autoVersioningEnabled
        {
            get; set;
        }
        public int versionLimits
        {
            get; set;
        }
        public bool autoHighlightsEnabled
        {
            get; set;
        }
        public bool activation
        {
            get; set;
        }
        public UserProfile()
        {

        }

        /// <summary>
        /// Json.NET passes JSON values into this constructor by matching them to the parameter
        /// names, and properties missing from the JSON arrive as null, false or 0.
        /// </summary>
        [JsonConstructor]
        public UserProfile(string alias, string profileId, string serverUrl, string userEmail, string passwordEncrypted, string userId, bool useProxy, string proxy, int port, bool useCredentials, string proxy_user_name, string proxy_password, string proxy_domain, Culture culture, string notAskAgain, bool firstRun, bool formEnabled, bool sharingEnabled, bool fullRibbonEnabled, bool autoVersioningEnabled, int versionLimits, bool autoHighlightsEnabled, bool activation)
        {
            Alias = alias;
            // An empty or missing alias falls back to the part of the email before the first '@',
            // so "jane@host" becomes "jane". An email with no '@' is used whole, and a null email
            // throws here.
            if (Alias == null || Alias == "")
            {
                Alias = userEmail.Split('@')[0];  // set alias from email
            }
            ProfileId = profileId;
            ServerUrl = serverUrl;
            UserEmail = userEmail;
            PasswordEncrypted = passwordEncrypted;
            this.userId = userId;
            this.useProxy = useProxy;
            this.proxy = proxy;
            this.port = port;
            this.useCredentials = useCredentials;
            this.proxy_user_name = proxy_user_name;
            this.proxy_password = proxy_password;
            this.proxy_domain = proxy_domain;
            this.culture = culture;
            this.notAskAgain = notAskAgain;
            this.firstRun = firstRun;
            this.formEnabled = formEnabled;
            this.sharingEnabled = sharingEnabled;
            this.fullRibbonEnabled = fullRibbonEnabled;
            this.autoVersioningEnabled = autoVersioningEnabled;
            this.versionLimits = versionLimits;
            this.autoHighlightsEnabled = autoHighlightsEnabled;
            this.activation = activation;
            
        }
    }

    /// <summary>
    /// Collection of profiles in which ActiveProfileId selects the one in use.
    /// </summary>
    class ConfigUserProfiles
    {
        public string ActiveProfileId;
        public List<UserProfile> UserProfiles;

        /// <summary>
        /// Starts with no active profile and an empty list, so GetActiveProfile returns null until
        /// both are set.
        /// </summary>
        public ConfigUserProfiles()
        {
            ActiveProfileId = null;
            UserProfiles = new List<UserProfile>();
        }

        [JsonConstructor]
        public ConfigUserProfiles(string activeProfileId, List<UserProfile> userProfiles)
        {
            ActiveProfileId = activeProfileId;
            // A null or absent list in the JSON is replaced by an empty one, so callers can
            // enumerate UserProfiles without a null check.
            if (userProfiles == null) UserProfiles = new List<UserProfile>();
            else UserProfiles = userProfiles;
        }

        public UserProfile GetActiveProfile()
        {
            // Returns the first profile whose ProfileId equals ActiveProfileId by ordinal string
            // comparison, or null if none matches. Duplicate ids resolve to the earliest in the
            // list, and a null active id matches a profile whose id is also null.
            return UserProfiles?.Find(p => p.ProfileId == ActiveProfileId);
        }    
    }
}
