/*
 * Shows the view model's volume-time graph control once the view is loaded and lets a click toggle
 * ExpOnlyMode on both the view model and that control.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using SpiroConnectPcSoftware.ViewModels.Tests;

namespace SpiroConnectPcSoftware.Views.Tests {
    /// <summary>
    /// Interaction logic for LiveTestingRelaxedSpirometryView.xaml
    /// </summary>
    public partial class LiveTestingRelaxedSpirometryView : UserControl {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the LiveTestingRelaxedSpirometryView class.
        /// </summary>
        public LiveTestingRelaxedSpirometryView() {
            InitializeComponent();
            Loaded += OnLoaded;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Occurs when loaded event occured.
        /// </summary>
        /// <param name="sender">Sender Object</param>
        /// <param name="routedEventArgs">Event args</param>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs) {
            // The direct cast with no null check means the DataContext must already be a
            // LiveTestingRelaxedSpirometryViewModel when Loaded fires.
            var viewModel = (LiveTestingRelaxedSpirometryViewModel)DataContext;            
            // The WinForms graph control lives on the view model, so this host only displays it.
            VolumeTimeGraph.Child = viewModel.VolumeTimeGraphControl;            
        }

        private void ThisClick(object sender, RoutedEventArgs e) {
            var viewModel = (LiveTestingRelaxedSpirometryViewModel)this.DataContext;

            // This flips the flag, e.g. false becomes true.
            if (viewModel.ExpOnlyMode) {
                viewModel.ExpOnlyMode = false;                
            } else {
                viewModel.ExpOnlyMode = true;
            }
            // This runs after the flip, so the graph control receives the new value and stays in
            // step with the view model.
            viewModel.VolumeTimeGraphControl.SetExpOnlyMode(viewModel.ExpOnlyMode); 
        }
        #endregion
    }
}
