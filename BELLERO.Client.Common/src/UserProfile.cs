/*
 * Holds one server account's saved settings: address, credentials, proxy details, culture, feature
 * toggles and a string of per-prompt flags. The JSON constructor, marked for Newtonsoft.Json,
 * rebuilds a profile when it is deserialized, filling a missing alias from the email and padding
 * the prompt string. The three-argument constructor sets up a first-use profile, and the
 * parameterless one leaves every property at its default. The prompt flags are read and written
 * only through GetNotAskAgain and SetNotAskAgain, keyed by TypeNotAskAgain, whose member order
 * fixes each flag's character position. CompleteNotAskAgain pads a short string with '0' so those
 * position lookups have six characters to work on.
 */
using System;
using System.Windows.Forms;

namespace BELLERO.Client.Common
{
    /// <summary>
    /// Saved connection, proxy and prompt settings for one server account.
    /// </summary>
    public class UserProfile
    {
        public string Alias { get; set; }
        public string ProfileId { get; set; }
        public string ServerUrl { get; set; }
        public string UserEmail { get; set; }
        /// <summary>
        /// The three-argument constructor stores its password argument here unchanged.
        /// </summary>
        public string PasswordEncrypted { get; set; }
        public string userId { get; set; }
        public bool useProxy { get; set; }
        public string proxy { get; set; }
        public int port { get; set; }
        public bool useCredentials { get; set; }
        public string proxy_user_name { get; set; }
        public string proxy_password { get; set; }
        public string proxy_domain { get; set; }
        public Culture culture { get; set; }
        /// <summary>
        /// One '0' or '1' per prompt, in TypeNotAskAgain order without All: position 0 Welcome
        /// through 5 ExposeHiddenSnapshot.
        /// </summary>
        public string notAskAgain { get; set; }
        public bool firstRun { get; set; }
        public bool formEnabled { get; set; }
        public bool sharingEnabled { get; set; }
        public bool fullRibbonEnabled { get; set; }
        public bool showTspaceButtons { get; set; }
        public bool autoVersioningEnabled { get; set; }
        public Int32 versionLimits { get; set; }
        public Boolean autoHighlightsEnabled { get; set; }
        public bool activation { get; set; }

        /// <summary>
        /// Leaves notAskAgain null, so GetNotAskAgain returns false for every flag, and setting a
        /// single flag throws until All is set or the string is assigned.
        /// </summary>
        public UserProfile()
        {
        }

        /// <summary>
        /// Newtonsoft.Json calls this overload when deserializing and matches JSON property names
        /// to these parameter names.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor()]
        public UserProfile(String alias, String profileId, String serverUrl, String userEmail, String passwordEncrypted, String userId, bool useProxy, String proxy, int port,
                           bool useCredentials, String proxy_user_name, String proxy_password, String proxy_domain, Culture culture, string notAskAgain, bool firstRun, bool formEnabled,
                           bool sharingEnabled, bool fullRibbonEnabled, bool autoVersioningEnabled, int versionLimits, bool autoHighlightsEnabled, bool activation)
        {
            Alias = alias;
            if (Alias == null || Alias == "")
                Alias = userEmail.Split('@')[0];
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
            // A missing prompt string becomes "000000", so every prompt is asked.
            this.notAskAgain = CompleteNotAskAgain(notAskAgain != null ? notAskAgain : "0");
            this.firstRun = firstRun;
            this.formEnabled = formEnabled;
            this.sharingEnabled = sharingEnabled;
            this.fullRibbonEnabled = fullRibbonEnabled;
            this.autoVersioningEnabled = autoVersioningEnabled;
            this.versionLimits = versionLimits;
            this.autoHighlightsEnabled = autoHighlightsEnabled;
            this.activation = activation;
        }

        /// <summary>
        /// Sets up a profile for first use: default culture, all prompts enabled, full ribbon and
        /// the first-run flag on.
        /// </summary>
        public UserProfile(String user_name, String password, String baseURI)
        {
            this.UserEmail = user_name;
            this.PasswordEncrypted = password;
            this.ServerUrl = baseURI;
            this.culture = new Culture(null);
            this.notAskAgain = CompleteNotAskAgain("0");
            this.fullRibbonEnabled = true;
            this.firstRun = true;
        }

        /// <summary>
        /// Set the boolean value relative to [typeNotAskAgain]
        /// </summary>
        /// <param name="typeNotAskAgain">Filter</param>
        /// <param name="value">New value</param>
        public void SetNotAskAgain(TypeNotAskAgain typeNotAskAgain, Boolean value)
        {
            // Each case replaces one character by removing it and inserting the new digit.
            // Convert.ToInt32 turns true into 1, so for "000000", Opendata with true gives
            // "010000".
            switch (typeNotAskAgain)
            {
                case TypeNotAskAgain.Welcome:
                    // Remove throws if the string is shorter than the position plus one, and
                    // unlike GetNotAskAgain nothing here catches it.
                    notAskAgain = notAskAgain.Remove(0, 1).Insert(0, Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.Opendata:
                    notAskAgain = notAskAgain.Remove(1, 1).Insert(1, Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.ExposeTable:
                    notAskAgain = notAskAgain.Remove(2, 1).Insert(2, Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.ExposeHidden:
                    notAskAgain = notAskAgain.Remove(3, 1).Insert(3, Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.PublishGuide:
                    notAskAgain = notAskAgain.Remove(4, 1).Insert(4, Convert.ToInt32(value).ToString());
                    break;
                case TypeNotAskAgain.ExposeHiddenSnapshot:
                    notAskAgain = notAskAgain.Remove(5, 1).Insert(5, Convert.ToInt32(value).ToString());
                    break;
                // All rewrites the whole string, e.g. true gives "111111", which also repairs a
                // short string.
                case TypeNotAskAgain.All:
                    notAskAgain = "";
                    for (var i = 0; i < 6; i++)
                        notAskAgain += Convert.ToInt32(value).ToString();
                    break;
                // Values outside the enum, such as a cast integer, leave the string unchanged.
                default:
                    break;
            }
        }

        /// <summary>
        /// Get the boolean value relative to [typeNotAskAgain]
        /// </summary>
        /// <param name="typeNotAskAgain">Filter</param>
        /// <returns></returns>
        public Boolean GetNotAskAgain(TypeNotAskAgain typeNotAskAgain)
        {
            // An index past the end of a short string, or a null string, throws; the catch turns
            // either case into false.
            try
            {
                switch (typeNotAskAgain)
                {
                    case TypeNotAskAgain.Welcome:
                        return notAskAgain[0] == '1';
                    case TypeNotAskAgain.Opendata:
                        return notAskAgain[1] == '1';
                    case TypeNotAskAgain.ExposeTable:
                        return notAskAgain[2] == '1';
                    case TypeNotAskAgain.ExposeHidden:
                        return notAskAgain[3] == '1';
                    case TypeNotAskAgain.PublishGuide:
                        return notAskAgain[4] == '1';
                    case TypeNotAskAgain.ExposeHiddenSnapshot:
                        return notAskAgain[5] == '1';
                    // All has no position of its own, so asking for it returns false rather than
                    // combining the six flags.
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a correct notAskAgain starting from a partial one.
        /// </summary>
        /// <param name="partial"></param>
        /// <returns></returns>
        public static string CompleteNotAskAgain(string partial)
        {
            // Appends '0' until the length is six, e.g. "01" becomes "010000" and "" becomes
            // "000000". A string of six or more characters comes back unchanged, and a null
            // argument throws, which is why the JSON constructor substitutes "0" first.
            for (Int32 i = partial.Length; i < 6; i++)
                partial += "0";
            return partial;
        }

        /// <summary>
        /// Apart from All, the order here gives each flag's position in notAskAgain, so new members
        /// belong at the end.
        /// </summary>
        public enum TypeNotAskAgain
        {
            /// <summary>
            /// All is 0, so each other flag's position is its value minus one: Welcome is 1 and
            /// reads index 0, and ExposeHiddenSnapshot is 6 and reads index 5.
            /// </summary>
            All,
            Welcome,
            Opendata,
            ExposeTable,
            ExposeHidden,
            PublishGuide,
            ExposeHiddenSnapshot,
            // The Excel add-in's names (publishing a range, a snapshot, with hidden cells)
            OUTOBJECT_CHANGEHIDDENCELLS = ExposeHidden,
            SNAPSHOT_CHANGEHIDDENCELLS = ExposeHiddenSnapshot
        }
    }
}
