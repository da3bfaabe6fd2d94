/*
 * Enumerates relaxed best-test criteria: either None, or Vc.
 */
namespace LorveTor.Business.Spirometry.Best
{
    public enum RelaxedBestCriteria
    {
        None,
        Vc
    }
}
