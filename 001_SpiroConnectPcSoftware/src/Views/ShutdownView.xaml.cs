using System.Windows;
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views
{
    /// <summary>
    /// Interaction logic for ShutdownView.xaml
    /// </summary>
    public partial class ShutdownView : UserControl
    {
        /// <summary>
        /// Initialises a new instance of the ShutdownView class
        /// </summary>
        public ShutdownView()
        {
            // There is no code-behind logic; the view consists only of its markup.
            InitializeComponent();
        }
    }
}
