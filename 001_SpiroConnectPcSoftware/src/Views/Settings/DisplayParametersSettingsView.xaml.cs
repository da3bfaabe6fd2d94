/*
 * Code-behind of the DisplayParametersSettingsView UserControl; its constructor only loads the
 * control's XAML layout.
 */
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Settings
{
    /// <summary>
    /// Interaction logic for DisplayParametersSettingsView.xaml
    /// </summary>
    public partial class DisplayParametersSettingsView : UserControl
    {
        public DisplayParametersSettingsView()
        {
            InitializeComponent();
        }
    }
}
