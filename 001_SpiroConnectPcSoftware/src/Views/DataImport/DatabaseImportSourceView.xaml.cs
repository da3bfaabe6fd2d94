using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.DataImport
{
    /// <summary>
    /// Interaction logic for DatabaseImportSourceView.xaml: status, progress and messages of a DatabaseImportSourceViewModel.
    /// </summary>
    public partial class DatabaseImportSourceView : UserControl
    {
        /// <summary>
        /// The DataContext is supplied by the hosting view, so nothing is wired here.
        /// </summary>
        public DatabaseImportSourceView()
        {
            InitializeComponent();
        }
    }
}
