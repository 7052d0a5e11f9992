/*
 * Reads from configuration whether the app should check for updates and, when asked, downloads and
 * parses the update feed at the configured URI into an update notification. The enabled flag is
 * read once in the constructor. Each call to TryGetApplicationUpdateNotificationAsync fetches
 * again and returns null on the failures it handles.
 */
using System.Text.Json;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Shared.Services.UpdateNotificationServiceDtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torderel.Security.SmartVerify.Shared.Services;

public class UpdateNotificationService : IUpdateNotificationService
{
    private readonly ILogger<UpdateNotificationService> logger;
    private readonly IOptions<UpdateNotificationServiceOptions> options;
    private readonly IHttpClientService httpClientService;
    private bool isDisposed;

    public UpdateNotificationService(ILogger<UpdateNotificationService> logger,
        IOptions<UpdateNotificationServiceOptions> options, IHttpClientService httpClientService)
    {
        this.logger = logger;
        this.options = options;
        this.httpClientService = httpClientService;
        logger.LogInformation("Constructor");

        Initialize();
    }

    public bool IsUpdateCheckEnabled { get; private set; }

    /// <summary>
    /// Returns null after logging when the GET throws HttpRequestException, when the JSON is
    /// malformed, or when the body is a JSON null, which makes the update! access throw
    /// NullReferenceException. Other exceptions, such as TaskCanceledException from an HttpClient
    /// timeout, are not caught and reach the caller.
    /// </summary>
    public async Task<UpdateNotificationEntity?> TryGetApplicationUpdateNotificationAsync()
    {
        logger.LogInformation("TryGetApplicationUpdateNotificationAsync");
        var requestUri = options.Value.UpdateUri;
        UpdateNotificationEntity? updateNotification = null;
        try
        {
            logger.LogInformation("requestUri: {0}", requestUri);
            // Uses the default JsonSerializer options, so the JSON property names must match the
            // Update members exactly, including case.
            var update = await JsonSerializer.DeserializeAsync<Update>(await httpClientService.HttpClient.GetStreamAsync(requestUri).ConfigureAwait(true)).ConfigureAwait(true);
            Version.TryParse(update!.ApplicationVersion, out var version);
            updateNotification = new UpdateNotificationEntity(update!.UpdateText!, update!.DownloadLink!, version!);
        }
        catch (HttpRequestException httpRequestException)
        {
            logger.LogError("Error (Exception) + " + httpRequestException.Message + " - An error occurred on GET {0}", requestUri);
        }
        catch (JsonException jsonException)
        {
            logger.LogError("Error (Exception) + " + jsonException.Message + " - UpdateDto could not be deserialized.");
        }
        catch (NullReferenceException nullReferenceException)
        {
            logger.LogError("Error (Exception) + " + nullReferenceException.Message + " - UpdateDto could not be deserialized.");
        }

        logger.LogInformation("End: {0}", nameof(TryGetApplicationUpdateNotificationAsync));

        return updateNotification;
    }

    public void Dispose()
    {
        logger.LogInformation("Dispose");
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only sets the flag; the service holds nothing to release.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing && !isDisposed)
        {
            isDisposed = true;
        }
    }

    /// <summary>
    /// AutoUpdate is copied once, so IsUpdateCheckEnabled reflects the value present at
    /// construction.
    /// </summary>
    private void Initialize()
    {
        IsUpdateCheckEnabled = options.Value.AutoUpdate;
    }
}
