/*
 * Client-side view of pending transactions as TransactionEntity objects keyed by id. Its events
 * for additions, removals, expiry and posted responses each pass the transaction id.
 * RespondTransactionAsync answers one transaction with a SecureString password, and
 * UpdateTransactionsAsync refreshes the set; both return a TmsApiError.
 */
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public interface ITransactionsService
    {
        IDictionary<string, TransactionEntity> TransactionEntities { get; }

        event EventHandler<string> TransactionEntityAdded;

        event EventHandler<string> TransactionEntityRemoved;

        event EventHandler<string> TransactionEntityExpired;

        event EventHandler<string> TransactionEntityPosted;

        Task<TmsApiError> RespondTransactionAsync(string transactionId, SecureString password);

        Task<TmsApiError> UpdateTransactionsAsync();
    }
}
