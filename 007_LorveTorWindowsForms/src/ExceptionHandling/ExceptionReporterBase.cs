using System;
using System.Diagnostics.CodeAnalysis;
using LorveTor.Common.Logging;

namespace LorveTor.WindowsForms.ExceptionHandling
{
    /// <summary>
    /// Provides a base reporter for displaying exceptions to the user..
    /// </summary>
    public abstract class ExceptionReporterBase : Common.ExceptionHandling.IExceptionReporter
    {
        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExceptionReporterBase"/> class.
        /// </summary>
        /// <param name="logger">The logger.</param>
        protected ExceptionReporterBase(ILogger logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Reports the exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public virtual void ReportException(Exception exception)
        {
            // A null exception is rejected here, so derived classes can use exception.Message
            // after calling this base method.
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }

            // Only the message is logged here, not the exception object, so the stack trace is not
            // written.
            if (_logger != null) _logger.Log(MessageLevel.Error, exception.Message);
        }

        /// <summary>
        /// Reports an exception and associated error message.
        /// </summary>
        /// <param name="errorMessage">A descriptive error message.</param>
        /// <param name="exception">The exception.</param>
        public virtual void ReportException(string errorMessage, Exception exception)
        {
            // A null exception is allowed here, and then only the message is logged.
            if (_logger != null)
            {
                if (exception == null)
                {
                    _logger.Log(MessageLevel.Error, errorMessage);
                }
                else
                {
                    _logger.Log(MessageLevel.Error, errorMessage, exception);
                }
            }
        }
    }
}
