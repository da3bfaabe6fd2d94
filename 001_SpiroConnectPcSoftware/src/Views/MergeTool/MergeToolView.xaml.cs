/*
 * Code-behind for the merge tool view; dropping files onto its grid sets the view model's import
 * database path to the first dropped file.
 */
using System.Windows;
using System.Windows.Controls;
using SpiroConnectPcSoftware.ViewModels.MergeTool;

namespace SpiroConnectPcSoftware.Views.MergeTool;

/// <summary>
/// Interaction logic for MergeToolView.xaml
/// </summary>
public partial class MergeToolView : UserControl
{
    public MergeToolView()
    {
        InitializeComponent();
    }

    private void Grid_Drop(object sender, DragEventArgs e)
    {
        var filePaths = ((DataObject) e.Data).GetFileDropList();
        // An empty drop list leaves the current import path unchanged.
        if (filePaths.Count == 0) return;
        string filePath = filePaths[0];
        var viewModel = (MergeToolViewModel) DataContext;
        viewModel.ImportDbName = filePath;
    }
}
