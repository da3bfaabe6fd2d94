/*
 * Window hosting the merge tool; it sets its supplied view model as DataContext and exposes a
 * method that closes the window when the tablet disconnects.
 */
using System.ComponentModel;
using System.Windows;
using SpiroConnectPcSoftware.ViewModels.MergeTool;

namespace SpiroConnectPcSoftware.Views.MergeTool;

/// <summary>
/// Interaction logic for MergeToolWindow.xaml
/// </summary>
public partial class MergeToolWindow : Window
{
    public MergeToolViewModel ViewModel { get; set; }

    public MergeToolWindow(MergeToolViewModel viewModel)
    {
        // ViewModel is assigned before InitializeComponent, while DataContext is set only after
        // the XAML has loaded.
        ViewModel = viewModel;
        InitializeComponent();

        DataContext = ViewModel;
    }

    private bool ClosingBecauseOfDisconnect;

    private void Window_Closing(object sender, CancelEventArgs e)
    {
    }

    public void CloseOnTabletDisconnect()
    {
        Close();
    }
}
