/*
 * User settings that are loaded and saved asynchronously: proxy settings, logging settings, and
 * smart cards kept in a ConcurrentDictionary keyed by string, which allows access from several
 * threads.
 */
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    // Without the alias, SmartCard would name the namespace Torderel.Security.SmartVerify.SmartCard.
    using SmartCard = Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos.SmartCard;

    public interface IUserSettingsService
    {
        Task LoadAsync();

        Task SaveAsync();

        SecureProxySettings ProxySettings { get; }

        LoggingSettings LoggingSettings { get; }

        ConcurrentDictionary<string, SmartCard> SmartCards { get; }
    }
}
