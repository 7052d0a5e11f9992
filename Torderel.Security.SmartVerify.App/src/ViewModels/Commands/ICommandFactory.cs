/*
 * Makes the ICommands the view models bind their buttons to.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Torderel.Security.SmartVerify.App.ViewModels.Commands
{
    public interface ICommandFactory
    {
        /// <summary>
        /// Makes a command from an action with an optional can-execute.
        /// </summary>
        ICommand Create(Action<object> execute, Func<object, bool> canExecute = null);

        /// <summary>
        /// Makes a command from an async function with an optional can-execute.
        /// </summary>
        ICommand CreateAsync(Func<object, Task> execute, Func<object, bool> canExecute = null);
    }
}
