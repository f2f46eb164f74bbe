/*
 * Describes a pending version by local id, id, view server, VersionInfo and request id, each
 * stored as given; Json.NET rebuilds it through the marked constructor.
 */
namespace BELLERO.Client.Common
{
    public class PendingVersion
    {
        public string localId;
        public string id;
        public string viewServer;
        public VersionInfo versionInfo;
        public string requestId;
        [Newtonsoft.Json.JsonConstructor()]
        public PendingVersion(string localId, string id, string viewServer, VersionInfo versionInfo, string requestId)
        {
            this.localId = localId;
            this.id = id;
            this.viewServer = viewServer;
            this.versionInfo = versionInfo;
            this.requestId = requestId;
        }
    }
}
