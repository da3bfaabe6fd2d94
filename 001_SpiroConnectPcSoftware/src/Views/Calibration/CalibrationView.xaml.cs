/*
 * Puts the calibration view model's Windows Forms graph control into a WPF host once the view has
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using SpiroConnectPcSoftware.ViewModels.Calibration;

namespace SpiroConnectPcSoftware.Views.Calibration
{
    /// <summary>
    /// Interaction logic for CalibrationView.xaml
    /// </summary>
    public partial class CalibrationView : UserControl
    {
        public CalibrationView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// DataContext must already be a CalibrationViewModel when Loaded fires. Anything else
        /// makes the cast fail. The host is given the view model's control, not a copy.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var pc = (CalibrationViewModel) DataContext;
            WinFormHost.Child = pc.CalibrationGraphControl;
        }
    }
}
