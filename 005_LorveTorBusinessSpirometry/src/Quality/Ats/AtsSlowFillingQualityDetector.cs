/*
 * Flags slow filling on ATS 2019 tests whose PreviousMIF measurement is below 2.0. Older tests,
 * and any test when the detector is disabled, are not flagged.
 */
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsSlowFillingQualityDetector : IQualityDetector
  {
    private readonly bool _enabled;

    public AtsSlowFillingQualityDetector(bool isEnabled)
    {
      _enabled = isEnabled;
    }

    public bool PerformCheck(IExamination exam, SpirometryForcedTest test)
    {
      if (!test.IsAts2019)
        return false;

      if (!_enabled)
        return false;

      // The comparison is strictly less, so a PreviousMIF of exactly 2.0 is not flagged.
      if (test.GetMeasurement(SpirometryParameter.PreviousMIF).Value < 2.0)
      {
        return true;
      }

      return false;
    }

    public uint GetFlag()
    {
      return (uint)AtsQualityFlags.SlowFilling;
    }
  }
}
