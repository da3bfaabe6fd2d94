/*
 * Shows the progress and failures of an ExportEngine. StatusChanged re-notifies the status flags,
 * and PatientExported copies the current and total patient counts. PatientExportFailed appends a
 * localised message on the UI thread. Initialise must be called with the patient list before the
 * engine can be started. StartCommand is enabled only while the engine's status is Detected.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Wpf.Mvvm;
using LorveTor.Wpf.Threading;
using SpiroConnectPcSoftware.DataExport;

namespace SpiroConnectPcSoftware.ViewModels.DataExport
{
    public class DataExportViewModel : ViewModelBase
    {
        #region Private members

        /// <summary>
        /// May be null (default constructor). The status properties check for that, but Reset and
        /// Initialise don't.
        /// </summary>
        private ExportEngine engine;
        private readonly IResourceProvider resourceProvider;

        #endregion
		
		#region Public Properties

        public ICommand StartCommand { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Constuctor
        /// </summary>
        public DataExportViewModel(ExportEngine engine, IResourceProvider resourceProvider)
        {
            this.engine = engine;
            this.resourceProvider = resourceProvider;

            // Created before the design-time samples are added and before any engine event can
            // append to it.
            FailedExportist = new ObservableCollection<string>();

            // Quick start items, so that the design time render shows something
            if (IsInDesignMode)
            {
                FailedExportist.Add("Failure 1");
                FailedExportist.Add("Failure 2");
                FailedExportist.Add("Failure 3");
                FailedExportist.Add("Failure 4");
            }

            if (engine != null)
            {
                engine.StatusChanged += ImportEngineOnStatusChanged;
                engine.PatientExported += EngineOnPatientExported;
                engine.PatientExportFailed += EngineOnPatientExportFailed;
                // With no engine, StartCommand stays null.
                StartCommand = new RelayCommand(() => engine.Start(), () => engine.Status == ExportStatus.Detected);
            }
        }

        #endregion

        #region Default Constructor

        public DataExportViewModel()
            : this(null, null)
        {
        }

        #endregion

        #region Base Engine Interactions

        private void EngineOnPatientExportFailed(object sender, PatientExportFailureEventArgs args)
        {
            // The failure event may come from another thread, so the add to the bound collection
            // is marshalled to the UI thread. HasFailures is re-notified afterwards because it
            // doesn't notify itself.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // The message is built as prefix text, patient number, middle text, then the
                // error's message.
                FailedExportist.Add(resourceProvider.GetString("ExportPatientFailure1") + args.Patient.PatientNumber + resourceProvider.GetString("ExportPatientFailure2") + args.Error.Message);
                NotifyPropertyChanged(() => HasFailures);
            });   
        }

        private void EngineOnPatientExported(object sender, System.EventArgs eventArgs)
        {
            // Reads the counters straight from the engine instead of from the event arguments.
            CurrentPatient = engine.CurrentPatient;
            TotalPatients = engine.TotalPatients;
        }

        #endregion

        #region SharedEventHandlers

        private void ImportEngineOnStatusChanged(object sender, System.EventArgs eventArgs)
        {
            // One status change turns one flag off and another on, so all five are re-notified.
            NotifyPropertyChanged(() => IsDetecting);
            NotifyPropertyChanged(() => IsDetected);
            NotifyPropertyChanged(() => IsExporting);
            NotifyPropertyChanged(() => IsComplete);
            NotifyPropertyChanged(() => IsError);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initialise the view model ready for the export process
        /// </summary>
        public void Initialise(IList<IPatient> patientList)
        {
            // Reset clears earlier failures and resets the engine. The patient list must be
            // assigned before engine.Initialise, and TotalPatients is read only after it.
            Reset();
            engine.PatentList = patientList;
            engine.Initialise();

            // Progress is one-based, starting at the first patient.
            CurrentPatient = 1;
            TotalPatients = engine.TotalPatients;
        }

        /// <summary>
        /// Reset the view model
        /// </summary>
        public void Reset()
        {
            FailedExportist.Clear();
            NotifyPropertyChanged(() => HasFailures);
            engine.Reset();
        }

        #endregion

        #region Public Status Properties

        public bool IsDetecting
        {
            get { return engine != null && engine.Status == ExportStatus.Detecting; }
        }

        public bool IsDetected
        {
            get { return engine != null && engine.Status == ExportStatus.Detected; }
        }

        public bool IsExporting
        {
            get { return engine != null && engine.Status == ExportStatus.Exporting; }
        }

        public bool IsComplete
        {
            get { return engine != null && engine.Status == ExportStatus.Complete; }
        }

        public bool IsError
        {
            get { return engine != null && engine.Status == ExportStatus.Error; }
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

        private int currentPatient;
        private int totalPatients;

        public ObservableCollection<string> FailedExportist { get; set; }

        /// <summary>
        /// Not notified on its own; Reset and the failure handler raise its notification
        /// explicitly.
        /// </summary>
        public bool HasFailures
        {
            get { return FailedExportist.Count > 0; }
        }

        /// <summary>
        /// Returns an empty string when there is no engine or no recorded error.
        /// </summary>
        public string LastErrorMessage
        {
            get
            {
                if (engine != null && engine.LastError != null)
                    return engine.LastError.Message;

                return "";
            }
        }

        #endregion
    }
}
