/*
 * Starts the WPF application around a generic host that supplies configuration, file logging and a
 * dependency injection container, which is shared through a static service provider. The
 * constructor builds the host. OnStartup lets only one running instance start the host, guarded by
 * a named system mutex. OnExit stops and disposes the host and releases the mutex, but only in
 * that instance. Configuration comes from appsettings.json in the working directory plus an
 * optional user settings file whose name is read from the host configuration.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using Torderel.Security.SmartVerify.App.ViewModels;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Services;
using Torderel.Security.SmartVerify.Shared.Services.AppSettingsServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.AuthenticationTokenServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.InteractionTimeoutServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.UpdateNotificationServiceDtos;
using Torderel.Security.SmartVerify.Shared.Services.UserSettingsServiceDtos;
using Torderel.Security.SmartVerify.SmartCard;
using Torderel.Security.SmartVerify.SmartCard.Contract;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;
using Environment = System.Environment;

namespace Torderel.Security.SmartVerify.App
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Owns the hosted services, configuration and container; it is built once in the
        /// constructor and disposed in OnExit only when this instance started it.
        /// </summary>
        private readonly IHost host;
        /// <summary>
        /// The name makes this mutex visible across processes, so a second instance finds it
        /// already existing.
        /// </summary>
        private static Mutex mutex;
        /// <summary>
        /// True only when this process created the mutex and so owns it; starting, stopping and
        /// releasing all check it.
        /// </summary>
        private bool isMutexCreated;

        public App()
        {
            host = Host.CreateDefaultBuilder()
                .ConfigureHostConfiguration(ConfigureHost)
                .ConfigureLogging(ConfigureLogging)
                .ConfigureServices(ConfigureServices)
                .ConfigureAppConfiguration(ConfigureApp)
                .Build();

            ServiceProvider = host.Services;
        }

        /// <summary>
        /// Set in the constructor so that views created from XAML, which get no constructor
        /// arguments, can resolve services; it is null until App is constructed.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; private set; }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // With initiallyOwned true, the creating thread owns the mutex at once; if the name
            // already exists, the out flag is false and this process shuts down instead of
            // starting a second host.
            mutex = new Mutex(true, "{FFD01C23-6D82-4F13-8050-B44B513EB7E1}", out isMutexCreated);
            if (isMutexCreated)
            {
                // ConfigureAwait(true) resumes on the UI thread, so base.OnStartup below runs on
                // the dispatcher after the hosted services have started.
                await host.StartAsync().ConfigureAwait(true);
            }
            else
            {
                // The flag stays false here, so OnExit neither stops the host nor releases a mutex
                // this process never owned.
                Current.Shutdown();
            }

            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (isMutexCreated)
            {
                using (host)
                {
                    // Waits here, before the process ends, up to five seconds for hosted services
                    // to stop; the using block then disposes the host. ReleaseMutex so stays on
                    // the UI thread that acquired the mutex, since a non-owning thread cannot
                    // release it.
                    host.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                }

                mutex?.ReleaseMutex();
            }

            base.OnExit(e);
        }

        private static void ConfigureHost(IConfigurationBuilder builder)
        {
            // The file is optional and reloaded on change; because it goes into the host
            // configuration, ConfigureApp can read the user settings file name from it.
            builder
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", true, true);
        }

        private static void ConfigureLogging(HostBuilderContext context, ILoggingBuilder loggingBuilder)
        {
            var logSection = context.Configuration.GetSection("Logging");

            // Any exception, such as one from a malformed path, is swallowed so the application
            // still starts, just without file logging.
            try
            {
                // With no File:Path value, no file provider is added and only the default logging
                // from CreateDefaultBuilder remains.
                var logFilePath = logSection.GetSection("File:Path").Value;

                if (!string.IsNullOrWhiteSpace(logFilePath))
                {
                    // Environment variables are expanded and the path made absolute, and then its
                    // folder is created before the file provider is added; for %TEMP%\app\log.txt,
                    // an app folder is created under the user's temp directory.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Environment.ExpandEnvironmentVariables(logFilePath))));
                    loggingBuilder.AddFile(logSection);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private static void ConfigureServices(HostBuilderContext context, IServiceCollection services)
        {
            // Transient: each resolve yields a new transaction view model, while every
            // registration below is one shared instance for the host's lifetime.
            services.AddTransient<IConfirmationTransactionViewModel, ConfirmationTransactionViewModel>();
            services.AddTransient<IEbicsTransactionViewModel, EbicsTransactionViewModel>();

            services.AddSingleton<IMenuBarViewModel, MenuBarViewModel>();
            services.AddSingleton<IConfigurationViewModel, ConfigurationViewModel>();
            services.AddSingleton<IOverviewViewModel, OverviewViewModel>();
            services.AddSingleton<IPaymentOrderViewModel, PaymentOrderViewModel>();
            services.AddSingleton<ILegalViewModel, LegalViewModel>();
            services.AddSingleton<IMainViewModel, MainViewModel>();
            services.AddSingleton<ILoginViewModel, LoginViewModel>();
            services.AddSingleton<IUpdateNotificationViewModel, UpdateNotificationViewModel>();
            services.AddSingleton<IViewModelNavigator, ViewModelNavigator>();

            // ISiPaHostApi is a singleton, so the instance MainWindow hooks into its window
            // messages is the same one any other consumer resolves.
            services.AddSingleton<ITransactionsService, TransactionsService>();
            services.AddSingleton<ISmartCardService, SmartCardService>();
            services.AddSingleton<ISmartCardServiceAdapter, SmartCardServiceAdapter>();
            services.AddSingleton<IEbicsPasswordService, EbicsPasswordService>();
            services.AddSingleton<IHttpClientService, HttpClientService>();
            services.AddSingleton<IAuthenticationTokenService, AuthenticationTokenService>();
            services.AddSingleton<IUpdateNotificationService, UpdateNotificationService>();
            services.AddSingleton<ISiPaHostApi, SiPaHostApi>();
            services.AddSingleton<ICommandFactory, CommandFactory>();
            // Each options type is bound to its own configuration section; ordering against
            // service registrations does not matter, since nothing is resolved until the host is
            // built.
            services.AddOptions<LoggingOptions>().Bind(context.Configuration.GetSection("Logging"));
            services.AddSingleton<IAppSettingsService, AppSettingsService>();
            services.AddOptions<InteractionTimeoutServiceOptions>().Bind(context.Configuration.GetSection("InteractionTimeoutServiceOptions"));
            services.AddSingleton<IInteractionTimeoutService, InteractionTimeoutService>();
            services.AddOptions<TmsRestApiServiceOptions>().Bind(context.Configuration.GetSection("TmsRestApiServiceOptions"));
            services.AddSingleton<ITmsRestApiService, TmsRestApiService>();
            services.AddOptions<UserSettingsServiceOptions>().Bind(context.Configuration.GetSection("UserSettingsServiceOptions"));
            services.AddSingleton<IUserSettingsService, UserSettingsService>();
            services.AddOptions<AuthenticationTokenServiceOptions>().Bind(context.Configuration.GetSection("AuthenticationTokenServiceOptions"));
            services.AddOptions<UpdateNotificationServiceOptions>().Bind(context.Configuration.GetSection("UpdateNotificationServiceOptions"));
        }

        private static void ConfigureApp(HostBuilderContext hostBuilderContext, IConfigurationBuilder configurationBuilder)
        {
            // At this stage the context holds the host configuration, which includes
            // appsettings.json from ConfigureHost, so the file name can be read before the
            // application configuration exists.
            var userSettingsServiceOptions = new UserSettingsServiceOptions();
            hostBuilderContext.Configuration.GetSection("UserSettingsServiceOptions").Bind(userSettingsServiceOptions);
            if (!string.IsNullOrWhiteSpace(userSettingsServiceOptions.FileName))
            {
                var filename = Environment.ExpandEnvironmentVariables(userSettingsServiceOptions.FileName);
                // Added after the default sources, so keys in this optional, reload-on-change file
                // override the same keys from appsettings.json and the other earlier sources.
                configurationBuilder.AddJsonFile(filename, true, true);
            }
        }

        /// <summary>
        /// Logs the exception as critical through the host's logger, then leaves Handled false so
        /// WPF's default handling of an unhandled UI exception still proceeds.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            (host?.Services?.GetService<Microsoft.Extensions.Logging.ILogger<Application>>())
                .LogCritical(e.Exception, e.Exception.Message);
            e.Handled = false;
        }
    }
}
