/*
 * Modal password prompt whose DialogResult tells the caller, through ShowDialog, whether to
 * continue: true only after a matching password, false on cancel.
 */
using System.Windows;
using System.Windows.Controls;

namespace SpiroConnectPcSoftware
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : Window
    {
        /// <summary>
        /// Initialises a new instance of the PasswordWindow class
        /// </summary>
        public PasswordWindow()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog makes that call return false.
            this.DialogResult = false;
            this.Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // Exact, case-sensitive comparison with a fixed string.
            if (this.PasswordBox.Password == "<service-password>")
            {
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                // On a wrong password the window stays open so the user can retry.
                MessageBox.Show(SpiroConnect.Properties.Resources.PasswordIncorrect, "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}
