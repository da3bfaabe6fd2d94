/*
 * Code-behind for the data export control. It only loads its XAML layout.
 */
using SpiroConnectPcSoftware.ViewModels.DataExport;
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.DataExport
{
    /// <summary>
    /// Interaction logic for DataExportView.xaml
    /// </summary>
    public partial class DataExportView : UserControl
    {
        public DataExportView()
        {
            InitializeComponent();
        }
    }
}
