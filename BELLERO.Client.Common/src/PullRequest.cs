/*
 * Describes a pull for one view: its id and server, an optional list of file names, the client's
 * sequence number, the object type and, for shared objects, the sharing data. The constructor
 * defaults the type to CONNECTION, sharingObj to null and refreshView to true.
 */
using System;
using System.Collections.Generic;

namespace BELLERO.Client.Common
{

    public class PullRequest
    {
        public string id;
        public string viewServer;
        public List<string> optionalFilenameList;
        public long clientSeqNum;
        public ObjType type;

        // only used in case of sharing element
        public SharingObj sharingObj;
        public bool refreshView;

        public PullRequest(string id, string viewServer, List<String> optionalFilenameList, long clientSeqNum, ObjType type = ObjType.CONNECTION, SharingObj sharingObj = null, bool refreshView = true)
        {
            this.id = id;
            this.viewServer = viewServer;
            this.optionalFilenameList = optionalFilenameList;
            this.clientSeqNum = clientSeqNum;
            this.type = type;
            this.sharingObj = sharingObj;
            this.refreshView = refreshView;
        }
    }
}
