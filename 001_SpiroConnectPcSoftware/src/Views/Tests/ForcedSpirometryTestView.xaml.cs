using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using SpiroConnectPcSoftware.ViewModels.Tests;

namespace SpiroConnectPcSoftware.Views.Tests {
    /// <summary>
    /// Interaction logic for ForcedSpirometryTestView.xaml
    /// </summary>
    public partial class ForcedSpirometryTestView : UserControl {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the ForcedSpirometryTestView class.
        /// </summary>
        public ForcedSpirometryTestView() {
            InitializeComponent();
            // Both graphs are hosted when a view model arrives, because they belong to the view
            // model and not to this control.
            DataContextChanged += OnDataContextChanged;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Occurs when data context changed event.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event args</param>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            if (e.NewValue != null) {
                var viewModel = (ForcedSpirometryTestViewModel)DataContext;
                UpdateHostedFlowVolumeControl();
                // Volume-time has a single host, so it is set once here and not on tab changes.
                VolumeTimeWinFormHost.Child = viewModel.VolumeTimeGraphControl;
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// To update the graph control with ForcedSpirometryTestViewModel
        /// </summary>
        private void UpdateHostedFlowVolumeControl() {
            var viewModel = DataContext as ForcedSpirometryTestViewModel;
            if (viewModel != null) {
                // The flow-volume control is moved to the host of the selected tab, since a
                // WinForms control can sit in only one host. Indexes other than 0 and 1 leave it
                // where it is.
                if(tabControl1.SelectedIndex == 0) {
                    FlowVolumeWinFormHost.Child = viewModel.FlowVolumeGraphControl;
                } else if(tabControl1.SelectedIndex == 1) {
                    FlowVolumeWinFormHost1.Child = viewModel.FlowVolumeGraphControl;
                }
                // CopyWave is called after every re-host, including each tab change.
                viewModel.CopyWave();
            }
        }
        #endregion
        /// <summary>
        /// Event handler for the tab Control changed event.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Selection changed event args</param>
        private void TabControl1_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            // Each tab switch re-hosts the flow-volume graph and calls CopyWave again.
            UpdateHostedFlowVolumeControl();
        }

        private void ThisClick(object sender, RoutedEventArgs e) {
            var viewModel = (ForcedSpirometryTestViewModel)this.DataContext;

            if (viewModel.ExpOnlyMode) {
                viewModel.ExpOnlyMode = false;
            } else {
                viewModel.ExpOnlyMode = true;
            }
            viewModel.FlowVolumeGraphControl.SetExpOnlyMode(viewModel.ExpOnlyMode);
        }

        private void OverrideCheckBox_Checked(object sender, RoutedEventArgs e) {

        }

        private void ExcludeCheckBox_Checked(object sender, RoutedEventArgs e) {

        }
    }
}
