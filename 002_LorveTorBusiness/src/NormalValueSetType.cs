/*
 * Reference equation sets; Undefined is what origin lookups return for an unmapped origin.
 */
namespace LorveTor.Business
{
    public enum NormalValueSetType
    {
        Eccs = 0,
        Nhanes = 1,
        Gli = 2,
        Austrian = 3,
        EccsZapletal = 4,
        Undefined = 5,
        GliGlobal = 6
    }
}
