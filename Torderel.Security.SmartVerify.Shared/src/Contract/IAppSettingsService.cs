/*
 * Gives read-only access to the log file directory and the application's file version information.
 */
using System.Diagnostics;

namespace Torderel.Security.SmartVerify.Shared.Contract
{
    public interface IAppSettingsService
    {
        string LogFileDirectory { get; }

        FileVersionInfo FileVersionInfo { get; }
    }
}
