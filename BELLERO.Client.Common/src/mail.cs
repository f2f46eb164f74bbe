/*
 * Holds one email address with its owner id and validation flag; both constructors store the
 * address lowercased and keep a null address null.
 */
using Newtonsoft.Json;

namespace BELLERO.Client.Common
{

    public class mail
    {
        public string email { get; set; }

        public string user_id { get; private set; }

        public bool is_validated { get; private set; }

        [JsonConstructor]
        public mail(string email, string user_id, bool is_validated)
        {
            this.email = email == null ? email : email.ToLower();
            this.is_validated = is_validated;
            this.user_id = user_id;
        }

        public mail(string email)
        {
            // Here user_id stays null and is_validated false.
            this.email = email == null ? email : email.ToLower();
        }

    }
}
