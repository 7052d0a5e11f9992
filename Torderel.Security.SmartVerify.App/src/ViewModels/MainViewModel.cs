/*
 * The main window's view model. At start it loads the user settings, applies their proxy, lets
 * the update notice load and shows the login screen; it then follows the sign-in state: signed in
 * shows the overview, signed out the login screen. It holds the error text and the transition
 * text that the main window shows over the current screen.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    /// <summary>
    /// View model of MainWindow.
    /// </summary>
    public class MainViewModel : ViewModelBase, IMainViewModel
    {
        /// <summary>
        /// How long a transition text stays on screen.
        /// </summary>
        private static readonly TimeSpan TransitionTextDuration = TimeSpan.FromSeconds(3);

        private readonly ILogger<MainViewModel> logger;
        private readonly IViewModelNavigator viewModelNavigator;
        private readonly ISmartCardServiceAdapter smartCardServiceAdapter;
        private readonly IAuthenticationTokenService authenticationTokenService;
        private readonly IUserSettingsService userSettingsService;
        private readonly IConfigurationViewModel configurationViewModel;
        private readonly IUpdateNotificationViewModel updateNotificationViewModel;

        private string errorText;
        private string transitionText;

        public MainViewModel(
            ILogger<MainViewModel> logger,
            IViewModelNavigator viewModelNavigator,
            IMenuBarViewModel menuBarViewModel,
            ISmartCardServiceAdapter smartCardServiceAdapter,
            IAuthenticationTokenService authenticationTokenService,
            IUserSettingsService userSettingsService,
            IConfigurationViewModel configurationViewModel,
            IUpdateNotificationViewModel updateNotificationViewModel,
            ICommandFactory commandFactory)
        {
            this.logger = logger;
            this.viewModelNavigator = viewModelNavigator;
            this.smartCardServiceAdapter = smartCardServiceAdapter;
            this.authenticationTokenService = authenticationTokenService;
            this.userSettingsService = userSettingsService;
            this.configurationViewModel = configurationViewModel;
            this.updateNotificationViewModel = updateNotificationViewModel;
            MenuBarViewModel = menuBarViewModel;
            ClearErrorCommand = commandFactory.Create(_ => ErrorText = string.Empty);

            this.viewModelNavigator.CurrentViewModelChanged += OnViewModelNavigatorCurrentViewModelChanged;
            this.smartCardServiceAdapter.IsAuthenticatedChanged += OnSmartCardServiceAdapterIsAuthenticatedChanged;

            Initialize();
        }

        /// <inheritdoc />
        public IMenuBarViewModel MenuBarViewModel { get; }

        /// <inheritdoc />
        public object CurrentViewModel => viewModelNavigator.CurrentViewModel;

        /// <inheritdoc />
        public string ErrorText
        {
            get => errorText;
            set
            {
                if (SetProperty(ref errorText, value))
                {
                    OnPropertyChanged(nameof(IsErrorTextVisible));
                }
            }
        }

        public bool IsErrorTextVisible => !string.IsNullOrEmpty(ErrorText);

        /// <summary>
        /// Clears the error text.
        /// </summary>
        public ICommand ClearErrorCommand { get; }

        /// <inheritdoc />
        public string TransitionText
        {
            get => transitionText;
            set
            {
                if (SetProperty(ref transitionText, value))
                {
                    OnPropertyChanged(nameof(IsTransitionTextVisible));
                    if (!string.IsNullOrEmpty(value))
                    {
                        ClearTransitionTextLater(value);
                    }
                }
            }
        }

        public bool IsTransitionTextVisible => !string.IsNullOrEmpty(TransitionText);

        /// <summary>
        /// Runs from the constructor on the UI thread; the awaits resume there.
        /// </summary>
        private async void Initialize()
        {
            logger.LogInformation(nameof(Initialize));

            if (!smartCardServiceAdapter.IsAvailable)
            {
                ErrorText = "The card reader software (SiPa host) is missing or too old.";
            }

            viewModelNavigator.NavigateTo<ILoginViewModel>();

            await userSettingsService.LoadAsync().ConfigureAwait(true);
            configurationViewModel.ApplyProxySettings();
            await updateNotificationViewModel.LoadAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Clears the transition text after a few seconds, unless another one was set meanwhile.
        /// </summary>
        private async void ClearTransitionTextLater(string text)
        {
            await Task.Delay(TransitionTextDuration).ConfigureAwait(true);
            if (TransitionText == text)
            {
                TransitionText = string.Empty;
            }
        }

        private void OnViewModelNavigatorCurrentViewModelChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(CurrentViewModel));
        }

        private void OnSmartCardServiceAdapterIsAuthenticatedChanged(object sender, bool isAuthenticated)
        {
            logger.LogInformation("IsAuthenticatedChanged: {0}", isAuthenticated);

            if (isAuthenticated)
            {
                authenticationTokenService.SetCertificate(smartCardServiceAdapter.Certificate);
                viewModelNavigator.NavigateTo<IOverviewViewModel>();
            }
            else
            {
                viewModelNavigator.NavigateTo<ILoginViewModel>();
            }
        }
    }
}
