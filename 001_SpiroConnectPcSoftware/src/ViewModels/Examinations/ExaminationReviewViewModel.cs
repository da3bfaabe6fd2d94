/*
 * Drives the screen that displays and edits one spirometry examination and records new blows into
 * it. The view model wraps the exam and exposes commands for live testing, best-test selection,
 * exclusion, quality override, notes, temperature editing, printing and export. Every change to
 * the tests goes through the same chain: acceptability, then best tests for stages 0, 1 and 2,
 * then display values, interpretation and reproducibility. Live testing moves through
 * LiveWorkflowState: StartTest begins a blow, BlowComplete adds it for checking, and Accept,
 * RejectAndNext or AcceptAndDone store it, drop it or end the run. Report requests and PDF merging
 * run from short DispatcherTimers on the UI thread once a busy prompt is set. State is shared
 * through the application properties, the Device singleton and the trend view model.
 */
using CaldeMex.PFT;
using CaldeMex.QC;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Business.Spirometry.LungAge;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Quality;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.Business.Spirometry.Reproducibility;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Business.Spirometry.TestAcceptibility;
using LorveTor.Business.Spirometry.Trend;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.ExceptionHandling;
using LorveTor.Common.Files;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using LorveTor.WindowsForms.Printing;
using LorveTor.Wpf;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnect.Devices;
using SpiroConnect.Results;
using SpiroConnectPcSoftware.ExamExports.Excel;
using SpiroConnectPcSoftware.Printing;
using SpiroConnectPcSoftware.ViewModels.General;
using SpiroConnectPcSoftware.ViewModels.LiveTesting;
using SpiroConnectPcSoftware.ViewModels.Modules;
using SpiroConnectPcSoftware.ViewModels.Tests;
using SpiroConnectPcSoftware.ViewModels.Trend;
using SpiroConnectPcSoftware.Views.Printing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace SpiroConnectPcSoftware.ViewModels.Examinations;

public class ExaminationReviewViewModel : GenericViewModel<IExamination>, IDisposable
{
    /// <summary>
    /// Caps how many tests of one stage and type AcceptAndNext may collect. With 8 forced tests
    /// already in stage 0, AcceptAndNextCommand stays disabled for that stage.
    /// </summary>
    private const int MaxTests = 8;

    /// <summary>
    /// Every persisted change in this class goes through this service or its repositories: exams,
    /// forced tests and relaxed tests.
    /// </summary>
    readonly ExamService examService;
    private readonly SpiroConnectSettings settings;
    private readonly IExceptionReporter exceptionReporter;
    private readonly IResourceProvider resourceProvider;
    /// <summary>
    /// Both best-test calculators are built over the same exam model, so the best flags they set
    /// land on the tests that the rest of this class reads.
    /// </summary>
    private readonly ForcedBestTestCalculator forcedBestTestCalculator;
    private readonly RelaxedBestTestCalculator relaxedBestTestCalculator;
    private readonly IInterpretationScheme interpretationScheme;
    private readonly InterpretationStringProvider interpretationStringProvider;
    private readonly INormalValueSet normalValueSet;
    private readonly NormalValueList normalValueList;
    /// <summary>
    /// Patient snapshot for this exam. Normal values, graph scales and quality calculators are all
    /// built from it rather than from the application's current patient.
    /// </summary>
    private readonly IPatient examP;
    /// <summary>
    /// Polls once a second for a connected device with a positive sensor temperature. It is created
    /// only when no such reading exists at construction, so otherwise it stays null.
    /// </summary>
    private readonly DispatcherTimer connectedTimer;
    private LiveTestingViewModelBase liveTestingViewModel;
    /// <summary>
    /// Backing field for LiveWorkflowState. Normal means no live run and PerformingLiveBlow means a
    /// blow in progress. ReviewingResults and RejectedLastBlow are the two states that follow a
    /// blow.
    /// </summary>
    private LiveWorkflowState liveWorkflowState;
    /// <summary>
    /// lastTestType and lastTestStage keep the arguments of the last StartTest call. Next reuses
    /// them when no live view model exists, and BlowCanceled uses them to decide whether any rows
    /// of that run remain.
    /// </summary>
    private TestType lastTestType;
    private ushort lastTestStage;
    private ICollection<ReproducibilityResult> reproResults;
    private readonly DateTimeFormatter dtFormatter;
    /// <summary>
    /// OnTrendNodeSelected sets this, together with TestTimetoOpen, to the exam that owns a clicked
    /// trend node just before CloseViewRequest is raised, so the host can open that exam.
    /// </summary>
    public SpirometryExamination TrendExam;
    public uint ExamIDtoOpen = 0;
    public DateTime TestTimetoOpen = DateTime.MinValue;
    public TrendSettings tempTrendSettings;
    /// <summary>
    /// When true, the next "Model" notification from the test list reselects LastSelected.
    /// SetBestTest and UnSetBestTest set both fields before they rebuild the list.
    /// </summary>
    private bool SelectLastViewed;
    private int LastSelected;
    private ICollection<Ats2019ExamGradeResult> examGrades;
    /// <summary>
    /// When true, the next "Model" notification selects the last row. The remove paths set it
    /// before dropping a row.
    /// </summary>
    private bool SelectLastInCollection;
    /// <summary>
    /// Quality calculator for the current forced live run. BlowComplete uses it to update the exam.
    /// The exclude, include and override paths replace it with a fresh one when no live run is
    /// active.
    /// </summary>
    private AtsQualityCalculator qualCal;
    /// <summary>
    /// Set to true whenever the held report bytes are cleared for a new forced blow, and exposed
    /// through UpdateQcNow.
    /// </summary>
    private bool updateQcNow;
    private TrendViewModel trendVM;
    private string sensorTemp;
    private string sensorTempNoUnit;
    /// <summary>
    /// Copy of the stored notes, taken each time pending notes are merged into ExamNotes.
    /// </summary>
    private string origNotes;
    /// <summary>
    /// Text picked or typed by the operator that is not yet merged into ExamNotes. SaveNotes and
    /// Accept append it and reset it to an empty string.
    /// </summary>
    private string addedExamNotes;
    /// <summary>
    /// Backing fields for the acceptance and interpretation headings; the constructor fills
    /// AcceptanceType and InterpretationType from the settings.
    /// </summary>
    private Color acceptanceColor = Color.Red;
    private string acceptanceResult = "";
    private string acceptanceType = "";
    private string interpretationType = "";

    /// <summary>
    /// Asks the host to close this view. Raised by SaveAndExit, by MarkForReUpload, and by a trend
    /// node click that picked another test.
    /// </summary>
    public event EventHandler CloseViewRequest;

    /// <summary>
    /// Builds every calculator from the exam patient, creates the commands, computes the initial
    /// derived results and hooks up the trend graph. For an exam without tests it also sets the ATS
    /// 2019 flag from the firmware and may add a medication note.
    /// </summary>
    public ExaminationReviewViewModel(IExamination model, ExamService examService, SpiroConnectSettings settings,
        IExceptionReporter exceptionReporter, IResourceProvider resourceProvider, TrendSettings tempTrendSettings = null)
        : base(model)
    {
        this.examService = examService;
        this.settings = settings;
        this.exceptionReporter = exceptionReporter;
        this.resourceProvider = resourceProvider;
        this.tempTrendSettings = tempTrendSettings;

        //Standard manager
        try
        {
            // Application.Current.Properties is a dictionary whose Add throws when the key already
            // exists, so the catch overwrites the provider that an earlier instance stored.
            Application.Current.Properties.Add(ApplicationProperty.ResourceProvider, this.resourceProvider);
        }
        catch (Exception)
        {
            Application.Current.Properties[ApplicationProperty.ResourceProvider] = this.resourceProvider;
        }

        // An exam that has tests keeps its stored patient and shows the notes tab at once. An
        // empty exam gets a new patient snapshot, and its notes tab appears only after
        // AcceptAndDone.
        if (model.Tests.Count > 0)
        {
            examP = model.Patient;
            this.NotesTabVisibility = Visibility.Visible;
            // Stored tests pass through ExamQualityTypeChecker before any acceptability or
            // best-test calculation reads them.
            new ExamQualityTypeChecker().Check(model);
        }
        else
        {
            //use local versions of these in case the app global patient is changed by a browsed patient file
            model.Patient = new ExamPatient(model.DateTime, MainWindow.CurrentPatient);
            examP = model.Patient;
        }

        // A device that already reports a positive temperature is shown right away; for example, a
        // reading of 23 gives SensorTempNoUnit "23" and SensorTemp "23°C". Otherwise the
        // one-second timer keeps polling.
        if (Device.Instance.isConnected() && Device.Instance.sensorTemp > 0)
        {
            this.SensorTempNoUnit = Device.Instance.sensorTemp.ToString(CultureInfo.InvariantCulture);
            this.SensorTemp = this.SensorTempNoUnit + "°C";
            this.ShowTemp = Visibility.Visible;
        }
        else
        {
            connectedTimer = new DispatcherTimer();
            connectedTimer.Tick += _connectedTimer_Tick;
            connectedTimer.Interval = new TimeSpan(0, 0, 0, 1);
            connectedTimer.Start();
        }

        // Switches the application-wide normal value set to the one stored with this exam's
        // patient.
        MainWindow.ChangeNormalValueSet(examP.NormalValueSet);

        BusyVm = new BusyViewModel();

        // A disconnect during a live blow is handled in OnConnected.
        Device.Instance.onConnected += OnConnected;

        // Both the set and the predicted list are created once here. The test list,
        // interpretation, incentive screen, graph scales, printing and export all reuse them.
        normalValueSet = NormalValueSetFactory.Create(examP.NormalValueSet);
        normalValueList = normalValueSet.CreateList(examP);

        //get predicted from whatever set of NVs we need
        var lungAgeCalculator = new LungAgeCalculator(normalValueSet);
        this.dtFormatter = new DateTimeFormatter(
            this.settings.DisplaySettings.DateFormat,
            this.settings.DisplaySettings.DateSeparator);
        // Builds per-test display values from the configured parameters, flow units and MVV
        // factor, with lung age taken from the same normal value set.
        var displayMeasurementCompiler = new DisplayMeasurementCompiler(this.settings.SpirometrySettings.DisplayParameters,
            this.settings.SpirometrySettings.AlwaysDisplayFevx, resourceProvider,
            new ParameterFormatter(resourceProvider, settings.DisplaySettings.FlowUnits,
            settings.SpirometrySettings.MvvFactor),
            lungAgeCalculator,
            normalValueSet, this.settings.SpirometrySettings, false);
        forcedBestTestCalculator = new ForcedBestTestCalculator(model, this.settings.SpirometrySettings.ForcedBestCriteria);
        relaxedBestTestCalculator = new RelaxedBestTestCalculator(model, RelaxedBestCriteria.Vc);
        // The test list loads its rows asynchronously. Its "Selected" and "Model" notifications
        // are handled in TestAsyncCollectionViewModelOnPropertyChanged.
        TestAsyncCollectionViewModel = new TestAsyncCollectionViewModel(model, dtFormatter, displayMeasurementCompiler,
            normalValueSet, settings.SpirometrySettings.NormalValueGraphDisplay, settings, this.resourceProvider, this.examService);
        TestAsyncCollectionViewModel.BeginPopulatingCollection();
        TestAsyncCollectionViewModel.PropertyChanged += TestAsyncCollectionViewModelOnPropertyChanged;

        ExamNotes = model.ExamNotes;
        origNotes = ExamNotes;
        // An empty string here means no pending notes for IsExamNotesChanged.
        AddedExamNotes = "";

        // StartCommand applies only to an empty exam and uses StartupTestType at stage 0. Later
        // tests come through the Add commands, whose can-execute getters enforce the order of
        // stages.
        StartCommand = new RelayCommand(() => StartTest(StartupTestType, 0), () => IsEmptyExam);
        ExcludeCommand = new RelayCommand(() => ExcludeTest(), () => this.AllowExcludeSelected);
        IncludeCommand = new RelayCommand(() => IncludeTest(), () => this.AllowIncludeSelected);
        // The how-to message is offered only for an empty exam that starts with relaxed
        // spirometry.
        HowToCommand = new RelayCommand(() => ShowHowTo(), () => StartupTestType == TestType.RelaxedSpirometry && IsEmptyExam);
        AddForcedBaseTestCommand = new RelayCommand(() => CheckThenStartBaseForced(), () => this.AllowAddForcedBase);
        AddRelaxedBaseTestCommand = new RelayCommand(() => StartTest(TestType.RelaxedSpirometry, 0));
        AddForcedPost1TestCommand = new RelayCommand(() => CheckThenStartPost1Forced(), () => AllowAddPost1);

        // By operator precedence this reads: the API is configured, and either no PFT report
        // exists or (no post QC report exists and a stage-2 test can still be added), and the
        // selected test is forced.
        CaldeMexBtnCommand = new RelayCommand(() => UpdateCaldemexReports(), () => this.IsCaldeMexApiConfigured && (this.TypedModel.CaldeMexPftReport == null || (this.TypedModel.CaldeMexQcPostReport == null) && (this.AllowAddPost2Relax || this.AllowAddPost2)) && (TestAsyncCollectionViewModel.Selected != null && TestAsyncCollectionViewModel.Selected.Model.Type == TestType.ForcedSpirometry));
        AddForcedPost2TestCommand = new RelayCommand(() => CheckThenStartPost2Forced(), () => AllowAddPost2);
        AddRelaxedPost1TestCommand = new RelayCommand(() => CheckThenStartPost1Relaxed(), () => AllowAddPost1Relax);
        AddRelaxedPost2TestCommand = new RelayCommand(() => CheckThenStartPost2Relaxed(), () => AllowAddPost2Relax);

        // The live QC button needs IsReviewingLiveTest, an active live view model, no base QC
        // report yet, and a live stage of 0 or 1.
        CaldeMexBtnQcCommand = new RelayCommand(() => UpdateCaldemexQcReport(), () => this.IsCaldeMexApiConfiguredLiveMode && this.LiveTestingViewModel != null && this.IsCaldemexQcNull && this.LiveTestingViewModel.Stage < 2);
        // Counts model tests that match the live view model's stage and test type. With MaxTests
        // (8) such tests the button is disabled.
        AcceptAndNextCommand = new RelayCommand(AcceptAndNext, () => base.Model.Tests.Count(t => LiveTestingViewModel != null && t.Stage == LiveTestingViewModel.Stage && t.Type == LiveTestingViewModel.CurrentTest.Type) < MaxTests);
        // Rejecting works once per blow: RejectAndNext sets RejectedLastBlow, which disables this
        // until the next blow begins.
        RejectAndNextCommand = new RelayCommand(RejectAndNext, () => LiveTestingViewModel != null && LiveWorkflowState != LiveWorkflowState.RejectedLastBlow);
        AcceptAndDoneCommand = new RelayCommand(AcceptAndDone);
        // Printing and both exports require at least one row and that IsReviewingLiveTest is
        // false.
        PrintCommand = new RelayCommand(Print, () => IsReviewingLiveTest == false && TestAsyncCollectionViewModel.Collection.Count > 0);
        ExportPdfCommand = new RelayCommand(PdfAllReports, () => IsReviewingLiveTest == false && TestAsyncCollectionViewModel.Collection.Count > 0);
        ExportXlsCommand = new RelayCommand(async () => await GenerateXlsReport(), () => IsReviewingLiveTest == false && TestAsyncCollectionViewModel.Collection.Count > 0);
        BestCommand = new RelayCommand(SetBestTest, () => this.AllowSetBest);
        // Enabled only when IsReviewingLiveTest is false, the list has rows and the selected test
        // is flagged UserBest.
        UnSetBestCommand = new RelayCommand(UnSetBestTest, () => (IsReviewingLiveTest == false) && (TestAsyncCollectionViewModel.Collection.Count > 0) && ((TestAsyncCollectionViewModel.Selected.Model.IsBest == BestCriteria.UserBest) || (TestAsyncCollectionViewModel.Selected.Model.IsBest == BestCriteria.UserBest && TestAsyncCollectionViewModel.Selected.Model.IsUserBest == true)));
        RemoveSelectedTestCommand = new RelayCommand(RemoveSelectedTest, () => this.AllowRemoveSelected);
        // The three temperature commands share one condition: IsReviewingLiveTest is false, the
        // device is connected, a temperature is shown, and the exam is empty or another post stage
        // may still be added. Edit and Cancel both call EditTemperature, which toggles the editor.
        EditTemperatureCommand = new RelayCommand(EditTemperature, () => (IsReviewingLiveTest == false) && (Device.Instance.isConnected() == true) && ((TestAsyncCollectionViewModel.Collection.Count == 0 || AllowAddPost1 || AllowAddPost2 || AllowAddPost1Relax || AllowAddPost2Relax) && (ShowTemp == Visibility.Visible)));
        CancelEditTemperatureCommand = new RelayCommand(EditTemperature, () => (IsReviewingLiveTest == false) && (Device.Instance.isConnected() == true) && ((TestAsyncCollectionViewModel.Collection.Count == 0 || AllowAddPost1 || AllowAddPost2 || AllowAddPost1Relax || AllowAddPost2Relax) && (ShowTemp == Visibility.Visible)));
        SaveEditTemperatureCommand = new RelayCommand(SaveEditTemperature, () => (IsReviewingLiveTest == false) && (Device.Instance.isConnected() == true) && ((TestAsyncCollectionViewModel.Collection.Count == 0 || AllowAddPost1 || AllowAddPost2 || AllowAddPost1Relax || AllowAddPost2Relax) && (ShowTemp == Visibility.Visible)));
        OpenOperatorCommentsCommand = new RelayCommand(() => ShowOperatorComments());
        CloseNotesCommand = new RelayCommand(() => CloseNotes());
        SaveNotesCommand = new RelayCommand(() => SaveNotes());

        // Exit saves pending notes before closing. ReUpload also needs software link mode and no
        // new or updated exams listed on the home view.
        ExitButtonCommand = new RelayCommand(SaveAndExit,
            () => (IsReviewingLiveTest == false) && TestAsyncCollectionViewModel.Collection.Count > 0);
        ReUploadButtonCommand = new RelayCommand(MarkForReUpload, () => IsReviewingLiveTest == false && TestAsyncCollectionViewModel.Collection.Count > 0 && StatusBarViewModel.Instance.IsInSoftwareLinkMode && HomeViewModel.Instance.NewAndUpdatedExams.Count == 0);
        this.ShowButtons = Visibility.Visible;
        // The interpretation scheme is built once for the configured scheme type, this patient and
        // its predicted values. AddInterpretationForStage reuses it for each stage.
        var interpretationSchemeFactory = new InterpretationSchemeFactory(model, this.settings.SpirometrySettings.InterpretationSchemeType, examP, normalValueList);
        this.interpretationScheme = interpretationSchemeFactory.Create();
        this.interpretationStringProvider = new InterpretationStringProvider(this.resourceProvider);
        
        this.InterpretationType = $"{this.resourceProvider.GetString("Interpretation_upper")} ({this.interpretationStringProvider.GetSource(settings.SpirometrySettings.InterpretationSchemeType)}):";

        // Builds the acceptance heading from the configured criteria. Any value other than the
        // four named ones gets the custom label.
        if (settings.SpirometrySettings.AcceptanceCriteria == AcceptanceCriteriaTypes.ATSERS2019)
        {
            this.AcceptanceType = $"{this.resourceProvider.GetString("Acceptance_upper")} ({this.resourceProvider.GetString("AcceptanceCriteriaATSERS2019")}):";
        }
        else if (settings.SpirometrySettings.AcceptanceCriteria == AcceptanceCriteriaTypes.ATSERS)
        {
            this.AcceptanceType = $"{this.resourceProvider.GetString("Acceptance_upper")} ({this.resourceProvider.GetString("AcceptanceCriteriaATSERS")}):";
        }
        else if (settings.SpirometrySettings.AcceptanceCriteria == AcceptanceCriteriaTypes.BTS)
        {
            this.AcceptanceType = $"{this.resourceProvider.GetString("Acceptance_upper")} ({this.resourceProvider.GetString("AcceptanceCriteriaBTS")}):";
        }
        else if (settings.SpirometrySettings.AcceptanceCriteria == AcceptanceCriteriaTypes.ARTP)
        {
            this.AcceptanceType = $"{this.resourceProvider.GetString("Acceptance_upper")} ({this.resourceProvider.GetString("AcceptanceCriteriaARTP")}):";
        }
        else
        {
            this.AcceptanceType = $"{this.resourceProvider.GetString("Acceptance_upper")} ({this.resourceProvider.GetString("AcceptanceCriteriaCustom")}):";
        }

        // These collections must exist before the first calculations below fill them.
        this.Interpretations = new ObservableCollection<InterpretationViewModel>();
        ReproResults = new ObservableCollection<ReproducibilityResult>();
        ExamGrades = new ObservableCollection<Ats2019ExamGradeResult>(); 

        // Initial derived state, in the same order the edit handlers use. Acceptability comes
        // first, then best tests for stages 0, 1 and 2 with indicator entries allowed, then
        // interpretation and reproducibility.
        CalculateTestAcceptability();
        CalculateBestTestsForStage(0, true);
        CalculateBestTestsForStage(1, true);
        CalculateBestTestsForStage(2, true);
        CalculateInterpretation();
        CalculateReproducibilityResults();

        //toggle the trend graph
        trendVM = (TrendViewModel)Application.Current.Properties[ApplicationProperty.TrendViewModel];
        // The trend view model comes from the application properties and may be absent. When
        // present it is pointed at this exam, reset to its full date range and redrawn.
        if (trendVM != null)
        {
            // The node handler is attached only while the graph has no selected exam. Removing it
            // before adding keeps this instance subscribed at most once.
            if (trendVM.TrendGraph.SelectedExamId == 0)
            {
                trendVM.TrendGraph.NodeSelected -= OnTrendNodeSelected;
                trendVM.TrendGraph.NodeSelected += OnTrendNodeSelected;
            }
            trendVM.TrendGraph.SelectedExamTime = model.DateTime;
            trendVM.TrendGraph.SelectedExamId = model.Id;
            trendVM.TrendGraph.WeArePrinting = false;
            trendVM.TrendGraph.SetToFullDateRange();

            trendVM.TrendGraph.Refresh();
        }

        // Marks report data for refresh. StartTest, Next and AcceptAndDone set the same flag
        // again.
        this.UpdateQcNow = true;

        if (base.Model.Tests.Count == 0)
        {
            // For a new exam the ATS 2019 flag follows the device firmware. A revision such as
            // "3.1" sets it, while any revision starting with "1" or "2" leaves the model's
            // default.
            if (!Device.Instance.firmwareRevision.StartsWith("1") && !Device.Instance.firmwareRevision.StartsWith("2"))
            {
                base.Model.isAts2019 = true;
                NotifyPropertyChanged(() => this.isAts2019);
            }
         
            // The medication prompt runs only for an empty exam with PromptBronchoPatient enabled.
            // A Yes appends the E11_4 resource text to the pending notes and switches to the notes
            // tab.
            if (settings.SpirometrySettings.PromptBronchoPatient && MessageBox.Show(resourceProvider.GetString("BasePatientOnMedication"), "", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // A leading newline is added only when the stored notes are non-null and do not
                // already end in one; for example, notes "abc" lead to "\n" plus the text being
                // appended.
                if(ExamNotes == null || ExamNotes.EndsWith("\n"))
                    this.AddedExamNotes += resourceProvider.GetString("E11_4");
                else
                    this.AddedExamNotes += "\n" + resourceProvider.GetString("E11_4");
                this.SelectedExamTab = (int)ExamNotesTabs.Notes;
            }
        }
    }

    /// <summary>
    /// Builds the view model over a new Examination, passing null for every dependency.
    /// </summary>
    public ExaminationReviewViewModel()
        : this(new Examination(), null, null, null, null, null)
    {
    }

    /// <summary>
    /// Cast with as, so it is null when the model is not a SpirometryExamination. Nearly every
    /// method reads the exam through it.
    /// </summary>
    public SpirometryExamination TypedModel => base.Model as SpirometryExamination;


    /// <summary>
    /// Test type that StartCommand uses for the first blow of an empty exam.
    /// </summary>
    public TestType StartupTestType { get; set; }

    public TestAsyncCollectionViewModel TestAsyncCollectionViewModel { get; set; }

    /// <summary>
    /// Row of the test added by the most recent finished blow. The exclude, override, remove and
    /// reject paths compare the selection with it to tell the unsaved live test from stored ones.
    /// </summary>
    public TestViewModel LastLiveTest { get; set; }
    public ICommand StartCommand { get; set; }
    public ICommand ExcludeCommand { get; set; }
    public ICommand IncludeCommand { get; set; }
    public ICommand HowToCommand { get; set; }
    public ICommand AddForcedBaseTestCommand { get; set; }
    public ICommand AddRelaxedBaseTestCommand { get; set; }

    public ICommand CaldeMexBtnCommand { get; set; }
    public ICommand CaldeMexBtnQcCommand { get; set; }
   
    public ICommand AddForcedPost1TestCommand { get; set; }
    public ICommand AddForcedPost2TestCommand { get; set; }
    public ICommand AddRelaxedPost1TestCommand { get; set; }
    public ICommand AddRelaxedPost2TestCommand { get; set; }
    public ICommand AcceptAndNextCommand { get; set; }
    public ICommand RejectAndNextCommand { get; set; }
    public ICommand AcceptAndDoneCommand { get; set; }
    public ICommand PrintCommand { get; set; }
    public ICommand ExportPdfCommand { get; set; }
    public ICommand ExportXlsCommand { get; set; }
    public ICommand BestCommand { get; set; }
    public ICommand UnSetBestCommand { get; set; }
    public ICommand RemoveSelectedTestCommand { get; set; }
    public ICommand EditTemperatureCommand { get; set; }
    public ICommand CancelEditTemperatureCommand { get; set; }
    public ICommand SaveEditTemperatureCommand { get; set; }
    public ICommand ExitButtonCommand { get; set; }
    public ICommand ReUploadButtonCommand { get; set; }
    public BusyViewModel BusyVm { get; set; }
    public ICommand OpenOperatorCommentsCommand { get; set; }
    public ICommand CloseNotesCommand { get; set; }
    public ICommand SaveNotesCommand { get; set; }
    public TrendViewModel TrendViewModel
    {
        get
        {
            return trendVM;
        }
    }

    /// <summary>
    /// Handles a trend node click only when IsReviewingLiveTest is false. It loads the exam that
    /// owns the clicked test and asks the host to close this view, so the host can open that exam
    /// at the clicked test time.
    /// </summary>
    protected virtual void OnTrendNodeSelected(object sender, SpiroConnect.TrendGraphControl.NodeSelectedEventArgs e)
    {
        if (this.IsReviewingLiveTest == false)
        {

            // Nodes that are not Test instances are ignored.
            var intTest = e.Node as Test;
            if (intTest != null)
            {
                TrendExam = (SpirometryExamination)examService.ExaminationRepository.GetById(intTest.ExaminationId);


                TestTimetoOpen = intTest.DateTime;
                if (CloseViewRequest != null)
                {
                    CloseViewRequest(this, new EventArgs());
                }
            }
        }
    }

    /// <summary>
    /// After confirmation, removes the selected test and recomputes best tests and display values
    /// for its stage, then interpretation, acceptability and reproducibility. Errors are reported
    /// with the RemoveSelectedTestFailure text.
    /// </summary>
    private void RemoveSelectedTest()
    {
        if (MessageBox.Show(string.Format(resourceProvider.GetString("TestDeleteConfirm")),
                resourceProvider.GetString("DeleteConfirm"), System.Windows.MessageBoxButton.YesNo) ==
            MessageBoxResult.Yes)
        {
            try
            {
                // The live test has not been stored, so it is not deleted through examService.
                // Clearing its measurements makes Accept skip AddTestToDatabase for it.
                if (TestAsyncCollectionViewModel.Selected == LastLiveTest)
                {
                    liveTestingViewModel.CurrentTest.Measurements.Clear();

                    // Set before the row is dropped, so the rebuilt list selects its last row.
                    this.SelectLastInCollection = true;
                    TestAsyncCollectionViewModel.RemoveTest(LastLiveTest);

                    CalculateBestTestsForStage(LiveTestingViewModel.Stage, false);
                    TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
                    CalculateInterpretation();
                    CalculateTestAcceptability();
                    CalculateReproducibilityResults();
                }
                else
                {
                    // A stored test is first deleted through examService and then its row is
                    // dropped. The recalculations use the stage read from the removed model.
                    var testVm = TestAsyncCollectionViewModel.Selected;
                    examService.RemoveTest(testVm.Model);
                    this.SelectLastInCollection = true;
                    TestAsyncCollectionViewModel.RemoveTest(testVm);
                    CalculateBestTestsForStage(testVm.Model.Stage, false);
                    TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(testVm.Model.Stage);
                    CalculateInterpretation();
                    CalculateTestAcceptability();
                    CalculateReproducibilityResults();
                }
            }
            catch (Exception e)
            {
                exceptionReporter.ReportException(this.resourceProvider.GetString("RemoveSelectedTestFailure"), e);
            }
        }
    }

    /// <summary>
    /// Mirrors the model flag. The constructor raises its change notification after setting the
    /// flag for a new exam.
    /// </summary>
    public bool isAts2019 => base.Model.isAts2019;

    /// <summary>
    /// Display text with the "°C" suffix. SensorTempNoUnit holds the bare number that
    /// EditTemperature and SaveEditTemperature read and write.
    /// </summary>
    public string SensorTemp
    {
        get { return sensorTemp; }
        set
        {
            sensorTemp = value;
            NotifyPropertyChanged(() => SensorTemp);
        }
    }

    public string SensorTempNoUnit
    {
        get { return sensorTempNoUnit; }
        set
        {
            sensorTempNoUnit = value;
            NotifyPropertyChanged(() => SensorTempNoUnit);
        }
    }

    /// <summary>
    /// Has no field of its own: it reads and writes TypedModel.ExamNotes, so changes go straight
    /// into the model that UpdateExamToDatabase saves.
    /// </summary>
    public string ExamNotes
    {
        get { return this.TypedModel.ExamNotes; }
        set
        {
            this.TypedModel.ExamNotes = value;
            NotifyPropertyChanged(() => ExamNotes);
        }
    }

    public string AddedExamNotes
    {
        get
        {
            return addedExamNotes;
        }
        set
        {
            addedExamNotes = value;
            NotifyPropertyChanged(() => AddedExamNotes);
        }
    }

    /// <summary>
    /// Visibility of the temperature display. Accept collapses it once a test is stored.
    /// </summary>
    private Visibility showTemp = Visibility.Collapsed;

    public Visibility ShowTemp
    {
        get { return showTemp; }
        set
        {
            showTemp = value;
            NotifyPropertyChanged(() => ShowTemp);
        }
    }

    /// <summary>
    /// Also acts as the editor's open or closed state, which EditTemperature tests before toggling.
    /// </summary>
    private Visibility showEditTemp = Visibility.Collapsed;

    public Visibility ShowEditTemp
    {
        get { return showEditTemp; }
        set
        {
            showEditTemp = value;
            NotifyPropertyChanged(() => ShowEditTemp);
        }
    }

    private Visibility tempError = Visibility.Collapsed;

    public Visibility TempError
    {
        get { return tempError; }
        set
        {
            tempError = value;
            NotifyPropertyChanged(() => TempError);
        }
    }

    /// <summary>
    /// While the temperature editor is open the buttons are collapsed, and they return when it
    /// closes. The constructor makes them visible.
    /// </summary>
    private Visibility showButtons = Visibility.Collapsed;

    public Visibility ShowButtons
    {
        get { return showButtons; }
        set
        {
            showButtons = value;
            NotifyPropertyChanged(() => ShowButtons);
        }
    }

    /// <summary>
    /// Collapsed until the exam has tests at construction or AcceptAndDone finishes a live run.
    /// </summary>
    private Visibility _notesTabVisibility = Visibility.Collapsed;

    public Visibility NotesTabVisibility
    {
        get { return _notesTabVisibility; }
        set
        {
            _notesTabVisibility = value;
            NotifyPropertyChanged(() => NotesTabVisibility);
        }
    }

    /// <summary>
    /// Holds an ExamNotesTabs value as an int. BlowComplete switches to Data and the medication
    /// prompt switches to Notes.
    /// </summary>
    private int _selectedExamTab;

    public int SelectedExamTab
    {
        get { return _selectedExamTab; }
        set
        {
            _selectedExamTab = value;
            NotifyPropertyChanged(() => SelectedExamTab);
        }
    }

    public Color AcceptanceColor
    {
        get { return acceptanceColor; }
        set
        {
            acceptanceColor = value;
            NotifyPropertyChanged(() => AcceptanceColor);
        }
    }

    public string AcceptanceResult
    {
        get { return acceptanceResult; }
        set
        {
            acceptanceResult = value;
            NotifyPropertyChanged(() => AcceptanceResult);
        }
    }

    public string AcceptanceType
    {
        get { return acceptanceType; }
        set
        {
            acceptanceType = value;
            NotifyPropertyChanged(() => AcceptanceType);
        }
    }

    public string InterpretationType
    {
        get { return interpretationType; }
        set
        {
            interpretationType = value;
            NotifyPropertyChanged(() => InterpretationType);
        }
    }

    /// <summary>
    /// Only a disconnect during a live blow matters here. A forced blow whose blow type property
    /// says Calibration is shown, and the property is reset to Normal. Any other blow is cancelled.
    /// </summary>
    void OnConnected(bool on, string portName)
    {
        if (!on && LiveWorkflowState == LiveWorkflowState.PerformingLiveBlow)
        {
            if (this.LiveTestingViewModel != null && this.LiveTestingViewModel.CurrentTest.Type == TestType.ForcedSpirometry)
            {
                // The blow type is stored in the application properties as an int and compared
                // with the Calibration enum value.
                if ((int)Application.Current.Properties[ApplicationProperty.BlowType] ==
                    (int)LiveTestingViewModelBase.BlowType.Calibration) //for calibration, show message
                {
                    LiveTestingViewModel.ViewBlow();
                    Application.Current.Properties[ApplicationProperty.BlowType] =
                        (int)LiveTestingViewModelBase.BlowType.Normal;
                }
                else
                    LiveTestingViewModel.CancelBlow();
            }
            else if (this.LiveTestingViewModel != null)
                LiveTestingViewModel.CancelBlow();
        }
    }

    /// <summary>
    /// Many bound properties derive from the state, so each change re-notifies them. Entering
    /// ReviewingResults with a selected row turns that row's guidance on.
    /// </summary>
    public LiveWorkflowState LiveWorkflowState
    {
        get { return liveWorkflowState; }
        set
        {
            liveWorkflowState = value;
            NotifyPropertyChanged(() => LiveWorkflowState);
            NotifyPropertyChanged(() => IsInLiveTestMode);
            NotifyPropertyChanged(() => IsReviewingLiveTest);
            NotifyPropertyChanged(() => CanExamsBeSelected);
            NotifyPropertyChanged(() => IsPromptVisible);
            NotifyPropertyChanged(() => PromptText);
            NotifyPropertyChanged(() => LiveTestingViewModel);
            NotifyPropertyChanged(() => ShowCalibrationWarning);

            if (liveWorkflowState == LiveWorkflowState.ReviewingResults &&
                TestAsyncCollectionViewModel.Selected != null)
            {
                var test = TestAsyncCollectionViewModel.Selected;
                if (test != null)
                    test.ShowGuidance = true;
                else
                    test.ShowGuidance = false;
            }
        }
    }

    /// <summary>
    /// Stops polling at the first tick that sees a connected device with a positive temperature,
    /// then shows it the same way the constructor does.
    /// </summary>
    private void _connectedTimer_Tick(object sender, EventArgs e)
    {
        if (Device.Instance.isConnected() && Device.Instance.sensorTemp > 0)
        {
            this.connectedTimer.Stop();
            this.SensorTempNoUnit = Device.Instance.sensorTemp.ToString(CultureInfo.InvariantCulture);
            this.SensorTemp = this.SensorTempNoUnit + "°C";
            this.ShowTemp = Visibility.Visible;
        }
    }

    /// <summary>
    /// The edited text must parse as a whole number with Convert.ToInt32, so "22.5" or "abc" throw
    /// and only show TempError. Values outside 0 to 100 inclusive, such as 101, are rejected the
    /// same way.
    /// </summary>
    private void SaveEditTemperature()
    {
        int tempVal;

        try
        {
            tempVal = Convert.ToInt32(SensorTempNoUnit);
        }
        catch (Exception)
        {
            this.TempError = Visibility.Visible;
            return;
        }

        if (tempVal < 0 || tempVal > 100)
        {
            this.TempError = Visibility.Visible;
            return;
        }

        // On success both display strings are rebuilt from the parsed value; for example, "025"
        // becomes "25" and "25°C". The device's temperature field is then updated.
        this.SensorTemp = tempVal + "°C";
        this.SensorTempNoUnit = tempVal.ToString(CultureInfo.InvariantCulture);

        Device.Instance.sensorTemp = Convert.ToInt16(SensorTempNoUnit);

        // The editor is still visible here, so EditTemperature closes it and brings the buttons
        // back.
        EditTemperature();
    }

    /// <summary>
    /// Toggles the temperature editor. An open editor is closed and the error is hidden. A closed
    /// editor opens with its text taken from SensorTemp minus "°C". With no known temperature
    /// nothing changes.
    /// </summary>
    private void EditTemperature()
    {
        if (ShowEditTemp == Visibility.Visible)
        {
            this.ShowEditTemp = Visibility.Collapsed;
            this.ShowButtons = Visibility.Visible;
            this.TempError = Visibility.Hidden;
        }
        else if (this.SensorTemp != null)
        {
            this.SensorTempNoUnit = this.SensorTemp.Replace("°C", "");
            this.ShowEditTemp = Visibility.Visible;
            this.ShowButtons = Visibility.Collapsed;
            this.TempError = Visibility.Hidden;
        }
    }

    /// <summary>
    /// Makes the selected test the user's best for its stage and type and saves the changed flags.
    /// It then rebuilds the per-stage indicator entries and the list, and restores the current
    /// selection.
    /// </summary>
    private void SetBestTest()
    {
        var i = 0;
        var stage = TestAsyncCollectionViewModel.Selected.Model.Stage;
        var type = TestAsyncCollectionViewModel.Selected.Model.Type;

        foreach (var test in TypedModel.Tests)
        {
            // Only tests that share the selection's stage and type are changed, and IndividualBest
            // indicator entries are skipped.
            if (test.Stage == stage && test.Type == type && test.IsBest != BestCriteria.IndividualBest)
            {
                // The selection becomes UserBest unless it is already flagged IsUserBest, in which
                // case it is cleared like the rest. For example, with A, B and C and B selected, B
                // becomes UserBest and A and C become None.
                if (test == TestAsyncCollectionViewModel.Selected.Model && (test.IsUserBest == false))
                {
                    test.IsBest = BestCriteria.UserBest;
                    test.IsUserBest = true;
                }
                else
                {
                    test.IsBest = BestCriteria.None;
                    test.IsUserBest = false;
                }

                // Each changed test is saved through the repository for its type.
                if (test.Type == TestType.ForcedSpirometry)
                {
                    examService.ForcedTestRepository.Modify(test);
                }
                else if (test.Type == TestType.RelaxedSpirometry)
                {
                    examService.RelaxedTestRepository.Modify(test);
                }
            }
        }

        // Rows re-read their models so the new flags show before the list is rebuilt.
        foreach (var tvm in TestAsyncCollectionViewModel.Collection)
        {
            tvm.RefreshModel();
        }

        // For each stage from 0 to 2, the first IndividualBest entry is found by index and
        // removed, so the calls below can add a fresh one from the new flags. With tests [t0, t1,
        // indicator] in stage 0, index 2 is removed.
        for (var j = 0; j < 3; j++)
        {
            i = 0;
            var remove = 0;
            foreach (var test in TypedModel.Tests)
            {
                if (test.IsBest == BestCriteria.IndividualBest && test.Stage == j)
                {
                    remove = 1;
                    break;
                }
                // Counts positions passed; when the loop breaks, i is the index of the matching
                // entry.
                i++;
            }

            if (remove == 1)
            {
                TypedModel.Tests.RemoveAt(i);
            }

        }

        CalculateBestTestsForStage(0, true);
        CalculateBestTestsForStage(1, true);
        CalculateBestTestsForStage(2, true);

        TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(stage);
        CalculateInterpretation();

        // The selection reference is captured before RefreshCollection clears the list, so the
        // same test can be reselected afterwards.
        LastSelected = TestAsyncCollectionViewModel.GetSelectedReference();
        SelectLastViewed = true;

        RefreshCollection();
    }

    /// <summary>
    /// Clears the user-best flag from every test of the selected test's stage and type and saves
    /// those tests. It then rebuilds indicator entries and the list the same way SetBestTest does.
    /// </summary>
    private void UnSetBestTest()
    {
        var i = 0;
        var stage = TestAsyncCollectionViewModel.Selected.Model.Stage;
        var type = TestAsyncCollectionViewModel.Selected.Model.Type;
        foreach (var test in TypedModel.Tests)
        {
            if (test.Stage == stage && test.Type == type)
            {
                if (test.IsBest == BestCriteria.UserBest ||
                    test.IsBest == BestCriteria.UserBest)
                {
                    test.IsBest = BestCriteria.None;
                    test.IsUserBest = false;

                    if (test.Type == TestType.ForcedSpirometry)
                    {
                        examService.ForcedTestRepository.Modify(test);
                    }
                    else if (test.Type == TestType.RelaxedSpirometry)
                    {
                        examService.RelaxedTestRepository.Modify(test);
                    }
                }
            }
        }

        foreach (var tvm in TestAsyncCollectionViewModel.Collection)
        {
            tvm.RefreshModel();
        }

        // Same clean-up as in SetBestTest: at most one IndividualBest entry per stage is removed
        // before the best tests are recomputed.
        for (var j = 0; j < 3; j++)
        {
            i = 0;
            var remove = 0;
            foreach (var test in TypedModel.Tests)
            {
                if (test.IsBest == BestCriteria.IndividualBest && test.Stage == j)
                {
                    remove = 1;
                    break;
                }
                i++;
            }

            if (remove == 1)
            {
                TypedModel.Tests.RemoveAt(i);
            }

        }

        CalculateBestTestsForStage(0, true);
        CalculateBestTestsForStage(1, true);
        CalculateBestTestsForStage(2, true);

        TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(stage);
        CalculateInterpretation();

        LastSelected = TestAsyncCollectionViewModel.GetSelectedReference();
        SelectLastViewed = true;

        RefreshCollection();
    }

    /// <summary>
    /// Empties the list and starts loading it again. Any pending selection flag takes effect when
    /// loading completes.
    /// </summary>
    private void RefreshCollection()
    {
        TestAsyncCollectionViewModel.Collection.Clear();
        TestAsyncCollectionViewModel.BeginPopulatingCollection();
    }

    /// <summary>
    /// Rebuilds the interpretations from scratch. A stage with no tests adds nothing, so an exam
    /// with tests only in stages 0 and 1 yields two entries.
    /// </summary>
    void CalculateInterpretation()
    {
        this.Interpretations.Clear();

        AddInterpretationForStage(0);
        AddInterpretationForStage(1);
        AddInterpretationForStage(2);
    }

    private void AddInterpretationForStage(int stage)
    {
        if (base.Model.Tests.Any(t => t.Stage == stage))
        {
            var interpretation = this.interpretationScheme.CalculateInterpretationForStage(this.TypedModel, stage);
            var interpretationViewModel = new InterpretationViewModel(this.resourceProvider, this.interpretationStringProvider, interpretation);
            this.Interpretations.Add(interpretationViewModel);
        }
    }

    /// <summary>
    /// The reproducibility criteria depend on the acceptance criteria type, the custom settings,
    /// the patient's age and the flow units. The unit label is the Lpm resource for Lpm, or the Lps
    /// resource for any other unit.
    /// </summary>
    void CalculateReproducibilityResults()
    {
        string str;

        if (settings.DisplaySettings.FlowUnits == FlowUnit.Lpm)
        {
            str = resourceProvider.GetString("UnitsShortFormLpm");
        }
        else
        {
            str = resourceProvider.GetString("UnitsShortFormLps");
        }

        var criteria =
            new ReproducibilityCriteriaFactory().Create(this.settings.SpirometrySettings.AcceptanceCriteria,
                this.settings.SpirometrySettings.CustomAcceptanceCriteriaSettings, TypedModel.Patient.Age,
                this.settings.DisplaySettings.FlowUnits, str, resourceProvider);

        var reproCriteria = new ExaminationReproducibilityCriteriaCompiler(criteria);
        ReproResults = reproCriteria.Compile(TypedModel);
    }

    /// <summary>
    /// Grades are compiled for the whole exam, with the patient's age converted to uint.
    /// </summary>
    void CalculateTestAcceptability()
    {
        var exaqCompiler = new ExaminationTestAcceptibilityCriteriaCompiler();
        ExamGrades = exaqCompiler.Compile(TypedModel, (uint)TypedModel.Patient.Age);
    }

    /// <summary>
    /// Saves pending notes, then raises CloseViewRequest if anyone has subscribed.
    /// </summary>
    public void SaveAndExit()
    {
        SaveNotes();
        if (CloseViewRequest != null)
        {
            CloseViewRequest(this, new EventArgs());
        }
    }

    /// <summary>
    /// Writes the whole exam through UpdateExamToDatabase, then asks the host to close. The command
    /// allows this only in software link mode.
    /// </summary>
    public void MarkForReUpload()
    {
        UpdateExamToDatabase();
        if (CloseViewRequest != null)
        {
            CloseViewRequest(this, new EventArgs());
        }
    }

    /// <summary>
    /// Merges pending notes into ExamNotes and saves the exam, but only when IsReviewingLiveTest is
    /// true or notes were added. Notes "abc" with added "x" become "abc\nx", and null notes with
    /// added "x" become "x".
    /// </summary>
    public void SaveNotes()
    {
        if (IsReviewingLiveTest || IsExamNotesChanged)
        {
            this.origNotes = TypedModel.ExamNotes;
            if (ExamNotes == null || ExamNotes.EndsWith("\n"))
                ExamNotes += AddedExamNotes;
            else
                ExamNotes += "\n" + AddedExamNotes;
            AddedExamNotes = "";
            UpdateExamToDatabase();
        }
    }

    public void CloseNotes()
    {
        TestAsyncCollectionViewModel.SelectReference(0);
    }

    private void NotesClick()
    {
        TestAsyncCollectionViewModel.Selected = null;
    }

    /// <summary>
    /// Records the request, checks the device, and builds a forced or relaxed live view model for
    /// the given stage. It then wires the view model's events and starts the blow. With no device
    /// it only shows an error and leaves the state unchanged.
    /// </summary>
    private void StartTest(TestType type, ushort stage)
    {
        // Stored before the connection check, so Next and BlowCanceled see the requested type and
        // stage even if this call returns early.
        lastTestStage = stage;
        lastTestType = type;

        if (!Device.Instance.isConnected())
        {
            MessageBox.Show(this.resourceProvider.GetString("SpiroConnectNotFoundSwitchOnQuestion"),
                this.resourceProvider.GetString("Error"), System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The displayed temperature, without "°C", is sent to the device before each blow.
        if(SensorTemp != null)
            Device.Instance.SendTemperature(Convert.ToInt32(SensorTemp.Replace("°C", "")));

        if (type == TestType.ForcedSpirometry)
        {
            // A forced blow gets an incentive animation with the configured first-test and
            // later-test targets, and a quality calculator built from the configured quality
            // flags. BlowComplete later uses that same calculator instance.
            var incentiveViewModel =
                new IncentiveAnimationViewModel(this.TypedModel, normalValueList, this.settings.SpirometrySettings.NormalValueGraphDisplay, resourceProvider, settings.SpirometrySettings);
            incentiveViewModel.IncentiveTargetSubsequentTests = this.settings.SpirometrySettings.IncentiveTargetSubsequentTests;
            incentiveViewModel.IncentiveTargetFirstTest = this.settings.SpirometrySettings.IncentiveTargetFirstTest;

            var qualityFlags =
                this.settings.SpirometrySettings.GetQualityBitfield();
            this.qualCal = new AtsQualityCalculator(examP,
                                                    AtsQualityFlags.GoodBlow,
                                                    qualityFlags);
            LiveTestingViewModel = new LiveTestingForcedSpirometryViewModel(examP,
                incentiveViewModel, normalValueList, this.settings.SpirometrySettings.NormalValueGraphDisplay, qualCal,
                Device.Instance, this.resourceProvider, this.TypedModel, this.settings.SpirometrySettings,
                Singleton<ILogger>.Instance);

            // A new forced run invalidates any CaldeMex reports held for display.
            this.CaldeMexQcBaseReport = null;
            this.CaldeMexQcPostReport = null;
            this.CaldeMexPftReport = null;

            // Marks report data for refresh, as Next also does.
            this.updateQcNow = true;
        }
        else
        {
            LiveTestingViewModel = new LiveTestingRelaxedSpirometryViewModel(examP,
                Device.Instance, this.resourceProvider, this.TypedModel, this.settings.SpirometrySettings);
        }

        // The stage is set before the blow starts. The handlers attached here drive BlowComplete,
        // BlowCanceled and the state notifications.
        LiveTestingViewModel.Stage = stage;
        LiveTestingViewModel.BlowComplete += LiveTestingViewModelOnBlowComplete;
        LiveTestingViewModel.BlowCanceled += LiveTestingViewModelOnBlowCanceled;
        LiveTestingViewModel.PropertyChanged += LiveTestingViewModelOnPropertyChanged;
        // Graph scales use a normal value set created from the set stored with the exam patient.
        LiveTestingViewModel.SetGraphScales(this.TypedModel, NormalValueSetFactory.Create(this.TypedModel.Patient.NormalValueSet));

        LiveTestingViewModel.StartBlow();
        // Set after StartBlow, so the live-mode properties switch only once the blow is running.
        LiveWorkflowState = LiveWorkflowState.PerformingLiveBlow;
    }

    /// <summary>
    /// Excludes the selected forced test. For the unsaved live test during a live run, only the
    /// in-memory model changes and the live quality is updated. Otherwise the test is saved with
    /// Excluded set, and its quality is recalculated through the live view model or through a fresh
    /// calculator.
    /// </summary>
    private void ExcludeTest()
    {
        if (LastLiveTest != null && LastLiveTest.Model != null &&
            LastLiveTest.Model == TestAsyncCollectionViewModel.Selected.Model && LiveTestingViewModel != null)
        {
            // Excluding also drops any good-quality override and any best flag, so the test can no
            // longer count as best.
            TestAsyncCollectionViewModel.Selected.Model.ForceGoodQuality = false;
            TestAsyncCollectionViewModel.Selected.Model.Excluded = true;
            TestAsyncCollectionViewModel.Selected.Model.IsBest = BestCriteria.None;
            LiveTestingViewModel.UpdateQuality((SpirometryForcedTest)LiveTestingViewModel.CurrentTest);
            CalculateTestAcceptability();
            TestAsyncCollectionViewModel.Selected.UpdateAcceptabilitySummary();
            CalculateBestTestsForStage(LiveTestingViewModel.Stage, false);
            TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
            CalculateInterpretation();
            CalculateReproducibilityResults();
        }
        else
        {
            var test = TestAsyncCollectionViewModel.Selected.Model as SpirometryForcedTest;
            test.ForceGoodQuality = false;
            test.Excluded = true;
            examService.ForcedTestRepository.Modify(test);
            if (LiveTestingViewModel != null)
            {
                LiveTestingViewModel.UpdateQuality((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model);
                CalculateBestTestsForStage(LiveTestingViewModel.Stage, false);
                TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
            }
            else
            {
                // With no live run, the ATS quality is recomputed here from the exam patient and
                // the current settings, and the best flag is cleared before the list redraws.
                qualCal = new AtsQualityCalculator(examP, AtsQualityFlags.GoodBlow, settings.SpirometrySettings.GetQualityBitfield());
                ((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model).AtsQuality = (AtsQualityFlags)qualCal.Calculate((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model);
                TestAsyncCollectionViewModel.Selected.Model.IsBest = BestCriteria.None;
                CalculateTestAcceptability();
                TestAsyncCollectionViewModel.Selected?.UpdateAcceptabilitySummary();
                TestAsyncCollectionViewModel.RefreshView();
            }
            // The recalculation uses the selected test's own stage, which may differ from the live
            // stage.
            CalculateBestTestsForStage(TestAsyncCollectionViewModel.Selected.Model.Stage, false);
            CalculateInterpretation();
            CalculateTestAcceptability();
            CalculateReproducibilityResults();
        }
    }

    /// <summary>
    /// Works like ExcludeTest in reverse. It clears Excluded in memory for the live test, or saves
    /// the change for a stored one, then recomputes quality, best tests, interpretation,
    /// acceptability and reproducibility.
    /// </summary>
    private void IncludeTest()
    {
        if (LastLiveTest != null && LastLiveTest.Model != null &&
            LastLiveTest.Model == TestAsyncCollectionViewModel.Selected.Model && LiveTestingViewModel != null)
        {
            TestAsyncCollectionViewModel.Selected.Model.Excluded = false;
            LiveTestingViewModel.UpdateQuality((SpirometryForcedTest)LiveTestingViewModel.CurrentTest);
            CalculateTestAcceptability();
            TestAsyncCollectionViewModel.Selected.UpdateAcceptabilitySummary();

            CalculateBestTestsForStage(LiveTestingViewModel.Stage, false);
            TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
            CalculateInterpretation();
            CalculateReproducibilityResults();
        }
        else
        {
            var test = TestAsyncCollectionViewModel.Selected.Model as SpirometryForcedTest;
            test.Excluded = false;
            examService.ForcedTestRepository.Modify(test);
            if (LiveTestingViewModel != null)
            {
                LiveTestingViewModel.UpdateQuality((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model);
                CalculateBestTestsForStage(LiveTestingViewModel.Stage, false);
                TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
            }
            else
            {
                qualCal = new AtsQualityCalculator(examP, AtsQualityFlags.GoodBlow, settings.SpirometrySettings.GetQualityBitfield());
                ((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model).AtsQuality = (AtsQualityFlags)qualCal.Calculate((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model);
                TestAsyncCollectionViewModel.Selected.Model.IsBest = BestCriteria.None;
                CalculateTestAcceptability();
                TestAsyncCollectionViewModel.Selected?.UpdateAcceptabilitySummary();
                TestAsyncCollectionViewModel.RefreshView();
            }
            CalculateBestTestsForStage(TestAsyncCollectionViewModel.Selected.Model.Stage, false);
            CalculateInterpretation();
            CalculateTestAcceptability();
            CalculateReproducibilityResults();
        }
    }

    /// <summary>
    /// Exclusion is allowed for a selected forced test that is not an indicator entry and not
    /// already excluded, and only when more than one forced test in its stage is unchecked. With
    /// two such tests in stage 0 either may be excluded; with one left it is kept.
    /// </summary>
    public bool AllowExcludeSelected
    {
        get
        {
            var include = false;
            if (TestAsyncCollectionViewModel.Selected != null &&
                TestAsyncCollectionViewModel.Selected.Model.Type == TestType.ForcedSpirometry &&
                TestAsyncCollectionViewModel.Selected.Model.IsBest != BestCriteria.IndividualBest)
            {
                var testCount = 0;
                foreach (var vm in TestAsyncCollectionViewModel.Collection)
                {
                    if (vm.Model.Type == TestType.ForcedSpirometry &&
                        vm.Model.Stage == TestAsyncCollectionViewModel.Selected.Model.Stage &&
                        vm.ExcludeChecked == false)
                    {
                        testCount++;
                    }
                }

                if (testCount > 1 && TestAsyncCollectionViewModel.Selected.Model.Excluded == false)
                {
                    include = true;
                }
            }

            return include;
        }
    }

    /// <summary>
    /// Inclusion is allowed for any selected forced test that is currently flagged Excluded.
    /// </summary>
    public bool AllowIncludeSelected
    {
        get
        {
            var include = false;
            if (TestAsyncCollectionViewModel.Selected != null &&
                TestAsyncCollectionViewModel.Selected.Model.Type == TestType.ForcedSpirometry &&
                TestAsyncCollectionViewModel.Selected.Model.Excluded)
            {
                include = true;
            }

            return include;
        }
    }

    /// <summary>
    /// Sets ForceGoodQuality on the selected forced test, in memory for the live test or saved for
    /// a stored one. It then recomputes quality, best tests, interpretation, acceptability and
    /// reproducibility, and refreshes the row summaries.
    /// </summary>
    private void MarkAsGood()
    {
        if (LastLiveTest != null && LastLiveTest.Model != null &&
            LastLiveTest.Model == TestAsyncCollectionViewModel.Selected.Model && liveTestingViewModel != null)
        {
            TestAsyncCollectionViewModel.Selected.Model.ForceGoodQuality = true;
            LiveTestingViewModel.UpdateQuality((SpirometryForcedTest)LiveTestingViewModel.CurrentTest);
            var selected = TestAsyncCollectionViewModel.Selected;
            if (selected != null)
                selected.UpdateAcceptabilitySummary();
            CalculateBestTestsForStage(LiveTestingViewModel.Stage, false);
            TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
            CalculateInterpretation();
            CalculateTestAcceptability();
            CalculateReproducibilityResults();
            if (selected != null)
                selected.UpdateAcceptabilitySummary();
            TestAsyncCollectionViewModel.RefreshView();
        }
        else
        {
            // A stored test is saved with the override before any recalculation reads it.
            var test = TestAsyncCollectionViewModel.Selected.Model as SpirometryForcedTest;
            test.ForceGoodQuality = true;
            examService.ForcedTestRepository.Modify(test);
            if (LiveTestingViewModel != null)
            {
                LiveTestingViewModel.UpdateQuality((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model);
                CalculateBestTestsForStage(LiveTestingViewModel.Stage, false);
                TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
            }
            else
            {

                qualCal = new AtsQualityCalculator(examP, AtsQualityFlags.GoodBlow, settings.SpirometrySettings.GetQualityBitfield());
                ((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model).AtsQuality = (AtsQualityFlags)qualCal.Calculate((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model);
                CalculateTestAcceptability();
                CalculateBestTestsForStage(TestAsyncCollectionViewModel.Selected.Model.Stage, false);
                TestAsyncCollectionViewModel.Selected?.UpdateAcceptabilitySummary();
                TestAsyncCollectionViewModel.RefreshView();
            }

            CalculateInterpretation();
            CalculateTestAcceptability();
            CalculateReproducibilityResults();
            var selected = TestAsyncCollectionViewModel.Selected;
            if (selected != null)
                selected.UpdateAcceptabilitySummary();
            TestAsyncCollectionViewModel.RefreshView();
        }
    }

    /// <summary>
    /// Reverses MarkAsGood by clearing ForceGoodQuality. On the stored-test path with no live run,
    /// the best flag is also cleared before best tests are recomputed.
    /// </summary>
    private void UnMarkAsGood()
    {
        if (LastLiveTest != null && LastLiveTest.Model != null &&
            LastLiveTest.Model == TestAsyncCollectionViewModel.Selected.Model && liveTestingViewModel != null)
        {
            TestAsyncCollectionViewModel.Selected.Model.ForceGoodQuality = false;
            LiveTestingViewModel.UpdateQuality((SpirometryForcedTest)LiveTestingViewModel.CurrentTest);
            var selected = TestAsyncCollectionViewModel.Selected;
            if (selected != null)
                selected.UpdateAcceptabilitySummary();
            CalculateBestTestsForStage(LiveTestingViewModel.Stage, false);
            TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
            CalculateInterpretation();
            CalculateTestAcceptability();
            CalculateReproducibilityResults();
            if (selected != null)
                selected.UpdateAcceptabilitySummary();
            TestAsyncCollectionViewModel.RefreshView();
        }
        else
        {
            var test = TestAsyncCollectionViewModel.Selected.Model as SpirometryForcedTest;
            test.ForceGoodQuality = false;
            examService.ForcedTestRepository.Modify(test);
            if (LiveTestingViewModel != null)
            {
                LiveTestingViewModel.UpdateQuality((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model);
                CalculateBestTestsForStage(LiveTestingViewModel.Stage, false);
                TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
            }
            else
            {
                qualCal = new AtsQualityCalculator(examP, AtsQualityFlags.GoodBlow, settings.SpirometrySettings.GetQualityBitfield());
                ((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model).AtsQuality = (AtsQualityFlags)qualCal.Calculate((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model);
                TestAsyncCollectionViewModel.Selected.Model.IsBest = BestCriteria.None;
                CalculateTestAcceptability();
                CalculateBestTestsForStage(TestAsyncCollectionViewModel.Selected.Model.Stage, false);
                TestAsyncCollectionViewModel.Selected?.UpdateAcceptabilitySummary();
                TestAsyncCollectionViewModel.RefreshView();
            }

            CalculateInterpretation();
            CalculateTestAcceptability();
            CalculateReproducibilityResults();
            var selected = TestAsyncCollectionViewModel.Selected;
            if (selected != null)
                selected.UpdateAcceptabilitySummary();
            TestAsyncCollectionViewModel.RefreshView();
        }
    }

    /// <summary>
    /// When the live view model reports a LiveTestingState change, the properties derived from it
    /// are re-notified.
    /// </summary>
    private void LiveTestingViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "LiveTestingState")
        {
            NotifyPropertyChanged(() => IsReviewingLiveTest);
            NotifyPropertyChanged(() => IsInLiveTestMode);
            NotifyPropertyChanged(() => CanExamsBeSelected);
            NotifyPropertyChanged(() => IsPromptVisible);
            NotifyPropertyChanged(() => PromptText);
            NotifyPropertyChanged(() => ExamGrades);
        }
    }

    /// <summary>
    /// Replacing or clearing the live view model changes which commands and prompts apply, so every
    /// dependent property is re-notified.
    /// </summary>
    public LiveTestingViewModelBase LiveTestingViewModel
    {
        get { return liveTestingViewModel; }
        set
        {
            liveTestingViewModel = value;
            NotifyPropertyChanged(() => LiveTestingViewModel);

            NotifyPropertyChanged(() => IsReviewingLiveTest);
            NotifyPropertyChanged(() => CanExamsBeSelected);
            NotifyPropertyChanged(() => IsInLiveTestMode);
            NotifyPropertyChanged(() => IsPromptVisible);
            NotifyPropertyChanged(() => PromptText);
            NotifyPropertyChanged(() => IsEmptyExam);
            NotifyPropertyChanged(() => AllowAddForcedBase);
            NotifyPropertyChanged(() => AllowAddPost1);
            NotifyPropertyChanged(() => AllowAddPost2);
            NotifyPropertyChanged(() => AllowMarkGood);
            NotifyPropertyChanged(() => ExamGrades);
        }
    }

    /// <summary>
    /// Removal is offered only during live testing, for a selected test whose stage and type match
    /// the live run.
    /// </summary>
    public bool AllowRemoveSelected
    {
        get
        {
            var include = false;
            if (TestAsyncCollectionViewModel.Selected != null && TestAsyncCollectionViewModel.Collection.Count > 0 &&
                LiveTestingViewModel != null &&
                TestAsyncCollectionViewModel.Selected.Model.Stage == LiveTestingViewModel.Stage &&
                TestAsyncCollectionViewModel.Selected.Model.Type == LiveTestingViewModel.CurrentTest.Type)
            {
                include = true;
            }

            return include;
        }
    }

    /// <summary>
    /// The override is offered for a forced test that has neither the GoodBlow bit nor the
    /// SlowStart bit; for example, a test with SlowStart set never shows it. The getter also writes
    /// its result into the selected row's AllowOverride.
    /// </summary>
    public bool AllowMarkGood
    {
        get
        {
            var show = false;
            if (TestAsyncCollectionViewModel.Selected != null && TestAsyncCollectionViewModel.Selected.Model.Type == TestType.ForcedSpirometry)
            {
                var test = TestAsyncCollectionViewModel.Selected.Model as SpirometryForcedTest;
                show = true;
                if ((test.AtsQuality & AtsQualityFlags.GoodBlow) == AtsQualityFlags.GoodBlow)
                {
                    show = false;
                }
                if((test.AtsQuality & AtsQualityFlags.SlowStart) == AtsQualityFlags.SlowStart)
                    show = false;
            }

            TestAsyncCollectionViewModel.Selected.AllowOverride = show;

            return show;
        }
    }

    /// <summary>
    /// Requires IsReviewingLiveTest false, a non-empty list, and a forced selected test whose best
    /// flag is None. A test not marked ATS 2019 must have AtsQuality exactly equal to GoodBlow, so
    /// GoodBlow combined with any other bit fails. An ATS 2019 test needs FEV1 acceptable or usable
    /// and FVC acceptable or usable.
    /// </summary>
    public bool AllowSetBest
    {
        get
        {
            var include = false;

            if (IsReviewingLiveTest == false &&
                TestAsyncCollectionViewModel.Collection.Count > 0 &&
                TestAsyncCollectionViewModel.Selected.Model.IsBest != BestCriteria.IndividualBest &&
                TestAsyncCollectionViewModel.Selected.Model.IsBest != BestCriteria.UserBest &&
                TestAsyncCollectionViewModel.Selected.Model.IsBest != BestCriteria.UserBest &&
                TestAsyncCollectionViewModel.Selected.Model.IsBest == BestCriteria.None &&
                TestAsyncCollectionViewModel.Selected.Model.Type == TestType.ForcedSpirometry)
            {
                var test = TestAsyncCollectionViewModel.Selected.Model as SpirometryForcedTest;
                if (test.IsAts2019 == false)
                {
                    if (test.AtsQuality == AtsQualityFlags.GoodBlow)
                    {
                        include = true;
                    }
                }
                else
                {
                    if (test.IsFev1Acceptable || test.IsFev1Usable)
                    {
                        if (test.IsFvcAcceptable || test.IsFvcUsable)
                        {
                            include = true;
                        }
                    }
                }
            }

            return include;
        }
    }

    /// <summary>
    /// Counts model tests, including any indicator entries that CalculateBestTestsForStage has
    /// added.
    /// </summary>
    public bool IsEmptyExam { get { return base.Model.Tests.Count == 0; } }

    /// <summary>
    /// A forced base test may be added only to an exam that has a relaxed base test and no forced
    /// one. An empty exam gets false and uses StartCommand instead.
    /// </summary>
    public bool AllowAddForcedBase
    {
        get
        {
            if (base.Model.Tests.Count(t => t.Type == TestType.RelaxedSpirometry && t.Stage == 0) > 0)
            {
                return base.Model.Tests.Count(t => t.Type == TestType.ForcedSpirometry && t.Stage == 0) == 0;
            }

            return false;
        }
    }

    /// <summary>
    /// Stage-1 forced testing needs at least one forced base test and no forced stage-1 test yet.
    /// </summary>
    public bool AllowAddPost1
    {
        get
        {
            if (base.Model.Tests.Count(t => t.Stage == 0 && t.Type == TestType.ForcedSpirometry) > 0)
            {
                return base.Model.Tests.Count(t => t.Stage == 1 && t.Type == TestType.ForcedSpirometry) == 0;
            }

            return false;
        }
    }

    /// <summary>
    /// True while no base QC report is held. The live QC button uses it so the request runs only
    /// once per blow.
    /// </summary>
    public bool IsCaldemexQcNull { get { return this.CaldeMexQcBaseReport == null; } }
    /// <summary>
    /// Live-mode check: IsReviewingLiveTest is true, the list has a row, the selected test is
    /// forced, and both API key id and secret are non-blank.
    /// </summary>
    public bool IsCaldeMexApiConfiguredLiveMode
    {
        get
        {
            return IsReviewingLiveTest == true && TestAsyncCollectionViewModel.Collection.Count > 0 &&
                TestAsyncCollectionViewModel.Selected.Model.Type == TestType.ForcedSpirometry && !string.IsNullOrWhiteSpace(settings.SpirometryCaldemexSettings.CaldeMexApiKeyId) && !string.IsNullOrWhiteSpace(settings.SpirometryCaldemexSettings.CaldeMexApiKeySecret);
        }
    }

    /// <summary>
    /// Non-live check: IsReviewingLiveTest is false, the list has a row, and both key values are
    /// non-blank.
    /// </summary>
    public bool IsCaldeMexApiConfigured
    {
        get
        {
            return IsReviewingLiveTest == false && TestAsyncCollectionViewModel.Collection.Count > 0 && !string.IsNullOrWhiteSpace(settings.SpirometryCaldemexSettings.CaldeMexApiKeyId) && !string.IsNullOrWhiteSpace(settings.SpirometryCaldemexSettings.CaldeMexApiKeySecret);
        }
    }

    /// <summary>
    /// Stage-2 forced testing needs forced tests in stages 0 and 1 and none in stage 2.
    /// </summary>
    public bool AllowAddPost2
    {
        get
        {
            if (base.Model.Tests.Count(t => t.Stage == 0 && t.Type == TestType.ForcedSpirometry) > 0)
            {
                if (base.Model.Tests.Count(t => t.Stage == 1 && t.Type == TestType.ForcedSpirometry) > 0)
                {
                    return base.Model.Tests.Count(t => t.Stage == 2 && t.Type == TestType.ForcedSpirometry) == 0;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Relaxed stage 1 needs a relaxed base test and no stage-1 test of either type, so a forced
    /// stage-1 test also blocks it.
    /// </summary>
    public bool AllowAddPost1Relax
    {
        get
        {
            if (base.Model.Tests.Count(t => t.Stage == 0 && t.Type == TestType.RelaxedSpirometry) > 0)
            {
                return base.Model.Tests.Count(t => t.Stage == 1) == 0;
            }

            return false;
        }
    }

    /// <summary>
    /// Relaxed stage 2 needs relaxed tests in stages 0 and 1 and no stage-2 test of either type.
    /// </summary>
    public bool AllowAddPost2Relax
    {
        get
        {
            if (base.Model.Tests.Count(t => t.Stage == 0 && t.Type == TestType.RelaxedSpirometry) > 0)
            {
                if (base.Model.Tests.Count(t => t.Stage == 1 && t.Type == TestType.RelaxedSpirometry) > 0)
                {
                    return base.Model.Tests.Count(t => t.Stage == 2) == 0;
                }
            }

            return false;
        }
    }

    public bool AllowSaveExit
    {
        get
        {
            return false;
        }
    }

    private void ShowHowTo()
    {
        MessageBox.Show(this.resourceProvider.GetString("RelaxedHowTo"),
            this.resourceProvider.GetString("HowTo"), System.Windows.MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Both post-blow states count, so a rejected blow still keeps print, export and exit disabled
    /// until the run goes on or ends.
    /// </summary>
    public bool IsReviewingLiveTest
    {
        get
        {
            return LiveWorkflowState == LiveWorkflowState.ReviewingResults ||
                   LiveWorkflowState == LiveWorkflowState.RejectedLastBlow;
        }
    }

    /// <summary>
    /// Raised with the state notifications; true only while the exam has no tests.
    /// </summary>
    public bool ShowCalibrationWarning => base.Model.Tests.Count == 0;

    /// <summary>
    /// Pending notes exist whenever AddedExamNotes differs from the empty string.
    /// </summary>
    public bool IsExamNotesChanged
    {
        get { return AddedExamNotes != ""; }
    }


    public bool IsInLiveTestMode
    {
        get { return LiveWorkflowState == LiveWorkflowState.PerformingLiveBlow; }
    }

    public bool CanExamsBeSelected
    {
        get { return true; }
    }

    /// <summary>
    /// Turns a finished blow into a row: it copies the exam's ATS 2019 flag, lets the quality
    /// calculator update the exam for forced blows, and adds and selects the row. It then
    /// recomputes everything for the live stage and enters ReviewingResults. Nothing is stored
    /// here; Accept does that.
    /// </summary>
    private void LiveTestingViewModelOnBlowComplete(object sender, EventArgs eventArgs)
    {
        SelectedExamTab = (int)ExamNotesTabs.Data;

        LiveTestingViewModel.CurrentTest.IsAts2019 = base.Model.isAts2019;
        

        if (LiveTestingViewModel.CurrentTest.Type == TestType.ForcedSpirometry)
        {
            this.qualCal.UpdateExamForQuality(base.Model);
        }
        // The new row is selected before the calculations, so they and AllowMarkGood below see it.
        LastLiveTest = TestAsyncCollectionViewModel.AddTest(LiveTestingViewModel.CurrentTest);
        TestAsyncCollectionViewModel.Selected = LastLiveTest;
        CalculateTestAcceptability();
        CalculateBestTestsForStage(LiveTestingViewModel.Stage, true);
        CalculateInterpretation();
        TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStageLiveTesting(LiveTestingViewModel.Stage);
        CalculateReproducibilityResults();
        LiveWorkflowState = LiveWorkflowState.ReviewingResults;

        // Reading AllowMarkGood sets the selected row's AllowOverride as a side effect; the
        // returned value is not used.
        var markgood = this.AllowMarkGood;

        // For a forced blow with acceptable FEV1, a warning appears when its FEV1 is below 80 % of
        // the highest FEV1 among earlier forced tests of the same stage. A best of 3.5 gives a
        // limit of 2.8, so 2.6 warns and 3.0 does not. With no earlier tests the limit is 0 and no
        // warning appears.
        if (LiveTestingViewModel.CurrentTest.Type == TestType.ForcedSpirometry)
        {
            var fev1Acc = TestAsyncCollectionViewModel.Selected.Model.IsFev1Acceptable;
            if (fev1Acc)
            {
                List<ITest> expTests = TypedModel.Tests.Where(t => t.Type == TestType.ForcedSpirometry && t.Stage == TestAsyncCollectionViewModel.Selected.Model.Stage && t.DateTime < TestAsyncCollectionViewModel.Selected.Model.DateTime).ToList<ITest>();
                double max = 0;
                foreach (ITest test in expTests)
                {
                    var m = ((SpirometryForcedTest)test).GetMeasurement(SpirometryParameter.Fev1).Value;
                    if (m > max)
                        max = m;
                }
                max *= 0.8;

                var m1 = ((SpirometryForcedTest)TestAsyncCollectionViewModel.Selected.Model).GetMeasurement(SpirometryParameter.Fev1).Value;
                if (m1 < max)
                {
                    // The message box runs on its own thread, so this handler returns without
                    // waiting for it to be dismissed.
                    Thread t = new Thread((ThreadStart)delegate
                    {
                        System.Windows.Forms.MessageBox.Show(resourceProvider.GetString("WarningFev1LessThanEightyPercent"));
                    });
                    t.Start();
                }
            }
        }
    }

    /// <summary>
    /// A cancelled blow returns to ReviewingResults when rows of the last requested stage and type
    /// exist. Otherwise the run ends, and the live view model is disposed and cleared.
    /// </summary>
    private void LiveTestingViewModelOnBlowCanceled(object sender, EventArgs eventArgs)
    {
        this.LiveWorkflowState = TestAsyncCollectionViewModel.Collection.Count(t => t.Model.Stage == this.lastTestStage && t.Model.Type == this.lastTestType) > 0
            ? LiveWorkflowState.ReviewingResults
            : LiveWorkflowState.Normal;

        if (LiveWorkflowState == LiveWorkflowState.Normal)
        {
            LiveTestingViewModel.Dispose();
            LiveTestingViewModel = null;
        }
    }

    /// <summary>
    /// CalculateInterpretation clears and refills this collection in place, so bindings keep the
    /// same instance.
    /// </summary>
    public ICollection<InterpretationViewModel> Interpretations { get; set; }

    /// <summary>
    /// Replaced as a whole on each calculation, which is why the setter notifies.
    /// </summary>
    public ICollection<ReproducibilityResult> ReproResults
    {
        get { return reproResults; }
        set
        {
            reproResults = value;
            NotifyPropertyChanged(() => ReproResults);
        }
    }

    /// <summary>
    /// Each read replaces the literal "FEV1" and "FVC" in the grade messages with the localized
    /// parameter names before returning the collection.
    /// </summary>
    public ICollection<Ats2019ExamGradeResult> ExamGrades
    {
        get
        {
            foreach (var g in examGrades)
            {
                g.Message = g.Message.Replace("FEV1", this.resourceProvider.GetString( "ParamFev1" ) );
                g.Message = g.Message.Replace("FVC", this.resourceProvider.GetString("ParamFvc"));
            }

            return examGrades;
        }
        set
        {
            examGrades = value;
            NotifyPropertyChanged(() => ExamGrades);
        }
    }

    /// <summary>
    /// A newly selected row is shown with the exam's predicted values and graph scales. Its handler
    /// is detached and reattached so it is subscribed only once, and its exclude and override
    /// permissions are set.
    /// </summary>
    private void TestAsyncCollectionViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
    {
        if (propertyChangedEventArgs.PropertyName == "Selected" && TestAsyncCollectionViewModel.Selected != null)
        {
            var testVm = TestAsyncCollectionViewModel.Selected;
            if (testVm != null)
            {
                testVm.Show();
                testVm.SetPredictedValueList(normalValueList);
                testVm.SetGraphScales(TypedModel, examP, this.normalValueSet);
                testVm.PropertyChanged -= testVm_PropertyChanged;
                testVm.PropertyChanged += testVm_PropertyChanged;
                testVm.AllowExclude = AllowExcludeSelected || AllowIncludeSelected;
                testVm.AllowOverride = AllowMarkGood;
            }
        }

        // "Model" arrives after the collection is repopulated. The selection is restored either to
        // the remembered reference or to the last test, and then the stored CaldeMex reports are
        // loaded.
        if (propertyChangedEventArgs.PropertyName == "Model")
        {
            if (SelectLastViewed == true)
            {
                TestAsyncCollectionViewModel.SelectReference(LastSelected);
                SelectLastViewed = false;
            }
            else if (SelectLastInCollection == true)
            {
                TestAsyncCollectionViewModel.SelectLast();
                SelectLastInCollection = false;
            }

            this.SetCaldeMexReports(this.TypedModel);
        }
    }

    /// <summary>
    /// Routes row changes. ExpOnlyMode recomputes display values for the row's stage. The override
    /// checkbox calls MarkAsGood or UnMarkAsGood, and the exclude checkbox calls ExcludeTest or
    /// IncludeTest.
    /// </summary>
    private void testVm_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "ExpOnlyMode")
        {
            var testVm = TestAsyncCollectionViewModel.Selected;
            if (testVm != null)
            {
                TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(testVm.Model.Stage);
            }
        }

        if (e.PropertyName == "OverrideChecked")
        {
            var testVm = TestAsyncCollectionViewModel.Selected;
            if (testVm != null)
            {
                if (testVm.OverrideChecked)
                {
                    MarkAsGood();
                }
                else
                {
                    UnMarkAsGood();
                }
            }
        }

        if (e.PropertyName == "ExcludeChecked")
        {
            var testVm = TestAsyncCollectionViewModel.Selected;
            if (testVm != null)
            {
                if (testVm.ExcludeChecked)
                {
                    ExcludeTest();
                }
                else
                {
                    IncludeTest();
                }
            }
        }
    }

    /// <summary>
    /// After a rejected blow nothing is stored and the next blow starts at once. Otherwise the test
    /// is accepted, and the next blow starts directly while the test is under 15 minutes old. A
    /// test at 10:00 continues directly until 10:15; after that the operator must confirm.
    /// </summary>
    private void AcceptAndNext()
    {
        if (LiveWorkflowState == LiveWorkflowState.RejectedLastBlow)
        {
            Next();
        }
        else
        {
            Accept();

            if (this.LiveTestingViewModel.CurrentTest.DateTime.AddMinutes(15) > DateTime.Now)
            {
                Next();
            }
            else if (MessageBox.Show(this.resourceProvider.GetString("WarningAddBdTimeTooLong"), "", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Next();
            }
        }
    }

    /// <summary>
    /// After confirmation, the last live row is dropped only from the list, since Accept has not
    /// stored it. The last row is then selected and the stage recomputed. RejectedLastBlow then
    /// blocks a second reject until the next blow.
    /// </summary>
    private void RejectAndNext()
    {
        if (MessageBox.Show(this.resourceProvider.GetString("TestRejectConfirm"), "", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            TestAsyncCollectionViewModel.RemoveTest(LastLiveTest);
            TestAsyncCollectionViewModel.SelectLast();
            CalculateBestTestsForStage(LiveTestingViewModel.Stage, false);
            TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
            CalculateInterpretation();
            CalculateTestAcceptability();
            CalculateReproducibilityResults();

            LiveWorkflowState = LiveWorkflowState.RejectedLastBlow;
        }
    }

    /// <summary>
    /// Starts another blow after checking the device. Held report bytes are cleared. The live view
    /// model is reused when present; otherwise StartTest rebuilds it from the last type and stage.
    /// </summary>
    private void Next()
    {
        if (!Device.Instance.isConnected())
        {
            MessageBox.Show(this.resourceProvider.GetString("SpiroConnectNotFoundSwitchOnQuestion"),
                this.resourceProvider.GetString("Error"), System.Windows.MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        this.CaldeMexQcBaseReport = null;
        this.CaldeMexQcPostReport = null;
        this.CaldeMexPftReport = null;

        this.updateQcNow = true;

        if (LiveTestingViewModel != null)
        {
            LiveTestingViewModel.Clear();
            LiveTestingViewModel.StartBlow();
        }
        else
        {
            StartTest(this.lastTestType, this.lastTestStage);
        }

        LiveWorkflowState = LiveWorkflowState.PerformingLiveBlow;
    }

    /// <summary>
    /// Stores the current live blow. When the model holds exactly one test, that test is the first
    /// accepted one, so the exam record is added first. The first blow (Count 1) adds both exam and
    /// test; the second adds only the test.
    /// </summary>
    private void Accept()
    {
        if (LiveTestingViewModel != null)
        {
            if (TypedModel.Tests.Count == 1)
            {
                AddExamToDatabase();
            }

            // A blow whose measurements RemoveSelectedTest cleared is not stored.
            if (liveTestingViewModel.CurrentTest.Measurements.Count > 0)
                AddTestToDatabase(LiveTestingViewModel.CurrentTest);

            // Pending notes are merged and saved as in SaveNotes, but only when notes were added.
            if (IsExamNotesChanged)
            {
                this.origNotes = TypedModel.ExamNotes;
                if (ExamNotes == null || ExamNotes.EndsWith("\n"))
                    ExamNotes += AddedExamNotes;
                else
                    ExamNotes += "\n" + AddedExamNotes;
                AddedExamNotes = "";
                UpdateExamToDatabase();
            }
        }

        this.ShowTemp = Visibility.Collapsed;
    }

    /// <summary>
    /// An exam older than 24 hours needs confirmation before a forced base blow. An exam from 25
    /// hours ago prompts; one from 2 hours ago starts directly.
    /// </summary>
    private void CheckThenStartBaseForced()
    {
        if (base.Model.DateTime.AddHours(24) < DateTime.Now)
        {
            if (MessageBox.Show(this.resourceProvider.GetString("OldExamWarning"), "", System.Windows.MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                StartTest(TestType.ForcedSpirometry, 0);
            }
        }
        else
        {
            StartTest(TestType.ForcedSpirometry, 0);
        }

    }

    /// <summary>
    /// Plain access to updateQcNow, with no change notification.
    /// </summary>
    public bool UpdateQcNow
    {
        get { return updateQcNow; }
        set { updateQcNow = value; }
    }

    /// <summary>
    /// Non-null while a live QC request is pending, so a second click schedules nothing until the
    /// tick resets it.
    /// </summary>
    DispatcherTimer UpdateCaldemexQcReportTimer;

    /// <summary>
    /// Sets the busy text and defers the request with a 5 ms timer, so the busy prompt can render
    /// before the blocking web call runs on the UI thread.
    /// </summary>
    private void UpdateCaldemexQcReport()
    {
        if (UpdateCaldemexQcReportTimer == null)
        {
            this.BusyVm.BusyText = this.resourceProvider.GetString("CaldemexWaitPrompt");
            UpdateCaldemexQcReportTimer = new DispatcherTimer();
            UpdateCaldemexQcReportTimer.Interval = TimeSpan.FromMilliseconds(5);
            UpdateCaldemexQcReportTimer.Tick += UpdateCaldemexQcReportTimer_Tick;
            UpdateCaldemexQcReportTimer.Start();
        }
    }

    /// <summary>
    /// Stops the timer and finds which forced stages exist. With a base test and no stage-1 test it
    /// posts a stage 0 session. With a stage-1 test it posts a stage 1 session. The report PDF
    /// arrives as base64 text, and errors are reported without skipping the clean-up.
    /// </summary>
    private void UpdateCaldemexQcReportTimer_Tick(object sender, EventArgs e)
    {
        UpdateCaldemexQcReportTimer.Stop();
        var t = TestAsyncCollectionViewModel.Selected;
        var hasBase = false;
        var hasPost = false;
        foreach (var s in TypedModel.Tests)
        {
            if (s.Stage == 0 && s.Type == TestType.ForcedSpirometry)
                hasBase = true;
            if (s.Stage == 1 && s.Type == TestType.ForcedSpirometry)
                hasPost = true;
        }

        if (hasBase == true && hasPost == false)
        {
            try
            {
                var qReportClient = new QualityControlClient(
                        settings.SpirometryCaldemexSettings.CaldeMexApiKeyId,
                        settings.SpirometryCaldemexSettings.CaldeMexApiKeySecret,
                        settings.SpirometryCaldemexSettings.CaldeMexQcBaseAddress);

                var report = qReportClient.PostSession(TypedModel, 0);
                var bytes = Convert.FromBase64String(report.pdf);

                this.CaldeMexQcBaseReport = bytes;
            }
            catch (Exception ex)
            {
                this.exceptionReporter.ReportException(ex);
            }

        }
        if (hasPost == true)
        {
            try
            {
                var qReportClient = new QualityControlClient(
                        settings.SpirometryCaldemexSettings.CaldeMexApiKeyId,
                        settings.SpirometryCaldemexSettings.CaldeMexApiKeySecret,
                        settings.SpirometryCaldemexSettings.CaldeMexQcBaseAddress);

                var report = qReportClient.PostSession(TypedModel, 1);
                var bytes = Convert.FromBase64String(report.pdf);

                this.CaldeMexQcBaseReport = bytes;
            }
            catch (Exception ex)
            {
                this.exceptionReporter.ReportException(ex);
            }
        }

        // Clearing the reference lets the next request schedule a new timer.
        UpdateCaldemexQcReportTimer = null;
        this.BusyVm.ClearBusy();
    }

    DispatcherTimer UpdateCaldemexReportsTimer;

    private void UpdateCaldemexReports()
    {
        if (UpdateCaldemexReportsTimer == null)
        {
            this.BusyVm.BusyText = this.resourceProvider.GetString("CaldemexWaitPrompt");
            UpdateCaldemexReportsTimer = new DispatcherTimer();
            UpdateCaldemexReportsTimer.Interval = TimeSpan.FromMilliseconds(5);
            UpdateCaldemexReportsTimer.Tick += UpdateCaldemexReportsTimer_Tick;
            UpdateCaldemexReportsTimer.Start();
        }
    }

    /// <summary>
    /// Each request has its own try, so one failure does not block the rest. Every success stores
    /// the decoded PDF on this view model and on the exam, and the exam is saved once if anything
    /// changed. A base-only exam posts QC stage 0 and the PFT report and skips QC stage 1.
    /// </summary>
    private void UpdateCaldemexReportsTimer_Tick(object sender, EventArgs e)
    {
        UpdateCaldemexReportsTimer.Stop();
        var hasBase = false;
        var hasPost = false;
        foreach (var s in TypedModel.Tests)
        {
            if (s.Stage == 0 && s.Type == TestType.ForcedSpirometry)
                hasBase = true;
            if (s.Stage == 1 && s.Type == TestType.ForcedSpirometry)
                hasPost = true;

        }

        var hasChange = false;

        if (hasBase == true)
        {
            try
            {
                var qReportClient = new QualityControlClient(
                        settings.SpirometryCaldemexSettings.CaldeMexApiKeyId,
                        settings.SpirometryCaldemexSettings.CaldeMexApiKeySecret,
                        settings.SpirometryCaldemexSettings.CaldeMexQcBaseAddress);

                var report = qReportClient.PostSession(TypedModel, 0);
                var bytes = Convert.FromBase64String(report.pdf);

                this.CaldeMexQcBaseReport = bytes;
                this.TypedModel.CaldeMexQcBaseReport = bytes;
                hasChange = true;
            }
            catch (Exception ex)
            {
                this.exceptionReporter.ReportException(ex);
            }

        }
        if (hasPost == true)
        {
            try
            {
                var qReportClient = new QualityControlClient(
                        settings.SpirometryCaldemexSettings.CaldeMexApiKeyId,
                        settings.SpirometryCaldemexSettings.CaldeMexApiKeySecret,
                        settings.SpirometryCaldemexSettings.CaldeMexQcBaseAddress);

                var report = qReportClient.PostSession(TypedModel, 1);
                var bytes = Convert.FromBase64String(report.pdf);

                this.CaldeMexQcPostReport = bytes;
                this.TypedModel.CaldeMexQcPostReport = bytes;
                hasChange = true;
            }
            catch (Exception ex)
            {
                this.exceptionReporter.ReportException(ex);
            }
        }

        if ( hasBase == true) //always do if a base test is attempted
        {
            try
            {
                // The PFT request also passes the UI culture from the general settings.
                var qReportClient = new CaldeMex.PFT.PftReportClient(
                        settings.SpirometryCaldemexSettings.CaldeMexApiKeyId,
                                settings.SpirometryCaldemexSettings.CaldeMexApiKeySecret,
                                this.settings.GeneralSettings.UiCulture,
                                settings.SpirometryCaldemexSettings.CaldeMexPftBaseAddress);

                var report = qReportClient.PostReport(TypedModel);
                var bytes = Convert.FromBase64String(report.pdf);
                this.CaldeMexPftReport = bytes;
                this.TypedModel.CaldeMexPftReport = bytes;
                hasChange = true;
            }
            catch (Exception ex)
            {
                this.exceptionReporter.ReportException(ex);
            }
        }

        if(hasChange)
            this.examService.UpdateExamination( this.TypedModel );
        UpdateCaldemexReportsTimer = null;
        this.BusyVm.ClearBusy();
    }

    private void Print()
    {
        // With no CaldeMex reports the native print preview is used. Otherwise all reports are merged
        // into one PDF preview.
        if (this.TypedModel.CaldeMexPftReport == null && this.TypedModel.CaldeMexQcBaseReport == null && this.TypedModel.CaldeMexQcPostReport == null)
        {
            // On the native path, notes are saved first and, unless UserBest selection is
            // configured, best tests for all stages are recomputed before the print document is
            // built.
            SaveNotes();

            if (this.settings.SpirometrySettings.ForcedBestCriteria != ForcedBestCriteria.UserBest)
            {
                CalculateBestTestsForStage(0, true);
                CalculateBestTestsForStage(1, true);
                CalculateBestTestsForStage(2, true);
            }

            // The application name and version printed on the report come from AssemblyProperties
            // for this assembly.
            var properties = new AssemblyProperties(Assembly.GetAssembly(GetType()));

            var printDocument = new ExamPrintDocument(examP, TypedModel, normalValueSet, settings,
                properties.ApplicationName, properties.LorvetorVersionString, this.resourceProvider);
            var printDialog = new EnhancedPrintPreviewDialog {Document = printDocument, WindowState = System.Windows.Forms.FormWindowState.Maximized};
            printDialog.ShowDialog();
            // After the dialog closes, the trend graph's printing flag is cleared and the graph
            // returns to its full date range.
            trendVM.TrendGraph.WeArePrinting = false;
            trendVM.TrendGraph.SetToFullDateRange();
        }
        else
        {
            PdfAllReportsWithSave(false);
        }
    }

    /// <summary>
    /// Non-null while a PDF merge is pending.
    /// </summary>
    DispatcherTimer PdfAllReportsTimer;

    private void PdfAllReports()
    {
        PdfAllReportsWithSave(true);
    }

    /// <summary>
    /// Asks for an XLSX file name and exports on a thread-pool task, so the UI stays responsive.
    /// The busy text is cleared in finally whether the export works or fails. A cancelled dialog
    /// does nothing.
    /// </summary>
    private async Task GenerateXlsReport()
    {
        var saveDialog = this.ShowFilePrompt("XLSX");
        if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            try
            {
                this.BusyVm.BusyText = this.resourceProvider.GetString("WaitReportGeneration");
                var exam = this.TypedModel as SpirometryExamination;
                var exporter = new ExcelExaminationExporter(this.settings, this.resourceProvider);
                await Task.Run(() => exporter.Export(saveDialog.FileName, exam, this.normalValueSet, true));
            }
            catch (Exception ex)
            {
                this.exceptionReporter.ReportException(ex);
            }
            finally
            {
                this.BusyVm.ClearBusy();
            }
        }
    }
   
    /// <summary>
    /// Records whether to save or preview, then defers the work by 5 ms so the busy prompt can
    /// show. If a merge is already pending, only the flag changes and the pending tick uses the
    /// latest value.
    /// </summary>
    private void PdfAllReportsWithSave(bool save)
    {
        PdfAllReports_Save = save;

        if (PdfAllReportsTimer == null)
        {
            this.BusyVm.BusyText = this.resourceProvider.GetString("WaitReportGeneration");
            PdfAllReportsTimer = new DispatcherTimer();
            PdfAllReportsTimer.Interval = TimeSpan.FromMilliseconds(5);
            PdfAllReportsTimer.Tick += PdfAllReportsTimer_Tick;
            PdfAllReportsTimer.Start();
        }
    }

    bool PdfAllReports_Save;
        
    /// <summary>
    /// Collects every report PDF and merges them. The result is either saved to a chosen file and
    /// opened, or shown in a print preview. The clean-up at the end always runs.
    /// </summary>
    private void PdfAllReportsTimer_Tick(object sender, EventArgs e)
    {
        PdfAllReportsTimer.Stop();

        var files = GetSpirometryQcPftReports();

        // A failed merge is reported and skips saving and preview, not the clean-up at the end.
        byte[] mergedPdfs = null;
        try
        {
            mergedPdfs = MergePdfs(files);
        }
        catch (Exception ex)
        {
            this.exceptionReporter.ReportException(ex);
        }

        if (mergedPdfs != null && PdfAllReports_Save)
        {
            var saveDialog = ShowFilePrompt("PDF", this.resourceProvider.GetString("PdfFileFilter"));

            if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // The merged bytes are reopened with PdfSharp and written to the chosen path.
                    using (var ms = new MemoryStream(mergedPdfs))
                    {
                        var document = PdfSharp.Pdf.IO.PdfReader.Open(ms);
                        document.Save(saveDialog.FileName);
                    }                      

                    try
                    {
                        // Opening the saved file has its own try, so a failure to open is reported
                        // with the PdfViewError text rather than as a save failure.
                        Process.Start(saveDialog.FileName);
                    }
                    catch (Exception ex)
                    {
                        var openPdfError = new Exception(SpiroConnect.Properties.Resources.PdfViewError, ex);
                        this.exceptionReporter.ReportException(openPdfError);
                    }
                }
                catch (Exception ex)
                {
                    this.exceptionReporter.ReportException(ex);
                }
            }
        }
        else if (mergedPdfs != null)
        {
            try
            {
                var ppp = new PdfPrintPreview(mergedPdfs);
                ppp.ShowDialog();
            }
            catch (Exception ex)
            {
                this.exceptionReporter.ReportException(ex);
            }
        }
        // The timer reference is cleared so the next request can schedule a new merge. The trend
        // graph leaves print mode as it does after native printing.
        PdfAllReportsTimer = null;
        this.BusyVm.ClearBusy();
        trendVM.TrendGraph.WeArePrinting = false;
        trendVM.TrendGraph.SetToFullDateRange();
    }

    /// <summary>
    /// Builds, but does not show, a save dialog named after the exam's report file name with the
    /// given default extension. The filter is set only when a translated filter is passed.
    /// </summary>
    private System.Windows.Forms.SaveFileDialog ShowFilePrompt(string defaultExtension,string translatedFilter = null)
    {
        var reportName = ExcelExaminationExporter.GetReportFileName(TypedModel);
        var saveDialog = new System.Windows.Forms.SaveFileDialog
        {
            DefaultExt = defaultExtension,
            AddExtension = true,
            SupportMultiDottedExtensions = false,
            FileName = reportName
        };

        if(translatedFilter != null)
            saveDialog.Filter = translatedFilter;

        return saveDialog;
    }

    /// <summary>
    /// Returns the PDFs in merge order: the native exam printout rendered to PDF, then the PFT
    /// report, the base QC report and the post QC report, each only if present. Notes are saved
    /// first so the printout includes them. A part that fails is reported and skipped.
    /// </summary>
    private List<byte[]> GetSpirometryQcPftReports()
    {
        var reports = new List<byte[]>();

        SaveNotes();

        var properties = new AssemblyProperties(Assembly.GetAssembly(GetType()));

        var printDocument = new ExamPrintDocument(examP, TypedModel, normalValueSet, settings,
            properties.ApplicationName, properties.LorvetorVersionString, this.resourceProvider);
        try
        {
            var pdfPrintDocumentCreator = new PdfPrintDocumentCreator();
            var b = pdfPrintDocumentCreator.Create(printDocument, false);
            if (b != null)
                reports.Add(b);
        }
        catch (Exception ex)
        {
            this.exceptionReporter.ReportException(ex);
        }

        try
        {
            if (this.TypedModel.CaldeMexPftReport != null)
                reports.Add(this.TypedModel.CaldeMexPftReport);
        }
        catch (Exception ex2)
        {
            this.exceptionReporter.ReportException(ex2);
        }

        try
        {
            if (this.TypedModel.CaldeMexQcBaseReport != null)
                reports.Add(this.TypedModel.CaldeMexQcBaseReport);
        }
        catch (Exception ex3)
        {
            this.exceptionReporter.ReportException(ex3);
        }

        try
        {
            if (this.TypedModel.CaldeMexQcPostReport != null)
                reports.Add(this.TypedModel.CaldeMexQcPostReport);
        }
        catch (Exception ex4)
        {
            this.exceptionReporter.ReportException(ex4);
        }

        return reports;
    }

    /// <summary>
    /// Copies every page of each input, in list order, into one new document; inputs of 3 and 2
    /// pages give 5 pages. All input streams are disposed in finally. Any failure surfaces as a new
    /// Exception carrying the original message, which the caller reports.
    /// </summary>
    private byte[] MergePdfs(List<byte[]> files)
    {
        Byte[] mergedPdfBytes = null;
        List<Stream> streamList = new List<Stream>();
        try
        {
            foreach (Byte[] file in files)
            {
                streamList.Add(new MemoryStream(file));
            }
            using (PdfSharp.Pdf.PdfDocument outPdfDocument = new PdfSharp.Pdf.PdfDocument())
            {
                foreach (Stream stream in streamList)
                {
                    // Import mode is the PdfSharp open mode that lets pages be added to another
                    // document.
                    PdfSharp.Pdf.PdfDocument inPdfDocument = PdfSharp.Pdf.IO.PdfReader.Open(stream, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    for (int x = 0; x < inPdfDocument.PageCount; x++)
                    {
                        outPdfDocument.AddPage(inPdfDocument.Pages[x]);
                    }
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    outPdfDocument.Save(ms, false);
                    mergedPdfBytes = ms.ToArray();
                }
            }
        }
        catch (Exception objException)
        {
            throw new Exception(objException.Message);
        }
        finally
        {
            foreach (Stream stream in streamList)
            {
                stream.Dispose();
            }
        }
        return mergedPdfBytes;
    }

    /// <summary>
    /// Relies on AllowAddPost1 guaranteeing a forced base test, because Last() throws on an empty
    /// sequence. An exam older than 24 hours asks first. Otherwise, if the newest forced base test
    /// is under 15 minutes old, the operator confirms the short wait. A base test at 10:00 prompts
    /// at 10:10 and starts directly at 10:20.
    /// </summary>
    private void CheckThenStartPost1Forced()
    {
        var hadRecentBase = false;
        var latestBase = TypedModel.Tests.Where(t => t.Stage == 0 && t.Type == TestType.ForcedSpirometry).OrderBy(o => o.DateTime).Last();
        if (latestBase.DateTime.AddMinutes(15) > System.DateTime.Now)
        {
            hadRecentBase = true;
        }

        if (base.Model.DateTime.AddHours(24) < DateTime.Now)
        {
            if (MessageBox.Show(this.resourceProvider.GetString("OldExamWarning"), "", System.Windows.MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                StartTest(TestType.ForcedSpirometry, 1);
            }
        }
        else if (hadRecentBase)
        {
            if (MessageBox.Show(this.resourceProvider.GetString("WarningBdWaitTimeNotMet"), "", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                StartTest(TestType.ForcedSpirometry, 1);
            }
        }
        else
        {
            StartTest(TestType.ForcedSpirometry, 1);
        }
    }

    /// <summary>
    /// Stage-2 forced testing applies only the 24-hour old-exam confirmation, as do both relaxed
    /// post-stage starts below.
    /// </summary>
    private void CheckThenStartPost2Forced()
    {
        if (base.Model.DateTime.AddHours(24) < DateTime.Now)
        {
            if (MessageBox.Show(this.resourceProvider.GetString("OldExamWarning"), "", System.Windows.MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                StartTest(TestType.ForcedSpirometry, 2);
            }
        }
        else
        {
            StartTest(TestType.ForcedSpirometry, 2);
        }
    }

    private void CheckThenStartPost1Relaxed()
    {
        if (base.Model.DateTime.AddHours(24) < DateTime.Now)
        {
            if (MessageBox.Show(this.resourceProvider.GetString("OldExamWarning"), "", System.Windows.MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                StartTest(TestType.RelaxedSpirometry, 1);
            }
        }
        else
        {
            StartTest(TestType.RelaxedSpirometry, 1);
        }
    }

    private void CheckThenStartPost2Relaxed()
    {
        if (base.Model.DateTime.AddHours(24) < DateTime.Now)
        {
            if (MessageBox.Show(this.resourceProvider.GetString("OldExamWarning"), "", System.Windows.MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                StartTest(TestType.RelaxedSpirometry, 2);
            }
        }
        else
        {
            StartTest(TestType.RelaxedSpirometry, 2);
        }
    }

    /// <summary>
    /// After confirmation, captures the live stage and type, accepts the current blow, settles best
    /// tests, and disposes the live view model. It then adds the exam to the trend, returns to
    /// Normal, optionally writes device details into the notes, and offers new reports.
    /// </summary>
    private void AcceptAndDone()
    {
        if (MessageBox.Show(this.resourceProvider.GetString("FinishedAddingTestsPrompt"), "", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            this.NotesTabVisibility = Visibility.Visible;
            // Defaults to forced stage 0 when no live view model exists. The values are read
            // before Accept and before disposal clear them.
            var curStage = 0;
            var curTestType = TestType.ForcedSpirometry;

            if (LiveTestingViewModel != null)
            {
                curStage = LiveTestingViewModel.Stage;
                curTestType = LiveTestingViewModel.CurrentTest.Type;
            }

            Accept();

            // With UserBest selection, the forced calculator is asked again for the stage's
            // indicator test, which is added as a row only outside live blow mode.
            if (settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.UserBest)
            {
                if (LiveTestingViewModel != null)
                {
                    var bestTest = forcedBestTestCalculator.SetBestTestForStage(LiveTestingViewModel.Stage, false);
                    if (bestTest != null && IsInLiveTestMode == false)
                    {
                        TestAsyncCollectionViewModel.AddTest(bestTest);
                    }

                    TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
                }
                CalculateInterpretation();
                CalculateTestAcceptability();
                CalculateReproducibilityResults();
            }
            else
            {
                // With any other best criteria no extra calculation runs, and the selected row is
                // shown again.
                var testVm = TestAsyncCollectionViewModel.Selected;
                testVm?.Show();
            }

            if (LiveTestingViewModel != null)
            {
                TestAsyncCollectionViewModel.RecalculateDisplayMeasurementsForStage(LiveTestingViewModel.Stage);
                LiveTestingViewModel.Dispose();
                LiveTestingViewModel = null;

                // Only runs that had a live view model add the exam to the trend.
                trendVM.AddExamToTrend(base.Model);
            }

            LiveWorkflowState = LiveWorkflowState.Normal;

            // With RecordUnitDetailsInExamNotes, one line goes into the pending notes. It holds
            // the test type, the Base resource or the PostBd resource followed by 1 or 2, the
            // serial number, the last calibration check date and, when Ok or OutOfRange, the
            // calibration result. SaveNotes then stores it.
            if(settings.SpirometrySettings.RecordUnitDetailsInExamNotes == true)
            {
                var strAdd = "";
                if(curTestType == TestType.ForcedSpirometry)
                {
                    strAdd = resourceProvider.GetString("TestTypeForced");
                }
                else
                {
                    strAdd = resourceProvider.GetString("TestTypeRelaxed");
                }
                if (curStage == 0)
                {
                    strAdd += " " + resourceProvider.GetString("Base") + ": ";
                }
                else if (curStage == 1)
                {
                    strAdd += " " + resourceProvider.GetString("PostBd") + "1: ";
                }
                else if (curStage == 2)
                {
                    strAdd += " " + resourceProvider.GetString("PostBd") + "2: ";
                }
                string sLastCheck = "";
                if (Device.Instance.CalibValidity == (int)SpiroConnect.Common.DataAccess.CalibValidity.Ok)
                {
                    sLastCheck = " - " + resourceProvider.GetString("CalibrationResultOk");
                }
                else if (Device.Instance.CalibValidity == (int)SpiroConnect.Common.DataAccess.CalibValidity.OutOfRange)
                {
                    sLastCheck = " - " + resourceProvider.GetString("CalibrationResultOutOfRange");
                }
                // Substring(7) keeps the serial number from its eighth character on. The "U"
                // format writes the check date as a universal full date and time.
                strAdd += resourceProvider.GetString("SerialNumber") + " SN" + Device.Instance.serialNumber.Substring(7) + " " + resourceProvider.GetString("LastCalibrationCheck") + ": " + Device.Instance.lastCalibCheckDate.ToString("U") + sLastCheck + "\n";
                if (ExamNotes == null || ExamNotes.EndsWith("\n"))
                    AddedExamNotes += strAdd;
                else
                    AddedExamNotes += "\n" + strAdd;
                SaveNotes();
            }

                // True when any forced test exists in the stage just finished. This decides
                // whether new CaldeMex reports are offered.
                var forcedBase = false;
                foreach (var s in TypedModel.Tests)
                {
                    if (s.Stage == curStage && s.Type == TestType.ForcedSpirometry)
                        forcedBase = true;
                }

                // Reports are offered only when the API keys are set and the finished stage has a
                // forced test. The check runs after the state has returned to Normal. Held QC
                // bytes are cleared before asking.
                if (this.IsCaldeMexApiConfigured && forcedBase)
                {
                    this.CaldeMexQcBaseReport = null;
                    this.CaldeMexQcPostReport = null;
                    this.IsArtQCPresent = false;
                    this.UpdateQcNow = true;

                    if (MessageBox.Show(this.resourceProvider.GetString("CaldeMexReportUpdateYesNo"), "", System.Windows.MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        UpdateCaldemexReports();
                    }
                }
        }
    }

    /// <summary>
    /// The prompt shows only while IsReviewingLiveTest is true.
    /// </summary>
    public bool IsPromptVisible
    {
        get { return !string.IsNullOrEmpty(PromptText); }
    }

    public string PromptText
    {
        get
        {
            if (IsReviewingLiveTest == false)
                return "";

            return this.resourceProvider.GetString("ReviewTestInstruction");
        }
    }

    /// <summary>
    /// Tracks whether base QC bytes are held. The CaldeMexQcBaseReport setter sets it, and
    /// AcceptAndDone clears it.
    /// </summary>
    bool isArtQCPresent;
    public bool IsArtQCPresent 
    {
        get { return this.isArtQCPresent; }
        set 
        {
            this.isArtQCPresent = value;
            NotifyPropertyChanged(() => IsArtQCPresent);
        }
    }

    bool isArtPFTPresent;
    public bool IsArtPFTPresent
    {
        get { return this.isArtPFTPresent; }
        set
        {
            this.isArtPFTPresent = value;
            NotifyPropertyChanged(() => IsArtPFTPresent);
        }
    }

    /// <summary>
    /// Setting the base QC bytes also sets IsArtQCPresent to whether they are non-null.
    /// </summary>
    byte[] caldeMexQcBaseReport;
    public byte[] CaldeMexQcBaseReport
    {
        get { return this.caldeMexQcBaseReport; }
        set
        {
            this.caldeMexQcBaseReport = value;
            if (this.caldeMexQcBaseReport != null)
            {
                this.IsArtQCPresent = true;
            }
            else
            {
                this.IsArtQCPresent = false;
            }
        }
    }

    /// <summary>
    /// The post QC bytes have no presence flag.
    /// </summary>
    byte[] caldeMexQcPostReport;
    public byte[] CaldeMexQcPostReport
    {
        get { return this.caldeMexQcPostReport; } 
        set 
        { 
            this.caldeMexQcPostReport = value;
        }
    }

    /// <summary>
    /// Setting the PFT bytes sets IsArtPFTPresent the same way.
    /// </summary>
    byte[] caldeMexPftReport;
    public byte[] CaldeMexPftReport
    {
        get { return this.caldeMexPftReport; }
        set
        {
            this.caldeMexPftReport = value;
            if (this.caldeMexPftReport != null)
                this.IsArtPFTPresent = true;
            else
                this.IsArtPFTPresent = false;
        }
    }

    /// <summary>
    /// Copies only the non-null reports stored on the exam, so an exam without reports leaves the
    /// current values untouched.
    /// </summary>
    public void SetCaldeMexReports(SpirometryExamination exam)
    {
        if (exam != null)
        {
            if (exam.CaldeMexQcBaseReport != null)
            {
                this.CaldeMexQcBaseReport = exam.CaldeMexQcBaseReport;
            }

            if (exam.CaldeMexPftReport != null)
            {
                this.CaldeMexPftReport = exam.CaldeMexPftReport;
            }

            if (exam.CaldeMexQcPostReport != null)
            {
                this.CaldeMexQcPostReport = exam.CaldeMexQcPostReport;
            }
        }
    }

    /// <summary>
    /// Adds the exam record. Failures are reported, not thrown, so Accept goes on to the test
    /// insert.
    /// </summary>
    private void AddExamToDatabase()
    {
        try
        {
            examService.AddExamination(TypedModel);
        }
        catch (Exception e)
        {
            exceptionReporter.ReportException(e);
        }
    }

    /// <summary>
    /// Saves the whole exam, including ExamNotes. Failures go to the exception reporter.
    /// </summary>
    public void UpdateExamToDatabase()
    {
        try
        {
            examService.UpdateExamination(TypedModel);
        }
        catch (Exception e)
        {
            exceptionReporter.ReportException(e);
        }
    }

    /// <summary>
    /// The test is linked through TypedModel.Id, so for a new exam Accept adds the exam record
    /// before the first test.
    /// </summary>
    private void AddTestToDatabase(ITest test)
    {
        try
        {
            test.ExaminationId = TypedModel.Id;
            examService.AddTest(TypedModel, test);
        }
        catch (Exception e)
        {
            exceptionReporter.ReportException(e);
        }
    }

    /// <summary>
    /// Runs both best-test calculators for one stage and refreshes every row. When addIndBest is
    /// true and the stage has no IndividualBest entry, the forced calculator's indicator test is
    /// appended to the model. In live blow mode it is removed again after the refresh, so it exists
    /// only while the rows re-read their models.
    /// </summary>
    private void CalculateBestTestsForStage(ushort stage, bool addIndBest)
    {
        var testCountBefore = 0;

        if (addIndBest)
        {
            foreach (var test in TypedModel.Tests)
            {
                // An existing indicator entry in the stage turns adding off, which keeps at most
                // one per stage.
                if (test.Stage == stage && test.IsBest == BestCriteria.IndividualBest)
                {
                    addIndBest = false;
                }
            }
        }

        relaxedBestTestCalculator.SetBestTestForStage(stage, false);
        // The live-mode flag goes to the forced calculator unchanged.
        var bestIndicatorTest = forcedBestTestCalculator.SetBestTestForStage(stage, IsInLiveTestMode);

        if (bestIndicatorTest != null)
        {
            if (addIndBest)
            {
                this.Model.Tests.Add(bestIndicatorTest);

                if (IsInLiveTestMode)
                {
                    testCountBefore = 1;
                }
            }
        }
        
        foreach (var tvm in TestAsyncCollectionViewModel.Collection)
        {
            tvm.RefreshModel();
        }

        if (testCountBefore == 1)
        {
            Model.Tests.Remove(bestIndicatorTest);
        }
    }

    /// <summary>
    /// Disposes and clears the live view model if one exists.
    /// </summary>
    public void Dispose()
    {
        if (LiveTestingViewModel != null)
        {
            LiveTestingViewModel.Dispose();
            LiveTestingViewModel = null;
        }
    }

    /// <summary>
    /// Appends the resource text of each checked E11 option to the pending notes, in order 1 to 26,
    /// each followed by a newline. It then clears every option, notifies the bindings so the boxes
    /// uncheck, and returns to notes tab 0. With options 2 and 5 checked, two lines are added.
    /// </summary>
    void ShowOperatorComments()
    {
        if (addE11_1)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_1") + "\n";
        }
        if (addE11_2)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_2") + "\n";
        }
        if (addE11_3)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_3") + "\n";
        }
        if (addE11_4)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_4") + "\n";
        }
        if (addE11_5)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_5") + "\n";
        }
        if (addE11_6)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_6") + "\n";
        }
        if (addE11_7)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_7") + "\n";
        }
        if (addE11_8)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_8") + "\n";
        }
        if (addE11_9)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_9") + "\n";
        }
        if (addE11_10)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_10") + "\n";
        }
        if (addE11_11)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_11") + "\n";
        }
        if (addE11_12)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_12") + "\n";
        }
        if (addE11_13)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_13") + "\n";
        }
        if (addE11_14)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_14") + "\n";
        }
        if (addE11_15)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_15") + "\n";
        }
        if (addE11_16)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_16") + "\n";
        }
        if (addE11_17)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_17") + "\n";
        }
        if (addE11_18)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_18") + "\n";
        }
        if (addE11_19)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_19") + "\n";
        }
        if (addE11_20)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_20") + "\n";
        }
        if (addE11_21)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_21") + "\n";
        }
        if (addE11_22)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_22") + "\n";
        }
        if (addE11_23)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_23") + "\n";
        }
        if (addE11_24)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_24") + "\n";
        }
        if (addE11_25)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_25") + "\n";
        }
        if (addE11_26)
        {
            AddedExamNotes = AddedExamNotes + resourceProvider.GetString("E11_26") + "\n";
        }
        // The fields are cleared directly, so the notifications below are what update the view.
        this.addE11_1 = false;
        this.addE11_2 = false;
        this.addE11_3 = false;
        this.addE11_4 = false;
        this.addE11_5 = false;
        this.addE11_6 = false;
        this.addE11_7 = false;
        this.addE11_8 = false;
        this.addE11_9 = false;
        this.addE11_10 = false;
        this.addE11_11 = false;
        this.addE11_12 = false;
        this.addE11_13 = false;
        this.addE11_14 = false;
        this.addE11_15 = false;
        this.addE11_16 = false;
        this.addE11_17 = false;
        this.addE11_18 = false;
        this.addE11_19 = false;
        this.addE11_20 = false;
        this.addE11_21 = false;
        this.addE11_22 = false;
        this.addE11_23 = false;
        this.addE11_24 = false;
        this.addE11_25 = false;
        this.addE11_26 = false;
        NotifyPropertyChanged(() => this.AddE11_1);
        NotifyPropertyChanged(() => this.AddE11_2);
        NotifyPropertyChanged(() => this.AddE11_3);
        NotifyPropertyChanged(() => this.AddE11_4);
        NotifyPropertyChanged(() => this.AddE11_5);
        NotifyPropertyChanged(() => this.AddE11_6);
        NotifyPropertyChanged(() => this.AddE11_7);
        NotifyPropertyChanged(() => this.AddE11_8);
        NotifyPropertyChanged(() => this.AddE11_9);
        NotifyPropertyChanged(() => this.AddE11_10);
        NotifyPropertyChanged(() => this.AddE11_11);
        NotifyPropertyChanged(() => this.AddE11_12);
        NotifyPropertyChanged(() => this.AddE11_13);
        NotifyPropertyChanged(() => this.AddE11_14);
        NotifyPropertyChanged(() => this.AddE11_15);
        NotifyPropertyChanged(() => this.AddE11_16);
        NotifyPropertyChanged(() => this.AddE11_17);
        NotifyPropertyChanged(() => this.AddE11_18);
        NotifyPropertyChanged(() => this.AddE11_19);
        NotifyPropertyChanged(() => this.AddE11_20);
        NotifyPropertyChanged(() => this.AddE11_21);
        NotifyPropertyChanged(() => this.AddE11_22);
        NotifyPropertyChanged(() => this.AddE11_23);
        NotifyPropertyChanged(() => this.AddE11_24);
        NotifyPropertyChanged(() => this.AddE11_25);
        NotifyPropertyChanged(() => this.AddE11_26);
        SelectedNotesTab = 0;
    }

    /// <summary>
    /// Index of the notes sub-tab. ShowOperatorComments resets it to 0.
    /// </summary>
    private int selectedtab = 0;
    public int SelectedNotesTab
    {
        get { return selectedtab; }
        set
        {
            selectedtab = value;
            NotifyPropertyChanged(() => SelectedNotesTab);
        }
    }
    /// <summary>
    /// Options 1 to 26 back the operator comment checkboxes. ShowOperatorComments reads them in
    /// order and clears them.
    /// </summary>
    private bool addE11_1 = false;
    /// <summary>
    /// The setters store changed values only and raise no notification themselves.
    /// </summary>
    public bool AddE11_1
    {
        get { return addE11_1; }
        set
        {
            if (value != addE11_1)
            {
                addE11_1 = value;
            }
        }
    }
    private bool addE11_2 = false;
    public bool AddE11_2
    {
        get { return addE11_2; }
        set
        {
            if (value != addE11_2)
            {
                addE11_2 = value;
            }
        }
    }
    private bool addE11_3 = false;
    public bool AddE11_3
    {
        get { return addE11_3; }
        set
        {
            if (value != addE11_3)
            {
                addE11_3 = value;
            }
        }
    }
    private bool addE11_4 = false;
    public bool AddE11_4
    {
        get { return addE11_4; }
        set
        {
            if (value != addE11_4)
            {
                addE11_4 = value;
            }
        }
    }
    private bool addE11_5 = false;
    public bool AddE11_5
    {
        get { return addE11_5; }
        set
        {
            if (value != addE11_5)
            {
                addE11_5 = value;
            }
        }
    }
    private bool addE11_6 = false;
    public bool AddE11_6
    {
        get { return addE11_6; }
        set
        {
            if (value != addE11_6)
            {
                addE11_6 = value;
            }
        }
    }
    private bool addE11_7 = false;
    public bool AddE11_7
    {
        get { return addE11_7; }
        set
        {
            if (value != addE11_7)
            {
                addE11_7 = value;
            }
        }
    }
    private bool addE11_8 = false;
    public bool AddE11_8
    {
        get { return addE11_8; }
        set
        {
            if (value != addE11_8)
            {
                addE11_8 = value;
            }
        }
    }
    private bool addE11_9 = false;
    public bool AddE11_9
    {
        get { return addE11_9; }
        set
        {
            if (value != addE11_9)
            {
                addE11_9 = value;
            }
        }
    }
    /// <summary>
    /// Options 10 to 26 follow the same pattern as AddE11_1, each linked to its own E11 resource
    /// key.
    /// </summary>
    private bool addE11_10 = false;
    public bool AddE11_10
    {
        get { return addE11_10; }
        set
        {
            if (value != addE11_10)
            {
                addE11_10 = value;
            }
        }
    }
    private bool addE11_11 = false;
    public bool AddE11_11
    {
        get { return addE11_11; }
        set
        {
            if (value != addE11_11)
            {
                addE11_11 = value;
            }
        }
    }
    private bool addE11_12 = false;
    public bool AddE11_12
    {
        get { return addE11_12; }
        set
        {
            if (value != addE11_12)
            {
                addE11_12 = value;
            }
        }
    }
    private bool addE11_13 = false;
    public bool AddE11_13
    {
        get { return addE11_13; }
        set
        {
            if (value != addE11_13)
            {
                addE11_13 = value;
            }
        }
    }
    private bool addE11_14 = false;
    public bool AddE11_14
    {
        get { return addE11_14; }
        set
        {
            if (value != addE11_14)
            {
                addE11_14 = value;
            }
        }
    }
    private bool addE11_15 = false;
    public bool AddE11_15
    {
        get { return addE11_15; }
        set
        {
            if (value != addE11_15)
            {
                addE11_15 = value;
            }
        }
    }
    private bool addE11_16 = false;
    public bool AddE11_16
    {
        get { return addE11_16; }
        set
        {
            if (value != addE11_16)
            {
                addE11_16 = value;
            }
        }
    }
    private bool addE11_17 = false;
    public bool AddE11_17
    {
        get { return addE11_17; }
        set
        {
            if (value != addE11_17)
            {
                addE11_17 = value;
            }
        }
    }
    private bool addE11_18 = false;
    public bool AddE11_18
    {
        get { return addE11_18; }
        set
        {
            if (value != addE11_18)
            {
                addE11_18 = value;
            }
        }
    }
    private bool addE11_19 = false;
    public bool AddE11_19
    {
        get { return addE11_19; }
        set
        {
            if (value != addE11_19)
            {
                addE11_19 = value;
            }
        }
    }
    private bool addE11_20 = false;
    public bool AddE11_20
    {
        get { return addE11_20; }
        set
        {
            if (value != addE11_20)
            {
                addE11_20 = value;
            }
        }
    }
    private bool addE11_21 = false;
    public bool AddE11_21
    {
        get { return addE11_21; }
        set
        {
            if (value != addE11_21)
            {
                addE11_21 = value;
            }
        }
    }
    private bool addE11_22 = false;
    public bool AddE11_22
    {
        get { return addE11_22; }
        set
        {
            if (value != addE11_22)
            {
                addE11_22 = value;
            }
        }
    }
    private bool addE11_23 = false;
    public bool AddE11_23
    {
        get { return addE11_23; }
        set
        {
            if (value != addE11_23)
            {
                addE11_23 = value;
            }
        }
    }
    private bool addE11_24 = false;
    public bool AddE11_24
    {
        get { return addE11_24; }
        set
        {
            if (value != addE11_24)
            {
                addE11_24 = value;
            }
        }
    }
    private bool addE11_25 = false;
    public bool AddE11_25
    {
        get { return addE11_25; }
        set
        {
            if (value != addE11_25)
            {
                addE11_25 = value;
            }
        }
    }
    /// <summary>
    /// Last option that ShowOperatorComments reads; its text comes from the E11_26 resource key.
    /// </summary>
    private bool addE11_26 = false;
    public bool AddE11_26
    {
        get { return addE11_26; }
        set
        {
            if (value != addE11_26)
            {
                addE11_26 = value;
            }
        }
    }

}
