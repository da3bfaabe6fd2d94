/*
 * Drives the patient selection screen: it wraps a list of patients, opens add and edit forms, and
 * makes the chosen patient the current one in the status bar. Double-clicking a patient runs
 * SetCurrentPatient. That step may ask the user to check the patient's details, warn when no
 * predicted values apply, and offer to reload today's examination. Closing the view then raises
 * PatientSelectedAfterClose and AutoLoadExaminationAfterClose so other code can act on the choice.
 * Add and edit forms go through PatientViewModel; an edit only reaches the list once the user
 * confirms it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using System.Windows;
using System.Windows.Input;
using LorveTor.Business;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using SpiroConnect.Common;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.Validation;
using SpiroConnect.DataServices;
using LorveTor.Wpf;
using LorveTor.Wpf.Mvvm;
using SpiroConnectPcSoftware.ViewModels.General;
using SpiroConnectPcSoftware.ViewModels.Patients;

namespace SpiroConnectPcSoftware.ViewModels.Modules
{
    /// <summary>
    /// Holds one edit form at a time in PatientViewModel, plus the AutoLoadExamination and
    /// WarnCheckPatientDetailsInProgess state that SetCurrentPatient sets and the double-click and
    /// close handlers read.
    /// </summary>
    public class PatientModuleViewModel : AppModuleViewModelBase
    {
        public IPatientRepository PatientRepository { get; set; }

        public DisplaySettings DisplaySettings { get; set; }

        public PatientAsyncCollectionViewModel PatientCollection { get; set; }


        private readonly SpirometrySettings spirometrySettings;
        private readonly ActiveExaminationLoader activeExaminationLoader;
        private readonly IResourceProvider resourceProvider;
        /// <summary>
        /// Normal value set taken from the spirometry settings at construction and given to every
        /// patient created through AddNewItemRequested.
        /// </summary>
        public NormalValueSetType CurrentValueSet;
        public NormalValueSetType PatientValueSet;
        /// <summary>
        /// IDs of patients whose details prompt was already accepted by this instance, so the same
        /// patient is not asked again.
        /// </summary>
        public IList<uint> EditedPatientIDList;

        private PatientEditViewModel patientViewModel;
        public PatientEditViewModel PatientViewModel
        {
            get { return patientViewModel; }
            // Also notifies PatientViewIsVisible, because that property is derived from this field
            // and has no setter of its own.
            set
            {
                patientViewModel = value;
                NotifyPropertyChanged(() => PatientViewModel);
                NotifyPropertyChanged(() => PatientViewIsVisible);
            }
        }

        /// <summary>
        /// True while an add or edit form is open; it becomes false when the form's CloseView
        /// handler sets PatientViewModel to null.
        /// </summary>
        public bool PatientViewIsVisible
        {
            get { return patientViewModel != null; }
        }

        public ICommand NewPatientCommand { get; protected set; }
        public ICommand EditSelectedPatientCommand { get; protected set; }
        public ICommand DeleteSelectedPatientCommand { get; protected set; }

        public PatientModuleViewModel(IPatientRepository patientRepository, DisplaySettings displaySettings, 
            SpirometrySettings spirometrySettings, ActiveExaminationLoader activeExaminationLoader,
            IResourceProvider resourceProvider)
        {
            this.spirometrySettings = spirometrySettings;
            this.activeExaminationLoader = activeExaminationLoader;
            this.resourceProvider = resourceProvider;
            PatientRepository = patientRepository;
            DisplaySettings = displaySettings;
            Title = resourceProvider.GetString("SelectPatientTitle");

            // The collection gets its own validator and formatter; ShowAddPatient and
            // ShowEditPatient build fresh ones for each form.
            PatientValidator patientValidator = new PatientValidator(new DateTimeFormatter(DisplaySettings.DateFormat, DisplaySettings.DateSeparator),
                 new LoggedPatientValidationNotifier(this.resourceProvider), DisplaySettings.HeightUnits, DisplaySettings.WeightUnits);

            DateTimeFormatter dateTimeFormatter = new DateTimeFormatter(DisplaySettings.DateFormat, DisplaySettings.DateSeparator);
            CurrentValueSet = spirometrySettings.NormalValueSet;
            PatientCollection = new PatientAsyncCollectionViewModel(patientRepository, spirometrySettings.NormalValueSet,
                dateTimeFormatter.GetShortDateFormat(), displaySettings.HeightUnits, displaySettings.WeightUnits, patientValidator, resourceProvider);

            // New patients start with today's date of birth and the settings' value set.
            PatientCollection.AddNewItemRequested += (sender, args) => ShowAddPatient(new Patient(CurrentValueSet) { DateOfBirth = DateTime.Today });
            // Editing always acts on the collection's current selection.
            PatientCollection.EditSelectedItemRequested += (sender, args) => ShowEditPatient(PatientCollection.Selected);
            PatientCollection.ItemDoubleClicked += PatientCollectionOnItemDoubleClicked;
            PatientCollection.ItemRemoved += PatientCollectionOnItemRemoved;
            PatientCollection.SelectedTab = 0;

            // Created before SetCurrentPatient(null) below, because SetCurrentPatient only reads
            // this list when a patient is given.
            EditedPatientIDList = new List<uint>(100);
            EditedPatientIDList.Clear();
            SetCurrentPatient(null);  // Ensures that the Current Patient is cleared at startup
        }

        private void PatientCollectionOnItemRemoved(object sender, PatientEditViewModel patientEditViewModel)
        {
            // Compares IDs rather than references, so the current patient is cleared even if the
            // status bar holds a different object for the same patient.
            if (StatusBarViewModel.Instance.CurrentPatient != null && patientEditViewModel.Model.PatientId == StatusBarViewModel.Instance.CurrentPatient.PatientId)
            {
                SetCurrentPatient(null);
            }
        }

        private void PatientCollectionOnItemDoubleClicked(object sender, EventArgs eventArgs)
        {
            // Cleared before SetCurrentPatient so the ApplicationProperty.TrendViewModel entry
            // never carries over from the previous selection.
            System.Windows.Application.Current.Properties[ApplicationProperty.TrendViewModel] = null;
            // SetCurrentPatient may open the edit form and set WarnCheckPatientDetailsInProgess,
            // which the check below reads.
            SetCurrentPatient(PatientCollection.Selected.Model);
            StatusBarViewModel.Instance.CurrentPatientAsInDatabase = PatientCollection.Selected.Model;

            // When the details prompt opened an edit form, the view stays open so the user can
            // finish editing.
            if (!WarnCheckPatientDetailsInProgess)
            {
                CloseView();
            }
        }

        public event EventHandler AutoLoadExaminationAfterClose;
        public event EventHandler PatientSelectedAfterClose;

        public override void CloseView()
        {
            base.CloseView();
            // Raised only when a patient is selected in the list.
            if (PatientSelectedAfterClose != null && PatientCollection.Selected != null)
            {
                PatientSelectedAfterClose(this, new EventArgs());
            }
            // Raised only when the user accepted the offer to load today's examination in
            // SetCurrentPatient.
            if (AutoLoadExamination != null && AutoLoadExaminationAfterClose != null)
            {
                AutoLoadExaminationAfterClose(this, new EventArgs());
            }
        }

        private void SetCurrentPatient(IPatient patient)
        {
            // Setting null also clears the GliDataSet, GliGlobalDataSet and NormalValueList
            // application properties, so clearing the patient at startup or on removal resets them
            // too.
            StatusBarViewModel.Instance.CurrentPatient = patient;

            System.Windows.Application.Current.Properties[ApplicationProperty.GliDataSet] = null;
            System.Windows.Application.Current.Properties[ApplicationProperty.GliGlobalDataSet] = null;
            System.Windows.Application.Current.Properties[ApplicationProperty.NormalValueList] = null;

            if (patient != null)
            {
                // A patient already in the list skips both the details prompt and the
                // predicted-values warning.
                if (!EditedPatientIDList.Contains(patient.PatientId))
                {
                    // The prompt runs before the patient is added to the list, so a patient whose
                    // prompt was declined is asked again on the next selection.
                    WarnCheckPatientDetailsInProgess = WarnCheckPatientDetails(patient);
                    if (WarnCheckPatientDetailsInProgess == true)
                    {
                        EditedPatientIDList.Add(patient.PatientId);
                        // Opens the edit form for the list's selection, which is the patient being
                        // set when called from the double-click handler.
                        ShowEditPatient(PatientCollection.Selected);
                    }
                    else
                    {
                        WarnCheckPatientDetailsInProgess = false;
                    }

                    // Warns when the patient's own normal value set has no predicted values for
                    // this patient; the warning does not stop the selection.
                    if (!NormalValueSetFactory.Create(patient.NormalValueSet).IsInRange(patient))
                    {
                        MessageBox.Show(resourceProvider.GetString("NoPredictedValuesPatientDetails"),
                                         resourceProvider.GetString("Warning"),
                                         MessageBoxButton.OK,
                                         MessageBoxImage.Asterisk);
                    }
                }
                else
                {
                    // Clears any flag left from an earlier selection, so the double-click handler
                    // closes the view.
                    WarnCheckPatientDetailsInProgess = false; 
                }

                // Runs for every non-null patient, including ones already in EditedPatientIDList.
                AutoLoadExamination = CheckAndPromptExamFromTodayDetected(patient);
            }
        }

        public IExamination AutoLoadExamination { get; set; }

        /// <summary>
        /// Returns the examination only when one exists for the current date and the user answers
        /// Yes; no examination or any other answer gives null.
        /// </summary>
        private IExamination CheckAndPromptExamFromTodayDetected(IPatient patient)
        {
            var latestExam = activeExaminationLoader.LoadActiveExaminationFromDate(patient, DateTime.Now);
            if (latestExam == null)
            {
                return null;
            }

            if (MessageBox.Show(Application.Current.MainWindow,
                              resourceProvider.GetString("RecentTestsDetectedPrompt"),
                              resourceProvider.GetString("RecentTestsDetected"),
                              MessageBoxButton.YesNo,
                              MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return null;
            }
            return latestExam;
        }
      
        public bool WarnCheckPatientDetailsInProgess { get; set; }

        /// <summary>
        /// Returns true when the user agrees to edit the patient's details. The result comes from
        /// up to two Yes/No prompts, and when both are shown the second answer replaces the first.
        /// For example, Yes to the details prompt and then No to the pack-years prompt returns
        /// false.
        /// </summary>
        private bool WarnCheckPatientDetails(IPatient patient)
        {
            bool updatePatient = false;

            // The first prompt is shown unless HasBeenTestedInLastThreeMonthsAndIsUnder18 returns
            // true.
            if (!activeExaminationLoader.HasBeenTestedInLastThreeMonthsAndIsUnder18(patient))
            {
                updatePatient = (MessageBox.Show(resourceProvider.GetString("CheckPatientDetailsPrompt"),
                              resourceProvider.GetString("CheckPatientDetails"),
                              MessageBoxButton.YesNo,
                              MessageBoxImage.Question) == MessageBoxResult.Yes);
            }
            // Only light, heavy and ex-smokers are checked for missing pack years, and only when
            // the settings enable that prompt.
            if(patient.Smoker == Smoker.LightSmoker || patient.Smoker == Smoker.HeavySmoker || patient.Smoker == Smoker.ExSmoker)
            {
                if (patient.PackYears == 0 && spirometrySettings.ShowPackYearsPrompt)
                {
                    updatePatient = (MessageBox.Show(resourceProvider.GetString("CheckPatientPackYearsPrompt"),
                                  resourceProvider.GetString("CheckPatientDetails"),
                                  MessageBoxButton.YesNo,
                                  MessageBoxImage.Question) == MessageBoxResult.Yes);
                }
            }

            return updatePatient;
        }

        public void ShowAddPatient(IPatient patient)
        {
            PatientValidator patientValidator = new PatientValidator(new DateTimeFormatter(DisplaySettings.DateFormat, DisplaySettings.DateSeparator),
                new LoggedPatientValidationNotifier(resourceProvider), DisplaySettings.HeightUnits, DisplaySettings.WeightUnits);

            DateTimeFormatter dateTimeFormatter = new DateTimeFormatter(DisplaySettings.DateFormat, DisplaySettings.DateSeparator);
            // A new patient's form uses the settings' value set, while ShowEditPatient uses the
            // patient's own set.
            PatientViewModel = new PatientEditViewModel(patient, spirometrySettings.NormalValueSet, dateTimeFormatter.GetShortDateFormat(),
                DisplaySettings.HeightUnits, DisplaySettings.WeightUnits, patientValidator, resourceProvider);
            PatientViewModel.ExternalPropertyValidationFunction += ExternalPropertyValidationFunction;
            // The argument b is true when the form closes with a confirmed result.
            PatientViewModel.CloseView += (sender, b) =>
                {
                    if (b)
                    {
                        // This reads PatientViewModel, so the property must still hold the form
                        // here; it is cleared only after the item has been handed to the
                        // collection.
                        PatientCollection.BeginAddNewItem(PatientViewModel);
                    }
                    PatientViewModel = null;
                };
        }

        public void ShowEditPatient(PatientEditViewModel patientVm)
        {
            PatientValidator patientValidator = new PatientValidator(new DateTimeFormatter(DisplaySettings.DateFormat, DisplaySettings.DateSeparator),
                new LoggedPatientValidationNotifier(resourceProvider), DisplaySettings.HeightUnits, DisplaySettings.WeightUnits);

            DateTimeFormatter dateTimeFormatter = new DateTimeFormatter(DisplaySettings.DateFormat, DisplaySettings.DateSeparator);
            // Edits go to a deep clone, so cancelling the form leaves the listed patient
            // unchanged.
            IPatient clonedPatient = patientVm.Model.DeepClone();
            PatientViewModel = new PatientEditViewModel(clonedPatient, clonedPatient.NormalValueSet, dateTimeFormatter.GetShortDateFormat(), DisplaySettings.HeightUnits, DisplaySettings.WeightUnits,
                patientValidator, resourceProvider);
            PatientViewModel.ExternalPropertyValidationFunction += ExternalPropertyValidationFunction;
            PatientViewModel.CloseView += (sender, b) =>
            {
                // It is safe to clear the form first, because the code below uses only the
                // captured patientVm and clonedPatient.
                PatientViewModel = null;
                if (b)
                {
                    // On confirmation the clone replaces the model, and only then does the
                    // collection start the edit.
                    patientVm.Model = clonedPatient;
                    PatientCollection.BeginEditSelectedItem(patientVm);
                }
            };
        }

        /// <summary>
        /// Returns an error message, or an empty string when the value is valid. Only PatientNumber
        /// is checked here; every other property returns an empty string.
        /// </summary>
        private string ExternalPropertyValidationFunction(ValidatingViewModel<IPatient> validatingViewModel, string propertyNamePath)
        {
            if (propertyNamePath == "PatientNumber")
            {
                PatientEditViewModel patientEditViewModel = (PatientEditViewModel)validatingViewModel;
                
                // Empty numbers and the literal "TABLET_" skip the duplicate lookup.
                if (!string.IsNullOrEmpty(patientEditViewModel.PatientNumber) && patientEditViewModel.PatientNumber != "TABLET_")
                {
                    IPatient lookuppatient = PatientRepository.GetByPatientNumber(patientEditViewModel.PatientNumber);
                    if (lookuppatient != null)
                    {
                        bool isValid = false;
                        // A PatientId of 0 marks a new patient, so any existing patient with this
                        // number is a clash. For an existing patient, a match counts only if it
                        // has another ID: editing patient 5 while the number belongs to 5 passes,
                        // but if it belongs to 7 the message is returned.
                        if (patientEditViewModel.Model.PatientId == 0)
                        {
                            isValid = true;
                        }
                        else if (lookuppatient.PatientId != patientEditViewModel.Model.PatientId)
                        {
                            isValid = true;
                        }
                        if (isValid)
                        {
                            return resourceProvider.GetString("PatientNumberExists");
                        }
                    }
                }
            }

            // Empty string means the value passed this check.
            return "";
        }

    }
}
