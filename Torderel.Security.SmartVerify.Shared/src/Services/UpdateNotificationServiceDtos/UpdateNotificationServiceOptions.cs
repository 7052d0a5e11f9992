/*
 * Whether update checks run, and the address of the update feed, bound from the
 * UpdateNotificationServiceOptions section.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.UpdateNotificationServiceDtos
{
    public class UpdateNotificationServiceOptions
    {
        public bool AutoUpdate { get; set; }

        public string UpdateUri { get; set; }
    }
}
