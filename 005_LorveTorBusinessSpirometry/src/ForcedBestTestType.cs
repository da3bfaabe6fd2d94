/*
 * Mirrors ForcedBestCriteria member for member and in the same order, so matching members share
 * integer values.
 */
namespace LorveTor.Business.Spirometry
{
    public enum ForcedBestTestType
    {
        None,
        Fev1AndFvc,
        Fvc,
        Fev1,
        Pef,
        IndividualBest,
        UserBest
    }
}
