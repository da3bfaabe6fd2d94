using System.ComponentModel;
using LorveTor.Business;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common;

namespace SpiroConnectPcSoftware.ViewModels.Patients
{
    /// <summary>
    /// Class to present a patient for general use in the application.
    /// </summary>
    public class PatientViewModel : GenericViewModel<IPatient>
    {
        /// <summary>
        /// This formatter turns the raw model values into display strings. Every read of the
        /// properties below goes through it, so it must be supplied by the constructor.
        /// </summary>
        private readonly PatientFormatter patientFormatter;

        /// <summary>
        /// Initializes a new instance of the <see cref="PatientViewModel"/> class.
        /// </summary>
        /// <param name="model">The underlying model.</param>
        /// <param name="patientFormatter">The formatter used to present the patient's details.</param>
        public PatientViewModel(IPatient model, PatientFormatter patientFormatter)
            : base(model)
        {
            this.patientFormatter = patientFormatter;
        }

        /// <summary>
        /// Gets a string including the height and units for the patient.
        /// </summary>
        public string HeightWithUnits
        {
            // This value is not cached. Each binding read formats the current Model again.
            get { return patientFormatter.GetHeightWithUnits(Model); }
        }

        /// <summary>
        /// Gets a string including the weight and units for the patient.
        /// </summary>
        public string WeightWithUnits
        {
            get { return patientFormatter.GetWeightWithUnits(Model); }
        }

        /// <summary>
        /// Gets a string including the gender for the patient.
        /// </summary>
        public string Gender
        {
            get { return patientFormatter.GetGender(Model); }
        }

        /// <summary>
        /// Gets a string including the ethnic origin for the patient.
        /// </summary>
        public string EthnicOrigin
        {
            get { return patientFormatter.GetEthnicOrigin(Model); }
        }

        /// <summary>
        /// Gets a string including the correction factor for the patient.
        /// </summary>
        public string CorrectionFactor
        {
            get { return patientFormatter.GetCorrectionFactor(Model); }
        }

        /// <summary>
        /// Gets a string including the date of birth and age for the patient.
        /// </summary>
        public string DateOfBirthAndAge
        {
            get { return patientFormatter.GetPatientAge(Model); }
        }

        /// <summary>
        /// Gets a string including the BMI for the patient.
        /// </summary>
        public string Bmi
        {
            get { return patientFormatter.GetBmi(Model); }
        }

        /// <summary>
        /// Gets a string including the BSA for the patient.
        /// </summary>
        public string Bsa
        {
            get { return patientFormatter.GetBsa(Model); }
        }

        /// <summary>
        /// Gets a string including the short smoking status the patient.
        /// </summary>
        public string ShortSmokingStatus
        {
            get { return patientFormatter.GetShortSmokingStatus(Model); }
        }

        /// <summary>
        /// Gets a string including the normal value set for the patient.
        /// </summary>
        public string NormalValueSet
        {
            get { return patientFormatter.GetNormalValueSet(Model); }
        }

        /// <summary>
        /// Gets a string including the pack years for the patient.
        /// </summary>
        public string PackYears
        {
            get { return patientFormatter.GetPackYears(Model); }
        }

        /// <summary>
        /// Every formatted property is computed from Model on each read, so none of them raises its
        /// own change notification. When Model is replaced, this override raises a notification for
        /// each one so bindings read them again. A new formatted property must be added to this
        /// list, or its display stays stale after a model swap.
        /// </summary>
        protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // The base handling runs first, and only then are the dependent properties refreshed.
            base.OnPropertyChanged(sender, propertyChangedEventArgs);
            // Only a change of the Model property itself is handled here. Changes reported under
            // other names do not refresh the formatted strings.
            if (propertyChangedEventArgs.PropertyName == "Model")
            {
                NotifyPropertyChanged(() => HeightWithUnits);
                NotifyPropertyChanged(() => WeightWithUnits);
                NotifyPropertyChanged(() => Gender);
                NotifyPropertyChanged(() => EthnicOrigin);
                NotifyPropertyChanged(() => CorrectionFactor);
                NotifyPropertyChanged(() => DateOfBirthAndAge);
                NotifyPropertyChanged(() => Bmi);
                NotifyPropertyChanged(() => Bsa);
                NotifyPropertyChanged(() => ShortSmokingStatus);
                NotifyPropertyChanged(() => NormalValueSet);
                NotifyPropertyChanged(() => PackYears);
            }
        }
    }
}
