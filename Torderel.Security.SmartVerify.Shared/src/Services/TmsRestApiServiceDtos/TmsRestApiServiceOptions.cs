/*
 * Addresses of the transaction server, bound from the TmsRestApiServiceOptions section. The
 * request URIs are built by plain concatenation: BaseUri + TransactionRequestUri [+ id
 * [+ ValidateTransactionUri]].
 */
namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class TmsRestApiServiceOptions
    {
        public string BaseUri { get; set; }

        public string TransactionRequestUri { get; set; }

        public string ValidateTransactionUri { get; set; }
    }
}
