/*
 * Turns the events of an ImportEngine into bindable state for an import screen: status flags,
 * bulk-data progress, patient counters, imported exam and test totals, and a list of per-patient
 * messages. The constructor subscribes to the engine's events, calls Initialise to reset the
 * engine and clear the list, and then creates the two start commands. With a null engine none of
 * this happens, the commands stay null and every Is* flag reads false. Handlers that add to
 * FailedImportList do so through the UI dispatcher and then raise HasFailures. The status flags
 * are recomputed from importEngine.Status on each read, so StatusChanged only has to re-announce
 * them.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Wpf.Mvvm;
using LorveTor.Wpf.Threading;
using SpiroConnect.Common.DataImport;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.SoftwareLink;

namespace SpiroConnectPcSoftware.ViewModels.DataImport
{
    public class DataImportSourceViewModelBase : ViewModelBase
    {
        private ImportEngine importEngine;
        private readonly IResourceProvider resourceProvider;
        private readonly SpiroConnectSettings spiroConnectSettings;
        /// <summary>
        /// These values are copied from the engine inside its event handlers rather than read live,
        /// so the view sees a new value only when the matching event fires.
        /// </summary>
        private int bulkDataProgress;
        private int currentPatient;
        private int totalPatients;

        /// <summary>
        /// Both commands are assigned only when an engine is supplied and stay null otherwise.
        /// </summary>
        public ICommand StatImportCommand { get; set; }
        public ICommand StatMergeCommand { get; set; }

        protected DataImportSourceViewModelBase(
            ImportEngine importEngine,
            IResourceProvider resourceProvider,
            SpiroConnectSettings spiroConnectSettings)
        {
            this.importEngine = importEngine;
            this.resourceProvider = resourceProvider;
            this.spiroConnectSettings = spiroConnectSettings;

            FailedImportList = new ObservableCollection<string>();

            // Placeholder entries let the designer show a filled list. At runtime the list is
            // emptied again by Initialise whenever an engine is present.
            if (IsInDesignMode)
            {
                FailedImportList.Add("Failure 1");
                FailedImportList.Add("Failure 2");
                FailedImportList.Add("Failure 3");
                FailedImportList.Add("Failure 4");
            }

            if (importEngine != null)
            {
                // The value goes through the BulkDataProgress setter so that its change
                // notification fires.
                importEngine.BulkDataProgressChanged += (sender, args) => BulkDataProgress = importEngine.BulkDataProgress;
                importEngine.StatusChanged += ImportEngineOnStatusChanged;
                importEngine.ImportingPatient += ImportEngineOnImportingPatient;
                importEngine.InvalidPatientDetected += ImportEngineOnInvalidPatientDetected;
                importEngine.ConflictingPatientDetected += ImportEngineOnConflictingPatientDetected;
                importEngine.ImportingPatientComplete += ImportEngineOnImportingPatientComplete;
                // Exam and test totals are read live from the engine, so these handlers only
                // announce that the values changed.
                importEngine.NewExamImported += (sender, args) => NotifyPropertyChanged(() => NewExamsImported);
                importEngine.NewTestImported += (sender, args) => NotifyPropertyChanged(() => NewTestsImported);

                // Runs after all subscriptions are in place. It resets the engine and empties
                // FailedImportList.
                Initialise();

                // Both commands call the same importEngine.Start() and differ only in when they
                // are enabled: Import while Status is Detected, Merge while Status is
                // MergedDataReady.
                StatImportCommand = new RelayCommand(() => importEngine.Start(), () => importEngine.Status == ImportStatus.Detected);
                StatMergeCommand = new RelayCommand(() => importEngine.Start(), () => importEngine.Status == ImportStatus.MergedDataReady);
            }
        }

        /// <summary>
        /// Builds a message that shows the stored patient and the incoming patient as
        /// comma-separated fields (number, first name, last name, formatted birth date, height,
        /// weight, gender), then adds it to FailedImportList.
        /// </summary>
        private void ImportEngineOnConflictingPatientDetected(object sender, ConflictingPatientEventArgs e)
        {
            // FailedImportList is bound to the view, so it is changed through the UI dispatcher,
            // because engine events may be raised off the UI thread.
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                // Birth dates use the configured display format, both in the message and in the
                // text comparison below.
                var dateFormatter = new DateTimeFormatter(
                            spiroConnectSettings.DisplaySettings.DateFormat,
                            spiroConnectSettings.DisplaySettings.DateSeparator);
                var existingPatientString = string.Format(
                            "{0}, {1}, {2}, {3}, {4}, {5}, {6}",
                            e.ExistingPatient.PatientNumber,
                            e.ExistingPatient.FirstName,
                            e.ExistingPatient.LastName,
                            dateFormatter.GetShortDateString(e.ExistingPatient.DateOfBirth),
                            e.ExistingPatient.Height,
                            e.ExistingPatient.Weight,
                            e.ExistingPatient.Gender);
                var newPatientString = string.Format(
                    "{0}, {1}, {2}, {3}, {4}, {5}, {6}",
                    e.NewPatient.PatientNumber,
                    e.NewPatient.FirstName,
                    e.NewPatient.LastName,
                    dateFormatter.GetShortDateString(e.NewPatient.DateOfBirth),
                    e.NewPatient.Height,
                    e.NewPatient.Weight,
                    e.NewPatient.Gender);
                var reasonText = "";
                // When number, names, birth date and gender all match, the two patients can differ
                // only in height, weight or details the short date hides, and the "patient
                // changed" text is used. Any other mismatch uses the "patient exists" text. Birth
                // dates are compared as formatted strings. For example, the same identity with
                // weight 70 against 72 takes the first branch.
                if (e.ExistingPatient.PatientNumber == e.NewPatient.PatientNumber &&
                    e.ExistingPatient.FirstName == e.NewPatient.FirstName &&
                    e.ExistingPatient.LastName == e.NewPatient.LastName &&
                    dateFormatter.GetShortDateString(e.ExistingPatient.DateOfBirth) == dateFormatter.GetShortDateString(e.NewPatient.DateOfBirth) &&
                    e.ExistingPatient.Gender == e.NewPatient.Gender)
                {
                    // The two patient lines fill {1} and {2}. Environment.NewLine is passed as
                    // argument {0}, so the localized text can use it.
                    reasonText = string.Format(resourceProvider.GetString("SoftwareLinkImportPatientChanged") + ":" +
                                               Environment.NewLine + Environment.NewLine + resourceProvider.GetString("ExistingPatient") +
                                               ":" + Environment.NewLine + "{1}" + Environment.NewLine +
                                               resourceProvider.GetString("NewPatient") + ":" + Environment.NewLine + "{2}",
                        Environment.NewLine, existingPatientString, newPatientString);
                }
                else
                {
                    reasonText = string.Format(resourceProvider.GetString("SoftwareLinkImportPatientExists") + ":" +
                                               Environment.NewLine + Environment.NewLine + resourceProvider.GetString("ExistingPatient") +
                                               ":" + Environment.NewLine + "{1}" + Environment.NewLine +
                                               resourceProvider.GetString("NewPatient") + ":" + Environment.NewLine + "{2}",
                                            Environment.NewLine, existingPatientString, newPatientString);
                }
                FailedImportList.Add(reasonText);
            });
            // Announced after the dispatched add. HasFailures is recomputed from the list count
            // every time it is read.
            NotifyPropertyChanged(() => HasFailures);
        }

        private void ImportEngineOnInvalidPatientDetected(object sender, InvalidPatientEventArgs e)
        {
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                
                // The ImportPatientFailure1 text receives patient id, first name, last name, a
                // line break and the engine's validation message as arguments 0 to 4.
                var message = string.Format(resourceProvider.GetString("ImportPatientFailure1"),
                            e.Patient.PatientId,
                            e.Patient.FirstName,
                            e.Patient.LastName,
                            Environment.NewLine,
                            e.ValidationMessage);
                FailedImportList.Add(message);
            });
            NotifyPropertyChanged(() => HasFailures);
        }

        private void ImportEngineOnImportingPatient(object sender, EventArgs eventArgs)
        {
            // Both values are taken from the engine, not from the event arguments, and go through
            // the setters so that each raises its own notification.
            CurrentPatient = importEngine.CurrentPatient;
            TotalPatients = importEngine.TotalPatients;
        }

        private void ImportEngineOnImportingPatientComplete(object sender, ImportedPatientEventArgs e)
        {
            // The success count is read live from the engine, so only a change notice is needed.
            // ImportPatientSuccess1 then receives first name, last name and patient number as
            // arguments 0 to 2.
            NotifyPropertyChanged(() => SuccessfullyImportedPatients);
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                var message = string.Format(resourceProvider.GetString("ImportPatientSuccess1"),
                            e.Patient.FirstName,
                            e.Patient.LastName,
                            e.Patient.PatientNumber);
                FailedImportList.Add(message);
            });
            NotifyPropertyChanged(() => HasFailures);
        }

        private void ImportEngineOnStatusChanged(object sender, EventArgs eventArgs)
        {
            // Every Is* flag is computed from importEngine.Status, so any status change
            // re-announces all of them along with the merge estimate.
            NotifyPropertyChanged(() => IsDetecting);
            NotifyPropertyChanged(() => IsDetected);
            NotifyPropertyChanged(() => IsImporting);
            NotifyPropertyChanged(() => IsReceivingBulkData);
            NotifyPropertyChanged(() => IsComplete);
            NotifyPropertyChanged(() => IsError);
            NotifyPropertyChanged(() => IsMergeDataReady);
            NotifyPropertyChanged(() => MergeTimeEstimateString);
        }

        private void Initialise()
        {
            // Resets the engine and empties the message list. HasFailures is raised because the
            // count has just dropped to zero.
            importEngine.Initialise();
            FailedImportList.Clear();
            NotifyPropertyChanged(() => HasFailures);
        }

        public bool IsDetecting => importEngine != null && importEngine.Status == ImportStatus.Detecting;
        /// <summary>
        /// This is true for both Detected and MergedDataReady, so the detected state still shows
        /// once merged data is ready.
        /// </summary>
        public bool IsDetected => importEngine != null && (importEngine.Status == ImportStatus.Detected || importEngine.Status == ImportStatus.MergedDataReady);
        public bool IsImporting => importEngine != null && importEngine.Status == ImportStatus.Importing;
        /// <summary>
        /// MergedDataReady counts as both receiving bulk data and detected, so both panels show in
        /// that state.
        /// </summary>
        public bool IsReceivingBulkData => importEngine != null && (importEngine.Status == ImportStatus.ReceivingBulkData || importEngine.Status == ImportStatus.MergedDataReady);
        public bool IsComplete => importEngine != null && importEngine.Status == ImportStatus.Complete;
        public bool IsError => importEngine != null && importEngine.Status == ImportStatus.Error;

        public bool IsMergeDataReady => importEngine != null && importEngine.Status == ImportStatus.MergedDataReady;

        public int BulkDataProgress
        {
            get { return bulkDataProgress; }
            set
            {
                bulkDataProgress = value;
                NotifyPropertyChanged(() => BulkDataProgress);
            }
        }

        public int CurrentPatient
        {
            get { return currentPatient; }
            set
            {
                currentPatient = value;
                NotifyPropertyChanged(() => CurrentPatient);
            }
        }

        public int TotalPatients
        {
            get { return totalPatients; }
            set
            {
                totalPatients = value;
                NotifyPropertyChanged(() => TotalPatients);
            }
        }

        /// <summary>
        /// Divides TotalTestsToMerge by 160 before passing it into the DatabaseMergeTime text; for
        /// example, 800 tests give 5. It reads importEngine without a null check, so it needs a
        /// non-null engine and resource provider.
        /// </summary>
        public string MergeTimeEstimateString => string.Format(resourceProvider.GetString("DatabaseMergeTime"), importEngine.TotalTestsToMerge / 160);
        public ObservableCollection<string> FailedImportList { get; set; }
        /// <summary>
        /// True as soon as the list holds any entry, whichever handler added it; in design mode the
        /// placeholders count too.
        /// </summary>
        public bool HasFailures => FailedImportList.Count > 0;
        /// <summary>
        /// These fall back to 0 when there is no engine. LastErrorMessage likewise falls back to an
        /// empty string when there is no engine or no last error.
        /// </summary>
        public int SuccessfullyImportedPatients => importEngine?.SuccessfullyImportedPatents ?? 0;
        public int NewExamsImported => importEngine?.TotalNewExams ?? 0;
        public int NewTestsImported => importEngine?.TotalNewTests ?? 0;
        public string LastErrorMessage => importEngine?.LastError != null ? importEngine.LastError.Message : "";
    }
}
