/*
 * Runs one Action on a background worker thread and exposes its busy state and last error as
 * properties, plus a Completed event. StartAsync stores the action and starts the worker. DoWork
 * invokes the action on the worker thread. RunWorkerCompleted clears the busy flag, records any
 * exception and raises Completed.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace LorveTor.Common.Async {
  public class AsyncActionRunner : NotifyableObjectBase {
    private Action _action;
    private Exception _actionError;
    private bool _isActionBusy;

    private readonly BackgroundWorker _worker;

    public AsyncActionRunner() {
      IsActionBusy = false;
      ActionError = null;

      // The constructing thread's UI culture is captured here, so the action runs with that
      // culture.
      _worker = new LocalisedBackgroundWorker(Thread.CurrentThread.CurrentUICulture);

      _worker.DoWork += AsyncActionDoWork;
      _worker.RunWorkerCompleted += AsyncActionRunnerRunWorkerCompleted;
    }

    public Exception ActionError {
      get { return _actionError; }
      protected set {
        _actionError = value;
        // HasActionError is derived from ActionError, so it is notified together with it.
        this.NotifyPropertyChanged(() => ActionError);
        this.NotifyPropertyChanged(() => HasActionError);
      }
    }

    public bool HasActionError {
      get { return ActionError != null; }
    }

    public bool IsActionBusy {
      get { return _isActionBusy; }
      protected set { _isActionBusy = value; this.NotifyPropertyChanged(() => IsActionBusy);}
    }

    public static AsyncActionRunner CreateAndStart(Action action, AsyncCompletedEventHandler completedEventHandler) {
      var worker = new AsyncActionRunner();
      // The handler is attached before StartAsync, so a quick completion cannot be missed.
      if (completedEventHandler != null) {
        worker.Completed += completedEventHandler;
      }
      worker.StartAsync(action);

      return worker;
    }

    public event AsyncCompletedEventHandler Completed;

    public void StartAsync(Action action) {
      // The error is cleared before the busy check, so even a rejected call resets ActionError.
      ActionError = null;

      if (IsActionBusy) {
        throw new Exception("Only one asynchronous action at a time is supported");
      }

      _action = action;

      IsActionBusy = true;
      _worker.RunWorkerAsync();
    }

    private void AsyncActionRunnerRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
      IsActionBusy = false;

      // The error is only set when one occurred; StartAsync has already cleared the old one.
      if (e.Error != null) {
        ActionError = e.Error;
      }

      if (Completed != null) {
        Completed(this, new AsyncCompletedEventArgs(e.Error, false, null));
      }
    }

    private void AsyncActionDoWork(object sender, DoWorkEventArgs e) {
      // An exception thrown here is caught by BackgroundWorker and arrives as e.Error in the
      // completion handler.
      _action();
    }
  }
}
