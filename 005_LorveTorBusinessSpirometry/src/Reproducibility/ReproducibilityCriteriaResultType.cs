/*
 * Lists reproducibility outcomes (met, not met, indeterminable), each with a Relaxed counterpart.
 */
namespace LorveTor.Business.Spirometry.Reproducibility
{
    public enum ReproducibilityCriteriaResultType
    {
        CriteriaMet,
        CriteriaMetRelaxed,
        CriteriaNotMet,
        CriteriaNotMetRelaxed,
        Indeterminable,
        IndeterminableRelaxed
    }
}
