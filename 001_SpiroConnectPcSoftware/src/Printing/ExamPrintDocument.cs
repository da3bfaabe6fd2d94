/*
 * Builds a printable spirometry report for one patient and one examination, using the page layout
 * machinery it inherits. BuildPrintItemsList registers a header item and an ordered list of
 * section callbacks; each callback gets the page arguments and a starting y, draws its section and
 * returns the Size it used. All sections share the settings, the exam and the display measurement
 * compiler built in the constructor. The trend section calls CreateTrendGraph, which reuses the
 * graph held by the trend view model in the application properties or builds one from the
 * patient's exams in the database. Plotting widens the shared minY/maxY range through PlotValue
 * and CheckY.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.LungAge;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Reproducibility;
using LorveTor.Common;
using LorveTor.WindowsForms.Printing;
using SpiroConnect.Results;
using LorveTor.Business.Spirometry.Trend;
using LorveTor.Common.DateFormatting;
using LorveTor.WindowsForms.Graphs;
using System.Collections;
using System.Linq;
using System.Drawing.Drawing2D;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.DataServices;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Business.Spirometry.Best;
using SpiroConnect;
using System.Windows.Forms;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnectPcSoftware.ViewModels.Tests;
using SpiroConnectPcSoftware.ViewModels.Trend;
using LorveTor.Wpf;

namespace SpiroConnectPcSoftware.Printing
{
	public class ExamPrintDocument : CustomPrintDocument
	{
		/// <summary>
		/// Built once in the constructor and shared by the index tables, the summary tables and the
		/// z-score charts, so every section formats measurements the same way.
		/// </summary>
		private readonly IDisplayMeasurementCompiler displayMeasurementCompiler;
		private readonly SpirometryExamination exam;
		private readonly INormalValueSet normalValueSet;
		private readonly IPatient patient;
		private readonly IResourceProvider rp;
		private readonly SpiroConnectSettings settings;
		/// <summary>
		/// Taken from the print settings at construction and drawn by PrintSignatureLine.
		/// </summary>
		private string signline = "";
		/// <summary>
		/// Set by CreateTrendGraph to either the trend view model's existing graph or a newly built
		/// one, then drawn by PrintTrendGraph.
		/// </summary>
		private TrendGraphControl trendGraphforPrint = null;
		/// <summary>
		/// Captured from the constructor's patient, and with trendEthnicity used when predicted
		/// values are rebuilt for each earlier exam. Every trend point is then scored against the
		/// current patient's reference set and origin rather than whatever the older exam recorded.
		/// </summary>
		private NormalValueSetType trendNormalValSet;
		private EthnicOrigin trendEthnicity;
		/// <summary>
		/// Filled by CreateTrendGraph with every exam of the patient. Exams later than the printed
		/// one, and exams left with no included tests, are then removed from it.
		/// </summary>
		private ICollection<IExamination> Exams = null;

		/// <summary>
		/// Copies the report title and sign line out of the print settings, keeps the inputs in
		/// fields and builds the shared measurement compiler. Nothing is drawn here; drawing starts
		/// when the base document asks for print items.
		/// </summary>
		public ExamPrintDocument(IPatient patient, SpirometryExamination exam, INormalValueSet normalValueSet, SpiroConnectSettings settings, string appName, string appVersion, IResourceProvider rp) : base(appName, appVersion, rp)
		{
			// Set as a whole: Mono reads the margins back only when a printer is installed.
			DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);

			// Turns on the report title and takes its text from the print settings.
			printTitle = true;
			title1 = settings.SpirometryPrintSettings.ReportTitle;

			signline = settings.SpirometryPrintSettings.ReportSignLine;

			this.patient = patient;
			this.rp = rp;
			this.exam = exam;
			this.normalValueSet = normalValueSet;
			this.settings = settings;
			// The patient's own normal value set and origin are used for trend scoring,
			// independent of the normalValueSet argument used elsewhere.
			this.trendNormalValSet = patient.NormalValueSet;
			this.trendEthnicity = patient.EthnicOrigin;
			// The lung age calculator uses the same normal value set as the compiler, so lung age
			// and predicted values in the tables come from one reference set.
			var lungAgeCalculator = new LungAgeCalculator(this.normalValueSet);
			// The compiler gets a parameter formatter that carries the flow unit and MVV factor
			// from settings. Any change of units in settings therefore reaches every table and
			// chart built from it.
			this.displayMeasurementCompiler = new DisplayMeasurementCompiler(null, settings.SpirometrySettings.AlwaysDisplayFevx, rp, new ParameterFormatter(rp, settings.DisplaySettings.FlowUnits, settings.SpirometrySettings.MvvFactor),
				lungAgeCalculator, this.normalValueSet, this.settings.SpirometrySettings, true);
		}

		/// <summary>
		/// Draws the section title and then a two-column grid of patient fields. Each row moves y
		/// down by the label font height, and the right column starts at half the margin width.
		/// Returns the margin width and the distance moved from y. Example: with a 25-unit header
		/// and 20-unit rows, six rows and no factor row give a height of 145.
		/// </summary>
		protected virtual Size PrintPatientDetails(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var size = new Size(e.MarginBounds.Width, 0);
			var ptPos = new Point(e.MarginBounds.Left, y);
			e.Graphics.DrawString(rp.GetString("PatientDetails"), fontSectionHeader, Brushes.Black, ptPos);
			ptPos.Y += (int)fontSectionHeader.GetHeight(e.Graphics);

			var patientFormatter = new SpiroConnect.Common.PatientFormatter(new DateTimeFormatter(settings.DisplaySettings.DateFormat, settings.DisplaySettings.DateSeparator), settings.DisplaySettings.HeightUnits, settings.DisplaySettings.WeightUnits, rp);

			PrintPatientField(e, rp.GetString("Name"), patientFormatter.GetFullName(patient), ptPos.Y, 0, 2);
			ptPos.Y += (int)fontLabel.GetHeight(e.Graphics);
			PrintPatientField(e, rp.GetString("PatientID"), patient.PatientNumber + " ", ptPos.Y, 0, 2);
			// The dyspnoea field prints a fixed resource string in place of a patient value.
			PrintPatientField(e, rp.GetString("MrcDypsnoeaScore"), rp.GetString("DypsnoeaEntryDashes"), ptPos.Y, 1, 2);
			ptPos.Y += (int)fontLabel.GetHeight(e.Graphics);
			PrintPatientField(e, rp.GetString("Gender"), patientFormatter.GetGender(patient), ptPos.Y, 0, 2);
			PrintPatientField(e, rp.GetString("Height"), patientFormatter.GetHeightWithUnits(patient), ptPos.Y, 1, 2);
			ptPos.Y += (int)fontLabel.GetHeight(e.Graphics);
			// The age shown under the Dob label is formatted from exam.Patient, while the other
			// fields use the patient field.
			PrintPatientField(e, rp.GetString("Dob"), patientFormatter.GetPatientAge(exam.Patient), ptPos.Y, 0, 2);
			PrintPatientField(e, rp.GetString("Weight"), patientFormatter.GetWeightWithUnits(patient), ptPos.Y, 1, 2);
			ptPos.Y += (int)fontLabel.GetHeight(e.Graphics);
			PrintPatientField(e, rp.GetString("Smoker"), patientFormatter.GetShortSmokingStatus(patient), ptPos.Y, 0, 2);
			PrintPatientField(e, rp.GetString("BMI"), patientFormatter.GetBmi(patient), ptPos.Y, 1, 2);
			ptPos.Y += (int)fontLabel.GetHeight(e.Graphics);
			// Origin is left out for the GliGlobal set, but BSA is still drawn on this row, so the
			// row is always consumed.
			if (exam.Patient.NormalValueSet != NormalValueSetType.GliGlobal)
			{
				PrintPatientField(e, rp.GetString("Origin"), patientFormatter.GetEthnicOrigin(patient), ptPos.Y, 0, 2);
			}

			PrintPatientField(e, rp.GetString("BSA"), patientFormatter.GetBsa(patient), ptPos.Y, 1, 2);
			ptPos.Y += (int)fontLabel.GetHeight(e.Graphics);
			// The factor row is drawn only for the two ECCS sets and an age of at least 18. The y
			// advance sits inside the condition, so the returned height is one row shorter when
			// the factor is skipped.
			if (exam.Patient.NormalValueSet == NormalValueSetType.Eccs || exam.Patient.NormalValueSet == NormalValueSetType.EccsZapletal)
			{
				if (exam.Patient.Age >= 18) // correction factor only relevant to adults
				{
					PrintPatientField(e, rp.GetString("Factor"), patientFormatter.GetCorrectionFactor(patient), ptPos.Y, 0, 2);
					ptPos.Y += (int)fontLabel.GetHeight(e.Graphics);
				}
			}

			// Height is the distance moved, not the final y, so the caller can stack the next item
			// directly underneath.
			size.Height += ptPos.Y - y;
			return size;
		}

		/// <summary>
		/// Header repeated through headerList: name and patient ID share one row, and a 3-pixel
		/// grey rule is drawn on the row's bottom boundary. The returned height is one label row;
		/// the rule sits on the edge, not inside it.
		/// </summary>
		protected virtual	Size PrintPatientDetailsHeader(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var size = new Size(e.MarginBounds.Width, 0);
			var ptPos = new Point(e.MarginBounds.Left, y);
			var patientFormatter = new SpiroConnect.Common.PatientFormatter(new DateTimeFormatter(settings.DisplaySettings.DateFormat, settings.DisplaySettings.DateSeparator), settings.DisplaySettings.HeightUnits, settings.DisplaySettings.WeightUnits, rp);
			
			PrintPatientField(e, rp.GetString("Name"), patientFormatter.GetFullName(patient), ptPos.Y, 0, 2);
			PrintPatientField(e, rp.GetString("PatientID"), patient.PatientNumber + " ", ptPos.Y, 1, 2);
			ptPos.Y += (int)fontLabel.GetHeight(e.Graphics);
			using (var pen = new Pen(Brushes.Gray, 3))
			{
				e.Graphics.DrawLine(pen, e.MarginBounds.Left, ptPos.Y, e.MarginBounds.Right, ptPos.Y);
			}
			size.Height += ptPos.Y - y;
			return size;
		}

		/// <summary>
		/// Column width is the margin width split evenly. Example: a 1000-wide margin with two
		/// columns gives 500, so column 1 starts at Left + 500.
		/// </summary>
		protected virtual void PrintPatientField(PrintPageEventArgs e, string title, string value, int row, int column, int maxColumns)
		{
			PrintPatientField(e, title, value, row, column, maxColumns, e.MarginBounds.Width / maxColumns);
		}

		/// <summary>
		/// Places one "label: value" pair at the given row y and column. The label gets a
		/// fixed-width box so that values in the same column line up under each other.
		/// </summary>
		protected virtual void PrintPatientField(PrintPageEventArgs e, string title, string value, int row, int column, int maxColumns, int size)
		{
			// The column offset is column times the column width given by the caller.
			var x1 = e.MarginBounds.Left + (column * size);
			var titleSize = Size.Ceiling(e.Graphics.MeasureString(title + ":", fontLabel));
			// Only the label's measured height is kept. Its width is forced to 350, so longer
			// labels are cut with an ellipsis, and every value starts 350 units after its column
			// edge.
			titleSize.Width = 350;// Set the width to 350 as it is having secondary labels along with the responses.
			var valueSize = Size.Ceiling(e.Graphics.MeasureString(value, fontValue));

			var titleRect = new Rectangle(x1, row, titleSize.Width, titleSize.Height);
			// The value box is sized to the measured text, so values are not trimmed.
			var valueRect = new Rectangle(x1 + titleSize.Width, row, valueSize.Width, valueSize.Height);

			var sFmt = new StringFormat();
			sFmt.Trimming = StringTrimming.EllipsisCharacter;

			e.Graphics.DrawString(title + ":", fontLabel, Brushes.Black, titleRect, sFmt);
			e.Graphics.DrawString(value, fontValue, Brushes.Black, valueRect, sFmt);
		}

		/// <summary>
		/// Decides which sections appear and in what order. The order of AddPrintItem calls is the
		/// order on paper. Most sections depend on which test types the exam contains, and trend,
		/// notes and signature depend on settings or notes text.
		/// </summary>
		protected override void BuildPrintItemsList(PrintPageEventArgs e, PrintPageEventArgs dummyPrintPageEventArgs)
		{
			base.BuildPrintItemsList(e, dummyPrintPageEventArgs);

			// The patient header goes to headerList; every other item goes to printList.
			AddPrintItem(headerList, PrintPatientDetailsHeader, e, dummyPrintPageEventArgs);
			AddPrintItem(printList, PrintPatientDetails, e, dummyPrintPageEventArgs);

			AddPrintItem(printList, PrintPredictedSet, e, dummyPrintPageEventArgs);
			AddPrintItem(printList, PrintVariabilityAndAcceptance, e, dummyPrintPageEventArgs);
			AddPrintItem(printList, PrintForcedBestCriteria, e, dummyPrintPageEventArgs);
			// Grades are added only for exams flagged isAts2019 that contain forced tests, since
			// PrintExamGrade reads forced grade arrays.
			if (exam.isAts2019)
			{
				if (exam.Tests.Any(t => t.Type == TestType.ForcedSpirometry))
				{
					AddPrintItem(printList, PrintExamGrade, e, dummyPrintPageEventArgs);
				}
			}
			// Relaxed summary is placed before the forced summary.
			if (exam.Tests.Any(t => t.Type == TestType.RelaxedSpirometry))
			{
				// A table built here is handed over with the callback. The callback itself builds
				// a new table from the same inputs when it draws.
				AddTablePrintItem(printList, PrintRelaxedTestSummary, BuildRelaxedTestSummaryTable(e, false), e, dummyPrintPageEventArgs);
			}
			if (exam.Tests.Any(t => t.Type == TestType.ForcedSpirometry))
			{
				// Forced summary, forced best-result indices and the three stage z-score charts
				// follow one another only when forced tests exist.
				AddTablePrintItem(printList, PrintForcedTestSummary, BuildForcedTestSummaryTable(e, false), e, dummyPrintPageEventArgs);
				AddTablePrintItem(printList, PrintForcedSpiroIndices, BuildSpiroIndices(TestType.ForcedSpirometry,exam,settings, displayMeasurementCompiler, rp), e, dummyPrintPageEventArgs);
				AddPrintItem(printList, PrintZScoreGraphSmall, e, dummyPrintPageEventArgs);
			}
			AddPrintItem(printList, PrintInterpretation, e, dummyPrintPageEventArgs);

			if (exam.Tests.Any(t => t.Type == TestType.ForcedSpirometry))
			{
				AddPrintItem(printList, PrintForcedGraphsSmall, e, dummyPrintPageEventArgs);
			}
			if (exam.Tests.Any(t => t.Type == TestType.RelaxedSpirometry))
			{
				// The relaxed index table is built here to test its row count, so an empty table
				// adds no section. PrintRelaxedSpiroIndices builds it again when drawing.
				var relaxedSpiroIndicesTable = BuildSpiroIndices(TestType.RelaxedSpirometry, exam, settings, displayMeasurementCompiler, rp);
				if (relaxedSpiroIndicesTable.Rows.Count > 0)
				{
					AddTablePrintItem(printList, PrintRelaxedSpiroIndices, relaxedSpiroIndicesTable, e, dummyPrintPageEventArgs);
				}
				AddPrintItem(printList, PrintRelaxedGraphsSmall, e, dummyPrintPageEventArgs);	
			}
			// The trend graph is added from the print setting alone. Its data is fetched when the
			// item is drawn.
			if (settings.SpirometryPrintSettings.ShowTrend)
			{
				AddPrintItem(printList, PrintTrendGraphSmall, e, dummyPrintPageEventArgs);
			}
			// Notes are added only when the exam has note text.
			if (!string.IsNullOrEmpty(exam.ExamNotes))
			{
				AddPrintItem(printList, PrintExamNotes, e, dummyPrintPageEventArgs);
			}
			// The signature line uses the same notes test as the notes section, so it is printed
			// only when notes exist.
			if (!string.IsNullOrEmpty(exam.ExamNotes))
			{
				AddPrintItem(printList, PrintSignatureLine, e, dummyPrintPageEventArgs);
			}
		}

		/// <summary>
		/// The area is half the margin width by a fixed height. PrintForcedGraphs places the
		/// volume-time graph from the margin midpoint, so drawing reaches past this rectangle on
		/// the right, while the reported size stays the rectangle's.
		/// </summary>
		private Size PrintForcedGraphsSmall(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var rect = new Rectangle(e.MarginBounds.Left, y, e.MarginBounds.Width / 2, 820);// increased the print width so that it looks correct in A4 paper.
			PrintForcedGraphs(e, rect);
			return (rect.Size);
		}

		/// <summary>
		/// Relaxed volume-time graph in a half-width area of fixed height. The size returned is
		/// that area.
		/// </summary>
		private Size PrintRelaxedGraphsSmall(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var rect = new Rectangle(e.MarginBounds.Left, y, e.MarginBounds.Width / 2, 800);
			PrintRelaxedGraphs(e, rect);
			return (rect.Size);
		}

		/// <summary>
		/// Trend graph across the full margin width at a fixed height.
		/// </summary>
		private Size PrintTrendGraphSmall(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var rect = new Rectangle(e.MarginBounds.Left, y, e.MarginBounds.Width, 800);
			PrintTrendGraph(e, rect);
			return (rect.Size);
		}

		/// <summary>
		/// Picks the time of the printed exam from its tests, builds or reuses the trend graph
		/// around that time, then draws a section title with the graph below it.
		/// </summary>
		private void PrintTrendGraph(PrintPageEventArgs e, Rectangle rect)
		{
			// Starting 150 years back lets any real test date replace the start value.
			// IndividualBest tests are skipped. If no test qualifies, the start value itself
			// reaches CreateTrendGraph.
			var thisExamTime = DateTime.Now.AddYears(-150);
			foreach (SpirometryTest test in exam.Tests)
			{
				if (test.DateTime > thisExamTime && test.IsBest != BestCriteria.IndividualBest)
				{
					thisExamTime = test.DateTime;
				}
			}

			// Must run before PrintGraph, because it sets trendGraphforPrint.
			CreateTrendGraph(settings, rp, exam.PatientId, thisExamTime);

			var width = rect.Width;
			var x = rect.X;
			e.Graphics.DrawString(rp.GetString("TrendGraphPrintoutHeader"), fontSectionHeader, Brushes.Black, new Point(x, rect.Top));
			// The graph area starts below the title and is shortened by the title height, so graph
			// and title fit inside the rectangle.
			var rect1 = new Rectangle(x, rect.Y + (int)fontSectionHeader.GetHeight(e.Graphics), width, rect.Height - (int)fontSectionHeader.GetHeight(e.Graphics));
			PrintGraph(e, trendGraphforPrint, rect1);
		}

		/// <summary>
		/// Draws base, post 1 and post 2 z-score charts side by side, each 700 by 400, with a
		/// 10-unit gap. The x positions are Left, Left + 710 and Left + 1420.
		/// </summary>
		private Size PrintZScoreGraphSmall(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var graphWidth = 700;//changed the z score graph size to fit into the report page.
			var rect = new Rectangle(e.MarginBounds.Left, y, graphWidth, 400);
			PrintZScoreGraph(0, e, rect);
			// Each further chart starts one chart width plus 10 further right than the one before
			// it.
			var rect2 = new Rectangle(e.MarginBounds.Left + graphWidth +10, y, graphWidth, 400);
			PrintZScoreGraph(1, e, rect2);
			var rect3 = new Rectangle(e.MarginBounds.Left + graphWidth + graphWidth + 20, y, graphWidth, 400);
			PrintZScoreGraph(2, e, rect3);
			// Only one chart's size is returned; its 400 height is what moves the next section
			// down.
			return (rect.Size);
		}

		/// <summary>
		/// Draws one stage's z-score chart, or nothing at all, title included, when the stage
		/// yields no measurements. That leaves a blank slot in the row.
		/// </summary>
		private void PrintZScoreGraph(int stage, PrintPageEventArgs e, Rectangle rect)
		{
			var measurements = GetMeasurementsForStage(stage);
			if (!measurements.Any())
			{
				return;
			}
			var width = rect.Width;
			var x = rect.X;
			var formatter = new LorveTor.Business.Spirometry.Display.TestFormatter(rp);
			var title = rp.GetString("zScore") + " " + formatter.GetTestStageString(stage);
			e.Graphics.DrawString(title, fontSectionHeader, Brushes.Black, new Point(x, rect.Top));
			var rect1 = new Rectangle(x, rect.Y + (int)fontSectionHeader.GetHeight(e.Graphics), width, rect.Height - (int)fontSectionHeader.GetHeight(e.Graphics));

			// Volumetric z-scores are shown for every interpretation scheme except Ats2021.
			var displayVolumetricZScore = settings.SpirometrySettings.InterpretationSchemeType != InterpretationSchemeType.Ats2021;
			// Both the helper and the bitmap are disposed after drawing. The bitmap is rendered at
			// the exact target size, so DrawImage does not rescale it.
			using (var zScorePrintHelper = new ZScoreChartPrintHelper())
			using (var chart = zScorePrintHelper.CreateBitmap(measurements, displayVolumetricZScore, rect1.Width,rect1.Height))
			{
				e.Graphics.DrawImage(chart, rect1.X, rect1.Y, rect1.Width, rect1.Height);
			}
		}

		/// <summary>
		/// Recompiles the best tests on each call and returns the display measurements for stage 0,
		/// 1 or 2. Any other stage number falls through to the stage 0 result.
		/// </summary>
		public IList<DisplayMeasurement> GetMeasurementsForStage(int stage)
		{
			// Best tests come back keyed by stage number. A stage without tests has no key, and
			// its test is passed on as null.
			var bestTestCompiler = new BestTestCompiler(settings);
			var bestForcedTest = bestTestCompiler.CompileBestForcedTests(exam);
			var bestRelaxedTest = bestTestCompiler.CompileBestRelaxedTests(exam);
			// The pre-dilator forced and relaxed tests serve as the reference for every stage.
			var preFef = bestForcedTest.ContainsKey(0) ? bestForcedTest[0] : null;
			var preRx = bestRelaxedTest.ContainsKey(0) ? bestRelaxedTest[0] : null;

			switch (stage)
			{
				case 0:
				default:
					// For the base stage the pre forced test fills all four forced arguments.
					return displayMeasurementCompiler.Compile(preFef, preFef, preFef, preFef, preRx, preRx, exam.Patient);
				case 1:
					var post1Fef = bestForcedTest.ContainsKey(1) ? bestForcedTest[1] : null;
					var post1Rx = bestRelaxedTest.ContainsKey(1) ? bestRelaxedTest[1] : null;
					// Post stages pass the post test in the first, third and fourth forced slots
					// and the pre test in the second. The relaxed pair is pre then post.
					return displayMeasurementCompiler.Compile(post1Fef, preFef, post1Fef, post1Fef, preRx, post1Rx, exam.Patient);
				case 2:
					var post2Fef = bestForcedTest.ContainsKey(2) ? bestForcedTest[2] : null;
					var post2Rx = bestRelaxedTest.ContainsKey(2) ? bestRelaxedTest[2] : null;
					return displayMeasurementCompiler.Compile(post2Fef, preFef, post2Fef, post2Fef, preRx, post2Rx, exam.Patient);
			}
		}

		/// <summary>
		/// Draws the flow-volume and volume-time graphs for forced tests. Non-excluded tests are
		/// drawn in the not-best colour, then the chosen best test of each stage is drawn in its
		/// stage colour. A warning goes under the graphs when the base best is a composite
		/// individual best.
		/// </summary>
		private void PrintForcedGraphs(PrintPageEventArgs e, Rectangle rect)
		{
			// Predicted values come from the constructor's normal value set for the exam's
			// patient. Both graphs use them so that the predicted curves match.
			var predictedValues = normalValueSet.CreateList(exam.Patient);

			var graphControl = new FlowVolumeGraphControl
			{
				TitleY = _resourceProvider.GetString("FlowAxisLabel"),
				TitleX = _resourceProvider.GetString("VolumeAxisLabel"),
				graphTitle = _resourceProvider.GetString("FlowVolumeGraphLabel"),
				PredictedDisplayType = settings.SpirometrySettings.NormalValueGraphDisplay,
				PredictedValues = predictedValues,
				ExpOnlyMode = settings.SpirometrySettings.ExpiratoryOnlyMode
			};
			var volTimeGraphControl = new VolumeTimeGraphControl
			{
				TitleY = _resourceProvider.GetString("VolumeAxisLabel"),
				TitleX = _resourceProvider.GetString("TimeAxisLabel"),
				graphTitle = _resourceProvider.GetString("volumeTimeGraphLabel"),
				PredictedDisplayType = settings.SpirometrySettings.NormalValueGraphDisplay,
				PredictedValues = predictedValues,
				ExpOnlyMode = settings.SpirometrySettings.ExpiratoryOnlyMode
			};
			// The tick label fonts differ: 5 point on the flow-volume graph, 7 point on the
			// volume-time graph.
			graphControl.AxisY.MarksFont = new Font("Arial", 5f);
			graphControl.AxisX.MarksFont = new Font("Arial", 5f);
			volTimeGraphControl.AxisY.MarksFont = new Font("Arial", 7f);
			volTimeGraphControl.AxisX.MarksFont = new Font("Arial", 7f);

			// Scales are set before any test is added. The flow-volume graph uses the
			// print-specific scaler.
			GraphAutoScaler.SetFlowVolumePrintGraphScales(graphControl, patient, exam, normalValueSet);
			GraphAutoScaler.SetVolumeTimeGraphScales(volTimeGraphControl, patient, exam, normalValueSet);

			// Every non-excluded forced test is drawn first. The best tests chosen below are added
			// again in their stage colours.
			foreach (var test in exam.GetTests(TestType.ForcedSpirometry))
			{
				if (!test.Excluded)
				{
					graphControl.AddTest((SpirometryTest)test, TestStageColors.NotBestColor);
					volTimeGraphControl.AddTest((SpirometryTest)test, TestStageColors.NotBestColor, "");
				}
			}

			// One calculator chooses the best test for all three stages, using the forced best
			// criteria from settings.
			var calculator = new ForcedBestTestCalculator(exam, settings.SpirometrySettings.ForcedBestCriteria);
			//UserBest
			var bestPreTest = calculator.GetBestTest(0, TestType.ForcedSpirometry);
			// A user-chosen best is kept as it is. Otherwise, under the IndividualBest criteria,
			// the calculated best is replaced by the individual-best test for the stage.
			if (bestPreTest == null || !bestPreTest.IsUserBest)
            {
				if (settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.IndividualBest)
				{
					bestPreTest = calculator.GetIndBestTest(0, TestType.ForcedSpirometry);
				}
            }
			// A stage with no best test adds nothing, so its colour is missing from both graphs.
			if (bestPreTest != null)
			{
				graphControl.AddTest((SpirometryTest)bestPreTest, TestStageColors.BaseColor);
				volTimeGraphControl.AddTest((SpirometryTest)bestPreTest, TestStageColors.BaseColor, _resourceProvider.GetString("BestBase"));
			}

			// Post 1 follows the same user-best and individual-best rule as the base stage.
			var best1Test = calculator.GetBestTest(1, TestType.ForcedSpirometry);
			if (best1Test == null || !best1Test.IsUserBest)
			{
				if (settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.IndividualBest)
				{
					best1Test = calculator.GetIndBestTest(1, TestType.ForcedSpirometry);
				}
			}
			if (best1Test != null)
			{
				graphControl.AddTest((SpirometryTest)best1Test, TestStageColors.Post1Color);
				volTimeGraphControl.AddTest((SpirometryTest)best1Test, TestStageColors.Post1Color, _resourceProvider.GetString("BestPost1"));
			}

			// Post 2 follows the same rule.
			var best2Test = calculator.GetBestTest(2, TestType.ForcedSpirometry);
			if (best2Test == null || !best2Test.IsUserBest)
			{
				if (settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.IndividualBest)
				{
					best2Test = calculator.GetIndBestTest(2, TestType.ForcedSpirometry);
				}
			}
			if (best2Test != null)
			{
				graphControl.AddTest((SpirometryTest)best2Test, TestStageColors.Post2Color);
				volTimeGraphControl.AddTest((SpirometryTest)best2Test, TestStageColors.Post2Color, _resourceProvider.GetString("BestPost2"));
			}

			// The title is drawn at the top-left of the area. Both graphs start one title height
			// lower.
			var width = rect.Width;
			var x = rect.X;
			e.Graphics.DrawString(rp.GetString("BestForcedGraphs"), fontSectionHeader, Brushes.Black, new Point(x, rect.Top));


			// In expiratory-only mode the divisor is 1, which doubles the flow-volume width
			// relative to its height.
			var divideBy = 2;
			if (settings.SpirometrySettings.ExpiratoryOnlyMode)
            {
				divideBy = 1;
			}
			// Width is the space under the title divided by the divisor, plus 60. Height is that
			// space less 20. Example: an 820-high area with a 30-unit title gives 790, so the size
			// is 455 by 770, or 850 by 770 in expiratory-only mode.
			var rect1 = new Rectangle(x, rect.Y + (int)fontSectionHeader.GetHeight(e.Graphics),
				Convert.ToInt32((rect.Height - (int)fontSectionHeader.GetHeight(e.Graphics)) / divideBy) + 60,
				rect.Height - (int)fontSectionHeader.GetHeight(e.Graphics) - 20);// increased the vertical size of Flow-Volume graph in test print.
			PrintGraph(e, graphControl, rect1);

			// The volume-time width comes from the flow-volume height divided by a fixed ratio.
			// Example: a height of 770 gives 516, doubled to 1032 in expiratory-only mode.
			width = (int)(rect1.Height / 1.491054);
			if (settings.SpirometrySettings.ExpiratoryOnlyMode)
			{
				width *= 2;
			}
				// The volume-time graph starts at the horizontal middle of the margin, whatever
				// width the flow-volume graph took.
				var rect2 = new Rectangle((e.MarginBounds.Width / 2) + e.MarginBounds.Left, rect.Y + (int)fontSectionHeader.GetHeight(e.Graphics), width, rect.Height - (int)fontSectionHeader.GetHeight(e.Graphics) - 20);
			PrintGraph(e, volTimeGraphControl, rect2);

			// The red warning is drawn just below the volume-time graph's bottom edge and does not
			// count toward the returned size.
			if (bestPreTest != null && bestPreTest.IsBest == BestCriteria.IndividualBest)
			{
				var warningPoint = new Point(rect2.Left, rect2.Bottom);
				e.Graphics.DrawString(rp.GetString("IndBestGraphWarning"), fontNormal, Brushes.Red, warningPoint);
			}
		}

		/// <summary>
		/// Draws every relaxed test in the not-best colour, then overlays each stage's best in its
		/// stage colour. Best is chosen by the Vc criteria, not by the forced-best setting, and the
		/// labels are empty.
		/// </summary>
		private void PrintRelaxedGraphs(PrintPageEventArgs e, Rectangle rect)
		{
			var volTimeGraphControl = new RelaxedVolumeTimeGraphControl
			{
				TitleY = _resourceProvider.GetString("VolumeAxisLabel"),
				TitleX = _resourceProvider.GetString("TimeAxisLabel"),
				graphTitle = _resourceProvider.GetString("volumeTimeGraphLast20Label"),
				ExpOnlyMode = settings.SpirometrySettings.ExpiratoryOnlyMode
			};
			volTimeGraphControl.AxisY.MarksFont = new Font("Arial", 7f);
			volTimeGraphControl.AxisX.MarksFont = new Font("Arial", 7f);

			GraphAutoScaler.SetRelaxedVolumeTimeGraphScales(volTimeGraphControl, patient, exam, normalValueSet);

			// Unlike the forced graphs, excluded relaxed tests are not skipped here.
			foreach (var test in exam.GetTests(TestType.RelaxedSpirometry))
			{
				volTimeGraphControl.AddTest((SpirometryTest)test, TestStageColors.NotBestColor, "");
			}

			// A stage with no relaxed tests yields null and adds nothing.
			var calculator = new RelaxedBestTestCalculator(exam, RelaxedBestCriteria.Vc);
			var bestPreTest = calculator.GetBestTest(0, TestType.RelaxedSpirometry);
			if (bestPreTest != null)
			{
				volTimeGraphControl.AddTest((SpirometryTest)bestPreTest, TestStageColors.BaseColor, "");
			}

			var best1Test = calculator.GetBestTest(1, TestType.RelaxedSpirometry);
			if (best1Test != null)
			{
				volTimeGraphControl.AddTest((SpirometryTest)best1Test, TestStageColors.Post1Color, "");
			}

			var best2Test = calculator.GetBestTest(2, TestType.RelaxedSpirometry);
			if (best2Test != null)
			{
				volTimeGraphControl.AddTest((SpirometryTest)best2Test, TestStageColors.Post2Color, "");
			}

			var width = rect.Width;
			var x = rect.X;
			e.Graphics.DrawString(rp.GetString("BestRelaxedGraphs"), fontSectionHeader, Brushes.Black, new Point(x, rect.Top));
			// One graph fills the area under the title at full width.
			var rect2 = new Rectangle(x, rect.Y + (int)fontSectionHeader.GetHeight(e.Graphics), width, rect.Height - (int)fontSectionHeader.GetHeight(e.Graphics));
			PrintGraph(e, volTimeGraphControl, rect2);
		}

		/// <summary>
		/// Draws a graph control into a page rectangle by mapping its internal coordinate space
		/// onto the rectangle. The control's axes, pens and waveforms are modified first. These
		/// changes stay on the control object, which for the trend graph can be the view model's
		/// own graph.
		/// </summary>
		protected virtual void PrintGraph(PrintPageEventArgs e, GraphControl graphControl, Rectangle rect)
		{ 
			// The smaller side of the rectangle is passed as the second size to both axes.
			// Example: 400 by 600 passes 400 to each; 600 by 400 also passes 400.
			if (rect.Width < rect.Height)
			{
				graphControl.AxisX.Resize(rect.Width, rect.Width);
				graphControl.AxisY.Resize(rect.Height, rect.Width);
			}
			else
			{
				graphControl.AxisX.Resize(rect.Width, rect.Height);
				graphControl.AxisY.Resize(rect.Height, rect.Height);
			}
			using (var pen = new Pen(Brushes.Black, 3))
			{
				e.Graphics.DrawRectangle(pen, rect.Left, rect.Top, rect.Width, rect.Height);
			}
			var originalMatrix = e.Graphics.Transform;

			// The matrix scales the range 0 to Axis.MaximumDimension onto the rectangle and flips
			// y, so graph y = 0 lands on rect.Bottom and y = MaximumDimension on rect.Top.
			// Example: a 500-wide rectangle gives an x scale of 500 / MaximumDimension.
			var matrix = new Matrix
			(
				rect.Width / (float)Axis.MaximumDimension,
				0f,
				0f,
				-rect.Height / (float)Axis.MaximumDimension,
				rect.Left,
				rect.Bottom
			);
			// Everything DrawGraph draws passes through this transform, including line widths,
			// which GDI+ scales with the world transform.
			e.Graphics.Transform = matrix;
			// Widths are set in graph coordinates before drawing, so they are scaled by the same
			// matrix as the curves.
			graphControl.PenWidth = 3;
			graphControl.GridlinePenWidth = 25;
			foreach (var waveform in graphControl.Waveforms)
			{
				waveform.Thickness = 30;
			}
			graphControl.DrawGraph(e.Graphics);

			// The original transform must be restored, otherwise every later section on the page
			// would be drawn in graph coordinates.
			e.Graphics.Transform = originalMatrix;
		}

		/// <summary>
		/// Prints the sign line text from settings in the section-header font.
		/// </summary>
		protected virtual Size PrintSignatureLine(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var detail = signline;
			return PrintLineLargeFont(detail, e, y, rowOffset, rowCount);
		}

		/// <summary>
		/// Prints a title and the display name of the exam patient's normal value set.
		/// </summary>
		protected virtual Size PrintPredictedSet(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var header = $"{rp.GetString("NormalValueSet")}";
			var detail = new NormalValueSetTranslator(rp).GetName(exam.Patient.NormalValueSet);
			return PrintSectionHeaderAndDetail(header, detail, e, y, rowOffset, rowCount);
		}

		/// <summary>
		/// Prints a blank line, a title and then each line of the notes. Height is set to the
		/// absolute y reached after the last line, not the distance from y.
		/// </summary>
		protected virtual Size PrintExamNotes(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var size = new Size(e.MarginBounds.Width, 0);
			var ptPos = new Point(e.MarginBounds.Left, y);
			var header = $"{rp.GetString("ExamNotes")}";

			// One normal line of space is left above the title.
			ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
			e.Graphics.DrawString(header, fontSectionHeader, Brushes.Black, ptPos);
			ptPos.Y += (int)fontSectionHeader.GetHeight(e.Graphics);

			var detailsList = new List<string>();
			// Notes are split on line feeds, and each piece is drawn on its own line with no
			// wrapping. A long line can run past the right margin.
			var notes = exam.ExamNotes.Split('\n');
			foreach (var note in notes)
            {
				detailsList.Add(note);
            }

			foreach (var detail in detailsList)
			{
				e.Graphics.DrawString(detail, fontNormal, Brushes.Black, ptPos);

				ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
				// With a single line of notes the height is still the final y, which includes the
				// starting y.
				size.Height = ptPos.Y;
			}

			return size;
		}

		/// <summary>
		/// Prints the forced best-blow criteria name as the settings screen's view model shows it.
		/// A note is appended when any test in the exam was marked as the user's best.
		/// </summary>
		protected virtual Size PrintForcedBestCriteria(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{

			var header = $"{rp.GetString("ForcedBestBlowCriteria")}";
			// The settings view model is built only to read the display text of the selected
			// criteria.
			var spirometrySettingsViewModel = new SpiroConnectPcSoftware.ViewModels.Settings.SpirometrySettingsViewModel(settings.SpirometrySettings, rp);
			var detail = spirometrySettingsViewModel.SelectedForcedBestCriteriaType.Value;

			// Any test flagged user-best, of any type or stage, adds the note.
			if (exam.Tests.Any(t => t.IsUserBest))
            {
				detail = detail + " " + rp.GetString("UserBestUsed");
            }

			return PrintSectionHeaderAndDetail(header, detail, e, y, rowOffset, rowCount);
		}
		/// <summary>
		/// Prints FEV1 and FVC grades for each stage that has forced tests. Nothing is drawn and
		/// the height stays 0 when the exam is not flagged isAts2019.
		/// </summary>
		protected virtual Size PrintExamGrade(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var size = new Size(e.MarginBounds.Width, 0);
			var ptPos = new Point(e.MarginBounds.Left, y);
			// Repeats the flag check from BuildPrintItemsList, so a direct call also draws nothing
			// for other exams.
			if (exam.isAts2019)
			{

				var detailsList = new List<string>();

				// Grades are read by stage index 0, 1 or 2 from the exam's grade arrays, one line
				// per stage that has forced tests.
				if (exam.Tests.Any(t => t.Stage == 0 && t.Type == TestType.ForcedSpirometry))
				{
					detailsList.Add(_resourceProvider.GetString("ParamFev1") + ": " + exam.Fev1Grade[0] + ", " + _resourceProvider.GetString("ParamFvc") + ": " + exam.FvcGrade[0]);
				}

				if (exam.Tests.Any(t => t.Stage == 1 && t.Type == TestType.ForcedSpirometry))
				{
					detailsList.Add(_resourceProvider.GetString("ParamFev1") + ": " + exam.Fev1Grade[1] + ", " + _resourceProvider.GetString("ParamFvc") + ": " + exam.FvcGrade[1]);
				}
				if (exam.Tests.Any(t => t.Stage == 2 && t.Type == TestType.ForcedSpirometry))
				{
					detailsList.Add(_resourceProvider.GetString("ParamFev1") + ": " + exam.Fev1Grade[2] + ", " + _resourceProvider.GetString("ParamFvc") + ": " + exam.FvcGrade[2]);
				}


				var header = $"{rp.GetString("ExamGradeHeader")}";

				ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
				e.Graphics.DrawString(header, fontSectionHeader, Brushes.Black, ptPos);
				ptPos.Y += (int)fontSectionHeader.GetHeight(e.Graphics);

				// Lines are labelled by their position in the list, not by stage. Example: with
				// forced tests at stages 0 and 2 only, the stage 2 grades are labelled as post 1.
				var cnt = 0;
				foreach (var detail in detailsList)
				{
					var baseBd = "";
					// The first line is labelled as base; later ones are labelled as post with the
					// counter number.
					if (cnt == 0)
                    {
						baseBd = _resourceProvider.GetString("Base") + ": ";
                    }
                    else
                    {
						baseBd = _resourceProvider.GetString("PostBd") + " " + cnt + ": ";
					}

					var text = baseBd + detail;
					e.Graphics.DrawString(text, fontNormal, Brushes.Black, ptPos);
					ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
					size.Height = ptPos.Y;
					cnt++;
				}
				
			}

			// Height is the absolute y reached, or 0 when nothing was drawn.
			return size;
		}

		/// <summary>
		/// Reserves one normal-font line by printing an empty string.
		/// </summary>
		protected virtual Size PrintBlankSpace(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			return PrintLine("", e, y, rowOffset, rowCount);
		}

		/// <summary>
		/// Draws in the section-header font but advances by the normal font's height, so a tall
		/// header font can overlap the next item.
		/// </summary>
		protected virtual Size PrintLineLargeFont(string detail, PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var size = new Size(e.MarginBounds.Width, 0);
			var ptPos = new Point(e.MarginBounds.Left, y);
			e.Graphics.DrawString(detail, fontSectionHeader, Brushes.Black, ptPos);
			// Height is set to the absolute y after the line, not the distance moved.
			ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
			size.Height = ptPos.Y;
			return size;
		}

		/// <summary>
		/// Draws one line in the normal font and returns the absolute y after it as the height.
		/// </summary>
		protected virtual Size PrintLine(string detail, PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var size = new Size(e.MarginBounds.Width, 0);
			var ptPos = new Point(e.MarginBounds.Left, y);
			e.Graphics.DrawString(detail, fontNormal, Brushes.Black, ptPos);
			ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
			size.Height = ptPos.Y;
			return size;
		}

		/// <summary>
		/// Draws a header line and a detail line below it. The returned height is the absolute y
		/// after the detail, not the distance from y.
		/// </summary>
		protected virtual Size PrintSectionHeaderAndDetail(string header, string detail, PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var size = new Size(e.MarginBounds.Width, 0);
			var ptPos = new Point(e.MarginBounds.Left, y);
			var detailHeader = $"{header}";

			e.Graphics.DrawString(detailHeader, fontSectionHeader, Brushes.Black, ptPos);
			ptPos.Y += (int)fontSectionHeader.GetHeight(e.Graphics);
			e.Graphics.DrawString(detail, fontNormal, Brushes.Black, ptPos);
			ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
			// Example: starting at y = 300 with a 25 header and a 20 detail line gives a height of
			// 345.
			size.Height = ptPos.Y;

			return size;
		}

		/// <summary>
		/// Prints one interpretation line per stage that has tests of any type. The title names the
		/// interpretation scheme. When the setting is off nothing is drawn and the height is 0.
		/// </summary>
		protected virtual Size PrintInterpretation(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var size = new Size(e.MarginBounds.Width, 0);
			var ptPos = new Point(e.MarginBounds.Left, y);

			if (settings.SpirometryPrintSettings.ShowInterpretation)
			{
				// Predicted values are built from the exam patient's own normal value set type,
				// not from the constructor's normalValueSet.
				var normalValues = NormalValueSetFactory.Create(exam.Patient.NormalValueSet).CreateList(exam.Patient);
				var interpretationFactory = new InterpretationSchemeFactory(exam, settings.SpirometrySettings.InterpretationSchemeType, exam.Patient, normalValues);
				var interpretationScheme = interpretationFactory.Create();

				var interpretations = new List<Interpretation>();
				// A stage counts when it has any test, forced or relaxed.
				if (exam.Tests.Any(t => t.Stage == 0))
				{
					interpretations.Add(interpretationScheme.CalculateInterpretationForStage(exam, 0));
				}

				if (exam.Tests.Any(t => t.Stage == 1))
				{
					interpretations.Add(interpretationScheme.CalculateInterpretationForStage(exam, 1));
				}

				if (exam.Tests.Any(t => t.Stage == 2))
				{
					interpretations.Add(interpretationScheme.CalculateInterpretationForStage(exam, 2));
				}

				var stringProvider = new InterpretationStringProvider(rp);

				// The title carries the scheme's source name in brackets.
				var header = $"{rp.GetString("Interpretation")} ({stringProvider.GetSource(settings.SpirometrySettings.InterpretationSchemeType)}):";

				ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
				e.Graphics.DrawString(header, fontSectionHeader, Brushes.Black, ptPos);
				ptPos.Y += (int)fontSectionHeader.GetHeight(e.Graphics);

				foreach (var i in interpretations)
				{

					var baseBd = "";
					// The label is taken from the interpretation's own Stage. A missing post 1
					// therefore does not shift the label of post 2.
					if (i.Stage == 0)
					{
						baseBd = _resourceProvider.GetString("Base") + ": ";
					}
					else
					{
						baseBd = _resourceProvider.GetString("PostBd") + " " + i.Stage + ": ";
					}

					var text = baseBd + stringProvider.GetInterpretation(i.Value);
					e.Graphics.DrawString(text, fontNormal, Brushes.Black, ptPos);
					ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
					size.Height = ptPos.Y;

				}
			}

			return size;
		}

		/// <summary>
		/// Prints an acceptance block and then a variability block from one list of reproducibility
		/// results. In each block a stage is labelled base or post with a number, and text is
		/// coloured by result. Variability lines for forced results colour each parameter
		/// separately.
		/// </summary>
		protected virtual Size PrintVariabilityAndAcceptance(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var size = new Size(e.MarginBounds.Width, 0);
			var ptPos = new Point(e.MarginBounds.Left, y);

			string flowUnitStr;
			// The flow unit abbreviation is passed to the criteria factory along with the
			// patient's age and the acceptance settings.
			if (settings.DisplaySettings.FlowUnits == FlowUnit.Lpm)
			{
				flowUnitStr = rp.GetString("UnitsShortFormLpm");
			}
			else
			{
				flowUnitStr = rp.GetString("UnitsShortFormLps");
			}

			// Criteria depend on the acceptance setting, the custom criteria, the patient's age
			// and the flow units.
			var reproducibilityCriteria = new ReproducibilityCriteriaFactory().Create(settings.SpirometrySettings.AcceptanceCriteria, settings.SpirometrySettings.CustomAcceptanceCriteriaSettings, patient.Age, settings.DisplaySettings.FlowUnits, flowUnitStr, rp);
			// The results are compiled once and iterated by both loops below, so both blocks label
			// stages with the same counting.
			var reproducibilityResults = new ExaminationReproducibilityCriteriaCompiler(reproducibilityCriteria).Compile(exam);
			var strings = new ReproducibilityCriteriaStringProvider(rp);
			// When acceptance display is off the title is skipped, but the loop below still runs,
			// keeping the stage counting in step without drawing.
			if (settings.SpirometryPrintSettings.ShowAcceptanceResult)
			{
				var header = $"{strings.GetTitle(settings.SpirometrySettings.AcceptanceCriteria)}";
				ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
				e.Graphics.DrawString(header, fontSectionHeader, Brushes.Black, ptPos);
				ptPos.Y += (int)fontSectionHeader.GetHeight(e.Graphics);
			}
			
			// stageCnt labels each result with its stage. spirometrySumFinished holds the counter
			// for one extra result when a stage has both forced and relaxed tests.
			byte stageCnt = 0;
			var spirometrySumFinished = true;
			// Acceptance result is in Exam level, so one result is relevant for PostBD0 and PostBD2 Aceptance/Non-Acceptance.
			foreach (var r in reproducibilityResults)
			{
				Brush brush;
				string text;
                // The three relaxed result types get the relaxed prefix; every other type is
                // labelled forced.
                if (r.ResultType== ReproducibilityCriteriaResultType.CriteriaMetRelaxed || r.ResultType == ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed || r.ResultType == ReproducibilityCriteriaResultType.IndeterminableRelaxed)
                {
					text = _resourceProvider.GetString("TestTypeRelaxed") + " ";
                }
                else
                {
					text = _resourceProvider.GetString("TestTypeForced") + " ";
				}
                // Counter 0 is labelled base; higher counters are labelled as post followed by the
                // number.
                if (stageCnt == 0)
                {
					text = text + _resourceProvider.GetString("Base") + ": ";
                }
                else
                {
					text = text + _resourceProvider.GetString("PostBd") + " " + stageCnt + ": ";
				}
				text = text + strings.GetResultType(r.ResultType);
				
				// Met results are green, indeterminable forced results orange, and every other
				// type red.
				switch (r.ResultType)
				{
					case ReproducibilityCriteriaResultType.CriteriaMet:
					case ReproducibilityCriteriaResultType.CriteriaMetRelaxed:
						brush = Brushes.Green;
						break;
					case ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed:
					case ReproducibilityCriteriaResultType.IndeterminableRelaxed:
						brush = Brushes.Red;
						break;
					case ReproducibilityCriteriaResultType.Indeterminable:
						brush = Brushes.Orange;
						break;
					default:
						brush = Brushes.Red;
						break;
				}
				// The message text is split into lines. An empty message still gives one empty
				// line, so the label row is still drawn.
				var variabilityDetails = strings.GetMessages(r.MessageList).Split('\n');
				if (settings.SpirometryPrintSettings.ShowAcceptanceResult)
				{
					/* Write acceptance message result */

					var firstRow = true;
					/* position acceptance messages to fit under sub-title: Base, PostBd1 etc */
					var ptPosAcceptOnwards = new Point();
					// Messages start at a fixed x offset from the label. A wider offset is used
					// when the UI culture is "ru".
					int valueMarginX = 750; 
					if (settings.GeneralSettings.UiCulture == "ru")
						valueMarginX = 950;

					// The first message line shares a row with the label; later lines sit under it
					// at the same offset.
					foreach (var line in variabilityDetails)
					{
						// The first message is prefixed with a space, continuation lines are not,
						// and each line moves y down by one normal row.
						if (firstRow)
						{
							firstRow = false;
								e.Graphics.DrawString(text, fontNormal, brush, ptPos);
							ptPosAcceptOnwards = ptPos;
							ptPosAcceptOnwards.X += valueMarginX; 
							e.Graphics.DrawString(" " + line, fontNormal, brush, ptPosAcceptOnwards);
							ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
							size.Height = ptPos.Y;
						}
						else
						{
							// Continuation lines reuse the current y and the same x offset.
							ptPosAcceptOnwards = ptPos;
							ptPosAcceptOnwards.X += valueMarginX;
							e.Graphics.DrawString(line, fontNormal, brush, ptPosAcceptOnwards);
							ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
							size.Height = ptPos.Y;
						}
					}
				}

				// When the current stage has both forced and relaxed tests, the first result skips
				// the increment. The second result then gets the same label before the counter
				// moves on. Example: forced and relaxed at stage 0 and forced at stage 1 label
				// three successive results base, base, post 1.
				if (spirometrySumFinished)
				{
					// Make sure there are both Forced and Relax tests to look for.
					if (exam.Tests.Any(t => t.Stage == stageCnt && t.Type == TestType.ForcedSpirometry))
                    {
						if (exam.Tests.Any(t => t.Stage == stageCnt && t.Type == TestType.RelaxedSpirometry))
						{
							spirometrySumFinished = false;
							continue;
						}
					}
				}
                // Reached on the second result of a mixed stage or on any single-type stage.
                // Resetting the flag lets the next mixed stage hold again.
                stageCnt++;
				spirometrySumFinished = true;
			}

			// The variability title is drawn with a blank line above it, and only when variability
			// display is on.
			if (settings.SpirometryPrintSettings.ShowVariability)
			{ 
				var header = _resourceProvider.GetString("Variability_lower") + ": ";
				ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
				e.Graphics.DrawString(header, fontSectionHeader, Brushes.Black, ptPos);
				ptPos.Y += (int)fontSectionHeader.GetHeight(e.Graphics);
			}

			// The counters are reset so the second pass labels results exactly as the first did.
			stageCnt = 0;
			spirometrySumFinished = true;
			// Variability result is in Stage level, so Forced and Relax tests has different results.
			foreach (var r in reproducibilityResults)
			{
				Brush varBrush;
				string text;
				if (r.ResultType == ReproducibilityCriteriaResultType.CriteriaMetRelaxed || r.ResultType == ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed || r.ResultType == ReproducibilityCriteriaResultType.IndeterminableRelaxed)
				{
					text = _resourceProvider.GetString("TestTypeRelaxed") + " ";
				}
				else
				{
					text = _resourceProvider.GetString("TestTypeForced") + " ";
				}
				if (stageCnt == 0)
				{
					text = text + _resourceProvider.GetString("Base") + ": ";
				}
				else
				{
					text = text + _resourceProvider.GetString("PostBd") + " " + stageCnt + ": ";
				}
				switch (r.ResultType)
				{
					case ReproducibilityCriteriaResultType.CriteriaMet:
					case ReproducibilityCriteriaResultType.CriteriaMetRelaxed:
						varBrush = Brushes.Green;
						break;
					case ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed:
					case ReproducibilityCriteriaResultType.IndeterminableRelaxed:
						varBrush = Brushes.Red;
						break;
					case ReproducibilityCriteriaResultType.Indeterminable:
						varBrush = Brushes.Orange;
						break;
					default:
						varBrush = Brushes.Red;
						break;
				}
				// The line's left edge is saved so x can be reset after the forced pieces move it
				// right.
				var startingX = ptPos.X;
				if (settings.SpirometryPrintSettings.ShowVariability)
				{ 
					var result = r;

					// Relaxed results print the whole variability message in one colour chosen by
					// the result type.
					if (result.ResultType == ReproducibilityCriteriaResultType.CriteriaMetRelaxed || result.ResultType == ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed || result.ResultType == ReproducibilityCriteriaResultType.IndeterminableRelaxed) {
						var varPrintMessage = result.VarMessage;

						e.Graphics.DrawString(text + " " + varPrintMessage, fontNormal, varBrush, ptPos);
						ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
						size.Height = ptPos.Y;
					}
					else
					{

						// Forced results draw the label, then each comma-separated piece of the
						// message right after the previous one, at its measured width.
						e.Graphics.DrawString(text + " ", fontNormal, varBrush, ptPos);
						ptPos.X = ptPos.X + (int)e.Graphics.MeasureString(text + " ", fontNormal).Width;
						// Each piece's colour depends on its position. Pieces 0 to 3 are red when
						// the message list holds the matching not-met key for FEV1, FVC, PEF or
						// FVC/VC difference, otherwise green. Later pieces keep the last colour.
						var allParameterValues = result.VarMessage.Split(',');
						var countIndx = 0;
						foreach (var spirometryParams in allParameterValues)
                        {
							string stringToPrint;
							// Pieces past the fourth, or a message with fewer pieces, just leave
							// the later checks unused.
							if (countIndx == 0)
							{
								if(strings.ContainsMsg(result.MessageList, "ReproducabilityCriteria_NotMetFEV1"))
										varBrush = Brushes.Red; 
									else
										varBrush = Brushes.Green; 
							}
							if (countIndx == 1)
							{

								if (strings.ContainsMsg(result.MessageList, "ReproducabilityCriteria_NotMetFVC"))
									varBrush = Brushes.Red;
								else
									varBrush = Brushes.Green;
							}
							if (countIndx == 2)
							{
								if (strings.ContainsMsg(result.MessageList, "ReproducabilityCriteria_NotMetPEF"))
									varBrush = Brushes.Red;
								else
									varBrush = Brushes.Green;
							}
							if (countIndx == 3)
							{
								if (strings.ContainsMsg(result.MessageList, "ReproducabilityCriteria_NotMetFvcVcDiff"))
									varBrush = Brushes.Red;
								else
									varBrush = Brushes.Green;
							}
							// A separator is added after each piece except the last, so the line
							// reads as the original list.
							var commaToAdd = ", ";
							if (countIndx == (allParameterValues.Length - 1))
							{
								commaToAdd = "";
							}
							stringToPrint = spirometryParams + commaToAdd;
							e.Graphics.DrawString(stringToPrint, fontNormal, varBrush, ptPos);
							ptPos.X = ptPos.X + (int)e.Graphics.MeasureString(stringToPrint, fontNormal).Width;
							countIndx++;
						}
						// x is reset to the left edge before the next line.
						ptPos.X = startingX;
						ptPos.Y += (int)fontNormal.GetHeight(e.Graphics);
						size.Height = ptPos.Y;
					}
				}

				// Same stage-holding rule as in the acceptance loop, so both blocks give the same
				// labels.
				if (spirometrySumFinished)
				{
					if (exam.Tests.Any(t => t.Stage == stageCnt && t.Type == TestType.ForcedSpirometry))
                    {
						if (exam.Tests.Any(t => t.Stage == stageCnt && t.Type == TestType.RelaxedSpirometry))
						{
							spirometrySumFinished = false;
							continue;
						}
					}
				}
                stageCnt++;
				spirometrySumFinished = true;
			}
			return size;
		}

		/// <summary>
		/// Builds the relaxed best-results table again and draws the rows given by rowOffset and
		/// rowCount. The table's full size is returned.
		/// </summary>
		protected virtual Size PrintRelaxedSpiroIndices(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var table = BuildSpiroIndices(TestType.RelaxedSpirometry,exam,settings, displayMeasurementCompiler, rp);

			// A null table returns an empty size.
			if (table==null)
			{
				return new Size(0, 0);
			}
			else
			table.Draw(e, new Point(e.MarginBounds.Left, y), rowOffset, rowCount);
			return table.CalculateSize(e.Graphics);
		}

		protected virtual Size PrintForcedSpiroIndices(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			var table = BuildSpiroIndices(TestType.ForcedSpirometry, exam, settings, displayMeasurementCompiler, rp);
			
			if (table == null)
			{
				return new Size(0, 0);
			}
			else
				table.Draw(e, new Point(e.MarginBounds.Left, y), rowOffset, rowCount);
			return table.CalculateSize(e.Graphics);
		}

		/// <summary>
		/// Builds a best-results table for one test type, converts its header background to grey
		/// and applies this document's fonts.
		/// </summary>
		protected virtual PrintTable BuildSpiroIndices(TestType testType, SpirometryExamination exam, SpiroConnectSettings settings, IDisplayMeasurementCompiler displayMeasurementCompiler, IResourceProvider rp)
		{
			var table = BestResultsPrintTableBuilder.Build(testType, exam, settings, displayMeasurementCompiler, rp);
			// The header background colour is passed through the grey-scale conversion, so the
			// table prints without colour shading there.
			table.ColourHeaderBackground = GreyScaleConverter(table.ColourHeaderBackground);
			table.FontTitle = fontSectionHeader;
			table.FontHeader = fontTableTitle;
			table.FontRow = fontTableRow;
			return table;
		}

		/// <summary>
		/// Builds a one-cell row spanning the table, with centred text of the given colour in the
		/// normal, non-bold font. The cell's alignment overrides the column alignment.
		/// </summary>
		protected static PrintTable.Row BuildTextRow(string text, PrintTable table, Color colour)
		{
			var row = new PrintTable.Row(null);
			var cell = new PrintTable.Cell(text);
			cell.ColourText = colour;
			cell.Align = StringAlignment.Center;
			cell.UseColAlignment = false;
			cell.Font = fontNormal;
			row.Cells.Add(cell);
			row.OneColumnRow = true;
			row.Bold = false;
			return row;
		}

		/// <summary>
		/// Builds and draws the forced summary table when the exam has forced tests, and returns
		/// the table's size. Otherwise the size is empty.
		/// </summary>
		protected virtual Size PrintForcedTestSummary(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			if (exam.GetTests(TestType.ForcedSpirometry).Any())
			{
				var table = BuildForcedTestSummaryTable(e, false);
				table.Draw(e, new Point(e.MarginBounds.Left, y), rowOffset, rowCount);
				return table.CalculateSize(e.Graphics);
			}

			return new Size(0, 0);
		}

		protected virtual Size PrintRelaxedTestSummary(PrintPageEventArgs e, int y, int rowOffset, int rowCount)
		{
			if (exam.GetTests(TestType.RelaxedSpirometry).Any())
			{
				var table = BuildRelaxedTestSummaryTable(e, false);
				table.Draw(e, new Point(e.MarginBounds.Left, y), rowOffset, rowCount);
				// One extra value-font line is added under the table, leaving space before the
				// next section.
				return new Size(table.CalculateSize(e.Graphics).Width, table.CalculateSize(e.Graphics).Height + (int)fontValue.GetHeight(e.Graphics));
			}

			return new Size(0, 0);
		}

		/// <summary>
		/// The forced summary table is built to the margin width, with bestOnly passed through to
		/// the builder.
		/// </summary>
		protected virtual PrintTable BuildForcedTestSummaryTable(PrintPageEventArgs e, bool bestOnly)
		{
			var width = e.MarginBounds.Width;
			var table = ForcedTestSummaryPrintTableBuilder.Build(exam, settings, bestOnly, displayMeasurementCompiler, rp, width);
			table.FontTitle = fontSectionHeader;
			table.FontHeader = fontNormal;
			table.FontRow = fontNormal;
			return table;
		}

		/// <summary>
		/// The relaxed summary table is built to the margin width. The bestOnly argument is not
		/// passed to its builder.
		/// </summary>
		protected virtual PrintTable BuildRelaxedTestSummaryTable(PrintPageEventArgs e, bool bestOnly)
		{
			var width = e.MarginBounds.Width;
			var table = RelaxedTestSummaryPrintTableBuilder.Build(exam, rp, displayMeasurementCompiler, settings, width);
			table.FontTitle = fontSectionHeader;
			table.FontHeader = fontNormal;
			table.FontRow = fontNormal;
			return table;
		}


		/// <summary>
		/// Sets trendGraphforPrint. The trend view model's graph is reused when one exists, with
		/// only its flags and x range changed; otherwise a new graph is built from the database.
		/// The build keeps only tests from exams up to the printed exam, then plots one point per
		/// shown parameter per qualifying stage result.
		/// </summary>
		private void CreateTrendGraph(SpiroConnectSettings settings, IResourceProvider resourceProvider, uint patientID, DateTime thisExamTime)
		{

			// The trend view model is read from the application-wide properties of the running
			// application.
			var trendview = (TrendViewModel)System.Windows.Application.Current.Properties[ApplicationProperty.TrendViewModel];
			trendGraphforPrint = trendview.TrendGraph;
			// With no existing graph, a new control is created and filled below; otherwise the
			// existing one is adjusted and the method returns.
			if (trendGraphforPrint == null)
			{ //must create a new graph
				trendGraphforPrint = new TrendGraphControl(settings, resourceProvider);
			}
			else
			{ //was created before, can use that
				// Flags are set on the shared view model graph itself, so they stay set after
				// printing.
				if (settings.SpirometrySettings.TrendSettings.DisplayOption == TrendOptionEnum.PredictedZScore)
				{
					trendview.TrendGraph.zScoreSelected = true;
				}
				trendview.TrendGraph.WeArePrinting = true;
				// The x range runs from the earlier of the graph's first print date and the exam
				// time to five minutes after the later one. Example: 10:00 and 11:00 give 10:00 to
				// 11:05; 12:00 and 11:00 give 11:00 to 12:05.
				if (trendGraphforPrint.firstPrintDate < thisExamTime)
				{
					var last = thisExamTime.AddMinutes(5);
					trendview.TrendGraph.SetXRange(trendGraphforPrint.firstPrintDate, last);
				}
				else
				{
					var last = trendGraphforPrint.firstPrintDate;
					last = last.AddMinutes(5);
					trendview.TrendGraph.SetXRange(thisExamTime, last);
				}
				return;
			}

			// Black triangle placeholders; each is replaced by a coloured waveform below when its
			// parameter is shown.
			var graphBufferFEV1 = new TrendGraphControl.TrendWaveform(Color.Black, TrendGraphControl.TrendWaveform.NodeStyleEnum.Triangle, "");
			var graphBufferFVC = new TrendGraphControl.TrendWaveform(Color.Black, TrendGraphControl.TrendWaveform.NodeStyleEnum.Triangle, "");
			var graphBufferPEF = new TrendGraphControl.TrendWaveform(Color.Black, TrendGraphControl.TrendWaveform.NodeStyleEnum.Triangle, "");
			var graphBufferR = new TrendGraphControl.TrendWaveform(Color.Black, TrendGraphControl.TrendWaveform.NodeStyleEnum.Triangle, "");

			// The x range starts at the exam time and a date 150 years back. Included tests push
			// the start earlier and the end later.
			var firstExamTime = thisExamTime;
			var lastExamTime = DateTime.Now.AddYears(-150);

			// Opens the database named in the general settings' last database path and builds exam
			// and forced-test repositories from it.
			IDatabaseFactory factory = new SqLiteDatabaseFactory(settings.GeneralSettings.LastDatabasePath, resourceProvider);

			var examService = new ExamService(factory.CreateExaminationRepository(), factory.CreateForcedTestRepository(), null, new List<IExamination>());

			// initialise
			var option = settings.SpirometrySettings.TrendSettings.DisplayOption;
			// Trend options are read once and used for every exam below.
			var showFEV1 = settings.SpirometrySettings.TrendSettings.ShowFEV1;
			var showFVC = settings.SpirometrySettings.TrendSettings.ShowFVC;
			var showPEF = settings.SpirometrySettings.TrendSettings.ShowPEF;
			var showRatio = settings.SpirometrySettings.TrendSettings.ShowRATIO;
			var showCriteriaMetOnly = settings.SpirometrySettings.TrendSettings.ShowCriteriaMetOnly;
			var stageOption = settings.SpirometrySettings.TrendSettings.StageOption;
			// setup the graph for the appropriate view
			if (option == TrendOptionEnum.PredictedZScore)
			{
				// Flags are set before SetInitialDisplay so the initial display can take them into
				// account.
				trendGraphforPrint.zScoreSelected = true;
			}

			trendGraphforPrint.WeArePrinting = true;
			// Runs once, before any range or waveform is set.
			trendGraphforPrint.SetInitialDisplay();

			// get all exams for the patient
			Exams = examService.ExaminationRepository.GetByPatientId(patientID).ToList();
			// Ends up holding the stage of the last included test read, not the highest stage
			// seen.
			var TopStage = 0;
			// use only exams earlier than selected exam  then parse out qualifying tests
			// also, figure out the range of dates to be displayed.
			foreach (var e in Exams)
			{
				// Merge in exam/test details & remove all entries not related to this patient
				if (e.DateTime <= thisExamTime)
				{
					// Load tests for this exam
					var tests = examService.ForcedTestRepository.GetByExamId(e.Id).ToList();
					// determine quality for each test
					var qualityCalculator = new LorveTor.Business.Spirometry.Quality.Ats.AtsQualityCalculator(e.Patient, LorveTor.Business.Spirometry.Quality.Ats.AtsQualityFlags.Unknown, settings.SpirometrySettings.GetQualityBitfield());
					// The foreach casts each test to a forced test.
					foreach (SpirometryForcedTest test in tests)
					{
						// The stored quality is set before the include checks, so excluded tests
						// get it too.
						test.AtsQuality = (LorveTor.Business.Spirometry.Quality.Ats.AtsQualityFlags)qualityCalculator.Calculate(test);
					}
					// Only include tests which are not 0
					for (var i = 0; i < tests.Count; i++)
					{
						// A test is included only when FEV1 and FVC are non-zero and it is not
						// excluded.
						var include = true;
						var test = (SpirometryForcedTest)tests.ElementAt(i);
						// Any exception while reading the measurements drops the test rather than
						// the whole trend.
						try
						{
							if (test.GetMeasurement(SpirometryParameter.Fev1).Value == 0)
							{
								include = false;
							}
							if (test.GetMeasurement(SpirometryParameter.Fvc).Value == 0)
							{
								include = false;
							}
							if (test.Excluded)
							{
								include = false;
							}
						}
						catch
						{
							// Reached when a measurement read throws, for example when the test
							// lacks FEV1 or FVC.
							include = false;
						}
						// Included tests widen the date range and are attached to their exam, so
						// exams with none can be removed below.
						if (include)
						{
							// check to ensure start of x scale is leftmost
							if (test.DateTime.CompareTo(firstExamTime) < 1)
							{
								// CompareTo below 1 means the test is at or before the current
								// start.
								firstExamTime = test.DateTime;
							}
							// check to ensure end of x scale is rightmost
							if (lastExamTime.CompareTo(test.DateTime) < 1)
							{
								// The end moves to any test at or after it.
								lastExamTime = test.DateTime;
							}
							// add the test to the examination
							e.Tests.Add(tests.ElementAt(i));
							// A later included test from an earlier stage lowers TopStage again.
							TopStage = tests.ElementAt(i).Stage;
						}
					}
				}
			}
			// remove any exams which don't have any valid tests
			for (var i = 0; i < Exams.Count; i++)
			{
				// Exams later than the printed one never received tests, so they are removed here
				// as well.
				var ex = Exams.ElementAt(i);
				// Exams whose tests were all rejected are dropped.
				if (ex.Tests.Count == 0)
				{  // i.e. no tests
					// After removing an item the index is stepped back, so the item that moved
					// into this slot is checked too.
					Exams.Remove(ex); // remove exam
					// Without this step the exam after each removed one would be skipped.
					i--;
				}
			}


			// process and display all necessary tests if two or more exams present....
			if (Exams.Count >= 2 || TopStage > 0)
			{
				// plot trend graphs
				var examsList = Exams.OrderBy(o => o.DateTime).ToArray();
				// Set to examsList[0]; the list is sorted ascending by date, so this is the
				// earliest exam.
				IExamination thisExam = null; // latest in time
				// Set to the last element when there are at least two exams.
				IExamination oldestExam = null; // he who must die
											   // get the last exam - latest in time
				int cnt;
				// The loop sets thisExam on its first pass and breaks, leaving cnt at 0.
				for (cnt = 0; cnt < examsList.Length; ++cnt)
				{
					// thisExam is null only on the first pass.
					if (thisExam == null)
					{
						thisExam = examsList[cnt];
						break;
					}
				}
				// thisExam is non-null whenever the sorted list has at least one exam.
				if (thisExam != null)
				{ // get the oldest exam - goodbye!
					// The reverse loop stops above cnt, so with one exam it does not run.
					for (var rv = examsList.Length - 1; rv > cnt; rv--)
					{
						if (oldestExam == null)
						{
							oldestExam = examsList[rv];
							break;
						}
					}
				}
				// just in case there's only one exam....
				if ((oldestExam == null) && (thisExam != null))
				{
					// With one exam both references point to it, so the plotting below still runs.
					oldestExam = thisExam;
				}
				// Both are non-null whenever the sorted list is not empty, which the entry check
				// on exam count and TopStage ensures.
				if ((oldestExam != null) && (thisExam != null))
				{

					// The two exception types caught below abandon the rest of the setup silently,
					// and the graph keeps whatever was applied before the throw.
					try
					{
						// The x range is set from the extremes of the included tests, not from
						// whole exams.
						trendGraphforPrint.SetXRange(firstExamTime, lastExamTime);
						// setup min/max values for y-axis
						minY = 0;
						// The y range restarts from 0 to 1 here. CheckY then widens it as points
						// are plotted.
						maxY = 1;
						// plot points for each examaination in turn

						if (examsList != null && examsList.Length >= 1)
						{
							//clear graph buffer...
							((GraphControl)trendGraphforPrint).Waveforms.Clear();
							// Each shown parameter gets its own coloured waveform with a distinct
							// marker, added in the order FVC, FEV1, ratio, PEF.
							if (showFVC)
							{
								var lstyle = DashStyle.Solid;
								graphBufferFVC = new TrendGraphControl.TrendWaveform(Color.Green, lstyle,
									TrendGraphControl.TrendWaveform.NodeStyleEnum.Circle, resourceProvider.GetString("ParamFvc"));
								((GraphControl)trendGraphforPrint).Waveforms.Add(graphBufferFVC);
							}
							// FEV1 follows FVC in the waveform list.
							if (showFEV1)
							{
								var lstyle = DashStyle.Solid;
								graphBufferFEV1 = new TrendGraphControl.TrendWaveform(Color.Purple, lstyle,
									TrendGraphControl.TrendWaveform.NodeStyleEnum.Diamond, resourceProvider.GetString("ParamFev1"));
								((GraphControl)trendGraphforPrint).Waveforms.Add(graphBufferFEV1);
							}

							// The ratio is left out in percent-predicted mode, both here and when
							// plotting.
							if (showRatio && (option != TrendOptionEnum.PredictedPercentage))
							{
								var lstyle = DashStyle.Solid;
								graphBufferR = new TrendGraphControl.TrendWaveform(Color.Brown, lstyle,
									TrendGraphControl.TrendWaveform.NodeStyleEnum.None, resourceProvider.GetString("ParamFev1Fvc"));
								((GraphControl)trendGraphforPrint).Waveforms.Add(graphBufferR);
							}
							// PEF is added last.
							if (showPEF)
							{
								var lstyle = DashStyle.Solid;
								graphBufferPEF = new TrendGraphControl.TrendWaveform(Color.Blue, lstyle,
									TrendGraphControl.TrendWaveform.NodeStyleEnum.Rectangle, resourceProvider.GetString("ParamPef"));
								((GraphControl)trendGraphforPrint).Waveforms.Add(graphBufferPEF);
							}

							// Counts results that pass the filters, whether or not a best test is
							// found. When the count stays 0 a warning is shown.
							var totalResults = 0u;
							string flowUnitStr;
							if (settings.DisplaySettings.FlowUnits == FlowUnit.Lpm)
							{
								flowUnitStr = resourceProvider.GetString("UnitsShortFormLpm");
							}
							else
							{
								flowUnitStr = resourceProvider.GetString("UnitsShortFormLps");
							}
							// The cached predicted list is removed first, so the first exam always
							// builds a fresh one from the current reference set.
							System.Windows.Application.Current.Properties.Remove(ApplicationProperty.NormalValueList);
							// Exams are visited oldest first.
							foreach (var oneExam in examsList)
							{

								// Criteria use the current patient's age for every exam, not the
								// age at each exam.
								var reproducibilityCriteria = new ReproducibilityCriteriaFactory().Create(settings.SpirometrySettings.AcceptanceCriteria, settings.SpirometrySettings.CustomAcceptanceCriteriaSettings, patient.Age, settings.DisplaySettings.FlowUnits, flowUnitStr, resourceProvider);
								// Each exam gets its own reproducibility results, one per stage
								// result, read in order below.
								var reproducibilityResults = new ExaminationReproducibilityCriteriaCompiler(reproducibilityCriteria).Compile((SpirometryExamination)oneExam);

								// The predicted list is cached in the application properties. The
								// cache is rebuilt whenever age, gender, height, weight or factor
								// differ from this exam's patient, and cleared before the first exam,
								// so no list built for another reference set or ethnicity is reused.
								var lastNVL = (LastNormalValueList)System.Windows.Application.Current.Properties[ApplicationProperty.NormalValueList];

								// The cache is rebuilt whenever the exam patient's age, gender,
								// height, weight or factor differ from the cached one.
								if (lastNVL != null)
								{
									// Any single difference discards the cache.
									if (lastNVL.patient.Age != oneExam.Patient.Age || lastNVL.patient.Gender != oneExam.Patient.Gender ||
										lastNVL.patient.Height != oneExam.Patient.Height || lastNVL.patient.Weight != oneExam.Patient.Weight ||
										lastNVL.patient.Factor != oneExam.Patient.Factor)
									{
										// Clearing the local forces a rebuild below.
										lastNVL = null;
									}
								}

								// Rebuilt from the captured trend normal value set, not from the
								// exam's own set.
								if (lastNVL == null)
								{
									// The normal value set is created from trendNormalValSet,
									// captured at construction.
									var normalValueSet = NormalValueSetFactory.Create(trendNormalValSet);
									// tnew is the exam's patient object; it is not copied here.
									var tnew = oneExam.Patient;
									// The origin is overwritten with the current patient's origin
									// before predicted values are built.
									tnew.EthnicOrigin = trendEthnicity;

									// The predicted list is built for the exam's patient with the
									// replaced origin.
									var normalValue = normalValueSet.CreateList(tnew);
									lastNVL = new LastNormalValueList();
									lastNVL.patient = tnew;
									lastNVL.normalvaluelist = normalValue;

									// Stored back so the next exam with the same measurements can
									// reuse it.
									System.Windows.Application.Current.Properties[ApplicationProperty.NormalValueList] = lastNVL;
								}

								// Recomputed for each result: only a CriteriaMet result counts as
								// passed.
								var passed = true;
								// The result index is used as the stage number, one step per
								// result.
								var stage = 0;
								// Each result either plots its stage or is filtered out, then the
								// stage number advances.
								foreach (var r in reproducibilityResults)
								{
									// Relaxed met results are not CriteriaMet, so they count as
									// not passed.
									if (r.ResultType != ReproducibilityCriteriaResultType.CriteriaMet)
									{
										passed = false;
									}
									else
									{
										passed = true;
									}

									// With criteria-met-only on, failed results are skipped but
									// the stage number still advances.
									if (!passed && showCriteriaMetOnly)
									{
										// Dont show
									}
									else
									{
										// The stage option keeps all stages, only stage 0, or only
										// stages above 0.
										if (stageOption == TrendStageOptionEnum.AllStages || (stageOption == TrendStageOptionEnum.BaseOnly && stage == 0) || (stageOption == TrendStageOptionEnum.PostOnly && stage > 0))
										{
											// Counted before the best test is looked up, so a
											// stage with no best test still counts.
											totalResults++;
											// A new calculator is made for each result, using the
											// forced best criteria from settings.
											var calculator = new ForcedBestTestCalculator(oneExam, settings.SpirometrySettings.ForcedBestCriteria);
											// The placeholder instance is replaced by the
											// calculator's result or by null.
											Test bestForcedTest = new SpirometryTest();
											// Any exception while finding the best test turns it
											// into null, which skips the stage.
											try
											{
												// A stage with no forced best gives null.
												bestForcedTest = (SpirometryTest)calculator.GetBestTest(stage, TestType.ForcedSpirometry);
											}
											catch
											{
												// The stage is skipped instead of aborting the whole
												// trend.
												bestForcedTest = null;
											}
											// Every shown parameter of one best test plots at the
											// same x time.
											if (bestForcedTest != null)
											{
												// tempT is the same object viewed as a forced test
												// and is used for every measurement read below.
												var tempT = bestForcedTest as SpirometryForcedTest;
												// An individual-best test is a composite, so it is
												// moved to the latest time among the tests of its
												// stage.
												if (bestForcedTest.IsBest == BestCriteria.IndividualBest)
												{
													// The stage's tests are taken from the exam, which
													// at this point holds only the included tests.
													var testsInStage = oneExam.Tests.Where(t => t.Stage == stage).ToList();
													// Starts 150 years back so any real test time
													// replaces it.
													var latestDateTime = DateTime.Now.AddYears(-150);
													// Each test in the stage is cast to a forced test
													// while the latest time is found.
													foreach (SpirometryForcedTest test in testsInStage)
													{
														if (test.DateTime.CompareTo(latestDateTime) > 0)
														{
															latestDateTime = test.DateTime;
														}
													}
													// The test object itself is changed, so its new time
													// sticks with it after printing.
													tempT.DateTime = latestDateTime;
												}
												// Each shown parameter's measurement goes to its own
												// waveform with the cached predicted list.
												if (showFVC)
												{
													PlotValue(settings, trendGraphforPrint, graphBufferFVC, tempT, (float)tempT.GetMeasurement(SpirometryParameter.Fvc).Value,
														SpirometryParameter.Fvc, option, lastNVL.normalvaluelist);
												}

												if (showFEV1)
												{
													PlotValue(settings, trendGraphforPrint, graphBufferFEV1, tempT, (float)tempT.GetMeasurement(SpirometryParameter.Fev1).Value,
														SpirometryParameter.Fev1, option, lastNVL.normalvaluelist);
												}

												if (showRatio && (option != TrendOptionEnum.PredictedPercentage))
												{
													PlotValue(settings, trendGraphforPrint, graphBufferR, tempT, (float)tempT.GetMeasurement(SpirometryParameter.Fev1Fvc).Value,
														SpirometryParameter.Fev1Fvc, option, lastNVL.normalvaluelist);
												}
												if (showPEF)
												{
													PlotValue(settings, trendGraphforPrint, graphBufferPEF, tempT, (float)tempT.GetMeasurement(SpirometryParameter.Pef).Value,
														SpirometryParameter.Pef, option, lastNVL.normalvaluelist);
												}
											}
										}
									}
									stage++;
								}
							}

							// The warning is cleared when at least one result passed the filters,
							// even if none plotted a point.
							if (totalResults == 0)
							{
								// The message text comes from the shared resource provider.
								trendGraphforPrint.WarningMessage = rp.GetString("InsufficientExamsForTrend");
							}
							else
							{
								trendGraphforPrint.WarningMessage = "";
							}
						}
						// Any X plotting, i.e. just dates, is done in binding 

						switch (option)
						{
							// Absolute values: y runs from the widened minY to maxY with unit
							// ticks. The flow unit chooses the axis title variant.
							case TrendOptionEnum.AbsoluteValues:
								((GraphBase)trendGraphforPrint).SetYRange(minY, maxY);
								// Ticks every 1 unit.
								trendGraphforPrint.SetYTicks(1);
								String flowStr;
								// Lps uses one axis title; every other flow unit uses the
								// per-minute title.
								if (settings.DisplaySettings.FlowUnits == FlowUnit.Lps)
								{
									flowStr = resourceProvider.GetString("TrendAxisXLabel");
								}
								else
								{
									flowStr = resourceProvider.GetString("TrendAxisXLabel_LPM");
								}
								
								((GraphControl)trendGraphforPrint).TitleY = flowStr;
								((GraphControl)trendGraphforPrint).TitleX = resourceProvider.GetString("TrendAxisYLabel");
								break;
							// Percent predicted: the top gets 10 extra units of headroom and ticks
							// are every 10. Example: maxY 95 gives a range up to 105.
							case TrendOptionEnum.PredictedPercentage:
								((GraphBase)trendGraphforPrint).SetYRange(minY, maxY + 10);
								// Ticks every 10 units.
								trendGraphforPrint.SetYTicks(10);
								((GraphControl)trendGraphforPrint).TitleY = resourceProvider.GetString("PercentagePredicted");
								((GraphControl)trendGraphforPrint).TitleX = resourceProvider.GetString("TrendAxisYLabel");
								break;
							// Z-scores: CheckY keeps the range symmetric around 0, at least -2 to
							// 2.
							case TrendOptionEnum.PredictedZScore:
								((GraphBase)trendGraphforPrint).SetYRange(minY, maxY);
								trendGraphforPrint.SetYTicks(1);
								((GraphControl)trendGraphforPrint).TitleY = resourceProvider.GetString("zScore");
								((GraphControl)trendGraphforPrint).TitleX = resourceProvider.GetString("TrendAxisYLabel");
								break;
						}
						// Scale and redraw come after the range and titles are set.
						trendGraphforPrint.SetTrendScale();
						trendGraphforPrint.Invalidate();
					}
					catch (IndexOutOfRangeException)
					{
					}
					catch (ArgumentException)
					{
					}
				}
				// Also runs when the setup above was abandoned by a caught exception.
				trendGraphforPrint.Invalidate();
			}

		}


		/// <summary>
		/// Converts one measured value into a y value for the selected trend mode and adds a point
		/// at the test's time. The shared y range is widened through CheckY. Values of 0 or below
		/// are skipped entirely.
		/// </summary>
		private void PlotValue(SpiroConnectSettings settings, TrendGraphControl trendGraph, TrendGraphControl.TrendWaveform waveform, SpirometryTest test, float value, SpirometryParameter indice, TrendOptionEnum trendOption, NormalValueList predictedSet)
		{
			// Non-positive values add no point and leave the y range unchanged.
			if (value > 0)
			{ //normal values should never be 0!
				// Stays 0 when a predicted value is missing or, in percent mode, zero.
				float yValue = 0;
				switch (trendOption)
				{
					// Absolute mode scales the ratio and converts PEF in non-Lps units; other
					// parameters are plotted as measured.
					case TrendOptionEnum.AbsoluteValues:
						// Example: a ratio of 75 plots at 7.5.
						if (indice == SpirometryParameter.Fev1Fvc)
						{
							yValue = value / 10;
						}
						else if (indice == SpirometryParameter.Pef)
						{
							// Lps PEF plots as measured.
							if (settings.DisplaySettings.FlowUnits == FlowUnit.Lps)
							{
								yValue = value;
							}
							else
							{
								// Example: a PEF of 300 plots at 180.
								yValue = value * 0.6f;
							}
						}
						else
						{
							yValue = value;
						}
						break;
					// Percent of predicted. Example: 3.2 against a predicted 4.0 gives 80.
					case TrendOptionEnum.PredictedPercentage:
						if (predictedSet != null)
						{
							var normVal = predictedSet.GetNormalValue(indice);
							// A zero predicted value is skipped to avoid dividing by zero, leaving
							// the point at 0.
							if (normVal != null && normVal.Value != 0)
							{
								yValue = (float)((value / normVal.Value) * 100);
							}
						}
						break;
					// Z-score against the predicted entry, using the formula named by its FORM.
					case TrendOptionEnum.PredictedZScore:
						if (predictedSet != null)
						{
							var normVal = predictedSet.GetNormalValue(indice);
							if (normVal != null)
							{
								// A missing predicted entry leaves the point at 0.
								yValue = (float)CalculateZScore(value, normVal);
							}
						}
						break;
				}
				// x is the test time in minutes as counted by the graph; the test is kept with the
				// point.
				waveform.Points.Add(new TrendGraphControl.TrendWaveform.TrendPoint(trendGraph.Minutes(test.DateTime), yValue, test));
				// Every added point, including zeros from missing predicted values, can widen the
				// y range.
				CheckY(yValue, trendOption);
			}
		}

		/// <summary>
		/// Computes a z-score from a measured value and a predicted entry according to the entry's
		/// FORM. An unknown FORM returns 0.
		/// </summary>
		private double CalculateZScore(float value, NormalValue normVal)
		{
			var zscore = 0.0;
			// The FORM string chooses the formula.
			switch (normVal.FORM)
			{
				case "LIN":// linear
					// Example: (3.2 - 4.0) / 0.5 = -1.6.
					zscore = (value - normVal.Value) / normVal.SD;
					break;
				case "SQRT":// square root
					// The difference of square roots is divided by SD.
					zscore = (Math.Sqrt(value) - Math.Sqrt(normVal.Value)) / normVal.SD;
					break;
				case "LN":// log(e)
					// The difference of natural logs is divided by SD.
					zscore = (Math.Log(value) - Math.Log(normVal.Value)) / normVal.SD;
					break;
				case "GLI":// LMS
					// This is the LMS form ((X/M)^L - 1) / (L·S). For the ratio, L and S are
					// divided by 100, while dividing both value and M by 100 leaves X/M unchanged.
					if (normVal.Parameter == SpirometryParameter.Fev1Fvc)
					{
						zscore = (Math.Pow(value / 100 / (normVal.M / 100), normVal.L / 100) - 1) / ((normVal.L / 100) * (normVal.S / 100));
					}
					else
					{
						// Example: X = 3.0, M = 4.0, L = 1 and S = 0.125 give (0.75 - 1) / 0.125 =
						// -2.
						zscore = (Math.Pow(value / normVal.M, normVal.L) - 1) / (normVal.L * normVal.S);
					}
					break;
				default:
					// nothing to do
					break;
			}
			// Returns 0 when FORM matched no case.
			return zscore;
		}

		/// <summary>
		/// The y range shared by PlotValue and the axis setup. It is reset to 0 to 1 before each
		/// rebuild of the trend data.
		/// </summary>
		private float maxY;
		private float minY;

		/// <summary>
		/// Widens minY and maxY to whole numbers around each plotted value. In z-score mode the
		/// range is made symmetric around 0 and at least -2 to 2.
		/// </summary>
		private void CheckY(float value, TrendOptionEnum trendOption)
		{
			// Rounding up keeps the top on a whole tick. Example: 4.3 raises maxY to 5.
			if (value >= maxY)
			{
				maxY = (float)Math.Ceiling(value);
			}
			// Rounding down does the same for the bottom. Example: -2.7 lowers minY to -3.
			if (value <= minY)
			{
				minY = (float)Math.Floor(value);
			}

			// The side with the larger magnitude sets both ends. Example: maxY 2 and minY -3 give
			// -3 to 3.
			if (trendOption == TrendOptionEnum.PredictedZScore)
			{
				if (Math.Abs(maxY) > Math.Abs(minY))
				{
					minY = -maxY;
				}
				else
				{
					maxY = -minY;
				}
				// A range narrower than ±2 is widened to -2 to 2.
				if (maxY < 2)
				{
					maxY = 2;
					minY = -2;
				}
			}
		}
	}
}
