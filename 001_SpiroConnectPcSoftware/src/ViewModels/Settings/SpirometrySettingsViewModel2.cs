/*
 * Wraps the quality-check switches of SpirometrySettings for binding. Five checks are plain
 * pass-throughs to the model. The four inspiratory checks read back as false whenever the model's
 * expiratory-only mode is on, whatever value is stored. Expiratory-only mode is not set through
 * this class, so after it changes elsewhere, Refresh must be called to re-raise the notices for
 * the properties derived from it.
 */
using LorveTor.Common;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware.ViewModels.Settings
{
    public class SpirometrySettingsViewModel2 : GenericViewModel<SpirometrySettings>
    {
        public SpirometrySettingsViewModel2(SpirometrySettings spirometrySettings, IResourceProvider resourceProvider)
            : base(spirometrySettings)
        {

        }

        /// <summary>
        /// Parameterless constructor that pairs new spirometry settings with a resource provider
        /// over the application's resources.
        /// </summary>
        public SpirometrySettingsViewModel2()
            : this(new SpirometrySettings(""), new SpiroConnect.LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager))
        {
        }

        /// <summary>
        /// Raises notices only for the properties derived from ExpiratoryOnlyMode: its inverse and
        /// the four inspiratory checks. The five expiratory checks are left out because their
        /// getters never read that mode.
        /// </summary>
        public void Refresh()
        {
            NotifyPropertyChanged(() => this.ExpiratoryOnlyModeInv);

            NotifyPropertyChanged(() => this.QualityCheckSlowFillingEnabled);
            NotifyPropertyChanged(() => this.QualityCheckLowFinalInspEnabled);
            NotifyPropertyChanged(() => this.QualityCheckIncompleteInspEnabled);
            NotifyPropertyChanged(() => this.QualityCheckHesitationEnabled);
        }

        public bool QualityCheckSlowStartEnabled
        {
            get { return Model.QualityCheckSlowStartEnabled; }
            set
            {
                Model.QualityCheckSlowStartEnabled = value;
                NotifyPropertyChanged(() => QualityCheckSlowStartEnabled);
            }
        }

        public bool QualityCheckAbruptEndEnabled
        {
            get { return Model.QualityCheckAbruptEndEnabled; }
            set
            {
                Model.QualityCheckAbruptEndEnabled = value;
                NotifyPropertyChanged(() => QualityCheckAbruptEndEnabled);
            }
        }

        public bool QualityCheckPoorEffortEnabled
        {
            get { return Model.QualityCheckPoorEffortEnabled; }
            set
            {
                Model.QualityCheckPoorEffortEnabled = value;
                NotifyPropertyChanged(() => QualityCheckPoorEffortEnabled);
            }
        }

        public bool QualityCheckLowVolumeEnabled
        {
            get { return Model.QualityCheckLowVolumeEnabled; }
            set
            {
                Model.QualityCheckLowVolumeEnabled = value;
                NotifyPropertyChanged(() => QualityCheckLowVolumeEnabled);
            }
        }

        public bool QualityCheckPossibleCoughEnabled
        {
            get { return Model.QualityCheckPossibleCoughEnabled; }
            set
            {
                Model.QualityCheckPossibleCoughEnabled = value;
                NotifyPropertyChanged(() => QualityCheckPossibleCoughEnabled);
            }
        }

        /// <summary>
        /// The setter stores the raw choice even while expiratory-only mode hides it. For example,
        /// with a stored value of true and the mode on, the getter returns false. Once the mode is
        /// switched off and Refresh runs, the getter returns true again without the user re-ticking
        /// it.
        /// </summary>
        public bool QualityCheckHesitationEnabled
        {
            get { return Model.QualityCheckHesitationEnabled && !Model.ExpiratoryOnlyMode; }
            set
            {
                Model.QualityCheckHesitationEnabled = value;
                NotifyPropertyChanged(() => QualityCheckHesitationEnabled);
            }
        }

        public bool QualityCheckIncompleteInspEnabled
        {
            get { return Model.QualityCheckIncompleteInspEnabled  && !Model.ExpiratoryOnlyMode; }
            set
            {
                Model.QualityCheckIncompleteInspEnabled = value;
                NotifyPropertyChanged(() => QualityCheckIncompleteInspEnabled);
            }
        }

        public bool QualityCheckLowFinalInspEnabled
        {
            get { return Model.QualityCheckLowFinalInspEnabled && !Model.ExpiratoryOnlyMode; }
            set
            {
                Model.QualityCheckLowFinalInspEnabled = value;
                NotifyPropertyChanged(() => QualityCheckLowFinalInspEnabled);
            }
        }

        public bool QualityCheckSlowFillingEnabled
        {
            get { return Model.QualityCheckSlowFillingEnabled && !Model.ExpiratoryOnlyMode; }
            set
            {
                Model.QualityCheckSlowFillingEnabled = value;
                NotifyPropertyChanged(() => QualityCheckSlowFillingEnabled);
            }
        }
        /// <summary>
        /// Read-only inverse of ExpiratoryOnlyMode, true when the inspiratory checks are in effect.
        /// Because it has no setter, its change notice comes only from Refresh.
        /// </summary>
        public bool ExpiratoryOnlyModeInv
        {
            get { return !Model.ExpiratoryOnlyMode; }
        }

    }
}
