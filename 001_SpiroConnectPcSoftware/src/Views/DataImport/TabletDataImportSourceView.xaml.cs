using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.DataImport
{
    /// <summary>
    /// Interaction logic for TabletDataImportSourceView.xaml: status, progress and messages of a TabletDataImportSourceViewModel.
    /// </summary>
    public partial class TabletDataImportSourceView : UserControl
    {
        /// <summary>
        /// The DataContext is supplied by the hosting view, so nothing is wired here.
        /// </summary>
        public TabletDataImportSourceView()
        {
            InitializeComponent();
        }
    }
}
