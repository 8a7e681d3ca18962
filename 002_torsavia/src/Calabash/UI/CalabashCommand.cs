using System;
using System.Windows.Input;

namespace Calabash.UI
{
    /// <summary>
    /// A command that is always enabled and hands its parameter to the action.
    /// </summary>
    public class CalabashCommand : ICommand
    {
        private readonly Action<object> execute;

        public CalabashCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => this.execute?.Invoke(parameter);
    }
}
