/*
 * The user settings file: its version, the smart cards with their stored passwords, the logging
 * settings and the proxy settings with the protected password. Each part starts empty, so a
 * missing file or part gives empty settings.
 */
using System.Collections.Generic;

namespace Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos
{
    public class UserSettings
    {
        public int Version { get; set; }

        public List<SmartCard> SmartCards { get; set; } = new List<SmartCard>();

        public LoggingSettings Logging { get; set; } = new LoggingSettings();

        public ProxySettings ProxySettings { get; set; } = new ProxySettings();
    }
}
