/*
 * Adds a text summary table of the best forced spirometry results to a shared list of GDT lines,
 * all under code 6228. ForcedBestTestCalculator picks forced and relaxed tests for stage 0 and
 * stage 1, and these are compiled into two measurement lists. The lists then fill a title, dashed
 * rules, two header rows, one row per forced parameter and a quality line per stage. The text of
 * the headers and rows comes from the inherited GetTableLine and GetMeasurementLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Quality;
using LorveTor.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
	public class GdtForcedTestsSummaryWriter : GdtTestsSummaryWriter, ITestsSummaryWriter
	{
		private readonly IDisplayMeasurementCompiler _displayMeasurementCompiler;
		private readonly IQualityStringProvider _qualityStringProvider;
	    private readonly IResourceProvider resourceProvider;
	    private readonly SpirometrySettings _settings;

		private const string AllDashline = "----------------------------------------------";

		public GdtForcedTestsSummaryWriter(ICollection<GdtLine> gdtLineCollection, IDisplayMeasurementCompiler displayMeasurementCompiler, IQualityStringProvider qualityStringProvider, IResourceProvider resourceProvider,SpirometrySettings settings )
			: base(gdtLineCollection)
		{
			if (qualityStringProvider == null)
			{
				throw new ArgumentNullException("qualityStringProvider");
			}

			_displayMeasurementCompiler = displayMeasurementCompiler;
			_qualityStringProvider = qualityStringProvider;
		    this.resourceProvider = resourceProvider;
		    _settings = settings;
		}

		public void Write(SpirometryExamination examination, IPatient patient)
		{
			var best = new ForcedBestTestCalculator(examination, _settings.ForcedBestCriteria);
			// Both stages follow one rule: GetIndBestValues, replaced by GetIndBestTest under the
			// Fev1AndFvc criterion. A pick that is not a SpirometryForcedTest becomes null.
			var bestTestBase = best.GetIndBestValues(0, TestType.ForcedSpirometry) as SpirometryForcedTest;
			if (_settings.ForcedBestCriteria == ForcedBestCriteria.Fev1AndFvc)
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

			IList<DisplayMeasurement> baseList = _displayMeasurementCompiler.Compile(bestTestBase, bestTestBase, bestTestBase, bestTestBase, relaxTestBase, relaxTestBase, examination.Patient, null);
			IList<DisplayMeasurement> postList = _displayMeasurementCompiler.Compile(bestTestPost, bestTestBase, bestTestPost, bestTestPost, relaxTestBase, relaxTestPost, examination.Patient, null);

		    

			WriteLine(new GdtLine("6228", resourceProvider.GetString("BestForcedTestResults")));
			WriteLine(new GdtLine("6228", AllDashline));
			// Column headers
			WriteLine(new GdtLine("6228", GetTableLine("", "", "", "Base", "", "Pst1", "")));
			WriteLine(new GdtLine("6228", GetTableLine("Parameter", "", "Pred", "Best", "%Pred", "Best", "%Chg")));
			WriteLine(new GdtLine("6228", AllDashline));

			// iterate through all possible parameters
			foreach (SpirometryParameter parameter in new List<SpirometryParameter>((SpirometryParameter[])Enum.GetValues(typeof(SpirometryParameter))).OrderBy(o => ParameterProperties.GetInfo(o).DisplayIndex).Where(o => (ParameterProperties.GetInfo(o).TestType == ParameterType.Forced || o == SpirometryParameter.Ev)))
			{
				DisplayMeasurement baseValue = baseList.FirstOrDefault(o => o.Parameter == parameter);
				DisplayMeasurement postValue = postList.FirstOrDefault(o => o.Parameter == parameter);
				// A parameter missing from one list gives null on that side. The row is still
				// written if the other side has the parameter, and is dropped only when neither
				// does.
				if (baseValue != null || postValue != null)
				{
					WriteLine(new GdtLine("6228", GetMeasurementLine(parameter, baseValue, postValue)));
				}
			}

			WriteLine(new GdtLine("6228", ""));
			// A quality line is written only for a stage that has a forced test. AtsQuality is
			// cast to uint before the provider turns it into text.
			if (bestTestBase != null)
			{
				WriteLine(new GdtLine("6228", string.Format("{0}:  {1}", resourceProvider.GetString("BestForcedBaseQuality"), _qualityStringProvider.GetString((uint)bestTestBase.AtsQuality))));
			}
			if (bestTestPost != null)
			{
				WriteLine(new GdtLine("6228", string.Format("{0}:  {1}", resourceProvider.GetString("BestForcedPostQuality"), _qualityStringProvider.GetString((uint)bestTestPost.AtsQuality))));
			}
		}
	}
}
