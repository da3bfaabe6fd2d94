using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views
{
    /// <summary>
    /// Interaction logic for StartupView.xaml: shows the start-up step in progress
    /// </summary>
    public partial class StartupView : UserControl
    {
        /// <summary>
        /// Initialises a new instance of the StartupView class.
        /// </summary>
        public StartupView()
        {
            InitializeComponent();
        }
    }
}
