/*
 * Disposable logging contract: messages with an optional MessageLevel and exception, plus Clear.
 */
using System;

namespace LorveTor.Common.Logging {
  public interface ILogger : IDisposable {
    void Log(string message);
    void Log(MessageLevel level, string message);
    void Log(MessageLevel level, string message, Exception exception);

    void Clear();
  }
}
