/*
 * Keeps a local copy of remote transactions in sync with a REST endpoint and posts client
 * responses back to it, returning a TmsApiError value instead of throwing for the HTTP and JSON
 * exception types it catches. UpdateTransactionsAsync gets an access token and sets it as the
 * bearer header on the shared HttpClient. It then fetches the list of transaction ids and
 * reconciles the Transactions dictionary: ids no longer listed are removed, and new ids are
 * fetched, hashed and added, raising TransactionRemoved and TransactionAdded. The HttpClient is
 * rebuilt whenever the client service reports a configuration change, and it is released in
 * Dispose.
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
  ///   This implementation of the <see cref="ITmsRestApiService" /> communicates by HTTP REST over TLS and needs a
  ///   authentication token.
  /// </summary>
  public class TmsRestApiService : ITmsRestApiService
  {
    private readonly ILogger<TmsRestApiService> logger;
    private readonly IAuthenticationTokenService authenticationTokenService;
    private readonly IHttpClientService httpClientService;
    private readonly IOptions<Shared.Services.TmsRestApiServiceDtos.TmsRestApiServiceOptions> options;

    /// <summary>
    /// Shared by every request. PostValidateTransactionAsync sets no token itself, so it uses
    /// whatever bearer header the last UpdateTransactionsAsync put on the current instance.
    /// </summary>
    private HttpClient httpClient;
    /// <summary>
    /// Makes a second explicit Dispose a no-op apart from the log line.
    /// </summary>
    private bool isDisposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="TmsRestApiService"/> class.
    /// </summary>
    /// <param name="logger">A generic interface for logging</param>
    /// <param name="authenticationTokenService">Get authentication token service</param>
    /// <param name="httpClientService">HTTP client service</param>
    /// <param name="options">Options for the TMS REST API service</param>
    public TmsRestApiService(ILogger<TmsRestApiService> logger, IAuthenticationTokenService authenticationTokenService, IHttpClientService httpClientService,
      IOptions<Shared.Services.TmsRestApiServiceDtos.TmsRestApiServiceOptions> options)
    {
      this.logger = logger;
      this.authenticationTokenService = authenticationTokenService;
      this.httpClientService = httpClientService;
      this.options = options;

      // Each configuration change rebuilds the client. Dispose removes this handler so a disposed
      // instance stops reacting to changes.
      this.httpClientService.ConfigurationChanged += this.HttpClientServiceOnConfigurationChanged;

      // Must be a ConcurrentDictionary even though the property is typed IDictionary, because
      // UpdateTransactionsInternAsync casts it back to call TryRemove.
      this.Transactions = new ConcurrentDictionary<string, (Transaction transaction, string transactionSum)>();

      // Creates the first client so httpClient is set before any request method runs.
      this.UpdateHttpClient();
    }

    /// <inheritdoc />
    public IDictionary<string, (Transaction transaction, string transactionSum)> Transactions { get; }

    /// <inheritdoc />
    public event EventHandler<(string transactionId, Transaction transaction)> TransactionAdded;

    /// <inheritdoc />
    public event EventHandler<string> TransactionRemoved;

    /// <inheritdoc />
    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public async Task<TmsApiError> UpdateTransactionsAsync()
    {
      this.logger.LogInformation("Begin: {0}", nameof(this.UpdateTransactionsAsync));

      TmsApiError result;
      // Get new Accesstoken and add to httpClient Authorization Header
      var accessToken = await this.authenticationTokenService.GetAccessTokenAsync().ConfigureAwait(true);
      // On an empty or whitespace token, nothing is fetched and every cached transaction is
      // dropped with a TransactionRemoved event for each.
      if (!string.IsNullOrWhiteSpace(accessToken))
      {
        // Sets the default Authorization header on the client, so it also applies to later
        // requests on this same instance, including validation posts.
        this.httpClient.SetBearerToken(accessToken);

        var (tmsApiError, transactionIds) = await this.GetTransactionIdsAsync().ConfigureAwait(true);
        // The dictionary is reconciled only when the id list was fetched without error. On failure
        // the cached transactions stay as they were.
        if (object.Equals(tmsApiError, TmsApiError.None))
        {
          tmsApiError = await this.UpdateTransactionsInternAsync(transactionIds).ConfigureAwait(true);
        }

        result = tmsApiError;
      }
      else
      {
        result = TmsApiError.Authentication;
        this.logger.LogWarning("Update transactions not successful. No AccessToken.");
        this.RemoveAllTransactions();
      }

      this.logger.LogInformation("End: {0}", nameof(this.UpdateTransactionsAsync));
      return result;
    }

    /// <inheritdoc />
    public async Task<TmsApiError> PostValidateTransactionAsync(string transactionId, ClientResponse clientResponse)
    {
      this.logger.LogInformation("Begin: {0}", nameof(this.PostValidateTransactionAsync));

      var result = TmsApiError.None;
      // A null options argument means the serializer's default settings are used.
      var content = JsonSerializer.Serialize(clientResponse, null);
      using var post = new StringContent(content, Encoding.UTF8, "application/json");

      try
      {
        // The path is built by plain concatenation and resolved against BaseAddress. Separators
        // such as slashes must already be in the option values: "tx/" + "42" + "/validate" gives
        // "tx/42/validate".
        var relativeUri = this.options.Value.TransactionRequestUri + transactionId + this.options.Value.ValidateTransactionUri;
        using var response = await this.httpClient.PostAsync(relativeUri, post).ConfigureAwait(true);
        // A non-success status does not throw, so it is mapped here to NotSuccessful. Only
        // transport failures reach the catch below.
        if (!response.IsSuccessStatusCode)
        {
          this.logger.LogWarning("PostValidateTransaction was not successful. StatusCode: {0} - Reason: {1}", response.StatusCode, response.ReasonPhrase);
          result = TmsApiError.NotSuccessful;
        }
      }
      catch (HttpRequestException e)
      {
        this.logger.LogError(e, "An error occurred on POST {0}{1}", this.options.Value.BaseUri, this.options.Value.TransactionRequestUri + transactionId + this.options.Value.ValidateTransactionUri);
        result = TmsApiError.HttpRequest;
      }

      this.logger.LogInformation("End: {0}", nameof(this.PostValidateTransactionAsync));
      return result;
    }

    /// <summary>
    /// Dispose internal resources
    /// </summary>
    /// <param name="disposing"><see langword="True" /> if explicitly called by client code. <see langword="False" /> if called by GC.</param>
    protected virtual void Dispose(bool disposing)
    {
      this.logger.LogInformation(nameof(this.Dispose));
      // Only an explicit Dispose releases anything. The finalizer path (disposing false) just
      // logs.
      if (disposing && !this.isDisposed)
      {
        this.httpClientService.ConfigurationChanged -= this.HttpClientServiceOnConfigurationChanged;
        this.httpClient?.Dispose();
        this.httpClient = null;

        this.isDisposed = true;
      }
    }

    /// <summary>
    /// This method is used to update the HttpClient if the service has been changed
    /// </summary>
    /// <param name="sender">not defined</param>
    /// <param name="e">not defined</param>
    private void HttpClientServiceOnConfigurationChanged(object sender, EventArgs e)
    {
      this.UpdateHttpClient();
    }

    /// <summary>
    /// This method is used to update the HttpClient for transactions
    /// </summary>
    private void UpdateHttpClient()
    {
      // The replacement client starts without the previous bearer header. Its base address is read
      // again from options, so a changed BaseUri takes effect here.
      this.httpClient?.Dispose();
      this.httpClient = this.httpClientService.CreateHttpClient();
      this.httpClient.BaseAddress = new Uri(this.options.Value.BaseUri);
    }

    /// <summary>
    ///   Gets the transaction identifiers.
    /// </summary>
    /// <returns><see cref="TmsApiError" /> and <see cref="IList{TransactionIds}" /> as tuple.</returns>
    private async Task<(TmsApiError tmsApiError, IList<string> transactionIds)> GetTransactionIdsAsync()
    {
      this.logger.LogDebug("Begin: {0}", nameof(this.GetTransactionIdsAsync));

      (TmsApiError tmsApiError, IList<string> transactionIds) result = (TmsApiError.None, new List<string>());
      try
      {
        var stream = await this.httpClient.GetStreamAsync(this.options.Value.TransactionRequestUri).ConfigureAwait(true);
        var transactionIds = await JsonSerializer.DeserializeAsync<TransactionIds>(stream).ConfigureAwait(true);
        // If the body deserializes to null, the resulting NullReferenceException is caught below
        // and reported as Deserialize.
        result.transactionIds = transactionIds.TransactionsIds;
      }
      catch (HttpRequestException e)
      {
        this.logger.LogError(e, "An error occurred on GET {0}{1}", this.options.Value.BaseUri, this.options.Value.TransactionRequestUri);
        result.tmsApiError = TmsApiError.HttpRequest;
      }
      catch (JsonException e)
      {
        this.logger.LogError(e, "TransactionIds could not be deserialized.");
        result.tmsApiError = TmsApiError.Deserialize;
      }
      catch (NotSupportedException e)
      {
        this.logger.LogError(e, "TransactionIds could not be deserialized.");
        result.tmsApiError = TmsApiError.Deserialize;
      }
      catch (NullReferenceException e)
      {
        this.logger.LogError(e, "TransactionIds could not be deserialized.");
        result.tmsApiError = TmsApiError.Deserialize;
      }

      this.logger.LogDebug("End: {0}", nameof(this.GetTransactionIdsAsync));
      return result;
    }

    /// <summary>
    ///   Gets the transaction by identifier.
    /// </summary>
    /// <param name="transactionId">The transaction identifier.</param>
    /// <returns>The <see cref="Transaction" />.</returns>
    private async Task<(Transaction transaction, string transactionSum)> GetTransactionAndHashByIdAsync(string transactionId)
    {
      // Exceptions are not caught here. UpdateTransactionsInternAsync catches them per id so that
      // one bad transaction does not abort the others.
      this.logger.LogDebug("Begin: {0}", nameof(this.GetTransactionAndHashByIdAsync));

      (Transaction transaction, string transactionSum) result = default;

      var stream = await this.httpClient.GetStreamAsync(this.options.Value.TransactionRequestUri + transactionId).ConfigureAwait(true);

      // The body is buffered because it is read twice: once to deserialize and once to hash the
      // exact bytes received.
      await using var memoryStream = new MemoryStream();
      await stream.CopyToAsync(memoryStream).ConfigureAwait(true);
      memoryStream.Position = 0;

      var transaction = await JsonSerializer.DeserializeAsync<Transaction>(memoryStream).ConfigureAwait(true);
      result.transaction = transaction;

      // Rewinds after deserialization so the hash covers the whole raw body from its first byte.
      memoryStream.Position = 0;
      result.transactionSum = memoryStream.ToSha512HexString();

      this.logger.LogDebug("End: {0}", nameof(this.GetTransactionAndHashByIdAsync));
      return result;
    }

    /// <summary>
    ///   Updates the transactions asynchronous intern.
    /// </summary>
    private async Task<TmsApiError> UpdateTransactionsInternAsync(IList<string> transactionIds)
    {
      this.logger.LogDebug("UpdateTransactionsInternAsync", transactionIds);

      var result = TmsApiError.None;

      // Removal runs before additions. Example: cached {a,b} and server {b,c} remove a here, then
      // fetch only c below. ConcurrentDictionary.Keys is a snapshot, so removing while iterating
      // is allowed.
      var removedIds = this.Transactions.Keys.Except(transactionIds);
      foreach (var removedId in removedIds)
      {
        // TryRemove returns false if another caller already removed the id, and then no event is
        // raised for it.
        if (((ConcurrentDictionary<string, (Transaction transaction, string transactionSum)>)this.Transactions).TryRemove(removedId, out _))
        {
          this.TransactionRemoved?.Invoke(this, removedId);
        }
      }

      // Only ids missing from the cache are fetched. An id already cached is not fetched again, so
      // its stored transaction and sum are not refreshed.
      var addedIds = transactionIds.Except(this.Transactions.Keys);
      foreach (var transactionId in addedIds)
      {
        // A failed id is simply not added, so it is attempted again on the next update. The
        // returned error reflects the last failure in the loop, while the other ids still get
        // processed.
        try
        {
          var (transaction, transactionSum) = await this.GetTransactionAndHashByIdAsync(transactionId).ConfigureAwait(true);
          // TryAdd fails if the id was added concurrently. In that case the fetched data is
          // discarded and no event fires.
          if (this.Transactions.TryAdd(transactionId, (transaction, transactionSum)))
          {
            this.TransactionAdded?.Invoke(this, (transactionId, transaction));
          }
        }
        catch (HttpRequestException e)
        {
          this.logger.LogError(e, "An error occurred on GET {0}{1}{2}", this.options.Value.BaseUri, this.options.Value.TransactionRequestUri, transactionId);
          result = TmsApiError.HttpRequest;
        }
        catch (JsonException e)
        {
          this.logger.LogError(e, "Transaction {0} could not be deserialized.", transactionId);
          result = TmsApiError.Deserialize;
        }
        catch (NotSupportedException e)
        {
          this.logger.LogError(e, "Transaction {0} could not be deserialized.", transactionId);
          result = TmsApiError.Deserialize;
        }
        catch (NullReferenceException e)
        {
          this.logger.LogError(e, "Transaction {0} could not be deserialized.", transactionId);
          result = TmsApiError.Deserialize;
        }
      }

      return result;
    }

    /// <summary>
    /// Remove all transactions
    /// </summary>
    private void RemoveAllTransactions()
    {
      // Iterates a snapshot of the keys, so removing inside the loop is allowed.
      // TransactionRemoved is raised for each snapshot id whether or not Remove found it.
      foreach (string transactionId in this.Transactions.Keys)
      {
        this.Transactions.Remove(transactionId);
        this.TransactionRemoved?.Invoke(this, transactionId);
      }
    }
  }
}
