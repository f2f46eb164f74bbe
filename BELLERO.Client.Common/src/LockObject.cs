/*
 * Identifies a lock by sharing id, view server and user mail, built either from JSON or from a
 * ViewSharing.
 */
namespace BELLERO.Client.Common
{
    public class LockObject
    {
        public string sharing_id;
        public string sharing_view_server;
        public string user_mail;
        [Newtonsoft.Json.JsonConstructor()]
        public LockObject(string sharing_id, string sharing_view_server, string user_mail)
        {
            this.sharing_id = sharing_id;
            this.sharing_view_server = sharing_view_server;
            this.user_mail = user_mail;
        }

        /// <summary>
        /// Copies the id and server from the given ViewSharing, which must not be null.
        /// </summary>
        public LockObject(ViewSharing viewSharing, string user_mail)
        {
            sharing_id = viewSharing.sharing_id;
            sharing_view_server = viewSharing.sharing_view_server;
            this.user_mail = user_mail;
        }
    }
}
