/*
 * Makes RelayCommands that report each execution as a user interaction, so that using the
 * program keeps the session alive.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Torderel.Security.SmartVerify.Shared.Contract;

namespace Torderel.Security.SmartVerify.App.ViewModels.Commands
{
    /// <summary>
    /// Makes commands whose executions first call IInteractionTimeoutService.NotifyAnUserInteraction.
    /// </summary>
    public class CommandFactory : ICommandFactory
    {
        private readonly IInteractionTimeoutService interactionTimeoutService;

        public CommandFactory(IInteractionTimeoutService interactionTimeoutService)
        {
            this.interactionTimeoutService = interactionTimeoutService;
        }

        /// <inheritdoc />
        public ICommand Create(Action<object> execute, Func<object, bool> canExecute = null)
        {
            return new RelayCommand(parameter =>
            {
                interactionTimeoutService.NotifyAnUserInteraction();
                execute(parameter);
            }, canExecute);
        }

        /// <inheritdoc />
        public ICommand CreateAsync(Func<object, Task> execute, Func<object, bool> canExecute = null)
        {
            return new RelayCommand(async parameter =>
            {
                interactionTimeoutService.NotifyAnUserInteraction();
                await execute(parameter);
            }, canExecute);
        }
    }
}
