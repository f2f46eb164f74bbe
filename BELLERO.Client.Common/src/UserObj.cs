/*
 * Models a user record read through Newtonsoft.Json, with the email held in a mail object.
 * Equality and the hash both cover id, email text, ldap_username, first_name and last_name but
 * ignore state and roles, so two objects that differ only in those count as equal. ToString
 * renders the names followed by the email in angle brackets.
 */
using Newtonsoft.Json;
using System;

namespace BELLERO.Client.Common
{

    public class UserObj
    {

        public String id { get; private set; }
        public String first_name { get; private set; }
        public mail primary_email { get; set; }
        public String ldap_username { get; private set; }
        public String last_name { get; private set; }
        public int state { get; private set; }
        public Object roles { get; private set; }

        public UserObj()
        {
            this.id = "";
            this.primary_email = null;
            this.ldap_username = "";
            this.first_name = "";
            this.last_name = "";
        }

        public UserObj(String id, mail email, String firstName, String lastName)
        {
            this.id = id;
            this.primary_email = email;
            this.ldap_username = "";
            this.first_name = firstName;
            this.last_name = lastName;
        }

        /// <summary>
        /// Newtonsoft.Json uses this constructor when deserializing, matching parameters to JSON
        /// properties by name, which is how the private setters get filled.
        /// </summary>
        [JsonConstructor]
        public UserObj(String id, String first_name, String last_name, mail primary_email, String ldap_username, int state, Object roles)
        {
            this.id = id;
            this.primary_email = primary_email;
            this.ldap_username = ldap_username;
            this.first_name = first_name;
            this.last_name = last_name;
            this.state = state;
            this.roles = roles;            
        }

        /// <summary>
        /// This constructor leaves first_name and last_name null; GetHashCode treats null fields
        /// as zero.
        /// </summary>
        public UserObj(String id, String email, string ldap_username)
        {
            this.id = id;
            // A null email gives a mail whose email is null, not a null primary_email; mail
            // lowercases the text again, which changes nothing.
            this.primary_email = new mail(email==null?email:email.ToLower());
            this.ldap_username = ldap_username;
        }

        public override bool Equals(Object obj)
        {
            if ((obj == null)) return false;
            UserObj other = obj as UserObj;

            if ((Object)other == null) return false;

            try
            {
                // Each field test accepts reference or value equality; when this object's field is
                // null but the other's is not, the Equals call throws NullReferenceException and
                // the catch returns false, so null only matches null.
                if (this.id == other.id || this.id.Equals(other.id))
                {
                    if (this.primary_email?.email == other.primary_email?.email || this.primary_email.email.Equals(other.primary_email.email))
                    {
                        if (this.ldap_username == other.ldap_username || this.ldap_username.Equals(other.ldap_username))
                        {
                            if (this.first_name == other.first_name || this.first_name.Equals(other.first_name))
                            {
                                if (this.last_name == other.last_name || this.last_name.Equals(other.last_name))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// XOR ignores order, so first_name "A" with last_name "B" hashes the same as "B" with "A";
        /// Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            // Null fields contribute zero to the hash.
            return (id?.GetHashCode() ?? 0) ^ (primary_email?.email?.GetHashCode() ?? 0) ^ (ldap_username?.GetHashCode() ?? 0) ^ (first_name?.GetHashCode() ?? 0) ^ (last_name?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            // With first_name "A", last_name empty and primary_email null, this yields "A <>".
            String fn = this.first_name == null || this.first_name.Equals("") ? "" : this.first_name + " ";
            String ln = this.last_name == null || this.last_name.Equals("") ? "" : this.last_name + " ";
            return fn + ln + "<" + this.primary_email?.email + ">";
        }
    }
}
