/*
 * Adds a best-relaxed-test table to the GDT lines when the examination has a usable relaxed test.
 * One calculator using RelaxedBestCriteria.Vc picks the best relaxed test for stage 0 and for
 * stage 1. The injected compiler turns each into a group of display measurements, and the two
 * groups are paired parameter by parameter into table rows through the inherited GetTableLine and
 * GetMeasurementLine. If neither best test has an Ivc value above zero, nothing is appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Quality;
using LorveTor.Business.Spirometry.Reproducibility;
using SpiroConnect.Results;
using LorveTor.Common;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public class GdtRelaxedTestsSummaryWriter : GdtTestsSummaryWriter, ITestsSummaryWriter
    {
        private readonly IDisplayMeasurementCompiler _displayMeasurementCompiler;
        private readonly IResourceProvider resourceProvider;

        /// <summary>
        /// Separator printed under the title and again under the column headers.
        /// </summary>
        private const string AllDashline = "----------------------------------------------";

        /// <summary>
        /// Only the compiler is checked for null; the resource provider is stored as given.
        /// </summary>
        public GdtRelaxedTestsSummaryWriter(ICollection<GdtLine> gdtLineCollection, IDisplayMeasurementCompiler displayMeasurementCompiler, IResourceProvider resourceProvider)
            : base(gdtLineCollection)
        {
            if (displayMeasurementCompiler == null)
            {
                throw new ArgumentNullException("displayMeasurementCompiler");
            }

            _displayMeasurementCompiler = displayMeasurementCompiler;
            this.resourceProvider = resourceProvider;
        }

        public void Write(SpirometryExamination examination, IPatient patient)
        {
            // Stage 0 fills the Base columns and stage 1 fills the Pst1 columns. A best test that
            // is not a SpirometryRelaxedTest becomes null through the as cast.
            RelaxedBestTestCalculator preBestTestCalculator = new RelaxedBestTestCalculator(examination, RelaxedBestCriteria.Vc);
            var preBest = preBestTestCalculator.GetBestTest(0, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;
            var postBest = preBestTestCalculator.GetBestTest(1, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;
            
            // Pre and Post Best groups
            ICollection<DisplayMeasurement> preMeasurements = _displayMeasurementCompiler.Compile(preBest, preBest, preBest, preBest, examination.Patient);
            // The post group passes the stage-0 best test in the second position, where the pre
            // group passes itself. The post values are therefore compiled with the pre test in
            // that slot.
            ICollection<DisplayMeasurement> postMeasurements = _displayMeasurementCompiler.Compile(postBest, preBest, postBest, postBest, examination.Patient);

            // One stage is enough to write the table. For example, a pre Ivc of 0 with a post Ivc
            // above 0 still writes it. A missing best test or a missing Ivc measurement counts as
            // no test.
            bool hasTest = false;
            IMeasurement measurement = preBest == null ? null : preBest.GetMeasurement(SpirometryParameter.Ivc);
            if (measurement != null && measurement.Value > 0) hasTest = true;
            measurement = postBest == null ? null : postBest.GetMeasurement(SpirometryParameter.Ivc);
            if (measurement != null && measurement.Value > 0) hasTest = true;

            if (hasTest)
            {
                // Relaxed Test Results Header
                WriteLine(new GdtLine("6228", resourceProvider.GetString("BestRelaxedTestResults")));
                WriteLine(new GdtLine("6228", AllDashline));

                // Table Header
                WriteLine(new GdtLine("6228", GetTableLine("", "", "", "Base", "", "Pst1", "")));
                WriteLine(new GdtLine("6228", GetTableLine("Parameter", "", "Pred", "Best", "%Pred", "Best", "%Chg")));
                WriteLine(new GdtLine("6228", AllDashline));

                // The parameters are sorted by DisplayIndex and then filtered to relaxed ones, so
                // the rows follow display order and each relaxed parameter gives exactly one row.
                foreach (var parameter in from p in SpirometryParameter.GetValues(typeof(SpirometryParameter)).Cast<SpirometryParameter>()
                                          orderby ParameterProperties.GetInfo(p).DisplayIndex
                                          where ParameterProperties.GetInfo(p).TestType == ParameterType.Relaxed
                                          select p
                        )
                {
                    // FirstOrDefault returns null when a group has no measurement for the
                    // parameter, and that null is passed on to GetMeasurementLine.
                    DisplayMeasurement preBestTestMeasurement = preMeasurements.FirstOrDefault(o => o.Parameter == parameter);
                    DisplayMeasurement postBestTestMeasurement = postMeasurements.FirstOrDefault(o => o.Parameter == parameter);
                    WriteLine(new GdtLine("6228", GetMeasurementLine(parameter, preBestTestMeasurement, postBestTestMeasurement)));
                }
                // A trailing empty line closes the table.
                WriteLine(new GdtLine("6228", ""));
            }
        }
    }
}
