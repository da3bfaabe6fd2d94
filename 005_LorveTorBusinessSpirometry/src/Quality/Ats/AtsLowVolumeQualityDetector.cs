/*
 * Flags low volume on an ATS 2019 test whose FVC is below the largest FVC of earlier forced tests
 * in the same stage, where "earlier" is judged by timestamp.
 */
using System.Collections.Generic;
using System.Linq;
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
  public class AtsLowVolumeQualityDetector : IQualityDetector
  {
    private readonly bool _enabled;

    public AtsLowVolumeQualityDetector(bool isEnabled)
    {
      _enabled = isEnabled;
    }

    public bool PerformCheck(IExamination exam, SpirometryForcedTest test)
    {
      if (!test.IsAts2019)
        return false;

      if (!_enabled)
        return false;

      if (exam != null)
      {
        IMeasurement FVC = test.GetMeasurement(SpirometryParameter.Fvc);
        // Earlier tests are chosen by DateTime alone, so excluded tests count too. When there is
        // no earlier test the maximum stays 0 and the test passes.
        List<ITest> tests = exam.Tests.Where(t => t.Type == TestType.ForcedSpirometry &&
                                                  t.Stage == test.Stage && t.DateTime < test.DateTime).ToList();

        double maxPrevFVC = 0.0;
        foreach (SpirometryForcedTest t in tests)
        {
          double tFVC = t.GetMeasurement(SpirometryParameter.Fvc).Value;
          if (tFVC > maxPrevFVC)
            maxPrevFVC = tFVC;
        }

        // Example: earlier FVCs of 3.2 and 3.5 with a current FVC of 3.4 are flagged. A null exam
        // skips the whole comparison.
        if (FVC.Value < maxPrevFVC)
          return true;
      }

      return false;
    }

    public uint GetFlag()
    {
      return (uint)AtsQualityFlags.LowVolume;
    }
  }
}
