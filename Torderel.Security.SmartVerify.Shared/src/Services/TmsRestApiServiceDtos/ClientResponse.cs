/*
 * Body posted to validate a transaction: the Response and the signature over its JSON.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class ClientResponse
    {
        public Response Response { get; set; }

        public string Signature { get; set; }
    }
}
