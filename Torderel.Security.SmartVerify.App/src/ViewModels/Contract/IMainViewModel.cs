/*
 * The main window's view model: menu bar, current screen, error text and transition text.
 */
namespace Torderel.Security.SmartVerify.App.ViewModels.Contract
{
    public interface IMainViewModel
    {
        /// <summary>
        /// Gets the menu bar's view model.
        /// </summary>
        IMenuBarViewModel MenuBarViewModel { get; }

        /// <summary>
        /// Gets the navigator's current view model.
        /// </summary>
        object CurrentViewModel { get; }

        /// <summary>
        /// Gets or sets the error text, shown while not empty.
        /// </summary>
        string ErrorText { get; set; }

        /// <summary>
        /// Gets or sets the transition text, shown for a few seconds.
        /// </summary>
        string TransitionText { get; set; }
    }
}
