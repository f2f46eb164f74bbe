// Stand-in (replacement) for the outside servers, for running and testing here: the accounts,
// passwords and features come from a small JSON file instead of a user directory.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace BELLERO.Stubs
{
    internal class User
    {
        public string Id;
        public string Email;
        public string Password;
        public string FirstName;
        public string LastName;
        public List<string> Groups = new List<string>();
        public JArray Features = new JArray();
        // Set by keyMgmt/setKey; "" until the client sends its public key.
        public string PublicKey = "";
    }

    /// <summary>
    /// The users file:
    /// { "globalFeatures": [{"name","value"}...], "tutorial": {"id","owner","description","workbook"},
    ///   "users": [{"id","email","password","firstName","lastName","groups":[...],"features":[{"name","value"}...]}...] }
    /// Only email and password are required; id defaults to the email.
    /// </summary>
    internal class Users
    {
        public JArray GlobalFeatures = new JArray();
        public List<User> All = new List<User>();
        // The tutorial view {id, owner, description, workbook}: every user may read it; its
        // workbook is a file beside the users file.
        public JObject Tutorial;
        public string Folder;
        private readonly Dictionary<string, User> byMail = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);

        public static Users Load(string path)
        {
            JObject root = JObject.Parse(File.ReadAllText(path));
            var users = new Users();
            users.GlobalFeatures = root["globalFeatures"] as JArray ?? new JArray();
            users.Tutorial = root["tutorial"] as JObject;
            users.Folder = Path.GetDirectoryName(Path.GetFullPath(path));
            foreach (JToken entry in root["users"] as JArray ?? new JArray())
            {
                var user = new User();
                user.Email = ((string)entry["email"] ?? "").Trim().ToLowerInvariant();
                user.Password = (string)entry["password"] ?? "";
                user.Id = (string)entry["id"] ?? user.Email;
                user.FirstName = (string)entry["firstName"] ?? "";
                user.LastName = (string)entry["lastName"] ?? "";
                user.Features = entry["features"] as JArray ?? new JArray();
                foreach (JToken group in entry["groups"] as JArray ?? new JArray())
                {
                    user.Groups.Add((string)group);
                }

                if (user.Email == "")
                {
                    throw new InvalidDataException("A user in " + path + " has no email");
                }
                if (users.byMail.ContainsKey(user.Email))
                {
                    throw new InvalidDataException("User " + user.Email + " appears twice in " + path);
                }
                users.byMail[user.Email] = user;
                users.All.Add(user);
            }
            return users;
        }

        public User Find(string mail)
        {
            User user;
            if (mail != null && byMail.TryGetValue(mail.Trim(), out user))
            {
                return user;
            }
            return null;
        }

        /// <summary>
        /// The user whose email and password match the X-Username / X-Password headers, or null.
        /// </summary>
        public User Authenticate(string userName, string password)
        {
            User user = Find(userName);
            if (user != null && password != null && user.Password == password)
            {
                return user;
            }
            return null;
        }

        /// <summary>
        /// UserBase as the clients read it: mail must not be null (its constructor lower-cases it).
        /// </summary>
        public JObject UserBase(string mail)
        {
            User user = Find(mail);
            if (user == null)
            {
                return new JObject
                {
                    ["id"] = null,
                    ["first_name"] = "",
                    ["last_name"] = "",
                    ["mail"] = (mail ?? "").ToLowerInvariant(),
                    ["ldap_username"] = null
                };
            }
            return new JObject
            {
                ["id"] = user.Id,
                ["first_name"] = user.FirstName,
                ["last_name"] = user.LastName,
                ["mail"] = user.Email,
                ["ldap_username"] = null
            };
        }

        /// <summary>
        /// AddressBookContact as BELLERO.ClientVSTO/ClientPowerPoint read it: owner, firstName,
        /// lastName, emailAddress.
        /// </summary>
        public static JObject Contact(User owner, User user)
        {
            return new JObject
            {
                ["owner"] = owner.Id,
                ["firstName"] = user.FirstName,
                ["lastName"] = user.LastName,
                ["emailAddress"] = user.Email
            };
        }
    }
}
