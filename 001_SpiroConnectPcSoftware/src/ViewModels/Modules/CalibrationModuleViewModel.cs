/*
 * Wraps the calibration check screen as an app module. It builds a CalibrationViewModel on the
 * shared Device instance and closes when that view model raises CloseRequested. Closing cancels
 * any pending or running live test, stops calibration and then defers to the base class. CloseView
 * then disposes the child view model.
 */
using LorveTor.Common;
using LorveTor.Common.ExceptionHandling;
using SpiroConnect.Common.Settings;
using SpiroConnect.Devices;
using SpiroConnectPcSoftware.ViewModels.Calibration;


namespace SpiroConnectPcSoftware.ViewModels.Modules
{
	public class CalibrationModuleViewModel : AppModuleViewModelBase
	{
		public CalibrationModuleViewModel (string dbPath, DisplaySettings displaySettings, IResourceProvider resourceProvider, IExceptionReporter exceptionReporter)
		{
			Title = resourceProvider.GetString("CalibrationCheck");
			
			CalibrationViewModel = new CalibrationViewModel(dbPath, displaySettings, Device.Instance, resourceProvider, exceptionReporter);
			CalibrationViewModel.CloseRequested += (sender, args) => AttemptClose();
		}

		public CalibrationViewModel CalibrationViewModel { get; set; }

		public override bool RequestCloseView ()
		{
			if (CalibrationViewModel.IsWaitingOrInProgress)
			{
				Device.Instance.CancelLiveTest();
			}

			Device.Instance.stopCalibration();

			return base.RequestCloseView();
		}

		public override void CloseView ()
		{
			if (CalibrationViewModel != null)
			{
				CalibrationViewModel.Dispose();
				// Clearing the reference makes a repeated CloseView skip the second Dispose.
				CalibrationViewModel = null;
			}

			base.CloseView();
		}
	}
}
