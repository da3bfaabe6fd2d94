/*
 * Grades forced spirometry quality for stages 0, 1 and 2 of an examination under ATS 2019 rules.
 * For each stage it finds the best and second-best FVC and FEV1 among valid tests. It then sets
 * each test's acceptable and usable flags from its stored AtsQuality bits and an abrupt-end volume
 * band, and counts the results. Finally it writes a letter grade per parameter into the
 * examination's FvcGrade and Fev1Grade arrays. Stages with a valid test also get a result object
 * in the returned list. Age selects the variance limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveTor.Common;
using LorveTor.Business.Spirometry.Quality.Ats;

namespace LorveTor.Business.Spirometry.TestAcceptibility
{
  public class ExaminationTestAcceptibilityCriteriaCompiler
  {
    /// <summary>
    /// Stages are graded in order 0 to 2, so the grade arrays need at least three entries. The list
    /// holds one entry per stage that has a valid test, in stage order.
    /// </summary>
    public ICollection<Ats2019ExamGradeResult> Compile(SpirometryExamination examination, uint age)
    {
      List<Ats2019ExamGradeResult> ret = new List<Ats2019ExamGradeResult>();
      SetTestAcceptibilityForStage(examination, 0, age, ret);
      SetTestAcceptibilityForStage(examination, 1, age, ret);
      SetTestAcceptibilityForStage(examination, 2, age, ret);
      return ret;
    }

    private void SetTestAcceptibilityForStage(SpirometryExamination examination, int stage, uint age,
      ICollection<Ats2019ExamGradeResult> results)
    {
      // Best and second-best values start at 0, so a non-positive measurement never becomes best
      // or second best.
      double bestFvc = 0, bestFev1 = 0, otherFvc = 0, otherFev1 = 0;
      // 0.15 is the abrupt-end band used for ages over 6; for age 6 or under it is replaced below.
      double fvcAcceptVariance = 0.15F, fev1AcceptVariance = 0.15F;
      uint fvcAcceptableCount = 0, fev1AcceptableCount = 0, fvcUsableCount = 0, fev1UsableCount = 0;
      uint bestFvcIndex = 0, bestFev1Index = 0;
      // The variances default to 99 and are overwritten only when the stage has a valid test.
      double testVarFvc = 99d, testVarFev1 = 99d;
      bool foundValid = false;
      // A result is created for every stage but added to the results only when a valid test was
      // found.
      var result = new Ats2019ExamGradeResult();

      // First pass: Find best FVC and FEV1 in this stage
      foreach (var iTest in examination.Tests)
      {
        // Every test in the examination must be a SpirometryTest, otherwise this cast throws
        // InvalidCastException.
        var test = (SpirometryTest) iTest;
        // A valid test is in this stage, of forced type, not an individual-best entry and not
        // excluded. The second pass repeats the same filter.
        if (test.Stage == stage && test.Type == TestType.ForcedSpirometry && test.IsBest != BestCriteria.IndividualBest &&
            !test.Excluded)
        {
          foundValid = true;
          var fvc = test.GetMeasurement(SpirometryParameter.Fvc).Value;
          // The strict > keeps the earliest of tied maxima as best, and best FVC and best FEV1 may
          // come from different tests.
          if (fvc > bestFvc)
          {
            bestFvc = fvc;
            bestFvcIndex = test.Id;
          }

          var fev1 = test.GetMeasurement(SpirometryParameter.Fev1).Value;
          if (fev1 > bestFev1)
          {
            bestFev1 = fev1;
            bestFev1Index = test.Id;
          }
        }
      }

      // Second pass: Find second best FVC and FEV1 in this stage
      foreach (var iTest in examination.Tests)
      {
        var test = (SpirometryTest) iTest;
        if (test.Stage == stage && test.Type == TestType.ForcedSpirometry && test.IsBest != BestCriteria.IndividualBest &&
            !test.Excluded)
        {
          // Second best is the largest value among all other tests by Id. For example, FVCs of
          // 3.40, 3.30 and 3.25 give best 3.40, second best 3.30 and a variance of 0.10.
          if (test.Id != bestFvcIndex)
          {
            var fvc = test.GetMeasurement(SpirometryParameter.Fvc).Value;
            if (fvc >= otherFvc)
            {
              otherFvc = fvc;
            }
          }

          if (test.Id != bestFev1Index)
          {
            var fev1 = test.GetMeasurement(SpirometryParameter.Fev1).Value;
            if (fev1 >= otherFev1)
            {
              otherFev1 = fev1;
            }
          }
        }
      }

      // Acceptance flags and counts are set only when the stage has a valid test; otherwise the
      // stage's tests keep whatever flags they held before.
      if (foundValid)
      {
        // Compute acceptability variance, fixed at 150mL/100mL unless age <= 6
        testVarFev1 = bestFev1 - otherFev1;
        // With a single valid test the second best stays 0, so the variance equals the best value
        // itself.
        testVarFvc = bestFvc - otherFvc;

        // Determine test acceptability for each FVC and FEV1
        if (age <= 6)
        {
          fvcAcceptVariance = 0.1f;
          fev1AcceptVariance = 0.1f;

          // The band is 10% of the best value with a 0.1 floor. Best FVC 1.5 gives 0.15, while
          // best 0.8 keeps 0.1.
          var diff = bestFvc * 0.1;
          if (diff > fvcAcceptVariance)
          {
            fvcAcceptVariance = diff;
          }

          diff = bestFev1 * 0.1;
          if (diff > fev1AcceptVariance)
          {
            fev1AcceptVariance = diff;
          }
        }

        // Unlike the two passes, this list keeps excluded tests, so their flags are reset and they
        // count as neither acceptable nor usable.
        var tests = ((IEnumerable<ITest>) examination.Tests)
          .Where(t => t.Stage == stage && t.Type == TestType.ForcedSpirometry && t.IsBest != BestCriteria.IndividualBest).ToList();
        foreach (SpirometryForcedTest test in tests)
        {
          {
            // All four flags start true on each run, so earlier results are overwritten, and each
            // quality rule below can only clear them.
            test.IsFvcAcceptable = true;
            test.IsFvcUsable = true;
            test.IsFev1Acceptable = true;
            test.IsFev1Usable = true;
            if (test.Excluded) // If Excluded make both usable and acceptable false
            {
              test.IsFvcAcceptable = false;
              test.IsFvcUsable = false;
              test.IsFev1Acceptable = false;
              test.IsFev1Usable = false;
            }

            // A forced-good test skips the quality rules, but an excluded forced-good test stays
            // false because the exclusion reset happens first.
            if (!test.ForceGoodQuality) // If forced to pass, ignore other values and leave acceptable true
            {
              // Check Quality
              if ((test.AtsQuality & AtsQualityFlags.SlowStart) > 0)
              {
                test.IsFvcAcceptable = false;
                test.IsFvcUsable = false;
                test.IsFev1Acceptable = false;
                test.IsFev1Usable = false;
              }

              // Incomplete inspiration removes acceptability only and leaves both parameters
              // usable. A possible cough removes both FEV1 flags but leaves FVC untouched.
              if ((test.AtsQuality & AtsQualityFlags.IncompleteInsp) > 0)
              {
                test.IsFvcAcceptable = false;
                test.IsFev1Acceptable = false;
              }

              if ((test.AtsQuality & AtsQualityFlags.PossibleCough) > 0)
              {
                test.IsFev1Acceptable = false;
                test.IsFev1Usable = false;
              }

              if ((test.AtsQuality & AtsQualityFlags.AbruptEnd) > 0)
              {
                // An abrupt end costs FVC acceptability only when the test's FVC lies outside the
                // open band of plus or minus the variance around a reference. The reference is the
                // best FVC for other tests and the second best for the best test itself. Example:
                // best 3.40 with band 0.15 makes FVC 3.20 fail and 3.30 stay acceptable, and
                // exactly 3.25 fails because touching the bound counts as outside.
                var curFvc = test.GetMeasurement(SpirometryParameter.Fvc).Value;
                if (test.Id != bestFvcIndex)
                {
                  if ((curFvc <= (bestFvc - fvcAcceptVariance) || curFvc >= (bestFvc + fvcAcceptVariance)) &&
                      !(test.GetMeasurement(SpirometryParameter.Fet).Value > 15))
                  {
                    test.IsFvcAcceptable = false;
                  }
                }
                else if (curFvc <= (otherFvc - fvcAcceptVariance) || curFvc >= (otherFvc + fvcAcceptVariance))
                {
                  if (!(test.GetMeasurement(SpirometryParameter.Fet).Value > 15)
                  ) // exception to the rule, if we have an extremely long effort we don't care if the end is abrupt
                    test.IsFvcAcceptable = false;
                }
              }
            }

            // Set the FVC and FEV1 accept flags
            if (test.IsFev1Acceptable)
            {
              // Acceptable clears usable, so each test adds to at most one count. Flag 1 means
              // acceptable, 2 means usable and 4 means neither.
              test.IsFev1Usable = false;
              test.Fev1AcceptFlag = 1u;
              fev1AcceptableCount++;
            }
            else if (test.IsFev1Usable)
            {
              test.Fev1AcceptFlag = 2u;
              fev1UsableCount++;
            }
            else
              test.Fev1AcceptFlag = 4u;

            if (test.IsFvcAcceptable)
            {
              test.IsFvcUsable = false;
              test.FvcAcceptFlag = 1u;
              fvcAcceptableCount++;
            }
            else if (test.IsFvcUsable)
            {
              test.FvcAcceptFlag = 2u;
              fvcUsableCount++;
            }
            else
              test.FvcAcceptFlag = 4u;
          }
        }
      }

      // Second pass for grading the stage, since we need to be able to do up to two passes
      if (foundValid)
      {
        // The variance here is best minus second best over all valid tests, whatever their
        // acceptability. Examples: 3 acceptables with variance 0.12 give A; 2 with 0.18 give C; 1
        // acceptable gives E whatever the variance; 0 acceptables with 1 usable give U; nothing
        // gives F.
        if (age > 6) /* 3 or 2 acceptables and variance <= 150mL */
        {
          if (fev1AcceptableCount >= 3 && testVarFev1 <= 0.15)
          {
            examination.Fev1Grade[stage] = 'A';
          }
          else if (fev1AcceptableCount == 2 && testVarFev1 <= 0.15)
          {
            examination.Fev1Grade[stage] = 'B';
          }
          else if (fev1AcceptableCount >= 2 && testVarFev1 <= 0.2)
          {
            examination.Fev1Grade[stage] = 'C';
          }
          else if (fev1AcceptableCount >= 2 && testVarFev1 <= 0.25F)
          {
            examination.Fev1Grade[stage] = 'D';
          }
          else if ((fev1AcceptableCount >= 2 && testVarFev1 > 0.25F) || fev1AcceptableCount == 1)
          {
            examination.Fev1Grade[stage] = 'E';
          }
          else if (fev1AcceptableCount == 0 && fev1UsableCount >= 1)
          {
            examination.Fev1Grade[stage] = 'U';
          }
          else
          {
            examination.Fev1Grade[stage] = 'F';
          }

          if (fvcAcceptableCount >= 3 && testVarFvc <= 0.15)
          {
            examination.FvcGrade[stage] = 'A';
          }
          else if (fvcAcceptableCount == 2 && testVarFvc <= 0.15)
          {
            examination.FvcGrade[stage] = 'B';
          }
          else if (fvcAcceptableCount >= 2 && testVarFvc <= 0.2)
          {
            examination.FvcGrade[stage] = 'C';
          }
          else if (fvcAcceptableCount >= 2 && testVarFvc <= 0.25F)
          {
            examination.FvcGrade[stage] = 'D';
          }
          else if ((fvcAcceptableCount >= 2 && testVarFvc > 0.25F) || fvcAcceptableCount == 1)
          {
            examination.FvcGrade[stage] = 'E';
          }
          else if (fvcAcceptableCount == 0 && fvcUsableCount >= 1)
          {
            examination.FvcGrade[stage] = 'U';
          }
          else
          {
            examination.FvcGrade[stage] = 'F';
          }
        }
        else
        {
          // Both are a tenth of the best value, e.g. best FEV1 1.2 gives 0.12, which then replaces
          // the 0.1 limit for A and B.
          var fev1TenPercent = (bestFev1 / 10);
          var fvcTenPercent = (bestFvc / 10);

          // Each limit is the larger of its fixed value and 10% of the best. Best FEV1 2.5 gives
          // 0.25 on every rung, so 2 acceptables with a variance up to 0.25 earn B, and C or D
          // cannot occur.
          if (fev1AcceptableCount >= 3 && testVarFev1 <= Math.Max(0.1f, fev1TenPercent))
          {
            examination.Fev1Grade[stage] = 'A';
          }
          else if (fev1AcceptableCount == 2 && testVarFev1 <= Math.Max(0.1f, fev1TenPercent))
          {
            examination.Fev1Grade[stage] = 'B';
          }
          else if (fev1AcceptableCount >= 2 && testVarFev1 <= Math.Max(0.15f, fev1TenPercent))
          {
            examination.Fev1Grade[stage] = 'C';
          }
          else if (fev1AcceptableCount >= 2 && testVarFev1 <= Math.Max(0.2f, fev1TenPercent))
          {
            examination.Fev1Grade[stage] = 'D';
          }
          else if ((fev1AcceptableCount >= 2 && testVarFev1 > Math.Max(0.2f, fev1TenPercent)) ||
                   fev1AcceptableCount == 1)
          {
            examination.Fev1Grade[stage] = 'E';
          }
          else if (fev1AcceptableCount == 0 && fev1UsableCount >= 1)
          {
            examination.Fev1Grade[stage] = 'U';
          }
          else
          {
            examination.Fev1Grade[stage] = 'F';
          }

          if (fvcAcceptableCount >= 3 && testVarFvc <= Math.Max(0.1f, fvcTenPercent))
          {
            examination.FvcGrade[stage] = 'A';
          }
          else if (fvcAcceptableCount == 2 && testVarFvc <= Math.Max(0.1f, fvcTenPercent))
          {
            examination.FvcGrade[stage] = 'B';
          }
          else if (fvcAcceptableCount >= 2 && testVarFvc <= Math.Max(0.15f, fvcTenPercent))
          {
            examination.FvcGrade[stage] = 'C';
          }
          else if (fvcAcceptableCount >= 2 && testVarFvc <= Math.Max(0.2f, fvcTenPercent))
          {
            examination.FvcGrade[stage] = 'D';
          }
          else if ((fvcAcceptableCount >= 2 && testVarFvc > Math.Max(0.2f, fvcTenPercent)) ||
                   fvcAcceptableCount == 1)
          {
            examination.FvcGrade[stage] = 'E';
          }
          else if (fvcAcceptableCount == 0 && fvcUsableCount >= 1)
          {
            examination.FvcGrade[stage] = 'U';
          }
          else
          {
            examination.FvcGrade[stage] = 'F';
          }
        }
      }
      else
      {
        // The '-' grade is written only here and never reaches the switches below, whose default
        // maps any other character to F.
        examination.Fev1Grade[stage] = '-';
        examination.FvcGrade[stage] = '-';
      }


      if (foundValid)
      {
        result.Stage = stage;
        switch (examination.FvcGrade[stage])
        {
          case 'A':
            result.FvcGrade = Ats2019ExamGradeResultType.A;
            break;
          case 'B':
            result.FvcGrade = Ats2019ExamGradeResultType.B;
            break;
          case 'C':
            result.FvcGrade = Ats2019ExamGradeResultType.C;
            break;
          case 'D':
            result.FvcGrade = Ats2019ExamGradeResultType.D;
            break;
          case 'E':
            result.FvcGrade = Ats2019ExamGradeResultType.E;
            break;
          case 'U':
            result.FvcGrade = Ats2019ExamGradeResultType.U;
            break;
          case 'F':
            result.FvcGrade = Ats2019ExamGradeResultType.F;
            break;
          default:
            result.FvcGrade = Ats2019ExamGradeResultType.F;
            break;
        }

        switch (examination.Fev1Grade[stage])
        {
          case 'A':
            result.Fev1Grade = Ats2019ExamGradeResultType.A;
            break;
          case 'B':
            result.Fev1Grade = Ats2019ExamGradeResultType.B;
            break;
          case 'C':
            result.Fev1Grade = Ats2019ExamGradeResultType.C;
            break;
          case 'D':
            result.Fev1Grade = Ats2019ExamGradeResultType.D;
            break;
          case 'E':
            result.Fev1Grade = Ats2019ExamGradeResultType.E;
            break;
          case 'U':
            result.Fev1Grade = Ats2019ExamGradeResultType.U;
            break;
          case 'F':
            result.Fev1Grade = Ats2019ExamGradeResultType.F;
            break;
          default:
            result.Fev1Grade = Ats2019ExamGradeResultType.F;
            break;
        }

        // The message reads like "FEV1 A, FVC B", FEV1 first, built from the characters in the
        // grade arrays.
        result.Message = "FEV1 " + examination.Fev1Grade[stage] + ", FVC " + examination.FvcGrade[stage];

        results.Add(result);
      }
    }
  }
}
