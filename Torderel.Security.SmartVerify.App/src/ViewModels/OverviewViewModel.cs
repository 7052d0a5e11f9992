/*
 * The overview screen's view model: the pending transactions of the transactions service, kept in
 * step with its added and removed events. While signed in it updates them at once and then every
 * 10 seconds; opening one hands it to the payment order screen.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Torderel.Security.SmartVerify.App.ViewModels.Commands;
using Torderel.Security.SmartVerify.App.ViewModels.Common;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;
using Torderel.Security.SmartVerify.Shared.Contract;
using Torderel.Security.SmartVerify.Shared.Contract.Entities;

namespace Torderel.Security.SmartVerify.App.ViewModels
{
    /// <summary>
    /// View model of OverviewUserControl.
    /// </summary>
    public class OverviewViewModel : ViewModelBase, IOverviewViewModel
    {
        private readonly ILogger<OverviewViewModel> logger;
        private readonly ITransactionsService transactionsService;
        private readonly IMainViewModel mainViewModel;

        /// <summary>
        /// Created on the UI thread, where the navigator first resolves this view model, so Tick
        /// and the events of the update it starts are raised there.
        /// </summary>
        private readonly DispatcherTimer updateTimer;

        public OverviewViewModel(
            ILogger<OverviewViewModel> logger,
            ITransactionsService transactionsService,
            ISmartCardServiceAdapter smartCardServiceAdapter,
            IViewModelNavigator viewModelNavigator,
            IMainViewModel mainViewModel,
            ICommandFactory commandFactory)
        {
            this.logger = logger;
            this.transactionsService = transactionsService;
            this.mainViewModel = mainViewModel;

            TransactionEntities = new ObservableCollection<TransactionEntity>(transactionsService.TransactionEntities.Values);
            // The parameter is the transaction entity of the clicked row.
            OpenCommand = commandFactory.Create(parameter => viewModelNavigator.NavigateTo<IPaymentOrderViewModel>().Show((TransactionEntity)parameter));

            updateTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            updateTimer.Tick += OnUpdateTimerTick;

            transactionsService.TransactionEntityAdded += OnTransactionsServiceTransactionEntityAdded;
            transactionsService.TransactionEntityRemoved += OnTransactionsServiceTransactionEntityRemoved;
            smartCardServiceAdapter.IsAuthenticatedChanged += OnSmartCardServiceAdapterIsAuthenticatedChanged;

            // Resolved on the first navigation here, which follows the sign-in whose change event
            // this view model subscribed to too late.
            if (smartCardServiceAdapter.IsAuthenticated)
            {
                StartUpdates();
            }
        }

        public ObservableCollection<TransactionEntity> TransactionEntities { get; }

        /// <summary>
        /// Opens the transaction given as parameter on the payment order screen.
        /// </summary>
        public ICommand OpenCommand { get; }

        private void OnSmartCardServiceAdapterIsAuthenticatedChanged(object sender, bool isAuthenticated)
        {
            if (isAuthenticated)
            {
                StartUpdates();
            }
            else
            {
                updateTimer.Stop();
            }
        }

        /// <summary>
        /// Updates at once, then on every tick.
        /// </summary>
        private async void StartUpdates()
        {
            updateTimer.Start();
            await UpdateTransactionsAsync().ConfigureAwait(true);
        }

        private async void OnUpdateTimerTick(object sender, EventArgs e)
        {
            await UpdateTransactionsAsync().ConfigureAwait(true);
        }

        private async Task UpdateTransactionsAsync()
        {
            logger.LogInformation(nameof(UpdateTransactionsAsync));

            var error = await transactionsService.UpdateTransactionsAsync().ConfigureAwait(true);
            if (error != TmsApiError.None)
            {
                mainViewModel.ErrorText = $"The transactions could not be updated ({error}).";
            }
        }

        private void OnTransactionsServiceTransactionEntityAdded(object sender, string id)
        {
            TransactionEntities.Add(transactionsService.TransactionEntities[id]);
        }

        private void OnTransactionsServiceTransactionEntityRemoved(object sender, string id)
        {
            // The service raises the event also for an id it did not hold.
            var transactionEntity = TransactionEntities.FirstOrDefault(entity => entity.Id == id);
            if (transactionEntity != null)
            {
                TransactionEntities.Remove(transactionEntity);
            }
        }
    }
}
