/*
 * The part of the Logging section that the program reads itself: File:Path, the log file's path,
 * which may hold environment variables such as %LOCALAPPDATA%.
 */
namespace Torderel.Security.SmartVerify.Shared.Services.AppSettingsServiceDtos
{
    public class LoggingOptions
    {
        public LogFileOptions File { get; set; } = new LogFileOptions();
    }

    public class LogFileOptions
    {
        public string Path { get; set; }
    }
}
