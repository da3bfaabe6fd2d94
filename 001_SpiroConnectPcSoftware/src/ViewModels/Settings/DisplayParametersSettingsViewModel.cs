/*
 * Builds two checklists of spirometry parameters that the user can show or hide, one for forced
 * tests and one for relaxed tests, from the settings model. The constructor walks every
 * SpirometryParameter value, looks up its properties and drops debug parameters. It wraps each
 * kept parameter in a DisplayParameter whose tick comes from Model.DisplayParameters and whose
 * label comes from the resource provider. Each list is sorted by display index and exposed as an
 * observable collection. Every DisplayParameter's change event goes to one handler, which raises
 * change notices for both collections.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using LorveTor.Business.Spirometry;
using LorveTor.Common;
using LorveTor.Wpf.Mvvm;

using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware.ViewModels.Settings
{
    /// <summary>
    /// One row of a checklist: the parameter, its label, whether it is ticked, and where it sorts.
    /// Only Value raises a change notice; setting the other properties raises nothing.
    /// </summary>
    public class DisplayParameter : NotifyableObjectBase
    {
        private bool value;

        public SpirometryParameter Parameter { get; set; }

        public string LocalizedName { get; set; }

        public bool Value
        {
            get { return value; }
            // This notice is what reaches DisplayParamOnPropertyChanged in the owning view model,
            // because that handler is subscribed to each row's PropertyChanged.
            set { this.value = value; NotifyPropertyChanged(() => Value); }
        }

        public uint DisplayIndex { get; set; }

        public DisplayParameter(SpirometryParameter parameter, string localizedName, bool value, uint displayIndex)
        {
            Parameter = parameter;
            LocalizedName = localizedName;
            Value = value;
            DisplayIndex = displayIndex;
        }
    }

    public class DisplayParametersSettingsViewModel : GenericViewModel<SpirometrySettings>
    {

        public ICollection<DisplayParameter> ForcedParameters
        {
            get;
            set;
        }

        public ICollection<DisplayParameter> RelaxedParameters
        {
            get;
            set;
        }

        public DisplayParametersSettingsViewModel(SpirometrySettings model, IResourceProvider resourceProvider)
        : base(model)
        {
            var ip = resourceProvider;

            // Prepare repared parameter set
            var forcedParams = new List<DisplayParameter>();

            foreach (SpirometryParameter param in Enum.GetValues(typeof(SpirometryParameter)))
            {
                var info = ParameterProperties.GetInfo(param);
                if (info.TestType == ParameterType.Forced && !info.IsDebugParameter)
                {
                    // The resource key is "Param" plus the enum member name, so Vc looks up
                    // "ParamVc".
                    var localizedString = ip.GetString("Param" + param.ToString());
                    var displayParam =
                    new DisplayParameter(param, localizedString, Model.DisplayParameters[param], (uint)info.DisplayIndex);
                    displayParam.PropertyChanged += DisplayParamOnPropertyChanged;
                    forcedParams.Add(displayParam);
                }

                // Vc is added to the forced list whatever its test type or debug flag, and the
                // relaxed loop below skips it, so it appears only under forced tests.
                if (param == SpirometryParameter.Vc)
                {
                    var localizedString = ip.GetString("Param" + param.ToString());
                    var displayParam =
                    new DisplayParameter(param, localizedString, Model.DisplayParameters[param], (uint)info.DisplayIndex);
                    displayParam.PropertyChanged += DisplayParamOnPropertyChanged;
                    forcedParams.Add(displayParam);
                }
            }

            // OrderBy is stable, so parameters that share a display index keep their enum order.
            ForcedParameters = new ObservableCollection<DisplayParameter>(forcedParams.OrderBy(o => o.DisplayIndex));

            var relaxedParams = new List<DisplayParameter>();
            foreach (SpirometryParameter param in Enum.GetValues(typeof(SpirometryParameter)))
            {
                //Ignore VC...
                if (param == SpirometryParameter.Vc)
                    continue;

                var info = ParameterProperties.GetInfo(param);
                // Only relaxed-type parameters pass this check, so forced parameters never reach
                // the relaxed list even when they are not debug parameters.
                if (info.TestType == ParameterType.Relaxed)
                {
                    if (info.IsDebugParameter)
                        continue; //< Skip debug parameters

                    var localizedString = ip.GetString("Param" + param.ToString());
                    var displayParam =
                    new DisplayParameter(param, localizedString, Model.DisplayParameters[param], (uint)info.DisplayIndex);
                    displayParam.PropertyChanged += DisplayParamOnPropertyChanged;
                    relaxedParams.Add(displayParam);
                }
            }
            RelaxedParameters = new ObservableCollection<DisplayParameter>(relaxedParams.OrderBy(o => o.DisplayIndex));

        }

        private void DisplayParamOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Ugly: Since as we exit the edit box we are behind a sorted collection, we refresh both view so we don't have to figure out which one to refresh only
            NotifyPropertyChanged(() => RelaxedParameters);
            NotifyPropertyChanged(() => ForcedParameters);
        }
        /// <summary>
        /// Parameterless constructor that pairs a new SpirometrySettings with a resource provider
        /// over the application's resources and then runs the full constructor.
        /// </summary>
        public DisplayParametersSettingsViewModel()
            : this(new SpirometrySettings(""), new SpiroConnect.LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager))
        {
        }

    }
}
