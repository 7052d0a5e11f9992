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
    /// View model of ConfigurationUserControl. Its properties hold the edits, which Show fills
    /// from the user settings held by IUserSettingsService and SaveAsync writes into them.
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

        private bool useProxy;
        private string hostname;
        private int port;
        private string userName;
        private bool bypassOnLocal;
        private string logLevel;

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
            get => useProxy;
            set => SetProperty(ref useProxy, value);
        }

        public string Hostname
        {
            get => hostname;
            set => SetProperty(ref hostname, value);
        }

        public int Port
        {
            get => port;
            set => SetProperty(ref port, value);
        }

        public string UserName
        {
            get => userName;
            set => SetProperty(ref userName, value);
        }

        public bool BypassOnLocal
        {
            get => bypassOnLocal;
            set => SetProperty(ref bypassOnLocal, value);
        }

        /// <summary>
        /// Gets the names of the log levels to choose from.
        /// </summary>
        public string[] LogLevels { get; } = Enum.GetNames<Microsoft.Extensions.Logging.LogLevel>();

        /// <summary>
        /// Gets or sets the default log level.
        /// </summary>
        public string LogLevel
        {
            get => logLevel;
            set => SetProperty(ref logLevel, value);
        }

        public string LogFileDirectory { get; }

        public ICommand SaveCommand { get; }

        /// <inheritdoc />
        public void Show()
        {
            var proxySettings = userSettingsService.ProxySettings;
            UseProxy = proxySettings.UseProxy;
            Hostname = proxySettings.Hostname;
            Port = proxySettings.Port;
            UserName = proxySettings.UserName;
            BypassOnLocal = proxySettings.BypassOnLocal;
            LogLevel = userSettingsService.LoggingSettings.LogLevel.TryGetValue(DefaultLogLevelKey, out var defaultLogLevel) ? defaultLogLevel : null;
        }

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
        /// Writes the edits into the user settings, saves them and applies the proxy; an empty
        /// password keeps the saved one, and no chosen log level keeps the saved level.
        /// </summary>
        internal async Task SaveAsync(SecureString proxyPassword)
        {
            logger.LogInformation(nameof(SaveAsync));

            var proxySettings = userSettingsService.ProxySettings;
            proxySettings.UseProxy = UseProxy;
            proxySettings.Hostname = Hostname;
            proxySettings.Port = Port;
            proxySettings.UserName = UserName;
            proxySettings.BypassOnLocal = BypassOnLocal;
            if (LogLevel != null)
            {
                userSettingsService.LoggingSettings.LogLevel[DefaultLogLevelKey] = LogLevel;
            }

            if (!proxyPassword.IsNullOrEmpty())
            {
                proxySettings.UserPassword = proxyPassword;
            }

            await userSettingsService.SaveAsync().ConfigureAwait(true);
            ApplyProxySettings();
        }
    }
}
