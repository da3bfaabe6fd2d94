/*
 * Quality detector with no enable switch that reports the ForceGoodQuality flag whenever a test
 * has been forced good, under either standard.
 */
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsForcedGoodQualityDetector : IQualityDetector
  {
    public bool PerformCheck(IExamination exam, SpirometryForcedTest test)
    {
      if (test.ForceGoodQuality)
        return true;
      return false;
    }

    public uint GetFlag()
    {
      return (uint)AtsQualityFlags.ForceGoodQuality;
    }
  }
}
