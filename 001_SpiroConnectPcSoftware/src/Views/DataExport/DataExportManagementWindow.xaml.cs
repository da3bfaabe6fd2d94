/*
 * Window that hosts data export management. The view model passed in becomes both a property and
 * the binding DataContext.
 */
using System.Windows;
using SpiroConnectPcSoftware.ViewModels.DataExport;

namespace SpiroConnectPcSoftware.Views.DataExport
{
    /// <summary>
    /// Interaction logic for DataExportManagementWindow.xaml
    /// </summary>
    public partial class DataExportManagementWindow : Window
    {
        public DataExportManagementViewModel DataExportManagementViewModel { get; set; }

        public DataExportManagementWindow(DataExportManagementViewModel dataExportManagementViewModel)
        {
            DataExportManagementViewModel = dataExportManagementViewModel;

            // The view model is stored before the XAML loads and becomes the DataContext only
            // afterwards.
            InitializeComponent();

            DataContext = DataExportManagementViewModel;
        }

        /// <summary>
        /// The parameterless constructor leaves both the view model property and DataContext null.
        /// </summary>
        public DataExportManagementWindow() : this(null)
        {
        }
    }
}
