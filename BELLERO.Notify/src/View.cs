using Newtonsoft.Json;

namespace BELLERO.Notify
{
    /// <summary>
    /// A view as the add-ins name it ({id, view_server, metadata}, metadata being the JSON text of
    /// a Metadata) plus what the local store knows of it: the last sequence number and the data file.
    /// </summary>
    public class View
    {
        public string id { get; set; }
        public string owner { get; set; }
        public string description { get; set; }
        public long seqNum { get; set; }
        public string view_server { get; set; }
        public string filename { get; set; }
        public string metadata { get; set; }

        [JsonConstructor]
        public View(string id, string owner, string description, long seqNum, string view_server, string filename, string metadata)
        {
            this.id = id;
            this.owner = owner;
            this.description = description;
            this.seqNum = seqNum;
            this.view_server = view_server;
            this.filename = filename;
            this.metadata = metadata;
        }
    }
}
