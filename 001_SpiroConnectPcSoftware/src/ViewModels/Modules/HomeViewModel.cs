using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Trend;
using LorveTor.Common;
using LorveTor.Common.ExceptionHandling;
using LorveTor.Wpf;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnect.DataServices;
using SpiroConnect.Devices;
using SpiroConnectPcSoftware.ViewModels.Examinations;
using SpiroConnectPcSoftware.ViewModels.General;
using SpiroConnectPcSoftware.ViewModels.Settings;
using SpiroConnectPcSoftware.ViewModels.Trend;
using SpiroConnectPcSoftware.ViewModels.Updates;

namespace SpiroConnectPcSoftware.ViewModels.Modules
{
    /// <summary>
    /// The view model for the app's home page. This class' command properties
    /// are bound to the 3 command containers at the left of the window.
    /// The bindings are declared inside HomeView.xaml.
    /// </summary>
    public class HomeViewModel : AppModuleViewModelBase
    {
        private readonly IExceptionReporter exceptionReporter;
        private readonly IDatabaseFactory databaseFactory;
        private readonly IResourceProvider resourceProvider;

        /// <summary>
        /// Backing field for the <see cref="SoftwareLinkPatient"/>
        /// </summary>
        private IPatient softwareLinkPatient;

        /// <summary>
        /// Backing field for the <see cref="IsInOneExamPerSessionMode"/> property.
        /// </summary>
        private bool isInOneExamPerSessionMode;

        /// <summary>
        /// Backing field for the <see cref="ExamForSession"/> property.
        /// </summary>
        private IExamination examForSession;
        /// <summary>
        /// Gets or sets view model for CheckForUpdatesView
        /// </summary>
        public CheckForUpdatesViewModel CheckForUpdatesVm { get; protected set; }

        /// <summary>
        /// Gets or sets view model for Notify Firmware Update
        /// </summary>
        public NotifyFirmwareUpdateViewModel NotifyFirmwareUpdateVm { get; protected set; }

        /// <summary>
        /// Copy of the trend settings, passed on to the trend and exam review view models.
        /// </summary>
        private TrendSettings tempTrendSettings;

        /// <summary>
        /// Initializes a new instance of the <see cref="HomeViewModel"/> class.
        /// </summary>
        public HomeViewModel(IDatabaseFactory databaseFactory,
            IResourceProvider resourceProvider, SpiroConnectSettings spiroConnectSettings,
            IExceptionReporter exceptionReporter)
        {
            // Instance is set before anything else, so it already points at this object while the
            // rest of construction runs.
            Instance = this;
            NewAndUpdatedExams = new List<IExamination>();

            CheckForUpdatesVm = new CheckForUpdatesViewModel(resourceProvider, exceptionReporter)
            {
                ReportErrors = Properties.Settings.Default.ReportCheckForUpdateErrors,
                ShowStatus = false
            };

            NotifyFirmwareUpdateVm = new NotifyFirmwareUpdateViewModel(resourceProvider)
            {
                ShowStatus = false
            };

            // The dependencies must be stored before RelocateCalibLog and the command setup run,
            // because both use databaseFactory and the settings.
            this.databaseFactory = databaseFactory;
            this.resourceProvider = resourceProvider;
            this.SpiroConnectSettings = spiroConnectSettings;
            this.exceptionReporter = exceptionReporter;
            // A copy of the trend settings is kept, so views that receive it do not change the
            // shared settings object.
            tempTrendSettings = new TrendSettings(spiroConnectSettings.SpirometrySettings.TrendSettings);
            SetupCommands();
            // The update check is started here and reported through CheckForUpdatesVm. ShowStatus
            // starts as false, so nothing shows until the check reports.
            BeginCheckForUpdates();
            RelocateCalibLog();
            // The handler is attached to the device singleton and is never detached here, so the
            // singleton keeps this instance alive.
            Device.Instance.onConnected += OnConnected;
        }     
        /// <summary>
        /// Check for update
        /// </summary>
        private void BeginCheckForUpdates()
        {
            CheckForUpdatesVm.Start();
        }

        /// <summary>
        /// Remove non number digits and characters
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private static string RemoveNonNumberDigitsAndCharacters(string text)
        {
            // Only the ASCII digits 0 to 9 are kept. Other Unicode digits are dropped, as are all
            // letters and separators.
            char[] numericChars = "0123456789".ToCharArray();
            return new string(text.Where(c => numericChars.Any(n => n == c)).ToArray());
        }

        /// <summary>
        /// Relocate the calibration log file from the application data folder to the database directory
        /// </summary>
        private void RelocateCalibLog()
        {
            bool headerExisting = false;
            // The old log sits in the roaming application data folder; the new one sits next to
            // the database file, so it follows the database if that is moved.
            string oldLogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpiroConnect", "calibration.csv");
            string newLogFilePath = Path.Combine(Path.GetDirectoryName(databaseFactory.DatabaseFilePath), "calibration.csv");

            // If the target already exists it already has a header row, so the header of the old
            // file is skipped to avoid a second header in the middle of the data.
            if (File.Exists(newLogFilePath))
            {
                headerExisting = true;
            }

            if (File.Exists(oldLogFilePath))
            {
                string sourceline = "";
                int lineCount = 0;
                // The target is opened in append mode. File.AppendText creates the file if it is
                // missing, so earlier migrated rows are kept.
                using (StreamWriter target = File.AppendText(newLogFilePath))
                using (StreamReader source = new StreamReader(oldLogFilePath, Encoding.UTF8))
                {
                    while ((sourceline = source.ReadLine()) != null)
                    {
                        if (lineCount == 0)
                        {
                            // The header gains a UserName column so that it matches the extra
                            // value appended to every data row below.
                            sourceline += ",UserName";
                        }
                        else
                        {
                            string[] splitValues = sourceline.Split(',');

                            // Rows are expected to have 21 fields (indexes 0 to 20). Any extra
                            // fields come from commas inside the last value. They are folded back
                            // into field 20 with ": " between the parts. For example, 23 fields
                            // give 21, and 22 once the user name is added.
                            if (splitValues.Length > 21) // username 
                            {
                                for (int i = 21; i < splitValues.Length; i++)
                                {
                                    splitValues[20] += ": " + splitValues[i];
                                }

                                sourceline =
                                    splitValues[0] + "," +
                                    splitValues[1] + "," +
                                    splitValues[2] + "," +
                                    splitValues[3] + "," +
                                    splitValues[4] + "," +
                                    splitValues[5] + "," +
                                    splitValues[6] + "," +
                                    splitValues[7] + "," +
                                    splitValues[8] + "," +
                                    splitValues[9] + "," +
                                    splitValues[10] + "," +
                                    splitValues[11] + "," +
                                    splitValues[12] + "," +
                                    splitValues[13] + "," +
                                    splitValues[14] + "," +
                                    splitValues[15] + "," +
                                    splitValues[16] + "," +
                                    splitValues[17] + "," +
                                    splitValues[18] + "," +
                                    splitValues[19] + "," +
                                    splitValues[20];
                            }

                            // Every data row is tagged with the Windows user running the
                            // migration, not the user who took the calibration.
                            sourceline += "," + Environment.UserName;
                        }
                        // Data rows are always written. The header row is written only when the
                        // target file did not exist before this run.
                        if (!headerExisting || lineCount != 0)
                        {
                            target.WriteLine(sourceline);
                        }
                        lineCount++;
                    }
                }

                // Old (old) logging files
                if (File.Exists(oldLogFilePath + ".old"))
                {
                    if (File.Exists(oldLogFilePath + ".old1"))
                    {
                        File.Delete(oldLogFilePath + ".old1");
                    }
                    File.Copy(oldLogFilePath + ".old", oldLogFilePath + ".old1");
                    File.Delete(oldLogFilePath + ".old");
                }

                // The source is renamed away by copying and then deleting it. This stops the next
                // start from appending the same rows to the database log again.
                File.Copy(oldLogFilePath, oldLogFilePath + ".old");
                File.Delete(oldLogFilePath);
            }
        }
        /// <summary>
        /// Notify firmware update if bundled firmware revision greater
        /// </summary>
        /// <returns></returns>
        public bool IsBundledFirmwareRevisionGreaterThan()
        {
            // Get app base directory
            DirectoryInfo directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Get all .img files inside app base directory
            FileInfo[] fileInfos = directory.GetFiles("*.img").OrderByDescending(p => p.FullName).ToArray();

            // Without an image file there is nothing to offer, so no update is flagged.
            if (fileInfos.Length == 0)
                return false;

            string fileName = fileInfos.FirstOrDefault().Name;

            // Remove non number digits and characters in filename
            fileName = RemoveNonNumberDigitsAndCharacters(fileName);
            string connectedDeviceFirmwareRevision =
                RemoveNonNumberDigitsAndCharacters(Device.Instance.firmwareRevision);

            // Pad to at least 4 digits with trailing zeros
            if (fileName.Length < 4)
            {
                fileName = fileName.PadRight(4);
                fileName = fileName.Replace(" ", "0");
            }

            // Pad to at least 4 digits with trailing zeros
            if (connectedDeviceFirmwareRevision.Length < 4)
            {
                connectedDeviceFirmwareRevision = connectedDeviceFirmwareRevision.PadRight(4);
                connectedDeviceFirmwareRevision = connectedDeviceFirmwareRevision.Replace(" ", "0");
            }

            // Both values must parse as numbers. If either fails, no update is flagged. An empty
            // digit string is padded to "0000" and parses as zero.
            if (double.TryParse(connectedDeviceFirmwareRevision, out double deviceFirmware) && double.TryParse(fileName, out double bundledFirmware) && bundledFirmware > deviceFirmware)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Notify firmware update if bundled firmware revision greater
        /// </summary>
        /// <param name="on"></param>
        /// <param name="portName"></param>
        private void OnConnected(bool on, string portName)
        {
            // A disconnect leaves the notification exactly as it was. Only a fresh connection
            // re-evaluates it against the newly connected device's revision.
            if (!on) return;

            if (IsBundledFirmwareRevisionGreaterThan())
            {
                NotifyFirmwareUpdateVm.ShowStatus = true;
            }
            else
            {
                NotifyFirmwareUpdateVm.ShowStatus = false;
            }
        }

        /// <summary>
        /// Sets up commands.
        /// </summary>
        private void SetupCommands()
        {
            // Patient selection is blocked while a software link patient is set, so the linked
            // patient cannot be swapped during the session.
            ShowPatientsViewCommand = new RelayCommand(ShowPatientSelection, () => !IsInSoftwareLinkMode);
            ShowForcedSpirometryViewCommand = new RelayCommand(() => ShowLiveWindow(TestType.ForcedSpirometry), () => true);
            ShowRelaxedSpirometryViewCommand = new RelayCommand(() => ShowLiveWindow(TestType.RelaxedSpirometry), () => true);
            ShowSettingsViewCommand = new RelayCommand(() => SettingsViewModel.OpenSettingsWindow(resourceProvider, exceptionReporter), () => true);
            ShowExaminationsViewCommand = new RelayCommand(OpenExamWindow, () => true);
            ShowCalibrationViewCommand = new RelayCommand(() => NotifyChangePartScreen(new CalibrationModuleViewModel(databaseFactory.DatabaseFilePath, SpiroConnectSettings.DisplaySettings, resourceProvider, exceptionReporter)), () => true);
            // The current normal value set is pushed to the main window once, when the commands
            // are built. Later settings changes are not applied here.
            MainWindow.ChangeNormalValueSet(SpiroConnectSettings.SpirometrySettings.NormalValueSet);
        }

        /// <summary>
        /// Triggers the change of control where the user gets to choose/create a patient.
        /// This patient will be specified by using the IChangeContentRequest.NotifyChangePartScreen method.
        /// </summary>
        private void ShowPatientSelection()
        {
            ActiveExaminationLoader activeExaminationLoader = new ActiveExaminationLoader(
                databaseFactory.CreateExaminationRepository(),
                databaseFactory.CreateForcedTestRepository(),
                databaseFactory.CreateRelaxedTestRepository());
            var patientVm = new PatientModuleViewModel(databaseFactory.CreatePatientRepository(), 
                SpiroConnectSettings.DisplaySettings,
                SpiroConnectSettings.SpirometrySettings,
                activeExaminationLoader,
                resourceProvider);

            // The handlers read patientVm when the event fires, so they see the selection made at
            // close time and not at creation time.
            patientVm.AutoLoadExaminationAfterClose +=
                (sender, args) => OpenExamById(patientVm.AutoLoadExamination.Id);
            patientVm.PatientSelectedAfterClose +=
                (sender, args) => StartPatientTrend(
                    patientVm.PatientCollection.Selected.Model.PatientId,
                    patientVm.PatientCollection.Selected.Model.NormalValueSet,
                    patientVm.PatientCollection.Selected.Model.EthnicOrigin);

            NotifyChangePartScreen(patientVm);
        }

        public HomeViewModel()
            : this(null, null, new SpiroConnectSettings(), null)
        {
        }

        /// <summary>
        /// Static access to the HomeViewModel, to be used when sending exams to xlsx
        /// Not doing this will just cause the HomeViewModel to be recreated when sending exams to xlsx,
        /// resulting to a broken view
        /// </summary>
        public static HomeViewModel Instance { get; protected set; }

        /// <summary>
        /// Holds current exams and updated exams ran by this user in this lifetime of the application
        /// </summary>
        public IList<IExamination> NewAndUpdatedExams { get; protected set; }

        /// <summary>
        /// Gets or sets the patient used in the session of the software link.
        /// </summary>
        public IPatient SoftwareLinkPatient
        {
            get { return softwareLinkPatient; }
            set
            {
                softwareLinkPatient = value;
                NotifyPropertyChanged(() => this.SoftwareLinkPatient);
                NotifyPropertyChanged(() => this.IsInSoftwareLinkMode);

                // The status bar keeps its own copy of the mode flag, so it has to be updated on
                // every assignment, including null.
                StatusBarViewModel.Instance.IsInSoftwareLinkMode = this.IsInSoftwareLinkMode;

                // Loads the trend data of the provided patient, normal value set, and ethnicity. 
                // This is at the time of microLAB's software link next session examination,
                // not the patient in PC's database
                if (value != null)
                {
                    StatusBarViewModel.Instance.CurrentPatientAsInDatabase = softwareLinkPatient;
                    StatusBarViewModel.Instance.CurrentPatient = softwareLinkPatient;
                    // Only a non-null patient loads a trend. Clearing the link keeps the status
                    // bar patient and the stored trend unchanged.
                    StartPatientTrend(softwareLinkPatient.PatientId, softwareLinkPatient.NormalValueSet, softwareLinkPatient.EthnicOrigin);
                }
            }
        }

        /// <summary>
        /// Gets or sets the examination that's being reviewed at the moment of software link
        /// </summary>
        public IExamination SoftwareLinkExamination { get; set; }

        /// <summary>
        /// Gets a value indicating whether a software link session is active
        /// </summary>
        public bool IsInSoftwareLinkMode
        {
            get
            {
                return (this.SoftwareLinkPatient != null);
            }
        }

        /// <summary>
        /// Gets or sets the value indicating if current mode of operation is one-exam-per-session
        /// </summary>
        public bool IsInOneExamPerSessionMode
        {
            get
            {
                return this.isInOneExamPerSessionMode;
            }

            set
            {
                this.isInOneExamPerSessionMode = value;
                NotifyPropertyChanged(() => this.IsInOneExamPerSessionMode);
            }
        }

        /// <summary>
        /// Gets or sets the currently selected examination for software link in one-exam-per-session
        /// </summary>
        public IExamination ExamForSession
        {
            get
            {
                return examForSession;
            }

            set
            {
                examForSession = value;
                NotifyPropertyChanged(() => this.ExamForSession);
            }
        }

        /// <summary>
        /// Gets the command invoked to show a patient-related view in <see cref="MainWindow" />.
        /// </summary>
        public ICommand ShowPatientsViewCommand { get; protected set; }

        /// <summary>
        /// Gets the command invoked to show a forced spirometry view in <see cref="MainWindow" />.
        /// </summary>
        public ICommand ShowForcedSpirometryViewCommand { get; protected set; }

        /// <summary>
        /// Gets the command invoked to show a relaxed spirometry view in <see cref="MainWindow" />.
        /// </summary>
        public ICommand ShowRelaxedSpirometryViewCommand { get; protected set; }

        /// <summary>
        /// Gets the command invoked to show the settings view in <see cref="MainWindow" />.
        /// </summary>
        public ICommand ShowSettingsViewCommand { get; protected set; }

        /// <summary>
        /// Gets the command invoked to show the examination selection view in <see cref="MainWindow" />.
        /// </summary>
        public ICommand ShowExaminationsViewCommand { get; protected set; }

        /// <summary>
        /// Gets the command invoked to show the calibration view in <see cref="MainWindow" />.
        /// </summary>
        public ICommand ShowCalibrationViewCommand { get; protected set; }

        /// <summary>
        /// Contains the whole SpiroConnectSettings object that was decoded and loaded.
        /// </summary>
        public SpiroConnectSettings SpiroConnectSettings { get; set; }

        /// <summary>
        /// Shows the live window to perform a spiro test.
        /// </summary>
        /// <param name="testType">Type of test to be performed.</param>
        private void ShowLiveWindow(TestType testType)
        {
            // A patient must be selected before a test can be performed
            if (StatusBarViewModel.Instance.CurrentPatient == null)
            {
                MessageBox.Show(resourceProvider.GetString("SelectPatientPrompt"), resourceProvider.GetString("Warning"),
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // If current patient is initial patient, do not change its pointer even if rename is committed
            StatusBarViewModel.Instance.CurrentPatient
                = StatusBarViewModel.Instance.CurrentPatientAsInDatabase;

            // There is already a new exam, show warning messagebox
            // to choose to open new exam or the new saved exam
            if (isInOneExamPerSessionMode && NewAndUpdatedExams.Count > 0)
            {
                if (MessageBox.Show(SpiroConnect.Properties.Resources.SoftwareLinkExaminationExistsPrompt,
                                    SpiroConnect.Properties.Resources.Warning, MessageBoxButton.YesNo,
                                    MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                {
                    OpenExamById(NewAndUpdatedExams[0].Id);
                }

                return;
            }

            ExamService examService = new ExamService(databaseFactory.CreateExaminationRepository(),
                                                        databaseFactory.CreateForcedTestRepository(),
                                                        databaseFactory.CreateRelaxedTestRepository(),
                                                        NewAndUpdatedExams);
            ActiveExaminationLoader activeExaminationLoader = new ActiveExaminationLoader(
                databaseFactory.CreateExaminationRepository(),
                databaseFactory.CreateForcedTestRepository(),
                databaseFactory.CreateRelaxedTestRepository());

            ExamReviewModuleViewModel examReviewModulevM = new ExamReviewModuleViewModel(
                testType,
                examService,
                SpiroConnectSettings,
                resourceProvider,
                exceptionReporter,
                activeExaminationLoader);
            examReviewModulevM.AutoLoadExaminationAfterClose +=
                    (sender, args) => OpenExamById(examReviewModulevM.AutoLoadExamination.Id);
            NotifyChangePartScreen(examReviewModulevM);
        }

        /// <summary>
        /// Starts the patient trend.
        /// </summary>
        public void StartPatientTrend(uint patID, NormalValueSetType TrendNormValSet, EthnicOrigin TrendEthnicity)
        {
            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

            ExamService examService = new ExamService(databaseFactory.CreateExaminationRepository(),
                                                      databaseFactory.CreateForcedTestRepository(),
                                                      databaseFactory.CreateRelaxedTestRepository(),
                                                      NewAndUpdatedExams);
            TrendViewModel trendVm = new TrendViewModel(null, resourceProvider, SpiroConnectSettings, 
                                                        patID, examService, TrendNormValSet, TrendEthnicity,
                                                        tempTrendSettings);

            // This blocks the calling thread in 50 ms steps until the trend view model reports
            // that the patient is set. There is no timeout.
            while (!trendVm.SetPatientComplete)
            {
                System.Threading.Thread.Sleep(50);
            }

            System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;

            // Store the view model into the application cache
            System.Windows.Application.Current.Properties[ApplicationProperty.TrendViewModel] = trendVm;
        }

        /// <summary>
        /// Opens the exam by id.
        /// </summary>
        /// <param name="id">The identifier of the exam to open.</param>
        public void OpenExamById(uint id)
        {            
            ExamService examService = new ExamService(databaseFactory.CreateExaminationRepository(),
                                                        databaseFactory.CreateForcedTestRepository(),
                                                        databaseFactory.CreateRelaxedTestRepository(),
                                                        NewAndUpdatedExams);

            ActiveExaminationLoader activeExaminationLoader = new ActiveExaminationLoader(
                databaseFactory.CreateExaminationRepository(),
                databaseFactory.CreateForcedTestRepository(),
                databaseFactory.CreateRelaxedTestRepository());

            // The quality bitfield from the current settings decides how the loaded exam's tests
            // are populated.
            var exam = examService.GetPopulatedExaminationsById(id, SpiroConnectSettings.SpirometrySettings.GetQualityBitfield());
            ExamReviewModuleViewModel examReviewModulevM = new ExamReviewModuleViewModel(TestType.ForcedSpirometry, 
                                                                                         examService,
                                                                                         SpiroConnectSettings,
                                                                                         resourceProvider,
                                                                                         exceptionReporter,
                                                                                         activeExaminationLoader,
                                                                                         exam as SpirometryExamination,
                                                                                         tempTrendSettings);
            // When the review closes asking for another exam, this method calls itself again, so
            // exams can be opened one after another.
            examReviewModulevM.AutoLoadExaminationAfterClose +=
                    (sender, args) => OpenExamById(examReviewModulevM.AutoLoadExamination.Id);

            // The status bar patient is replaced by the exam's patient, which can differ from the
            // patient selected before.
            StatusBarViewModel.Instance.CurrentPatient = exam.Patient;
            NotifyChangePartScreen(examReviewModulevM);
        }

        public void OpenExamWindow()
        {
            if (StatusBarViewModel.Instance.CurrentPatient == null)
            {
                MessageBox.Show(resourceProvider.GetString("SelectPatientPrompt"), resourceProvider.GetString("Warning"),
                                MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            ExamService examService = new ExamService(databaseFactory.CreateExaminationRepository(),
                                            databaseFactory.CreateForcedTestRepository(),
                                            databaseFactory.CreateRelaxedTestRepository(),
                                            NewAndUpdatedExams);

            ExamSelectionModuleViewModel examSelectionViewModel = new ExamSelectionModuleViewModel(examService, 
                StatusBarViewModel.Instance.CurrentPatient.PatientId, SpiroConnectSettings, resourceProvider, exceptionReporter
                );            
            
            NotifyChangePartScreen(examSelectionViewModel);

            // The handler is attached after the screen change. It runs when the selection view
            // closes and opens the chosen exam, if any.
            examSelectionViewModel.ViewClosed +=
                (sender, args) =>
                {
                    if (examSelectionViewModel.ChosenExamination != null)
                    {
                        // There is already a new exam, show warning messagebox
                        // to choose to open new exam or the new saved exam
                        if (isInOneExamPerSessionMode && NewAndUpdatedExams.Count > 0
                            && NewAndUpdatedExams[0].Id != examSelectionViewModel.ChosenExamination.Id)
                        {
                            if (MessageBox.Show(SpiroConnect.Properties.Resources.SoftwareLinkExaminationExistsPrompt,
                                    SpiroConnect.Properties.Resources.Warning, MessageBoxButton.YesNo,
                                    MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                            {
                                OpenExamById(NewAndUpdatedExams[0].Id);
                            }

                            return;
                        }

                        OpenExamById(examSelectionViewModel.ChosenExamination.Id);
                    }
                };
        }

        /// <summary>
        /// Opens the export examinations to XLSX window.
        /// </summary>
        public void OpenExportExamsToXlsxWindow()
        {
            ExamService examService = new ExamService(
                databaseFactory.CreateExaminationRepository(),
                databaseFactory.CreateForcedTestRepository(),
                databaseFactory.CreateRelaxedTestRepository(),
                NewAndUpdatedExams);

            // A null patient id is passed here, unlike in OpenExamWindow, so no patient filter is
            // given for the export selection.
            var examSelectionViewModel = new ExamSelectionModuleViewModel(examService, null, SpiroConnectSettings, resourceProvider, exceptionReporter);
            examSelectionViewModel.Title = resourceProvider.GetString("ExaminationSelectiontoXLSXViewTitle");

            NotifyChangePartScreen(examSelectionViewModel);
        }
    }
}
