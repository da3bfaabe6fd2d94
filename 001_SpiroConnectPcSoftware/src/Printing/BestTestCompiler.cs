/*
 * Picks the best forced and relaxed test of an examination for each stage, keyed 0, 1 and 2; the
 * print table builder reads these keys as baseline, first post and second post. Both methods build
 * a fresh ForcedBestTestCalculator from the exam and the ForcedBestCriteria setting, using the
 * settings held since construction. A stage whose result is null, or not of the expected test type
 * after the as cast, is left out of the dictionary, so callers must check ContainsKey.
 */
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using SpiroConnect.Common.Settings;
using System.Collections.Generic;

namespace SpiroConnectPcSoftware.Printing
{
    public class BestTestCompiler
    {
        private readonly SpiroConnectSettings _settings;

        public BestTestCompiler(SpiroConnectSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// When ForcedBestCriteria is IndividualBest, GetIndBestTest replaces the GetIndBestValues
        /// result for each stage, though GetIndBestValues is still called first every time. A null
        /// exam gives an empty dictionary.
        /// </summary>
        public Dictionary<int, SpirometryForcedTest> CompileBestForcedTests(SpirometryExamination exam)
        {
            Dictionary<int, SpirometryForcedTest> bestForcedTests = new Dictionary<int, SpirometryForcedTest>();
            if (exam != null)
            {
                var ftsCalculator = new ForcedBestTestCalculator(exam, _settings.SpirometrySettings.ForcedBestCriteria);
                var bestPre = ftsCalculator.GetIndBestValues(0, TestType.ForcedSpirometry) as SpirometryForcedTest;
                if (_settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.IndividualBest)
                {
                    bestPre = ftsCalculator.GetIndBestTest(0, TestType.ForcedSpirometry) as SpirometryForcedTest;
                }
                var bestPost1 = ftsCalculator.GetIndBestValues(1, TestType.ForcedSpirometry) as SpirometryForcedTest;
                if (_settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.IndividualBest)
                {
                    bestPost1 = ftsCalculator.GetIndBestTest(1, TestType.ForcedSpirometry) as SpirometryForcedTest;
                }
                var bestPost2 = ftsCalculator.GetIndBestValues(2, TestType.ForcedSpirometry) as SpirometryForcedTest;
                if (_settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.IndividualBest)
                {
                    bestPost2 = ftsCalculator.GetIndBestTest(2, TestType.ForcedSpirometry) as SpirometryForcedTest;
                }
                // Each key is added at most once, so Add never meets a duplicate key.
                if (bestPre != null)
                {
                    bestForcedTests.Add(0, bestPre);
                }
                if (bestPost1 != null)
                {
                    bestForcedTests.Add(1, bestPost1);
                }
                if (bestPost2 != null)
                {
                    bestForcedTests.Add(2, bestPost2);
                }
            }
            return bestForcedTests;
        }

        /// <summary>
        /// Relaxed stages use GetBestTest whatever the criteria setting; the criteria reaches only
        /// the calculator's constructor.
        /// </summary>
        public Dictionary<int, SpirometryRelaxedTest> CompileBestRelaxedTests(SpirometryExamination exam)
        {
            Dictionary<int, SpirometryRelaxedTest> bestRelaxedTests = new Dictionary<int, SpirometryRelaxedTest>();
            var ftsCalculator = new ForcedBestTestCalculator(exam, _settings.SpirometrySettings.ForcedBestCriteria);
            var bestPreRelaxed = ftsCalculator.GetBestTest(0, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;
            var bestPost1Relaxed = ftsCalculator.GetBestTest(1, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;
            var bestPost2Relaxed = ftsCalculator.GetBestTest(2, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;
            if (bestPreRelaxed != null)
            {
                bestRelaxedTests.Add(0, bestPreRelaxed);
            }
            if (bestPost1Relaxed != null)
            {
                bestRelaxedTests.Add(1, bestPost1Relaxed);
            }
            if (bestPost2Relaxed != null)
            {
                bestRelaxedTests.Add(2, bestPost2Relaxed);
            }
            return bestRelaxedTests;
        }
    }
}
