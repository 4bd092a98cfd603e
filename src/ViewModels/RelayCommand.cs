/*
 * Adapts delegates to the WPF ICommand interface. RelayCommand ignores the command parameter, and
 * RelayCommandParam passes it through. Both always report CanExecute as true, so bound controls
 * stay enabled.
 */
using System;
using System.Windows.Input;

namespace TimetableApp.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            // A null execute is accepted here, but then Execute throws a NullReferenceException.
            _execute = execute;
        }

        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => _execute.Invoke();

        public event EventHandler CanExecuteChanged;
    }

    public class RelayCommandParam : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommandParam(Action<object> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => _execute.Invoke(parameter);

        public event EventHandler CanExecuteChanged;
    }
}
