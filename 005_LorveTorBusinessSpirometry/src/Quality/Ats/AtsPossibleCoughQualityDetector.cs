/*
 * Reports a possible cough from the PossibleCough measurement when one exists, and otherwise from
 * the test's Cough property. Being disabled only suppresses ATS 2019 tests, so older tests are
 * still checked.
 */
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
    public class AtsPossibleCoughQualityDetector : IQualityDetector
    {
        private readonly bool _enabled;

        public AtsPossibleCoughQualityDetector(bool isEnabled)
        {
            _enabled = isEnabled;
        }

        public bool PerformCheck(IExamination exam, SpirometryForcedTest test)
        {
            var coughMarked = test.GetMeasurement(SpirometryParameter.PossibleCough);

            // when check is disabled for ATS 2019 tests
            if (!_enabled && test.IsAts2019)
            {
                return false;
            }

            if (coughMarked == null)
            {
                // With no measurement stored, the test's own Cough property decides the result.
                return test.Cough;
            }

            // Only exactly 1.0 counts as a cough, so 0 or 2 both read as no cough.
            return coughMarked.Value == 1.0;
        }

        public uint GetFlag()
        {
            return (uint)(
                _enabled
                    ? AtsQualityFlags.PossibleCough
                    : AtsQualityFlags.PossibleCough
            );
        }
    }
}
