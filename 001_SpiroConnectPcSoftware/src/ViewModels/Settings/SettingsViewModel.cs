/*
 * Builds the settings window's root view model over one SpiroConnectSettings object, giving each
 * page its own child view model over the matching section and listening to all of them for change
 * notifications. OpenSettingsWindow drives the whole flow. It loads settings from the XML file,
 * lets the registry override the language, and shows the window modally. Only when the dialog is
 * confirmed and a change was seen does it copy the edited display parameters back, write the
 * language to the registry if it changed, save the file and ask for a restart.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Common;
using LorveTor.Common.ExceptionHandling;
using LorveTor.Wpf;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware.ViewModels.Settings
{
    public class SettingsViewModel : GenericViewModel<SpiroConnectSettings>
    {
        private bool isInServiceMode;

        public GeneralSettingsViewModel GeneralSettingsViewModel { get; set; }        
        public DisplaySettingsViewModel DisplaySettingsViewModel { get; set; }
        public SpirometrySettingsViewModel SpirometrySettingsViewModel { get; set; }
        public SpirometrySettingsViewModel2 SpirometrySettingsViewModel2 { get; set; }
        public DisplayParametersSettingsViewModel DisplayParametersSettingsViewModel { get; set; }
        public SpirometryPrintSettingsViewModel SpirometryPrintSettingsViewModel { get; set; }
        public SpirometryCaldemexSettingsViewModel SpirometryCaldemexSettingsViewModel { get; set; }

        /// <summary>
        /// Three children receive the same SpirometrySettings instance, and the general and display
        /// pages receive the same GeneralSettings, so an edit made on one page is seen by the
        /// others.
        /// </summary>
        public SettingsViewModel(SpiroConnectSettings spiroConnectSettings, IResourceProvider resourceProvider) : base(spiroConnectSettings)
        {            
            GeneralSettingsViewModel = new GeneralSettingsViewModel(spiroConnectSettings.GeneralSettings);
            DisplaySettingsViewModel = new DisplaySettingsViewModel(spiroConnectSettings.DisplaySettings, spiroConnectSettings.GeneralSettings, resourceProvider);
            SpirometrySettingsViewModel = new SpirometrySettingsViewModel(spiroConnectSettings.SpirometrySettings, resourceProvider);
            SpirometrySettingsViewModel2 = new SpirometrySettingsViewModel2(spiroConnectSettings.SpirometrySettings, resourceProvider);
            DisplayParametersSettingsViewModel = new DisplayParametersSettingsViewModel(spiroConnectSettings.SpirometrySettings, resourceProvider);
            SpirometryPrintSettingsViewModel = new SpirometryPrintSettingsViewModel(spiroConnectSettings.SpirometryPrintSettings, resourceProvider);
            SpirometryCaldemexSettingsViewModel = new SpirometryCaldemexSettingsViewModel(spiroConnectSettings.SpirometryCaldemexSettings, resourceProvider);
            // Every child reports into the same handler, which is the only place in this class
            // that sets ChangesDetected.
            GeneralSettingsViewModel.PropertyChanged += SettingsViewModelOnPropertyChanged;
            DisplaySettingsViewModel.PropertyChanged += SettingsViewModelOnPropertyChanged;
            SpirometrySettingsViewModel.PropertyChanged += SettingsViewModelOnPropertyChanged;
            SpirometrySettingsViewModel2.PropertyChanged += SettingsViewModelOnPropertyChanged;
            DisplayParametersSettingsViewModel.PropertyChanged += SettingsViewModelOnPropertyChanged;
            SpirometryPrintSettingsViewModel.PropertyChanged += SettingsViewModelOnPropertyChanged;
            SpirometryCaldemexSettingsViewModel.PropertyChanged += SettingsViewModelOnPropertyChanged;
        }

        private void SettingsViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Any notification from any child counts as a change, including one raised without a
            // real value change, such as setting IsInServiceMode below.
            ChangesDetected = true;

            // Whichever child raises ExpiratoryOnlyMode, the second spirometry page is refreshed
            // so that it reflects the new mode.
            if (propertyChangedEventArgs.PropertyName == "ExpiratoryOnlyMode")
            {
                SpirometrySettingsViewModel2.Refresh();
            }
        }

        /// <summary>
        /// Read by OpenSettingsWindow after the dialog closes; if it is still false, nothing is
        /// written back or saved, even when OK was pressed.
        /// </summary>
        public bool ChangesDetected { get; set; }

        public event EventHandler CloseWindow;

        public SettingsViewModel() : this(new SpiroConnectSettings(), new SpiroConnect.LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager))
        {
            // AcceptChangesCommand is assigned only in this parameterless constructor; the
            // two-argument constructor used by OpenSettingsWindow does not assign it.
            AcceptChangesCommand = new RelayCommand(NotifyWindowClose, () => true);
        }

        /// <summary>
        /// Copies each forced and relaxed parameter value from the display-parameters page into the
        /// settings' DisplayParameters, then raises CloseWindow if anyone has subscribed.
        /// </summary>
        private void NotifyWindowClose()
        {
            foreach (DisplayParameter edit in DisplayParametersSettingsViewModel.ForcedParameters)
            {
                Model.SpirometrySettings.DisplayParameters[edit.Parameter] = edit.Value;
            }
            foreach (DisplayParameter edit in DisplayParametersSettingsViewModel.RelaxedParameters)
            {
                Model.SpirometrySettings.DisplayParameters[edit.Parameter] = edit.Value;
            }
            if (CloseWindow != null)
            {
                CloseWindow(this, new EventArgs());
            }
        }

        public bool IsInServiceMode
        {
            get { return isInServiceMode; }
            set
            {
                isInServiceMode = value;
                NotifyPropertyChanged(() => IsInServiceMode);
                // Passing the flag on makes the general page raise PropertyChanged, so switching
                // service mode also sets ChangesDetected.
                GeneralSettingsViewModel.IsInServiceMode = value;
            }
        }

        public ICommand AcceptChangesCommand { get; protected set; }

        /// <summary>
        /// Performs the same copy as NotifyWindowClose but checks each key first, adding parameters
        /// that are not yet in DisplayParameters and overwriting those that are. If a parameter
        /// appears in both lists, the relaxed value is written last and wins.
        /// </summary>
        public void Update()
        {
            foreach (DisplayParameter edit in DisplayParametersSettingsViewModel.ForcedParameters)
            {
                if (Model.SpirometrySettings.DisplayParameters.ContainsKey(edit.Parameter))
                {
                    Model.SpirometrySettings.DisplayParameters[edit.Parameter] = edit.Value;
                }
                else
                {
                    Model.SpirometrySettings.DisplayParameters.Add(edit.Parameter, edit.Value);
                }
            }
            foreach (DisplayParameter edit in DisplayParametersSettingsViewModel.RelaxedParameters)
            {
                if (Model.SpirometrySettings.DisplayParameters.ContainsKey(edit.Parameter))
                {
                    Model.SpirometrySettings.DisplayParameters[edit.Parameter] = edit.Value;
                }
                else
                {
                    Model.SpirometrySettings.DisplayParameters.Add(edit.Parameter, edit.Value);
                }
            }
        }

        public static SpiroConnectSettings OpenSettingsWindow(IResourceProvider resourceProvider, IExceptionReporter exceptionReporter)
        {
            SpiroConnectSettingsXmlFileStorage fileStorage = new SpiroConnectSettingsXmlFileStorage(SpiroConnectSettings.GetFilePath());
            SpiroConnectSettings settings = fileStorage.Load();

            // A non-empty registry language overrides the file's value; a failed read is reported
            // and the file's value is kept.
            try
            {
                string language = SpiroConnectSettings.ReadUiCultureFromRegistry();
                if (!string.IsNullOrEmpty(language))
                {
                    settings.GeneralSettings.UiCulture = language;
                }
            }
            catch (Exception exception)
            {
                exceptionReporter.ReportException(resourceProvider.GetString("LanguageRegistryReadError"), exception);
            }

            // Captured after the registry override, so the later comparison writes to the registry
            // only when the user actually picked another language.
            string oldUiCulture = settings.GeneralSettings.UiCulture;

            SettingsViewModel viewModel = new SettingsViewModel(settings, resourceProvider);

            var win = new Views.Settings.SettingsWindow(viewModel);

            // ShowDialog returns a nullable bool, so a window closed without a result counts as a
            // cancel, and so does OK with no change notifications.
            if (win.ShowDialog() == true && viewModel.ChangesDetected == true)
            {
                viewModel.Update();

                try
                {
                    // A failed registry write is reported but does not stop the file save below.
                    if (settings.GeneralSettings.UiCulture != oldUiCulture)
                    {
                        SpiroConnectSettings.WriteUiCultureToRegistry(settings.GeneralSettings.UiCulture);
                    }
                }
                catch (Exception exception)
                {
                    exceptionReporter.ReportException(resourceProvider.GetString("LanguageRegistryWriteError"), exception);
                }

                try
                {
                    fileStorage.Save(settings);
                }
                catch (Exception exception)
                {
                    exceptionReporter.ReportException(resourceProvider.GetString("SettingsSaveError"), exception);
                    // A failed save returns null, which looks the same to the caller as a cancel.
                    return null;
                }

                // The restart prompt is shown after every successful save, even when only a
                // non-language setting changed.
                MessageBox.Show(resourceProvider.GetString("SoftwareRestartRequired"), "", MessageBoxButton.OK, MessageBoxImage.Warning);

                return settings;
            }

            return null;
        }
    }
}
