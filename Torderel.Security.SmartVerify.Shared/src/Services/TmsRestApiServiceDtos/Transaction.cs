/*
 * One transaction as the transaction server sends it: its data and the application data.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos
{
    public class Transaction
    {
        public TransactionData TransactionData { get; set; }

        public ApplicationData ApplicationData { get; set; }
    }
}
