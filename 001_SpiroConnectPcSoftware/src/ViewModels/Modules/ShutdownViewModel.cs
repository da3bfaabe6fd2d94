/*
 * Runs shutdown tasks in the background before exit. When a software link processor and at least
 * one examination are present, it exports the examinations for the first exam's patient and shows
 * an exporting message meanwhile. StartShutdown can be called repeatedly: it starts the work once,
 * returns false while it runs, and returns true after completion. The completion handler raises
 * ShutdownComplete with true on success or on a failure the user accepts, and with false
 * otherwise.
 */
using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Common.Async;
using LorveTor.Common.ExceptionHandling;
using LorveTor.Wpf.Threading;
using SpiroConnectPcSoftware.SoftwareLink;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System;

namespace SpiroConnectPcSoftware.ViewModels.Modules
{
	public class ShutdownViewModel : AppModuleViewModelBase
	{
		private readonly IList<IExamination> examinations;
		private readonly IExceptionReporter exceptionReporter;
		private readonly IPatient patient;
		private readonly IResourceProvider resourceProvider;
		private readonly SoftwareLinkShutdownProcessor softwareLinkShutdownProcessor;
		private string currentTaskDescription;
		private bool shutdownCanceled;
		private bool shutdownComplete;
		private bool shutdownInProgress;

		public ShutdownViewModel (IPatient patient, IList<IExamination> examinations,
			SoftwareLinkShutdownProcessor softwareLinkShutdownProcessor, IExceptionReporter exceptionReporter,
			IResourceProvider resourceProvider)
		{
			this.patient = patient;
			this.examinations = examinations;
			this.softwareLinkShutdownProcessor = softwareLinkShutdownProcessor;
			this.exceptionReporter = exceptionReporter;
			this.resourceProvider = resourceProvider;
			if (resourceProvider != null)
				CurrentTaskDescription = resourceProvider.GetString("PerformingShutdownTasks");
		}

		/// <summary>
		/// Passes nulls to the main constructor, whose null check then leaves
		/// CurrentTaskDescription unset.
		/// </summary>
		public ShutdownViewModel ()
			: this(null, null, null, null, null)
		{
		}

		public string CurrentTaskDescription
		{
			get { return currentTaskDescription; }
			set
			{
				currentTaskDescription = value;
				NotifyPropertyChanged(() => CurrentTaskDescription);
			}
		}

		public event EventHandler<bool> ShutdownComplete;

		private void ShutdownCompletedEventHandler (object sender, AsyncCompletedEventArgs e)
		{
			shutdownInProgress = false;

			// On error the failure is reported and the user is asked whether to exit anyway. Yes
			// marks shutdown complete and signals true. No falls through to signal false and
			// leaves shutdownComplete unset, so StartShutdown can run the work again.
			if ((e.Error != null))
			{
				exceptionReporter.ReportException(e.Error);
				if (MessageBoxResult.Yes == MessageBox.Show(resourceProvider.GetString("ShutdownFailedContinueExitPrompt"), resourceProvider.GetString("Error"), MessageBoxButton.YesNo,
					MessageBoxImage.Stop))
				{
					shutdownComplete = true;
					if (ShutdownComplete != null)
						ShutdownComplete(this, true);
					return;
				}
			}
			else
			{
				// Without an error, the shutdown counts as complete only if no cancel was
				// recorded; a cancel signals false.
				if (!shutdownCanceled)
					shutdownComplete = true;
				
				if (!shutdownCanceled)
				{
					if (ShutdownComplete != null)
						ShutdownComplete(this, true);
					return;
				}
			}

			if (ShutdownComplete != null)
				ShutdownComplete(this, false);
		}

		private void Shutdown ()
		{
			if ((softwareLinkShutdownProcessor != null) && (examinations.Count > 0))
			{
				var result = MessageBoxResult.Yes;
				DispatcherHelper.UIDispatcher.Invoke(() =>
				{
					result = MessageBoxResult.None;
					result = MessageBoxResult.Yes;
				});
				switch (result)
				{
					case MessageBoxResult.Yes:
						// The previous description is restored once the export returns.
						string priorTaskDescription = CurrentTaskDescription;
						CurrentTaskDescription = resourceProvider.GetString("ExportingMessage");
						softwareLinkShutdownProcessor.Run(examinations[0].Patient, examinations);
						CurrentTaskDescription = priorTaskDescription;
						break;
					case MessageBoxResult.Cancel:
						shutdownCanceled = true;
						break;
					default:
						break;
				}
			}
		}

		public void BeginShutdown ()
		{
			CurrentTaskDescription = resourceProvider.GetString("PerformingShutdownTasks");
			shutdownInProgress = true;
			shutdownCanceled = false;

			// ShutdownCompletedEventHandler receives the outcome of Shutdown and reads any failure
			// from e.Error.
			AsyncActionRunner.CreateAndStart(Shutdown, ShutdownCompletedEventHandler);
		}

		public bool StartShutdown ()
		{
			if (shutdownComplete)
				return true;

			if (shutdownInProgress)
				return false;

			BeginShutdown();

			return false;
		}
	}
}
