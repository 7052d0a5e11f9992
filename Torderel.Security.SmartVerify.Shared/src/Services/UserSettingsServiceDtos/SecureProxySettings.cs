/*
 * Proxy settings as IUserSettingsService hands them out, the password in clear as a SecureString.
 */
using System.Security;

namespace Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos
{
    public class SecureProxySettings
    {
        public bool UseProxy { get; set; }

        public string Hostname { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public SecureString UserPassword { get; set; } = new SecureString();

        public bool BypassOnLocal { get; set; }
    }
}
