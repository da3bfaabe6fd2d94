/*
 * Copies the two API key password boxes into the view model whenever their text changes, since
 * PasswordBox.Password is not a dependency property and cannot be bound.
 */
using System.Windows;
using System.Windows.Controls;
using SpiroConnectPcSoftware.ViewModels.Settings;

namespace SpiroConnectPcSoftware.Views.Settings
{
    /// <summary>
    /// Interaction logic for SpirometryCaldemexSettingsView.xaml
    /// </summary>
    public partial class SpirometryCaldemexSettingsView : UserControl
    {
        public SpirometryCaldemexSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The cast requires DataContext to be a SpirometryCaldemexSettingsViewModel; any other
        /// type throws.
        /// </summary>
        private void ApiKeyId_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((SpirometryCaldemexSettingsViewModel)DataContext).CaldeMexApiKeyId = ApiKeyId.Password;
        }

        private void ApiKeySecret_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ((SpirometryCaldemexSettingsViewModel)DataContext).CaldeMexApiKeySecret = ApiKeySecret.Password;
        }
    }
}
