/*
 * Pairs a view id with its view server, both stored exactly as given.
 */
using BELLERO.Client.Common;

namespace BELLERO.ClientVSTO
{
    public class ViewSubscription
    {
        public string view_id;
        public string view_server;
        public ViewSubscription(string view_id, string view_server) {
            this.view_id = view_id;
            this.view_server = view_server;
        }
    }
}
