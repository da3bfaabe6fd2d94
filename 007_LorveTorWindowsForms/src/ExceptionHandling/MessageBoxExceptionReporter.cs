using System;
using System.Windows.Forms;
using LorveTor.Common.Logging;

namespace LorveTor.WindowsForms.ExceptionHandling
{
    /// <summary>
    /// Reports exceptions to the user by displaying a message box.
    /// </summary>
    public class MessageBoxExceptionReporter : ExceptionReporterBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageBoxExceptionReporter"/> class.
        /// </summary>
        /// <param name="logger">The optional logger.</param>
        public MessageBoxExceptionReporter(ILogger logger = null)
            : base(logger)
        {
        }

        /// <summary>
        /// Reports the exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public override void ReportException(Exception exception)
        {
            // The base call comes first, so a null exception throws before a message box is shown.
            base.ReportException(exception);

            ShowMessageBox(exception.Message);
        }

        /// <summary>
        /// Reports an exception and associated error message.
        /// </summary>
        /// <param name="errorMessage">
        /// A descriptive error message.
        /// </param>
        /// <param name="exception">
        /// The exception.
        /// </param>
        public override void ReportException(string errorMessage, Exception exception)
        {
            base.ReportException(errorMessage, exception);

            if (exception == null)
            {
                // Without an exception only the caller's text is shown; otherwise a blank line and
                // a Details section with the exception message follow it.
                ShowMessageBox(string.Format("{0}", errorMessage));
            }
            else
            {
                ShowMessageBox(string.Format("{0}{1}{1}Details:{1}{2}", errorMessage, Environment.NewLine, exception.Message));
            }
        }

        /// <summary>
        /// Shows the message box.
        /// </summary>
        /// <param name="message">
        /// The message.
        /// </param>
        protected virtual void ShowMessageBox(string message)
        {
            // This blocks until the user closes the box, and so must run on a thread that can show
            // UI.
            MessageBox.Show(message, "An Exception Occurred", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
