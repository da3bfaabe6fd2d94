/*
 * Flags a slow start when the time to peak flow reaches both a fixed limit and 5% of the PEF
 * value. Pre-2019 tests use a limit of 0.15 and are checked even when the detector is disabled.
 * ATS 2019 tests use a limit of 0.1 and are skipped when disabled.
 */
using System.Linq;
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
    public class AtsSlowStartQualityDetector : IQualityDetector
    {
        private readonly bool _enabled;

        public AtsSlowStartQualityDetector(bool isEnabled)
        {
            _enabled = isEnabled;
        }

        public bool PerformCheck(IExamination exam, SpirometryForcedTest test)
        {
            double limit;
            if (!test.IsAts2019)
            {
                limit = 0.15;
                var timeToPeak = test.Measurements.FirstOrDefault(p => p.Id == (int)SpirometryParameter.TimeToPef);
                var pef = test.Measurements.FirstOrDefault(p => p.Id == (int)SpirometryParameter.Pef);
                // Example: TimeToPef 0.2 with Pef 3.0 flags, since 0.2 ≥ 0.15 and 0.2 ≥ 0.15. With
                // Pef 5.0 the second bound becomes 0.25, so it does not flag. If either
                // measurement is missing, the result is false.
                return timeToPeak != null && pef != null && timeToPeak.Value >= limit && timeToPeak.Value >= pef.Value * 0.05;
            }
            
            
            limit = 0.1;
            // The enabled setting is read only after the version branch, so it governs ATS 2019
            // tests alone.
            if (!_enabled) return false;
            var timeToPeakLocal = test.Measurements.FirstOrDefault(p => p.Id == (int)SpirometryParameter.TimeToPef);
            var pefLocal = test.Measurements.FirstOrDefault(p => p.Id == (int)SpirometryParameter.Pef);
            return timeToPeakLocal != null && pefLocal != null && timeToPeakLocal.Value >= limit && timeToPeakLocal.Value >= pefLocal.Value * 0.05;
        }

        public uint GetFlag()
        {
            return (uint)(
                _enabled
                    ? AtsQualityFlags.SlowStart
                    : AtsQualityFlags.SlowStart
            );
        }
    }
}
