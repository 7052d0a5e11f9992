/*
 * Mirrors the server's list of pending transactions in a thread-safe in-memory dictionary and
 * reports every change through two events. UpdateTransactionsAsync first gets an access token,
 * whose value may instead be the name of a TmsApiError; such a name, an empty token or any
 * exception empties the store. A usable token is set as the bearer header on the shared
 * HttpClient. The ID list is then fetched and reconciled: IDs no longer listed are removed, and
 * new IDs are fetched one by one and stored with a digest of their response body.
 * PostValidateTransactionAsync posts one client response on the same HttpClient and does not set a
 * token itself, so it relies on the header set by an earlier update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Torderel.Security.SmartVerify.Shared.Common;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using IdentityModel.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torderel.Security.SmartVerify.Shared.Services
{
    /// <summary>
    /// This class contains helper functions that communicate with
    /// the TMS REST API in remote mode and provides a central transaction storage in memory facility also.
    /// One approach that can be used is
    /// <example>
    /// 
    /// <para>
    /// One way is to implement or extend the TmsRestApiService class and call UpdateTransactionsAsync 
    /// and PostValidateTransactionAsync in it. Works ok, but for testing purpose all methods must be marked as virtual. 
    /// </para>
    /// Better approach to consider is to use the library as is and implement and use HttpMessageHandler
    /// and HttpMessageInvoker classes also. They can be replaced by any stub that is also derived from both classes. 
    /// Please check the documentation for more details.
    /// </example>
    /// </summary>
    public class TmsRestApiService : ITmsRestApiService, IDisposable
    {
        #region PRIVATE MEMBERS
        private readonly ILogger<TmsRestApiService> logger;
        private readonly IAuthenticationTokenService authenticationTokenService;
        private readonly IHttpClientService httpClientService;
        /// <summary>
        /// Read through options.Value on every request, so every URI is built from the option
        /// values current at call time.
        /// </summary>
        private readonly IOptions<TmsRestApiServiceOptions> options;
        /// <summary>
        /// Only set by Dispose(bool); no other member reads it.
        /// </summary>
        private bool isDisposed;
        #endregion
        #region CONSTRUCTORS
        public TmsRestApiService(
            ILogger<TmsRestApiService> logger,
            IAuthenticationTokenService authenticationTokenService,
            IHttpClientService httpClientService,
            IOptions<TmsRestApiServiceOptions> options)
        {
            this.logger = logger;
            this.authenticationTokenService = authenticationTokenService;
            this.httpClientService = httpClientService;
            this.options = options;
            logger.LogInformation("Constructor");
            // The store is always created as a ConcurrentDictionary. UpdateTransactionsInternAsync
            // casts Transactions back to that type to use TryRemove, so this creation and that
            // cast must stay in step.
            Transactions = new ConcurrentDictionary<string, (Transaction, string)>();
        }
        #endregion
        #region IDisposable
        public void Dispose()
        {
            logger.LogInformation("Dispose");
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        #region DESTRUCTOR
        /// <summary>
        /// Only records that disposal happened. The injected logger, token service and HTTP client
        /// service are not disposed here and stay owned by whoever supplied them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if ( disposing
              && !isDisposed)
            {
                isDisposed = true;
            }
        }
        #endregion
        #region PROPERTIES
        /// <summary>
        /// Contains all current transactions (keys) and
        /// transactions with their hash (key and value) in a ConcurrentDictionary.
        /// </summary>
        public IDictionary<string, (Transaction transaction, string transactionHash)> Transactions { get; }
        #endregion
        #region EVENTHANDLER
        /// <summary>
        /// Raised only after the ID and its deserialized transaction were stored, so a handler can
        /// look the ID up in Transactions.
        /// </summary>
        public event EventHandler<(string transactionId, Transaction transaction)>? TransactionAdded;
        /// <summary>
        /// <para>
        /// TmsRestApiService polls the TMS server for new or removed transactions.
        /// Removed transactions from TMS server will also removed from TmsRestApiService.
        /// New transactions are added to TmsRestApiService and a TransactionAdded event fired.</para>
        /// <para> 
        /// The UpdateTransactionsAsync method is such a polling method, which returns all current TMS transactions.
        /// It compares those transactions with the transactions from the last UpdateTransactionsAsync call.
        /// If transactions are missing (removed transactions) for the last poll call,
        /// such transactions will be removed it also from the TmsRestApiService memory facility. At the same time 
        /// the TransactionRemoved event will be fired also.
        /// New transactions are added to TmsRestApiService and a TransactionAdded will also be fired.</para>
        /// </summary>
        public event EventHandler<string>? TransactionRemoved;
        #endregion
        #region PUBLIC METHODS
        /// <summary>
        /// Get all transactions and check for new values and new or removed transactions.
        /// New transactions will be placed in the transactions dictionary and an event 
        /// will be fired.
        /// </summary>
        public async Task<TmsApiError> UpdateTransactionsAsync()
        {
            logger.LogInformation(nameof(UpdateTransactionsAsync));
            var result = TmsApiError.NotSuccessful;
            try
            {
                // The token service reports its failures in-band: the returned string may be the
                // name of a TmsApiError member rather than a token. The branches below compare
                // against those names before treating the string as a bearer token.
                var accessToken = await authenticationTokenService.GetAccessTokenAsync().ConfigureAwait(true);
                // Each recognised failure name becomes the matching result and clears the store.
                // For example, a returned "InvalidGrant" gives TmsApiError.InvalidGrant, and
                // TransactionRemoved is raised for every stored ID.
                if ( accessToken
                  == TmsApiError.TimeDifference.ToString())
                {
                    result = TmsApiError.TimeDifference;
                    logger.LogWarning("TimeDifference between Server and Client.");
                    RemoveAllTransactions();
                }
                else if ( accessToken
                       == TmsApiError.InvalidGrant.ToString())
                {
                    result = TmsApiError.InvalidGrant;
                    logger.LogWarning("InvalidGrant without TimeDifference between Server and Client.");
                    RemoveAllTransactions();
                }
                else if ( accessToken
                       == TmsApiError.HttpRequest.ToString())
                {
                    result = TmsApiError.HttpRequest;
                    logger.LogWarning("HttpRequest Failure.");
                    RemoveAllTransactions();
                }
                else if ( accessToken
                       == TmsApiError.Authentication.ToString())
                {
                    result = TmsApiError.Authentication;
                    logger.LogWarning("Authentication Failure.");
                    RemoveAllTransactions();
                }
                else if ( !string.IsNullOrWhiteSpace(accessToken))
                {
                    // The header goes on the shared HttpClient, so every later request, including
                    // the validation POST, carries this token until the next update replaces it.
                    httpClientService.HttpClient.SetBearerToken(accessToken);
                    var (error, transactionIds) = await GetTransactionIdsAsync().ConfigureAwait(true);
                    // The store is reconciled only when the ID list was read and parsed. On an
                    // HTTP or parse error it is left unchanged rather than emptied.
                    if (error == TmsApiError.None)
                    {
                        error = await UpdateTransactionsInternAsync(transactionIds).ConfigureAwait(true);
                    }
                    result = error;
                }
                else
                {
                    // Null, empty or whitespace token: result stays NotSuccessful and the store is
                    // cleared.
                    logger.LogWarning("Update transactions not successful. No AccessToken.");
                    RemoveAllTransactions();
                }
            }
            catch (Exception e)
            {
                // Anything not caught further down, such as an exception from the token service,
                // ends here. The result stays NotSuccessful and all transactions are dropped.
                logger.LogError("Error (Exception) - " + e.Message + " - " + "An error occurred on UPDATE");
                RemoveAllTransactions();
            }
            logger.LogInformation("End: {0}", nameof(UpdateTransactionsAsync));
            return result;
        }
        public async Task<TmsApiError> PostValidateTransactionAsync(string transactionId, ClientResponse? clientResponse)
        {
            logger.LogInformation(nameof(PostValidateTransactionAsync));
            var error = TmsApiError.None;
            var requestUri = options.Value.BaseUri + options.Value.TransactionRequestUri + transactionId + options.Value.ValidateTransactionUri;
            try
            {
                // System.Text.Json writes a null clientResponse as the JSON literal null, so a
                // null argument still produces a request body.
                using var post = new StringContent(JsonSerializer.Serialize(clientResponse), Encoding.UTF8, "application/json");
                logger.LogInformation("requestUri: {0}", requestUri);
                using var response = await httpClientService.HttpClient.PostAsync(requestUri, post).ConfigureAwait(true);
                // A completed request with a non-success status returns NotSuccessful rather than
                // throwing. Only HttpRequestException is mapped below; other exceptions reach the
                // caller.
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("PostValidateTransaction was not successful. StatusCode: {0} - Reason: {1}", response.StatusCode, response.ReasonPhrase);
                    error = TmsApiError.NotSuccessful;
                }
            }
            catch (HttpRequestException ex)
            {
                logger.LogError("Error (Exception) - " + ex.Message + " - " + "An error occurred on POST {0}", requestUri);
                error = TmsApiError.HttpRequest;
            }
            logger.LogInformation("End: {0}", nameof(PostValidateTransactionAsync));
            return error;
        }
        #endregion
        #region PRIVATE METHODS       
        private async Task<(TmsApiError error, IList<string> transactionIds)> GetTransactionIdsAsync()
        {
            logger.LogInformation("Begin: {0}", nameof(GetTransactionIdsAsync));
            // Starts as success with an empty list, so every failure path returns an empty list
            // together with the error code.
            (TmsApiError error, IList<string> transactionIds) result = (TmsApiError.None, new List<string>());
            var requestUri = options.Value.BaseUri + options.Value.TransactionRequestUri;
            try
            {
                logger.LogInformation("requestUri: {0}", requestUri);
                var stream = await httpClientService.HttpClient.GetStreamAsync(requestUri).ConfigureAwait(true);
                var transactionIds = await JsonSerializer.DeserializeAsync<TransactionIds>(stream).ConfigureAwait(true);
                // A body holding the JSON literal null deserializes to null. Dereferencing it
                // throws NullReferenceException, which is then reported as Deserialize.
                result.transactionIds = transactionIds.TransactionsIds;
            }
            catch (HttpRequestException ex)
            {
                logger.LogError("Error (Exception) - " + ex.Message + " - " + "An error occurred on GET {0}", requestUri);
                result.error = TmsApiError.HttpRequest;
            }
            catch (JsonException ex)
            {             
                logger.LogError("Error (Exception) - " + ex.Message + " - TransactionIds could not be deserialized.");
                result.error = TmsApiError.Deserialize;
            }
            catch (NotSupportedException ex)
            {
                logger.LogError("Error (Exception) - " + ex.Message + " - TransactionIds could not be deserialized.");
                result.error = TmsApiError.Deserialize;
            }
            catch (NullReferenceException ex)
            {
                logger.LogError("Error (Exception) - " + ex.Message + " - TransactionIds could not be deserialized.");
                result.error = TmsApiError.Deserialize;
            }
            logger.LogInformation("End: {0}", nameof(GetTransactionIdsAsync));
            return result;
        }
        /// <summary>
        /// Has no catch of its own. HTTP, JSON and null errors propagate to
        /// UpdateTransactionsInternAsync, which maps them to error codes per transaction.
        /// </summary>
        private async Task<(Transaction transaction, string transactionHash)> GetTransactionAndHashByIdAsync(string transactionId)
        {
            logger.LogInformation("Begin: {0}", nameof(GetTransactionAndHashByIdAsync));
            (Transaction transaction, string transactionHash) result = default;
            var requestUri = options.Value.BaseUri + options.Value.TransactionRequestUri + transactionId;
            logger.LogInformation("requestUri: {0}", requestUri);
            var stream = await httpClientService.HttpClient.GetStreamAsync(requestUri).ConfigureAwait(true);
            // The body is buffered because it must be read twice, once to deserialize and once to
            // hash, and the response stream can only be read forward once.
            var memoryStream = new MemoryStream();
            try
            {
                await stream.CopyToAsync(memoryStream).ConfigureAwait(true);
                memoryStream.Position = 0;
                var transaction = await JsonSerializer.DeserializeAsync<Transaction>(memoryStream).ConfigureAwait(true);
                result.transaction = transaction;
                // Rewound again because deserialization left the position at the end, and the
                // digest must cover the same bytes that were parsed.
                memoryStream.Position = 0;
                // The digest of the exact response bytes is stored as the hash value beside
                // the transaction.
                result.transactionHash = memoryStream.ToSha512HexString();
                logger.LogInformation("End: {0}", nameof(GetTransactionAndHashByIdAsync));
                return result;
            }
            finally
            {
                // we expect always a Dispose
                await memoryStream.DisposeAsync();
            }
        }
        private async Task<TmsApiError> UpdateTransactionsInternAsync(IList<string> transactionIds)
        {
            logger.LogInformation("Begin: {0}", nameof(UpdateTransactionsInternAsync));
            var error = TmsApiError.None;
            //cleanup transactions and hashes
            var removeIds = Transactions.Keys.Except(transactionIds);
            foreach (var removeId in removeIds)
            {
                // TryRemove returns false if the ID was already removed concurrently, so
                // TransactionRemoved is raised once per actual removal.
                if (((ConcurrentDictionary<string, (Transaction, string)>)Transactions).TryRemove(removeId, out _))
                {
                    TransactionRemoved?.Invoke(this, removeId);
                }
            }
            //fetch transactions and hashes if not in memory
            var transactionAdditionIds = transactionIds.Except(Transactions.Keys);
            foreach (var transactionId in transactionAdditionIds)
            {
                // Each ID is fetched in its own try block, so one failing transaction is logged
                // and skipped while the remaining IDs are still fetched. A skipped ID is not
                // stored, so the next update tries it again.
                try
                {
                    var (transaction, transactionHash) = await GetTransactionAndHashByIdAsync(transactionId).ConfigureAwait(true);
                    // TryAdd fails if the ID was stored in the meantime; then the event is not
                    // raised and the fetched data is discarded.
                    if (Transactions.TryAdd(transactionId, (transaction, transactionHash)))
                    {
                        TransactionAdded?.Invoke(this, (transactionId, transaction));
                    }
                }
                catch (HttpRequestException ex)
                {
                    logger.LogError("Error (Exception) - " + ex.Message + " - " + "An error occurred on GET {0}{1}{2}", options.Value.BaseUri, options.Value.TransactionRequestUri, transactionId);
                    // The last failure wins. When several transactions fail, the returned code
                    // reflects only the most recent one.
                    error = TmsApiError.HttpRequest;
                }
                catch (JsonException ex)
                {
                    logger.LogError("Error (Exception) - " + ex.Message + " - " + "Transaction {0} could not be deserialized.", transactionId);
                    error = TmsApiError.Deserialize;
                }
                catch (NotSupportedException ex)
                {
                    logger.LogError("Error (Exception) - " + ex.Message + " - " + "Transaction {0} could not be deserialized.", transactionId);
                    error = TmsApiError.Deserialize;
                }
                catch (NullReferenceException ex)
                {
                    logger.LogError("Error (Exception) - " + ex.Message + " - " + "Transaction {0} could not be deserialized.", transactionId);
                    error = TmsApiError.Deserialize;
                }
            }
            logger.LogInformation("End: {0}", nameof(UpdateTransactionsInternAsync));
            return error;
        }
        /// <summary>
        /// Empties the store and raises TransactionRemoved for every ID it held, so subscribers are
        /// told about each dropped transaction after any failed update.
        /// </summary>
        private void RemoveAllTransactions()
        {
            // On a ConcurrentDictionary, Keys returns a snapshot, so removing entries inside this
            // loop does not disturb the enumeration.
            foreach (var transactionId in Transactions.Keys)
            {
                Transactions.Remove(transactionId);
                TransactionRemoved?.Invoke(this, transactionId);
            }                
        }
        #endregion
    }
}
