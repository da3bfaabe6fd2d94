/*
 * Wraps GeneralSettings for the settings window and adds a service-mode flag that is held only in
 * the view model, not in the settings, and that raises a change notification every time it is set.
 */
using LorveTor.Wpf;
using LorveTor.Wpf.Mvvm;

namespace SpiroConnectPcSoftware.ViewModels.Settings
{
    using SpiroConnect.Common.Settings;

    public class GeneralSettingsViewModel : GenericViewModel<GeneralSettings>
    {
        private bool isInServiceMode;

        public bool IsInServiceMode
        {
            get { return isInServiceMode; }
            set
            {
                isInServiceMode = value;
                NotifyPropertyChanged(() => IsInServiceMode);
            }
        }

        public GeneralSettingsViewModel(GeneralSettings generalSettings) : base(generalSettings)
        {
        }

        public GeneralSettingsViewModel() : this(new GeneralSettings())
        {
        }
    }
}
