/*
 * Holds a view id, its server and an encrypted flag, filled by Json.NET through the marked
 * constructor. The accessor methods cover only the id and the server; the flag is read through its
 * public field.
 */
using Newtonsoft.Json;

namespace BELLERO.ClientVSTO
{
    public class UpdateEvent
    {
        public string viewId;
        public string viewServer;
        public bool encrypted;

        [JsonConstructor]
        public UpdateEvent(string viewId, string viewServer, bool encrypted)
        {
            this.viewId = viewId;
            this.viewServer = viewServer;
            this.encrypted = encrypted;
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
