/*
 * Code-behind of the SpirometrySettingsView2 UserControl; its constructor only loads the layout
 * declared in its XAML.
 */
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Settings
{
    /// <summary>
    /// Interaction logic for SpirometrySettingsView2.xaml
    /// </summary>
    public partial class SpirometrySettingsView2 : UserControl
    {
        public SpirometrySettingsView2()
        {
            InitializeComponent();
        }
    }
}
