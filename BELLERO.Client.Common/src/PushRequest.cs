/*
 * Describes pushing a view to the server, wrapped in ClientPushRequest, along with the
 * version-visibility request, per-user permissions and file references. PushRequest has four
 * constructors, and each sets a different subset of fields and leaves the rest at their defaults.
 * The JSON constructor gets the remaining members from JSON after construction. The last
 * constructor reads global state, taking the owner from Configurator.config.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BELLERO.Client.Common
{
    public class ClientPushRequest : ClientRequest
    {
        public PushRequest pushRequest;

        public ClientPushRequest(SSSGetType type, PushRequest pushRequest) : base(type)
        {
            this.pushRequest = pushRequest;
        }
    }

    public class VersionInfoRequest
    {
        public string id { get; set; }
        public string viewServer { get; set;}
        /// <summary>
        /// Kept as a string, unlike VersionInfo.timestamp, so its format is whatever the caller
        /// writes.
        /// </summary>
        public string targetTimestamp { get; set; }
        public bool hide { get; set; }

        [JsonConstructor]
        public VersionInfoRequest(string id, string viewServer, string targetTimestamp,bool hide)
        {
            this.id = id;
            this.viewServer = viewServer;
            this.targetTimestamp = targetTimestamp;
            this.hide = hide;
        }
    }

    public class PushRequest
    {
        public string id;
        public string viewServer;
        public List<FileDescriptor> optionalFileList;
        // Used after create v3
        public List<FileDescriptor> files;

        // Add after v3
        public string owner;
        public List<UserPermissionWs> usersPermission;
        public string description;
        public bool fromAddin;
        public ClientType clientType;
        public string metadata;
        public ViewState state;
        public bool encrypted;

        // Field to inform Server to share view
        public ViewSharing viewSharing;

        // Outgoing queue: the add-in's request and object ids, push regardless of sequence, sent automatically
        public string requestId;
        public string localId;
        public bool forcePush;
        public bool isAutomatic;
        public ViewCategory category;

        /// <summary>
        /// Leaves description, metadata, clientType, encrypted, fromAddin, viewSharing and the
        /// queue fields at their defaults: null, false, or the enum member whose value is zero.
        /// </summary>
        public PushRequest(string id, string viewServer, List<FileDescriptor> optionalFileList, List<FileDescriptor> files, string owner, List<UserPermissionWs> usersPermission, ViewState state)
        {
            this.id = id;
            this.viewServer = viewServer;
            this.optionalFileList = optionalFileList;
            this.files = files;

            this.owner = owner;
            this.usersPermission = usersPermission;

            this.state = state;
        }

        [JsonConstructor]
        public PushRequest(string id, string viewServer, List<FileDescriptor> optionalFileList, List<FileDescriptor> files, string owner,
            List<UserPermissionWs> usersPermission, string description, bool fromAddin, string metadata, ClientType clientType, ViewState state)
        {
            this.id = id;
            this.viewServer = viewServer;
            this.optionalFileList = optionalFileList;
            this.files = files;

            this.owner = owner;
            this.usersPermission = usersPermission;
            this.description = description;
            this.fromAddin = fromAddin;
            this.metadata = metadata;
            this.clientType = clientType;
            this.state = state;
        }

        /// <summary>
        /// Sets only identity, the file lists and state; owner and usersPermission stay null.
        /// </summary>
        public PushRequest(string id, string viewServer, List<FileDescriptor> optionalFileList, List<FileDescriptor> files, ViewState state)
        {
            this.id = id;
            this.viewServer = viewServer;
            this.optionalFileList = optionalFileList;
            this.files = files;

            this.state = state;
        }

        /// <summary>
        /// Builds an add-in push with no files attached. The owner comes from Configurator.config,
        /// which must already be loaded, and fromAddin is always true.
        /// </summary>
        public PushRequest(string id, string description, List<UserPermissionWs> usersPermission, 
            string view_server, string metadata, bool encrypted, ClientType clientType, ViewState state)
        {
            this.id = id;
            this.description = description;
            this.owner = Configurator.config.id;
            this.usersPermission = usersPermission;
            this.fromAddin = true;
            this.viewServer = view_server;
            this.metadata = metadata;
            this.optionalFileList = null;
            this.files = null;
            this.encrypted = encrypted;
            this.clientType = clientType;
            this.state = state;
        }
    }

    public class UserPermissionWs : IEquatable<UserPermissionWs>
    {
        public string mail;
        public ViewPermissionType permissionType;

        public UserPermissionWs(string mail, ViewPermissionType permissionType)
        {
            // mail must not be null; it is lowercased so Equals can match addresses written in
            // different case.
            this.mail = mail.ToLower();
            this.permissionType = permissionType;
        }

        /// <summary>
        /// Equality looks only at mail, so two entries for the same address with different
        /// permission types count as equal; for example, a List Contains check finds a user
        /// whatever their permission.
        /// </summary>
        public bool Equals(UserPermissionWs other)
        {
            return (mail == other.mail.ToLower());
        }
    }


    /// <summary>
    /// The file stays on disk and only its path, name, sequence number and type travel in the
    /// request.
    /// </summary>
    public class FileDescriptor
    {
        public string filepath;
        public string filename;
        public long sequenceNumber;
        public FileType type;

        public FileDescriptor(string filepath, string filename, long sequenceNumber, FileType type)
        {
            this.filepath = filepath; ;
            this.filename = filename;
            this.sequenceNumber = sequenceNumber;
            this.type = type;
        }
    }
}
