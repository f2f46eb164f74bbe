/*
 * Defines the request envelopes a client sends: a base type carrying only an SSSGetType code, and
 * subclasses that add a payload. Most subclasses carry their payload as a JSON string in body, so
 * the envelope and its content are serialized separately. Pull requests embed a PullRequest
 * object, and subscribe lists nest ClientSubscribeRequest items. Each subclass constructor passes
 * the type to the base and stores its own arguments unchanged.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BELLERO.Client.Common
{

    public class ClientRequest
    {
        public SSSGetType type { get;  set; }

        public ClientRequest(SSSGetType type)
        {
            this.type = type;
        }

        /// <summary>
        /// Newtonsoft.Json uses this overload when reading a request back: the type arrives as its
        /// numeric enum value and is cast to SSSGetType, so a number with no named member is kept
        /// as it is rather than rejected.
        /// </summary>
        [JsonConstructor]
        public ClientRequest(int type)
        {
            this.type = (SSSGetType)type;
        }
    }

    public class ClientRecalculateRequest : ClientRequest
    {
        public string body { get; set; }

        // body is of type RecalculateRequest, Model v3
        public ClientRecalculateRequest(SSSGetType type, string body) : base(type)
        {
            this.body = body;
        }
    }

    public class ClientGetStockViewRequest : ClientRequest
    {
        public string body { get; set; }

        public ClientGetStockViewRequest(SSSGetType type, string body) : base(type)
        {
            this.body = body;
        }
    }

    public class ClientMarketSubscribeRequest : ClientRequest
    {
        public string body { get; set; }

        public ClientMarketSubscribeRequest(SSSGetType type, string body) : base(type)
        {
            this.body = body;
        }
    }

    public class ClientPullRequest : ClientRequest
    {
        /// <summary>
        /// Unlike the string-body requests, this payload is an object, so it is serialized as
        /// nested JSON inside the envelope.
        /// </summary>
        public PullRequest pullRequest;

        public ClientPullRequest(SSSGetType type, PullRequest pullRequest) : base(type)
        {
            this.pullRequest = pullRequest;
        }
    }

    public class ClientVersionInfoRequest : ClientRequest
    {
        public string body { get; set; }

        // body is of type updateHideVersionInfo, Model v3
        public ClientVersionInfoRequest(SSSGetType type, string body) : base(type)
        {
            this.body = body;
        }
    }

    public class ClientObjectListUpdateRequest : ClientRequest
    {
        public string body { get; set; }

        // body is of type ObjectListUpdateRequest, Model v4
        public ClientObjectListUpdateRequest(SSSGetType type, string body) : base(type)
        {
            this.body = body;
        }
    }

    public class GenericRequest : ClientRequest
    {
        public string body { get; set; }

        // body is of type GenericRequest, Model IES server
        public GenericRequest(SSSGetType type, string body) : base(type)
        {
            this.body = body;
        }
    }

    public class ClientLoginRequest : ClientRequest
    {
        public string body { get; set; }

        // body is of type userIdentity, Model v3
        public ClientLoginRequest(SSSGetType type, string body) : base(type)
        {
            this.body = body;
        }
    }

    public class ClientGetFormRequest : ClientRequest
    {
        public string body { get; set; }

        // body is of type FormRequest, Model v3
        public ClientGetFormRequest(SSSGetType type, string body) : base(type)
        {
            this.body = body;
        }
    }

    public class ClientSubscribeRequest : ClientRequest
    {
        public string id { get; set; }
        public string view_server { get; set; }
        public ObjType objType { get; set; }
        public SharingObj sharingObj { get; set; }

        // only used in case of sharing element (2nd type)
        public ClientSubscribeRequest(SSSGetType type, string id, string view_server, ObjType objType, SharingObj sharingObj = null) : base(type)
        {
            this.id = id;
            this.view_server = view_server;
            this.objType = objType;
            // sharingObj is optional and stays null when the caller leaves it out.
            this.sharingObj = sharingObj;
        }
    }

    public class ClientSubscribeListRequest : ClientRequest
    {
        /// <summary>
        /// Each item is a full ClientSubscribeRequest with its own type code, so one envelope can
        /// subscribe to several views; the list reference passed in is stored, not copied.
        /// </summary>
        public List<ClientSubscribeRequest> subscribeList { get; set; }

        public ClientSubscribeListRequest(SSSGetType type, List<ClientSubscribeRequest> subscribeList) : base(type)
        {
            this.subscribeList = subscribeList;
        }
    }

    public class ClientUnsubscribeRequest : ClientRequest
    {
        /// <summary>
        /// id and view_server together name the view; unlike ClientSubscribeRequest there is no
        /// object type or sharing data.
        /// </summary>
        public string id { get; set; }
        public string view_server { get; set; }

        public ClientUnsubscribeRequest(SSSGetType type, string id, string view_server) : base(type)
        {
            this.id = id;
            this.view_server = view_server;
        }
    }
}
