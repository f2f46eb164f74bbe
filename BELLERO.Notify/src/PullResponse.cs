/*
 * Holds one pull reply read from JSON: file lists, sequence number, status code and message, all
 * built through the marked constructor.
 */
using Newtonsoft.Json;
using BELLERO.Client.Common;
using System.Collections.Generic;

namespace BELLERO.Notify
{
    public class PullResponse {
        public string id;
        public List<FileBlob> fileList;
        public List<FileBlob> optionalFileList;
        public long seqNum;
        public int statusCode;
        public string message;

        /// <summary>
        /// Json.NET calls this constructor, matching JSON property names to parameter names;
        /// missing properties arrive as null lists, zero or null strings.
        /// </summary>
        [JsonConstructor]
        public PullResponse(string id, List<FileBlob> fileList, List<FileBlob> optionalFileList, long seqNum, int statusCode, string message) {
            this.id = id;
            this.fileList = fileList;
            this.optionalFileList = optionalFileList;
            try {
                this.seqNum = seqNum;
            } catch {
                this.seqNum = 0;
            }
            this.statusCode = statusCode;
            this.message = message;
        }

        public static PullResponse Deserialize(string serialized) {
            return JsonConvert.DeserializeObject<PullResponse>(serialized);
        }
    }
}
