/*
 * The configuration screen's view model: edits the proxy and the default log level of the user
 * settings, shows the log folder, saves the settings and applies the proxy.
 */
using System;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Utilities;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    /// <summary>
    /// View model of ConfigurationUserControl. Its properties read and write the user settings
    /// held by IUserSettingsService, which LoadAsync may replace.
    /// </summary>
    public class ConfigurationViewModel : ViewModelBase, IConfigurationViewModel
    {
        /// <summary>
        /// The LoggingSettings.LogLevel key of the default log level.
        /// </summary>
        private const string DefaultLogLevelKey = "Default";

        private readonly ILogger<ConfigurationViewModel> logger;
        private readonly IUserSettingsService userSettingsService;
        private readonly IHttpClientService httpClientService;

        public ConfigurationViewModel(
            ILogger<ConfigurationViewModel> logger,
            IUserSettingsService userSettingsService,
            IHttpClientService httpClientService,
            IAppSettingsService appSettingsService,
            ICommandFactory commandFactory)
        {
            this.logger = logger;
            this.userSettingsService = userSettingsService;
            this.httpClientService = httpClientService;
            LogFileDirectory = appSettingsService.LogFileDirectory;

            // The parameter is the proxy password box; its SecurePassword is the password.
            SaveCommand = commandFactory.CreateAsync(parameter => SaveAsync((parameter as PasswordBox)?.SecurePassword));
        }

        public bool UseProxy
        {
            get => userSettingsService.ProxySettings.UseProxy;
            set => userSettingsService.ProxySettings.UseProxy = value;
        }

        public string Hostname
        {
            get => userSettingsService.ProxySettings.Hostname;
            set => userSettingsService.ProxySettings.Hostname = value;
        }

        public int Port
        {
            get => userSettingsService.ProxySettings.Port;
            set => userSettingsService.ProxySettings.Port = value;
        }

        public string UserName
        {
            get => userSettingsService.ProxySettings.UserName;
            set => userSettingsService.ProxySettings.UserName = value;
        }

        public bool BypassOnLocal
        {
            get => userSettingsService.ProxySettings.BypassOnLocal;
            set => userSettingsService.ProxySettings.BypassOnLocal = value;
        }

        /// <summary>
        /// Gets the names of the log levels to choose from.
        /// </summary>
        public string[] LogLevels { get; } = Enum.GetNames<Microsoft.Extensions.Logging.LogLevel>();

        /// <summary>
        /// Gets or sets the default log level of the user settings.
        /// </summary>
        public string LogLevel
        {
            get => userSettingsService.LoggingSettings.LogLevel.TryGetValue(DefaultLogLevelKey, out var logLevel) ? logLevel : null;
            set => userSettingsService.LoggingSettings.LogLevel[DefaultLogLevelKey] = value;
        }

        public string LogFileDirectory { get; }

        public ICommand SaveCommand { get; }

        /// <inheritdoc />
        public void ApplyProxySettings()
        {
            var proxySettings = userSettingsService.ProxySettings;
            httpClientService.SetProxy(
                proxySettings.UseProxy ? ProxyMode.CustomProxy : ProxyMode.SystemProxy,
                proxySettings.BypassOnLocal,
                proxySettings.Hostname,
                proxySettings.Port,
                proxySettings.UserName,
                proxySettings.UserPassword);
        }

        /// <summary>
        /// Saves the settings and applies the proxy; an empty password keeps the saved one.
        /// </summary>
        private async Task SaveAsync(SecureString proxyPassword)
        {
            logger.LogInformation(nameof(SaveAsync));

            if (!proxyPassword.IsNullOrEmpty())
            {
                userSettingsService.ProxySettings.UserPassword = proxyPassword;
            }

            await userSettingsService.SaveAsync().ConfigureAwait(true);
            ApplyProxySettings();
        }
    }
}
