/*
 * Flags hesitation on ATS 2019 tests whose measured hesitation time exceeds 2000. Older tests, and
 * any test when the detector is disabled, are not flagged.
 */
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsHesitationQualityDetector : IQualityDetector
  {
    private readonly bool _enabled;

    public AtsHesitationQualityDetector(bool isEnabled)
    {
      _enabled = isEnabled;
    }

    public bool PerformCheck(IExamination exam, SpirometryForcedTest test)
    {
      if (!test.IsAts2019)
        return false;

      if (!_enabled)
        return false;

      // The comparison is strictly greater, so a hesitation time of exactly 2000 passes.
      if (test.GetMeasurement(SpirometryParameter.HesitationTime).Value > 2000)
      {
        return true;
      }

      return false;
    }

    public uint GetFlag()
    {
      return (uint)AtsQualityFlags.Hesitation;
    }
  }
}
