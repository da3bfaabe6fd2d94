/*
 * Selects between two flow units, Lps and Lpm; the default value is Lps.
 */
namespace LorveTor.Business.Spirometry.Settings
{
    public enum FlowUnit
    {
        Lps,
        Lpm
    }
}
