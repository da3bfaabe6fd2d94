/*
 * Shows help text for when a connection fails and offers one command. That command opens a
 * dongle-check window as a modal dialog owned by the application's main window, with a new
 * CheckDongleViewModel each time.
 */
using System.Windows;
using LorveTor.Common;
using LorveTor.Common.Files;
using LorveTor.Wpf.Mvvm;
using System.Windows.Input;
using SpiroConnectPcSoftware.ViewModels.Devices;
using SpiroConnectPcSoftware.Views.Devices;
using System.IO.Ports;

namespace SpiroConnectPcSoftware.ViewModels.General
{
    public class HelpConnectingViewModel : ViewModelBase
    {
        private readonly IResourceProvider resourceProvider;

        public string HelpString { get; set; }

        public HelpConnectingViewModel(IResourceProvider resourceProvider)
        {
            this.resourceProvider = resourceProvider;
            this.HelpString = resourceProvider.GetString("CannotConnectHelp");
            this.NotifyPropertyChanged(string.Empty);

            this.HelpCheckDongleCommand = new RelayCommand(HelpWithDongle, () => true);

        }

        public ICommand HelpCheckDongleCommand { get; protected set; }

        void HelpWithDongle()
        {
            // Make help window to test key

            var checkDongleView = new CheckDongleView()
            {
                DataContext = new CheckDongleViewModel(this.resourceProvider),
                Owner = Application.Current.MainWindow
            };
            // ShowDialog keeps the command waiting until the user closes the check window.
            checkDongleView.ShowDialog();

        }
    }
}
