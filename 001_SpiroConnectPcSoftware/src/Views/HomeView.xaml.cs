using System.Windows.Controls;
using SpiroConnectPcSoftware.ViewModels.Modules;

namespace SpiroConnectPcSoftware.Views
{
    /// <summary>
    /// Interaction logic for HomeView.xaml
    /// </summary>
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// Initialises a new instance of the HomeView class.
        /// </summary>
        public HomeView()
        {
            // There is no code-behind logic; the view consists only of its markup.
            InitializeComponent();
        }
    }
}
