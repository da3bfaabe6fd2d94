using System.Windows;

namespace SpiroConnectPcSoftware.Views
{
    /// <summary>
    /// A dialog that shows its DataContext through the DataTemplates of PopupTemplates.xaml.
    /// </summary>
    public partial class PopupWindow : Window
    {
        public PopupWindow()
        {
            InitializeComponent();
        }
    }
}
