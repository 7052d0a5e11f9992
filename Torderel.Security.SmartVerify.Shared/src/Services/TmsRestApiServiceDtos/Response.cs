/*
 * The signed part of an answer: the encrypted answer and the hash of the transaction it answers.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class Response
    {
        public string EncryptedResponse { get; set; }

        public string TransactionHash { get; set; }
    }
}
