/*
 * Code-behind for the data import module view; it only loads its XAML components.
 */
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Modules
{
    /// <summary>
    /// Interaction logic for DataImportModuleView.xaml
    /// </summary>
    public partial class DataImportModuleView : UserControl
    {
        public DataImportModuleView()
        {
            InitializeComponent();
        }
    }
}
