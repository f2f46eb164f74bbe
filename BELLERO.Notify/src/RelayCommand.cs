/*
 * An ICommand that casts each parameter to T and passes it to the given delegate. CanExecute
 * always returns true.
 */
using System;
using System.Windows.Input;

namespace BELLERO.Notify
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }

        public event EventHandler CanExecuteChanged;
    }
}
