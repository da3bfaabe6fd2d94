/*
 * Ethnic origin values for import; Unknown comes first, so it is the default zero value.
 */
namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public enum ImportEthinicOrigin
    {
        Unknown,

        Caucasian,

        Hispanic,

        NorthEastAsian,

        SouthEastAsian,

        Polynesian,

        AfricanAmerican,

        Other
    }
}
