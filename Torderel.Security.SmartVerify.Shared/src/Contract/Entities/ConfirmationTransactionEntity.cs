/*
 * A transaction that the user confirms or declines; it holds nothing beyond TransactionEntity.
 */
using System;
using System.Collections.Generic;

namespace Torderel.Security.SmartVerify.Shared.Contract.Entities
{
    /// <summary>
    /// Adds no members. PaymentOrderViewModel tells it apart from EbicsTransactionEntity by type
    /// and gives it a confirmation transaction view model.
    /// </summary>
    public class ConfirmationTransactionEntity : TransactionEntity
    {
        /// <summary>
        /// Every argument is passed unchanged to the base. Note that validTo comes second here, but
        /// after enforcePasswordInput in EbicsTransactionEntity.
        /// </summary>
        public ConfirmationTransactionEntity(string id, DateTime validTo, string title, string description, string confirmButtonText, string declineButtonText, string confirmText, string declineText, string timeoutText, IEnumerable<TransactionValueEntity> overviewValueEntities, IEnumerable<TransactionValueEntity> valueEntities)
            : base(id, validTo, title, description, confirmButtonText, declineButtonText, confirmText, declineText, timeoutText, overviewValueEntities, valueEntities)
        {
        }
    }
}
