/*
 * Quality detector with no enable switch that reports the Excluded flag for any test marked
 * excluded, whatever its standard.
 */
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsExcludedQualityDetector : IQualityDetector
  {
    public bool PerformCheck(IExamination exam, SpirometryForcedTest test)
    {
      if (test.Excluded)
        return true;
      return false;
    }

    public uint GetFlag()
    {
      return (uint)AtsQualityFlags.Excluded;
    }
  }
}
