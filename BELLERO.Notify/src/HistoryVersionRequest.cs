/*
 * Request body for /history/getViewVersion, holding the view, the wanted version and a starting
 * version; the JsonConstructor attribute makes Json.NET build it through this constructor.
 */
using Newtonsoft.Json;
using BELLERO.Client.Common;

namespace BELLERO.Notify
{ 
    public class HistoryVersionRequest
    {
        public ViewObj viewObj;
        public long requiredVersion;
        public long fromVersion;

        [Newtonsoft.Json.JsonConstructor]
        public HistoryVersionRequest(ViewObj viewObj, long requiredVersion, long fromVersion)
        {
            this.viewObj = viewObj;
            this.requiredVersion = requiredVersion;
            this.fromVersion = fromVersion;
        }
    }
}
