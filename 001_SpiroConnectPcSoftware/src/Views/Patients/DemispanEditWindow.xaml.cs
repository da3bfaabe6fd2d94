/*
 * Hosts the view model's edit dialog; the view model ends it by raising CloseView with the result
 * to report to the caller.
 */
using System.Windows;
using SpiroConnectPcSoftware.ViewModels.Patients;

namespace SpiroConnectPcSoftware.Views.Patients
{
    /// <summary>
    /// Interaction logic for DemispanEditWindow.xaml
    /// </summary>
    public partial class DemispanEditWindow : Window
    {
        public DemispanEditWindow(DemispanEditViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            vm.CloseView += ViewModelOnCloseView;
        }

        private void ViewModelOnCloseView(object sender, bool b)
        {
            // Assigning DialogResult only works on a window opened with ShowDialog.
            DialogResult=b;
            Close();
        }

    }
}
