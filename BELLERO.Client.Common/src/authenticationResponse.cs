/*
 * Holds the user id, status code, email and message parsed from a JSON string. Deserialize goes
 * through the JsonConstructor, so the stored email is lowercased.
 */
using System;
using Newtonsoft.Json;

namespace BELLERO.Client.Common {
    public class AuthenticationResponse {
        [JsonConstructor]
        public AuthenticationResponse(string userId, Int32 statusCode, string email, string message)
        {
            this.userId = userId;
            this.statusCode = statusCode;
            // A null email stays null, since calling ToLower on it would throw.
            this.email = email == null ? email : email.ToLower();
            this.message = message;
        }

        public String userId;
        public Int32 statusCode;
        public String email;
        public String message;

        public static AuthenticationResponse Deserialize(string serialized)
        {
            return JsonConvert.DeserializeObject<AuthenticationResponse>(serialized);
        }
    }
}
