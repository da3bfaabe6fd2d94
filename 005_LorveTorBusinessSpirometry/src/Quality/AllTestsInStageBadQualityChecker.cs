/*
 * Answers whether a stage has no test of adequate quality for a given test type, and can skip the
 * examination's last test. For ATS 2019 tests it reads the acceptable and usable flags stored on
 * each test, such as those written by the acceptability compiler. For older tests it asks the
 * injected assessor. Excluded tests never count, and an empty selection yields true.
 */
using System.Linq;
using LorveTor.Business.Spirometry.Quality.Ats;

namespace LorveTor.Business.Spirometry.Quality
{
  public class AllTestsInStageBadQualityChecker
  {
    private readonly SpirometryForcedTestAtsQualityAssesor _qualityAssesor;
    private readonly bool _ignoreLastTest;

    public AllTestsInStageBadQualityChecker(SpirometryForcedTestAtsQualityAssesor qualityAssesor, bool ignoreLastTest)
    {
      _qualityAssesor = qualityAssesor;
      _ignoreLastTest = ignoreLastTest;
    }

    public bool AllTestsAreBadInStage(IExamination exam, TestType type, int stage)
    {
      // The last test is matched by reference to the final element of exam.Tests. With
      // _ignoreLastTest set, a stage whose only test is that last one therefore reports all bad.
      foreach (var test in
        exam.Tests.Where(test => !_ignoreLastTest || test != exam.Tests[exam.Tests.Count - 1]).Where(test => test.Type == type && test.Stage == stage && !test.Excluded))
      {
        if (test.IsAts2019)
        {
          if (!test.IsFev1Acceptable && !test.IsFev1Usable && !test.IsFvcAcceptable && !test.IsFvcUsable)
          {
            // good
          }
          else
            return false;
        }
        else
        {
          if (_qualityAssesor.IsGoodOrShortQuality(test as SpirometryForcedTest))
          {
            return false;
          }
        }
      }
      return true;
    }

    public bool AllFvcAreBadInStage(IExamination exam, TestType type, int stage)
    {
      // Non-ATS 2019 tests are filtered out here, so a stage that holds only older tests reports
      // every FVC as bad.
      foreach (var test in
        exam.Tests.Where(test => !_ignoreLastTest || test != exam.Tests[exam.Tests.Count - 1])
          .Where(test => test.Type == type && test.Stage == stage && !test.Excluded && test.IsAts2019))
      {
        if (test.IsFvcAcceptable || test.IsFvcUsable)
        {
          return false;
        }
      }
      return true;
    }

    public bool AllFev1AreBadInStage(IExamination exam, TestType type, int stage)
    {
      foreach (var test in
        exam.Tests.Where(test => !_ignoreLastTest || test != exam.Tests[exam.Tests.Count - 1])
          .Where(test => test.Type == type && test.Stage == stage && !test.Excluded && test.IsAts2019))
      {
        if (test.IsFev1Acceptable || test.IsFev1Usable)
        {
          return false;
        }
      }
      return true;
    }
  }
}
