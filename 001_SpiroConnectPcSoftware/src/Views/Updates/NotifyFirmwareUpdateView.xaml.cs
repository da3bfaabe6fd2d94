using System.Windows.Controls;


namespace SpiroConnectPcSoftware.Views.Updates {
    /// <summary>
    /// Interaction logic for NotifyFirmwareUpdateView.xaml
    /// </summary>
    public partial class NotifyFirmwareUpdateView : UserControl {
        /// <summary>
        /// Public constructor
        /// </summary>
        public NotifyFirmwareUpdateView() {
            // This view has no code-behind logic; its content and behaviour come from the XAML and
            // its bound data.
            InitializeComponent();
        }
    }
}
