/*
 * Client request of a given SSSGetType that carries a ViewSharingAsync payload, settable after
 * construction.
 */
namespace BELLERO.Client.Common
{
    public class CoeditRequest : ClientRequest
    {
        public ViewSharingAsync viewSharingAsync { get; set; }

        public CoeditRequest(SSSGetType type, ViewSharingAsync viewSharingAsync) : base(type)
        {
            this.viewSharingAsync = viewSharingAsync;
        }
    }
}
