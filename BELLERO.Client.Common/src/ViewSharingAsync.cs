/*
 * Bundles a ViewSharing with the local id and user mail it belongs to, so CoeditRequest can carry
 * all three together.
 */
namespace BELLERO.Client.Common
{
    public class ViewSharingAsync
    {
        public ViewSharing viewSharing;
        public string localId;
        public string userMail;
        [Newtonsoft.Json.JsonConstructor()]
        public ViewSharingAsync(ViewSharing viewSharing, string localId, string userMail)
        {
            this.viewSharing = viewSharing;
            this.localId = localId;
            this.userMail = userMail;
        }
    }
}
