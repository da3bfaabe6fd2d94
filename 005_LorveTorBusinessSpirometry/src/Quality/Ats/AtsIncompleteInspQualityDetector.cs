/*
 * Flags incomplete inspiration on ATS 2019 tests when FIVC exceeds FVC by more than an allowance.
 * Tests without an FIVC measurement are not flagged.
 */
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsIncompleteInspQualityDetector : IQualityDetector
  {
    private readonly bool _enabled;

    public AtsIncompleteInspQualityDetector(bool isEnabled)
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
      var FVC = test.GetMeasurement(SpirometryParameter.Fvc);
      // The allowance is 5% of FVC with a 0.1 floor. FVC 3.0 gives 0.15, so FIVC 3.2 (an excess of
      // 0.2) is flagged. FVC 1.0 gives 0.05, which is raised to 0.1.
      double allowable = FVC.Value * 0.05;
      if (allowable < 0.1)
        allowable = 0.1;

      if (FIVC.Value - FVC.Value > allowable)
      {
        return true;
      }

      return false;
    }

    public uint GetFlag()
    {
      return (uint)AtsQualityFlags.IncompleteInsp;
    }
  }
}
