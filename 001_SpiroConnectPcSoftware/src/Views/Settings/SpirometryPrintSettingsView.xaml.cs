/*
 * Code-behind of the SpirometryPrintSettingsView UserControl; its constructor only loads the
 * layout declared in its XAML.
 */
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Settings
{
    /// <summary>
    /// Interaction logic for SpirometryPrintSettingsView.xaml
    /// </summary>
    public partial class SpirometryPrintSettingsView : UserControl
    {
        public SpirometryPrintSettingsView()
        {
            InitializeComponent();
        }
    }
}
