/*
 * Wraps a delegate and an optional guard as a WPF ICommand, so view models can expose methods to
 * bindings.
 */
using System;
using System.Windows.Input;

namespace TwainTestClient
{
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _executionAction;
        private readonly Predicate<object> _canExecutePredicate;

        public DelegateCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _executionAction = execute;
            _canExecutePredicate = canExecute;
        }

        #region ICommand Members

        /// <summary>
        /// Forwards subscriptions to CommandManager.RequerySuggested, so WPF re-asks CanExecute on
        /// its own input events and no manual raise exists.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command can always run.
            return _canExecutePredicate == null || _canExecutePredicate(parameter);
        }

        public void Execute(object parameter)
        {
            // Execute repeats the guard, so a direct call while the guard is false throws instead
            // of running.
            if (!CanExecute(parameter))
            {
                throw new InvalidOperationException("The command is not valid for execution, check the CanExecute method before attempting to execute.");
            }
            _executionAction(parameter);
        }

        #endregion
    }
}
