/*
 * Code-behind for a grid of examinations. The select-all button selects every row and then focuses
 * the grid. Each change of selection is passed to the view model bound as DataContext.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SpiroConnectPcSoftware.ViewModels.Examinations;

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
            // Moves keyboard focus to the grid after all rows are selected.
            dataGrid.Focus();
        }

        /// <summary>
        /// Passes the grid's selected rows to the view model's SelectionChangedCommand, which takes
        /// them as an ObservableCollection of objects.
        /// </summary>
        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var viewModel = DataContext as ExaminationAsyncCollectionViewModel;
            // Selection changes are ignored while DataContext is not this view model type.
            if (viewModel != null)
            {
                viewModel.SelectionChangedCommand.Execute(new ObservableCollection<object>(dataGrid.SelectedItems.Cast<object>()));
            }
        }
    }
}
