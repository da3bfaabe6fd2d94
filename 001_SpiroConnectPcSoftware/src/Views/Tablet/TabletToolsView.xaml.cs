/*
 * Loads the tablet tools control's XAML; the code-behind adds nothing further.
 */
using System.Windows;
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Tablet
{
    /// <summary>
    /// Interaction logic for TabletToolsView.xaml
    /// </summary>
    public partial class TabletToolsView : UserControl
    {
        public TabletToolsView()
        {
            InitializeComponent();
        }

    }
}
