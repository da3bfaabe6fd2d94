using System.Windows;
using LorveTor.Common.Logging;
using LorveTor.WindowsForms.ExceptionHandling;

namespace LorveTor.Wpf.ExceptionHandling
{
    /// <summary>
    /// Reports exceptions to the user in a WPF message box.
    /// </summary>
    public class DialogBoxExceptionReporter : MessageBoxExceptionReporter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DialogBoxExceptionReporter"/> class.
        /// </summary>
        /// <param name="logger">The optional logger.</param>
        public DialogBoxExceptionReporter(ILogger logger)
            : base(logger)
        {
        }

        /// <summary>
        /// Shows the message in a WPF message box.
        /// </summary>
        /// <param name="message">The message.</param>
        protected override void ShowMessageBox(string message)
        {
            MessageBox.Show(message, "An Exception Occurred", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
