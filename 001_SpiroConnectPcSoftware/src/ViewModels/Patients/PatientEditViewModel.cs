/*
 * Drives a patient add/edit form by wrapping an IPatient model and exposing its fields as bindable
 * properties. Height, weight, factor and pack-years keep the user's raw text in private strings
 * and write to the model only when that text parses. Height and weight are converted between the
 * chosen display units and the model's centimetres and kilograms. Each setter raises change
 * notifications for itself and for dependent properties such as BMI, BSA and AllPropertiesValid,
 * and the string indexer returns per-field error text from an optional PatientValidator. The
 * working normal value set decides which ethnic origins are offered, and choosing an origin resets
 * the factor to that origin's default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;
using LorveTor.Business;
using LorveTor.Business.Demispan;
using LorveTor.Common;
using LorveTor.Common.Units;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.Validation;
using SpiroConnectPcSoftware.Views.Patients;

namespace SpiroConnectPcSoftware.ViewModels.Patients
{
    public class PatientEditViewModel : ValidatingViewModel<IPatient>
    {
        /// <summary>
        /// Unit in which height is shown and typed; the model's Height is always read and written
        /// in centimetres through UnitsConverter.
        /// </summary>
        private readonly HeightUnit heightDisplayUnits;
        /// <summary>
        /// Unit in which weight is shown and typed; the model's Weight is always kept in kilograms.
        /// </summary>
        private readonly WeightUnit weightDisplayUnits;
        /// <summary>
        /// Optional; when null, the indexer reports only base-class errors and the numeric parse
        /// failures it checks itself.
        /// </summary>
        private readonly PatientValidator patientValidator;
        /// <summary>
        /// Optional; when null, every choice list stays empty and the unit labels and normal value
        /// set name return null.
        /// </summary>
        private readonly IResourceProvider resourceProvider;

        /// <summary>
        /// Text exactly as last typed or generated; it can differ from the model when the text did
        /// not parse, and the getters return this text rather than the model value.
        /// </summary>
        private string factor;
        private string packyears;
        private string height;
        private string weight;
        private bool forceFactorDisplay;
        /// <summary>
        /// Normal value set the form is working in; it starts from the constructor argument,
        /// changes when NormalValueSetInUse is set, and controls both the origin list and whether
        /// the factor is shown.
        /// </summary>
        private NormalValueSetType currentValueSet;

        /// <summary>
        /// Optional validator and resource provider default to null, so a caller may build the view
        /// model with no validation and no localised lists.
        /// </summary>
        public PatientEditViewModel(IPatient patient, NormalValueSetType currentValueSet, string dateFormat, HeightUnit heightDisplayUnits, WeightUnit weightDisplayUnits,PatientValidator patientValidator = null, IResourceProvider resourceProvider = null) : base(patient)
        {
            DateFormat = dateFormat;
            this.heightDisplayUnits = heightDisplayUnits;
            this.weightDisplayUnits = weightDisplayUnits;
            this.patientValidator = patientValidator;
            this.resourceProvider = resourceProvider;

            // Every PatientField starts enabled; IsFactorDisplayed indexes this dictionary with
            // PatientField.Factor, so that key must remain present.
            FieldEnabled = new Dictionary<PatientField, bool>();
            foreach (PatientField field in Enum.GetValues(typeof(PatientField)))
            {
                FieldEnabled.Add(field, true);
            }

            // Must be assigned before SetupEthnicOriginCollection runs, because that method
            // filters origins by this value.
            this.currentValueSet = currentValueSet;

            //Setup valid patient gender selection
            GenderCollection = new ObservableCollection<KeyValuePair<Gender, string>>();
            SetupGenderCollection();
            //Setup valid patient ethic origin selection
            EthnicOriginCollection = new ObservableCollection<KeyValuePair<EthnicOrigin, string>>();
            SetupEthnicOriginCollection();
            //Setup valid patient current normal values
            NormalValueSetCollection = new ObservableCollection<KeyValuePair<NormalValueSetType, string>>();
            SetupNormalValueSetCollection();
            //Setup smoking selection
            SmokerCollection = new ObservableCollection<KeyValuePair<Smoker, string>>();
            SetupSmokerCollection();

            // Sample values for the designer are written into the model before the text fields
            // below are seeded, so the designer shows them.
            if (IsInDesignMode)
            {
                // Set up
                _model.PatientNumber = "123456";
                _model.FirstName = "Joe";
                _model.LastName = "Bloggs";
                _model.Gender = LorveTor.Business.Gender.Male;
                _model.DateOfBirth = new DateTime(2000, 1, 1);
                _model.Height = 150f;
                _model.Weight = 80f;
                _model.EthnicOrigin = EthnicOriginEnumValues.FirstOrDefault(currentValueSet);
                _model.Factor = 1f;
                _model.PackYears = 0;
            }

            // Text fields are seeded from the model after any design-time data, so they start in
            // step with it.
            height = GetHeightText();

            // "f0" rounds to a whole number in the display unit, e.g. 80 kg shown in kilograms
            // gives "80".
            weight = UnitsConverter.ConvertWeightFromKg(Model.Weight, this.weightDisplayUnits).ToString("f0", CultureInfo.CurrentCulture);
            factor = Model.Factor.ToString(CultureInfo.CurrentCulture);
            packyears = Model.PackYears.ToString();

            // The command can always run; PresentDemiSpan decides whether its result is used.
            EditDemiSpanCommand = new RelayCommand(PresentDemiSpan, () => true);
        }


        /// <summary>
        /// Converts the model's centimetres into the display unit and rounds to a whole number,
        /// e.g. 150 cm in HeightUnit.Cm gives "150".
        /// </summary>
        private string GetHeightText()
        {
            return UnitsConverter.ConvertHeightFromCm(Model.Height, heightDisplayUnits).ToString("f0", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Initializes a new instance of the PatientEditViewModel class.
        /// </summary>
        public PatientEditViewModel()
            : this(new Patient(NormalValueSetType.Eccs), NormalValueSetType.Eccs, "dd/MM/yyyy", HeightUnit.Cm, WeightUnit.Kg)
        {
            // Runs after the chained constructor, which has no validator or resource provider, so
            // the choice lists are empty and validation reduces to the parse checks.
            _model.DateOfBirth = new DateTime(2000, 1, 1);
            // Factor text is set from the default factor for the new patient's current origin.
            AutoSetFactor();
            IsNewPatient = true;
        }

        /// <summary>
        /// When the model object itself is replaced, the cached text fields are rebuilt first,
        /// because the Height, Weight, Factor and PackYears getters return cached text rather than
        /// reading the model.
        /// </summary>
        protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            //Update associated view with new model - used for editing Existing Patients
            if (e.PropertyName == "Model")
            {
                height = UnitsConverter.ConvertHeightFromCm(Model.Height, heightDisplayUnits).ToString("f0", CultureInfo.InvariantCulture);
                weight = UnitsConverter.ConvertWeightFromKg(Model.Weight, weightDisplayUnits).ToString("f0", CultureInfo.InvariantCulture);
                factor = Model.Factor.ToString(CultureInfo.CurrentCulture);
                packyears = Model.PackYears.ToString();

                NotifyPropertyChanged(() => PatientNumber);
                NotifyPropertyChanged(() => FirstName);
                NotifyPropertyChanged(() => LastName);
                NotifyPropertyChanged(() => Gender);
                NotifyPropertyChanged(() => EthnicOrigin);
                NotifyPropertyChanged(() => Smoker);
                NotifyPropertyChanged(() => PackYears);
                NotifyPropertyChanged(() => Height);
                NotifyPropertyChanged(() => Weight);
                NotifyPropertyChanged(() => DateOfBirth);
                NotifyPropertyChanged(() => FormattedDateTime);
                NotifyPropertyChanged(() => BMI);
                NotifyPropertyChanged(() => BSA);
                NotifyPropertyChanged(() => Factor);
                NotifyPropertyChanged(() => NormalValueSetInUse);
                NotifyPropertyChanged(() => NormalValueSetName);
            }
            // The base handler still runs for every property, including "Model".
            base.OnPropertyChanged(sender, e);
        }

        /// <summary>
        /// Localised name of the height unit, built on each read; null when no resource provider
        /// was given.
        /// </summary>
        public string HeightDisplayUnits
        {
            get
            {
                return resourceProvider == null ? null : new HeightUnitTranslator(resourceProvider).GetName(heightDisplayUnits);
            }
        }

        /// <summary>
        /// Localised name of the weight unit, built on each read; null when no resource provider
        /// was given.
        /// </summary>
        public string WeightDisplayUnits
        {
            get
            {
                return resourceProvider == null ? null : new WeightUnitTranslator(resourceProvider).GetName(weightDisplayUnits);
            }
        }

        public bool IsNewPatient { get; set; }

        public string DateFormat { get; set; }

        #region Local Collections
        public ICollection<KeyValuePair<Gender, string>> GenderCollection { get; set; }

        public ICollection<KeyValuePair<EthnicOrigin, string>> EthnicOriginCollection { get; set; }

        public ICollection<KeyValuePair<NormalValueSetType, string>> NormalValueSetCollection { get; set; }

        public ICollection<KeyValuePair<Smoker, string>> SmokerCollection { get; set; }
        #endregion

        /// <summary>
        /// Setting this also raises IsFactorDisplayed, which depends on it.
        /// </summary>
        public bool ForceFactorDisplay
        {
            get { return forceFactorDisplay; }
            set { forceFactorDisplay = value; NotifyPropertyChanged(() => ForceFactorDisplay); NotifyPropertyChanged(() => IsFactorDisplayed); }
        }

        /// <summary>
        /// Forced display wins; otherwise the factor shows only for ECCS or ECCS-Zapletal patients
        /// aged 18 or over, and then only if the Factor field is enabled; e.g. a 12-year-old under
        /// ECCS gives false.
        /// </summary>
        public bool IsFactorDisplayed
        {
            get
            {
                if (ForceFactorDisplay)
                {
                    return true;
                }

                if (currentValueSet == NormalValueSetType.Eccs || currentValueSet == NormalValueSetType.EccsZapletal)
                {
                    if (_model.Age >= 18)
                    {
                        return FieldEnabled[PatientField.Factor];
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Pack-years are hidden for the Unspecified, NotProvided and NonSmoker states and shown for
        /// smokers and ex-smokers.
        /// </summary>
        public bool IsPackYearsDisplayed
        {
            get
            {
                if (_model.Smoker == LorveTor.Business.Smoker.Unspecified || _model.Smoker == LorveTor.Business.Smoker.NotProvided || _model.Smoker == LorveTor.Business.Smoker.NonSmoker)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// True only for Female or Male; any other Gender value gives false.
        /// </summary>
        public bool IsGenderSet
        {
            get
            {
                if (_model.Gender == LorveTor.Business.Gender.Female || _model.Gender == LorveTor.Business.Gender.Male)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True only when the model's stored normal value set equals the one the form is working
        /// in.
        /// </summary>
        public bool IsPatNormalValid
        {
            get
            {
                if (currentValueSet == _model.NormalValueSet)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Each name setter also raises AllPropertiesValid so bound validity state is re-read after
        /// the change.
        /// </summary>
        public string PatientNumber
        {
            get
            {
                return _model.PatientNumber;
            }
            set
            {
                _model.PatientNumber = value;
                NotifyPropertyChanged(() => PatientNumber);
                NotifyPropertyChanged(() => AllPropertiesValid);
            }
        }

        /// <summary>
        /// Maximum patient number length, taken from PatientConstants for binding.
        /// </summary>
        public int PatientNumberMaxLength
        {
            get { return PatientConstants.PatientNumberMaxLength; }
        }

        public string LastName
        {
            get
            {
                return _model.LastName;
            }
            set
            {
                _model.LastName = value;
                NotifyPropertyChanged(() => LastName);
                NotifyPropertyChanged(() => AllPropertiesValid);
            }
        }

        public string FirstName
        {
            get
            {
                return _model.FirstName;
            }
            set
            {
                _model.FirstName = value;
                NotifyPropertyChanged(() => FirstName);
                NotifyPropertyChanged(() => AllPropertiesValid);
            }
        }

        /// <summary>
        /// Rounded to one decimal place in the current culture; recalculated by the model, so it
        /// follows height and weight changes once they are notified.
        /// </summary>
        public string BMI
        {
            get { return _model.BMI.ToString("f1"); }
        }

        public string BSA
        {
            get { return _model.BSA.ToString("f1"); }
        }

        /// <summary>
        /// If the model's gender is not in GenderCollection (for example an empty list with no
        /// resource provider), FirstOrDefault returns the default pair with a null label.
        /// </summary>
        public KeyValuePair<Gender, string> Gender
        {
            get
            {
                return GenderCollection.FirstOrDefault(o => o.Key == _model.Gender);
            }
            set
            {
                _model.Gender = value.Key;
                NotifyPropertyChanged(() => Gender);
                NotifyPropertyChanged(() => IsGenderSet);
                NotifyPropertyChanged(() => AllPropertiesValid);
            }
        }

        /// <summary>
        /// Changing smoker status also raises IsPackYearsDisplayed so the pack-years field shows or
        /// hides at once.
        /// </summary>
        public KeyValuePair<Smoker, string> Smoker
        {
            get
            {
                return SmokerCollection.FirstOrDefault(o => o.Key == _model.Smoker);
            }
            set
            {
                _model.Smoker = value.Key;
                NotifyPropertyChanged(() => Smoker);
                NotifyPropertyChanged(() => AllPropertiesValid);
                NotifyPropertyChanged(() => IsPackYearsDisplayed);
            }
        }

        /// <summary>
        /// The typed text is always kept, but the model and the notification change only when the
        /// text parses as an int; the value is then cast to ushort, so in an unchecked context "-1"
        /// is stored as 65535.
        /// </summary>
        public string PackYears
        {
            get
            {
                return packyears;
            }
            set
            {
                packyears = value;
                int pv;
                if (int.TryParse(value, out pv))
                {
                    _model.PackYears = (ushort)pv;
                    NotifyPropertyChanged(() => PackYears);
                }
            }
        }

        public NormalValueSetType NormalValueSet
        {
            get { return _model.NormalValueSet;}

        }

        /// <summary>
        /// Resource key is "NormalValueSetShort" followed by the enum member name; null without a
        /// resource provider.
        /// </summary>
        public string NormalValueSetName
        {
            get { return resourceProvider?.GetString("NormalValueSetShort" + NormalValueSet); }
        }

        /// <summary>
        /// Derives the displayed set from the model's origin: when the origin lookup yields
        /// Unknown, the set comes from the default origin of the working set. An origin not in the
        /// list makes FirstOrDefault return the default pair, whose key is the enum's zero value.
        /// </summary>
        public KeyValuePair<NormalValueSetType, string> NormalValueSetInUse
        {
            get
            {
                if (EthnicOriginCollection.FirstOrDefault(o => o.Key == _model.EthnicOrigin).Key == LorveTor.Business.EthnicOrigin.Unknown)
                {
                    return NormalValueSetCollection.FirstOrDefault(o => o.Key == Patient.GetNormalValueSetForOrigin(Patient.GetDefaultOriginforNormalSet(currentValueSet)));
                }
                else
                {
                    return NormalValueSetCollection.FirstOrDefault(o => o.Key == Patient.GetNormalValueSetForOrigin(_model.EthnicOrigin));
                }
            }
            // The order matters: the model's origin is set to the chosen set's default so the
            // working set can be derived from it, the origin list is rebuilt for that set, and
            // only then is the origin cleared to Unknown.
            set
            {
                _model.EthnicOrigin = Patient.GetDefaultOriginforNormalSet(value.Key);
                currentValueSet = Patient.GetNormalValueSetForOrigin(_model.EthnicOrigin);
                SetupEthnicOriginCollection();
                NotifyPropertyChanged(() => IsFactorDisplayed);
                // Cleared after the list is rebuilt, so the user has to pick an origin for the new
                // set; AutoSetFactor then uses Unknown's default factor.
                _model.EthnicOrigin = LorveTor.Business.EthnicOrigin.Unknown;
                NotifyPropertyChanged(() => EthnicOrigin);
                NotifyPropertyChanged(() => AllPropertiesValid);
                AutoSetFactor();
            }
        }

        /// <summary>
        /// The setter does nothing when the origin is unchanged, so reselecting the same entry does
        /// not overwrite a factor the user typed.
        /// </summary>
        public KeyValuePair<EthnicOrigin, string> EthnicOrigin
        {
            get
            {
                return EthnicOriginCollection.FirstOrDefault(o => o.Key == _model.EthnicOrigin);
            }
            set
            {
                if (value.Key != _model.EthnicOrigin)
                {
                    _model.EthnicOrigin = value.Key;
                    NotifyPropertyChanged(() => EthnicOrigin);
                    NotifyPropertyChanged(() => AllPropertiesValid);
                    AutoSetFactor();
                }
            }
        }

        /// <summary>
        /// Goes through the Factor setter, so the text is formatted with two decimals in the
        /// current culture, e.g. 1 becomes "1.00", then parsed back into the model and notified.
        /// </summary>
        private void AutoSetFactor()
        {
            Factor = Patient.GetDefaultFactorForOrigin(_model.EthnicOrigin).ToString("F2");
        }

        public DateTime DateOfBirth
        {
            get
            {
                return _model.DateOfBirth;
            }
            set
            {
                _model.DateOfBirth = value;
                NotifyPropertyChanged(() => DateOfBirth);
                NotifyPropertyChanged(() => AllPropertiesValid);
            }
        }

        /// <summary>
        /// Formats with DateFormat; with "dd/MM/yyyy", 1 January 2000 gives "01/01/2000" in
        /// cultures whose date separator is "/".
        /// </summary>
        public string FormattedDateTime
        {
            get { return DateOfBirth.ToString(DateFormat); }
        }

        public ICommand EditDemiSpanCommand { get; set; }

        /// <summary>
        /// A cached "0" is shown as empty, so a patient with no height yet shows a blank field.
        /// </summary>
        public string Height
        {
            get
            {
                if (height == "0")
                {
                    return "";
                }
                return height;
            }
            set
            { 
                // The text is stored first; the model changes only when it parses, and otherwise
                // keeps its previous height while BMI and BSA are still re-notified from that
                // height.
                height = value;
                float f;
                if(float.TryParse(value, out f))
                {
                    _model.Height = UnitsConverter.ConvertHeightToCm(f, heightDisplayUnits);
                    NotifyPropertyChanged(() => AllPropertiesValid);
                }
                NotifyPropertyChanged(() => Height);
                NotifyPropertyChanged(() => BMI);
                NotifyPropertyChanged(() => BSA);
                NotifyPropertyChanged(() => AllPropertiesValid);
            }
        }

        /// <summary>
        /// A cached "0" is shown as empty, matching Height.
        /// </summary>
        public string Weight
        {
            get 
            {
                if (weight == "0")
                {
                    return "";
                }
                return weight;
            }
            set
            { 
                // As with Height, unparseable text is kept for display while the model keeps its
                // previous weight.
                weight = value;
                float f;
                if (float.TryParse(value, out f))
                    _model.Weight = UnitsConverter.ConvertWeightToKg(f, weightDisplayUnits);
                NotifyPropertyChanged(() => Weight);
                NotifyPropertyChanged(() => BMI);
                NotifyPropertyChanged(() => BSA);
                NotifyPropertyChanged(() => AllPropertiesValid);
            }
        }

        /// <summary>
        /// Text that does not parse is kept but not written to the model and not notified.
        /// </summary>
        public string Factor
        {
            get { return factor; }
            set
            {
                factor = value;
                float f;
                if (float.TryParse(value, out f))
                {
                    _model.Factor = f;
                    NotifyPropertyChanged(() => Factor);
                    NotifyPropertyChanged(() => AllPropertiesValid);
                }
            }
        }

        /// <summary>
        /// Validation Testing
        /// </summary>
        public override string this[string propertyName]
        {
            get
            {
                // Errors from the base class take precedence over every check below.
                string operationStatus = base[propertyName];

                if (!string.IsNullOrEmpty(operationStatus))
                {
                    return operationStatus;
                }

                // The patient number is checked only when it is non-empty and not the literal
                // "TABLET_".
                if (propertyName == GetPropertyName(() => PatientNumber) && !string.IsNullOrEmpty(PatientNumber) && PatientNumber!="TABLET_")
                {
                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidatePatientNumber(PatientNumber))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                // First name goes to the validator even when empty, leaving the validator to
                // decide whether that is allowed.
                if (propertyName == GetPropertyName(() => FirstName))
                {
                    //Force checking of patient first name, can be empty on its own
                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidateFirstName(FirstName))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                if (propertyName == GetPropertyName(() => LastName))
                {
                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidateLastName(LastName))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                if (propertyName == GetPropertyName(() => Gender))
                {
                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidateGender(Gender.Key))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                // Height text must parse as an int, so decimal text is reported as non-numeric;
                // empty text is validated as 0 after conversion to centimetres.
                if (propertyName == GetPropertyName(() => Height))
                {
                    int h = 0;
                    if (Height.Length > 0)
                    {
                        // Without a resource provider the resource key itself is returned as the
                        // message.
                        if (!int.TryParse(Height, out h))
                            return resourceProvider?.GetString("HeightNumericMessage") ?? "HeightNumericMessage";
                    }

                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidateHeight(UnitsConverter.ConvertHeightToCm(h, heightDisplayUnits)))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                // Same rules as height: int-only text, empty treated as 0, converted to kilograms
                // before validation.
                if (propertyName == GetPropertyName(() => Weight))
                {
                    int w = 0;
                    if (Weight.Length > 0)
                    {
                        if (!int.TryParse(Weight, out w))
                            return resourceProvider?.GetString("WeightNumericMessage") ?? "WeightNumericMessage";
                    }

                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidateWeight(UnitsConverter.ConvertWeightToKg(w, weightDisplayUnits)))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                if (propertyName == GetPropertyName(() => Smoker))
                {
                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidateSmoker(Smoker.Key))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                // Empty pack-years text is validated as 0; other text must parse as an int before
                // being cast to ushort for the validator.
                if (propertyName == GetPropertyName(() => PackYears))
                {
                    int p = 0;
                    if (PackYears.Length > 0)
                    {
                        if (!int.TryParse(PackYears, out p))
                        {
                            return resourceProvider?.GetString("PackYearsNumericMessage") ?? "PackYearsNumericMessage";
                        }
                    }

                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidatePackYears((ushort)p))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                if (propertyName == GetPropertyName(() => EthnicOrigin))
                {
                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidateEthnicOrigin(EthnicOrigin.Key))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                // Unlike height and weight, empty factor text fails here because it is parsed
                // directly as a float.
                if (propertyName == GetPropertyName(() => Factor))
                {
                    float f;
                    if (!float.TryParse(Factor, out f))
                    {
                        return resourceProvider?.GetString("FactorNumericMessage") ?? "FactorNumericMessage";
                    }

                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidateFactor(f))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                // Birth date has no parse step because DateOfBirth is already a DateTime.
                if (propertyName == GetPropertyName(() => DateOfBirth))
                {
                    var date = DateOfBirth;
                    if (patientValidator != null)
                    {
                        if (!patientValidator.ValidateDateOfBirth(date))
                        {
                            return patientValidator.Notifier.FailureReasonMessage;
                        }
                    }
                }

                // An empty string signals no error for this property.
                return string.Empty;
            }
        }

        /// <summary>
        /// Rebuilt from scratch each call, with entries chosen by the working set. The range tests
        /// depend on the numeric order of EthnicOrigin members: ECCS gets Unknown through Other,
        /// GLI and Zapletal their own ranges, GLI Global and Austrian one entry each, and any other
        /// set none.
        /// </summary>
        private void SetupEthnicOriginCollection()
        {
            EthnicOriginCollection.Clear();
            if (resourceProvider != null)
            {
                foreach (EthnicOrigin originType in Enum.GetValues(typeof(EthnicOrigin)))
                {
                    if (originType >= LorveTor.Business.EthnicOrigin.Unknown && originType <= LorveTor.Business.EthnicOrigin.Other && currentValueSet == NormalValueSetType.Eccs)
                    {
                        EthnicOriginCollection.Add(new KeyValuePair<EthnicOrigin, string>(originType,resourceProvider.GetString("Origin" + originType)));
                    }
                    else if (originType >= LorveTor.Business.EthnicOrigin.GLI_Caucasian && originType <= LorveTor.Business.EthnicOrigin.GLI_Other_Mixed && currentValueSet == NormalValueSetType.Gli)
                    {
                        EthnicOriginCollection.Add(new KeyValuePair<EthnicOrigin, string>(originType,resourceProvider.GetString("Origin" + originType)));
                    }
                    else if (originType == LorveTor.Business.EthnicOrigin.GLIGlobal_Unknown && currentValueSet == NormalValueSetType.GliGlobal)
                    {
                        var baltic = new KeyValuePair<EthnicOrigin, string>(originType,resourceProvider.GetString("Origin" + originType));
                        EthnicOriginCollection.Add(baltic);
                    }
                    else if(originType == LorveTor.Business.EthnicOrigin.Austrian_Caucasian && (currentValueSet == NormalValueSetType.Austrian))
                    {
                        EthnicOriginCollection.Add(new KeyValuePair<EthnicOrigin, string>(originType, resourceProvider.GetString("Origin" + originType)));
                    }
                    else if (originType >= LorveTor.Business.EthnicOrigin.Zapletal_Caucasian && originType <= LorveTor.Business.EthnicOrigin.Zapletal_Other && currentValueSet == NormalValueSetType.EccsZapletal)
                    {
                        EthnicOriginCollection.Add(new KeyValuePair<EthnicOrigin, string>(originType, resourceProvider.GetString("Origin" + originType)));
                    }
                }
            }
        }

        /// <summary>
        /// Always lists the same five sets in a fixed order, regardless of the working set; empty
        /// without a resource provider.
        /// </summary>
        private void SetupNormalValueSetCollection()
        {
            NormalValueSetCollection.Clear();
            if (resourceProvider != null)
            {
                NormalValueSetCollection.Add(new KeyValuePair<NormalValueSetType, string>(NormalValueSetType.Eccs, resourceProvider.GetString("NormalValueSetEccs")));
                NormalValueSetCollection.Add(new KeyValuePair<NormalValueSetType, string>(NormalValueSetType.EccsZapletal, resourceProvider.GetString("NormalValueSetEccsZapletal")));
                NormalValueSetCollection.Add(new KeyValuePair<NormalValueSetType, string>(NormalValueSetType.Gli, resourceProvider.GetString("NormalValueSetGLI")));
                NormalValueSetCollection.Add(new KeyValuePair<NormalValueSetType, string>(NormalValueSetType.GliGlobal, resourceProvider.GetString("NormalValueSetGLIGlobal")));
                NormalValueSetCollection.Add(new KeyValuePair<NormalValueSetType, string>(NormalValueSetType.Austrian, resourceProvider.GetString("NormalValueSetAustrian")));
            }
        }

        /// <summary>
        /// Adds every Gender member with a label from the key "Gender" plus the member name.
        /// </summary>
        private void SetupGenderCollection()
        {
            GenderCollection.Clear();
            if (resourceProvider != null)
            {
                foreach (Gender genderType in Enum.GetValues(typeof(Gender)))
                {
                    GenderCollection.Add(new KeyValuePair<Gender, string>(genderType, resourceProvider.GetString("Gender" + genderType)));
                }
            }
        }

        /// <summary>
        /// Adds every Smoker member with a label from the key "Smoker" plus the member name.
        /// </summary>
        private void SetupSmokerCollection()
        {
            SmokerCollection.Clear();
            if (resourceProvider != null)
            {
                foreach (Smoker smoker in Enum.GetValues(typeof(Smoker)))
                {
                    SmokerCollection.Add(new KeyValuePair<Smoker, string>(smoker, resourceProvider.GetString("Smoker" + smoker)));
                }
            }
        }

        /// <summary>
        /// Per-field enabled flags; all start true, and IsFactorDisplayed reads the Factor entry.
        /// </summary>
        public IDictionary<PatientField, bool> FieldEnabled { get; set; }

        /// <summary>
        /// Joins the non-empty parts, e.g. "Joe Bloggs (123456)", or "Bloggs (123456)" when there
        /// is no first name; the space is added only when both names are present.
        /// </summary>
        public string SummaryText
        {
            get
            {
                string summaryText = "";

                if (!string.IsNullOrEmpty(Model.FirstName))
                {
                    summaryText += Model.FirstName;
                }

                if (!string.IsNullOrEmpty(Model.FirstName) && !string.IsNullOrEmpty(Model.LastName))
                {
                    summaryText += " ";
                }

                if(!string.IsNullOrEmpty(Model.LastName))
                {
                    summaryText += Model.LastName;
                }

                if (!string.IsNullOrEmpty(Model.PatientNumber))
                {
                    summaryText += " (" + Model.PatientNumber + ")";
                }

                return summaryText;
            
            }

        }

        /// <summary>
        /// Opens the demi-span dialog modally with the patient's gender and age, and copies the
        /// resulting height back only on confirmation.
        /// </summary>
        private void PresentDemiSpan()
        {
            var vm = new DemispanEditViewModel(
                new DemispanModel
                {
                    Gender = Model.Gender,
                    Age = Model.Age,
                    Value = 0,
            
                });
            var window = new DemispanEditWindow(vm);
            // ShowDialog returns a nullable bool, so only an explicit true applies the result.
            var ok = window.ShowDialog();
            if (ok == true)
            {
                // Demi-span values of 15 or less are ignored and the height stays unchanged.
                if(vm.Value > 15) //Stop ridiculous choices being made which ruin normal values.
                {
                    Model.Height = vm.Height;
                    // The cached height text is refreshed from the model, since the Height getter
                    // returns cached text.
                    height = GetHeightText();
                    NotifyPropertyChanged(() => Height);
                    NotifyPropertyChanged(() => BMI);
                    NotifyPropertyChanged(() => BSA);
                    NotifyPropertyChanged(() => AllPropertiesValid);
                }
            }
        }
    }
}
