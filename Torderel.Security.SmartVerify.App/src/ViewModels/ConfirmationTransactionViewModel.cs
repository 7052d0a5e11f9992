/*
 * The view model of one confirmation transaction: confirm answers "confirm", decline answers
 * "decline"; after a successful answer the entity's confirm or decline text becomes the
 * transition text and the overview returns, while an error result becomes the error text.
 */
using System.Threading.Tasks;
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
    /// View model of ConfirmationUserControl.
    /// </summary>
    public class ConfirmationTransactionViewModel : ViewModelBase, IConfirmationTransactionViewModel
    {
        private readonly ILogger<ConfirmationTransactionViewModel> logger;
        private readonly ITransactionsService transactionsService;
        private readonly IViewModelNavigator viewModelNavigator;
        private readonly IMainViewModel mainViewModel;

        public ConfirmationTransactionViewModel(
            ILogger<ConfirmationTransactionViewModel> logger,
            ITransactionsService transactionsService,
            IViewModelNavigator viewModelNavigator,
            IMainViewModel mainViewModel,
            ICommandFactory commandFactory)
        {
            this.logger = logger;
            this.transactionsService = transactionsService;
            this.viewModelNavigator = viewModelNavigator;
            this.mainViewModel = mainViewModel;

            ConfirmCommand = commandFactory.CreateAsync(_ => RespondAsync("confirm", TransactionEntity.ConfirmText));
            DeclineCommand = commandFactory.CreateAsync(_ => RespondAsync("decline", TransactionEntity.DeclineText));
        }

        /// <summary>
        /// Gets the shown transaction, whose texts and rows the view binds.
        /// </summary>
        public ConfirmationTransactionEntity TransactionEntity { get; private set; }

        public ICommand ConfirmCommand { get; }

        public ICommand DeclineCommand { get; }

        /// <inheritdoc />
        public void Show(ConfirmationTransactionEntity transactionEntity)
        {
            TransactionEntity = transactionEntity;
        }

        private async Task RespondAsync(string answer, string transitionText)
        {
            logger.LogInformation("RespondAsync {0}", answer);

            var error = await transactionsService.RespondTransactionAsync(TransactionEntity.Id, answer.ToSecureString()).ConfigureAwait(true);
            if (error != TmsApiError.None)
            {
                mainViewModel.ErrorText = $"The answer could not be sent ({error}).";
                return;
            }

            mainViewModel.TransitionText = transitionText;
            viewModelNavigator.NavigateTo<IOverviewViewModel>();
        }
    }
}
