/*
 * Picks the best relaxed-spirometry test at one stage of an examination: a test the user flagged
 * as best wins; otherwise the test with the highest value for the configured criterion wins.
 * GetMeasurementUsedForBest supplies that value for comparison. GetBestTestAtStage only returns
 * the choice. SetBestTestForStage also rewrites the IsBest flags on the stage's tests. GetBestTest
 * first looks for a test already flagged best and recomputes only when none is found.
 */
using System;
using System.Linq;
using static LorveTor.Business.Spirometry.Best.ForcedBestCriteria;

namespace LorveTor.Business.Spirometry.Best
{
    public class RelaxedBestTestCalculator
    {
        /// <summary>
        /// Chooses which measurement GetMeasurementUsedForBest reads; only Vc yields a non-zero
        /// value.
        /// </summary>
        private readonly RelaxedBestCriteria _bestCriteria;
        private readonly IExamination _examination;

        public RelaxedBestTestCalculator(IExamination examination, RelaxedBestCriteria bestCriteria)
        {
            _bestCriteria = bestCriteria;
            _examination = examination;
        }

        public ITest GetBestTestAtStage(int stage, bool ignoreLastTest = false)
        {
            // Both the stage and the type filter are applied, so the later checks of Stage and
            // Type inside the loops always pass for these tests.
            var tests = _examination.Tests.Where(t => t.Stage == stage && t.Type == TestType.RelaxedSpirometry).ToList();

            // No relaxed test at this stage returns null without touching any flags.
            if (!tests.Any()) return null;

            SpirometryRelaxedTest bestTest = null;
            // The explicitly typed foreach casts each ITest to SpirometryRelaxedTest; an element
            // of another class would throw InvalidCastException.
            foreach (SpirometryRelaxedTest r in tests)
            {
                if (r.Stage == stage && r.IsUserBest)
                {
                    // Even this query method writes IsBest on the user-chosen test. The first
                    // user-flagged test in list order wins.
                    r.IsBest = BestCriteria.RelaxBest;
                    bestTest = r;
                    break;
                }
            }

            if (bestTest == null)
            {
                // find the test with best values
                foreach (SpirometryRelaxedTest r in tests)
                {
                    // The last test is recognised by reference against the final list element. The
                    // skip applies only to the automatic search, never to a user-flagged test.
                    if (ignoreLastTest && r == tests[tests.Count - 1]) continue; // if ignoring the last test, check if this is and skip if it is

                    if (r.Type == TestType.RelaxedSpirometry && r.Stage == stage)
                    {
                        // The comparison is strict, so on a tie the earlier test stays best.
                        if (bestTest == null) { bestTest = r; }
                        else if (GetMeasurementUsedForBest(r) > GetMeasurementUsedForBest(bestTest)) { bestTest = r; }
                    }
                }
            }

            return bestTest;
        }

        /// <summary>
        /// LiveTesting is not read.
        /// </summary>
        public ITest SetBestTestForStage(int stage, bool LiveTesting)
        {
            // are any manual adjustments necessary
            SpirometryRelaxedTest bestTest = null;

            var tests = _examination.Tests.Where(t => t.Stage == stage && t.Type == TestType.RelaxedSpirometry).ToList();

            if (!tests.Any()) return null;

            // A user-flagged test is marked RelaxBest and returned. The flags on the other tests
            // are left as they were.
            foreach (SpirometryRelaxedTest r in tests)
            {
                if (r.Stage == stage && r.IsUserBest)
                {
                    r.IsBest = BestCriteria.RelaxBest;
                    bestTest = r;
                    break;
                }
            }

            if (bestTest == null)
            {
                // find the test with best values
                foreach (SpirometryRelaxedTest r in tests)
                {
                    if (r.Stage == stage)
                    {
                        // Every visited test is reset to None before the comparison, so exactly
                        // one test ends marked RelaxBest. For VC values 3.1, 3.4 and 3.4, the
                        // second test wins, the first is cleared, and the tie keeps the second.
                        r.IsBest = BestCriteria.None;

                        if (bestTest == null) { bestTest = r; bestTest.IsBest = BestCriteria.RelaxBest; }
                        else if (GetMeasurementUsedForBest(r) > GetMeasurementUsedForBest(bestTest))
                        {
                            bestTest.IsBest = BestCriteria.None;
                            bestTest = r;
                            bestTest.IsBest = BestCriteria.RelaxBest;
                        }
                    }
                }
            }

            return bestTest;
        }

        public double GetMeasurementUsedForBest(SpirometryRelaxedTest test)
        {
            var result = 0d;
            // Any criterion other than Vc leaves result at 0. All tests then tie, and the first
            // one is chosen.
            switch (_bestCriteria)
            {
                case RelaxedBestCriteria.Vc:
                    result = test.GetMeasurement(SpirometryParameter.Vc).Value;
                    break;

            }

            return result;
        }

        public ITest GetBestTest(int stage, TestType testType)
        {
            // Filters by type only. The stage is checked in the lookup on the next line.
            var tests = _examination.Tests.Where(t => t.Type == testType).ToList();
            // A test flagged IndividualBest is not accepted here; only the other non-None flags
            // count.
            var bestTest = tests.FirstOrDefault(t => t.IsBest != BestCriteria.None && t.Stage == stage && t.IsBest != BestCriteria.IndividualBest);

            // tests.Count counts tests of every stage. If this stage has none, SetBestTestForStage
            // returns null.
            if (bestTest == null && tests.Count > 0)
            {
                if (testType == TestType.ForcedSpirometry)
                {
                    var test = new ForcedBestTestCalculator(_examination, IndividualBest);
                    bestTest = test.SetBestTestForStage(stage, false);
                }
                else if (testType == TestType.RelaxedSpirometry)
                {
                    // Always uses Vc, whatever criterion this instance holds. Any test type other
                    // than forced or relaxed returns null.
                    var test = new RelaxedBestTestCalculator(_examination, RelaxedBestCriteria.Vc);
                    bestTest = test.SetBestTestForStage(stage, false);
                }
            }

            return bestTest;
        }
    }
}
