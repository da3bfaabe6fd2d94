/*
 * Each Create call returns a new DebugLogger, so loggers from this factory record nothing.
 */
using LorveTor.Common.Patterns;

namespace LorveTor.Common.Logging
{
    public class DefaultLoggerFactory : IFactory<ILogger>
    {
        public ILogger Create()
        {
            return new DebugLogger();
        }
    }
}
