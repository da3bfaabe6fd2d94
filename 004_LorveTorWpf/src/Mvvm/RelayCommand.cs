using System;

namespace LorveTor.Wpf.Mvvm
{
    /// <summary>
    /// A command that relays to a parameterless action; the command parameter is ignored.
    /// </summary>
    public class RelayCommand : RelayCommandWithParameter
    {
        /// <summary>
        /// Creates a new command which can always execute.
        /// </summary>
        /// <param name="execute">The action to execute.</param>
        public RelayCommand(Action execute)
            : base(ToParameterAction(execute))
        {
        }

        /// <summary>
        /// Creates a new command.
        /// </summary>
        /// <param name="execute">The action to execute.</param>
        /// <param name="canExecute">The function that determines whether this command can execute in its current state.</param>
        public RelayCommand(Action execute, Func<bool> canExecute)
            : base(ToParameterAction(execute), canExecute)
        {
        }

        /// <summary>
        /// Wraps the action, keeping a null action null so the base rejects it.
        /// </summary>
        private static Action<object> ToParameterAction(Action execute)
        {
            return execute == null ? null : new Action<object>(_ => execute());
        }
    }
}
