/*
 * Wraps delegates as a WPF ICommand. CanExecuteChanged is forwarded to
 * CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own schedule rather than on
 * an explicit raise.
 */
using System;
using System.Windows.Input;

namespace Power_Quality_Analyser.ViewModels
{
    /// <summary>
    /// ICommand over a delegate, with or without the command parameter.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute) : this(execute, null)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            // The parameterless action is wrapped so Execute can pass the command parameter, which
            // is then ignored.
            _execute = param => execute();
            _canExecute = canExecute;
        }

        /// <summary>
        /// This overload leaves _canExecute null, so CanExecute always returns true.
        /// </summary>
        public RelayCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
