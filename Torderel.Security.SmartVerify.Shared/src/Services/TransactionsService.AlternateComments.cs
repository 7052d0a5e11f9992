/*
 * Keeps a map of display entities for the transactions held by the REST service and sends the
 * user's answer to one of them. On construction it subscribes to the service's added and removed
 * events, builds an entity for every transaction already present, and starts a 15-second
 * dispatcher timer that reports entities past their ValidTo. Entities are built by transaction
 * type, with detail rows ordered by position and at most three overview rows. An answer is
 * encrypted for the transaction's public certificate, combined with the transaction hash, signed
 * through the smart card adapter and posted to the server.
 */
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Security;
using System.Windows.Threading;

namespace Torderel.Security.SmartVerify.Shared.Services;

public class TransactionsService : ITransactionsService
{
    private readonly ITmsRestApiService tmsRestApiService;
    private readonly ISmartCardServiceAdapter smartCardServiceAdapter;
    private readonly ILogger<TransactionsService> logger;

    /// <summary>
    /// Because it is created on the constructing thread, Tick runs through that thread's
    /// dispatcher, and the expiry scan reads TransactionEntities there.
    /// </summary>
    private readonly DispatcherTimer expiredTimer;

    /// <summary>
    /// Set once the managed dispose path has run, so a second Dispose does nothing.
    /// </summary>
    private bool isDisposed;

    public TransactionsService(ILogger<TransactionsService> logger, ITmsRestApiService tmsRestApiService, ISmartCardServiceAdapter smartCardServiceAdapter)
    {
        this.tmsRestApiService = tmsRestApiService;
        this.smartCardServiceAdapter = smartCardServiceAdapter;
        this.logger = logger;
        logger.LogInformation("Constructor");
        tmsRestApiService.TransactionAdded += OnTmsRestApiServiceTransactionAdded;
        tmsRestApiService.TransactionRemoved += OnTmsRestApiServiceTransactionRemoved;
        // Builds entities for the transactions already held; an unknown transaction type throws
        // and the constructor fails.
        InitializeTransactionEntities();

        // IsEnabled set to true starts the timer immediately; the first Tick arrives only after 15
        // seconds, after the handler below is attached.
        expiredTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15), IsEnabled = true };
        expiredTimer.Tick += OnExpiredTimerTick;
    }

    /// <summary>
    /// Uses the same ids as tmsRestApiService.Transactions; after construction it is changed only
    /// by the added and removed handlers.
    /// </summary>
    public IDictionary<string, TransactionEntity> TransactionEntities { get; private set; }

    public async Task<TmsApiError> RespondTransactionAsync(string transactionId, SecureString responseOrPassword)
    {
        logger.LogInformation("RespondTransactionAsync");
        // The value pairs the transaction with its hash; the hash is placed in the signed response
        // to tie the answer to this transaction.
        var (transaction, transactionHash) = tmsRestApiService.Transactions[transactionId];
        // ConfigureAwait(true) resumes on the captured context, so the caller continues on the
        // thread context it started from.
        var result = await PostResponseAsync(transaction, transactionHash, responseOrPassword).ConfigureAwait(true);
        logger.LogInformation("End: {0}", nameof(RespondTransactionAsync));

        return result;
    }

    public async Task<TmsApiError> UpdateTransactionsAsync()
    {
        logger.LogInformation("UpdateTransactionsAsync");
        var apiError = TmsApiError.None;
        // The server is contacted only while the card is authenticated; otherwise TmsApiError.None
        // is returned unchanged.
        if (smartCardServiceAdapter.IsAuthenticated) apiError = await tmsRestApiService.UpdateTransactionsAsync().ConfigureAwait(true);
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
        // Expired handlers must not add to TransactionEntities while this loop runs, since adding
        // to a Dictionary during enumeration throws InvalidOperationException.
        foreach (var (transactionId, transactionEntity) in TransactionEntities)
        {
            // Nothing is removed here, so an expired entity is reported on every tick until the
            // removed handler drops it. Example: with ValidTo at 09:30:00 UTC, ticks at 09:30:10
            // and 09:30:25 both raise the event.
            if (transactionEntity.ValidTo < utcNow) TransactionEntityExpired?.Invoke(this, transactionId);
        }
    }
    
    /// <summary>
    /// Runs encrypt, wrap, sign and post in order, each step only after the previous one returned a
    /// non-blank string. If encryption or signing gives a blank result, nothing is posted, an error
    /// is logged and NotSuccessful is returned.
    /// </summary>
    private async Task<TmsApiError> PostResponseAsync(Transaction transaction, string transactionHash, SecureString responseOrPassword)
    {
        var apiError = TmsApiError.None;
        var transactionId = transaction.TransactionData.TransactionId;
        // Raised before encryption, so listeners learn of the post even if the card steps then
        // fail.
        TransactionEntityPosted?.Invoke(this, transactionId);
        var publicCertificate =  transaction.ApplicationData.PubCert;
        // The plaintext answer stays in the SecureString until the adapter encrypts it for the
        // transaction's certificate.
        var encryptedResponse = await smartCardServiceAdapter.EncryptAsync(responseOrPassword, publicCertificate).ConfigureAwait(true);
        if (!string.IsNullOrWhiteSpace(encryptedResponse))
        {
            var response = new Response
            {
                EncryptedResponse = encryptedResponse,
                TransactionHash = transactionHash
            };
            // The signed Response carries both the ciphertext and the transaction hash.
            var signature = await smartCardServiceAdapter.SignAsync(response).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(signature))
            {
                var clientResponse = new ClientResponse
                {
                    Response  = response,
                    Signature = signature
                };
                // Only a completed post lets the server's result replace None.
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
        // Remove returns false for an unknown id, but the event is raised anyway.
        TransactionEntities.Remove(id);
        TransactionEntityRemoved?.Invoke(this, id);
    }

    private void OnTmsRestApiServiceTransactionAdded(object? sender, (string id, Transaction transaction) addedTransactionTuple)
    {
        // The entity is built from tmsRestApiService.Transactions and not from the tuple's
        // transaction, so the id must already be in that collection when the event fires.
        var addedTransactionEntity = CreateTransactionEntity(addedTransactionTuple.id);
        // Throws ArgumentException if the id is already mapped, for example when the same
        // transaction is announced twice.
        TransactionEntities.Add(addedTransactionTuple.id, addedTransactionEntity);
        TransactionEntityAdded?.Invoke(this, addedTransactionTuple.id);
    }

    /// <summary>
    /// Matches TransactionType exactly and case-sensitively against the two known values. Anything
    /// else is logged and thrown as NotImplementedException, which leaves this method and its
    /// caller, whether the added handler or initialization.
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
    /// Requires ConfirmationData. ValidTo comes from the UTC form of Timeout, which matches the
    /// DateTime.UtcNow comparison in the expiry scan.
    /// </summary>
    private static ConfirmationTransactionEntity CreateConfirmationTransactionEntity(string transactionId, TransactionData transactionData)
    {
        var displayData = transactionData.ConfirmationData!.DisplayData;
        // Copying into a new list keeps the deferred queries independent of later changes to the
        // DTO's collection.
        var displayDataTransactionInformation = new List<TransactionInformation>(displayData.TransactionInformation);
        var transactionValues = GetTransactionValueEntities(displayDataTransactionInformation);

        // At most three rows, lowest OverviewPos first. Example: positions 5, none, 2, 3, 1 give
        // the rows at positions 1, 2 and 3.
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
    /// Builds rows as in the confirmation case, plus the Ebics key id and name and the
    /// enforced-password flag; requires EbicsData.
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
    /// Deferred: the query runs each time the entity enumerates it and creates new
    /// TransactionValueEntity objects on each run. Rows without OverviewPos are dropped. Equal
    /// positions keep their input order because OrderBy is stable. Titles are upper-cased in the
    /// current UI culture.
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
    /// Follows the overview rules but uses Pos and keeps every positioned row.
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
