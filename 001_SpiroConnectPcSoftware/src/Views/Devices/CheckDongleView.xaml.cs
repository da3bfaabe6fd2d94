using System;
using System.Windows;
using SpiroConnectPcSoftware.ViewModels.Devices;

namespace SpiroConnectPcSoftware.Views.Devices
{
    /// <summary>
    /// Interaction logic for CheckDongleView.xaml: the dongle check of a CheckDongleViewModel, armed
    /// when the window opens and released when it closes.
    /// </summary>
    public partial class CheckDongleView : Window
    {
        public CheckDongleView()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((CheckDongleViewModel)DataContext).Start();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            ((CheckDongleViewModel)DataContext).Closed();
        }
    }
}
