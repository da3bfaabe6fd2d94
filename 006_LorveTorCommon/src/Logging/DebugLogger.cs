/*
 * Implements ILogger as a logger that discards everything: the level and exception overloads
 * forward to Log(message), whose body is empty, and Clear and Dispose do nothing.
 */
using System;

namespace LorveTor.Common.Logging
{
    public class DebugLogger : ILogger, IDisposable
    {
        #region ILogger Members
        public void Clear()
        {
            
        }

        public void Dispose()
        {
            
        }

        public void Log(string message)
        {
            
        }

        public void Log(MessageLevel level, string message)
        {
            Log(message);
        }

        public void Log(MessageLevel level, string message, Exception exception)
        {
            Log(message);
        }
        #endregion
    }
}
