/*
 * A smart card of the user settings, keyed by its serial number, with the passwords kept for it.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos
{
    public class SmartCard
    {
        public string SerialNumber { get; set; }

        public Passwords Passwords { get; set; } = new Passwords();
    }
}
