/*
 * Appends the best forced spirometry results of an examination to a shared list of GDT lines,
 * first for stage 0 and then for stage 1. A ForcedBestTestCalculator picks one forced test and one
 * relaxed test per stage. Each picked forced test is compiled into display measurements. A
 * GdtMeasurementWriter adds those measurements to the same line list, after a date line and a time
 * line.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
	public class GdtBestForcedResultsWriter : GdtLineCollectionWriter, IBestResultsWriter
	{
		private readonly IDisplayMeasurementCompiler _displayMeasurementCompiler;
		private readonly SpirometrySettings _settings;

		public GdtBestForcedResultsWriter(ICollection<GdtLine> gdtLineCollection, IDisplayMeasurementCompiler displayMeasurementCompiler, SpirometrySettings settings)
			: base(gdtLineCollection)
		{
			_displayMeasurementCompiler = displayMeasurementCompiler;
			if (displayMeasurementCompiler == null)
			{
				throw new ArgumentNullException("displayMeasurementCompiler");
			}
			_settings = settings;
		}

		public void Write(SpirometryExamination examination, IPatient patient)
		{
			// The measurement writer is given this object's line list, so its lines land in order
			// between the date and time lines written here.
			var writer = new GdtMeasurementWriter(_gdtLineCollection);
			var best = new ForcedBestTestCalculator(examination, _settings.ForcedBestCriteria);


			var bestTestBase = best.GetIndBestValues(0, TestType.ForcedSpirometry) as SpirometryForcedTest;
			// The Fev1AndFvc criterion replaces the GetIndBestValues pick with the GetIndBestTest
			// pick; any other criterion keeps GetIndBestValues. Stage 1 repeats the same choice
			// below.
			if ( _settings.ForcedBestCriteria== ForcedBestCriteria.Fev1AndFvc)
			{
				bestTestBase = best.GetIndBestTest(0, TestType.ForcedSpirometry) as SpirometryForcedTest;
            }
			var bestTestPost = best.GetIndBestValues(1, TestType.ForcedSpirometry) as SpirometryForcedTest;
            if (_settings.ForcedBestCriteria == ForcedBestCriteria.Fev1AndFvc)
			{
				bestTestPost = best.GetIndBestTest(1, TestType.ForcedSpirometry) as SpirometryForcedTest;
			}
			var relaxTestBase = best.GetBestTest(0, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;
			var relaxTestPost = best.GetBestTest(1, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;
            // A pick that is not a SpirometryForcedTest is null after the as cast, and that stage
            // then writes nothing, not even its 8432 date (ddMMyyyy) and 8439 time (HHmmss) lines.
            if (bestTestBase != null)
			{
                var baseValues = _displayMeasurementCompiler.Compile(bestTestBase, bestTestBase, bestTestBase, bestTestBase, relaxTestBase, relaxTestBase, examination.Patient, System.Globalization.CultureInfo.InvariantCulture);
				WriteLine(new GdtLine("8432", bestTestBase.DateTime.ToString("ddMMyyyy")));
	            WriteLine(new GdtLine("8439", bestTestBase.DateTime.ToString("HHmmss")));
				foreach (DisplayMeasurement baseValue in baseValues)
				{
					writer.Write(baseValue, 0);
				}
			}

			if (bestTestPost != null)
			{
                // Unlike the stage 0 call, which repeats its own tests, this call puts the stage 0
                // forced test second and the stage 0 relaxed test fifth, next to the stage 1
                // tests.
                var postValues = _displayMeasurementCompiler.Compile(bestTestPost, bestTestBase, bestTestPost, bestTestPost, relaxTestBase, relaxTestPost, examination.Patient,System.Globalization.CultureInfo.InvariantCulture);
                WriteLine(new GdtLine("8432", bestTestPost.DateTime.ToString("ddMMyyyy")));
                WriteLine(new GdtLine("8439", bestTestPost.DateTime.ToString("HHmmss")));
				foreach (DisplayMeasurement baseValue in postValues)
				{
					writer.Write(baseValue, 1);
				}
			}
		}
	}
}
