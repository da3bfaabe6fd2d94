/*
 * Switches an export screen between two panes: patient selection, then export progress. When the
 * selection view model raises StartExportRequested, the selection pane is hidden, the export pane
 * is shown, and the export view model is initialised with the models of the chosen patients. Reset
 * returns to selection and resets the export side. The constructor wires the event and calls
 * Reset, so both child view models must be non-null.
 */
using System.Linq;
using LorveTor.Wpf.Mvvm;
using SpiroConnectPcSoftware.ViewModels.Patients;

namespace SpiroConnectPcSoftware.ViewModels.DataExport
{
    public class DataExportManagementViewModel : ViewModelBase
    {
        #region Constructor

        /// <summary>
        /// Overloaded constructor
        /// </summary>
        /// <param name="patientSelectionVm"></param>
        /// <param name="dataExportVm"></param>
        public DataExportManagementViewModel(PatientSelectionViewModel patientSelectionVm, DataExportViewModel dataExportVm)
        {
            PatientSelectionVm = patientSelectionVm;
            DataExportVm = dataExportVm;

            PatientSelectionVm.StartExportRequested += PatientSelectionVmOnStartExportRequested;

            // Sets the starting visibility through the properties so the view gets notified.
            Reset();
        }

        /// <summary>
        /// Reset the state of the view model
        /// </summary>
        public void Reset()
        {
            PatientSelectionVisible = true;
            DataExportVisible = false;
            // Turns off the normal-value warning in the patient list while patients are being
            // picked for export.
            PatientSelectionVm.PatientCollectionViewModel.AllowNormalValueWarning = false;
            DataExportVm.Reset();
        }

        #endregion

        #region SharedEventHandlers

        private void PatientSelectionVmOnStartExportRequested(object sender, System.EventArgs eventArgs)
        {
            PatientSelectionVisible = false;
            DataExportVisible = true;
            // Passes a snapshot list of the underlying patient models, so later changes to
            // SelectedPatients don't affect a running export.
            DataExportVm.Initialise(PatientSelectionVm.SelectedPatients.Select(o => o.Model).ToList());
        }

        #endregion

        #region Default Constructor
        /// <summary>
        /// Forwards null for both view models, which the main constructor dereferences.
        /// </summary>
        public DataExportManagementViewModel()
            : this(null, null)
        {
        }
        #endregion

        #region Public Properties

        public PatientSelectionViewModel PatientSelectionVm { get; set; }


        public DataExportViewModel DataExportVm { get; set; }

        #endregion

        #region Visibility Properties

        /// <summary>
        /// Always set together with DataExportVisible so exactly one pane shows.
        /// </summary>
        public bool PatientSelectionVisible
        {
            get { return patientSelectionVisible; }
            set
            {
                patientSelectionVisible = value;
                NotifyPropertyChanged(() => PatientSelectionVisible);
            }
        }

        public bool DataExportVisible
        {
            get { return dataExportVisible; }
            set
            {
                dataExportVisible = value;
                NotifyPropertyChanged(() => DataExportVisible);
            }
        }

        private bool dataExportVisible;
        private bool patientSelectionVisible;


        #endregion
    }
}
