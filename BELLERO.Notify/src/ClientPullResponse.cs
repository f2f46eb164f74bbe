/*
 * Holds the result of a client pull for one item: its id and view server, the main file name and
 * optional names, a sequence number and a sharing object, all set once by the constructor.
 */
using System.Collections.Generic;
using BELLERO.Client.Common;

namespace BELLERO.Notify
{
    public class ClientPullResponse
    {
        public string id;

        public string viewServer;

        public string fileName;

        public List<string> optionalFileName;

        public long seqNum;

        public SharingObj sharingObj;

        public ClientPullResponse(string id, string viewServer, string fileName, List<string> optionalFileName, long seqNum, SharingObj sharingObj)
        {
            this.id = id;
            this.viewServer = viewServer;
            this.fileName = fileName;
            this.optionalFileName = optionalFileName;
            this.seqNum = seqNum;
            this.sharingObj = sharingObj;
        }
    }
}
