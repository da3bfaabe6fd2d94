/*
 * Code-behind for the data export management control. It only loads its XAML.
 */
using SpiroConnectPcSoftware.ViewModels.DataExport;
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.DataExport
{
    /// <summary>
    /// Interaction logic for DataExportManagementView.xaml
    /// </summary>
    public partial class DataExportManagementView : UserControl
    {
        public DataExportManagementView()
        {
            InitializeComponent();
        }
    }
}
