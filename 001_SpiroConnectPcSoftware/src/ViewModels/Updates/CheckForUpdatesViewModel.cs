/*
 * Checks the web for a newer application version and exposes the result for binding. Start builds
 * the check URL from settings, gives a WebUpdateChecker to an ApplicationUpdateNotifier,
 * subscribes to its finished and failed events, shows a please-wait status and starts the
 * asynchronous check. On success the notifier's DownloadUrl goes into NewVersionDownloadUrl, whose
 * setter also notifies IsUpdateAvailable. On failure a message appears only while ReportErrors is
 * true. The parameterless constructor passes null for both dependencies, so Start needs the other
 * constructor.
 */
using System;
using System.Linq.Expressions;
using System.Windows.Input;
using LorveTor.Common;
using LorveTor.Common.ExceptionHandling;
using LorveTor.Wpf.Mvvm;
using SpiroConnectPcSoftware.Updating;
using SpiroConnectPcSoftware.Updating.WebUpdate;

namespace SpiroConnectPcSoftware.ViewModels.Updates
{
    public class CheckForUpdatesViewModel : ViewModelBase
    {
        private readonly IResourceProvider resourceProvider;
        private readonly IExceptionReporter exceptionReporter;
        private string newVersionDownloadUrl;
        private string status;
        private bool showStatus;
        private bool reportErrors = true;

        public CheckForUpdatesViewModel(IResourceProvider resourceProvider, IExceptionReporter exceptionReporter)
        {
            this.resourceProvider = resourceProvider;
            this.exceptionReporter = exceptionReporter;
            // At design time a non-empty URL is set so that IsUpdateAvailable reads true in the
            // designer.
            if (IsInDesignMode)
            {
                NewVersionDownloadUrl = "http://www.google.com";
            }
        }

        /// <summary>
        /// Leaves resourceProvider and exceptionReporter null, and Start and the failure handler
        /// both dereference them.
        /// </summary>
        public CheckForUpdatesViewModel():this(null, null)
        {
        }

        public void Start()
        {
            // string.Replace swaps every occurrence of the text "revision" in the configured URL
            // for the resource string of that name.
            var checker = new WebUpdateChecker(Properties.Settings.Default.UpdateCheckUrl.Replace("revision", resourceProvider.GetString("revision")));
            var notifier = new ApplicationUpdateNotifier(checker);
            notifier.CheckForUpdateFinished += UpdateNotifierOnCheckForUpdateFinished;
            notifier.CheckForUpdateFailed += UpdateNotifierOnCheckForUpdateFailed;
            // The status is set before StartCheckingAsync, so it shows while the check is running
            // and is replaced by one of the handlers.
            Status = resourceProvider.GetString("PleaseWait") + " " + resourceProvider.GetString("CheckingForUpdates");
            notifier.StartCheckingAsync();
        }

        /// <summary>
        /// Has no backing field, so the NewVersionDownloadUrl setter raises its change
        /// notification.
        /// </summary>
        public bool IsUpdateAvailable => !string.IsNullOrEmpty(NewVersionDownloadUrl);

        private void UpdateNotifierOnCheckForUpdateFailed(object sender, EventArgs eventArgs)
        {
            // With ReportErrors false, nothing changes and the please-wait status stays on screen.
            if (ReportErrors)
            {
                // The exception is passed to the reporter only if Z is held down when the failure
                // arrives. In every other case only the status text changes.
                if(Keyboard.IsKeyDown(Key.Z))
                {
                    exceptionReporter.ReportException("Failed to check for updates", ((ApplicationUpdateNotifier)sender).Error);
                }
                Status = resourceProvider.GetString("UpdateCheckFailed");
            }
        }

        private void UpdateNotifierOnCheckForUpdateFinished(object sender, EventArgs eventArgs)
        {
            // Cleared first, so when a URL is found the status stays empty and the view can rely
            // on IsUpdateAvailable instead.
            Status = "";
            string downloadUrl = ((ApplicationUpdateNotifier)sender).DownloadUrl;
            if (string.IsNullOrEmpty(downloadUrl))
            {
                Status = resourceProvider.GetString("NoUpdatesFound");
                // IsUpdateAvailable treats an empty string and null alike, so either means no
                // update.
                NewVersionDownloadUrl = "";
                return;
            }
            NewVersionDownloadUrl = downloadUrl;
        }

        public string NewVersionDownloadUrl
        {
            get => newVersionDownloadUrl;
            set
            {
                newVersionDownloadUrl = value;
                NotifyPropertyChanged(() => NewVersionDownloadUrl);
                NotifyPropertyChanged(() => IsUpdateAvailable);
            }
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

        public bool ShowStatus
        {
            get => showStatus;
            set
            {
                showStatus = value;
                NotifyPropertyChanged(() => ShowStatus);
            }
        }
    }
}
