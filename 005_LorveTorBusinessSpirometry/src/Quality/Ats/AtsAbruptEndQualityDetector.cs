/*
 * Flags a forced test as ending abruptly when its Last500v measurement is above 0.1 and an FET
 * measurement is present. For ATS 2019 tests, an FET above 15 suppresses the flag. A disabled
 * detector reports nothing, and GetFlag returns the AbruptEnd bit whatever the enabled setting.
 */
using LorveTor.Business.Spirometry.Quality.QualityDetectors;

namespace LorveTor.Business.Spirometry.Quality.Ats
{
    public class AtsAbruptEndQualityDetector : IQualityDetector
    {
        private readonly IPatient _patient;
        private readonly bool _enabled;

        public AtsAbruptEndQualityDetector(IPatient patient, bool isEnabled)
        {
            _patient = patient;
            _enabled = isEnabled;
        }

        public bool PerformCheck(IExamination exam, SpirometryForcedTest test)
        {
            // A disabled detector returns false for every test, whatever its ATS version.
            if (!_enabled) return false;

            if (!test.IsAts2019)
            {
                var FET = test.GetMeasurement(SpirometryParameter.Fet);
                var LAST1 = test.GetMeasurement(SpirometryParameter.Last500v);

                if (FET == null) return false;
                if (LAST1 == null) return false;

                // The comparison is strict, so a Last500v of exactly 0.1 does not flag.
                return LAST1.Value > 0.1;
            }

            //ATS 2019
            var fet = test.GetMeasurement(SpirometryParameter.Fet);
            var last = test.GetMeasurement(SpirometryParameter.Last500v);

            // Example: FET 16 returns false even when Last500v is 0.3, while FET 15 exactly still
            // goes on to the 0.1 comparison.
            if (fet != null && fet.Value > 15)
            {
                return false;
            }
            if (fet == null) return false;
            if (last == null) return false;

            return last.Value > 0.1;
        }

        public uint GetFlag()
        {
            return (uint)(
                _enabled
                    ? AtsQualityFlags.AbruptEnd
                    : AtsQualityFlags.AbruptEnd
            );
        }
    }
}
