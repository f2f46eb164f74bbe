/*
 * Carries a push result back to the client, pairing the server's PushResponse with the local id,
 * request id and push operation type it answers.
 */
namespace BELLERO.Client.Common
{
    public class ClientPushResponse : ClientResponse
    {
        // push response
        public PushResponse pushResponse;
        public string local_id;
        public string request_id;
        public SSSGetType pushOperationType;

        /// <summary>
        /// Only the response type goes to the base; the other four are stored as given.
        /// </summary>
        public ClientPushResponse(SSSResponseType type, string local_id, string requestId, SSSGetType pushOperationType, PushResponse pushResponse) : base(type)
        {
            this.local_id = local_id;
            this.request_id = requestId;
            this.pushOperationType = pushOperationType;
            this.pushResponse = pushResponse;
        }
    }
}
