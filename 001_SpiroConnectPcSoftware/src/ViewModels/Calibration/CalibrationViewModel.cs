/*
 * Runs a three-step calibration of a connected spirometer. Device events drive LiveTestingState:
 * connect and disconnect move between DeviceConnected and DeviceNotConnected, live data is plotted
 * on the graph, and calibration results set BlowComplete. Commands and DoNextStep then advance
 * CalibrationGraphControl.Step from 1 to 3, collecting the expiratory and inspiratory volumes in
 * series. After the third step, FormCalResults is shown with the series and the last results.
 * Device events are subscribed in the constructor and must be removed through Dispose.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;
using LorveTor.Common;
using LorveTor.Common.ExceptionHandling;
using LorveTor.Wpf.Mvvm;
using SpiroConnect;
using SpiroConnect.Common.Settings;
using SpiroConnect.Devices;
using SpiroConnect.LiveController;
using SpiroConnect.Properties;

namespace SpiroConnectPcSoftware.ViewModels.Calibration
{
    public class CalibrationViewModel : ViewModelBase, IDisposable
    {
        #region Private members

        private readonly DisplaySettings displaySettings;
        private readonly Device device;
        private readonly IResourceProvider resourceProvider;
        private LiveTestingState liveTestingState;
        private string resultString;
        private readonly Series series;
        /// <summary>
        /// The most recent calibration results, handed to the result form as OldCalResults.
        /// </summary>
        private Device.CalResults lastResults;
        /// <summary>
        /// Taken from the dbPath constructor argument and passed to FormCalResults.
        /// </summary>
        private readonly string csvPath;

        #endregion

        #region Constructor


        /// <summary>
        /// device may be null, in which case no events are hooked. StartBlow, CancelBlow and
        /// Dispose still call it, so they need a real device.
        /// </summary>
        public CalibrationViewModel(string dbPath, DisplaySettings displaySettings, Device device, IResourceProvider resourceProvider, IExceptionReporter exceptionReporter)
        {
            this.displaySettings = displaySettings;
            this.device = device;
            this.resourceProvider = resourceProvider;

            csvPath = dbPath;

            if (this.device != null)
            {
                this.device.onData += OnDeviceData;
                this.device.onCalResults += OnDeviceCalResults;
                this.device.onConnected += OnDeviceConnected;
            }

            series = new Series();
            CalibrationGraphControl = new CalibrationGraphControl() 
            {
                TitleY = this.resourceProvider.GetString("FlowAxisLabel"),
                TitleX = this.resourceProvider.GetString("VolumeAxisLabel"),
                Step = 1
            };

            StartBlowCommand = new RelayCommand(StartBlow);
            CancelBlowCommand = new RelayCommand(CancelBlow);
            // Accepting moves to the next step while Step is 1 or 2, and finishing is allowed only
            // at Step 3, so three blows are taken before the result form opens.
            AcceptAndNextCommand = new RelayCommand(AcceptAndNext, () => CalibrationGraphControl.Step < 3);
            RejectAndNextCommand = new RelayCommand(RejectAndNext);
            AcceptAndDoneCommand = new RelayCommand(AcceptAndDone, () => CalibrationGraphControl.Step == 3);

            // set this after creating the CalibrationGraphControl
            // since the calling the props CalibrationGraphControl and IsWaitingToStart
            // both can call NotifyPropChanged.
            if(this.device != null && this.device.isConnected())
                LiveTestingState = LiveTestingState.DeviceConnected;
        }

        #endregion

        #region Default Constructor

        /// <summary>
        /// Forwards null for everything except a resource provider built on the application
        /// resources, so PromptText can still resolve its strings.
        /// </summary>
        public CalibrationViewModel()
            : this(null, null, null, new LocalisedResourceProvider(Resources.ResourceManager), null)
        {
        }

        #endregion

        #region Public Properties

        public CalibrationGraphControl CalibrationGraphControl { get; set; }
        public ICommand StartBlowCommand { get; set; }
        public ICommand CancelBlowCommand { get; set; }
        public ICommand AcceptAndNextCommand { get; set; }
        public ICommand RejectAndNextCommand { get; set; }
        public ICommand AcceptAndDoneCommand { get; set; }

        /// <summary>
        /// The setter notifies even when the value is unchanged, and the OnPropertyChanged override
        /// passes that on to every derived property below.
        /// </summary>
        public LiveTestingState LiveTestingState
        {
            get { return liveTestingState; }
            set
            {
                liveTestingState = value;
                NotifyPropertyChanged(() => LiveTestingState);
            }
        }

        public bool IsWaitingToStart
        {
            get { return LiveTestingState == LiveTestingState.DeviceConnected; }
        }

        public bool IsWaitingOrInProgress
        {
            get { return LiveTestingState == LiveTestingState.WaitingForBlow || LiveTestingState == LiveTestingState.BlowInProgress; }
        }

        public bool IsBlowComplete
        {
            get { return LiveTestingState == LiveTestingState.BlowComplete; }
        }

        /// <summary>
        /// False in DeviceConnected, and in BlowComplete when resultString is still null or empty.
        /// </summary>
        public bool IsPromptVisible
        {
            get { return !string.IsNullOrEmpty(PromptText); }
        }

        public string PromptText
        {
            get
            {
                switch (LiveTestingState)
                {
                    case LiveTestingState.DeviceNotConnected:
                        return resourceProvider.GetString("TurnOnSpirometer");
                    case LiveTestingState.DeviceConnected:
                        return string.Empty;
                    case LiveTestingState.WaitingForBlow:
                    case LiveTestingState.BlowInProgress:
                        return resourceProvider.GetString("CalibrationInstructionEmptyThenFill");
                    case LiveTestingState.BlowComplete:
                        return resultString;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Performs one context action. With a blow complete at Step 2 it accepts, moving to Step 3
        /// and starting a new blow; at Step 3 it opens the result form. It does nothing while
        /// waiting for or during a blow.
        /// </summary>
        public void DoNextStep()
        {
            if (LiveTestingState != LiveTestingState.DeviceNotConnected)
            {
                if (IsWaitingToStart)
                {
                    StartBlow();
                }
                else if(IsBlowComplete)
                {
                    if(CalibrationGraphControl.Step < 3)
                        AcceptAndNext();
                    else
                        AcceptAndDone();
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The graph and series are reset and the state is set before the device is told to start,
        /// so data arriving at once lands on a clean graph.
        /// </summary>
        private void StartBlow()
        {
            CalibrationGraphControl.ResetLive();
            series.startTest();
            LiveTestingState = LiveTestingState.WaitingForBlow;
            device.startCalibration();
        }

        /// <summary>
        /// Cancels the device test and asks the view to close, without changing LiveTestingState.
        /// </summary>
        private void CancelBlow()
        {
            device.CancelLiveTest();
            if (CloseRequested != null)
                CloseRequested(this, new EventArgs());
        }

        /// <summary>
        /// The completed blow stays in series; only the step count moves on.
        /// </summary>
        private void AcceptAndNext()
        {
            CalibrationGraphControl.Step++;
            StartBlow();
        }

        /// <summary>
        /// Step is left unchanged, so the same step is blown again. It needs at least one entry in
        /// series.results.
        /// </summary>
        private void RejectAndNext()
        {
            // Remove the last result from the list.
            series.results.RemoveAt(series.results.Count - 1);
            StartBlow();
        }

        public event EventHandler CloseRequested;

        private void AcceptAndDone()
        {
            // Shown modally, so the code below runs only after the form closes.
            FormCalResults calResultForm = new FormCalResults(csvPath, displaySettings, resourceProvider);            
            calResultForm.Series = series;
            calResultForm.OldCalResults = lastResults;
            calResultForm.ShowDialog();

            if (!calResultForm.TryAgain)
            {
                if (CloseRequested != null)
                    CloseRequested(this, new EventArgs());
            }
            else
            {
                // A retry restarts from Step 1 with an empty series. The state returns to
                // DeviceConnected only if the device is still connected; otherwise it stays as it
                // was.
                series.Clear();
                CalibrationGraphControl.ResetLive();
                CalibrationGraphControl.Step = 1;
                if (device.isConnected())
                    LiveTestingState = LiveTestingState.DeviceConnected;
            }
        }

        #endregion

        #region Overridden Methods

        protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            base.OnPropertyChanged(sender, propertyChangedEventArgs);

            // Matched by string, so renaming LiveTestingState needs this literal changed too or
            // the derived properties stop updating.
            if(propertyChangedEventArgs.PropertyName == "LiveTestingState")
            {
                NotifyPropertyChanged(() => PromptText);
                NotifyPropertyChanged(() => IsPromptVisible);
                NotifyPropertyChanged(() => IsBlowComplete);
                NotifyPropertyChanged(() => IsWaitingOrInProgress);
                NotifyPropertyChanged(() => IsWaitingToStart);
            }
        }

        #endregion

        #region Device Interaction

        /// <summary>
        /// On disconnect, a shown result only clears the graph, while a blow waiting or in progress
        /// is also aborted in the series.
        /// </summary>
        private void OnDeviceConnected(bool on, string portName)
        {
            if (on)
            {
                LiveTestingState = LiveTestingState.DeviceConnected;
            }
            else
            {
                if(LiveTestingState == LiveTestingState.BlowComplete)
                    CalibrationGraphControl.ResetLive();

                if(LiveTestingState == LiveTestingState.WaitingForBlow || LiveTestingState == LiveTestingState.BlowInProgress)
                {
                    series.abort();
                    CalibrationGraphControl.ResetLive();
                }

                LiveTestingState = LiveTestingState.DeviceNotConnected;
            }
        }

        void OnDeviceData(LiveData data)
        {
            // Raw device values are divided by 100, so volume 250 and flow -120 plot as 2.5 and
            // -1.2. Volume goes on X and flow on Y, matching the axis titles.
            CalibrationGraphControl.AddLivePoint(data.volume / 100.0f, data.flow / 100.0f, 1, 1);
        }

        void OnDeviceCalResults(Device.CalResults results)
        {
            // Built before the state change so the PromptText notification raised by it shows the
            // new text. For example, 2.987 and 3.1 format as "2.99" and "3.10".
            resultString = string.Format(resourceProvider.GetString("CalibrationResultShort"),
                results.volExp.ToString("0.00"),
                results.volInsp.ToString("0.00"));

            LiveTestingState = LiveTestingState.BlowComplete;
            series.addIndex(0, results.volExp);
            series.addIndex(1, results.volInsp);
            lastResults = results;
        }

        #endregion


        /// <summary>
        /// Removes the three handlers added in the constructor so the device no longer holds this
        /// view model or calls into it.
        /// </summary>
        public void Dispose()
        {
            device.onData -= OnDeviceData;
            device.onCalResults -= OnDeviceCalResults;
            device.onConnected -= OnDeviceConnected;
        }
    }
}
