/*
 * Fetches update information as JSON from a configured URI, turns it into an
 * UpdateNotificationEntity and exposes the configured auto-update flag. Each call creates its own
 * HttpClient through the client service and disposes it when done. Request, JSON and
 * null-reference failures are logged and give a null result.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Shared.Services.UpdateNotificationServiceDtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torderel.Security.SmartVerify.Shared.Services
{
    public class UpdateNotificationService : IUpdateNotificationService
    {
        private readonly ILogger<UpdateNotificationService> logger;
        private readonly IOptions<UpdateNotificationServiceOptions> options;
        private readonly IHttpClientService httpClientService;
        private bool isDisposed;

        public UpdateNotificationService(ILogger<UpdateNotificationService> logger,
                                         IOptions<UpdateNotificationServiceOptions> options,
                                         IHttpClientService httpClientService)
        {
            this.logger = logger;
            this.options = options;
            this.httpClientService = httpClientService;

            Initialize();
        }

        /// <summary>
        /// Read once from options.Value.AutoUpdate in the constructor and not re-read;
        /// TryGetApplicationUpdateNotificationAsync does not check it.
        /// </summary>
        public bool IsUpdateCheckEnabled { get; private set; }

        /// <summary>
        /// Returns null when the GET fails with HttpRequestException, when the body is not valid
        /// JSON for Update, or when a NullReferenceException occurs, for example when the body is
        /// the JSON literal null and update is null. Other exceptions, such as a timeout's
        /// TaskCanceledException, reach the caller.
        /// </summary>
        public async Task<UpdateNotificationEntity> TryGetApplicationUpdateNotificationAsync()
        {
            Debug.Print("UpdateNotificationService:TryGetApplicationUpdateNotificationAsync:Service aufgerufen");
            logger.LogInformation(nameof(TryGetApplicationUpdateNotificationAsync));

            string uri = options.Value.UpdateUri;

            UpdateNotificationEntity updateNotification = null;
            HttpClient httpClient = httpClientService.CreateHttpClient();
            try
            {
                Update update = await JsonSerializer.DeserializeAsync<Update>(await httpClient.GetStreamAsync(uri).ConfigureAwait(true)).ConfigureAwait(true);

                // An unparsable or missing version leaves applicationVersion null instead of
                // failing, so the entity can carry a null version.
                Version.TryParse(update.ApplicationVersion, out Version applicationVersion);

                updateNotification = new UpdateNotificationEntity(update.UpdateText, update.DownloadLink, applicationVersion);
            }
            catch (HttpRequestException httpRequestException)
            {
                logger.LogError(httpRequestException, "An error occurred on GET {0}", uri);
            }
            catch (JsonException jsonException)
            {
                logger.LogError(jsonException, "UpdateDto could not be deserialized.");
            }
            catch (NullReferenceException nullReferenceException)
            {
                logger.LogError(nullReferenceException, "UpdateDto could not be deserialized.");
            }
            finally
            {
                // Runs on every path, success or caught failure, because a new client is made for
                // each call.
                httpClient?.Dispose();
            }

            return updateNotification;
        }

        public void Dispose()
        {
            Debug.Print("UpdateNotificationService:Dispose:Service aufgerufen");
            logger.LogInformation(nameof(Dispose));
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only records disposal; the service holds no resources between calls.
                if (!isDisposed)
                {
                    isDisposed = true;
                }
            }
        }

        private void Initialize()
        {
            IsUpdateCheckEnabled = options.Value.AutoUpdate;
        }
    }
}
