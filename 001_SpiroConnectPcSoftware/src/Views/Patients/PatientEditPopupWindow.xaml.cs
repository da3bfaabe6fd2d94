/*
 * Presents a PatientEditViewModel in a modal popup whose closing is driven by the view model's
 * CloseView event, carrying the DialogResult. The DataContext is attached in the Loaded handler
 * rather than in the constructor.
 */
using System.Windows;
using SpiroConnectPcSoftware.ViewModels.Patients;

namespace SpiroConnectPcSoftware.Views.Patients
{
    /// <summary>
    /// Interaction logic for PatientEditPopupWindow.xaml
    /// </summary>
    public partial class PatientEditPopupWindow : Window
    {
        private readonly PatientEditViewModel viewModel;

        public PatientEditPopupWindow(PatientEditViewModel viewModel)
        {
            this.viewModel = viewModel;
            this.viewModel.CloseView += ViewModelOnCloseView;
            this.Loaded += OnLoaded;
            InitializeComponent();
        }

        private void ViewModelOnCloseView(object sender, bool b)
        {
            // The boolean raised with CloseView becomes the value ShowDialog returns to the
            // opener.
            DialogResult=b;
            Close();
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            DataContext = viewModel;
        }
    }
}
