/*
 * Flags low final inspiration on ATS 2019 tests whose FIVC falls below 90% of FVC. A missing FIVC
 * or a disabled detector means no flag.
 */
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsLowFinalInspQualityDetector : IQualityDetector
  {
    private readonly bool _enabled;

    public AtsLowFinalInspQualityDetector(bool isEnabled)
    {
      _enabled = isEnabled;
    }

    public bool PerformCheck(IExamination exam, SpirometryForcedTest test)
    {
      if (!test.IsAts2019)
        return false;

      if (!_enabled)
        return false;

      var FIVC = test.GetMeasurement(SpirometryParameter.Fivc);
      if (FIVC == null)
        return false;
      // Example: FVC 4.0 gives a threshold of 3.6, so FIVC 3.5 is flagged and FIVC 3.6 is not.
      var fvcThreshold = test.GetMeasurement(SpirometryParameter.Fvc).Value * 0.9;

      if (FIVC.Value < fvcThreshold)
      {
        return true;
      }

      return false;
    }

    public uint GetFlag()
    {
      return (uint)AtsQualityFlags.LowFinalInsp;
    }
  }
}
