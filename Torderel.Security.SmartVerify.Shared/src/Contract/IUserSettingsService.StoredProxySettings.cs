/*
 * Contract for loading and saving user settings asynchronously, exposing proxy, logging and smart
 * card settings.
 */
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public interface IUserSettingsService
    {
        Task LoadAsync();

        Task SaveAsync();

        ProxySettings ProxySettings { get; }

        LoggingSettings LoggingSettings { get; }

        /// <summary>
        /// A concurrent dictionary lets several threads add or remove cards without their own
        /// locking.
        /// </summary>
        ConcurrentDictionary<string, SmartCard> SmartCards { get; }
    }
}
