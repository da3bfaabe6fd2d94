/*
 * Contract for reporting an exception, optionally with a separate error message.
 */
using System;

namespace LorveTor.Common.ExceptionHandling {
  public interface IExceptionReporter {
    void ReportException(Exception exception);
    void ReportException(string errorMessage, Exception exception);
  }
}
