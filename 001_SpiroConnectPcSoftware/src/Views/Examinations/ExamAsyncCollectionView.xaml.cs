using System.Windows;
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Examinations
{
    public partial class ExamAsyncCollectionView : UserControl
    {
        public ExamAsyncCollectionView()
        {
            InitializeComponent();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            dataGrid.SelectAll();
            // Moves focus from the button to the grid so the selection shows as active.
            dataGrid.Focus();
        }
    }
}
