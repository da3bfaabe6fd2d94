/*
 * Code-behind of the DisplaySettingsView UserControl; construction only loads the layout declared
 * in its XAML.
 */
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Settings
{
    /// <summary>
    /// Interaction logic for DisplaySettingsView.xaml
    /// </summary>
    public partial class DisplaySettingsView : UserControl
    {
        public DisplaySettingsView()
        {
            InitializeComponent();
        }
    }
}
