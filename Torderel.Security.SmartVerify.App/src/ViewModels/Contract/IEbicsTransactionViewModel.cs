/*
 * The view model of one EBICS transaction, answered with the EBICS password or decline.
 */
using Torderel.Security.SmartVerify.Shared.Contract.Entities;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IEbicsTransactionViewModel
    {
        /// <summary>
        /// Sets the transaction to show and answer.
        /// </summary>
        void Show(EbicsTransactionEntity transactionEntity);
    }
}
