/*
 * Tests of the App's view-model rules that run without WPF: the login's messages per error state
 * and its empty-PIN and PIN-pad rules, the update notice's version comparison, the main window's
 * screens on sign-in and sign-out, the logout and the configuration's save. The view models get
 * small fakes of their service interfaces; no WPF type is touched at runtime.
 */
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.Security.SmartVerify.App.ViewModels;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Shared.Services;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Torderel.Security.SmartVerify.SmartCard.Contract;
using Torderel.Security.SmartVerify.Utilities;
using Xunit;
using static Torderel.Security.SmartVerify.Tests.SharedServicesTests;
using static Torderel.Security.SmartVerify.Tests.TmsRestApiServiceTests;
using static Torderel.Security.SmartVerify.Tests.TransactionViewModelTests;

namespace Torderel.Security.SmartVerify.Tests;

public class AppViewModelTests
{
    [Fact]
    public async Task Login_ShowsOneMessagePerErrorState_AsksForAnEmptyPin_AndLeavesThePinToAPinPad()
    {
        var adapter = new FakeSmartCardServiceAdapter();
        // FakeCommandFactory and the fake adapter let LoginViewModel run without WPF or a card.
        var viewModel = new LoginViewModel(NullLogger<LoginViewModel>.Instance, adapter, new FakeCommandFactory());

        // With a PIN-entry reader absent, an empty PIN is refused before the adapter is called,
        // and a message asks for the PIN.
        await viewModel.LoginAsync(new SecureString());
        Assert.Equal(0, adapter.AuthenticateCalls);
        Assert.NotEmpty(viewModel.Message);

        var messages = new HashSet<string>();
        // Runs every error state once; HashSet.Add returns false on a repeat, so two states
        // sharing one message fail the test.
        foreach (var errorState in Enum.GetValues<AuthenticateResult.ErrorStateEnum>())
        {
            adapter.Result = new AuthenticateResult(errorState, "reader unplugged");
            await viewModel.LoginAsync("1234".ToSecureString());

            // Success clears the message instead of showing one.
            if (errorState == AuthenticateResult.ErrorStateEnum.Successful)
            {
                Assert.Empty(viewModel.Message);
            }
            else
            {
                Assert.True(messages.Add(viewModel.Message), $"{errorState} repeats another state's message");
            }
        }

        // At least one state's message includes the text carried by the result, here "reader
        // unplugged".
        Assert.Contains(messages, message => message.Contains("reader unplugged"));
        // The four-digit PIN reached the adapter; the fake keeps a copy of it.
        Assert.Equal(4, adapter.LastPin.Length);
        // One call per error state: the empty-PIN attempt at the start added none.
        Assert.Equal(Enum.GetValues<AuthenticateResult.ErrorStateEnum>().Length, adapter.AuthenticateCalls);

        // With a key-pad reader the empty PIN is not refused: the adapter is called with a null
        // PIN, and the reader asks for it.
        adapter.IsKeyPadReader = true;
        await viewModel.LoginAsync(new SecureString());
        Assert.Null(adapter.LastPin);
        Assert.Equal(Enum.GetValues<AuthenticateResult.ErrorStateEnum>().Length + 1, adapter.AuthenticateCalls);
    }

    [Fact]
    public async Task UpdateNotice_IsShownOnlyForANewerVersion_AndOnlyWhenTheCheckIsEnabled()
    {
        var appSettingsService = new FakeAppSettingsService();
        var fileVersionInfo = appSettingsService.FileVersionInfo;
        // The running version is the test assembly's own file version in four parts, as
        // FakeAppSettingsService reports it.
        var current = new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);

        // Builds a new service and view model per case. The service is asked once when the check
        // is enabled and never when it is disabled.
        async Task<UpdateNotificationViewModel> Load(Version offered, bool isEnabled = true)
        {
            var updateService = new FakeUpdateNotificationService
            {
                IsUpdateCheckEnabled = isEnabled,
                Notification = new UpdateNotificationEntity("A new version is out.", new Uri("http://127.0.0.1/download"), offered),
            };
            var viewModel = new UpdateNotificationViewModel(NullLogger<UpdateNotificationViewModel>.Instance, updateService, appSettingsService, new FakeCommandFactory());
            await viewModel.LoadAsync();
            Assert.Equal(isEnabled ? 1 : 0, updateService.Calls);
            return viewModel;
        }

        // A revision one higher counts as newer and shows the notice with its text.
        var newer = await Load(new Version(current.Major, current.Minor, current.Build, current.Revision + 1));
        Assert.True(newer.IsVisible);
        Assert.Equal("A new version is out.", newer.UpdateText);

        Assert.False((await Load(current)).IsVisible);
        // new Version(major, minor) leaves Build and Revision undefined (-1), which System.Version
        // orders below any defined part, so this is older than the running version.
        Assert.False((await Load(new Version(current.Major, current.Minor))).IsVisible);
        // A lower major version is older whatever its minor, build and revision parts.
        Assert.False((await Load(new Version(current.Major - 1, 9, 9, 9))).IsVisible);
        // A notification without a version shows nothing.
        Assert.False((await Load(null)).IsVisible);
        // Even a newer major version stays hidden when the check is disabled, and the service is
        // not asked.
        Assert.False((await Load(new Version(current.Major + 1, 0), isEnabled: false)).IsVisible);
    }

    /// <summary>
    /// Joins the main window's and the menu bar's view models as App.ConfigureServices does: the
    /// real card adapter over a fake card service, and fakes for what cannot run here.
    /// </summary>
    private static (SmartCardServiceAdapter Adapter, FakeSmartCardService Card, FakeInteractionTimeoutService Timeout, FakeTokenService Token, FakeNavigator Navigator, MenuBarViewModel MenuBar) CreateMainScreens()
    {
        // Uses the real adapter over the fake card, so sign-in, card removal and timeout run
        // through the adapter's own event handling.
        var (adapter, card, timeout, _) = CreateAdapter();
        var (token, navigator, commandFactory, appSettings, userSettings) = (new FakeTokenService(), new FakeNavigator(), new FakeCommandFactory(), new FakeAppSettingsService(), new FakeUserSettingsService());
        var updateNotification = new UpdateNotificationViewModel(NullLogger<UpdateNotificationViewModel>.Instance, new FakeUpdateNotificationService(), appSettings, commandFactory);
        var menuBar = new MenuBarViewModel(NullLogger<MenuBarViewModel>.Instance, navigator, adapter, token, updateNotification, commandFactory);
        var configuration = new ConfigurationViewModel(NullLogger<ConfigurationViewModel>.Instance, userSettings, new FakeHttpClientService(new FakeHandler(null)), appSettings, commandFactory);
        // The main view model is not kept; tests see its work only through the navigator, token
        // and menu-bar objects it was given.
        _ = new MainViewModel(NullLogger<MainViewModel>.Instance, navigator, menuBar, adapter, token, userSettings, configuration, updateNotification, commandFactory);
        return (adapter, card, timeout, token, navigator, menuBar);
    }

    [Fact]
    public async Task Main_ShowsTheOverviewAfterSignIn_AndTheLoginScreenAfterCardRemovalOrInactivity()
    {
        var (adapter, card, timeout, token, navigator, _) = CreateMainScreens();
        // Right after construction, exactly one navigation has happened, to the login screen.
        Assert.Equal(typeof(ILoginViewModel), navigator.Targets.Single());

        // The fake card accepts any PIN, so null arguments are enough to sign in.
        await adapter.AuthenticateAsync(null, null);
        // Sign-in hands the card's certificate to the token service.
        Assert.Same(adapter.Certificate, token.Certificate);
        Assert.Equal(typeof(IOverviewViewModel), navigator.Targets.Last());

        card.Raise(SmartCardState.Removed);
        Assert.Equal(typeof(ILoginViewModel), navigator.Targets.Last());

        await adapter.AuthenticateAsync(null, null);
        timeout.TimeOut();
        // The full sequence: login, overview, login on removal, overview on the new sign-in, login
        // on inactivity.
        Assert.Equal(new[] { typeof(ILoginViewModel), typeof(IOverviewViewModel), typeof(ILoginViewModel), typeof(IOverviewViewModel), typeof(ILoginViewModel) }, navigator.Targets);
    }

    [Fact]
    public async Task Logout_EndsTheCardSession_RevokesTheToken_AndShowsTheLoginScreen()
    {
        var (adapter, _, _, token, navigator, menuBar) = CreateMainScreens();
        await adapter.AuthenticateAsync(null, null);

        // Logout signs the adapter out, revokes the token once and returns to the login screen.
        await Run(menuBar.LogoutCommand);
        Assert.False(adapter.IsAuthenticated);
        Assert.Equal(1, token.Revokes);
        Assert.Equal(typeof(ILoginViewModel), navigator.Targets.Last());
    }

    [Fact]
    public async Task Configuration_KeepsEditsUntilSave_ThenWritesAndAppliesTheProxy_KeepingTheStoredPasswordForAnEmptyBox()
    {
        var (settings, http) = (new FakeUserSettingsService(), new FakeHttpClientService(new FakeHandler(null)));
        // A stored proxy password that an empty password box must not overwrite.
        settings.ProxySettings.UserPassword = "stored".ToSecureString();
        var viewModel = new ConfigurationViewModel(NullLogger<ConfigurationViewModel>.Instance, settings, http, new FakeAppSettingsService(), new FakeCommandFactory());

        void Edit(bool useProxy)
        {
            // Show reloads the screen from the settings; calling it first makes each edit start
            // from the saved values.
            viewModel.Show();
            (viewModel.UseProxy, viewModel.Hostname, viewModel.Port, viewModel.LogLevel) = (useProxy, "proxy.test", 3128, "Debug");
        }

        // Left without Save: the settings keep their values and the screen shows them again.
        Edit(true);
        // Showing again without saving discards the edits: the settings and the screen are back to
        // their stored values and nothing was saved.
        viewModel.Show();
        Assert.False(settings.ProxySettings.UseProxy);
        Assert.Null(settings.ProxySettings.Hostname);
        Assert.Empty(settings.LoggingSettings.LogLevel);
        Assert.False(viewModel.UseProxy);
        Assert.Equal(0, settings.SaveCalls);

        Edit(true);
        // An empty password box keeps the stored password, which then reaches the HTTP client's
        // proxy.
        await viewModel.SaveAsync(new SecureString());
        Assert.Equal((true, "proxy.test", 3128), (settings.ProxySettings.UseProxy, settings.ProxySettings.Hostname, settings.ProxySettings.Port));
        Assert.Equal("Debug", settings.LoggingSettings.LogLevel["Default"]);
        Assert.Equal(1, settings.SaveCalls);
        // UseProxy set maps to CustomProxy, with the hostname and port applied to the HTTP client
        // at once.
        Assert.Equal((ProxyMode.CustomProxy, "proxy.test", 3128), (http.Proxy.Mode, http.Proxy.Hostname, http.Proxy.Port));
        Assert.Equal("stored", Read(http.Proxy.Password));

        Edit(false);
        // Turning the proxy off switches the client to the system proxy; a non-empty box replaces
        // the stored password.
        await viewModel.SaveAsync("new".ToSecureString());
        Assert.Equal(ProxyMode.SystemProxy, http.Proxy.Mode);
        Assert.Equal("new", Read(settings.ProxySettings.UserPassword));
    }

    private sealed class FakeAppSettingsService : IAppSettingsService
    {
        public string LogFileDirectory => string.Empty;

        /// <summary>
        /// Reports the test assembly's file version, from which the update test derives the running
        /// version.
        /// </summary>
        public FileVersionInfo FileVersionInfo { get; } = FileVersionInfo.GetVersionInfo(typeof(AppViewModelTests).Assembly.Location);
    }

    private sealed class FakeUpdateNotificationService : IUpdateNotificationService
    {
        public UpdateNotificationEntity Notification { get; set; }

        public int Calls { get; private set; }

        public bool IsUpdateCheckEnabled { get; set; }

        public Task<UpdateNotificationEntity> TryGetApplicationUpdateNotificationAsync()
        {
            // Counts calls so the update test can tell whether the check was made.
            Calls++;
            return Task.FromResult(Notification);
        }
    }

    private sealed class FakeSmartCardServiceAdapter : ISmartCardServiceAdapter
    {
        public AuthenticateResult Result { get; set; } = new(AuthenticateResult.ErrorStateEnum.Successful);

        public int AuthenticateCalls { get; private set; }

        public SecureString LastPin { get; private set; }

        public bool IsAvailable => true;
        /// <summary>
        /// Always signed out and with no user, since the login test only reads the authentication
        /// result.
        /// </summary>
        public bool IsAuthenticated => false;
        public bool IsSmartCardInserted => true;
        public bool IsKeyPadReader { get; set; }
        public string UserName => null;
        public string SerialNumber => null;
        public X509Certificate2 Certificate => null;

        /// <summary>
        /// Subscriptions do nothing, so these flags never change through events.
        /// </summary>
        public event EventHandler<bool> IsAuthenticatedChanged { add { } remove { } }
        public event EventHandler<bool> IsSmartCardInsertedChanged { add { } remove { } }
        public event EventHandler<bool> IsKeyPadReaderChanged { add { } remove { } }

        public Task<AuthenticateResult> AuthenticateAsync(SecureString pin, X509Certificate2 certificate)
        {
            AuthenticateCalls++;
            // pin?.Copy() keeps a null PIN as null, which the key-pad case checks.
            LastPin = pin?.Copy();
            return Task.FromResult(Result);
        }

        /// <summary>
        /// Members the login never reaches throw, so a call to any of them fails the test.
        /// </summary>
        public void DeAuthenticate() => throw new NotSupportedException();
        public Task<string> EncryptAsync(SecureString text, string pubCert) => throw new NotSupportedException();
        public Task<string> SignAsync(Response response) => throw new NotSupportedException();
        public Task<string> EncryptPasswordAsync(SecureString plainPassword) => throw new NotSupportedException();
        public Task<SecureString> DecryptPasswordAsync(string base64EncodedEncryptedPassword) => throw new NotSupportedException();
    }
}
