/*
 * Reports whether update checking is enabled and asynchronously fetches an update notice as an
 * UpdateNotificationEntity.
 */
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using System.Threading.Tasks;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public interface IUpdateNotificationService
    {
        bool IsUpdateCheckEnabled { get; }

        Task<UpdateNotificationEntity> TryGetApplicationUpdateNotificationAsync();
    }
}
