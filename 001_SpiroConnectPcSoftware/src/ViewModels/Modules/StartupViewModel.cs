/*
 * Drives the application's start-up and any later switch of database, updating
 * CurrentTaskDescription so the busy view shows each step. BeginStartup runs PerformStartup
 * through AsyncActionRunner, which works through these steps in order: load or create the settings
 * file, find or create the database (converting a SQL Server CE file to SQLite), upgrade its
 * schema, record the latest unit serial number, then import the patient from a command-line
 * software link if one was given. The first failing step sets startupFailed and skips the rest,
 * and StartupCompletedEventHandler then either shows the main window or closes it.
 * BeginDatabaseChange follows the same route for a chosen file and puts the previous path back on
 * the shared database factory if the file does not load. Every step after the first reads the
 * settings object that InitialiseSettings loads.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Common.ExceptionHandling;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using LorveTor.Common.Units;
using LorveTor.Wpf.Threading;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.SoftwareLink;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.Validation;
using SpiroConnect.DataAccess;
using SpiroConnect.DataAccess.SqlServerCe;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnect.DataServices;
using SpiroConnectPcSoftware.SoftwareLink;
using SpiroConnectPcSoftware.ViewModels.Patients;
using SpiroConnectPcSoftware.Views.Patients;
using LorveTor.Common.Async;
using EventHandler = System.EventHandler;
using LorveTor.Common.DateFormatting;

namespace SpiroConnectPcSoftware.ViewModels.Modules
{
    public class StartupViewModel : AppModuleViewModelBase
    {
        /// <summary>
        /// Shared with HomeViewModel and every repository created here. ValidateDatabase overwrites
        /// its DatabaseFilePath, so the path it holds is the database most recently validated.
        /// </summary>
        private readonly IDatabaseFactory databaseFactory;
        private readonly IExceptionReporter exceptionReporter;
        private readonly IResourceProvider resourceProvider;
        /// <summary>
        /// The three status texts start empty and are replaced from resources in the constructor;
        /// readonly fields may still be assigned there.
        /// </summary>
        private readonly string LoadingString = "";
        private readonly string LocatingString = "";
        private readonly string VerifyingString = "";
        private string currentTaskDescription;

        /// <summary>
        /// Null until InitialiseSettings runs. ShowMainWindow, the patient dialogs and the database
        /// steps all read options from it, so the settings must load before anything else.
        /// </summary>
        private SpiroConnectSettings spiroConnectSettings;
        /// <summary>
        /// Set by any failing startup step or by an error passed to StartupCompletedEventHandler.
        /// Nothing here clears it, and it decides whether the main window is shown or closed.
        /// </summary>
        private bool startupFailed;
        /// <summary>
        /// Outcome of the current database change; PerformDatabaseChange reads it to choose between
        /// saving the new path and restoring the old one.
        /// </summary>
        private bool databaseLoadFailed;
        /// <summary>
        /// Both are created only inside the software link step. CheckIfPackYearsNeeded and the
        /// validation-failed handler pass patientValidator to their edit dialogs, so it must exist
        /// before the importer runs.
        /// </summary>
        private LoggedPatientValidationNotifier validationNotifier;
        private PatientValidator patientValidator;

        /// <summary>
        /// Carries the loaded settings to subscribers. It is raised only on success, just before
        /// the main window content is built.
        /// </summary>
        public event EventHandler<SpiroConnectSettings> StartupComplete;
        public event EventHandler DatabaseLoadComplete;

        public StartupViewModel(IDatabaseFactory databaseFactory, IExceptionReporter exceptionReporter, IResourceProvider resourceProvider)
        {
            this.databaseFactory = databaseFactory;
            this.exceptionReporter = exceptionReporter;
            this.resourceProvider = resourceProvider;

            LoadingString = resourceProvider.GetString("Startup_Loading_Settings");
            LocatingString = resourceProvider.GetString("Startup_Locating_Database");
            VerifyingString = resourceProvider.GetString("VerifyingDatabase");
        }

        /// <summary>
        /// Bound by the busy view; every assignment raises a change notification, so each step that
        /// sets it updates the status on screen.
        /// </summary>
        public string CurrentTaskDescription
        {
            get { return currentTaskDescription; }
            set
            {
                currentTaskDescription = value;
                NotifyPropertyChanged(() => CurrentTaskDescription);
            }
        }

        /// <summary>
        /// Filled by the software link step of PerformStartup. ShowMainWindow hands both to
        /// HomeViewModel, and a non-null exam is opened straight away.
        /// </summary>
        public IPatient SoftwareLinkedPatient { get; set; }
        public IExamination SoftwareLinkedExam { get; set; }

        protected virtual void RaiseStartupComplete(SpiroConnectSettings e)
        {
            if (StartupComplete != null)
                StartupComplete(this, e);
        }

        /// <summary>
        /// Starts PerformStartup through AsyncActionRunner. StartupCompletedEventHandler runs when
        /// it ends, and any exception the work throws arrives in its completion arguments.
        /// </summary>
        public void BeginStartup()
        {
            AsyncActionRunner.CreateAndStart(PerformStartup, StartupCompletedEventHandler);
        }

        /// <summary>
        /// Wraps the path and flag in a closure so this parameterised change can use the same
        /// runner as startup; DatabaseLoadCompletedEventHandler receives the outcome.
        /// </summary>
        public void BeginDatabaseChange(string databaseFilePath, bool createNewDatabase)
        {
            var myAction = new Action(() => { PerformDatabaseChange(databaseFilePath, createNewDatabase); });
            AsyncActionRunner.CreateAndStart(myAction, DatabaseLoadCompletedEventHandler);
        }

        /// <summary>
        /// Records the factory's current path first, because ConvertAndValidateDatabase overwrites
        /// it through ValidateDatabase even when validation fails.
        /// </summary>
        private void PerformDatabaseChange(string databaseFilePath, bool createNewDatabase)
        {
            var previousDatabaseFilePath = databaseFactory.DatabaseFilePath;
            // CreateNewDatabase copies any file already at this path aside before creating, so the
            // old file survives under an .existingDb.bkp name.
            if (createNewDatabase)
                CreateNewDatabase(databaseFilePath);

            // Cleared first so that a failure left over from an earlier change does not linger if
            // the call below throws before the flag is assigned.
            databaseLoadFailed = false;
            // Converts a SQL Server CE file to SQLite in place when needed, then validates it; a
            // false result marks the load as failed.
            databaseLoadFailed = !ConvertAndValidateDatabase(databaseFilePath);
            Thread.Sleep(1000); // This allows the busy indicator to show for a minimum of 1000ms

            // The path is saved only once the database has converted, validated and upgraded. A
            // database that failed is therefore not reopened at the next start, and the shared
            // factory goes back to the database that was open before.
            if (!databaseLoadFailed && CheckAndUpgradeDatabase(false))
                SaveDatabaseFilePathToSettings(databaseFilePath);
            else
                databaseFactory.DatabaseFilePath = previousDatabaseFilePath;
        }

        /// <summary>
        /// Updates LastDatabasePath on the shared settings object and writes it to the same XML
        /// file that InitialiseSettings read, so the next start opens this database. Save errors
        /// are reported, not thrown.
        /// </summary>
        private void SaveDatabaseFilePathToSettings(string databaseFilePath)
        {
            var settingsStorage = new SpiroConnectSettingsXmlFileStorage(SpiroConnectSettings.GetFilePath());
            spiroConnectSettings.GeneralSettings.LastDatabasePath = databaseFilePath;
            SaveSettings(settingsStorage, spiroConnectSettings);
        }

        /// <summary>
        /// Builds a new HomeViewModel over the shared factory and settings and shows it full
        /// screen. The linked patient and exam are assigned before the switch, but OpenExamById is
        /// called only after it, so the home view is already on screen when the exam opens.
        /// </summary>
        private void ShowMainWindow()
        {
            var homeVm = new HomeViewModel(databaseFactory, resourceProvider, spiroConnectSettings, exceptionReporter);
            if (SoftwareLinkedPatient != null)
            {
                homeVm.SoftwareLinkPatient = SoftwareLinkedPatient;
                // Taken from the parsed command line: when the link limits export to a single
                // exam, the home view is put into one-exam-per-session mode.
                homeVm.IsInOneExamPerSessionMode = Startup.CommandLineProcessor.SoftwareLink.IsLimitedToSingleExamExport;
                if (SoftwareLinkedExam != null)
                {
                    homeVm.SoftwareLinkExamination = SoftwareLinkedExam;
                    NotifyChangeFullScreen(homeVm);
                    homeVm.OpenExamById(SoftwareLinkedExam.Id);
                }
                else
                {
                    NotifyChangeFullScreen(homeVm);
                }
            }
            else
            {
                NotifyChangeFullScreen(homeVm);
            }
        }

        /// <summary>
        /// Each step depends on the one before it. The settings supply the database path, the
        /// database must be located before its version is checked, and the upgrade runs before any
        /// repository is used. A false result stops the run with startupFailed set. Exceptions
        /// thrown outside the software link block leave this method and reach
        /// StartupCompletedEventHandler through the runner.
        /// </summary>
        private void PerformStartup()
        {
            CurrentTaskDescription = LoadingString;
            if (!InitialiseSettings())
            {
                startupFailed = true;
                return;
            }

            CurrentTaskDescription = LocatingString;
            if (!LocateAndInitialiseDatabase())
            {
                startupFailed = true;
                return;
            }

            CurrentTaskDescription = VerifyingString;
            // Called without a prompt, so a required upgrade runs at once after a backup copy is
            // made.
            if (!CheckAndUpgradeDatabase(false))
            {
                startupFailed = true;
                return;
            }

            // Stores the latest serial number from the forced-test repository in the application
            // properties before any patient work begins.
            GetLatestUnitSN();

            // This block runs only when the command line carried a software link; without one,
            // startup ends here with no linked patient or exam.
            if (Startup.CommandLineProcessor.SoftwareLink != null)
            {
                try
                {
                    // The status shows the resource text followed by the link object's string form
                    // in brackets.
                    CurrentTaskDescription =
                        string.Format(resourceProvider.GetString("ProcessingSoftwareLinkStatus") + " ({0})",
                        Startup.CommandLineProcessor.SoftwareLink);

                    // The validator uses centimetres and kilograms and requires a smoker status.
                    // Dates are handled with the date format and separator from the display
                    // settings.
                    validationNotifier = new LoggedPatientValidationNotifier(resourceProvider);
                    patientValidator = new PatientValidator(new DateTimeFormatter(spiroConnectSettings.DisplaySettings.DateFormat, spiroConnectSettings.DisplaySettings.DateSeparator),
                                                             validationNotifier,
                                                             HeightUnit.Cm,
                                                             WeightUnit.Kg)
                    {
                        IsSmokerRequired = true
                    };

                    var patientRepository = databaseFactory.CreatePatientRepository();

                    // The importer raises the two events wired below when an incoming patient
                    // fails validation or clashes with a stored one. Each handler can cancel the
                    // import through CancelEventArgs.
                    var patientImporter = new SoftwareLinkPatientImporter(patientRepository, patientValidator, false)
                    {
                        FetchMissingEthnicityFieldsForExistingPatients = Startup.CommandLineProcessor.SoftwareLink.FetchMissingEthnicityFieldsForExistingPatients
                    };
                    patientImporter.PatientValidationFailed += PatientImporterOnPatientValidationFailed;
                    patientImporter.ConflictingPatientDetected += PatientImporterOnConflictingPatientDetected;

                    var processor = new SoftwareLinkStartupProcessor(Startup.CommandLineProcessor.SoftwareLink, patientImporter, resourceProvider);

                    // Progress text from the processor is copied to CurrentTaskDescription while
                    // it runs.
                    processor.StatusUpdate += SoftwareLinkStartProcessorOnStatusUpdate;

                    // A null patient from Run marks startup as failed. Otherwise the patient is
                    // checked for missing pack years and for an exam already taken today.
                    var pat = processor.Run();
                    if (pat == null)
                    {
                        startupFailed = true;
                    }
                    else
                    {
                        SoftwareLinkedPatient = CheckIfPackYearsNeeded(pat, patientRepository );

                        SoftwareLinkedExam = CheckAndPromptExamFromTodayDetected(pat);
                    }
                }
                catch (Exception e)
                {
                    // Errors in the software link step are reported here on the UI dispatcher and
                    // not rethrown, so StartupCompletedEventHandler sees no Error and shows no
                    // second report.
                    DispatcherHelper.UIDispatcher.Invoke(() =>
                    {
                        exceptionReporter.ReportException(e.Message, e.InnerException);
                    });
                    startupFailed = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Applies only to ex, heavy and light smokers whose imported pack years is zero. If the
        /// record stored under the same patient number has a positive value, that value is copied
        /// onto the imported patient. Otherwise a dialog lets the user edit only pack years and
        /// ethnic origin, and the stored record is then updated with the imported smoker status and
        /// pack years. The method returns the same patient object it was given.
        /// </summary>
        private IPatient CheckIfPackYearsNeeded(IPatient pat, SpiroConnect.Common.DataAccess.IPatientRepository patres)
        {
            bool rerun = false;

            if (pat.Smoker == Smoker.ExSmoker || pat.Smoker == Smoker.HeavySmoker || pat.Smoker == Smoker.LightSmoker)
            {
                if (pat.PackYears == 0)
                {
                    // look for previous record
                    var patcheck = patres.GetByPatientNumber(pat.PatientNumber);
                    if (patcheck.PackYears > 0)
                    { pat.PackYears = patcheck.PackYears; }
                    else
                    {
                        rerun = true;
                        // The dialog is built on the UI dispatcher and shown modally, so this
                        // method waits for it to close before writing to the database.
                        DispatcherHelper.UIDispatcher.Invoke(() =>
                        {
                            var dateFormatter = new DateTimeFormatter(spiroConnectSettings.DisplaySettings.DateFormat, spiroConnectSettings.DisplaySettings.DateSeparator);
                            var vm = new PatientEditViewModel(pat as Patient, //we want to edit the patient values in the external import
                                    spiroConnectSettings.SpirometrySettings.NormalValueSet,
                                    dateFormatter.GetShortDateFormat(),
                                    spiroConnectSettings.DisplaySettings.HeightUnits,
                                    spiroConnectSettings.DisplaySettings.WeightUnits,
                                    patientValidator, resourceProvider)
                            {

                                FieldEnabled =
                                    {
                                        [PatientField.PatientNumber] = false,
                                        [PatientField.Gender] = false,
                                        [PatientField.Smoker] = false,
                                        [PatientField.FirstName] = false,
                                        [PatientField.DateOfBirth] = false,
                                        [PatientField.Height] = false,
                                        [PatientField.LastName] = false,
                                        [PatientField.Factor] = false,
                                        [PatientField.PackYears] = true,
                                        [PatientField.Weight] = false,
                                        [PatientField.EthnicOrigin] = true
                                    }
                            };

                            var editWindow = new PackYearsEditPopupWindow(vm)
                            {
                                Owner = Application.Current.MainWindow
                            };

                            editWindow.ShowDialog();
                        });
                    }
                    if (rerun == true)
                    {
                        //the patients model is updated to include new pack years entry
                        // push the database record with new pack years
                        
                        patcheck.Smoker = pat.Smoker;
                        patcheck.PackYears = pat.PackYears;
                        patres.Modify(patcheck);
                    }
                }
            }
            return pat;
        }

        /// <summary>
        /// Looks for an active examination of this patient dated today. If one exists, the user is
        /// asked whether to continue it, with No as the default button. Any answer but Yes, or no
        /// such exam, returns null, so ShowMainWindow opens no exam.
        /// </summary>
        private IExamination CheckAndPromptExamFromTodayDetected(IPatient patient)
        {
            var examinationLoader = new ActiveExaminationLoader(databaseFactory.CreateExaminationRepository(), databaseFactory.CreateForcedTestRepository(),databaseFactory.CreateRelaxedTestRepository());

            var recentExam = examinationLoader.LoadActiveExaminationFromDate(patient, DateTime.Now);
            if(recentExam == null)
            {
                return null;
            }

            // DefaultDesktopOnly shows the box on the default desktop without an owner window.
            var userSelection = MessageBox.Show(resourceProvider.GetString("RecentTestsDetectedPrompt"), 
                                      resourceProvider.GetString("RecentTestsDetected"),
                                      MessageBoxButton.YesNo, 
                                      MessageBoxImage.Question, 
                                      MessageBoxResult.No,
                                      MessageBoxOptions.DefaultDesktopOnly);

            if (userSelection != MessageBoxResult.Yes)
            {
                return null;
            }

            return recentExam;
        }

        /// <summary>
        /// IDictionary.Add throws when the key is already present. The empty catch then keeps the
        /// earlier value and lets startup continue.
        /// </summary>
        private void GetLatestUnitSN()
        {
            string unitSN = databaseFactory.CreateForcedTestRepository().GetLatestSN();
            try
            {
                Application.Current.Properties.Add(LorveTor.Wpf.ApplicationProperty.UnitSN, unitSN);
            }
            catch 
            { }
        }

        /// <summary>
        /// Builds a comma-separated summary of the stored and the imported patient (number, names,
        /// short birth date, height, weight, gender) and asks whether to overwrite. When number,
        /// names, birth date and gender all match, the prompt says the patient has changed and uses
        /// the asterisk icon. Otherwise it says the patient already exists and uses the hand icon.
        /// Answering No cancels the import.
        /// </summary>
        private void PatientImporterOnConflictingPatientDetected(object sender, CancelEventArgs cancelEventArgs)
        {
            var patientImporter = (SoftwareLinkPatientImporter) sender;
            var dateFormatter = new DateTimeFormatter(spiroConnectSettings.DisplaySettings.DateFormat, spiroConnectSettings.DisplaySettings.DateSeparator);
            var patientExistsMessageBuilder =  $"{patientImporter.DatabasePatient.PatientNumber}, {patientImporter.DatabasePatient.FirstName}, {patientImporter.DatabasePatient.LastName}, {dateFormatter.GetShortDateString(patientImporter.DatabasePatient.DateOfBirth)}, {patientImporter.DatabasePatient.Height}, {patientImporter.DatabasePatient.Weight}, {patientImporter.DatabasePatient.Gender}";
            var newPatientMessageBuilder = $"{patientImporter.ImportedPatient.PatientNumber}, {patientImporter.ImportedPatient.FirstName}, {patientImporter.ImportedPatient.LastName}, {dateFormatter.GetShortDateString(patientImporter.ImportedPatient.DateOfBirth)}, {patientImporter.ImportedPatient.Height}, {patientImporter.ImportedPatient.Weight}, {patientImporter.ImportedPatient.Gender}";

            MessageBoxResult userSelectionImportPatient;
            // Birth dates are compared through the same short-date formatting used in the message,
            // not as raw values.
            if(patientImporter.DatabasePatient.PatientNumber == patientImporter.ImportedPatient.PatientNumber 
                && patientImporter.DatabasePatient.FirstName == patientImporter.ImportedPatient.FirstName
                && patientImporter.DatabasePatient.LastName == patientImporter.ImportedPatient.LastName
                && dateFormatter.GetShortDateString(patientImporter.DatabasePatient.DateOfBirth) == dateFormatter.GetShortDateString(patientImporter.ImportedPatient.DateOfBirth)
                && patientImporter.DatabasePatient.Gender == patientImporter.ImportedPatient.Gender)
            {
                // In the format string, {0} is the newline, {1} the stored summary and {2} the
                // imported one, with a blank line between sections.
                userSelectionImportPatient = MessageBox.Show(
                String.Format(resourceProvider.GetString("SoftwareLinkImportPatientChanged") + ":{0}{0}" + resourceProvider.GetString("ExistingPatient") + ":{0}{1}{0}" + resourceProvider.GetString("NewPatient") + ":{0}{2}{0}{0}" + resourceProvider.GetString("SoftwareLinkOverwriteExistingPatientPrompt"), Environment.NewLine,
                                patientExistsMessageBuilder, newPatientMessageBuilder),
                resourceProvider.GetString("WarningMatchingPatient"), MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
            }
            else
            {
                userSelectionImportPatient = MessageBox.Show(
                String.Format(resourceProvider.GetString("SoftwareLinkImportPatientExists") + ":{0}{0}" + resourceProvider.GetString("ExistingPatient") + ":{0}{1}{0}" + resourceProvider.GetString("NewPatient") + ":{0}{2}{0}{0}" + resourceProvider.GetString("SoftwareLinkOverwriteExistingPatientPrompt"), Environment.NewLine,
                                patientExistsMessageBuilder, newPatientMessageBuilder),
                resourceProvider.GetString("WarningMatchingPatient"), MessageBoxButton.YesNo, MessageBoxImage.Hand);
            }

            if (userSelectionImportPatient == MessageBoxResult.No)
            {
                cancelEventArgs.Cancel = true;
            }
        }

        /// <summary>
        /// Runs on the UI dispatcher, so the importer waits until the edit dialog closes before
        /// checking whether the import was cancelled.
        /// </summary>
        private void PatientImporterOnPatientValidationFailed(object sender, CancelEventArgs eventArgs)
        {
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                var patientImporter = sender as SoftwareLinkPatientImporter;

                var dateFormatter = new DateTimeFormatter(spiroConnectSettings.DisplaySettings.DateFormat, spiroConnectSettings.DisplaySettings.DateSeparator);
                var vm = new PatientEditViewModel(patientImporter.ImportedPatient as Patient,  //we want to edit the patient values in the external import
                        spiroConnectSettings.SpirometrySettings.NormalValueSet,
                        dateFormatter.GetShortDateFormat(),
                        spiroConnectSettings.DisplaySettings.HeightUnits,
                        spiroConnectSettings.DisplaySettings.WeightUnits,
                        patientValidator, resourceProvider);

                vm.ForceFactorDisplay = true;

                //Only allow editing on fields with validation errors (i.e. invalid fields)
                var patientFields = Enum.GetValues(typeof(PatientField));
                // Every field not listed in InvalidFields is disabled. For example, if only Height
                // is invalid, Height stays editable and every other field is locked.
                foreach (PatientField patientField in patientFields)
                {
                    if (!patientImporter.InvalidFields.Contains(patientField))
                        vm.FieldEnabled[patientField] = false;
                }

                // Disable ID as this will allow a duplicate patient ID
                vm.FieldEnabled[PatientField.PatientNumber] = false;

                var editWindow = new PatientEditPopupWindow(vm)
                {
                    Owner = Application.Current.MainWindow
                };

                // ShowDialog returns a nullable bool, so a null result cancels the import just as
                // false does.
                if (editWindow.ShowDialog() != true) //If user doesn't accept edited entry, cancel import of patient
                {
                    eventArgs.Cancel = true;
                }
            });
        }

        /// <summary>
        /// The sender is the processor wired in PerformStartup; its Progress text becomes the
        /// visible status.
        /// </summary>
        private void SoftwareLinkStartProcessorOnStatusUpdate(object sender, EventArgs eventArgs)
        {
            var softwareLinkStartupProcessor = (SoftwareLinkStartupProcessor) sender;

            CurrentTaskDescription = softwareLinkStartupProcessor.Progress;
        }

        /// <summary>
        /// An exception that escaped PerformStartup arrives as Error; it is reported with the
        /// initialisation message and counts as a failure. On success, StartupComplete fires before
        /// the home view is built. On failure, the main window is closed.
        /// </summary>
        private void StartupCompletedEventHandler(object sender, AsyncCompletedEventArgs asyncCompletedEventArgs)
        {
            if (asyncCompletedEventArgs.Error != null)
            {
                startupFailed = true;
                exceptionReporter.ReportException(resourceProvider.GetString("ApplicationInitError"), asyncCompletedEventArgs.Error);
            }

            if (!startupFailed)
            {
                RaiseStartupComplete(spiroConnectSettings);
                ShowMainWindow();
            }
            else
            {
                MainWindow.Instance.Close();
            }
        }

        /// <summary>
        /// The main window is shown again whether or not the load failed. After a false validation
        /// or upgrade result, PerformDatabaseChange has already restored the previous path on the
        /// factory.
        /// </summary>
        private void DatabaseLoadCompletedEventHandler(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                databaseLoadFailed = true;
                exceptionReporter.ReportException(resourceProvider.GetString("DatabaseLoadFailure"), e.Error);
            }

            //Database loading complete, show main window again
            if (DatabaseLoadComplete != null)
                DatabaseLoadComplete(this, new System.EventArgs());

            ShowMainWindow();
        }


        #region Settings

        /// <summary>
        /// A missing settings file is replaced by defaults, which are written out at once. An
        /// existing file is loaded and migrated. Any exception is wrapped with the settings path
        /// and rethrown, so it reaches StartupCompletedEventHandler. False is returned only when
        /// loading yields null.
        /// </summary>
        private bool InitialiseSettings()
        {
            Thread.Sleep(1000); // This allows the busy indicator to show for a minimum of 1000ms
            try
            {
                var settingsStorage = new SpiroConnectSettingsXmlFileStorage(SpiroConnectSettings.GetFilePath());
                Singleton<ILogger>.Instance.Log("settings path in StartupVM: " + SpiroConnectSettings.GetFilePath());

                if (!File.Exists(SpiroConnectSettings.GetFilePath()))
                {
                    Singleton<ILogger>.Instance.Log("settings path not found in StartupVM.");

                    spiroConnectSettings = new SpiroConnectSettings();
                    // Saving the defaults at once means the next start takes the load branch. A
                    // failed save is reported but does not stop startup.
                    SaveSettings(settingsStorage, spiroConnectSettings);
                }
                else
                {
                    Singleton<ILogger>.Instance.Log("settings found, loading.");
                    spiroConnectSettings = settingsStorage.Load();

                    // PreTestQC is replaced by ATSERS2019, and the change is
                    // saved, so the stored setting holds the new value from now on.
                    if (spiroConnectSettings.SpirometrySettings.AcceptanceCriteria == AcceptanceCriteriaTypes.PreTestQC)
                    {
                        spiroConnectSettings.SpirometrySettings.AcceptanceCriteria = AcceptanceCriteriaTypes.ATSERS2019;
                        SaveSettings(settingsStorage, spiroConnectSettings);
                    }
                }
            }
            catch (Exception ex)
            { 
                Singleton<ILogger>.Instance.Log("exception loading settings.");
                throw new Exception(string.Format(resourceProvider.GetString("LoadSettingsError"), SpiroConnectSettings.GetFilePath()), ex);
            }

            return spiroConnectSettings != null;
        }

        /// <summary>
        /// The parameter hides the field of the same name, so whichever object is passed in is the
        /// one saved. Failures are reported instead of thrown.
        /// </summary>
        private void SaveSettings(SpiroConnectSettingsXmlFileStorage settingsStorage, SpiroConnectSettings spiroConnectSettings)
        {
            try
            {
                settingsStorage.Save(spiroConnectSettings);
            }
            catch (Exception ex)
            {
                exceptionReporter.ReportException(resourceProvider.GetString("SaveSettingsError"), ex);
            }
        }

        #endregion

        #region Database

        /// <summary>
        /// An empty or missing last path leads to the welcome prompt. Otherwise the stored file is
        /// converted if needed and validated in place.
        /// </summary>
        private bool LocateAndInitialiseDatabase()
        {
            Singleton<ILogger>.Instance.Log("Loading last database from: " + spiroConnectSettings.GeneralSettings.LastDatabasePath);
            if (string.IsNullOrEmpty(spiroConnectSettings.GeneralSettings.LastDatabasePath))
                return UnableToLocateDatabase();

            if (!File.Exists(spiroConnectSettings.GeneralSettings.LastDatabasePath))
                return UnableToLocateDatabase();

            ConvertDatabaseIfSqlCe(spiroConnectSettings.GeneralSettings.LastDatabasePath);
            return ValidateDatabase(spiroConnectSettings.GeneralSettings.LastDatabasePath);
        }

        /// <summary>
        /// A file that the SQL Server CE checker accepts is copied into a temporary SQLite
        /// database. The original is then renamed as a backup and the SQLite file takes its name,
        /// so callers go on to open the same path as SQLite. A file the checker does not accept is
        /// left untouched.
        /// </summary>
        private void ConvertDatabaseIfSqlCe(string databaseFilePath)
        {
            var sourceDatabaseFactory = new SqlServerCeDatabaseFactory(databaseFilePath, null, resourceProvider);
            var sourceDatabaseChecker = new DatabaseChecker(sourceDatabaseFactory, resourceProvider);

            if (sourceDatabaseChecker.DataBaseIsValid())
            {
                CurrentTaskDescription = "Converting Database To SQLite";

                // TrimEnd strips any trailing characters found in the extension, not the extension
                // as one string. For "data.scd" it leaves "data", which gives "data.sqlite.temp".
                var destinationDatabaseFactory = new SqLiteDatabaseFactory(databaseFilePath.TrimEnd(Path.GetExtension(databaseFilePath).ToCharArray()) + ".sqlite.temp", resourceProvider);
                var databaseConverter = new DatabaseConverter(sourceDatabaseFactory, destinationDatabaseFactory);

                databaseConverter.ProgressChanged += (sender, args) =>
                {
                    CurrentTaskDescription = $"Converting Database To SQLite (Patient {args.CurrentPatient} / {args.TotalPatients})";
                };

                databaseConverter.Convert();

                // For "data.scd", the original becomes "data.sqlce.backup.scd" and the converted
                // file is then moved to "data.scd". The rename must come first because File.Move
                // fails when the target exists.
                File.Move(sourceDatabaseFactory.DatabaseFilePath, sourceDatabaseFactory.DatabaseFilePath.TrimEnd(Path.GetExtension(sourceDatabaseFactory.DatabaseFilePath).ToCharArray()) + ".sqlce.backup.scd");
                File.Move(destinationDatabaseFactory.DatabaseFilePath, databaseFilePath);
            }
        }

        /// <summary>
        /// Returns true when no upgrade is needed or the upgrade succeeds. Returns false when the
        /// prompt is declined, or when PerformUpgrade throws, after reporting the error. Both
        /// callers in this class pass false, so no prompt is shown and the upgrade goes ahead
        /// directly.
        /// </summary>
        private bool CheckAndUpgradeDatabase(bool UsePrompt)
        {
            var databaseVersionManager = databaseFactory.CreateDatabaseVersionManager();

            if (databaseVersionManager.CheckIsUpgradeRequired())
            {
                var result = MessageBoxResult.None;

                if (UsePrompt)
                {
                    DispatcherHelper.UIDispatcher.Invoke(() =>
                    {
                        result = MessageBox.Show(Application.Current.MainWindow, string.Format(resourceProvider.GetString("UpgradeDatabasePrompt"), Environment.NewLine),
                                     resourceProvider.GetString("Warning"), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation);
                    });
                }
                else
                {
                    result = MessageBoxResult.OK;
                }

                if (result == MessageBoxResult.OK)
                {
                    CurrentTaskDescription = resourceProvider.GetString("UpgradingDatabaseStatus");
                    // The backup is of the database being upgraded, which File > Open sets on the
                    // factory before its path is saved to the settings.
                    var databaseBeforeUpgradePath = databaseFactory.DatabaseFilePath;
                    var databaseVersion = databaseVersionManager.GetCurrentDbSchemaVersion();
                    // For a factory path "C:\data\db.scd" whose schema version prints as 3, the
                    // backup is "C:\data\db.scd.3.bkp". An existing backup for that version is
                    // kept, not overwritten.
                    var databaseBackupFilePath = databaseBeforeUpgradePath + "." + databaseVersion.ToString() + ".bkp";

                    if (!File.Exists(databaseBackupFilePath))
                        File.Copy(databaseBeforeUpgradePath, databaseBackupFilePath);

                    try
                    {
                        databaseVersionManager.PerformUpgrade();
                    }
                    catch (Exception ex)
                    {
                        DispatcherHelper.UIDispatcher.Invoke(() =>
                        {
                            exceptionReporter.ReportException(resourceProvider.GetString("UpgradeDatabaseError"), ex);
                        });

                        return false;
                    }

                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks on the UI dispatcher whether to create a new database (Yes) or open an existing one
        /// (No). Either branch saves the chosen file to the settings only when it validates, and
        /// any other result counts as a failure.
        /// </summary>
        private bool UnableToLocateDatabase()
        {
            Singleton<ILogger>.Instance.Log("Unable to locate database.");

            var result = MessageBoxResult.OK;

            Application.Current.Dispatcher.Invoke(() =>
            {
                result = MessageBox.Show(string.Format(resourceProvider.GetString("StartupPreferedDatabasePrompt"), Environment.NewLine), resourceProvider.GetString("Welcome"), MessageBoxButton.YesNo, MessageBoxImage.Asterisk);
            });

            switch (result)
            {
                case MessageBoxResult.Yes:
                    return CreateAndValidateDatabase();
                case MessageBoxResult.No:
                    return SelectConvertAndValidateDatabase();
                default:
                    return false;
            }
        }

        /// <summary>
        /// Points the shared factory at the path before checking, so the factory keeps this path
        /// even if the check fails. An access failure shows an error box naming the path, with the
        /// exception and inner exception messages joined by a comma.
        /// </summary>
        private bool ValidateDatabase(string databasePath)
        {
            databaseFactory.DatabaseFilePath = databasePath;
            var checker = new DatabaseChecker(databaseFactory, resourceProvider);

            checker.DatabaseExistFailure += (sender, exception) =>
            {
                var exceptionMessageBuilder = exception.Message;
                if (exception.InnerException != null) exceptionMessageBuilder += ", " + exception.InnerException.Message;
                MessageBox.Show(string.Format(resourceProvider.GetString("DatabaseAccessError"), Environment.NewLine, databaseFactory.DatabaseFilePath, exceptionMessageBuilder), resourceProvider.GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            };

            return checker.DataBaseIsValid();
        }

        /// <summary>
        /// An empty path means nothing was chosen, and false is returned without creating anything.
        /// </summary>
        private bool CreateAndValidateDatabase()
        {
            var userSelectedPath = CreateNewDatabasePrompt();
            Singleton<ILogger>.Instance.Log("Creating new database at: " + userSelectedPath);
            if (userSelectedPath != string.Empty)
            {
                CreateNewDatabase(userSelectedPath);
                var validated = ValidateDatabase(userSelectedPath);
                if (validated)
                    SaveDatabaseFilePathToSettings(userSelectedPath);

                return validated;
            }

            return false;
        }

        /// <summary>
        /// Runs the database manager's create prompt on the UI dispatcher and returns its path;
        /// callers treat an empty string as no choice.
        /// </summary>
        public string CreateNewDatabasePrompt()
        {
            Singleton<ILogger>.Instance.Log("enter CreateNewDatabasePrompt()");
            var dbManager = databaseFactory.CreateDatabaseManager();
            var databaseFilePath = string.Empty;

            Application.Current.Dispatcher.Invoke(() =>
            {
                databaseFilePath = dbManager.CreateDatabasePrompt();
            });

            return databaseFilePath;
        }

        /// <summary>
        /// Copies any file already at the path aside first, then creates a new database there.
        /// Creation errors are rethrown with the path appended to the message.
        /// </summary>
        public void CreateNewDatabase(string databaseFilePath)
        {
            Singleton<ILogger>.Instance.Log("enter CreateNewDatabase() at: " + databaseFilePath);
            //Backup existing db first, if it exists
            if (File.Exists(databaseFilePath))
            {
                var backupFilePath = databaseFilePath + ".existingDb.bkp";
                var index = 0;
                // Each pass appends index, which stays 0: "db.scd.existingDb.bkp", then
                // "db.scd.existingDb.bkp0", "db.scd.existingDb.bkp00", and so on until the name is
                // free.
                while (File.Exists(backupFilePath))
                    backupFilePath += index;

                File.Copy(databaseFilePath, backupFilePath);
                Singleton<ILogger>.Instance.Log("Existing database backed up to: " + backupFilePath);
            }

            try
            {
                var databaseManager = databaseFactory.CreateDatabaseManager();
                databaseManager.CreateDatabase(databaseFilePath);
            }
            catch (Exception e)
            {
                throw new Exception(resourceProvider.GetString("CreateDatabaseError") + Environment.NewLine + databaseFilePath, e);
            }
        }

        /// <summary>
        /// The selected path is saved to the settings only after conversion and validation succeed.
        /// An empty selection returns false without touching any file.
        /// </summary>
        private bool SelectConvertAndValidateDatabase()
        {
            var selectedDatabasePath = SelectExistingDatabasePrompt();

            if (selectedDatabasePath != string.Empty && ConvertAndValidateDatabase(selectedDatabasePath))
            {
                SaveDatabaseFilePathToSettings(selectedDatabasePath);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Used by the welcome prompt and by BeginDatabaseChange. Conversion runs first, so a SQL
        /// Server CE file is validated in its converted SQLite form.
        /// </summary>
        public bool ConvertAndValidateDatabase(string databaseFilePath)
        {
            ConvertDatabaseIfSqlCe(databaseFilePath);
            return ValidateDatabase(databaseFilePath);
        }

        /// <summary>
        /// Mirrors CreateNewDatabasePrompt for opening an existing file and logs the path it
        /// returns.
        /// </summary>
        public string SelectExistingDatabasePrompt()
        {
            Singleton<ILogger>.Instance.Log("enter SelectExistingDatabasePrompt()");
            var dbManager = databaseFactory.CreateDatabaseManager();
            string selectedFilePath = string.Empty;
            Application.Current.Dispatcher.Invoke(() =>
            {
                selectedFilePath = dbManager.SelectDatabasePrompt();
            });
           

            Singleton<ILogger>.Instance.Log("exit SelectExistingDatabasePrompt() with path: " + selectedFilePath);
            return selectedFilePath;
        }

        #endregion
    }
}
