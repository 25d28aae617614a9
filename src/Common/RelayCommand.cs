/*
 * Adapts delegates to WPF's ICommand: the non-generic command runs an Action guarded by an
 * optional predicate, and the generic one casts the command parameter to T and is always enabled.
 * Both pass CanExecuteChanged subscriptions to CommandManager.RequerySuggested, so WPF asks
 * CanExecute again whenever it suggests a requery, instead of the command raising the event
 * itself.
 */
using System;
using System.Windows.Input;

namespace wellevia.Common
{
    internal class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        internal RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// A null predicate means the command can always run.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

        public void Execute(object parameter) => _execute();
    }

    internal class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        internal RelayCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// The parameter is cast straight to T, so the binding must supply a value of type T.
        /// </summary>
        public void Execute(object parameter) => _execute((T)parameter);
    }
}
