/*
 * Tests of the App's view-model rules that run without WPF: the login's messages per error state
 * and its empty-PIN and PIN-pad rules, and the update notice's version comparison. The view models
 * get small fakes of their service interfaces; no WPF type is touched at runtime.
 */
using System.Diagnostics;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using Microsoft.Extensions.Logging.Abstractions;
using Torderel.Security.SmartVerify.App.ViewModels;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Shared.Services.TmsRestApiServiceDtos;
using Torderel.Security.SmartVerify.Utilities;
using Xunit;

namespace Torderel.Security.SmartVerify.Tests;

public class AppViewModelTests
{
    [Fact]
    public async Task Login_ShowsOneMessagePerErrorState_AsksForAnEmptyPin_AndLeavesThePinToAPinPad()
    {
        var adapter = new FakeSmartCardServiceAdapter();
        var viewModel = new LoginViewModel(NullLogger<LoginViewModel>.Instance, adapter, new FakeCommandFactory());

        await viewModel.LoginAsync(new SecureString());
        Assert.Equal(0, adapter.AuthenticateCalls);
        Assert.NotEmpty(viewModel.Message);

        var messages = new HashSet<string>();
        foreach (var errorState in Enum.GetValues<AuthenticateResult.ErrorStateEnum>())
        {
            adapter.Result = new AuthenticateResult(errorState, "reader unplugged");
            await viewModel.LoginAsync("1234".ToSecureString());

            if (errorState == AuthenticateResult.ErrorStateEnum.Successful)
            {
                Assert.Empty(viewModel.Message);
            }
            else
            {
                Assert.True(messages.Add(viewModel.Message), $"{errorState} repeats another state's message");
            }
        }

        Assert.Contains(messages, message => message.Contains("reader unplugged"));
        Assert.Equal(4, adapter.LastPin.Length);
        Assert.Equal(Enum.GetValues<AuthenticateResult.ErrorStateEnum>().Length, adapter.AuthenticateCalls);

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
        var current = new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);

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

        var newer = await Load(new Version(current.Major, current.Minor, current.Build, current.Revision + 1));
        Assert.True(newer.IsVisible);
        Assert.Equal("A new version is out.", newer.UpdateText);

        Assert.False((await Load(current)).IsVisible);
        Assert.False((await Load(new Version(current.Major, current.Minor))).IsVisible);
        Assert.False((await Load(new Version(current.Major - 1, 9, 9, 9))).IsVisible);
        Assert.False((await Load(null)).IsVisible);
        Assert.False((await Load(new Version(current.Major + 1, 0), isEnabled: false)).IsVisible);
    }

    private sealed class FakeCommandFactory : ICommandFactory
    {
        public ICommand Create(Action<object> execute, Func<object, bool> canExecute = null) => null;

        public ICommand CreateAsync(Func<object, Task> execute, Func<object, bool> canExecute = null) => null;
    }

    private sealed class FakeAppSettingsService : IAppSettingsService
    {
        public string LogFileDirectory => string.Empty;

        public FileVersionInfo FileVersionInfo { get; } = FileVersionInfo.GetVersionInfo(typeof(AppViewModelTests).Assembly.Location);
    }

    private sealed class FakeUpdateNotificationService : IUpdateNotificationService
    {
        public UpdateNotificationEntity Notification { get; set; }

        public int Calls { get; private set; }

        public bool IsUpdateCheckEnabled { get; set; }

        public Task<UpdateNotificationEntity> TryGetApplicationUpdateNotificationAsync()
        {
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
        public bool IsAuthenticated => false;
        public bool IsSmartCardInserted => true;
        public bool IsKeyPadReader { get; set; }
        public string UserName => null;
        public string SerialNumber => null;
        public X509Certificate2 Certificate => null;

        public event EventHandler<bool> IsAuthenticatedChanged { add { } remove { } }
        public event EventHandler<bool> IsSmartCardInsertedChanged { add { } remove { } }
        public event EventHandler<bool> IsKeyPadReaderChanged { add { } remove { } }

        public Task<AuthenticateResult> AuthenticateAsync(SecureString pin, X509Certificate2 certificate)
        {
            AuthenticateCalls++;
            LastPin = pin?.Copy();
            return Task.FromResult(Result);
        }

        public void DeAuthenticate() => throw new NotSupportedException();
        public Task<string> EncryptAsync(SecureString text, string pubCert) => throw new NotSupportedException();
        public Task<string> SignAsync(Response response) => throw new NotSupportedException();
        public Task<string> EncryptPasswordAsync(SecureString plainPassword) => throw new NotSupportedException();
        public Task<SecureString> DecryptPasswordAsync(string base64EncodedEncryptedPassword) => throw new NotSupportedException();
    }
}
