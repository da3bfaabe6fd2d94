/*
 * Code-behind of the SpirometrySettingsView UserControl; its constructor only loads the layout
 * declared in its XAML.
 */
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Settings
{
    /// <summary>
    /// Interaction logic for SpirometrySettingsView.xaml
    /// </summary>
    public partial class SpirometrySettingsView : UserControl
    {
        public SpirometrySettingsView()
        {
            InitializeComponent();
        }
    }
}
