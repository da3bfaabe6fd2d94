/*
 * Wraps SpirometryPrintSettings for binding: the report title, the sign line, and four flags that
 * choose which result sections appear on the printout. Each property reads from the model. On set,
 * it writes to the model and raises its own change notice. No property depends on another, so
 * nothing else is refreshed.
 */
using LorveTor.Common;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware.ViewModels.Settings
{
    public class SpirometryPrintSettingsViewModel : GenericViewModel<SpirometryPrintSettings>
    {
        private readonly IResourceProvider resourceProvider;

        public SpirometryPrintSettingsViewModel(SpirometryPrintSettings model, IResourceProvider resourceProvider)
        : base(model)
        {
            this.resourceProvider = resourceProvider;
        }

        #region Ctors

        /// <summary>
        /// Parameterless constructor that pairs new print settings with a resource provider over
        /// the application's resources and then runs the main constructor.
        /// </summary>
        public SpirometryPrintSettingsViewModel()
            : this(new SpirometryPrintSettings(""), new SpiroConnect.LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager))
        {
        }

           #endregion

        public string ReportTitle
        {
            get { return Model.ReportTitle; }
            set
            {
                Model.ReportTitle = value;
                // The notice is raised on every set, even when the new value equals the old one;
                // the other properties below behave the same way.
                NotifyPropertyChanged(() => ReportTitle);
            }
        }

        public string ReportSignLine
        {
            get { return Model.ReportSignLine; }
            set
            {
                Model.ReportSignLine = value;
                NotifyPropertyChanged(() => ReportSignLine);
            }
        }

        public bool ShowAcceptanceResult
        {
            get { return Model.ShowAcceptanceResult; }
            set
            {
                Model.ShowAcceptanceResult = value;
                NotifyPropertyChanged(() => ShowAcceptanceResult);
            }
        }

        public bool ShowVariability
        {
            get { return Model.ShowVariability; }
            set
            {
                Model.ShowVariability = value;
                NotifyPropertyChanged(() => ShowVariability);
            }
        }

        public bool ShowInterpretation
        {
            get { return Model.ShowInterpretation; }
            set
            {
                Model.ShowInterpretation = value;
                NotifyPropertyChanged(() => ShowInterpretation);
            }
        }

        public bool ShowTrend
        {
            get { return Model.ShowTrend; }
            set
            {
                Model.ShowTrend = value;
                NotifyPropertyChanged(() => ShowTrend);
            }
        }

    }
}
