using System;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Common;
using LorveTor.Common.ExceptionHandling;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnect.DataServices;
using SpiroConnectPcSoftware.ViewModels.Examinations;
using System.Windows;
using System.Windows.Forms;
using LorveTor.Business.Spirometry.Trend;

namespace SpiroConnectPcSoftware.ViewModels.Modules
{
    /// <summary>
    /// View model for the exam review window
    /// </summary>
    public class ExamReviewModuleViewModel : AppModuleViewModelBase
    {
        public TestType TestType { get; set; }

        /// <summary>
        /// Gets or sets Exam Service object
        /// </summary>
        public ExamService ExamService { get; set; }

        /// <summary>
        /// Gets or sets spiro connect settings object
        /// </summary>
        public SpiroConnectSettings SpiroConnectSettings { get; set; }

        /// <summary>
        /// Gets or sets resource provider object
        /// </summary>
        public IResourceProvider ResourceProvider { get; set; }

        /// <summary>
        /// Gets or sets exception reporter object
        /// </summary>
        public IExceptionReporter ExceptionReporter { get; set; }

        /// <summary>
        /// Gets or sets selected exam 
        /// </summary>
        public SpirometryExamination SelectedExam { get; set; }

        /// <summary>
        /// Gets or sets examination review view model
        /// </summary>
        public ExaminationReviewViewModel ExaminationReviewViewModel { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="ExamReviewModuleViewModel"/> class.
        /// </summary>
        /// <param name="examService">The exam service object</param>
        /// <param name="spiroConnectSettings">The spiro connect settings object</param>
        /// <param name="resourceProvider">The resource provider object</param>
        /// <param name="exceptionReporter">The exception reporter object</param>
        /// <param name="activeExaminationLoader">Loads the examination with the provided ID.</param>
        public ExamReviewModuleViewModel(
            TestType testType,
            ExamService examService,
            SpiroConnectSettings spiroConnectSettings,
            IResourceProvider resourceProvider,
            IExceptionReporter exceptionReporter,
            ActiveExaminationLoader activeExaminationLoader,
            SpirometryExamination exam = null,
            TrendSettings tempTrendSettings = null)
        {
            TestType = testType;
            this.ExamService = examService;
            SpiroConnectSettings = spiroConnectSettings;
            this.ResourceProvider = resourceProvider;
            this.ExceptionReporter = exceptionReporter;
            SelectedExam = exam;
            // The resource provider is used right away, so it must not be null.
            this.Title = ResourceProvider.GetString("SpirometryExamination");

            // Make an empty exam if exam is null or nothing, else use the exam that came in
            if (SelectedExam == null)
            {
                SelectedExam = new SpirometryExamination
                                       {
                                           DateTime = DateTime.Now,
                                           PatientId = MainWindow.CurrentPatient.PatientId
                                       };
            }

            Cursor.Current = Cursors.WaitCursor;

            // When tempTrendSettings is null, the review view model gets null as well.
            if (tempTrendSettings != null)
            {
                ExaminationReviewViewModel = new ExaminationReviewViewModel(
                    SelectedExam, 
                    ExamService, 
                    SpiroConnectSettings, 
                    ExceptionReporter, 
                    ResourceProvider,
                    tempTrendSettings)
                    { StartupTestType = testType };
            }

            else
            {
                ExaminationReviewViewModel = new ExaminationReviewViewModel(
                    SelectedExam,
                    ExamService,
                    SpiroConnectSettings,
                    ExceptionReporter,
                    ResourceProvider,
                    null)
                    { StartupTestType = testType };
            }

            ExaminationReviewViewModel.CloseViewRequest += ExaminationReviewViewModelOnCloseViewRequest;
            AutoLoadExamination = null;
        }

        /// <summary>
        /// DateTime.MinValue means no trend exam was requested when the review closed.
        /// </summary>
        private DateTime TestTimeToOpen = DateTime.MinValue;

        /// <summary>
        /// When the exam review is destroyed, it will open the exam in context of the trendviewmodel
        /// </summary>
        private void ExaminationReviewViewModelOnCloseViewRequest(object sender, EventArgs eventArgs)
        {
            var examView = (ExaminationReviewViewModel) sender;
            this.TestTimeToOpen = examView.TestTimetoOpen;

            // The review view model sets a test time when the user chooses to jump to a trend
            // exam. In that case, that exam is loaded next.
            if (this.TestTimeToOpen != DateTime.MinValue)
            {
                AutoLoadExamination = examView.TrendExam;
                Cursor.Current = Cursors.WaitCursor;
            }

            // The view is closed, and the review view model disposed, before the follow-up event
            // is raised, so the next exam opens after this screen is gone.
            CloseView();

            if (AutoLoadExamination != null && AutoLoadExaminationAfterClose != null)
            {
                AutoLoadExaminationAfterClose(this, new EventArgs());
            }
        }
        public event EventHandler AutoLoadExaminationAfterClose;
        public IExamination AutoLoadExamination { get; set; }

        public override bool RequestCloseView()
        {
            // Show pop up if exam is still on going
            if (ExaminationReviewViewModel.IsReviewingLiveTest && !ExaminationReviewViewModel.IsEmptyExam)
            {
                System.Windows.MessageBox.Show(ResourceProvider.GetString("WarningClickDoneToSaveTests"), ResourceProvider.GetString("Warning"),
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            // Save notes if changed when closing the view
            if (ExaminationReviewViewModel.IsExamNotesChanged)
            {
                ExaminationReviewViewModel.UpdateExamToDatabase();
            }

            return base.RequestCloseView();
        }

        public override void CloseView()
        {
            // This guard allows CloseView to run more than once. After the first call the review
            // view model is null.
            if (ExaminationReviewViewModel != null)
            {
                ExaminationReviewViewModel.Dispose();
                ExaminationReviewViewModel = null;
            }

            base.CloseView();
        }
    }
}
