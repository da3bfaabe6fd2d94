/*
 * Exports spirometry results to a GDT practice-software link. FetchPatient reads a patient from a
 * GDT request file and then deletes that file. For each examination, PostResults writes a merged
 * PDF report, a flow-volume JPEG for each stage it draws, and a GDT results file. Before the PDF
 * is built, CreatePdf calls CreateTrendGraph, which reloads the patient's stored examinations from
 * the SQLite database and plots them through PlotValue. PlotValue converts values to percent
 * predicted or z-scores and widens the shared minY and maxY fields through CheckY. Derived classes
 * decide every output path and may override the image step, the availability check and the
 * reported name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Files;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.LungAge;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.Business.Spirometry.Reproducibility;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Business.Spirometry.Trend;
using LorveTor.Wpf;
using LorveTor.Wpf.Threading;
using LorveTor.WindowsForms.Graphs;
using SpiroConnect;
using SpiroConnect.Common.SoftwareLink;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.DataServices;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnect.Results;
using SpiroConnectPcSoftware.Printing;
using SpiroConnectPcSoftware.ViewModels;
using SpiroConnectPcSoftware.ViewModels.Tests;
using SpiroConnectPcSoftware.ViewModels.Trend;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    /// <summary>
    /// Shared GDT export flow. Derived classes supply the three output paths and can change
    /// GdtReceiverName and maxStageToExport, both of which are handed to the GDT results writer.
    /// </summary>
    public abstract class GdtSoftwareLinkBase : ISoftwareLink
    {

        /// <summary>
        /// Path of the incoming GDT request. CheckAvailability requires it to exist, and
        /// FetchPatient deletes it after reading.
        /// </summary>
        public  string PatientFilePath { get; set; }

        private string resultsOutputFolderPath;

        public string ResultsOutputFolderPath
        {
            get
            {
                return resultsOutputFolderPath;
            }
            set
            {
                resultsOutputFolderPath = value;
                // Empty or null falls back to the working directory. The trailing directory
                // separator is always added.
                if (string.IsNullOrEmpty(resultsOutputFolderPath))
                {
                    resultsOutputFolderPath = Environment.CurrentDirectory;
                }
                // The separator is appended only when missing, so a value of Results is stored as
                // Results followed by the separator, and a second assignment of that result leaves
                // it unchanged.
                if (!resultsOutputFolderPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    resultsOutputFolderPath += Path.DirectorySeparatorChar;
                }
            }
        }

        /// <summary>
        /// Identifier returned by Name unless a derived class overrides Name.
        /// </summary>
        public const string LinkId = "GDT";

        /// <summary>
        /// Receiver name written by GdtResultsWriter; it stays Generic unless a derived class
        /// assigns another value.
        /// </summary>
        protected string GdtReceiverName = "Generic";

        /// <summary>
        /// Stage limit passed to GdtResultsWriter.Write for every exported examination.
        /// </summary>
        protected ushort maxStageToExport = 2;

        /// <summary>
        /// Copied from the patient at the start of PostResults so that CreateTrendGraph, reached
        /// through CreatePdf, can rebuild predicted values for each stored examination.
        /// </summary>
        private NormalValueSetType trendNormalValSet;
        private EthnicOrigin trendEthnicity;
        /// <summary>
        /// Examinations reloaded from the database for the trend graph. Entries left without usable
        /// forced tests are removed before plotting.
        /// </summary>
        private ICollection<IExamination> Exams;
        /// <summary>
        /// Y bounds of the trend graph. CreateTrendGraph resets them to 0 and 1 for a new graph,
        /// and CheckY widens them as each point is added.
        /// </summary>
        private float maxY;
        private float minY;

        public virtual bool IsLimitedToSingleExamExport
        {
            get
            {
                return false;
            }
        }

        public virtual bool FetchMissingEthnicityFieldsForExistingPatients
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Only stores the request path. The results folder is set separately through
        /// ResultsOutputFolderPath.
        /// </summary>
        public GdtSoftwareLinkBase(string patientFilePath)
        {
            PatientFilePath = patientFilePath;
        }

        /// <summary>
        /// Reads one patient and closes both the reader and the stream before deleting the file. A
        /// missing file makes the FileStream constructor throw before anything is deleted. A failed
        /// delete is ignored, so the request file may remain after a successful read.
        /// </summary>
        public IPatient FetchPatient()
        {
            IPatient patient = null;

            using (FileStream gdtPatientFile = new FileStream(PatientFilePath, FileMode.Open, FileAccess.Read))
            {
                using (GdtPatientReader pReader = new GdtPatientReader(gdtPatientFile))
                {
                    patient = pReader.ReadPatient();
                }
            }

            // Deletion waits until the using blocks have closed the handle. The stream was opened
            // without delete sharing, so deleting while it is open would fail.
            try { File.Delete(PatientFilePath); } catch (Exception) { }

            return patient;
        }

        /// <summary>
        /// PostResults calls the GDT and PDF path methods once per examination.
        /// CreateFlowVolumeImage calls the image path once for each stage it renders.
        /// </summary>
        protected abstract string GetGdtOutputFilePath(IPatient patient, IExamination examination);

        protected abstract string GetPdfOutputFilePath(IPatient patient, IExamination examination);

        protected abstract string GetFlowVolumeJpgPath(IPatient patient, IExamination examination, int stage);

        /// <summary>
        /// Marks best tests for one stage, using the relaxed calculator with the VC criterion and
        /// the forced calculator with the given criteria. PostResults always passes addIndBest as
        /// true. The flag is cleared when the stage already contains a test marked IndividualBest,
        /// so the forced best test is appended to exam.Tests only when no such test exists yet.
        /// </summary>
        private void CalculateBestTestsForStage(ushort stage, bool addIndBest, Examination exam, ForcedBestCriteria bestSetting)
        {
            if (addIndBest)
            {
                foreach (SpirometryTest t in exam.Tests)
                {
                    if (t.Stage == stage && t.IsBest == BestCriteria.IndividualBest)
                    {
                        addIndBest = false;
                    }
                }
            }

            ForcedBestTestCalculator forcedBest = new ForcedBestTestCalculator(exam, bestSetting);
            RelaxedBestTestCalculator relaxedBest = new RelaxedBestTestCalculator(exam, RelaxedBestCriteria.Vc);

            relaxedBest.SetBestTestForStage(stage, false);
            ITest tBest = forcedBest.SetBestTestForStage(stage, false);

            if (tBest != null)
            {
                if (addIndBest)
                {
                    exam.Tests.Add(tBest);
                }
            }
        }

        /// <summary>
        /// Handles each examination in turn, in this order: best tests, PDF, flow-volume images,
        /// then the GDT file. The GDT summary receives the PDF path only when CreatePdf returned
        /// true; otherwise it receives an empty string. Exceptions from the image or GDT steps are
        /// not caught here, so they stop the remaining examinations.
        /// </summary>
        public void PostResults(IPatient patient, IList<IExamination> exams, INormalValueSet normalValueSet, IParameterFormatter parameterFormatter, SpiroConnectSettings settings, IResourceProvider resourceProvider)
        {
            trendNormalValSet = patient.NormalValueSet;
            trendEthnicity = patient.EthnicOrigin;
            LungAgeCalculator lungAgeCalc = new LungAgeCalculator(normalValueSet);

            // One compiler is shared by every examination and by all four result writers built in
            // the loop.
            DisplayMeasurementCompiler measurementCompiler = new DisplayMeasurementCompiler(null, settings.SpirometrySettings.AlwaysDisplayFevx, resourceProvider, parameterFormatter, lungAgeCalc, normalValueSet, settings.SpirometrySettings);

            // The foreach casts each element to Examination and throws InvalidCastException for
            // any other implementation of IExamination.
            foreach (Examination exam in exams)
            {
                // With IndividualBest, the stored selections are kept. Otherwise the best tests
                // for stages 0 and 1 are recomputed before the PDF, images and GDT text read them.
                if (settings.SpirometrySettings.ForcedBestCriteria != ForcedBestCriteria.IndividualBest)
                {
                    CalculateBestTestsForStage(0, true, exam, settings.SpirometrySettings.ForcedBestCriteria);
                    CalculateBestTestsForStage(1, true, exam, settings.SpirometrySettings.ForcedBestCriteria);

                }

                string pdfOutputFilePath = GetPdfOutputFilePath(patient, exam);
                // The PDF is created before the GDT text so that its success decides whether the
                // summary references the file.
                bool pdfCreated = CreatePdf(pdfOutputFilePath, patient, exam, settings, resourceProvider);

                

                CreateFlowVolumeImage(patient, exam, 0, normalValueSet, resourceProvider, settings);
                // Stage 0 is always rendered. Stage 1 is rendered only when some test carries that
                // stage, so a baseline-only examination produces a single image.
                if (exam.Tests.Any(o => o.Stage == 1))
                {
                    CreateFlowVolumeImage(patient, exam, 1, normalValueSet, resourceProvider, settings);
                }

                

                String gdtOutputFilePath = GetGdtOutputFilePath(patient, exam);

                // Predicted values are built from the examination's own patient, while the
                // interpretation scheme and the reproducibility limits below also take the patient
                // argument.
                NormalValueList predictedValues = normalValueSet.CreateList(exam.Patient);

                IInterpretationScheme interpretationScheme = new InterpretationSchemeFactory(exam, settings.SpirometrySettings.InterpretationSchemeType, patient, predictedValues).Create();

                // Every writer appends to this one list, so the order in which GdtResultsWriter
                // calls them fixes the order of lines in the file.
                List<GdtLine> gdtLines = new List<GdtLine>();

                GdtPatientWriter patientWriter = new GdtPatientWriter(gdtLines);
                GdtBestForcedResultsWriter bestForcedResultsWriter = new GdtBestForcedResultsWriter(gdtLines, measurementCompiler, settings.SpirometrySettings);
                AtsQualityStringProvider atsQualityStringProvider = new AtsQualityStringProvider(new AtsQualityCheckDisplayPriority(false), resourceProvider, exam.isAts2019);
                GdtForcedTestsSummaryWriter forcedTestsSummaryWriter = new GdtForcedTestsSummaryWriter(gdtLines, measurementCompiler, atsQualityStringProvider, resourceProvider, settings.SpirometrySettings);
                GdtBestRelaxedResultsWriter bestRelaxedResultsWriter = new GdtBestRelaxedResultsWriter(gdtLines, measurementCompiler, settings.SpirometrySettings);
                GdtRelaxedTestsSummaryWriter relaxedTestsSummaryWriter = new GdtRelaxedTestsSummaryWriter(gdtLines, measurementCompiler, resourceProvider);

                string unitsLabel;

                // Any flow unit other than Lpm gets the L/s label.
                if (settings.DisplaySettings.FlowUnits == FlowUnit.Lpm)
                {
                    unitsLabel = resourceProvider.GetString("UnitsShortFormLpm");
                }
                else
                {
                    unitsLabel = resourceProvider.GetString("UnitsShortFormLps");
                }
                ReproducibilityCriteria criteria = new ReproducibilityCriteriaFactory().Create(settings.SpirometrySettings.AcceptanceCriteria, settings.SpirometrySettings.CustomAcceptanceCriteriaSettings, patient.Age, settings.DisplaySettings.FlowUnits, unitsLabel, resourceProvider);
                GdtExaminationSummaryWriter examinationSummaryWriter = new GdtExaminationSummaryWriter(gdtLines, predictedValues, interpretationScheme, criteria, pdfCreated ? pdfOutputFilePath : "", resourceProvider);
                GdtExaminationWriter examinationWriter = new GdtExaminationWriter(
                    gdtLines, examinationSummaryWriter, forcedTestsSummaryWriter, bestForcedResultsWriter, relaxedTestsSummaryWriter, bestRelaxedResultsWriter
                );

                // The version string is taken from the assembly containing
                // AppModuleManagerViewModel, not from the runtime type of this link.
                AssemblyProperties asmbliProperties = new AssemblyProperties(Assembly.GetAssembly(typeof(AppModuleManagerViewModel)));
                GdtResultsWriter gdtResultsWriter = new GdtResultsWriter(gdtLines, patientWriter, examinationWriter, asmbliProperties.LorvetorVersionString, this.GdtReceiverName);

                gdtResultsWriter.Write(patient, exam, maxStageToExport);

                // FileMode.Create replaces an earlier file at the same path. The file is opened
                // only after all lines are collected, so an exception inside the writers leaves no
                // new file behind.
                using (FileStream outputFile = new FileStream(gdtOutputFilePath, FileMode.Create, FileAccess.Write))
                {
                    using (GdtLineCollectionStreamWriter gdtms = new GdtLineCollectionStreamWriter(outputFile))
                    {
                        gdtms.Write(gdtLines);
                    }

                }
            }
        }

        /// <summary>
        /// Renders the forced flow-volume loops for one stage into a 250 by 500 pixel JPEG. Stage 0
        /// draws every non-excluded stage 0 test in the not-best colour and then its best test in
        /// the base colour. Stage 1 draws the stage 1 tests, then the stage 0 best in the base
        /// colour and the stage 1 best in the post colour, so the best curves are added last. Any
        /// other stage number draws no tests but still saves an image. An examination that is not a
        /// SpirometryExamination produces no file.
        /// </summary>
        protected virtual void CreateFlowVolumeImage(IPatient patient, IExamination examination, int stage, INormalValueSet normalValueSet, IResourceProvider resourceProvider, SpiroConnectSettings settings)
        {
            NormalValueList predictedValues = normalValueSet.CreateList(examination.Patient);

            SpirometryExamination spirometryExamination = examination as SpirometryExamination;

            if (spirometryExamination != null)
            {
                FlowVolumeGraphControl flowVolumeControl = new FlowVolumeGraphControl
                {
                    TitleY = resourceProvider.GetString("FlowAxisLabel"),
                    TitleX = resourceProvider.GetString("VolumeAxisLabel"),
                    graphTitle = resourceProvider.GetString("FlowVolumeGraphLabel"),
                    PredictedDisplayType = settings.SpirometrySettings.NormalValueGraphDisplay,
                    PredictedValues = predictedValues
                };

                
                // Axis scales come from the patient, the whole examination and the normal value
                // set, not only from the tests drawn for this stage.
                GraphAutoScaler.SetFlowVolumePrintGraphScales(flowVolumeControl, patient, spirometryExamination, normalValueSet);

                ForcedBestTestCalculator bestTestCalculator = new ForcedBestTestCalculator(spirometryExamination, settings.SpirometrySettings.ForcedBestCriteria);
                if (stage == 0)
                {
                    foreach (ITest test in spirometryExamination.GetTests(TestType.ForcedSpirometry))
                    {
                        if (!test.Excluded && test.Stage == 0)
                        {
                            flowVolumeControl.AddTest(test as SpirometryForcedTest, TestStageColors.NotBestColor);
                        }
                    }

                    SpirometryForcedTest selTest = bestTestCalculator.GetBestTest(stage, TestType.ForcedSpirometry) as SpirometryForcedTest;
                    // With IndividualBest, the individual-best lookup replaces the GetBestTest
                    // result for the same stage.
                    if (settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.IndividualBest)
                    {
                        selTest = bestTestCalculator.GetIndBestTest(0, TestType.ForcedSpirometry) as SpirometryForcedTest;
                    }
                    if (selTest != null)
                    {
                        flowVolumeControl.AddTest(selTest, TestStageColors.BaseColor);
                    }
                }
                else if (stage == 1)
                {
                    foreach (ITest test in spirometryExamination.GetTests(TestType.ForcedSpirometry))
                    {
                        if (!test.Excluded && test.Stage == 1)
                        {
                            flowVolumeControl.AddTest(test as SpirometryForcedTest, TestStageColors.NotBestColor);
                        }
                    }

                    // The stage 1 image overlays the baseline best test, so both stage 0 and stage
                    // 1 selections are looked up here.
                    SpirometryForcedTest selTestBase = bestTestCalculator.GetBestTest(0, TestType.ForcedSpirometry) as SpirometryForcedTest;
                    if (settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.IndividualBest)
                    {
                        selTestBase = bestTestCalculator.GetIndBestTest(0, TestType.ForcedSpirometry) as SpirometryForcedTest;
                    }

                    SpirometryForcedTest selTest = bestTestCalculator.GetBestTest(1, TestType.ForcedSpirometry) as SpirometryForcedTest;
                    if (settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.IndividualBest)
                    {
                        selTest = bestTestCalculator.GetIndBestTest(1, TestType.ForcedSpirometry) as SpirometryForcedTest;
                    }

                    if (selTestBase != null)
                    {
                        flowVolumeControl.AddTest(selTestBase, TestStageColors.BaseColor);
                    }
                    if (selTest != null)
                    {
                        flowVolumeControl.AddTest(selTest, TestStageColors.Post1Color);
                    }
                }
                // Height is twice the width, so the branch below takes the Width < Height path and
                // sizes both axes against the 250-pixel side.
                flowVolumeControl.Height = 500;
                flowVolumeControl.Width = 250;

                Bitmap fvBitmap = new Bitmap(flowVolumeControl.Width, flowVolumeControl.Height);
                Rectangle rect = new Rectangle(0, 0, flowVolumeControl.Width, flowVolumeControl.Height);
                using (Graphics g = Graphics.FromImage(fvBitmap))
                {
                    g.FillRectangle(Brushes.White, rect);

                    // The shorter side is the second Resize argument for both axes. At 250 by 500,
                    // AxisX gets (250, 250) and AxisY gets (500, 250).
                    if (rect.Width < rect.Height)
                    {
                        flowVolumeControl.AxisX.Resize(rect.Width, rect.Width);
                        flowVolumeControl.AxisY.Resize(rect.Height, rect.Width);
                    }
                    else
                    {
                        flowVolumeControl.AxisX.Resize(rect.Width, rect.Height);
                        flowVolumeControl.AxisY.Resize(rect.Height, rect.Height);
                    }

                    Matrix oldMatrix = g.Transform;
                    // Maps logical coordinates from 0 to Axis.MaximumDimension onto the bitmap and
                    // flips Y so that logical 0 is the bottom edge. With MaximumDimension D, the
                    // point (D, D) lands at pixel (250, 0), the top right, and (0, 0) lands at (0,
                    // 500).
                    Matrix m2 = new Matrix(rect.Width / (float)Axis.MaximumDimension, 0, 0, -rect.Height / (float)Axis.MaximumDimension, rect.Left, rect.Bottom);
                    g.Transform = m2;

                    // These widths are in the transformed logical units, so their drawn thickness
                    // depends on Axis.MaximumDimension and the bitmap size.
                    flowVolumeControl.GridlinePenWidth = 25;
                    flowVolumeControl.PenWidth = 3;
                    flowVolumeControl.GridlinePenWidth = 25;
                    foreach (var item in flowVolumeControl.Waveforms)
                    {
                        item.Thickness = 30;
                    }
                    flowVolumeControl.DrawGraph(g);
                    g.Transform = oldMatrix;
                }

                // Saves as JPEG to the path the derived class returns for this stage.
                fvBitmap.Save(GetFlowVolumeJpgPath(patient, examination, stage), System.Drawing.Imaging.ImageFormat.Jpeg);
            }
        }
        private TrendGraphControl CreateTrendGraph(TrendGraphControl trendGraph, SpiroConnectSettings settings, IResourceProvider resourceProvider, uint patientID, DateTime thisExamTime)
        {
            // Reuses the trend graph already built by the on-screen trend view, stored in
            // ApplicationProperty.TrendViewModel. The cast fails if that slot holds another type.
            // When the graph exists, it is only switched to print mode, its X range is stretched
            // to this exam, and it is returned without rebuilding from the database.
            trendGraph = ((TrendViewModel)System.Windows.Application.Current.Properties[ApplicationProperty.TrendViewModel]).TrendGraph;

            // A new control is created and filled from the database only when no graph exists. In
            // both branches, the trendGraph argument passed by CreatePdf is replaced.
            if (trendGraph == null)
            {
                trendGraph = new TrendGraphControl(settings, resourceProvider);
            }
            else
            {
                if (settings.SpirometrySettings.TrendSettings.DisplayOption == TrendOptionEnum.PredictedZScore)
                {
                    trendGraph.zScoreSelected = true;
                }
                trendGraph.WeArePrinting = true;
                // firstPrintDate comes from the reused control, so the printed range runs from
                // that date to this examination's time.
                trendGraph.SetXRange(trendGraph.firstPrintDate, thisExamTime);
                return trendGraph;
            }

            IExamination[] Examinations = null;

            // Black placeholder waveforms. Each is replaced by a coloured, labelled waveform only
            // when its parameter is shown, and PlotValue is called only for shown parameters.
            TrendGraphControl.TrendWaveform FVCWaveform = new TrendGraphControl.TrendWaveform(Color.Black, TrendGraphControl.TrendWaveform.NodeStyleEnum.Triangle, "");
            TrendGraphControl.TrendWaveform PEFWaveform = new TrendGraphControl.TrendWaveform(Color.Black, TrendGraphControl.TrendWaveform.NodeStyleEnum.Triangle, "");
            TrendGraphControl.TrendWaveform FEV1Waveform = new TrendGraphControl.TrendWaveform(Color.Black, TrendGraphControl.TrendWaveform.NodeStyleEnum.Triangle, "");
            TrendGraphControl.TrendWaveform FEV1FVCWaveform = new TrendGraphControl.TrendWaveform(Color.Black, TrendGraphControl.TrendWaveform.NodeStyleEnum.Triangle, "");

            // The bounds start at this examination's time and at 150 years ago. The first valid
            // test can therefore move firstTestDate earlier and lastTestDate later.
            DateTime firstTestDate = thisExamTime;
            DateTime lastTestDate = DateTime.Now.AddYears(-150);

            DateTimeFormatter dateFormatter = new DateTimeFormatter(settings.DisplaySettings.DateFormat, settings.DisplaySettings.DateSeparator);
            // Reads from the database path last used by the application, not from the examinations
            // passed to PostResults.
            SqLiteDatabaseFactory databaseFactory = new SqLiteDatabaseFactory(settings.GeneralSettings.LastDatabasePath, resourceProvider);
            ExamService examinationService = new ExamService(databaseFactory.CreateExaminationRepository(), databaseFactory.CreateForcedTestRepository(), null, new List<IExamination>());

            TrendOptionEnum trendOption = settings.SpirometrySettings.TrendSettings.DisplayOption;
            bool showFEV1 = settings.SpirometrySettings.TrendSettings.ShowFEV1;
            bool showFVC = settings.SpirometrySettings.TrendSettings.ShowFVC;
            bool showPEF = settings.SpirometrySettings.TrendSettings.ShowPEF;
            bool showRatio = settings.SpirometrySettings.TrendSettings.ShowRATIO;
            bool showPassedOnly = settings.SpirometrySettings.TrendSettings.ShowCriteriaMetOnly;
            TrendStageOptionEnum trendStage = settings.SpirometrySettings.TrendSettings.StageOption;

            if (trendOption == TrendOptionEnum.PredictedZScore)
            {
                trendGraph.zScoreSelected = true;
            }

            trendGraph.WeArePrinting = true;
            trendGraph.SetInitialDisplay();

            // The explicit cast to ICollection allows emptied examinations to be removed below. It
            // throws if the repository returns a type that is not a collection.
            Exams = (ICollection<IExamination>)examinationService.ExaminationRepository.GetByPatientId(patientID);

            IList<ITest> examinationForcedTests;
            // Holds the stage of the most recently added test. A non-zero value lets a single
            // examination still produce a trend.
            int iMaxStage = 0;
            foreach (IExamination e in Exams)
            {
                // Examinations later than the one being printed are skipped, so none of their
                // tests are loaded and the trend ends at this examination.
                if (e.DateTime <= thisExamTime)
                {
                    examinationForcedTests = (IList<ITest>)examinationService.ForcedTestRepository.GetByExamId(e.Id);

                    // ATS quality is recalculated for every loaded test with the current quality
                    // settings before any test is plotted.
                    AtsQualityCalculator aqc = new AtsQualityCalculator(e.Patient, AtsQualityFlags.GoodBlow, settings.SpirometrySettings.GetQualityBitfield());

                    foreach (SpirometryForcedTest st in examinationForcedTests)
                    {
                        st.AtsQuality = (AtsQualityFlags)(int)aqc.Calculate(st);
                    }

                    // A test is kept only when both FVC and FEV1 are non-zero. An exception while
                    // reading either one drops that test instead of ending the trend.
                    for (int i = 0; i < examinationForcedTests.Count; i++)
                    {
                        bool addTest = true;
                        SpirometryForcedTest test = (SpirometryForcedTest)examinationForcedTests.ElementAt(i);
                        try
                        {
                            if (test.GetMeasurement(SpirometryParameter.Fvc).Value == 0)
                            {
                                addTest = false;
                            }
                            if (test.GetMeasurement(SpirometryParameter.Fev1).Value == 0)
                            {
                                addTest = false;
                            }
                        }
                        catch
                        {
                            addTest = false;
                        }

                        if (addTest)
                        {
                            // CompareTo(...) < 1 means earlier than or equal to. A test at exactly
                            // this examination's time therefore still sets firstTestDate.
                            if (test.DateTime.CompareTo(firstTestDate) < 1)
                            {
                                firstTestDate = test.DateTime;
                            }
                            if (lastTestDate.CompareTo(test.DateTime) < 1)
                            {
                                lastTestDate = test.DateTime;
                            }
                            e.Tests.Add(examinationForcedTests.ElementAt(i));
                            iMaxStage = examinationForcedTests.ElementAt(i).Stage;
                        }
                    }
                }
            }

            // Drops examinations left without tests. The i-- makes the loop revisit the index the
            // next element moved into. For example, if the first of three is empty, it is removed
            // at index 0, i returns to -1, and the former second examination is then checked at
            // index 0.
            for (int i = 0; i < Exams.Count; i++)
            {
                IExamination e = Exams.ElementAt(i);
                if (e.Tests.Count == 0)
                {
                    Exams.Remove(e);
                    i--;
                }
            }


            // A trend is drawn for two or more examinations, or for one examination whose last
            // added test had a post stage. Otherwise the graph is returned as SetInitialDisplay
            // left it.
            if (Exams.Count >= 2 || iMaxStage > 0)
            {
                Examinations = Exams.OrderBy(o => o.DateTime).ToArray();
                IExamination exam = null;
                IExamination lastExam = null;

                int i;
                // Both loops stop on their first pass, so exam is the earliest examination and
                // lastExam the latest. The second loop never reaches index 0, so with a single
                // examination lastExam falls back to exam below.
                for (i = 0; i < Examinations.Length; i++)
                {
                    if (exam == null)
                    {
                        exam = Examinations[i];
                        break;
                    }
                }
                if (exam != null)
                {
                    for (i = Examinations.Length - 1; i > 0; i--)
                    {
                        if (lastExam == null)
                        {
                            lastExam = Examinations[i];
                            break;
                        }
                    }
                }
                if (lastExam == null && exam != null)
                {
                    lastExam = exam;
                }
                if (lastExam != null && exam != null)
                {
                    try
                    {
                        // The X range spans the dates of the kept tests, not the examination
                        // dates.
                        trendGraph.SetXRange(firstTestDate, lastTestDate);
                        // CheckY only widens this 0 to 1 starting range. For example, an FVC of
                        // 4.3 raises maxY to 5.
                        minY = 0;
                        maxY = 1;
                        if (Examinations != null && Examinations.Length >= 1)
                        {
                            trendGraph.Waveforms.Clear();

                            if (showFVC)
                            {
                                FVCWaveform = new TrendGraphControl.TrendWaveform(Color.Green, DashStyle.Solid, TrendGraphControl.TrendWaveform.NodeStyleEnum.CircleFilled, resourceProvider.GetString("ParamFvc"));

                                trendGraph.Waveforms.Add(FVCWaveform);
                            }

                            if (showFEV1)
                            {
                                FEV1Waveform = new TrendGraphControl.TrendWaveform(Color.Purple, DashStyle.Solid, TrendGraphControl.TrendWaveform.NodeStyleEnum.RectangleFilled, resourceProvider.GetString("ParamFev1"));

                                trendGraph.Waveforms.Add(FEV1Waveform);
                            }
                            // FEV1/FVC gets neither a waveform nor points in percent-predicted
                            // mode.
                            if (showRatio && trendOption != TrendOptionEnum.PredictedPercentage)
                            {
                                FEV1FVCWaveform = new TrendGraphControl.TrendWaveform(Color.Brown, DashStyle.Solid, TrendGraphControl.TrendWaveform.NodeStyleEnum.Dash, resourceProvider.GetString("ParamFev1Fvc"));

                                trendGraph.Waveforms.Add(FEV1FVCWaveform);
                            }
                            if (showPEF)
                            {
                                PEFWaveform = new TrendGraphControl.TrendWaveform(Color.Blue, DashStyle.Solid, TrendGraphControl.TrendWaveform.NodeStyleEnum.Diamond, resourceProvider.GetString("ParamPef"));
                                trendGraph.Waveforms.Add(PEFWaveform);
                            }

                            uint totalPlots = 0;

                            string unitsLabel;
                            if (settings.DisplaySettings.FlowUnits == FlowUnit.Lpm)
                            {
                                unitsLabel = resourceProvider.GetString("UnitsShortFormLpm");
                            }
                            else
                            {
                                unitsLabel = resourceProvider.GetString("UnitsShortFormLps");
                            }

                            foreach (IExamination t in Examinations)
                            {
                                // Reproducibility is compiled per examination but uses the age of
                                // the earliest examination's patient. The loop below treats each
                                // result's position as its stage number.
                                ICollection<ReproducibilityResult> resultCollection = new ExaminationReproducibilityCriteriaCompiler(new ReproducibilityCriteriaFactory().Create(settings.SpirometrySettings.AcceptanceCriteria, settings.SpirometrySettings.CustomAcceptanceCriteriaSettings, exam.Patient.Age, settings.DisplaySettings.FlowUnits, unitsLabel, resourceProvider)).Compile((SpirometryExamination)t);

                                // The predicted-value list is cached in
                                // ApplicationProperty.NormalValueList and rebuilt only when age,
                                // gender, height, weight or factor differ from the cached
                                // patient.
                                LastNormalValueList lastnvl = (LastNormalValueList)System.Windows.Application.Current.Properties[ApplicationProperty.NormalValueList];
                                if (lastnvl != null)
                                {
                                    if (lastnvl.patient.Age != t.Patient.Age ||
                                        lastnvl.patient.Gender != t.Patient.Gender ||
                                        lastnvl.patient.Height != t.Patient.Height ||
                                        lastnvl.patient.Weight != t.Patient.Weight ||
                                        lastnvl.patient.Factor != t.Patient.Factor)
                                    {
                                        lastnvl = null;
                                    }
                                }
                                if (lastnvl == null)
                                {
                                    // Uses the normal value set and ethnicity saved in
                                    // PostResults, and writes that ethnicity onto the patient
                                    // object returned by t.Patient.
                                    INormalValueSet normalValueSet = NormalValueSetFactory.Create(trendNormalValSet);
                                    IPatient thisPatient = t.Patient;
                                    thisPatient.EthnicOrigin = trendEthnicity;
                                    NormalValueList nvl = normalValueSet.CreateList(thisPatient);
                                    lastnvl = new LastNormalValueList();
                                    lastnvl.patient = thisPatient;
                                    lastnvl.normalvaluelist = nvl;

                                    System.Windows.Application.Current.Properties[ApplicationProperty.NormalValueList] = lastnvl;
                                }

                                // A stage counts as passed when its result is CriteriaMet. A
                                // failing stage is still plotted unless only passed results are
                                // shown. The stage filter then keeps all stages, baseline only
                                // (stage 0), or post only (stages above 0).
                                bool addTest = true;
                                int stage = 0;
                                foreach (var z in resultCollection)
                                {
                                    if (z.ResultType != ReproducibilityCriteriaResultType.CriteriaMet)
                                    {
                                        addTest = false;
                                    }
                                    else
                                    {
                                        addTest = true;
                                    }
                                    if (addTest || !showPassedOnly)
                                    {
                                        if (trendStage == TrendStageOptionEnum.AllStages ||
                                            trendStage == TrendStageOptionEnum.BaseOnly && stage == 0 ||
                                            trendStage == TrendStageOptionEnum.PostOnly && stage > 0)
                                        {
                                            totalPlots++;
                                            ForcedBestTestCalculator bestTestCalc = new ForcedBestTestCalculator(t, settings.SpirometrySettings.ForcedBestCriteria);
                                            Test tbest = new SpirometryTest();
                                            // A null result and a failed cast to SpirometryTest
                                            // both leave tbest null, and the stage then adds no
                                            // point.
                                            try
                                            {
                                                tbest = (SpirometryTest)bestTestCalc.GetBestTest(stage, TestType.ForcedSpirometry);
                                            }
                                            catch
                                            {
                                                tbest = null;
                                            }
                                            if (tbest != null)
                                            {
                                                SpirometryForcedTest test = tbest as SpirometryForcedTest;
                                                // For an individual-best test, the plotted date
                                                // becomes the newest test time in that stage. This
                                                // value is written onto the test object itself,
                                                // moving its point to the end of the stage.
                                                if (tbest.IsBest == BestCriteria.IndividualBest)
                                                {
                                                    List<ITest> stageTests = t.Tests.Where(x => x.Stage == stage).ToList();
                                                    DateTime highTestDate = DateTime.Now.AddYears(-150);

                                                    foreach (SpirometryForcedTest st in stageTests)
                                                    {
                                                        if (st.DateTime.CompareTo(highTestDate) > 0)
                                                        {
                                                            highTestDate = st.DateTime;
                                                        }
                                                    }

                                                    test.DateTime = highTestDate;
                                                }
                                                if (showFVC)
                                                {
                                                    PlotValue(settings, trendGraph, FVCWaveform, test, (float)test.GetMeasurement(SpirometryParameter.Fvc).Value, SpirometryParameter.Fvc, trendOption, lastnvl.normalvaluelist);
                                                }
                                                if (showFEV1)
                                                {
                                                    PlotValue(settings, trendGraph, FEV1Waveform, test, (float)test.GetMeasurement(SpirometryParameter.Fev1).Value, SpirometryParameter.Fev1, trendOption, lastnvl.normalvaluelist);
                                                }
                                                if (showRatio && trendOption != TrendOptionEnum.PredictedPercentage)
                                                {
                                                    PlotValue(settings, trendGraph, FEV1FVCWaveform, test, (float)test.GetMeasurement(SpirometryParameter.Fev1Fvc).Value, SpirometryParameter.Fev1Fvc, trendOption, lastnvl.normalvaluelist);
                                                }
                                                if (showPEF)
                                                {
                                                    PlotValue(settings, trendGraph, PEFWaveform, test, (float)test.GetMeasurement(SpirometryParameter.Pef).Value, SpirometryParameter.Pef, trendOption, lastnvl.normalvaluelist);
                                                }
                                            }
                                        }
                                    }
                                    stage++;
                                }
                            }
                        }

                        // Y limits and titles follow the display mode. Percent predicted gets 10
                        // units of headroom and ticks every 10; the other modes tick every 1.
                        switch (trendOption)
                        {
                            case TrendOptionEnum.AbsoluteValues:
                                trendGraph.SetYRange(minY, maxY);
                                trendGraph.SetYTicks(1);
                                string label;
                                if (settings.DisplaySettings.FlowUnits == FlowUnit.Lps)
                                {
                                    label = resourceProvider.GetString("TrendAxisXLabel");
                                }
                                else
                                {
                                    label = resourceProvider.GetString("TrendAxisXLabel_LPM");
                                }

                                trendGraph.TitleY = label;
                                trendGraph.TitleX = resourceProvider.GetString("TrendAxisYLabel");
                                break;

                            case TrendOptionEnum.PredictedPercentage:
                                trendGraph.SetYRange(minY, maxY + 10);
                                trendGraph.SetYTicks(10);
                                trendGraph.TitleY = resourceProvider.GetString("PercentagePredicted");
                                trendGraph.TitleX = resourceProvider.GetString("TrendAxisYLabel");
                                break;

                            case TrendOptionEnum.PredictedZScore:
                                trendGraph.SetYRange(minY, maxY);
                                trendGraph.SetYTicks(1);
                                trendGraph.TitleY = resourceProvider.GetString("zScore");
                                trendGraph.TitleX = resourceProvider.GetString("TrendAxisYLabel");
                                break;
                        }

                        // WarningMessage is cleared only when the whole block completes. An
                        // IndexOutOfRangeException or ArgumentException skips the remaining steps
                        // and leaves the graph as it stood.
                        trendGraph.SetTrendScale();
                        trendGraph.Invalidate();

                        trendGraph.WarningMessage = null;
                    }
                    catch (IndexOutOfRangeException) { }
                    catch (ArgumentException) { }
                }
                trendGraph.Invalidate();
            }
            return trendGraph;
        }

        /// <summary>
        /// Adds one point only when the value is positive; zero or negative input adds nothing and
        /// leaves the Y range unchanged. In absolute mode, FEV1/FVC is divided by 10 (75 becomes
        /// 7.5), and PEF in L/min is multiplied by 0.6 (500 becomes 300). Percent predicted divides
        /// by the predicted value, so 3.2 against 4.0 gives 80. A missing or zero predicted value
        /// still adds a point at y 0.
        /// </summary>
        private void PlotValue(SpiroConnectSettings settings, TrendGraphControl trendGraph, TrendGraphControl.TrendWaveform waveform, SpirometryTest test, float value, SpirometryParameter indice, TrendOptionEnum trendOption, NormalValueList predictedSet)
        {
            if (value > 0)
            {
                float y = 0;
                switch (trendOption)
                {
                    case TrendOptionEnum.AbsoluteValues:
                        if (indice == SpirometryParameter.Fev1Fvc)
                        {
                            y = value / 10;
                        }
                        else if (indice == SpirometryParameter.Pef)
                        {
                            if (settings.DisplaySettings.FlowUnits == FlowUnit.Lps)
                            {
                                y = value;
                            }
                            else
                            {
                                y = value * 0.6f;
                            }
                        }
                        else
                        {
                            y = value;
                        }
                        break;
                    case TrendOptionEnum.PredictedPercentage:
                        if (predictedSet != null)
                        {
                            NormalValue normVal = predictedSet.GetNormalValue(indice);
                            if (normVal != null)
                            {
                                if (normVal.Value != 0)
                                {
                                    y = (float)((value / normVal.Value) * 100);
                                }
                            }
                        }
                        break;
                    case TrendOptionEnum.PredictedZScore:
                        if (predictedSet != null)
                        {
                            NormalValue normVal = predictedSet.GetNormalValue(indice);
                            if (normVal != null)
                            {
                                y = (float)CalculateZScore(value, normVal);
                            }
                        }
                        break;
                }
                // The X position is the test time passed through the graph's Minutes method, and
                // the test is kept with the point.
                waveform.Points.Add(new TrendGraphControl.TrendWaveform.TrendPoint(trendGraph.Minutes(test.DateTime), y, test));
                CheckY(y, trendOption);
            }
        }

        /// <summary>
        /// Chooses the formula from the normal value's FORM. LIN gives (value minus predicted)
        /// divided by SD. SQRT and LN apply the same difference to square roots or natural logs.
        /// GLI uses the LMS form ((value/M)^L minus 1) divided by (L times S). For FEV1/FVC under
        /// GLI, L and S are divided by 100; value and M are too, which leaves their ratio
        /// unchanged. Any other FORM returns 0. PlotValue calls this only with positive values.
        /// </summary>
        private double CalculateZScore(float value, NormalValue normVal)
        {
            double zScore = 0;
            switch (normVal.FORM)
            {
                case "LIN":
                    zScore = (value - normVal.Value) / normVal.SD;
                    break;
                case "SQRT":
                    zScore = (Math.Sqrt(value) - Math.Sqrt(normVal.Value)) / normVal.SD;
                    break;
                case "LN":
                    zScore = (Math.Log(value) - Math.Log(normVal.Value)) / normVal.SD;
                    break;
                case "GLI":
                    if (normVal.Parameter == SpirometryParameter.Fev1Fvc)
                    {
                        zScore = (Math.Pow((value / 100d) / (normVal.M / 100), normVal.L / 100) - 1) / ((normVal.L / 100) * (normVal.S / 100));
                    }
                    else
                    {
                        zScore = (Math.Pow(value / normVal.M, normVal.L) - 1) / (normVal.L * normVal.S);
                    }
                    break;
            }

            return zScore;
        }

        /// <summary>
        /// Widens the bounds to whole numbers: with the 0 to 1 start, 2.3 raises maxY to 3 and -1.2
        /// lowers minY to -2. For z-scores the range is then made symmetric around zero and at
        /// least -2 to 2. For example, maxY 3 with minY 0 becomes -3 to 3, and maxY 1 with minY -1
        /// becomes -2 to 2.
        /// </summary>
        private void CheckY(float value, TrendOptionEnum trendOption)
        {
            if (value >= maxY)
            {
                maxY = (float)Math.Ceiling(value);
            }
            if (value <= minY)
            {
                minY = (float)Math.Floor(value);
            }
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

                if (maxY < 2)
                {
                    maxY = 2;
                    minY = -2;
                }
            }
        }

        /// <summary>
        /// Returns true only when the merged PDF was saved to the target path. CreateTrendGraph
        /// runs first, and any exception from it is swallowed. Every other failure, including a
        /// non-spirometry examination, ends in false.
        /// </summary>
        private bool CreatePdf(string pdfOutputFilePath, IPatient patient, IExamination exam, SpiroConnectSettings settings, IResourceProvider resourceProvider)
        {
            string label;
            if (settings.DisplaySettings.FlowUnits == FlowUnit.Lps)
            {
                label = resourceProvider.GetString("TrendAxisXLabel");
            }
            else
            {
                label = resourceProvider.GetString("TrendAxisXLabel_LPM");
            }

            TrendGraphControl trendGraph = new TrendGraphControl(settings, resourceProvider)
            {
                TitleY = label,
                TitleX = resourceProvider.GetString("TrendAxisYLabel"),
                graphTitle = ""
            };
            try
            {
                trendGraph = CreateTrendGraph(trendGraph, settings, resourceProvider, patient.PatientId, exam.DateTime);
            }
            catch (Exception)
            { }

            try
            {
                List<byte[]> filesToMerge = new List<byte[]>();
                byte[] res = null;

                AssemblyProperties asmProp = new AssemblyProperties(Assembly.GetAssembly(this.GetType()));
                // Creates the exam print document through DispatcherHelper.CheckInvokeOnUI. A null
                // result from the PDF creator is not added, so the merged file may then hold only
                // the extra reports.
                DispatcherHelper.CheckInvokeOnUI(() =>
                {
                    
                    ExamPrintDocument doc = new ExamPrintDocument(patient, exam as SpirometryExamination, NormalValueSetFactory.Create(exam.Patient.NormalValueSet), settings, asmProp.ApplicationName, asmProp.LorvetorVersionString, resourceProvider);
                    PdfPrintDocumentCreator pdfCreator = new PdfPrintDocumentCreator();
                    byte[] fileContent = pdfCreator.Create(doc, false);

                    if (fileContent!= null)
                        filesToMerge.Add(fileContent);
                });

                

                // This cast throws for a non-spirometry examination, and the outer catch returns
                // false.
                SpirometryExamination fvExam = (SpirometryExamination)exam;
                if (fvExam.CaldeMexPftReport != null)
                {
                    filesToMerge.Add(fvExam.CaldeMexPftReport);
                }

                if (fvExam.CaldeMexQcBaseReport != null)
                {
                    filesToMerge.Add(fvExam.CaldeMexQcBaseReport);
                }

                if (fvExam.CaldeMexQcPostReport != null)
                {
                    filesToMerge.Add(fvExam.CaldeMexQcPostReport);
                }

                List<Stream> summaryStreams = new List<Stream>();

                try
                {
                    // Create MemoryStreams from the generated binary streams and add these to the list of streams to convert to PdfDocuments

                    foreach (byte[] byteArray in filesToMerge)
                    {
                        summaryStreams.Add(new MemoryStream(byteArray));
                    }

                    // Imports every page of each input in list order, so the exam report pages
                    // precede the appended reports.
                    using (PdfDocument outputDocument = new PdfDocument())
                    {
                        foreach (Stream stream in summaryStreams)
                        {
                            PdfDocument inputDocument = PdfReader.Open(stream, PdfDocumentOpenMode.Import);

                            for (int i = 0; i < inputDocument.PageCount; i++)
                            {
                                outputDocument.AddPage(inputDocument.Pages[i]);
                            }
                        }

                        using (MemoryStream outStream = new MemoryStream())
                        {
                            // The merged document is saved to memory, then reopened and written to
                            // the target path; a failure at that last step returns false from the
                            // inner catch.
                            outputDocument.Save(outStream, false);
                            res = outStream.ToArray();
                        }
                    }

                    try
                    {
                        using (MemoryStream outStream = new MemoryStream(res))
                        {
                            PdfReader.Open(outStream).Save(pdfOutputFilePath);
                        }
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                finally
                {
                    // Kill the MemoryStreams that were used temporarily to generate PdfDocuments from them
                    foreach (Stream stream in summaryStreams)
                    {
                        stream.Dispose();
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
        

        /// <summary>
        /// Runs three checks in order and throws with a localized message at the first failure: the
        /// patient file is missing; the results folder does not exist and cannot be created, with
        /// the creation error as the inner exception; or the folder fails the write test.
        /// </summary>
        public virtual void CheckAvailability(IResourceProvider resourceProvider)
        {
            if (!File.Exists(PatientFilePath))
            {
                throw new Exception(
                    String.Format(resourceProvider.GetString("GdtLinkPatientFileMissing"), Environment.NewLine,
                        PatientFilePath));
            }
            // An empty path never reaches this check, because the setter already replaces it with
            // the current directory plus a separator.
            if (!string.IsNullOrEmpty(ResultsOutputFolderPath) && !Directory.Exists(ResultsOutputFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(ResultsOutputFolderPath);
                }
                catch (Exception ex)
                {
                    throw new Exception(
                        String.Format(resourceProvider.GetString("GdtLinkFolderMissingCantCreate"), Environment.NewLine,
                            ResultsOutputFolderPath), ex);
                }
            }
            if (!CheckDirectoryAccess(ResultsOutputFolderPath))
            {
                throw new Exception(
                    String.Format(resourceProvider.GetString("GdtLinkUserWritePermissionsError"),
                        ResultsOutputFolderPath));
            }
        }

        /// <summary>
        /// Tests write access by creating tempFile.tmp with CreateNew, writing one byte and
        /// deleting the file. A leftover file of that name is deleted first so that CreateNew does
        /// not fail on it. A directory that does not exist returns false without any attempt, and
        /// any exception inside the try returns false.
        /// </summary>
        protected static bool CheckDirectoryAccess(string directory)
        {
            bool success = false;
            string fullPath = Path.Combine(directory, @"tempFile.tmp");
            if (Directory.Exists(directory))
            {
                try
                {
                    if (File.Exists(fullPath))
                    {
                        File.Delete(fullPath);
                        success = true;
                    }

                    using (FileStream fs = new FileStream(fullPath, FileMode.CreateNew, FileAccess.Write))
                    {
                        fs.WriteByte(0xff);
                    }

                    if (File.Exists(fullPath))
                    {
                        File.Delete(fullPath);
                        success = true;
                    }
                }
                catch (Exception)
                {
                    success = false;
                }
            }
            return success;
        }

        /// <summary>
        /// Returns the GDT link identifier unless a derived link overrides it.
        /// </summary>
        public virtual string Name
        {
            get { return LinkId; }
        }

    }
}
