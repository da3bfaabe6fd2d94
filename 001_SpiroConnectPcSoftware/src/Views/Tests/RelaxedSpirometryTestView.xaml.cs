/*
 * Places WinForms graph controls owned by the RelaxedSpirometryTestViewModel into WindowsFormsHost
 * elements. The flow-volume control is attached when a DataContext arrives. The single volume-time
 * control moves into the host on whichever tab is selected, and CopyWave runs after each move. A
 * click toggles ExpOnlyMode and pushes the new value to the flow-volume control.
 */
using System.Windows;
using System.Windows.Controls;
using SpiroConnectPcSoftware.ViewModels;
using SpiroConnectPcSoftware.ViewModels.Tests;

namespace SpiroConnectPcSoftware.Views.Tests
{
    /// <summary>
    /// Interaction logic for RelaxedSpirometryTestView.xaml
    /// </summary>
    public partial class RelaxedSpirometryTestView : UserControl
    {
        public RelaxedSpirometryTestView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null DataContext leaves the hosts holding their current children.
            if (e.NewValue != null)
            {
                // The cast throws if the new DataContext is not a RelaxedSpirometryTestViewModel.
                var viewModel = (RelaxedSpirometryTestViewModel)DataContext;
                FlowVolumeWinFormHost.Child = viewModel.FlowVolumeGraphControl;
                UpdateHostedVolumeTimeControl();
            }
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateHostedVolumeTimeControl();
        }

        /// <summary>
        /// There is one VolumeTimeGraphControl instance, so it is re-parented: tab index 0 uses
        /// VolumeTimeWinFormHost, and any other index uses VolumeTimeWinFormHost1.
        /// </summary>
        private void UpdateHostedVolumeTimeControl()
        {
            if (DataContext is RelaxedSpirometryTestViewModel viewModel)
            {
                if (tabControl1.SelectedIndex == 0)
                {
                    VolumeTimeWinFormHost.Child = viewModel.VolumeTimeGraphControl;
                }
                else
                {
                    VolumeTimeWinFormHost1.Child = viewModel.VolumeTimeGraphControl;
                }

                // Runs after every re-hosting, including the first one triggered by the
                // DataContext change.
                viewModel.CopyWave();
            }
        }

        private void ThisClick(object sender, RoutedEventArgs e)
        {
            var viewModel = (RelaxedSpirometryTestViewModel)DataContext;
            if (viewModel.ExpOnlyMode)
            {
                viewModel.ExpOnlyMode = false;
            }
            else
            {
                viewModel.ExpOnlyMode = true;
            }
            // The graph control is not bound to ExpOnlyMode, so the toggled value is passed to it
            // explicitly.
            viewModel.FlowVolumeGraphControl.SetExpOnlyMode(viewModel.ExpOnlyMode);
        }

    }
}
