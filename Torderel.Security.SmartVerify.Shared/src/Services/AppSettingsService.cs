/*
 * Read-only application settings: the folder of the log file, taken from the Logging section's
 * File:Path after environment-variable expansion, and the file version information of the
 * program's entry assembly. Both are read once, at construction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services.AppSettingsServiceDtos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Torderel.Security.SmartVerify.Shared.Services
{
    public class AppSettingsService : IAppSettingsService
    {
        public AppSettingsService(ILogger<AppSettingsService> logger, IOptions<LoggingOptions> options)
        {
            // Without a File:Path the folder is null, as the program then writes no log file.
            LogFileDirectory = Path.GetDirectoryName(Environment.ExpandEnvironmentVariables(options.Value.File?.Path ?? string.Empty));
            FileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly()!.Location);
            logger.LogInformation("LogFileDirectory: {0} FileVersion: {1}", LogFileDirectory, FileVersionInfo.FileVersion);
        }

        public string LogFileDirectory { get; }

        public FileVersionInfo FileVersionInfo { get; }
    }
}
