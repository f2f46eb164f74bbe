/*
 * Data objects for a lock sharing and its views, built by Newtonsoft.Json through the constructors
 * marked JsonConstructor: a sharing holds an id, a view server and its views, and each view holds
 * an id, a view server, a user id and a mail.
 */
using System;
using System.Collections.Generic;

namespace BELLERO.Client.Common
{
    public class LockSharing
    {
        public String sharing_id;
        public String sharing_viewserver;
        public List<LockSharingView> views;

        [Newtonsoft.Json.JsonConstructor]
        public LockSharing(String sharing_id, String sharing_viewserver, List<LockSharingView> views)
        {
            this.sharing_id = sharing_id;
            this.sharing_viewserver = sharing_viewserver;
            // A missing or null views list becomes an empty one, so views is not null when this
            // constructor returns.
            if (views == null)
            {
                this.views = new List<LockSharingView>();
            }
            else
            {
                this.views = views;
            }

        }

    }

    public class LockSharingView
    {
        public String id;
        public String viewserver;
        public String user_id;
        public String mail;

        [Newtonsoft.Json.JsonConstructor]
        public LockSharingView(String id, String viewserver, String user_id, String mail)
        {
            this.id = id;
            this.viewserver = viewserver;
            this.user_id = user_id;
            this.mail = mail.ToLower();
        }
    }
}
