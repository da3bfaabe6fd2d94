/*
 * Opens hyperlinks clicked in the update-check view by starting a process for the link's full URI.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;


namespace SpiroConnectPcSoftware.Views.Updates {
    /// <summary>
    /// Interaction logic for CheckForUpdatesView.xaml
    /// </summary>
    public partial class CheckForUpdatesView : UserControl {
        /// <summary>
        /// Public constructor
        /// </summary>
        public CheckForUpdatesView() {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the routed event as handled so it does not travel on to other handlers.
            e.Handled = true;
        }
    }
}
