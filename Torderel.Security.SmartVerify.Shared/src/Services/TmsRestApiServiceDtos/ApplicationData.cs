/*
 * Application data of a transaction: the server's certificate as PEM text, for which the answer
 * is encrypted.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class ApplicationData
    {
        public string PubCert { get; set; }
    }
}
