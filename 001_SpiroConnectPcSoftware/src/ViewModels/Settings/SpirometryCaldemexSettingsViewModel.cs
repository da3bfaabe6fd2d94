/*
 * Exposes the CaldeMex API key id and secret from the settings model for binding. It also exposes
 * a flag that says whether both values are filled in, and a command that clears them. Each
 * credential setter writes straight to the model, then raises its own change notice plus the
 * flag's notice. As a result, the view's configured state follows every edit, including the
 * clearing done through RemoveCredentialsCommand.
 */
using System.Windows.Input;
using LorveTor.Common;
using LorveTor.Wpf.Mvvm;

using SpiroConnect.Common.Settings;

using IO = System.IO;

namespace SpiroConnectPcSoftware.ViewModels.Settings
{
    public class SpirometryCaldemexSettingsViewModel : GenericViewModel<SpirometryCaldemexSettings>
    {
        private readonly IResourceProvider resourceProvider;

        public ICommand RemoveCredentialsCommand { get; set; }

        public SpirometryCaldemexSettingsViewModel(SpirometryCaldemexSettings model, IResourceProvider resourceProvider)
        : base(model)
        {
            this.resourceProvider = resourceProvider;
            this.RemoveCredentialsCommand = new RelayCommand(this.RemoveCredentials);
        }

        #region Ctors

        /// <summary>
        /// Parameterless constructor that pairs a default SpirometryCaldemexSettings with a
        /// resource provider over the application's resources.
        /// </summary>
        public SpirometryCaldemexSettingsViewModel()
            : this(new SpirometryCaldemexSettings(), new SpiroConnect.LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager))
        {
        }

        #endregion

        /// <summary>
        /// Setting both values through the properties raises the change notices, so
        /// CaldeMexApi_IsConfigured turns false in the view.
        /// </summary>
        public virtual void RemoveCredentials()
        {
            this.CaldeMexApiKeyId = null;
            this.CaldeMexApiKeySecret = null;
        }

        #region CaldeMexApiKeyId

        public bool CaldeMexApi_IsConfigured
        {
            get
            {
                // Both values need at least one non-whitespace character. For example, an id of
                // "abc" with a secret of "   " gives false, and null for either value also gives
                // false.
                if (!string.IsNullOrWhiteSpace(this.CaldeMexApiKeyId) && !string.IsNullOrWhiteSpace(this.CaldeMexApiKeySecret))
                    return true;
                return false;
            }
        }

        public string CaldeMexApiKeyId
            {
            get { return Model.CaldeMexApiKeyId; }
            set
            {
                Model.CaldeMexApiKeyId = value;
                // CaldeMexApi_IsConfigured depends on this value, so it has to be raised along with
                // it.
                NotifyPropertyChanged(() => CaldeMexApiKeyId);
                NotifyPropertyChanged(() => CaldeMexApi_IsConfigured);
            }
        }

        #endregion

        #region CaldeMexApiKeySecret

        public string CaldeMexApiKeySecret
        {
            get { return Model.CaldeMexApiKeySecret; }
            set
            {
                Model.CaldeMexApiKeySecret = value;
                NotifyPropertyChanged(() => CaldeMexApiKeySecret);
                // Same pairing as the key id setter: the configured flag is computed from both
                // values, so an edit to either one must refresh it.
                NotifyPropertyChanged(() => CaldeMexApi_IsConfigured);
            }
        }

        #endregion

    }
}
