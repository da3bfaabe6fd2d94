using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Wpf.Mvvm;
using SpiroConnectPcSoftware.ViewModels.Patients;
using SpiroConnect;
using System.Globalization;
using System.Linq.Expressions;
using SpiroConnect.Common;
using SpiroConnect.Devices;
using System.Windows.Media;

namespace SpiroConnectPcSoftware.ViewModels.General
{
    /// <summary>
    /// ViewModel class representing the status bar
    /// </summary>
    public class StatusBarViewModel : ViewModelBase
    {
        private readonly PatientFormatter patientFormatter;
        private readonly IResourceProvider resourceProvider;
        private DeviceConnectionState deviceConnectionState;
        private NormalValueSetType normalValueSet;
        private IPatient currentPatient;
        private IPatient currentPatientAsInDatabase;
        private bool isVisible;
        private SpiroConnectPcSoftware.ViewModels.Patients.PatientViewModel currentPatientViewModel;
        private bool isInSoftwareLinkMode;

        /// <summary>
        /// Singleton access to the instance of this class
        /// </summary>
        public static StatusBarViewModel Instance { get; protected set; }

        private readonly Brush connectedBrush = new SolidColorBrush(Colors.Green);
        private readonly Brush connectedBatLowBrush = new SolidColorBrush(Colors.Red);
        private readonly Brush disconnectedBrush = new SolidColorBrush(Colors.Blue);

        /// <summary>
        /// Constructor for testing
        /// </summary>
        public StatusBarViewModel(PatientFormatter patientFormatter, IResourceProvider resourceProvider)
        {
            // Each new instance replaces the static Instance. The last one constructed is the one
            // other code reaches.
            Instance = this;
            this.patientFormatter = patientFormatter;
            this.resourceProvider = resourceProvider;

            if (IsInDesignMode)
            {
                // Designer sample data only. Outside design mode the connection state starts at
                // the enum default.
                DeviceConnectionState = DeviceConnectionState.Connected;
                NormalValueSet = NormalValueSetType.Eccs;
                CurrentPatient = new Patient(normalValueSet) { FirstName = "John", LastName = "Smith" };
            }

            // Subscribes to the shared device for the life of the process and never unsubscribes,
            // so the device keeps every instance alive.
            Device.Instance.onConnected += OnConnected;

            IsVisible = true;
        }

        /// <summary>
        /// Constructor - default
        /// </summary>
        public StatusBarViewModel() : this(null, new SpiroConnect.LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager)) { }

        public PatientViewModel CurrentPatientViewModel
        {
            get
            {
                return currentPatientViewModel;
            }
            set
            {
                currentPatientViewModel = value;
                NotifyPropertyChanged(() => CurrentPatientViewModel);
            }
        }

        public bool IsVisible
        {
            get
            {
                return isVisible;
            }
            set
            {
                isVisible = value;
                NotifyPropertyChanged(() => IsVisible);
            }
        }

        /// <summary>
        /// Returns whether factor should be shown or not
        /// </summary>
        public bool ShowFactor
        {
            get
            {
                // False while no patient is selected.
                if (currentPatient?.NormalValueSet == NormalValueSetType.Eccs ||
                    currentPatient?.NormalValueSet == NormalValueSetType.EccsZapletal)
                {
                    //will only show for Caucasian/Gambian patients who are over 18
                    if (currentPatient.Age >= 18) return true;
                }

                return false;                
            }
        }

        /// <summary>
        /// Returns whether ethnicity should be shown or not
        /// </summary>
        public bool ShowEthnicity
        {
            get
            {
                // Ethnicity is hidden while no patient is selected and for user-defined sets.
                if (currentPatient == null || currentPatient.NormalValueSet == NormalValueSetType.Undefined) return false;
                return true;                
            }
        }

        public bool IsInSoftwareLinkMode
        {
            get { return isInSoftwareLinkMode; }
            set
            {
                isInSoftwareLinkMode = value;
                NotifyPropertyChanged(() => IsInSoftwareLinkMode);
            }
        }


        /// <summary>
        /// Called when a connect state has changed.  This method sets the flag properties associated to each
        /// check box based on the connected input parameter
        /// </summary>
        /// <param name="on">True if the device is connected, false otherwise</param>
        /// <param name="portName">Name of the port if the connection is on, null otherwise</param>
        private void OnConnected(bool on, string portName)
        {
            // Every state except Connected is shown as disconnected.
            DeviceConnectionState = on ? DeviceConnectionState.Connected : DeviceConnectionState.Disconnected;
        }

        /// <summary>
        /// Gets/sets the connection state of the handheld device.  Also sets the fire state flag (which can only occur when 
        /// the handheld device is connected.
        /// </summary>
        public DeviceConnectionState DeviceConnectionState
        {
            get
            {
                return deviceConnectionState;
            }
            set
            {
                deviceConnectionState = value;
                NotifyPropertyChanged(() => DeviceConnectionState);
                // These two properties are derived from the state and have no events of their own,
                // so they must be raised here.
                NotifyPropertyChanged(() => DeviceDetectedStatus);
                NotifyPropertyChanged(() => DeviceConnectionStateBrush);
            }
        }

        /// <summary>
        /// Gets the colour to use as a background on the status bar for device connection.
        /// </summary>
        public Brush DeviceConnectionStateBrush
        {
            get
            {
                switch (DeviceConnectionState)
                {
                    case DeviceConnectionState.Connected:
 
                        // The 20 is a percentage. For example, 20 shows red and 21 shows green.
                        // Battery changes while connected do not update the brush until the state
                        // is set again.
                        if (Device.Instance.batteryLevel > 20)
                            return connectedBrush;
                        else
                            return connectedBatLowBrush;
                    default:
                        return disconnectedBrush;
                }

            }
        }

        /// <summary>
        /// Gets a description of the connection state
        /// </summary>
        public string DeviceDetectedStatus
        {
            get
            {
                switch (DeviceConnectionState)
                {
                    case DeviceConnectionState.Connected:
                        // For example, this gives "Connected Bat 85%" when the resource strings
                        // read that way. The invariant culture keeps the digits the same whatever
                        // the system culture.
                        return string.Format("{0} {1} {2}%", resourceProvider.GetString("Connected"),
                            resourceProvider.GetString("BatteryShort"),
                            Device.Instance.batteryLevel.ToString(CultureInfo.InvariantCulture));
                    default:
                        return resourceProvider.GetString("Disconnected");
                }
            }
        }

        /// <summary>
        /// Gets/sets the current patient being worked on
        /// </summary>
        public IPatient CurrentPatient
        {
            get
            {
                return currentPatient;
            }
            set
            {
                currentPatient = value;
                NotifyPropertyChanged(() => CurrentPatient);
                NotifyPropertyChanged(() => this.CurrentPatientName);
                NotifyPropertyChanged(() => ShowFactor);
                NotifyPropertyChanged(() => ShowEthnicity);
                // Keeps the static MainWindow.CurrentPatient in step. Code that reads it sees the
                // same patient as the status bar.
                MainWindow.CurrentPatient = CurrentPatient;

                // A fresh PatientViewModel is built on every assignment, even when the same
                // patient is set again.
                if (value != null)                
                    CurrentPatientViewModel = new PatientViewModel(currentPatient, patientFormatter);
                else
                   CurrentPatientViewModel = null;
            }
        }

        /// <summary>
        /// Gets/sets the version of the current patient the user was working on, as originally anchored in the database
        /// </summary>
        public IPatient CurrentPatientAsInDatabase
        {
            get
            {
                return currentPatientAsInDatabase;
            }
            // No change notification is raised, so nothing bound to this property updates.
            set
            {
                currentPatientAsInDatabase = value;
            }
        }

        /// <summary>
        /// Gets/sets the current patient's name as a string
        /// </summary>
        public string CurrentPatientName
        {
            get
            {
                if (currentPatient != null)
                    return resourceProvider.GetString("SelectedPatient") + ": " + currentPatient.FirstName + " " + currentPatient.LastName;
                return resourceProvider.GetString("PatientNotSelected");
            }
        }
        
        // Changing just the normal value set type is not enough to trigger any UI updates in the status bar. The caller should
        // ensure the normal values are updated by generating a new collection of normal values (Axis of patient will also be updated).
        /// <summary>
        /// Gets/sets the current normal value set type
        /// </summary>
        public NormalValueSetType NormalValueSet
        {
            get
            {
                return normalValueSet;
            }
            set
            {
                // ShowFactor and ShowEthnicity are read from the patient, not from this field, so
                // they are not notified here.
                normalValueSet = value;                
                NotifyPropertyChanged(() => NormalValueSet);
                NotifyPropertyChanged(() => CurrentNormalSetName);
            }
        }

        /// <summary>
        /// Gets the current normal value name as a string
        /// </summary>
        public string CurrentNormalSetName
        {
            get
            {
                // A new translator is built on every read. The name is localised through the same
                // resource provider.
                LorveTor.Business.Spirometry.NormalValues.NormalValueSetTranslator translator
                    = new LorveTor.Business.Spirometry.NormalValues.NormalValueSetTranslator(
                        resourceProvider);
                return resourceProvider.GetString("NormalValues") + ": " +  translator.GetName(normalValueSet);
            }
        }
        
    }
}
