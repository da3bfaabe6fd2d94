/*
 * Flags poor effort on ATS 2019 tests whose peak time is not below 0.150. Older tests, and any
 * test when the detector is disabled, report no flag.
 */
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsPoorEffortQualityDetector : IQualityDetector
  {
    private readonly bool _enabled;

    public AtsPoorEffortQualityDetector(bool isEnabled)
    {
      _enabled = isEnabled;
    }

    public bool PerformCheck(IExamination exam, SpirometryForcedTest test)
    {
      if (!test.IsAts2019)
        return false;

      if (!_enabled)
        return false;

      // Test is OK only if peak time was lower than 0.15 seconds (150 ms).
      if (test.GetMeasurement(SpirometryParameter.PeakTime).Value < 0.150)
      {
        return false;
      }

      // A peak time of exactly 0.150 therefore counts as poor effort.
      return true;
    }

    public uint GetFlag()
    {
      return (uint)AtsQualityFlags.PoorEffort;
    }
  }
}
