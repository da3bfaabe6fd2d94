/*
 * Appends the best relaxed-spirometry results of an examination to a shared list of GDT lines.
 * Write asks a best-test calculator, set up with the settings' forced best criteria, for the best
 * relaxed test of stage 0 and of stage 1. For each test found, it writes a date line, a time line
 * and then every compiled display measurement tagged with that stage. The base WriteLine and a
 * measurement writer built over the same collection both add lines to it, so the pre block always
 * comes before the post block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using SpiroConnect.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public class GdtBestRelaxedResultsWriter : GdtLineCollectionWriter, IBestResultsWriter
    {
        private readonly IDisplayMeasurementCompiler displayMeasurementCompiler;
        private readonly SpirometrySettings _settings;

        /// <summary>
        /// The compiler is required: a null one throws ArgumentNullException. The settings are
        /// stored unchecked and are first read in Write.
        /// </summary>
        public GdtBestRelaxedResultsWriter(ICollection<GdtLine> gdtLineCollection, IDisplayMeasurementCompiler displayMeasurementCompiler, SpirometrySettings settings)
            : base(gdtLineCollection)
        {
            this.displayMeasurementCompiler = displayMeasurementCompiler;
            if (displayMeasurementCompiler == null)
            {
                throw new ArgumentNullException("displayMeasurementCompiler");
            }
            _settings = settings;
        }

        public void Write(SpirometryExamination examination, IPatient patient)
        {
            GdtMeasurementWriter gdtMeasurementWriter = new GdtMeasurementWriter(_gdtLineCollection);

            ForcedBestTestCalculator bestTest = new ForcedBestTestCalculator(examination, _settings.ForcedBestCriteria);

            // The as casts give null when the best test for a stage is missing or is not a relaxed
            // test, and that stage is then skipped.
            SpirometryRelaxedTest pre = bestTest.GetBestTest(0, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;
            SpirometryRelaxedTest post = bestTest.GetBestTest(1, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;

            if(pre != null)
            { 
                var preList = displayMeasurementCompiler.Compile(pre, pre, pre, pre, examination.Patient, CultureInfo.InvariantCulture);

                // Field 8432 gets the test date as a two-digit day, a two-digit month and a
                // four-digit year with no separators. Field 8439 gets the 24-hour time as hours,
                // minutes and seconds.
                WriteLine(new GdtLine("8432", pre.DateTime.ToString("ddMMyyyy")));
                WriteLine(new GdtLine("8439", pre.DateTime.ToString("HHmmss")));

                foreach (DisplayMeasurement maneuverAndResult in preList)
                {
                    gdtMeasurementWriter.Write(maneuverAndResult, 0);
                }
            }

            if (post != null)
            {
                // The pre test (null when there is none) is passed second, so post values can be
                // compiled against it; the invariant culture is passed, as in the pre block.
                var postList = displayMeasurementCompiler.Compile(post, pre, post, post, examination.Patient, CultureInfo.InvariantCulture);

                WriteLine(new GdtLine("8432", post.DateTime.ToString("ddMMyyyy")));
                WriteLine(new GdtLine("8439", post.DateTime.ToString("HHmmss")));

                foreach (DisplayMeasurement maneuverAndResult in postList)
                {
                    gdtMeasurementWriter.Write(maneuverAndResult, 1);
                }
            }
        }

    }
}
