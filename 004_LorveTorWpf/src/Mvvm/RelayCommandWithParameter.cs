using System;
using System.Windows.Input;

namespace LorveTor.Wpf.Mvvm
{
    /// <summary>
    /// A command whose sole purpose is to relay its functionality to other objects by invoking delegates. The
    /// ICommand object expects one parameter in Execute and CanExecute actions.
    /// </summary>
    public class RelayCommandWithParameter : ICommand
    {
        #region Private Members

        /// <summary>
        /// The parameterized action to execute.
        /// </summary>
        protected readonly Action<object> ActionToExecute;

        /// <summary>
        /// The function that determines whether this command can execute in its current state.
        /// </summary>
        private readonly Func<bool>          canExecuteFunction;
        private readonly Predicate<object> canExecutePredicate;

        #endregion // Private Members

        /// <summary>
        /// Creates a new command with parameter in object which can always execute. 
        /// </summary>
        /// <param name="actionToExecute">The parameterized action to execute.</param>
        public RelayCommandWithParameter(Action<object> actionToExecute)
        {
            // Rejecting null here means Execute never has to check the action.
            ActionToExecute = actionToExecute ?? throw new ArgumentNullException("actionToExecute");
        }

        /// <summary>
        /// Creates a new command with parameter in object. 
        /// </summary>
        /// <param name="actionToExecute">The parameterized action to execute.</param>
        /// <param name="canExecute">The function that determines whether this command can execute in its current state.</param>
        public RelayCommandWithParameter(Action<object> actionToExecute, Func<bool> canExecute)
            : this(actionToExecute)
        {
            canExecuteFunction = canExecute;
        }

        /// <summary>
        /// Creates a new command with parameter in object?. 
        /// </summary>
        /// <param name="actionToExecute">The parameterized action to execute.</param>
        /// <param name="canExecute">The function that determines whether this command can execute in its current state.</param>
        public RelayCommandWithParameter(Action<object> actionToExecute, Predicate<object> canExecute)
            : this(actionToExecute)
        {
            canExecutePredicate = canExecute;
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        public void Execute(object parameter)
        {
			// The condition is checked again here because Execute can be called directly, not only
			// through a bound control that already asked.
			if (CanExecute(parameter))
				PerformExecuteAction(parameter);
		}

		/// <summary>
		/// This function exists as a hook in case a derived class needs to override the execute action in some way.
		/// </summary>
		protected virtual void PerformExecuteAction(object parameter)
		{
			// Derived classes overriding PerformExecuteAction still go through the CanExecute gate
			// in Execute.
			ActionToExecute(parameter);
		}

		/// <summary>
		/// Whether or not the command can execute in its current state
		/// </summary>
		public bool CanExecute(object parameter)
        {
            // The parameterless function wins over the predicate, so the parameter is ignored
            // whenever a function was given; only one is ever set by the constructors.
            if (canExecuteFunction != null)
                return canExecuteFunction();

            // With no condition supplied the command always runs; a null predicate and a null
            // function both mean true.
            return canExecutePredicate == null || canExecutePredicate(parameter);
        }

        /// <summary>
        /// Eventing mechanism that determines whether this command can execute in its current state.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                // Commands without a condition never subscribe, since their answer cannot change;
                // RequerySuggested holds handlers weakly, so callers must keep their own reference
                // to the handler.
                if (canExecuteFunction != null || canExecutePredicate != null)
                    CommandManager.RequerySuggested += value;
            }
            remove
            {
                // Must test the same condition as add so an unsubscribe matches the earlier
                // subscribe.
                if (canExecuteFunction != null || canExecutePredicate != null)
                    CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// This method is required on occassion in order to trigger the CommandManager
        /// query suggested method indirectly, because that event is controlled by WPF,
        /// not our code.
        /// </summary>
        public void RefreshCanExecute()
        {
            // Makes WPF raise RequerySuggested for every subscribed command, not only this one, so
            // all bound controls re-query.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
