/*
 * Carries the version exchange with the server. The one-argument constructor builds a request with
 * only actualVersion set, and Json.NET rebuilds replies through the four-argument constructor.
 */
using Newtonsoft.Json;
using System;

namespace BELLERO.Upgrade
{
    public class Version
    {
        public Version(string actualVersion)
        {
            this.actualVersion = actualVersion;
        }

        [JsonConstructor]
        public Version(string actualVersion, string requiredVersion, string upgradeFile, int status)
        {
            this.actualVersion = actualVersion;
            this.requiredVersion = requiredVersion;
            this.upgradeFile = upgradeFile;
            this.status = status;
        }

        public string actualVersion;
        public string requiredVersion;
        public string upgradeFile;

        /// <summary>
        /// The main loop treats 1 as an upgrade offer.
        /// </summary>
        public int status;
    }
}
