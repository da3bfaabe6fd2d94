/*
 * Runs an update check on a background worker and reports the result through two events. DoWork
 * calls the checker, storing either a download URL or the caught exception, and sets e.Result to
 * show whether the check ran without throwing. RunWorkerCompleted then raises
 * CheckForUpdateFinished or CheckForUpdateFailed to match.
 */
using System;
using System.ComponentModel;
using System.Threading;
using LorveTor.Common.Async;

namespace SpiroConnectPcSoftware.Updating
{

    public class ApplicationUpdateNotifier
    {
        private IUpdateChecker checker;
        public string DownloadUrl { get; set; }
        public Exception Error { get; set; }

        public event EventHandler CheckForUpdateFinished;
        public event EventHandler CheckForUpdateFailed;

        public ApplicationUpdateNotifier(IUpdateChecker checker)
        {
            this.checker = checker;
        }

        public void StartCheckingAsync()
        {
            // Each call creates a new worker that carries the caller's UI culture. Two overlapping
            // calls would share DownloadUrl and Error.
            BackgroundWorker bgWorker = new LocalisedBackgroundWorker(Thread.CurrentThread.CurrentUICulture);
            bgWorker.DoWork += bgWorker_DoWork;
            bgWorker.RunWorkerCompleted += bgWorker_RunWorkerCompleted;
            bgWorker.RunWorkerAsync();
        }

        void bgWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // True only means the check didn't throw. Whether an update exists shows in
            // DownloadUrl, which is empty when there is none.
            if ((bool)e.Result)
            {
                if (CheckForUpdateFinished != null) CheckForUpdateFinished(this, e);
            }
            else
            {
                
                if (CheckForUpdateFailed != null) CheckForUpdateFailed(this, new EventArgs());
            }
        }

        void bgWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            //Assume failure;
            e.Result = false;
            // Cleared first so a URL from an earlier check can't outlive this one.
            DownloadUrl = String.Empty;

            try
            {
                if (checker.CheckForUpdate())
                {
                    // The cast requires the checker to be a WebUpdateChecker. Any other checker
                    // returning true throws InvalidCastException here, which the catch below
                    // reports as a failure.
                    DownloadUrl = ((WebUpdate.WebUpdateChecker) checker).DownloadUrl;

                }
                e.Result = true;
            }
            catch(Exception ex)
            {
                e.Result = false;
                Error = ex;
            }
        }
    }
}
