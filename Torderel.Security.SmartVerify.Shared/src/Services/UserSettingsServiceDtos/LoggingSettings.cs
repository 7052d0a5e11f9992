/*
 * Logging settings of the user settings file. The program adds that file as a configuration
 * source over appsettings.json, so LogLevel (category name to level name, such as "Default" to
 * "Information") overrides the Logging section's own LogLevel.
 */
using System.Collections.Generic;

namespace Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos
{
    public class LoggingSettings
    {
        public Dictionary<string, string> LogLevel { get; set; } = new Dictionary<string, string>();
    }
}
