using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Patients;

/// <summary>
/// Interaction logic for PatientEditView.xaml
/// </summary>
public partial class PatientEditView : UserControl
{
    /// <summary>
    /// The view is bound through its DataContext, and no code-behind logic runs beyond loading the
    /// XAML.
    /// </summary>
    public PatientEditView()
    {
        InitializeComponent();
    }
}
