using System;
using System.Windows.Input;

namespace UwfChangeTool.Commands
{
    /// <summary>
    /// A command that is always enabled and runs the given action.
    /// </summary>
    public sealed class DelegateCommand : ICommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
