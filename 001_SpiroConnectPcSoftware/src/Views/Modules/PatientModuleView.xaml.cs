/*
 * Code-behind for the patient module view; it only loads its XAML components and adds no logic.
 */
using System.Windows.Controls;
using SpiroConnectPcSoftware.ViewModels.Patients;

namespace SpiroConnectPcSoftware.Views.Modules
{
    /// <summary>
    /// PatientModuleView.xaml 的互動邏輯
    /// </summary>
    public partial class PatientModuleView : UserControl
    {
        public PatientModuleView()
        {
            InitializeComponent();
        }
    }
}
