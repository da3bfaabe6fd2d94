/*
 * Gives the short display name of a flow unit from the resources: Lpm gets its own string and
 * every other value the Lps one.
 */
using LorveTor.Common;

namespace LorveTor.Business.Spirometry.Settings
{
    public class FlowUnitTranslator
    {
        private readonly IResourceProvider _rp;

        public FlowUnitTranslator(IResourceProvider rp)
        {
            _rp = rp;
        }

        public string GetName(FlowUnit value)
        {
            return value == FlowUnit.Lpm ? _rp.GetString("UnitsShortFormLpm") : _rp.GetString("UnitsShortFormLps");
        }
    }
}
