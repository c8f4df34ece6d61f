/*
 * Wraps a delegate as a WPF ICommand: Execute hands the command parameter to it, and CanExecute is
 * always true, so bound controls stay enabled.
 */
using System;
using System.Windows.Input;

namespace Zalsaria.Command
{
    /// <summary>
    /// Команда, выполняющая переданный делегат; всегда доступна.
    /// </summary>
    public class LambdaCommand : ICommand
    {
        private readonly Action<object> execute;

        public LambdaCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Subscribers are passed on to CommandManager.RequerySuggested, which WPF raises itself,
        /// for example after input or focus changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            // A null delegate makes Execute do nothing.
            execute?.Invoke(parameter);
        }
    }
}
