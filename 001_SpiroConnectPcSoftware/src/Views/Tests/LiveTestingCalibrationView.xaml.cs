using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SpiroConnectPcSoftware.ViewModels.Calibration;

namespace SpiroConnectPcSoftware.Views.Tests {
    /// <summary>
    /// Interaction logic for LiveTestingCalibrationView.xaml
    /// </summary>
    public partial class LiveTestingCalibrationView : UserControl {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the LiveTestingCalibrationView class.
        /// </summary>
        public LiveTestingCalibrationView() {
            InitializeComponent();
            // The graph is attached on Loaded, so a DataContext set after loading is not picked up
            // here.
            Loaded += OnLoaded;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Occurs when loaded event occurs.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="routedEventArgs">Event args</param>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs) {
            var viewModel = (CalibrationViewModel)DataContext;
            // Either a missing view model or a missing graph leaves the host empty rather than
            // failing.
            if (viewModel != null && viewModel.CalibrationGraphControl != null) {
                WinFormHost.Child = viewModel.CalibrationGraphControl;
            }            
        }
        /// <summary>
        /// Occurs when Key press occurs.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event args</param>
        private void HandleKeyPress(object sender, KeyEventArgs e) {
            // Only the space bar moves calibration on; other keys pass through unhandled.
            if (e.Key == Key.Space) {
                  var viewModel = (CalibrationViewModel)DataContext;
                  if (viewModel != null) {
                      // Each space press advances exactly one calibration step.
                      viewModel.DoNextStep();
                  }

            }

        }
        /// <summary>
        /// Occurs when visibility change event occurs.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event args</param>
        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {

            // The control must hold keyboard focus to receive the space key, so it takes focus
            // every time it becomes visible.
            if ((bool)e.NewValue) {
                // Focusable must be true first, otherwise Keyboard.Focus would not move focus
                // here.
                Focusable = true;
                Keyboard.Focus(this);
            }
        }
        #endregion
    }
}
