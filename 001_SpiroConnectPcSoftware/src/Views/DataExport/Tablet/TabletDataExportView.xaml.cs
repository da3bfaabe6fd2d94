/*
 * Code-behind for the tablet data export control. It only loads its XAML.
 */
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.DataExport.Tablet
{
    /// <summary>
    /// Interaction logic for TabletDataExportView.xaml
    /// </summary>
    public partial class TabletDataExportView : UserControl
    {
        public TabletDataExportView()
        {
            InitializeComponent();
        }
    }
}
