using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Common.Units;
using SpiroConnect.Common.DataAccess;
using LorveTor.Wpf.Mvvm;
using LorveTor.Wpf.Threading;
using SpiroConnect.Common.Validation;
using SpiroConnectPcSoftware.ViewModels.General;

namespace SpiroConnectPcSoftware.ViewModels.Patients
{
    /// <summary>
    /// A UI oriented ViewModel that maintains and provides information about the patients in the active database.
    /// Once created, call ResetSession() or the Collection won't be populated. The patients are loaded asynchronously
    /// in a background thread.
    /// </summary>
    public class PatientAsyncCollectionViewModel : AsyncCollectionViewModelBase<PatientEditViewModel>
    {
        /// <summary>
        /// The `Patient` date time format to adhere to.
        /// </summary>
        private readonly string dateFormat;

        /// <summary>
        /// Initializes a new instance of the <see cref="PatientAsyncCollectionViewModel"/> class.
        /// Construction will not begin until ResetSession has been called.
        /// </summary>
        /// <param name="patientRepository">The data store repository of patients.</param>
        /// <param name="currentNormalValueSetType">The normal value set currently in use.</param>
        /// <param name="dateFormat">The format for displaying the `Patient` DateTime objects.</param>
        /// <param name="heightDisplayUnits">The display units to use when displaying their height.</param>
        /// <param name="weightDisplayUnits">The display units to use when displaying their weight.</param>
        /// <param name="patientValidator">Patient validator</param>
        /// <param name="resourceProvider">Resource provider</param>
        public PatientAsyncCollectionViewModel(IPatientRepository patientRepository, NormalValueSetType currentNormalValueSetType, string dateFormat, HeightUnit heightDisplayUnits,
            WeightUnit weightDisplayUnits, PatientValidator patientValidator = null, IResourceProvider resourceProvider = null)
        {
            this.patientRepository = patientRepository;
            this.dateFormat = dateFormat;
            this.heightDisplayUnits = heightDisplayUnits;
            this.weightDisplayUnits = weightDisplayUnits;
            this.patientValidator = patientValidator;
            this.resourceProvider = resourceProvider;
            this.currentNormalValueSetType = currentNormalValueSetType;

            // The normal value set passed in is pushed to the main window at construction, before
            // any patient has been selected.
            MainWindow.ChangeNormalValueSet(currentNormalValueSetType);

            SearchText = "";

            // The command can run only while the search text is not empty. For that reason
            // SearchText is set to an empty string just above, so the predicate never reads a null
            // string.
            PopulateListCommand = new RelayCommand(BeginPopulatingCollection, () => SearchText.Length > 0);
        }

        /// <summary>
        /// When derived types from this object are required to have a default constructor, simply invoke the fully
        /// qualified constructor with null values for the arguments.
        /// </summary>
        public PatientAsyncCollectionViewModel()
            : this(null, default(NormalValueSetType), "dd/MM/yyyy", default(HeightUnit), default(WeightUnit), null, null)
        {
        }

        /// <summary>
        /// Gets or sets the command that will permit the patient list to be populated.
        /// </summary>
        public ICommand PopulateListCommand { get; protected set; }

        protected override void PerformAddItem(PatientEditViewModel item)
        {
            patientRepository.Add(item.Model);
            // The repository add runs on the calling thread. The collection and the selection are
            // then changed through the UI dispatcher, because bound collections must be modified
            // on the UI thread. Opening the new item with the double-click command depends on
            // Selected being set first.
            DispatcherHelper.UIDispatcher.Invoke(
                delegate
                    {
                        Collection.Add(item);
                        Selected = item;
                        DoubleClickItemCommand.Execute(null);
                    });
        }

        public override void BeginPopulatingCollection()
        {
            Collection.Clear();
            // resourceProvider is dereferenced here, and in the delete and edit paths, so an
            // instance built with the default constructor cannot use them.
            BusyVm.BusyText = resourceProvider.GetString("RetrievingPatientList");
            base.BeginPopulatingCollection();
        }

        protected override void PerformPopulate()
        {
            ICollection<IPatient> patients;
            // Tab 0 lists the 100 most recently created patients and tab 1 the 100 most recently
            // accessed ones. Both fall back to the full list when the recent list is empty. Any
            // other tab runs a search, using "*" when the search text is empty.
            if (SelectedTab == 0)
            {
                patients = patientRepository.GetRecentlyCreated(100);
                if (patients.Count == 0)
                    patients = patientRepository.GetAll();
            }
            else if (SelectedTab == 1)
            {
                patients = patientRepository.GetRecentlyAccessed(100);
                if (patients.Count == 0)
                    patients = patientRepository.GetAll();
            }
            else
            {
                patients = patientRepository.Find(SearchText.Length > 0 ? SearchText : "*");
            }

            // When the repository returns null, nothing is added, but the base completion step
            // still runs.
            if (patients != null)
            {
                DispatcherHelper.UIDispatcher.Invoke(
                    delegate
                    {
                        foreach (var patient in patients)
                            Collection.Add(new PatientEditViewModel(patient, currentNormalValueSetType, dateFormat,
                                heightDisplayUnits, weightDisplayUnits, patientValidator, resourceProvider));
                    });
            }
            base.PerformPopulate();
        }

        public override void BeginRemoveSelectedItem()
        {
            IPatient p = Selected.Model;
            // The base removal, and with it the repository delete, starts only when the user
            // answers Yes. Answering No leaves both the list and the database unchanged.
            if (MessageBox.Show(
                string.Format(resourceProvider.GetString("PatientDeleteConfirm"), p.FirstName, p.LastName),
                resourceProvider.GetString("DeleteConfirm"), MessageBoxButton.YesNo)
                == MessageBoxResult.Yes)
            {
                BusyVm.BusyText = resourceProvider.GetString("RemovingSelectedPatient");
                base.BeginRemoveSelectedItem();
            }
        }

        protected override bool CanExecuteDoubleClickItemCommand
        {
            get
            {
                // The result is true only when an item is selected and the base reports
                // HasSelectedItem. The value held by the setter is not read by this getter.
                bool retVal = false;
                if (Selected != null)
                    retVal = HasSelectedItem;
                return retVal;
            }
            set
            {
                _CanExecuteDoubleClickItemCommand = value;
            }
        }

        protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(sender, e);

            if (e.PropertyName == "Selected")
            {
                // The main window's normal value set is switched only when the new selection
                // belongs to the current collection.
                foreach (PatientEditViewModel vm in Collection)
                {
                    if (Selected != null && Selected == vm)
                    {
                        MainWindow.ChangeNormalValueSet(Selected.NormalValueSet);
                    }
                }
            }

            if (e.PropertyName == "SearchText")
            {
                Collection.Clear();
                // Each change to SearchText clears the list and reloads it synchronously on the
                // calling thread. This path bypasses BeginPopulatingCollection and the busy text
                // it sets.
                PerformPopulate();
            }
        }

        protected override void PerformRemoveItem(PatientEditViewModel item)
        {
            patientRepository.Delete(item.Model);
            base.PerformRemoveItem(item);
        }

        public override void BeginEditSelectedItem(PatientEditViewModel item)
        {
            BusyVm.BusyText = resourceProvider.GetString("PatientModifyingStatus");
            base.BeginEditSelectedItem(item);
        }

        protected override void PerformEditItem(PatientEditViewModel item)
        {
            patientRepository.Modify(item.Model);
            // The position is taken before the item is removed, so that reinserting it at the same
            // index keeps the list order. For example, an item at index 3 is removed and then
            // inserted again at index 3.
            int position = Collection.IndexOf(item);
            // This check is performed for assurance that item exists.
            if (position != -1)
            {
                base.PerformRemoveItem(item);
                // GUI only task
                DispatcherHelper.UIDispatcher.Invoke((() => Collection.Insert(position, item)));
            }
            base.PerformEditItem(item);
            // The edited item is selected again because the remove and insert steps may have
            // cleared the selection.
            Selected = item;
        }

        public bool AllowNormalValueWarning
        {
            set { normalValueWarningAllowed = value;  }
        }

        private bool normalValueWarningAllowed = true;

        public int SelectedTab
        {
            get { return selectedTab; }
            set
            {
                // Every time the tab is set, the collection is cleared and reloaded, even when the
                // new value equals the old one.
                selectedTab = value;
                NotifyPropertyChanged(() => SelectedTab);
                BeginPopulatingCollection();
            }
        }

        private int selectedTab;


        public string SearchText
        {
            get { return searchText; }
            set
            {
                searchText = value;
                NotifyPropertyChanged(() => SearchText);
            }
        }
        private string searchText;

        private readonly LorveTor.Common.Units.HeightUnit heightDisplayUnits;

        private readonly IPatientRepository patientRepository;

        private readonly NormalValueSetType currentNormalValueSetType;

        private readonly PatientValidator patientValidator;

        private readonly IResourceProvider resourceProvider;

        private readonly LorveTor.Common.Units.WeightUnit weightDisplayUnits;
    }
}
