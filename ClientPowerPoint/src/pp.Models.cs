/*
 * Defines plain data holders that are exchanged as JSON. PullResponse and each event class have a
 * JsonConstructor, so Json.NET builds them by passing JSON values to constructor parameters with
 * matching names. The view events carry a view id and a view server, and UpdateEvent also carries
 * an encrypted flag. FormEvent pairs two PushRequest payloads. SelectMetadata describes a selected
 * object by names, keys, type and range. Models has no fields.
 */
using BELLERO.Client.Common;

namespace ClientPowerPoint
{
  
    class Models
    {
        public Models()
        {
     
        }
    }

    public class SelectMetadata
    {
        public string parentName;
        public string name;
        public string description;
        public string localKey;
        public string localId;
        public ObjType type;
        public string range;
        public bool isFullSheet;
        public bool isFullSheetChart;
       
    }
    public class PullResponse
            
    {
        public string id;
        public string viewServer;
        public string fileName;
        /// <summary>
        /// Json.NET passes null here when the key is absent from the JSON.
        /// </summary>
        public System.Collections.Generic.List<string> optionalFileName;
        /// <summary>
        /// A missing seqNum key becomes 0.
        /// </summary>
        public long seqNum;
        public SharingObj sharingObj;

        /// <summary>
        /// Json.NET matches JSON keys to these parameter names without regard to case. Keys with no
        /// matching parameter are then set on public fields of the same name.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public PullResponse(string id, string viewServer, string fileName, System.Collections.Generic.List<string> optionalFileName, long seqNum, SharingObj sharingObj)
        {
            this.id = id;
            this.viewServer = viewServer;
            this.fileName = fileName;
            this.optionalFileName = optionalFileName;
            this.seqNum = seqNum;
            this.sharingObj = sharingObj;
        }

        public static PullResponse Deserialize(string serialized)
        {
            // Returns null when the input is the JSON literal null. Malformed JSON throws instead
            // of returning null.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<PullResponse>(serialized);
        }
    }


    public class ImportEvent

    {
        public string viewId;
        public string viewServer;

        [Newtonsoft.Json.JsonConstructor]
        public ImportEvent(string viewId, string viewServer)
        {
            this.viewId = viewId;
            this.viewServer = viewServer;
        }

        /// <summary>
        /// These Java-style accessors only read and write the public fields, which stay directly
        /// reachable too.
        /// </summary>
        public string getViewId() { return viewId; }

        public void setViewId(string viewId)
        {
            this.viewId = viewId;
        }
        public string getViewServer() { return viewServer; }

        public void setViewServer(string viewServer)
        {
            this.viewServer = viewServer;
        }
    }

    public class FormEvent

    {
        public PushRequest view;
        public PushRequest form;

        [Newtonsoft.Json.JsonConstructor]
        public FormEvent(PushRequest view, PushRequest form)
        {
            this.view = view;
            this.form = form;
        }
    }
    public class UpdateEvent

    {
        public string viewId;
        public string viewServer;
        /// <summary>
        /// A missing encrypted key is passed in as false.
        /// </summary>
        public bool encrypted;

        [Newtonsoft.Json.JsonConstructor]
        public UpdateEvent(string viewId, string viewServer, bool encrypted)
        {
            this.viewId = viewId;
            this.viewServer = viewServer;
            this.encrypted = encrypted;
        }

        public string getViewId() { return viewId; }

        public void setViewId(string viewId)
        {
            this.viewId = viewId;
        }
        public string getViewServer() { return viewServer; }

        public void setViewServer(string viewServer)
        {
            this.viewServer = viewServer;
        }
    }

    public class RefreshEvent

    {
        public string viewId;
        public string viewServer;

        [Newtonsoft.Json.JsonConstructor]
        public RefreshEvent(string viewId, string viewServer)
        {
            this.viewId = viewId;
            this.viewServer = viewServer;
        }

        /// <summary>
        /// Same accessor pattern as ImportEvent and UpdateEvent; the fields can also be set
        /// directly.
        /// </summary>
        public string getViewId() { return viewId; }

        public void setViewId(string viewId)
        {
            this.viewId = viewId;
        }
        public string getViewServer() { return viewServer; }

        public void setViewServer(string viewServer)
        {
            this.viewServer = viewServer;
        }
    }
}
