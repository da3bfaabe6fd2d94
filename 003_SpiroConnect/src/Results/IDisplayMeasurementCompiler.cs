/*
 * Builds display measurement lists for one forced or relaxed test. Each call is given the best
 * base-stage and current-stage tests, the previous best current-stage test and the patient. The
 * format provider defaults to null.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;
using LorveTor.Business.Spirometry;

namespace SpiroConnect.Results
{
    public interface IDisplayMeasurementCompiler
    {
        /// <summary>
        /// The forced overload also receives the best relaxed tests of the base and current stages.
        /// </summary>
        IList<DisplayMeasurement> Compile(SpirometryForcedTest test, SpirometryForcedTest bestBaseStageForcedTest, SpirometryForcedTest bestCurrentStageForcedTest, SpirometryForcedTest previousBestCurrentStageForcedTest, SpirometryRelaxedTest bestBaseStageRelaxedTest, SpirometryRelaxedTest bestCurrentStageRelaxedTest, IPatient patient, IFormatProvider formatProvider = null);
        IList<DisplayMeasurement> Compile(SpirometryRelaxedTest test, SpirometryRelaxedTest bestBaseStageTest, SpirometryRelaxedTest bestCurrentStageTest, SpirometryRelaxedTest previousBestCurrentStageTest, IPatient patient, IFormatProvider formatProvider = null);

    }
}
