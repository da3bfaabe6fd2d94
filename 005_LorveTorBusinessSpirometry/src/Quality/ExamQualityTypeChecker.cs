using System.Collections.Generic;
using System.Linq;

namespace LorveTor.Business.Spirometry.Quality
{
  public class ExamQualityTypeChecker
  {
    public ExamQualityTypeChecker()
    {
    }

    /// <summary>
    /// Return true if the exam counts for ATS2019.
    /// 
    /// The exam "counts for ATS2019" if all tests have firmware v3.x
    /// The exam "counts for ATS2005" if any tests has firmware v1.x or v2.x
    /// </summary>
    /// <param name="exam"></param>
    /// <returns></returns>
    public bool Check(IExamination exam)
    {
      bool result = Check(exam.Tests);
      exam.isAts2019 = result;
      return result;
    }

    /// <summary>
    /// Sets IsAts2019 on every test to the same value and returns it; an empty list returns true.
    /// </summary>
    public bool Check(IEnumerable<ITest> tests)
    {
      // An empty firmware string counts as not ATS 2019 and must stay first so StartsWith is never
      // reached for it.
      List<ITest> nonAts2019Tests =
        tests.Where(t => t.FirmwareVersion == "" || t.FirmwareVersion.StartsWith("1") || t.FirmwareVersion.StartsWith("2")).ToList();

      // Manual-best tests do not decide the outcome but still receive the flag below.
      nonAts2019Tests.RemoveAll(t => t.IsBest == BestCriteria.IndividualBest);

      if (nonAts2019Tests.Any())
      {
        foreach (ITest t in tests)
          t.IsAts2019 = false;

        return false;
      }
      else
      {
        foreach (ITest t in tests)
          t.IsAts2019 = true;

        return true;
      }
    }
  }
}
