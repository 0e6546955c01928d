using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace EvveVex.SmartDeployment.Clients.Common.WpfHelper
{
    /// <summary>
    /// A command that runs a view model's asynchronous method; code awaits it with ExecuteAsync, a
    /// bound control starts it through Execute.
    /// </summary>
    public class RelayAsyncCommand : ICommand
    {
        private readonly Func<object, Task> _execute;
        private readonly Func<object, bool> _canExecute;

        /// <summary>
        /// A command that runs <paramref name="execute"/> when <paramref name="canExecute"/> (if
        /// given) allows it.
        /// </summary>
        public RelayAsyncCommand(Func<object, Task> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        /// <summary>
        /// Raised by RaiseCanExecuteChanged: the command's state may have changed.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Whether the command may run with the parameter.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        /// <summary>
        /// Runs the command with the parameter; the task ends when the method does.
        /// </summary>
        public Task ExecuteAsync(object parameter)
        {
            return _execute(parameter);
        }

        /// <summary>
        /// Starts the command for a bound control, which cannot await it.
        /// </summary>
        public async void Execute(object parameter)
        {
            await ExecuteAsync(parameter);
        }

        /// <summary>
        /// Tells the bound controls to ask CanExecute again.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
