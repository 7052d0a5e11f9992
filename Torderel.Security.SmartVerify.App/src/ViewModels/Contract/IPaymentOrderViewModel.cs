/*
 * The payment order screen's view model: shows one transaction until it is answered, expires or
 * is removed.
 */
using Torderel.Security.SmartVerify.Shared.Contract.Entities;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IPaymentOrderViewModel
    {
        /// <summary>
        /// Shows the transaction through the view model of its type.
        /// </summary>
        void Show(TransactionEntity transactionEntity);
    }
}
