/*
 * The view model of one confirmation transaction, answered with confirm or decline.
 */
using Torderel.Security.SmartVerify.Shared.Contract.Entities;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IConfirmationTransactionViewModel
    {
        /// <summary>
        /// Sets the transaction to show and answer.
        /// </summary>
        void Show(ConfirmationTransactionEntity transactionEntity);
    }
}
