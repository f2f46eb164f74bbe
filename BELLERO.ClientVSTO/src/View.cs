/*
 * Holds a view id, its server and metadata kept as a JSON string.
 */
using BELLERO.Client.Common;
using Newtonsoft.Json;

namespace BELLERO.ClientVSTO
{
    public class View
    {
        public string id { get; set; }
        public string view_server { get; set; }
        public string metadata { get; set; }

        [JsonConstructor]
        public View(string id, string view_server, string metadata)
        {
            this.id = id;
            this.view_server = view_server;
            this.metadata = metadata;
        }

        /// <summary>
        /// Serializes a Metadata object into the string field; with null metadata the field stays
        /// null rather than holding the text "null".
        /// </summary>
        public View(string id, string view_server, Metadata metadata)
        {
            this.id = id;
            this.view_server = view_server;
            if (metadata != null)
            {
                this.metadata = JsonConvert.SerializeObject(metadata);
            }
        }
    }
}
