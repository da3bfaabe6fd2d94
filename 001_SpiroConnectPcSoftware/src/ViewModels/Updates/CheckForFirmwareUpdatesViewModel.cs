/*
 * Runs a firmware update check for a bound view and mirrors the updater's progress and status text
 * into properties that raise change notifications. Start creates the FwUpdater, subscribes to its
 * two change events and then calls WaitForFirmwareVersionThenContinue. If F was held down when the
 * view model was built, Start also calls Force_Update once. Closed asks the updater to exit, so
 * Start has to run before it. ReportErrors is only stored and notified here.
 */
using System.IO.Ports;
using LorveTor.Common;
using LorveTor.Common.ExceptionHandling;
using System.Windows.Input;
using LorveTor.Wpf.Mvvm;
using FirmwareUpdater;

namespace SpiroConnectPcSoftware.ViewModels.Updates
{
    public class CheckForFirmwareUpdatesViewModel : ViewModelBase
    {
        private readonly IResourceProvider rp;
        private readonly IExceptionReporter exceptionReporter;
        private FwUpdater fwUpdate;
        private string fwUpdateProgress;
        private string status;
        /// <summary>
        /// Set only in the constructor from the keyboard state at that moment, so a forced update
        /// depends on a key held while the view model is created.
        /// </summary>
        private bool ForceThisUpdate = false;
        private bool reportErrors = true;

        public CheckForFirmwareUpdatesViewModel(IResourceProvider resourceProvider, IExceptionReporter exceptionReporter)
        {
            rp = resourceProvider;
            this.exceptionReporter = exceptionReporter;
            if(Keyboard.IsKeyDown(Key.F))
            {
                ForceThisUpdate = true;
            }
        }



        public void Start()
        {
            fwUpdate = new FwUpdater(rp);
            // The handlers ignore the event arguments and read the updater's current values back;
            // the property setters then raise PropertyChanged so bound controls refresh.
            fwUpdate.FwUpdateProgressChanged += (sender, args) => {
                FwUpdateProgress = fwUpdate.FwUpdateProgress; };
            fwUpdate.StatusChanged += (sender, args) => {
                Status = fwUpdate.Status; };
            fwUpdate.WaitForFirmwareVersionThenContinue();

            // The forced update is issued only after WaitForFirmwareVersionThenContinue has
            // returned.
            if (ForceThisUpdate)
            {
                fwUpdate.Force_Update();
                ForceThisUpdate = false;  //don't keep trying to do the update this way
            }
        }

        public void Closed()
        {
            // fwUpdate is assigned only in Start, so calling this first dereferences null.
            fwUpdate.Exit();
        }




        public bool ReportErrors
        {
            get => reportErrors;
            set
            {
                reportErrors = value;
                NotifyPropertyChanged(() => ReportErrors);
            }
        }

        public string Status
        {
            get => status;
            set
            {
                status = value;
                NotifyPropertyChanged(() => Status);
            }
        }

        public string FwUpdateProgress
        {
            get => fwUpdateProgress;
            set
            {
                fwUpdateProgress = value;
                NotifyPropertyChanged(() => FwUpdateProgress);
            }
        }
    }
}
