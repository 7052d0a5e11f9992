/*
 * The view model of one EBICS transaction: confirm answers the EBICS password, decline answers
 * "decline". Unless the transaction enforces password input, a password stored for its EBICS key
 * is used when none is typed; with enforced input the stored one is deleted. A typed password is
 * stored after a successful answer, and the user settings are saved after storing or deleting.
 */
using System.Security;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;
using Torderel.Security.SmartVerify.Utilities;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    /// <summary>
    /// View model of EbicsUserControl.
    /// </summary>
    public class EbicsTransactionViewModel : ViewModelBase, IEbicsTransactionViewModel
    {
        private readonly ILogger<EbicsTransactionViewModel> logger;
        private readonly ITransactionsService transactionsService;
        private readonly IEbicsPasswordService ebicsPasswordService;
        private readonly IUserSettingsService userSettingsService;
        private readonly IViewModelNavigator viewModelNavigator;
        private readonly IMainViewModel mainViewModel;

        private string message;

        public EbicsTransactionViewModel(
            ILogger<EbicsTransactionViewModel> logger,
            ITransactionsService transactionsService,
            IEbicsPasswordService ebicsPasswordService,
            IUserSettingsService userSettingsService,
            IViewModelNavigator viewModelNavigator,
            IMainViewModel mainViewModel,
            ICommandFactory commandFactory)
        {
            this.logger = logger;
            this.transactionsService = transactionsService;
            this.ebicsPasswordService = ebicsPasswordService;
            this.userSettingsService = userSettingsService;
            this.viewModelNavigator = viewModelNavigator;
            this.mainViewModel = mainViewModel;

            // The parameter is the password box; its SecurePassword is the typed password.
            ConfirmCommand = commandFactory.CreateAsync(parameter => ConfirmAsync((parameter as PasswordBox)?.SecurePassword));
            DeclineCommand = commandFactory.CreateAsync(_ => DeclineAsync());
        }

        /// <summary>
        /// Gets the shown transaction, whose texts, rows and EBICS key name the view binds.
        /// </summary>
        public EbicsTransactionEntity TransactionEntity { get; private set; }

        /// <summary>
        /// Gets the message shown when there is no password to answer with.
        /// </summary>
        public string Message
        {
            get => message;
            private set => SetProperty(ref message, value);
        }

        public ICommand ConfirmCommand { get; }

        public ICommand DeclineCommand { get; }

        /// <inheritdoc />
        public void Show(EbicsTransactionEntity transactionEntity)
        {
            TransactionEntity = transactionEntity;
        }

        /// <summary>
        /// Answers the typed password or, unless password input is enforced, the stored one. No
        /// password at all shows a message without posting.
        /// </summary>
        internal async Task ConfirmAsync(SecureString typedPassword)
        {
            logger.LogInformation(nameof(ConfirmAsync));

            Message = string.Empty;
            var password = typedPassword;
            if (TransactionEntity.EnforcePasswordInput)
            {
                await ebicsPasswordService.DeletePasswordAsync(TransactionEntity.EbicsKeyId).ConfigureAwait(true);
                await userSettingsService.SaveAsync().ConfigureAwait(true);
            }
            else if (typedPassword.IsNullOrWhiteSpace())
            {
                var encryptedPassword = await ebicsPasswordService.GetEncryptedPasswordAsync(TransactionEntity.EbicsKeyId).ConfigureAwait(true);
                if (!string.IsNullOrEmpty(encryptedPassword))
                {
                    password = await ebicsPasswordService.DecryptPasswordAsync(encryptedPassword).ConfigureAwait(true);
                }
            }

            if (password.IsNullOrWhiteSpace())
            {
                Message = "Please enter the EBICS password.";
                return;
            }

            var error = await transactionsService.RespondTransactionAsync(TransactionEntity.Id, password).ConfigureAwait(true);
            if (error != TmsApiError.None)
            {
                mainViewModel.ErrorText = $"The answer could not be sent ({error}).";
                return;
            }

            // Only a typed password is new; a stored one is kept as it is.
            if (!typedPassword.IsNullOrWhiteSpace())
            {
                await ebicsPasswordService.SavePasswordAsync(TransactionEntity.EbicsKeyId, TransactionEntity.EbicsKeyName, typedPassword).ConfigureAwait(true);
                await userSettingsService.SaveAsync().ConfigureAwait(true);
            }

            mainViewModel.TransitionText = TransactionEntity.ConfirmText;
            viewModelNavigator.NavigateTo<IOverviewViewModel>();
        }

        private async Task DeclineAsync()
        {
            logger.LogInformation(nameof(DeclineAsync));

            var error = await transactionsService.RespondTransactionAsync(TransactionEntity.Id, "decline".ToSecureString()).ConfigureAwait(true);
            if (error != TmsApiError.None)
            {
                mainViewModel.ErrorText = $"The answer could not be sent ({error}).";
                return;
            }

            mainViewModel.TransitionText = TransactionEntity.DeclineText;
            viewModelNavigator.NavigateTo<IOverviewViewModel>();
        }
    }
}
