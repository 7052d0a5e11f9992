/*
 * Keeps display entities, keyed by transaction id, for the transactions held by the REST service,
 * and sends the user's answer to one of them. The constructor subscribes to the service's added
 * and removed events and builds an entity for every transaction already held. It then starts a
 * 15-second dispatcher timer that reports entities past their ValidTo. Each entity is built by
 * transaction type from the display data, with detail rows ordered by position and up to three
 * overview rows. An answer is encrypted with the transaction's public certificate, paired with the
 * transaction hash, signed through the smart card adapter and posted back.
 */
using System.Globalization;
using System.Security;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Microsoft.Extensions.Logging;
using System.Windows.Threading;

namespace Torderel.Security.SmartVerify.Shared.Services;

public class TransactionsService : ITransactionsService
{
    /// <summary>
    /// Set once the managed dispose path has run, so later Dispose calls do nothing.
    /// </summary>
    private bool isDisposed;
    
    private readonly ITmsRestApiService tmsRestApiService;
    
    private readonly ISmartCardServiceAdapter smartCardServiceAdapter;

    private readonly ILogger<TransactionsService> logger;

    /// <summary>
    /// Created on the constructing thread, so Tick is raised through that thread's dispatcher and
    /// reads TransactionEntities there.
    /// </summary>
    private readonly DispatcherTimer expiredTimer;

    public TransactionsService(ILogger<TransactionsService> logger, ITmsRestApiService tmsRestApiService, ISmartCardServiceAdapter smartCardServiceAdapter)
    {
        this.tmsRestApiService = tmsRestApiService;
        this.smartCardServiceAdapter = smartCardServiceAdapter;
        this.logger = logger;
        logger.LogInformation("Constructor");
        tmsRestApiService.TransactionAdded += OnTmsRestApiServiceTransactionAdded;
        tmsRestApiService.TransactionRemoved += OnTmsRestApiServiceTransactionRemoved;
        // Builds entities for every transaction the REST service already holds; an unknown
        // transaction type throws here and the constructor fails.
        InitializeTransactionEntities();

        // Setting IsEnabled to true starts the timer at once; the first Tick comes only after 15
        // seconds, by which time the handler below is attached.
        expiredTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15), IsEnabled = true };
        expiredTimer.Tick += OnExpiredTimerTick;
    }

    /// <summary>
    /// Keyed by the same transaction id as tmsRestApiService.Transactions; after construction,
    /// entries change only through the two subscribed handlers.
    /// </summary>
    public IDictionary<string, TransactionEntity> TransactionEntities { get; private set; }

    public async Task<TmsApiError> RespondTransactionAsync(string transactionId, SecureString responseOrPassword)
    {
        logger.LogInformation("RespondTransactionAsync");
        // The stored value pairs the transaction with its hash; the hash goes into the signed
        // response so the answer is tied to this transaction.
        var (transaction, transactionHash) = tmsRestApiService.Transactions[transactionId];
        // ConfigureAwait(true) resumes on the captured context, so the caller continues where it
        // started, such as the UI thread.
        var result = await PostResponseAsync(transaction, transactionHash, responseOrPassword).ConfigureAwait(true);
        logger.LogInformation("End: {0}", nameof(RespondTransactionAsync));

        return result;
    }

    public async Task<TmsApiError> UpdateTransactionsAsync()
    {
        logger.LogInformation("UpdateTransactionsAsync");
        var apiError = TmsApiError.None;
        // Without an authenticated card the server is not contacted and TmsApiError.None is
        // returned.
        if (smartCardServiceAdapter.IsAuthenticated) 
            apiError = await tmsRestApiService.UpdateTransactionsAsync().ConfigureAwait(true);
        logger.LogInformation("End: {0}", nameof(UpdateTransactionsAsync));

        return apiError;
    }

    public event EventHandler<string>? TransactionEntityAdded;

    public event EventHandler<string>? TransactionEntityRemoved;

    public event EventHandler<string>? TransactionEntityExpired;

    public event EventHandler<string>? TransactionEntityPosted;

    public void Dispose()
    {
        logger.LogInformation("Dispose");
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // Stops the timer and detaches the handlers; the flag turns repeated calls into no-ops.
        if (disposing && !isDisposed)
        {
            expiredTimer.Stop();
            expiredTimer.Tick -= OnExpiredTimerTick;
            tmsRestApiService.TransactionAdded -= OnTmsRestApiServiceTransactionAdded;
            tmsRestApiService.TransactionRemoved -= OnTmsRestApiServiceTransactionRemoved;
            isDisposed = true;
        }
    }

    private void OnExpiredTimerTick(object? sender, EventArgs e)
    {
        logger.LogInformation("OnExpiredTimerTick");
        var utcNow = DateTime.UtcNow;
        // Handlers of TransactionEntityExpired must not add to TransactionEntities during this
        // loop, because adding to a Dictionary while it is enumerated throws
        // InvalidOperationException.
        foreach (var (transactionId, transactionEntity) in TransactionEntities)
        {
            // Expired entities stay in the map, so each one is reported again on every tick until
            // OnTmsRestApiServiceTransactionRemoved drops it. Example: with ValidTo at 10:00:00
            // UTC, ticks at 10:00:05 and 10:00:20 both raise the event.
            if (transactionEntity.ValidTo < utcNow) TransactionEntityExpired?.Invoke(this, transactionId);
        }
    }
    
    /// <summary>
    /// Encrypts, wraps, signs and posts, and each step runs only if the one before returned a
    /// non-blank string. When encryption or signing gives a blank result, nothing is sent, the
    /// failure is logged and TmsApiError.NotSuccessful is returned.
    /// </summary>
    private async Task<TmsApiError> PostResponseAsync(Transaction transaction, string transactionHash, SecureString responseOrPassword)
    {
        var apiError = TmsApiError.None;
        var transactionId = transaction.TransactionData.TransactionId;
        // Raised before any card work, so listeners see the answer as posted even when encryption
        // or signing then fails.
        TransactionEntityPosted?.Invoke(this, transactionId);
        var publicCertificate =  transaction.ApplicationData.PubCert;
        // The answer is encrypted for the certificate supplied with the transaction's application
        // data.
        var encryptedResponse = await smartCardServiceAdapter.EncryptAsync(responseOrPassword, publicCertificate).ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(encryptedResponse))
        {
            var response = new Response
            {
                EncryptedResponse = encryptedResponse,
                TransactionHash = transactionHash
            };
            // The signature covers the Response, which holds both the ciphertext and the
            // transaction hash.
            var signature = await smartCardServiceAdapter.SignAsync(response).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(signature))
            {
                var clientResponse = new ClientResponse
                {
                    Response  = response,
                    Signature = signature
                };
                // This is the only path where the server's result replaces None.
                apiError = await tmsRestApiService.PostValidateTransactionAsync(transactionId, clientResponse).ConfigureAwait(true);
            }
            else
            {
                logger.LogError("Error - Sign the encrypted response was not successful.");
                apiError = TmsApiError.NotSuccessful;
            }
        }
        else
        {
            logger.LogError("Error - Encrypt the response was not successful.");
            apiError = TmsApiError.NotSuccessful;
        }

        return apiError;
    }

    private void OnTmsRestApiServiceTransactionRemoved(object? sender, string id)
    {
        // Removing an id that isn't present is a no-op for the Dictionary, but the Removed event
        // is still raised.
        TransactionEntities.Remove(id);
        TransactionEntityRemoved?.Invoke(this, id);
    }

    private void OnTmsRestApiServiceTransactionAdded(object? sender, (string id, Transaction transaction) addedTransactionTuple)
    {
        // The entity is built from tmsRestApiService.Transactions and not from the tuple's
        // transaction, so that collection must already hold the id when this event fires.
        var addedTransactionEntity = CreateTransactionEntity(addedTransactionTuple.id);
        // Add throws ArgumentException if the id is already present, for example when the same
        // transaction is announced twice.
        TransactionEntities.Add(addedTransactionTuple.id, addedTransactionEntity);
        TransactionEntityAdded?.Invoke(this, addedTransactionTuple.id);
    }

    /// <summary>
    /// Picks the entity type by an exact, case-sensitive match on TransactionType. Any other value,
    /// including a different casing, is logged and thrown as NotImplementedException, which leaves
    /// this method and whichever handler or constructor called it.
    /// </summary>
    private TransactionEntity CreateTransactionEntity(string transactionId)
    {
        TransactionEntity transactionEntity;
        var transaction = tmsRestApiService.Transactions[transactionId].transaction;
        switch (transaction.TransactionData.TransactionType)
        {
            case "confirmation":
                transactionEntity = CreateConfirmationTransactionEntity(transactionId, transaction.TransactionData);
                break;
            case "ebics":
                transactionEntity = CreateEbicsTransactionEntity(transactionId, transaction.TransactionData);
                break;
            default:
                var exception = new NotImplementedException("Unknown Transaction Type");
                logger.LogError("Error (Exception) - " + exception.Message);
                throw exception;
        }

        return transactionEntity;
    }

    /// <summary>
    /// Requires ConfirmationData for a confirmation transaction. ValidTo comes from the UTC form of
    /// Timeout, which the expiry timer compares with DateTime.UtcNow.
    /// </summary>
    private static ConfirmationTransactionEntity CreateConfirmationTransactionEntity(string transactionId, TransactionData transactionData)
    {
        var displayData = transactionData.ConfirmationData!.DisplayData;
        // The new list is a copy, so the deferred queries below are unaffected by later changes to
        // the DTO's collection.
        var displayDataTransactionInformation = new List<TransactionInformation>(displayData.TransactionInformation);
        var transactionValues = GetTransactionValueEntities(displayDataTransactionInformation);

        // Keeps the first three rows by OverviewPos. Example: OverviewPos values 2, none, 1, 4, 3
        // give the rows at positions 1, 2 and 3.
        var overviewValues = GetTransactionOverviewValueEntities(displayDataTransactionInformation).Take(3);
        return new ConfirmationTransactionEntity(
            transactionId, 
            transactionData.Timeout.UtcDateTime,
            displayData.TransactionTitle,
            displayData.TransactionDescription, 
            displayData.TransactionConfirmBtnTitle,
            displayData.TransactionDeclineBtnTitle,
            displayData.TransactionConfirmMessage,
            displayData.TransactionDeclineMessage,
            displayData.TransactionTimeoutMessage,
            overviewValues, 
            transactionValues);
    }

    /// <summary>
    /// Builds rows the same way as the confirmation case, and adds the Ebics key id, the key name
    /// and the password-input flag; requires EbicsData to be present.
    /// </summary>
    private static EbicsTransactionEntity CreateEbicsTransactionEntity(string transactionId, TransactionData transactionData)
    {
        var displayData = transactionData.EbicsData!.DisplayData;
        var displayDataTransactionInformation = new List<TransactionInformation>(displayData.TransactionInformation);
        var transactionValues = GetTransactionValueEntities(displayDataTransactionInformation);
        var overviewValues = GetTransactionOverviewValueEntities(displayDataTransactionInformation).Take(3);

        var enforcePasswordInput = transactionData.EbicsData.EnforcePasswordInput;
        return new EbicsTransactionEntity(
            transactionId, 
            transactionData.EbicsData.EbicsKeyId,
            displayData.TransactionTitle, 
            displayData.TransactionDescription, 
            displayData.TransactionConfirmBtnTitle, 
            displayData.TransactionDeclineBtnTitle, 
            displayData.TransactionConfirmMessage,
            displayData.TransactionDeclineMessage,
            displayData.TransactionTimeoutMessage,
            transactionData.EbicsData.EbicsKeyName!, 
            enforcePasswordInput, 
            transactionData.Timeout.UtcDateTime, 
            overviewValues, 
            transactionValues);
    }

    /// <summary>
    /// Returns a deferred query that runs each time the entity enumerates it, creating new
    /// TransactionValueEntity objects on each pass. Rows without OverviewPos are dropped. OrderBy
    /// is stable, so rows with equal positions keep their input order. Titles are upper-cased with
    /// the current UI culture.
    /// </summary>
    private static IEnumerable<TransactionValueEntity> GetTransactionOverviewValueEntities(IEnumerable<TransactionInformation> displayDataTransactionInformation)
    {
        return displayDataTransactionInformation
            .OrderBy(x => x.OverviewPos)
            .Where(transactionInformation => transactionInformation.OverviewPos != null)
            .Select(transactionInformation => 
                new TransactionValueEntity(transactionInformation.Title.ToUpper(CultureInfo.CurrentUICulture), transactionInformation.Text));
    }

    /// <summary>
    /// Follows the same rules as the overview query, but orders and filters by Pos and has no count
    /// limit, so it yields every detail row.
    /// </summary>
    private static IEnumerable<TransactionValueEntity> GetTransactionValueEntities(IEnumerable<TransactionInformation> displayDataTransactionInformation)
    {
        return displayDataTransactionInformation
            .OrderBy(x => x.Pos)
            .Where(transactionInformation => transactionInformation.Pos != null)
            .Select(transactionInformation => 
                new TransactionValueEntity(transactionInformation.Title.ToUpper(CultureInfo.CurrentUICulture), transactionInformation.Text));
    }

    private void InitializeTransactionEntities()
    {
        TransactionEntities = new Dictionary<string, TransactionEntity>();
        foreach (var id in tmsRestApiService.Transactions.Keys)
        {
            var transactionEntity = CreateTransactionEntity(id);
            TransactionEntities.Add(id, transactionEntity);
        }
        logger.LogInformation("Count of TransactionEntities = {0}.", TransactionEntities.Count);
    }
}
