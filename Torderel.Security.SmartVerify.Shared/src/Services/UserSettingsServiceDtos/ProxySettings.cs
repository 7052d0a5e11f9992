/*
 * Proxy settings as the user settings file keeps them, the password protected as Base64 text.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos
{
    public class ProxySettings
    {
        public bool UseProxy { get; set; }

        public string Hostname { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string UserPassword { get; set; }

        public bool BypassOnLocal { get; set; }
    }
}
