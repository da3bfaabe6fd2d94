/*
 * Base for live-test view models. The constructor subscribes to the device's data, results and
 * pulse events and wires the three commands, and subclasses override the virtual hooks to handle
 * samples and results. A single LiveTestingState drives the UI, and every change to it re-raises
 * notifications for the prompt and the derived flags. Finishing a blow raises BlowComplete through
 * RaiseBlowComplete, which consults the BlowType application property for non-relaxed tests;
 * cancelling raises BlowCanceled after a short delay. Dispose detaches the handlers and cancels a
 * live test still running.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using LorveTor.Wpf;
using LorveTor.Wpf.Mvvm;
using SpiroConnect;
using SpiroConnect.Devices;
using SpiroConnect.LiveController;

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    public abstract class LiveTestingViewModelBase : ViewModelBase
    {
        /// <summary>
        /// Values of the blow-type flag kept in the application properties under
        /// ApplicationProperty.BlowType: 0 for a normal blow, 1 while blows are taken for
        /// calibration (their results are not completed as tests).
        /// </summary>
        public enum BlowType
        {
            Normal = 0,
            Calibration = 1
        }

        protected readonly IPatient patient;
        protected readonly Device device;
        protected readonly IResourceProvider ResourceProvider;

        /// <summary>
        /// The device must be non-null, since handlers are attached to its events here; the
        /// subscriptions stay until Dispose removes them.
        /// </summary>
        protected LiveTestingViewModelBase(IPatient patient, Device device, IResourceProvider resourceProvider)
        {
            this.patient = patient;
            this.device = device;
            ResourceProvider = resourceProvider;
            IsIncentiveComplete = false;
            this.device.onData += OnDeviceData;
            this.device.onResults += OnDeviceResults;
            this.device.onPulses += OnDevicePulses;

            StartBlowCommand = new RelayCommand(StartBlow);
            CancelBlowCommand = new RelayCommand(CancelBlow);
            ViewResultsCommand = new RelayCommand(ViewBlow);
        }

        private LiveTestingState liveTestingState;

        private ITest currentTest;

        public event EventHandler BlowComplete;
        public event EventHandler BlowCanceled;

        /// <summary>
        /// Test record being filled by the current blow; subclasses set it in StartBlow and read it
        /// as data and results arrive.
        /// </summary>
        public ITest CurrentTest
        {
            get { return currentTest; }
            set
            {
                currentTest = value;
                NotifyPropertyChanged(() => CurrentTest);
            }
        }

        #region Examination Context

        public uint ExamId { get; set; }

        public ushort Stage { get; set; }
        #endregion

        #region Bindables

        public ICommand StartBlowCommand { get; set; }
        public ICommand CancelBlowCommand { get; set; }
        public ICommand ViewResultsCommand { get; set; }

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
            // True only in DeviceConnected, not in WaitingForBlow, despite the name.
            get { return LiveTestingState == LiveTestingState.DeviceConnected; }
        }

        /// <summary>
        /// True while a blow is expected or running; Dispose uses it to decide whether the device
        /// test must be cancelled.
        /// </summary>
        public bool IsWaitingOrInProgress
        {
            get
            {
                return LiveTestingState == LiveTestingState.WaitingForBlow ||
                       LiveTestingState == LiveTestingState.BlowInProgress;
            }
        }

        private bool isIncentiveComplete;

        public bool IsIncentiveComplete
        {
            get { return isIncentiveComplete; }
            set
            {
                isIncentiveComplete = value;
                NotifyPropertyChanged("IsIncentiveComplete");
            }
        }

        public bool IsBlowComplete
        {
            get { return LiveTestingState == LiveTestingState.BlowComplete; }
        }

        public bool IsPromptVisible
        {
            get { return !String.IsNullOrEmpty(PromptText); }
        }

        /// <summary>
        /// Reading the prompt in the not-connected, connected or waiting states resets
        /// IsIncentiveComplete to false, so this getter has a side effect; the in-progress and
        /// complete states leave it untouched. The complete state shows ResultString, and any other
        /// state value throws.
        /// </summary>
        public string PromptText
        {
            get
            {
                switch (LiveTestingState)
                {
                    case LiveTestingState.DeviceNotConnected:
                        IsIncentiveComplete = false;
                        return ResourceProvider.GetString("TurnOnSpirometer");
                    case LiveTestingState.DeviceConnected:
                        IsIncentiveComplete = false;
                        return "";
                    case LiveTestingState.WaitingForBlow:
                        IsIncentiveComplete = false;
                        return ResourceProvider.GetString("LiveModeBlowNow");
                    case LiveTestingState.BlowInProgress:
                        return ResourceProvider.GetString("LiveModeBlowNow");
                    case LiveTestingState.BlowComplete:
                        return ResultString;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        #endregion


        /// <summary>
        /// Filled by subclasses and shown as the prompt once the state is BlowComplete.
        /// </summary>
        protected string ResultString;

        private string feedbackText;

        public string FeedbackText
        {
            get { return feedbackText; }
            set
            {
                feedbackText = value;
                NotifyPropertyChanged("FeedbackText");
            }
        }

        public virtual void Clear()
        {
        }

        /// <summary>
        /// Subclasses call this first to enter WaitingForBlow, then start the device themselves.
        /// </summary>
        public virtual void StartBlow()
        {
            LiveTestingState = LiveTestingState.WaitingForBlow;
        }

        /// <summary>
        /// Moves back to DeviceConnected and stops the device, then defers BlowCanceled by 500 ms
        /// through a DispatcherTimer. Listeners therefore hear of it on the dispatcher thread after
        /// the state change has been published. Each call creates a new timer.
        /// </summary>
        public virtual void CancelBlow()
        {
            LiveTestingState = LiveTestingState.DeviceConnected;
            device.CancelLiveTest();

            cancelTimer =new DispatcherTimer();
            cancelTimer.Tick += this._cancelTimer_Tick;
            cancelTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            cancelTimer.Start();
        }

        private DispatcherTimer cancelTimer;

        /// <summary>
        /// Stops the timer that fired, so each cancel raises the event once.
        /// </summary>
        private void _cancelTimer_Tick(object sender, EventArgs e)
        {
            ((DispatcherTimer)sender).Stop();
            RaiseBlowCanceled();
        }

        /// <summary>
        /// Sets the BlowType flag to 2 before raising completion; RaiseBlowComplete raises the
        /// event for that value and then turns it to 1.
        /// </summary>
        public virtual void ViewBlow()
        {
            Application.Current.Properties[ApplicationProperty.BlowType] = 2;
            LiveTestingState = LiveTestingState.BlowComplete;
            RaiseBlowComplete();
        }

        protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            base.OnPropertyChanged(sender, propertyChangedEventArgs);

            // The prompt and the state-based flags are computed, so they are re-announced whenever
            // the state changes.
            if (propertyChangedEventArgs.PropertyName == "LiveTestingState")
            {
                NotifyPropertyChanged(() => PromptText);
                NotifyPropertyChanged(() => IsPromptVisible);
                NotifyPropertyChanged(() => IsBlowComplete);
                NotifyPropertyChanged(() => IsWaitingOrInProgress);
                NotifyPropertyChanged(() => IsWaitingToStart);
            }
        }

        protected virtual void OnDeviceConnected(bool on, string portName)
        {
        }

        protected virtual void OnDeviceData(LiveData data)
        {
        }

        /// <summary>
        /// Subclasses call this after storing results, so the state is BlowComplete before they
        /// raise the event.
        /// </summary>
        protected virtual void OnDeviceResults(int count, double[] results)
        {
            LiveTestingState = LiveTestingState.BlowComplete;
        }

        protected virtual void OnDevicePulses(int count, uint[] pulses)
        {
        }

        /// <summary>
        /// A test is cancelled on the device only while one is waiting or running. The handlers are
        /// then removed, so the device no longer calls into this instance.
        /// </summary>
        public void Dispose()
        {
            if (IsWaitingOrInProgress)
            {
                device.CancelLiveTest();
            }

            device.onData -= OnDeviceData;
            device.onConnected -= OnDeviceConnected;
            device.onResults -= OnDeviceResults;
            device.onPulses -= OnDevicePulses;
        }

        /// <summary>
        /// Relaxed tests always raise BlowComplete. Other tests raise it unless the BlowType
        /// property is 1, and a value of 2 is reset to 1 afterwards. Example: ViewBlow sets 2, the
        /// event fires, and the flag becomes 1, which suppresses completion for later non-relaxed
        /// blows until the property changes. For non-relaxed tests the property must hold an int.
        /// </summary>
        protected void RaiseBlowComplete()
        {
            if (currentTest.Type == TestType.RelaxedSpirometry)
            {
                if (BlowComplete != null)
                {
                    BlowComplete(this, new EventArgs());
                }
            }
            else
            {
                if ((int) Application.Current.Properties[ApplicationProperty.BlowType] != 1)
                {
                    if (BlowComplete != null)
                    {
                        BlowComplete(this, new EventArgs());
                    }
                }
                if ((int) Application.Current.Properties[ApplicationProperty.BlowType] == 2)
                {
                    Application.Current.Properties[ApplicationProperty.BlowType] = 1;
                }
            }
        }

        protected void RaiseBlowCanceled()
        {
            if (BlowCanceled != null)
            {
                BlowCanceled(this, new EventArgs());
            }
        }

        public virtual void SetGraphScales(SpirometryExamination exam, INormalValueSet normalValueSet)
        {
        }

        public virtual void UpdateQuality(SpirometryForcedTest test)
        {
        }
        /// <summary>
        /// Default for subclasses that do not detect abrupt ends or coughs.
        /// </summary>
        public virtual bool IsCurrentTestAbrupEndOrCough() { return false; }
    }
}
