/*
 * Maps a NormalValueSetType to a new normal-value set instance on each call, so no set is shared
 * between callers.
 */
namespace LorveTor.Business.Spirometry.NormalValues
{
    public static class NormalValueSetFactory
    {
        public static INormalValueSet Create(NormalValueSetType type)
        {
            switch (type)
            {
                // Placing default beside Eccs makes any unlisted or out-of-range type fall back to
                // the ECCS set rather than throw.
                default:
                case NormalValueSetType.Eccs:
                    return new EccsNormalValueSet();
                case NormalValueSetType.Nhanes:
                    return new NHanesNormalValueSet();
                case NormalValueSetType.Gli:
                    return new GliNormalValueSet();
                case NormalValueSetType.Austrian:
                    return new AustrianNormalValueSet();
                case NormalValueSetType.EccsZapletal:
                    return new EccsZapletalNormalValueSet();
                case NormalValueSetType.GliGlobal:
                    return new GliGlobalNormalValueSet();
            }
        }
    }
}
