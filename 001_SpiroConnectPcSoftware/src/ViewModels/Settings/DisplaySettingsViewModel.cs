/*
 * Presents the display options as lists of key/text pairs for selection controls, and maps the
 * chosen pair onto stored settings. Date format, date separator and the height, weight and flow
 * units live on the DisplaySettings model. The language code is kept on a separate GeneralSettings
 * object that is passed in alongside it. Each Selected property getter looks up the pair whose key
 * equals the stored value, and each setter stores only the key and raises a change notification,
 * so the lists themselves stay fixed after construction.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Units;
using LorveTor.Wpf;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware.ViewModels.Settings
{
    public class DisplaySettingsViewModel : GenericViewModel<DisplaySettings>
    {
        /// <summary>
        /// Language codes are paired with fixed English labels; unlike the other lists, these
        /// labels are not taken from the resource provider.
        /// </summary>
        public ICollection<KeyValuePair<string, string>> Languages { get; set; }

        /// <summary>
        /// Holds the language code; SettingsViewModel passes the same GeneralSettings instance it
        /// gives to GeneralSettingsViewModel, so a language chosen here is visible there and is
        /// what gets saved.
        /// </summary>
        private readonly GeneralSettings generalSettings;

        public DisplaySettingsViewModel(DisplaySettings displaySettings, GeneralSettings generalSettings, IResourceProvider resourceProvider) : base(displaySettings)
        {
            this.generalSettings = generalSettings;
            var resource = resourceProvider;
            Languages = new ObservableCollection<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("en", "English"),
                new KeyValuePair<string, string>("nl", "Dutch"),
                new KeyValuePair<string, string>("fr", "French (French Parameters)"),
                new KeyValuePair<string, string>("fr-MC", "French (International Parameters)"),
                new KeyValuePair<string, string>("pl", "Polish"),
                new KeyValuePair<string, string>("sr", "Serbian"),
                new KeyValuePair<string, string>("ru", "Russian"),
            };
            // Labels for this list and the ones after it are looked up once here, so they stay in
            // the culture the provider used when this object was built.
            DateDisplayFormatTypes = new ObservableCollection<KeyValuePair<DateDisplayFormat, string>>()
            {
                new KeyValuePair<DateDisplayFormat, string>(DateDisplayFormat.American, resource.GetString("DateFormatUs")),
                new KeyValuePair<DateDisplayFormat, string>(DateDisplayFormat.European, resource.GetString("DateFormatEu")),
                new KeyValuePair<DateDisplayFormat, string>(DateDisplayFormat.Universal, resource.GetString("DateFormatUni")),
            };
            DateSeparatorTypes = new ObservableCollection<KeyValuePair<DateDisplaySeparator, string>>()
            {
                new KeyValuePair<DateDisplaySeparator, string>(DateDisplaySeparator.Slash, resource.GetString("DateSeperatorSlash")),
                new KeyValuePair<DateDisplaySeparator, string>(DateDisplaySeparator.Dash, resource.GetString("DateSeperatorDash")),
                new KeyValuePair<DateDisplaySeparator, string>(DateDisplaySeparator.Dot, resource.GetString("DateSeperatorDot")),
            };
            HeightUnitTypes = new ObservableCollection<KeyValuePair<HeightUnit, string>>()
            {
                new KeyValuePair<HeightUnit, string>(HeightUnit.Cm, resource.GetString("HeightCm")),
                new KeyValuePair<HeightUnit, string>(HeightUnit.Inches, resource.GetString("HeightInches")),
            };
            WeightUnitTypes = new ObservableCollection<KeyValuePair<WeightUnit, string>>()
            {
                new KeyValuePair<WeightUnit, string>(WeightUnit.Kg, resource.GetString("WeightKg")),
                new KeyValuePair<WeightUnit, string>(WeightUnit.Lbs, resource.GetString("WeightLbs")),
            };
            FlowUnitTypes = new ObservableCollection<KeyValuePair<FlowUnit, string>>()
            {
                new KeyValuePair<FlowUnit, string>(FlowUnit.Lps, resource.GetString("UnitsShortFormLps")),
                new KeyValuePair<FlowUnit, string>(FlowUnit.Lpm, resource.GetString("UnitsShortFormLpm")),
            };
        }

        /// <summary>
        /// The parameterless form builds its own empty settings objects and a provider over the
        /// application's resource manager, so nothing it edits is shared with other view models.
        /// </summary>
        public DisplaySettingsViewModel() : this(new DisplaySettings(string.Empty), new GeneralSettings(), new SpiroConnect.LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager))
        {
        }

        public KeyValuePair<string, string> SelectedLanguage
        {
            // A code not in the list, such as "de" or null, makes FirstOrDefault return the
            // default pair with null key and text, so no language appears selected.
            get { return Languages.FirstOrDefault(d => d.Key == generalSettings.UiCulture); }
            set
            {
                generalSettings.UiCulture = value.Key;
                // The notification names Languages; SettingsViewModel treats any notification from
                // this object as a change, whatever the property name.
                NotifyPropertyChanged(() => Languages);
            }
        }

        public ICollection<KeyValuePair<DateDisplayFormat, string>> DateDisplayFormatTypes { get; set; }

        public KeyValuePair<DateDisplayFormat, string> SelectedDateDisplayFormatType
        {
            // If the stored format matches no listed key, the result is the default pair, holding
            // the enum's zero value and null text.
            get { return DateDisplayFormatTypes.FirstOrDefault(d => d.Key == Model.DateFormat); }
            set
            {
                Model.DateFormat = value.Key;
                // Raising this notification is what lets SettingsViewModel set ChangesDetected,
                // which decides whether the settings are saved at all.
                NotifyPropertyChanged(() => SelectedDateDisplayFormatType);
            }
        }

        public ICollection<KeyValuePair<DateDisplaySeparator, string>> DateSeparatorTypes { get; set; }

        public KeyValuePair<DateDisplaySeparator, string> SelectedDateSeparatorType
        {
            get { return DateSeparatorTypes.FirstOrDefault(d => d.Key == Model.DateSeparator); }
            set
            {
                Model.DateSeparator = value.Key;
                NotifyPropertyChanged(() => SelectedDateSeparatorType);
            }
        }

        public ICollection<KeyValuePair<HeightUnit, string>> HeightUnitTypes { get; set; }

        public KeyValuePair<HeightUnit, string> SelectedHeightUnitType
        {
            get { return HeightUnitTypes.FirstOrDefault(d => d.Key == Model.HeightUnits); }
            set
            {
                Model.HeightUnits = value.Key;
                NotifyPropertyChanged(() => SelectedHeightUnitType);
            }
        }

        public ICollection<KeyValuePair<WeightUnit, string>> WeightUnitTypes { get; set; }

        public KeyValuePair<WeightUnit, string> SelectedWeightUnitType
        {
            get { return WeightUnitTypes.FirstOrDefault(d => d.Key == Model.WeightUnits); }
            set
            {
                Model.WeightUnits = value.Key;
                NotifyPropertyChanged(() => SelectedWeightUnitType);
            }
        }

        public ICollection<KeyValuePair<FlowUnit, string>> FlowUnitTypes { get; set; }

        public KeyValuePair<FlowUnit, string> SelectedFlowUnitType
        {
            get { return FlowUnitTypes.FirstOrDefault(d => d.Key == Model.FlowUnits); }
            set
            {
                // Only the enum key is stored; the short-form text in the pair is for display
                // only.
                Model.FlowUnits = value.Key;
                NotifyPropertyChanged(() => SelectedFlowUnitType);
            }
        }
    }
}
