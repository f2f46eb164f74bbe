/*
 * Links a user to a range; Json.NET builds it through the marked constructor.
 */
namespace BELLERO.Client.Common
{
    public class CoEditSubArea
    {
        public string user;
        public string range;
        [Newtonsoft.Json.JsonConstructor()]
        public CoEditSubArea(string user, string range)
        {
            this.user = user;
            this.range = range;
        }
    }
}
