/*
 * Shows a SettingsViewModel for editing and closes with a true DialogResult when the button is
 * clicked. Pressing exactly Shift+F10 opens a password dialog, and only a true result from it
 * flips the view model's service mode on or off.
 */
using System.Windows;
using System.Windows.Input;
using SpiroConnect;
using SpiroConnect.Common.Settings;
using SpiroConnectPcSoftware.ViewModels.Settings;

namespace SpiroConnectPcSoftware.Views.Settings
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow(SettingsViewModel settingsViewModel)
        {
            // DataContext is set before InitializeComponent, so bindings resolve against the view
            // model from the start.
            DataContext = settingsViewModel;
            InitializeComponent();
        }

        // Keep the designer happy
        public SettingsWindow() : this( new SettingsViewModel(new SpiroConnectSettings(), new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager)))
        {
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // WPF reports F10 as Key.System with the real key in SystemKey, so both are checked;
            // Modifiers must equal Shift alone, so Ctrl+Shift+F10 does not match.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Shift & e.Key == Key.System & e.SystemKey == Key.F10)
            {
                var passwordDialog = new PasswordWindow();
                var result = passwordDialog.ShowDialog();
                // ShowDialog returns bool?, so a false or null result leaves service mode
                // unchanged.
                if (result == true)
                {
                    // If the DataContext is not a SettingsViewModel, the password is accepted but
                    // nothing is toggled.
                    if (DataContext is SettingsViewModel settingsViewModel)
                    {
                        settingsViewModel.IsInServiceMode = !settingsViewModel.IsInServiceMode;
                    }
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
