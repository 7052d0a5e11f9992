/*
 * Keeps a dictionary of display entities, one per transaction held by the TMS REST service, and
 * keeps it in step with that service's added and removed events, re-raising each change by id.
 * Each entity is built from the transaction's data according to its type, with all its detail rows
 * and at most three overview rows. A dispatcher timer checks every 15 seconds and raises the
 * expired event for each entity whose validity has passed. Responses go out by encrypting and
 * signing through the smart card adapter and posting through the REST service. The transaction
 * list is refreshed only while the smart card is authenticated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TransactionInformation = Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos.TransactionInformation;

namespace Torderel.Security.SmartVerify.Shared.Services
{
    public class TransactionsService : ITransactionsService
    {
        private bool isDisposed;
        private readonly ITmsRestApiService tmsRestApiService;
        private readonly ISmartCardServiceAdapter smartCardServiceAdapter;
        private readonly ILogger<TransactionsService> logger;
        /// <summary>
        /// Its Tick runs on the dispatcher of the thread that constructs the service.
        /// </summary>
        private readonly DispatcherTimer expiredTimer;

        public TransactionsService(ILogger<TransactionsService> logger, ITmsRestApiService tmsRestApiService, ISmartCardServiceAdapter smartCardServiceAdapter)
        {
            this.tmsRestApiService = tmsRestApiService;
            this.smartCardServiceAdapter = smartCardServiceAdapter;
            this.logger = logger;

            // Both handlers work by id against tmsRestApiService.Transactions, so this dictionary
            // follows that collection from here on.
            tmsRestApiService.TransactionAdded += OnTmsRestApiServiceTransactionAdded;
            tmsRestApiService.TransactionRemoved += OnTmsRestApiServiceTransactionRemoved;

            // Builds one entity per transaction the REST service already holds; an unknown
            // transaction type throws here and the constructor fails.
            InitializeTransactionEntities();

            // Created last, once TransactionEntities exists, because each tick enumerates it;
            // IsEnabled = true starts it at once, so the first check comes about 15 seconds after
            // construction.
            expiredTimer = new DispatcherTimer {Interval = TimeSpan.FromSeconds(15), IsEnabled = true};
            expiredTimer.Tick += OnExpiredTimerTick;
        }

        /// <summary>
        /// Keyed by transaction id, the same keys as tmsRestApiService.Transactions; replaced only
        /// by InitializeTransactionEntities and otherwise changed in place by the add and remove
        /// handlers.
        /// </summary>
        public IDictionary<string, TransactionEntity> TransactionEntities { get; private set; }

        public event EventHandler<string> TransactionEntityAdded;
        public event EventHandler<string> TransactionEntityRemoved;
        /// <summary>
        /// Raised on every tick for each entity past its ValidTo, so the same id repeats every 15
        /// seconds until its transaction is removed.
        /// </summary>
        public event EventHandler<string> TransactionEntityExpired;
        public event EventHandler<string> TransactionEntityPosted;

        /// <summary>
        /// Looks up the transaction and its hash by id in the REST service's collection, not in
        /// TransactionEntities, and returns whatever TmsApiError PostResponseAsync gives;
        /// ConfigureAwait(true) resumes on the captured context, such as the UI dispatcher.
        /// </summary>
        public async Task<TmsApiError> RespondTransactionAsync(string transactionId, string responseOrPassword)
        {
            Debug.Print("TransactionsService:RespondTransactionAsync:Service aufgerufen");
            logger.LogInformation(nameof(RespondTransactionAsync));

            (Transaction transaction, string transactionHash) = tmsRestApiService.Transactions[transactionId];

            return await PostResponseAsync(transaction, transactionHash, responseOrPassword).ConfigureAwait(true);
        }

        /// <summary>
        /// Asks the REST service to refresh only while the smart card adapter reports
        /// authentication; otherwise it returns TmsApiError.None without any request, so None alone
        /// doesn't show that a refresh happened.
        /// </summary>
        public async Task<TmsApiError> UpdateTransactionsAsync()
        {
            Debug.Print("TransactionsService:UpdateTransaktionsAsync:Service aufgerufen");
           logger.LogInformation(nameof(UpdateTransactionsAsync));

            TmsApiError apiError = TmsApiError.None;

            if (smartCardServiceAdapter.IsAuthenticated)
            {
                apiError = await tmsRestApiService.UpdateTransactionsAsync().ConfigureAwait(true);
            }

            return apiError;
        }

        public void Dispose()
        {
            Debug.Print("TransactionsService:Dispose:Service aufgerufen");
            logger.LogInformation(nameof(Dispose));
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Stops the timer and detaches the Tick handler and the REST service events. A second call
        /// does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Dispose(false) does nothing here.
            if (disposing)
            {
                if (!isDisposed)
                {
                    // Stopping the timer and unhooking the Tick and REST events means no further
                    // ticks or add/remove handlers run against this instance.
                    expiredTimer.Stop();
                    expiredTimer.Tick -= OnExpiredTimerTick;
                    tmsRestApiService.TransactionAdded -= OnTmsRestApiServiceTransactionAdded;
                    tmsRestApiService.TransactionRemoved -= OnTmsRestApiServiceTransactionRemoved;
                    isDisposed = true;
                }
            }
        }

        private void OnExpiredTimerTick(object sender, EventArgs e)
        {
            // UTC is used because the entities are built with Timeout.UtcDateTime.
            DateTime now = DateTime.UtcNow;

            foreach ((string id, TransactionEntity transactionEntity) in TransactionEntities)
            {
                // The test is strictly earlier than now, so an entity whose ValidTo equals now is
                // not expired yet; expired entities stay in the dictionary and the event is only a
                // notice.
                if (transactionEntity.ValidTo < now)
                {
                    TransactionEntityExpired?.Invoke(this, id);
                }
            }
        }

        /// <summary>
        /// Encrypts the answer for the transaction's certificate, signs the encrypted answer with
        /// its hash, then posts both. If encryption or signing gives an empty result, an error is
        /// logged and NotSuccessful is returned.
        /// </summary>
        private async Task<TmsApiError> PostResponseAsync(Transaction transaction, string transactionHash, string responseOrPassword)
        {
            TmsApiError apiError = TmsApiError.None;

            string transactionId = transaction.TransactionData.TransactionId;

            // Raised before encryption starts, so listeners hear of the post even when encryption,
            // signing or the request then fails.
            TransactionEntityPosted?.Invoke(this, transactionId);

            string pubCert = transaction.ApplicationData.PubCert;

            // The answer is encrypted for the public certificate in the transaction's application
            // data; a null, empty or whitespace result counts as failure.
            string encryptedResponse = await smartCardServiceAdapter.EncryptAsync(responseOrPassword, pubCert).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(encryptedResponse))
            {
                // The same Response object, holding the encrypted answer and the transaction hash,
                // is both signed and placed in the ClientResponse, so the posted content is what
                // was signed.
                Response response = new Response {EncryptedResponse = encryptedResponse, TransactionHash = transactionHash};

                string signature = await smartCardServiceAdapter.SignAsync(response).ConfigureAwait(true);
                if (!string.IsNullOrWhiteSpace(signature))
                {
                    ClientResponse clientResponse = new ClientResponse {Response = response, Signature = signature};

                    // The REST service's error is returned unchanged.
                    apiError = await tmsRestApiService.PostValidateTransactionAsync(transactionId, clientResponse).ConfigureAwait(true);
                }
                else
                {
                    logger.LogError("Sign the encrypted response was not successful.");
                    apiError = TmsApiError.NotSuccessful;
                }
            }
            else
            {
                logger.LogError("Encrypt the response was not successful.");
                apiError = TmsApiError.NotSuccessful;
            }

            return apiError;
        }

        /// <summary>
        /// Dictionary.Remove returns false for an unknown id without throwing, and the removed
        /// event is still raised in that case.
        /// </summary>
        private void OnTmsRestApiServiceTransactionRemoved(object sender, string id)
        {
            TransactionEntities.Remove(id);
            TransactionEntityRemoved?.Invoke(this, id);
        }

        /// <summary>
        /// The entity is built from tmsRestApiService.Transactions by id, not from the tuple's
        /// transaction, so the REST service must already hold the entry when it raises the event;
        /// Dictionary.Add throws ArgumentException for an id already present, and then the added
        /// event is not raised.
        /// </summary>
        private void OnTmsRestApiServiceTransactionAdded(object sender, (string id, Transaction transaction) transactionTuple)
        {
            TransactionEntity transactionEntity = CreateTransactionEntity(transactionTuple.id);
            TransactionEntities.Add(transactionTuple.id, transactionEntity);
            TransactionEntityAdded?.Invoke(this, transactionTuple.id);
        }

        private TransactionEntity CreateTransactionEntity(string transactionId)
        {
            TransactionEntity transactionEntity;

            // Type names must match exactly in lower case, "confirmation" or "ebics"; anything
            // else, null included, is logged and thrown as NotImplementedException to the caller,
            // which is the constructor or the added handler.
            Transaction transaction = tmsRestApiService.Transactions[transactionId].transaction;
            switch (transaction.TransactionData.TransactionType)
            {
                case "confirmation":
                {
                    transactionEntity = CreateConfirmationTransactionEntity(transactionId, transaction.TransactionData);

                    break;
                }
                case "ebics":
                {
                    transactionEntity = CreateEbicsTransactionEntity(transactionId, transaction.TransactionData);

                    break;
                }
                default:
                {
                    NotImplementedException notImplementedException = new NotImplementedException("Unknown Transaction Type");
                    logger.LogError(notImplementedException, notImplementedException.Message);
                    throw notImplementedException;
                }
            }

            return transactionEntity;
        }

        /// <summary>
        /// The display rows are copied into a new list so both deferred queries read a snapshot;
        /// detail rows keep every item with a Pos, while the overview keeps at most the first three
        /// by OverviewPos.
        /// </summary>
        private static ConfirmationTransactionEntity CreateConfirmationTransactionEntity(string transactionId, TransactionData transactionData)
        {
            DisplayData displayData = transactionData.ConfirmationData.DisplayData;

            List<TransactionInformation> transactionInformations = new List<TransactionInformation>(displayData.TransactionInformation);
            IEnumerable<TransactionValueEntity> transactionValueEntities = GetTransactionValueEntities(transactionInformations);

            IEnumerable<TransactionValueEntity> transactionOverviewValueEntries = GetTransactionOverviewValueEntities(transactionInformations).Take(3);

            return new ConfirmationTransactionEntity(transactionId,
                                                     transactionData.Timeout.UtcDateTime,
                                                     displayData.TransactionTitle,
                                                     displayData.TransactionDescription,
                                                     displayData.TransactionConfirmBtnTitle,
                                                     displayData.TransactionDeclineBtnTitle,
                                                     displayData.TransactionConfirmMessage,
                                                     displayData.TransactionDeclineMessage,
                                                     displayData.TransactionTimeoutMessage,
                                                     transactionOverviewValueEntries,
                                                     transactionValueEntities);
        }

        /// <summary>
        /// Same row handling as the confirmation factory; in addition it carries the EBICS key id
        /// and key name and whether password input is enforced.
        /// </summary>
        private static EbicsTransactionEntity CreateEbicsTransactionEntity(string transactionId, TransactionData transactionData)
        {
            DisplayData displayData = transactionData.EbicsData.DisplayData;

            List<TransactionInformation> transactionInformations = new List<TransactionInformation>(displayData.TransactionInformation);
            IEnumerable<TransactionValueEntity> transactionValueEntities = GetTransactionValueEntities(transactionInformations);

            IEnumerable<TransactionValueEntity> transactionOverviewValueEntries = GetTransactionOverviewValueEntities(transactionInformations).Take(3);

            bool enforcePasswordInput = transactionData.EbicsData.EnforcePasswordInput;

            return new EbicsTransactionEntity(transactionId,
                                              transactionData.EbicsData.EbicsKeyId,
                                              displayData.TransactionTitle,
                                              displayData.TransactionDescription,
                                              displayData.TransactionConfirmBtnTitle,
                                              displayData.TransactionDeclineBtnTitle,
                                              displayData.TransactionConfirmMessage,
                                              displayData.TransactionDeclineMessage,
                                              displayData.TransactionTimeoutMessage,
                                              transactionData.EbicsData.EbicsKeyName,
                                              enforcePasswordInput,
                                              transactionData.Timeout.UtcDateTime,
                                              transactionOverviewValueEntries,
                                              transactionValueEntities);
        }

        /// <summary>
        /// Orders by OverviewPos before filtering; nulls sort first under the default comparer and
        /// are then dropped. Example: OverviewPos 2, null, 1 orders to null, 1, 2 and keeps 1, 2 in
        /// that order, while equal positions keep their input order. Titles are upper-cased with
        /// the current UI culture; the query is deferred, so it runs, and a null Title throws, only
        /// when enumerated.
        /// </summary>
        private static IEnumerable<TransactionValueEntity> GetTransactionOverviewValueEntities(IEnumerable<TransactionInformation> displayDataTransactionInformation)
        {
            IEnumerable<TransactionValueEntity> transactionValueEntities =
                displayDataTransactionInformation.OrderBy(x => x.OverviewPos)
                                                 .Where(transactionInformation => transactionInformation.OverviewPos.HasValue)
                                                 .Select(transactionInformation =>
                                                             new TransactionValueEntity(transactionInformation.Title.ToUpper(CultureInfo.CurrentUICulture), transactionInformation.Text));

            return transactionValueEntities;
        }

        /// <summary>
        /// Works like the overview query but is keyed on Pos and has no count limit: every item
        /// with a Pos becomes a row, in ascending Pos.
        /// </summary>
        private static IEnumerable<TransactionValueEntity> GetTransactionValueEntities(IEnumerable<TransactionInformation> displayDataTransactionInformation)
        {
            IEnumerable<TransactionValueEntity> transactionValueEntities = displayDataTransactionInformation.OrderBy(x => x.Pos).Where(transactionInformation => transactionInformation.Pos.HasValue)
                                                                                                            .Select(transactionInformation =>
                                                                                                                        new TransactionValueEntity(
                                                                                                                            transactionInformation.Title.ToUpper(CultureInfo.CurrentUICulture),
                                                                                                                            transactionInformation.Text));

            return transactionValueEntities;
        }

        private void InitializeTransactionEntities()
        {
            // A new dictionary replaces any earlier one, and then one entity is added for each id
            // the REST service holds at this moment.
            TransactionEntities = new Dictionary<string, TransactionEntity>();

            foreach (string transactionId in tmsRestApiService.Transactions.Keys)
            {
                TransactionEntity transactionEntity = CreateTransactionEntity(transactionId);
                TransactionEntities.Add(transactionId, transactionEntity);
            }
        }
    }
}
