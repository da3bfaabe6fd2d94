/*
 * Base view model that wraps one ITest for display. It holds the test's display measurements,
 * which the owning list view model replaces whenever the values are recalculated. It turns the
 * stage, date and best flags into text through the resource provider, date formatter and
 * TestFormatter, and builds the variability text with VariabilitySummaryGenerator from the current
 * measurements. Its virtual members are empty or hold plain values here, so subclasses can replace
 * them.
 */
using LorveTor.Business;
using System;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Results;
using System.Collections.ObjectModel;
using LorveTor.Common.DateFormatting;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
// ReSharper disable InconsistentNaming
// ReSharper disable RedundantArgumentName
namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    using System.IO.Packaging;

    using LorveTor.Business.Spirometry.Display;
    using LorveTor.Common;
    using Business = LorveTor.Business;

    public class TestViewModel : GenericViewModel<ITest>
    {
        private readonly DateTimeFormatter dateTimeFormatter;
        /// <summary>
        /// Protected so subclasses can fetch localised strings with the same provider used for the
        /// stage names.
        /// </summary>
        protected readonly IResourceProvider ResourceProvider;
        /// <summary>
        /// Used only by DisplayVar to build the printed variability text.
        /// </summary>
        private readonly VariabilitySummaryGenerator _variabilitySummaryGenerator;
        private ObservableCollection<DisplayMeasurement> displayMeasurementCollection = null;
        private Business.Spirometry.Display.TestFormatter _testFormatter = null;
        private bool showGuidance = false;
        private bool overrideChecked = false;
        private bool excludeChecked = false;
        private bool allowOverride = false;
        /// <summary>
        /// Exclusion is allowed by default, override is not.
        /// </summary>
        private bool allowExclude = true;
        public TestViewModel(ITest test, DateTimeFormatter dateTimeFormatter, IResourceProvider resourceProvider, VariabilitySummaryGenerator variabilitySummaryGenerator)
            : base(test)
        {
            this.dateTimeFormatter = dateTimeFormatter;
            ResourceProvider = resourceProvider;
            // Starts with an empty collection rather than null, so DisplayVar and bindings have
            // something to read before measurements are assigned.
            DisplayMeasurementCollection = new ObservableCollection<DisplayMeasurement>();
            _testFormatter = new TestFormatter(resourceProvider);
            _variabilitySummaryGenerator = variabilitySummaryGenerator;
        }

        /// <summary>
        /// Setting it always raises a change, even with the same instance, because the list view
        /// model updates the measurements by assigning a whole new collection.
        /// </summary>
        public ObservableCollection<DisplayMeasurement> DisplayMeasurementCollection
        {
            get
            {
                return displayMeasurementCollection;
            }
            set
            {
                displayMeasurementCollection = value;
                NotifyPropertyChanged(() => DisplayMeasurementCollection);
            }
        }

        public virtual string Name
        {
            get
            {
                return "Test";
            }
        }

        public virtual void Show()
        {
        }
        public virtual void RefreshModel() 
        {
            this.NotifyPropertyChanged(""); 
        }
        /// <summary>
        /// Stage 0 gives the "Base" resource string; any other stage gives the "PostBd" string plus
        /// a space and the number, for example stage 2 gives "PostBd" text followed by " 2".
        /// </summary>
        public String StageName
        {
            get
            {
                if(Model.Stage != 0)
                    return ResourceProvider.GetString("PostBd") + " " + Model.Stage;
                return ResourceProvider.GetString("Base");
            }
        }

        /// <summary>
        /// Formatted on every read, so it follows the model's current DateTime.
        /// </summary>
        public String FormattedDateTime
        {
            get
            {
                return dateTimeFormatter.GetShortDateTimeString(Model.DateTime);
            }
        }

        public virtual void SetGraphScales(Business.Spirometry.SpirometryExamination exam, IPatient patient, INormalValueSet normalValueSet)
        {
        }

        public virtual void SetPredictedValueList(NormalValueList normalValuesList)
        {

        }

        public virtual void UpdateAcceptabilitySummary()
        {
        }
        /// <summary>
        /// ShowGuidance, AllowOverride and AllowExclude raise no change notification, unlike
        /// OverrideChecked and ExcludeChecked.
        /// </summary>
        public virtual bool ShowGuidance
        {
            get
            {
                return showGuidance;
            }
            set
            {
                showGuidance = value;
            }
        }
        public virtual bool OverrideChecked
        {
            get
            {
                return overrideChecked;
            }
            set
            {
                // Notifies only on a real change, so a binding that writes back the same value
                // raises no event.
                if (value != overrideChecked)
                {
                    overrideChecked = value;
                    NotifyPropertyChanged(() => OverrideChecked);
                }
            }
        }
        public virtual bool ExcludeChecked
        {
            get
            {
                return excludeChecked;
            }
            set
            {
                if (value != excludeChecked)
                {
                    excludeChecked = value;
                    NotifyPropertyChanged(() => ExcludeChecked);
                }
            }
        }
        public virtual bool AllowOverride
        {
            get
            {
                return allowOverride;
            }
            set
            {
                allowOverride = value;
            }
        }
        public virtual bool AllowExclude
        {
            get
            {
                return allowExclude;
            }
            set
            {
                allowExclude = value;
            }
        }

        public string DisplayStage
        {
            get
            {
                // Casting IsBest to uint makes any non-zero best criterion count as best; the last
                // flag tells the individual-best composite apart from the other best kinds.
                return _testFormatter.GetTestStageString(Model.Stage, (uint)Model.IsBest != 0, Model.IsUserBest, Model.IsBest == BestCriteria.IndividualBest);
            }
        }

        public string DisplayTypeAndStage
        {
            get
            {
                return _testFormatter.GetTestTypeAndStageString(Model.Type, Model.Stage, (uint)Model.IsBest != 0, Model.IsUserBest, (Model.IsBest == BestCriteria.IndividualBest));
            }
        }

        public string DisplayVar
        {
            get
            {
                // Computed on every read from the current measurement collection.
                return _variabilitySummaryGenerator.GenerateForPrint(Model, displayMeasurementCollection);
            }
        }
    }
}
