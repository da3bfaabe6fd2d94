/*
 * Shows a pack-years edit dialog for a PatientEditViewModel that closes the window itself through
 * CloseView, passing the dialog result. The view model is stored and becomes the DataContext only
 * after the window has loaded.
 */
using System.Windows;
using SpiroConnectPcSoftware.ViewModels.Patients;

namespace SpiroConnectPcSoftware.Views.Patients
{
    /// <summary>
    /// Interaction logic for PackYearsEditPopupWindow.xaml
    /// </summary>
    public partial class PackYearsEditPopupWindow : Window
    {
        private readonly PatientEditViewModel viewModel;

        public PackYearsEditPopupWindow(PatientEditViewModel viewModel)
        {
            this.viewModel = viewModel;
            this.viewModel.CloseView += ViewModelOnCloseView;
            // DataContext is assigned in OnLoaded, so bindings created by InitializeComponent
            // resolve only once the window has loaded.
            this.Loaded += OnLoaded;
            InitializeComponent();
        }

        private void ViewModelOnCloseView(object sender, bool b)
        {
            DialogResult=b;
            Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            DataContext = viewModel;
        }
    }
}
