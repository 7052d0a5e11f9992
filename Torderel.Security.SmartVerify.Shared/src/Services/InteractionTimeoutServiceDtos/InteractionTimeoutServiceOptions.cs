/*
 * Inactivity timeout, in minutes, bound from the InteractionTimeoutServiceOptions section.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.InteractionTimeoutServiceDtos
{
    public class InteractionTimeoutServiceOptions
    {
        public double InteractionTimeout { get; set; }
    }
}
