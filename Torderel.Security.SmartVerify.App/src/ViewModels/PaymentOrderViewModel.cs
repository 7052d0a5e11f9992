/*
 * The payment order screen's view model: shows one transaction through a new confirmation or
 * EBICS transaction view model. When the shown transaction expires or is removed while this screen
 * is current, its timeout text becomes the transition text and the overview returns; the back
 * command returns too.
 */
using System;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    /// <summary>
    /// View model of PaymentOrderUserControl.
    /// </summary>
    public class PaymentOrderViewModel : ViewModelBase, IPaymentOrderViewModel
    {
        private readonly ILogger<PaymentOrderViewModel> logger;
        private readonly IViewModelNavigator viewModelNavigator;
        private readonly IMainViewModel mainViewModel;

        /// <summary>
        /// Gives a new transaction view model per shown transaction; they are registered transient.
        /// </summary>
        private readonly IServiceProvider serviceProvider;

        private TransactionEntity transactionEntity;
        private object transactionViewModel;

        public PaymentOrderViewModel(
            ILogger<PaymentOrderViewModel> logger,
            ITransactionsService transactionsService,
            IViewModelNavigator viewModelNavigator,
            IMainViewModel mainViewModel,
            ICommandFactory commandFactory,
            IServiceProvider serviceProvider)
        {
            this.logger = logger;
            this.viewModelNavigator = viewModelNavigator;
            this.mainViewModel = mainViewModel;
            this.serviceProvider = serviceProvider;

            BackCommand = commandFactory.Create(_ => viewModelNavigator.NavigateTo<IOverviewViewModel>());

            transactionsService.TransactionEntityExpired += OnTransactionsServiceTransactionEntityGone;
            transactionsService.TransactionEntityRemoved += OnTransactionsServiceTransactionEntityGone;
        }

        /// <summary>
        /// Gets the confirmation or EBICS transaction view model, shown through its DataTemplate.
        /// </summary>
        public object TransactionViewModel
        {
            get => transactionViewModel;
            private set => SetProperty(ref transactionViewModel, value);
        }

        public ICommand BackCommand { get; }

        /// <inheritdoc />
        public void Show(TransactionEntity transactionEntity)
        {
            logger.LogInformation("Show {0}", transactionEntity.Id);

            this.transactionEntity = transactionEntity;
            switch (transactionEntity)
            {
                case EbicsTransactionEntity ebicsTransactionEntity:
                    var ebicsTransactionViewModel = serviceProvider.GetRequiredService<IEbicsTransactionViewModel>();
                    ebicsTransactionViewModel.Show(ebicsTransactionEntity);
                    TransactionViewModel = ebicsTransactionViewModel;
                    break;
                case ConfirmationTransactionEntity confirmationTransactionEntity:
                    var confirmationTransactionViewModel = serviceProvider.GetRequiredService<IConfirmationTransactionViewModel>();
                    confirmationTransactionViewModel.Show(confirmationTransactionEntity);
                    TransactionViewModel = confirmationTransactionViewModel;
                    break;
            }
        }

        /// <summary>
        /// Handles both expired and removed; acts only while this screen shows that transaction.
        /// </summary>
        private void OnTransactionsServiceTransactionEntityGone(object sender, string id)
        {
            if (transactionEntity?.Id == id && viewModelNavigator.CurrentViewModel == this)
            {
                logger.LogInformation("Transaction {0} expired or removed", id);
                mainViewModel.TransitionText = transactionEntity.TimeoutText;
                viewModelNavigator.NavigateTo<IOverviewViewModel>();
            }
        }
    }
}
