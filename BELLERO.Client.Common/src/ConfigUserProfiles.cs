/*
 * Holds the saved user profiles and the id of the active one, and resolves the active profile with
 * a fallback.
 */
using System.Collections.Generic;
using System.Linq;

namespace BELLERO.Client.Common
{
    public class ConfigUserProfiles
    {
        public string ActiveProfileId;
        public List<UserProfile> UserProfiles;

        public ConfigUserProfiles()
        {
            this.ActiveProfileId = null;
            this.UserProfiles = new List<UserProfile>();
        }

        [Newtonsoft.Json.JsonConstructor()]
        public ConfigUserProfiles(string activeProfileId, List<UserProfile> userProfiles)
        {
            this.ActiveProfileId = activeProfileId;
            // A missing list in the JSON becomes an empty one, so UserProfiles is not null after
            // construction.
            this.UserProfiles = userProfiles ?? new List<UserProfile>();
        }

        /// <summary>
        /// Gets the active profile from the ActiveProfileId.
        /// If not found, returns the first profile.
        /// </summary>
        public UserProfile GetActiveProfile()
        {
            // If no ProfileId equals ActiveProfileId, the first profile is returned; an empty list
            // yields null.
            return UserProfiles?.Find(p => p.ProfileId == ActiveProfileId) ?? UserProfiles?.FirstOrDefault();
        }
    }
}
