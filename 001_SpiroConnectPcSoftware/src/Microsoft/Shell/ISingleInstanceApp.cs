/*
 * Contract for taking a list of command-line argument strings and returning a bool result.
 */
using System.Collections.Generic;

namespace Microsoft.Shell
{
    public interface ISingleInstanceApp
    {
        bool SignalExternalCommandLineArgs(IList<string> args);
    }
}
