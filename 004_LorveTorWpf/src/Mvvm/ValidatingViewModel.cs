using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace LorveTor.Wpf.Mvvm
{
    /// <summary>
    /// A view model over one model object that validates its properties through IDataErrorInfo
    /// and closes its view through <see cref="CloseView"/>.
    /// </summary>
    /// <typeparam name="T">The type of the model.</typeparam>
    public class ValidatingViewModel<T> : GenericViewModel<T>, IDataErrorInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValidatingViewModel{T}"/> class.
        /// </summary>
        /// <param name="model">The model.</param>
        public ValidatingViewModel(T model)
            : base(model)
        {
            // Accept is offered only while every property is valid; cancel always.
            AcceptCommand = new RelayCommand(() => RaiseCloseView(true), () => AllPropertiesValid);
            CancelCommand = new RelayCommand(() => RaiseCloseView(false));
        }

        /// <summary>
        /// Validation added from outside: gets the view model and the property name and returns an
        /// error message, or an empty string when the property is valid.
        /// </summary>
        public event Func<ValidatingViewModel<T>, string, string> ExternalPropertyValidationFunction;

        /// <summary>
        /// Raised when the view is to close; the argument is true when the edit was accepted.
        /// </summary>
        public event EventHandler<bool> CloseView;

        /// <summary>
        /// Gets the command that accepts the edit and closes the view.
        /// </summary>
        public ICommand AcceptCommand { get; private set; }

        /// <summary>
        /// Gets the command that cancels the edit and closes the view.
        /// </summary>
        public ICommand CancelCommand { get; private set; }

        /// <summary>
        /// Gets the error message of a property: the first message of the external validation, or
        /// an empty string when the property is valid.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        public virtual string this[string propertyName]
        {
            get
            {
                Func<ValidatingViewModel<T>, string, string> validation = ExternalPropertyValidationFunction;
                if (validation != null)
                {
                    foreach (Func<ValidatingViewModel<T>, string, string> function in validation.GetInvocationList())
                    {
                        string message = function(this, propertyName);
                        if (!string.IsNullOrEmpty(message))
                        {
                            return message;
                        }
                    }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the error of the object as a whole; errors are reported per property only.
        /// </summary>
        public string Error
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Gets a value indicating whether every public property of the view model is valid.
        /// </summary>
        public bool AllPropertiesValid
        {
            get
            {
                return GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.Name != "AllPropertiesValid")
                    .All(p => string.IsNullOrEmpty(this[p.Name]));
            }
        }

        /// <summary>
        /// Raises <see cref="CloseView"/>.
        /// </summary>
        /// <param name="accepted">True when the edit was accepted.</param>
        protected void RaiseCloseView(bool accepted)
        {
            EventHandler<bool> handler = CloseView;
            if (handler != null)
            {
                handler(this, accepted);
            }
        }
    }
}
