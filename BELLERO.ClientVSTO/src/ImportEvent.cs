/*
 * Names one view by id and server. Json.NET fills it through the marked constructor, and the
 * getters and setters only read or overwrite the two public fields.
 */
using Newtonsoft.Json;

namespace BELLERO.ClientVSTO
{
    public class ImportEvent
    {
        public string viewId;
        public string viewServer;

        [JsonConstructor]
        public ImportEvent(string viewId, string viewServer)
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
