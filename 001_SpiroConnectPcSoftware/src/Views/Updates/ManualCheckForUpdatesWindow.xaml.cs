/*
 * Starts the view model's software update check as soon as the window has loaded.
 */
using System.Windows;
using SpiroConnectPcSoftware.ViewModels.Updates;


namespace SpiroConnectPcSoftware.Views.Updates {
    /// <summary>
    /// Interaction logic for ManualCheckForUpdatesWindow.xaml
    /// </summary>
    public partial class ManualCheckForUpdatesWindow : Window {
        /// <summary>
        /// Public constructor
        /// </summary>
        public ManualCheckForUpdatesWindow() {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // The cast assumes the DataContext is a CheckForUpdatesViewModel by load time; there
            // is no null check.
            var viewModel = (CheckForUpdatesViewModel) DataContext;
            viewModel.Start();
        }
    }
}
