/*
 * Holds the view model shown in the main window; navigation resolves a view-model interface
 * from the service provider.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Torderel.Security.SmartVerify.App.ViewModels.Contract;

namespace Torderel.Security.SmartVerify.App.ViewModels.Common
{
    /// <summary>
    /// Switches the main window's current view model.
    /// </summary>
    public class ViewModelNavigator : IViewModelNavigator
    {
        private readonly ILogger<ViewModelNavigator> logger;
        private readonly IServiceProvider serviceProvider;

        public ViewModelNavigator(ILogger<ViewModelNavigator> logger, IServiceProvider serviceProvider)
        {
            this.logger = logger;
            this.serviceProvider = serviceProvider;
        }

        /// <inheritdoc />
        public event EventHandler CurrentViewModelChanged;

        /// <inheritdoc />
        public object CurrentViewModel { get; private set; }

        /// <inheritdoc />
        public TViewModel NavigateTo<TViewModel>() where TViewModel : class
        {
            logger.LogInformation("NavigateTo {0}", typeof(TViewModel).Name);

            var viewModel = serviceProvider.GetRequiredService<TViewModel>();
            CurrentViewModel = viewModel;
            CurrentViewModelChanged?.Invoke(this, EventArgs.Empty);
            return viewModel;
        }
    }
}
