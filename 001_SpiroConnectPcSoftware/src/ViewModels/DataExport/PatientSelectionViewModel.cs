/*
 * Collects the patients to export. Double-clicking an entry in the patient collection adds the
 * selected patient once. StartExportCommand, enabled while at least one patient is chosen, raises
 * StartExportRequested for the owner to act on SelectedPatients.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using LorveTor.Wpf.Mvvm;
using SpiroConnectPcSoftware.ViewModels.Patients;
using System.Windows.Input;

namespace SpiroConnectPcSoftware.ViewModels.DataExport
{
    public class PatientSelectionViewModel : ViewModelBase
    {
        #region Public properties

        public PatientAsyncCollectionViewModel PatientCollectionViewModel { get; set; }

        public ObservableCollection<PatientEditViewModel> SelectedPatients { get; set; }

        public ICommand StartExportCommand { get; set; }

        #endregion

        #region EventHandlers

        public event EventHandler StartExportRequested;

        #endregion

        #region Constructor

        public PatientSelectionViewModel(PatientAsyncCollectionViewModel collectionViewModel)
        {
            PatientCollectionViewModel = collectionViewModel;

            if(PatientCollectionViewModel != null)
            {
                // Removing before adding keeps this instance's handler subscribed at most once.
                PatientCollectionViewModel.ItemDoubleClicked -= PatientAsyncCollectionViewModelOnItemDoubleClicked;
                PatientCollectionViewModel.ItemDoubleClicked += PatientAsyncCollectionViewModelOnItemDoubleClicked;

                // Starts the collection on its first tab.
                PatientCollectionViewModel.SelectedTab = 0;
            }
            SelectedPatients = new ObservableCollection<PatientEditViewModel>();

            StartExportCommand = new RelayCommand(() => StartExport(), () => { return SelectedPatients.Count > 0; });
        }
        #endregion

        #region Command handlers

        private void StartExport()
        {
            if (StartExportRequested != null)
                StartExportRequested(this, new EventArgs());
        }


        #endregion

        #region Default Constructor

        public PatientSelectionViewModel()
            : this(null)
        {
        }


        #endregion

        #region Helper Methods

        /// <summary>
        /// Duplicates are recognised by PatientId, so double-clicking the same patient twice adds
        /// it only once.
        /// </summary>
        private void PatientAsyncCollectionViewModelOnItemDoubleClicked(object sender, EventArgs eventArgs)
        {
            var patentVm = PatientCollectionViewModel.Selected;

            if (patentVm != null && !SelectedPatients.Any(o => o.Model.PatientId == patentVm.Model.PatientId))
                SelectedPatients.Add(PatientCollectionViewModel.Selected);
        }

        #endregion
    }
}
