/*
 * Code-behind for the export patient selection control. It only loads its XAML.
 */
using SpiroConnectPcSoftware.ViewModels.DataExport;
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.DataExport
{
    /// <summary>
    /// Interaction logic for PatientSelectionView.xaml
    /// </summary>
    public partial class PatientSelectionView : UserControl
    {
        public PatientSelectionView()
        {
            InitializeComponent();
        }
    }
}
