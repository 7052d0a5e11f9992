/*
 * The menu bar's view model: shows the signed-in user's name and the update notice, opens the
 * overview, configuration and legal screens, and logs out.
 */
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
    /// View model of MenuBarUserControl.
    /// </summary>
    public class MenuBarViewModel : ViewModelBase, IMenuBarViewModel
    {
        private readonly ILogger<MenuBarViewModel> logger;
        private readonly ISmartCardServiceAdapter smartCardServiceAdapter;
        private readonly IAuthenticationTokenService authenticationTokenService;

        /// <summary>
        /// Builds the menu's four commands once and subscribes to sign-in changes, so UserName
        /// stays current for the life of this view model.
        /// </summary>
        public MenuBarViewModel(
            ILogger<MenuBarViewModel> logger,
            IViewModelNavigator viewModelNavigator,
            ISmartCardServiceAdapter smartCardServiceAdapter,
            IAuthenticationTokenService authenticationTokenService,
            IUpdateNotificationViewModel updateNotificationViewModel,
            ICommandFactory commandFactory)
        {
            this.logger = logger;
            this.smartCardServiceAdapter = smartCardServiceAdapter;
            this.authenticationTokenService = authenticationTokenService;
            UpdateNotificationViewModel = updateNotificationViewModel;

            // Before sign-in the overview button leads back to the login screen.
            OverviewCommand = commandFactory.Create(_ =>
            {
                // The sign-in state is read at each click, not at construction, so the same
                // command leads to the overview or to the login screen depending on the state at
                // that moment.
                if (smartCardServiceAdapter.IsAuthenticated)
                {
                    viewModelNavigator.NavigateTo<IOverviewViewModel>();
                }
                else
                {
                    viewModelNavigator.NavigateTo<ILoginViewModel>();
                }
            });
            // The configuration view model returned by the navigator is shown at once, unlike the
            // overview and legal screens, which only need navigating to.
            ConfigurationCommand = commandFactory.Create(_ => viewModelNavigator.NavigateTo<IConfigurationViewModel>().Show());
            LegalCommand = commandFactory.Create(_ => viewModelNavigator.NavigateTo<ILegalViewModel>());
            // Logout can run only while the card is authenticated; before sign-in or after
            // DeAuthenticate, its CanExecute returns false.
            LogoutCommand = commandFactory.CreateAsync(_ => LogoutAsync(), _ => smartCardServiceAdapter.IsAuthenticated);

            // UserName is computed from the adapter and holds no state, so this event is the only
            // way the menu learns that the name changed.
            this.smartCardServiceAdapter.IsAuthenticatedChanged += OnSmartCardServiceAdapterIsAuthenticatedChanged;
        }

        /// <summary>
        /// Gets the signed-in user's name.
        /// </summary>
        public string UserName => smartCardServiceAdapter.IsAuthenticated ? smartCardServiceAdapter.UserName : string.Empty;

        public IUpdateNotificationViewModel UpdateNotificationViewModel { get; }

        public ICommand OverviewCommand { get; }

        public ICommand ConfigurationCommand { get; }

        public ICommand LegalCommand { get; }

        public ICommand LogoutCommand { get; }

        private void OnSmartCardServiceAdapterIsAuthenticatedChanged(object sender, bool isAuthenticated)
        {
            // Raising the change for the computed UserName makes bindings read it again: on
            // sign-out it becomes the empty string, and on sign-in the adapter's name.
            OnPropertyChanged(nameof(UserName));
        }

        /// <summary>
        /// Signs out of the card, which shows the login screen, then revokes the held token.
        /// </summary>
        private async Task LogoutAsync()
        {
            logger.LogInformation(nameof(LogoutAsync));

            // The card is signed out first, so the app leaves the signed-in state even when
            // revocation fails. RevokeTokensAsync returns false without a request when no token is
            // held.
            smartCardServiceAdapter.DeAuthenticate();
            // ConfigureAwait(true) resumes on the captured context, so the logging after the await
            // runs back on the UI thread.
            var isRevoked = await authenticationTokenService.RevokeTokensAsync().ConfigureAwait(true);
            logger.LogInformation("Tokens revoked: {0}", isRevoked);
        }
    }
}
