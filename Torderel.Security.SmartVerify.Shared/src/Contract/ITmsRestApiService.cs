/*
 * Contract for the transaction server. It refreshes the transaction set and posts a client
 * response for one transaction id, and both report their outcome as a TmsApiError. Transactions
 * are keyed by id, each holding a Transaction and a string.
 */
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public interface ITmsRestApiService
    {
        Task<TmsApiError> UpdateTransactionsAsync();

        Task<TmsApiError> PostValidateTransactionAsync(string transactionId,
                                                       ClientResponse clientResponse);

        IDictionary<string, (Transaction transaction, string transactionHash)> Transactions { get; }

        /// <summary>
        /// Raised with the id and Transaction of each added entry, while TransactionRemoved passes
        /// only the id.
        /// </summary>
        event EventHandler<(string transactionId, Transaction transaction)> TransactionAdded;

        event EventHandler<string> TransactionRemoved;
    }
}
