/*
 * Ties the firmware-update check to the window's lifetime: loading the window starts the check on
 * its view model, and closing the window reports back to that view model.
 */
using System.Windows;
using SpiroConnectPcSoftware.ViewModels.Updates;


namespace SpiroConnectPcSoftware.Views.Updates {
    /// <summary>
    /// Interaction logic for ManualCheckForFirmwareUpdatesWindow.xaml
    /// </summary>
    public partial class ManualCheckForFirmwareUpdatesWindow : Window {
        /// <summary>
        /// Public constructor
        /// </summary>
        public ManualCheckForFirmwareUpdatesWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // The cast assumes the DataContext is a CheckForFirmwareUpdatesViewModel before the
            // window loads.
            var viewModel = (CheckForFirmwareUpdatesViewModel) DataContext;
            viewModel.Start();
        }

        /// <summary>
        /// Takes plain EventArgs, the signature of a window's Closed event.
        /// </summary>
        private void Window_Close(object sender, System.EventArgs e) {
            var viewModel = (CheckForFirmwareUpdatesViewModel) DataContext;
            viewModel.Closed();
        }
    }
}
