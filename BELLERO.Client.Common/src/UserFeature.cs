/*
 * Settings and feature switches for a user, with public setters so a serializer can fill them;
 * unset flags stay false, history_size stays 0 and strings stay null.
 */
using System;

namespace BELLERO.Client.Common
{
    public class UserFeature
    {
        /// <summary>
        /// The type strings are not checked against any list of values here.
        /// </summary>
        public String authenticationType { get; set; }
        public String addressbookType { get; set; }
        public bool publicRegistration { get; set; }
        public bool enableUnauthentication { get; set; }
        public string supportMail { get; set; }
        public bool tspaceLink { get; set; }
        public bool versioningEnabled { get; set; }
        /// <summary>
        /// serverVersion is kept as text; this class neither parses nor compares it.
        /// </summary>
        public string serverVersion { get; set; }
        public string lockServer { get; set; }
        public bool useAutomatic { get; set; }
        public bool useSync { get; set; }
        public bool useStock { get; set; }
        public int history_size { get; set; }
        public bool simplifiedRibbon { get; set; }
        public bool tspace { get; set; }
        public bool publisher { get; set; }
        public bool syncAddin { get; set; }
        public bool globalUser { get; set; }
        public bool useServices { get; set; }
        public bool addressbook { get; set; }
        public bool overlay { get; set; }
    }
}
