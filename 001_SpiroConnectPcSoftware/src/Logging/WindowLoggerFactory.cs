/*
 * Supplies a new WindowTextBoxLogger each time Create is called.
 */
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;

namespace SpiroConnectPcSoftware.Logging
{
    public class WindowLoggerFactory : IFactory<ILogger>
    {
        public ILogger Create()
        {
            return new WindowTextBoxLogger();
        }
    }
}
