/*
 * Holds the view model shown in the main window and switches to another one.
 */
using System;

namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IViewModelNavigator
    {
        /// <summary>
        /// Gets the view model shown in the main window.
        /// </summary>
        object CurrentViewModel { get; }

        /// <summary>
        /// Resolves TViewModel (a view-model interface) from the service provider, makes it
        /// current, raises CurrentViewModelChanged and returns it.
        /// </summary>
        TViewModel NavigateTo<TViewModel>() where TViewModel : class;

        /// <summary>
        /// Occurs when CurrentViewModel changed.
        /// </summary>
        event EventHandler CurrentViewModelChanged;
    }
}
