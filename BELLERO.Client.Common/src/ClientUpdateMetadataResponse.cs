/*
 * Pairs a response type with a Message so a metadata update result can travel as a ClientResponse.
 */
namespace BELLERO.Client.Common
{
    public class ClientUpdateMetadataResponse : ClientResponse
    {
        public Message message;
        public ClientUpdateMetadataResponse(SSSResponseType type, Message message) : base(type)
        {
            this.type = type;
            this.message = message;
        }
    }
}
