/*
 * Code-behind for the calibration module view; it loads its XAML and, on Loaded, casts DataContext
 * to CalibrationModuleViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using SpiroConnectPcSoftware.ViewModels.Modules;

namespace SpiroConnectPcSoftware.Views.Modules
{
    /// <summary>
    /// Interaction logic for CalibrationModuleView.xaml
    /// </summary>
    public partial class CalibrationModuleView : UserControl
    {


        public CalibrationModuleView()
        {
            InitializeComponent();
        }



        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // A DataContext of any other non-null type throws InvalidCastException here.
            var viewModel = (CalibrationModuleViewModel)DataContext;
        }


    }
}
