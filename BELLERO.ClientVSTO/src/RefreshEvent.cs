/*
 * Holds a view id and its server, built by Json.NET through the marked constructor. The get and
 * set methods only read or replace the two public fields, so direct field access does the same.
 */
using Newtonsoft.Json;

namespace BELLERO.ClientVSTO
{
    public class RefreshEvent
    {
        public string viewId;
        public string viewServer;

        [JsonConstructor]
        public RefreshEvent(string viewId, string viewServer)
        {
            this.viewId = viewId;
            this.viewServer = viewServer;
        }

        public string getViewId()
        {
            return this.viewId;
        }

        public void setViewId(string viewId)
        {
            this.viewId = viewId;
        }

        public string getViewServer()
        {
            return this.viewServer;
        }

        public void setViewServer(string viewServer)
        {
            this.viewServer = viewServer;
        }
    }
}
