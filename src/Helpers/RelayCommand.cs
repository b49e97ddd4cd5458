using System;
using System.Diagnostics;
using System.Windows.Input;

namespace NordaVio.Applications.Helpers
{

    /// <summary>
    ///     Represents a command that acts as a thin wrapper for an executable method.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> m_execute;
        private readonly Predicate<object> m_canExecute;

        public event EventHandler CanExecuteChanged;

        public RelayCommand(Action<object> execute) : this(execute, null) { }

        /// <summary>
        /// Constructor sets delegate commands.
        /// </summary>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null) { throw new ArgumentNullException("execute"); }

            m_execute = execute;
            m_canExecute = canExecute;
        }

        /// <summary>
        /// Determines whether the command can be executed.
        /// </summary>
        [DebuggerStepThrough]
        public bool CanExecute(object parameter) => m_canExecute == null ? true : m_canExecute(parameter);

        /// <summary>
        /// Indicates a change which may affect command execution.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, null);
            }
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        public void Execute(object parameter) { m_execute(parameter); }
    }
}
