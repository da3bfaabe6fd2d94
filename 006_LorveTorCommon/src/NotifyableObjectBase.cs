using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace LorveTor.Common
{
    /// <summary>
    /// Base class for objects which implement INotifyPropertyChanged.
    /// </summary>
    public abstract class NotifyableObjectBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Event handler for the INotifyPropertyChanged interface.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handle notification of property change.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Extracts the property name from the propertyExpression expression
        /// and notifies the change to the event listeners.
        /// </summary>
        /// <example>
        /// <code>
        /// void SetFirstName(string value) 
        /// {
        ///   firstName = value;
        ///   NotifyPropertyChanged(() => FirstName);
        /// }
        /// </code>
        /// </example>
        protected virtual void NotifyPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            // Copying the event into a local means a handler that unsubscribes on another thread
            // between the null check and the call cannot cause a null reference.
            var handler = PropertyChanged;
            if (handler != null)
            {
                string name = GetPropertyName(propertyExpression);
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Extracts a property name from a property expression.
        /// </summary>
        /// <returns>The property name as a string.</returns>
        protected string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
            {
                throw new ArgumentNullException("propertyExpression");
            }

            // Only a plain member access such as () => FirstName passes; a conversion or method
            // call in the lambda body is not a MemberExpression and is rejected.
            MemberExpression body = propertyExpression.Body as MemberExpression;
            if (body == null)
            {
                throw new ArgumentException("Invalid argument", "propertyExpression");
            }

            // A field access is also a MemberExpression, so this check is what restricts the
            // lambda to properties.
            System.Reflection.PropertyInfo property = body.Member as System.Reflection.PropertyInfo;
            if (property == null)
            {
                throw new ArgumentException("Argument is not a property", "propertyExpression");
            }

            return property.Name;
        }
    }
}
