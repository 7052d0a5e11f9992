/*
 * The ICommand that CommandFactory makes: runs an action, asks an optional can-execute.
 */
using System;
using System.Windows.Input;

namespace Torderel.Security.SmartVerify.App.ViewModels.Commands
{
    /// <summary>
    /// Runs an action; CanExecuteChanged follows CommandManager.RequerySuggested.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => execute(parameter);
    }
}
