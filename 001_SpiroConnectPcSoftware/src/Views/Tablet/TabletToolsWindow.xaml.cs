/*
 * Lets the view model veto an ordinary close through ViewModel.Close(), while a close started by
 * CloseOnTabletDisconnect skips that check. A flag carries this choice into the Closing handler.
 */
using System.ComponentModel;
using System.Windows;
using SpiroConnectPcSoftware.ViewModels.TabletTools;

namespace SpiroConnectPcSoftware.Views.Tablet
{
    /// <summary>
    /// Interaction logic for TabletToolsWindow.xaml
    /// </summary>
    public partial class TabletToolsWindow : Window
    {
        /// <summary>
        /// Set only by CloseOnTabletDisconnect and cleared on every Closing event.
        /// </summary>
        private bool ClosingBecauseOfDisconnect;

        public TabletToolsViewModel ViewModel { get; set; }

        public TabletToolsWindow(TabletToolsViewModel viewModel)
        {
            ViewModel = viewModel;
            InitializeComponent();
            DataContext = ViewModel;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if(!ClosingBecauseOfDisconnect)
                e.Cancel = !ViewModel.Close();
            // Cleared every time, so the bypass covers just one close attempt.
            ClosingBecauseOfDisconnect = false;
        }

        public void CloseOnTabletDisconnect()
        {
            ClosingBecauseOfDisconnect = true;
            Close();
        }
  
    }
}
