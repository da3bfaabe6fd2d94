/*
 * Message severities, declared in order from Trace up to Fatal.
 */
namespace LorveTor.Common.Logging {
  public enum MessageLevel {
    Trace,
    Debug,
    Info,
    Warning,
    Error,
    Critical,
    Fatal
  }
}
