// Stand-in for the Prism library (Microsoft.Practices.Prism): only the members this program calls.
namespace Microsoft.Practices.Prism.Commands
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A command that calls delegates to execute and to tell whether it can execute.
    /// </summary>
    /// <typeparam name="T">The type of the command parameter.</typeparam>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> executeMethod;
        private readonly Func<T, bool> canExecuteMethod;

        /// <summary>
        /// Initialises a new instance of the <see cref="DelegateCommand{T}"/> class.
        /// </summary>
        /// <param name="executeMethod">Called when the command executes.</param>
        /// <param name="canExecuteMethod">Tells whether the command can execute.</param>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        /// <inheritdoc/>
        public event EventHandler CanExecuteChanged;

        /// <inheritdoc/>
        public bool CanExecute(object parameter)
        {
            return this.canExecuteMethod((T)parameter);
        }

        /// <inheritdoc/>
        public void Execute(object parameter)
        {
            this.executeMethod((T)parameter);
        }

        /// <summary>
        /// Tells the bound controls to ask <see cref="CanExecute"/> again.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            var handler = this.CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
