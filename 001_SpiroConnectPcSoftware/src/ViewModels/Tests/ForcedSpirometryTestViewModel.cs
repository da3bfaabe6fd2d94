/*
 * Presents one forced spirometry test to the UI. It drives a flow-volume graph control and a
 * volume-time graph control. It also exposes formatted results, quality, acceptability and
 * variability text, and status colours. The constructor builds both graphs from the shared
 * settings and localized resources. Show resets both graphs and draws the current test in blue.
 * SetGraphScales then scales the axes and overlays the best test of each stage. OnPropertyChanged
 * reacts to named property changes by rebuilding the summaries, the z-score chart and the graph
 * highlight string. The expiratory-only flag is not held here but lives in the settings object, so
 * toggling it changes that setting for every holder of the same settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows.Input;
using System.Linq.Expressions;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using System.Drawing;
using LorveTor.Common.DateFormatting;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.Common;
using SpiroConnect;
using LorveTor.Business.Spirometry.Interpretations;
using SpiroConnectPcSoftware.ViewModels.ZScores;
using LorveTor.WindowsForms.Graphs;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;
using Enum = System.Enum;

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    public class ForcedSpirometryTestViewModel : TestViewModel
    {
        /// <summary>
        /// Keeps the settings and resource provider for later property reads. The base class gets
        /// its own VariabilitySummaryGenerator, while SetVariabilitySummary builds a new one on
        /// each call.
        /// </summary>
        public ForcedSpirometryTestViewModel(ITest test, NormalValueGraphDisplayType predictedGraphDisplay, 
            DateTimeFormatter dateTimeFormatter, IResourceProvider resourceProvider, SpiroConnectSettings settings, uint patAge) :
            base(test, dateTimeFormatter, resourceProvider, new VariabilitySummaryGenerator(resourceProvider, settings))
        {
            this.settings = settings;
            dtFormatter = dateTimeFormatter;
            rp = resourceProvider;
            // The formatter takes the flow units and MVV factor once, so later changes to those
            // settings do not affect DisplayFev1, DisplayFvc, DisplayPef or GetDisplayParameter
            // for this instance.
            _indiceFormatter = new LorveTor.Business.Spirometry.Display.ParameterFormatter(rp, settings.DisplaySettings.FlowUnits, settings.SpirometrySettings.MvvFactor);
            patientAge = patAge;
            
            // Built once from the ATS-2019 flag of the test passed in here; QualityText and
            // QualityGuidance reuse it for every read.
            qualityStringProvider = new AtsQualityStringProvider(new AtsQualityCheckDisplayPriority(true), ResourceProvider, test.IsAts2019);
                       
            FlowVolumeGraphControl = new FlowVolumeGraphControl()
            {
                TitleY = ResourceProvider.GetString("FlowAxisLabel"),
                TitleX = ResourceProvider.GetString("VolumeAxisLabel"),
                graphTitle = ResourceProvider.GetString("FlowVolumeGraphLabel"),
                PredictedDisplayType = predictedGraphDisplay,
                ExpOnlyMode = settings.SpirometrySettings.ExpiratoryOnlyMode
            };

            VolumeTimeGraphControl = new VolumeTimeGraphControl()
            {
                TitleY = ResourceProvider.GetString("VolumeAxisLabel"),
                TitleX = ResourceProvider.GetString("TimeAxisLabel"),
                graphTitle = ResourceProvider.GetString("volumeTimeGraphLabel"),
                PredictedDisplayType = predictedGraphDisplay,
                ExpOnlyMode = settings.SpirometrySettings.ExpiratoryOnlyMode
            };

            // Seeded through the setters; because the backing fields start false, only a true
            // value raises a change notification here.
            OverrideChecked = test.ForceGoodQuality;
            ExcludeChecked = test.Excluded;
            // Starts empty and is only filled once DisplayMeasurementCollection changes to a
            // non-empty collection.
            ZScoreChartViewModel = new ZScoreChartViewModel();
            
        }
        public ZScoreChartViewModel ZScoreChartViewModel { get; set; }

        /// <summary>
        /// Dispatches on the property name string. The base handler runs first so its own state is
        /// current before the graphs and summaries here are rebuilt.
        /// </summary>
        protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(sender, e);

            // The new mode is pushed into both controls and they are invalidated to repaint before
            // RefreshModel reloads the model-derived values.
            if (e.PropertyName == "ExpOnlyMode")
            {
                FlowVolumeGraphControl.SetExpOnlyMode(ExpOnlyMode);
                VolumeTimeGraphControl.SetExpOnlyMode(ExpOnlyMode);
                FlowVolumeGraphControl.Invalidate();
                VolumeTimeGraphControl.Invalidate();
                
                RefreshModel();
            }

            // The highlight string is rebuilt even for an empty collection, which gives an empty
            // string. The summaries, checkbox states and chart are only refreshed when there is at
            // least one measurement, so an empty collection leaves the previous values in place.
            if (e.PropertyName == "DisplayMeasurementCollection")
            {
                if (FlowVolumeGraphControl != null)
                {
                    //Get the graph values so we can highlight the wave on the paired flow volume loop graph
                    var graphValues = BuildGraphValues(DisplayMeasurementCollection);
                    FlowVolumeGraphControl.graphValues = graphValues;
                }

                if (DisplayMeasurementCollection.Count > 0)
                {
                    SetVariabilitySummary();
                    SetAcceptabilitySummary();
                    // Re-reads the model flags so the checkboxes match the current model after the
                    // measurements were replaced.
                    OverrideChecked = Model.ForceGoodQuality;
                    ExcludeChecked = Model.Excluded;

                    // Any interpretation scheme other than None switches the z-score chart to the
                    // galaxy layout.
                    var isGalaxyFormatLayout = settings.SpirometrySettings.InterpretationSchemeType !=
                                               InterpretationSchemeType.None;

                    ZScoreChartViewModel.SetChartData(DisplayMeasurementCollection, isGalaxyFormatLayout);
                }

            }

            if (e.PropertyName == "CaldeMexQcReport")
            {
                RefreshModel();
            }
        }

        /// <summary>
        /// Creates a generator per call and assigns through the property so the summary change is
        /// announced to bindings.
        /// </summary>
        private void SetVariabilitySummary()
        {
            var measuredParameters = DisplayMeasurementCollection;
            var test = Model;
            var generator = new VariabilitySummaryGenerator(ResourceProvider, settings);
            VariabilitySummary = generator.Generate(test, measuredParameters);
        }

        /// <summary>
        /// The generator's array is read by position, index 0 for FEV1 and index 1 for FVC, so it
        /// must return at least two entries.
        /// </summary>
        private void SetAcceptabilitySummary()
        {
            var measuredParameters = DisplayMeasurementCollection;
            var test = Model;
            
            var summaryGenerator = new AcceptabilitySummaryGenerator(ResourceProvider);
            var acceptability = new string[2];
            acceptability = summaryGenerator.Generate(test, measuredParameters);

            Fev1Acceptability = acceptability[0];
            FvcAcceptability = acceptability[1];
        }

        public override void UpdateAcceptabilitySummary()
        {
            SetAcceptabilitySummary();
        }

        /// <summary>
        /// Joins the FEV1, FVC and PEF measurements into one pipe-separated name/value string in
        /// input order. Names are matched case-insensitively but written as given. Example:
        /// FEV1=3.2, FEV6=3.9, FVC=4.1, PEF=8.5 gives "FEV1|3.2|FVC|4.1|PEF|8.5". A name that
        /// appears twice is appended twice, and no match gives "".
        /// </summary>
        private static string BuildGraphValues(IEnumerable<DisplayMeasurement> measurementList)
        {
            var graphValues = "";

            foreach (var measurement in measurementList)
            {
                if (measurement.Name.ToLower() == "fev1" || measurement.Name.ToLower() == "fvc" || measurement.Name.ToLower() == "pef")
                {
                    if (graphValues == "")
                    {
                        graphValues = measurement.Name + "|" + measurement.Value;
                    }
                    else
                    {
                        graphValues = graphValues + "|" + measurement.Name + "|" + measurement.Value;
                    }
                }
            }

            return graphValues;
        }
        
        public FlowVolumeGraphControl FlowVolumeGraphControl { get; set; }       

        public VolumeTimeGraphControl VolumeTimeGraphControl { get; set; }

        /// <summary>
        /// Does nothing unless the Z key is held down at the moment of the call. Otherwise it
        /// builds a plain-text dump of the unit details, the measurements, the live curve and the
        /// pulse data, and puts it on the clipboard. The model must be a SpirometryTest or the cast
        /// throws.
        /// </summary>
        public void CopyWave()
        {
            if (Keyboard.IsKeyDown(Key.Z))
            {
                System.Text.StringBuilder strVal = new System.Text.StringBuilder();
                SpirometryTest test = (SpirometryTest)Model;

                // UnitSN, FirmwareVersion and DongleMAC are read through Length, so they must be
                // non-null; an empty value simply omits its line.
                if (test.UnitSN.Length > 0)
                {
                    strVal.Append("UNIT INFO:\r\n");
                    strVal.Append("UNIT SN: " + test.UnitSN + "\r\n");
                }

                if (test.FirmwareVersion.Length > 0)
                {
                    strVal.Append("FW VER: " + test.FirmwareVersion + "\r\n");
                }

                if (test.DongleMAC.Length > 0)
                {
                    strVal.Append("DONGLE MAC: " + test.DongleMAC + "\r\n");
                }

                strVal.Append("\r\nMEASUREMENTS:\r\n");

                foreach (IMeasurement measurement in test.Measurements)
                {
                    // Each measurement Id is cast to SpirometryParameter only to obtain the
                    // parameter label written before the raw value.
                    SpirometryMeasurement spometryMeasurement = new SpirometryMeasurement((SpirometryParameter)measurement.Id, measurement.Value);
                    strVal.Append(spometryMeasurement.Parameter + " = ");
                    strVal.Append(measurement.Value + "\r\n");
                }

                strVal.Append("\r\n\r\nLIVE GRAPH DATA:\r\n");

                // Each live point becomes one "volume,flow,time" line in that column order.
                foreach (LorveTor.Business.Spirometry.LiveDataPoint dataPoint in test.LiveData)
                {
                    strVal.Append(dataPoint.Volume + ",");
                    strVal.Append(dataPoint.Flow + ",");
                    strVal.Append(dataPoint.Time + "\r\n");
                }
                // The first four pulse entries are header fields, and the pulses follow from index
                // 4. With fewer than four entries the whole section is skipped.
                if (test.PulseData.Count >= 4)
                {
                    strVal.Append("\r\n\r\nUNIT INFO FROM PULSEDATA:\r\n");
                    strVal.Append("UNIT SN: " + test.PulseData[0] + "\r\n");
                    strVal.Append("POS PPL: " + test.PulseData[1] + "\r\n");
                    strVal.Append("NEG PPL: " + test.PulseData[2] + "\r\n");
                    strVal.Append("TEMPERATURE: " + test.PulseData[3] + " degC\r\n");
                    strVal.Append("\r\n\r\nPULSES:\r\n");
                    int count = 0;
                    foreach (var pulse in test.PulseData)
                    {
                        // Post-increment compares the old count, so indices 0 to 3 are skipped.
                        // Example: six entries print only the entries at index 4 and 5.
                        if (count++ > 3)
                        {
                            strVal.Append(pulse + "\r\n");
                        }
                    }

                }

                // The WinForms clipboard must be used from an STA thread; on any other thread this
                // call throws.
                System.Windows.Forms.Clipboard.SetDataObject(strVal.ToString());

            }

        }

        /// <summary>
        /// Clears both graphs and re-applies the current expiratory-only setting before drawing the
        /// current test in blue. The volume-time legend uses a warning label instead of "current"
        /// when the model is an individual best.
        /// </summary>
        public override void Show()
        {
            FlowVolumeGraphControl.Reset();
            FlowVolumeGraphControl.SetExpOnlyMode(settings.SpirometrySettings.ExpiratoryOnlyMode);
            FlowVolumeGraphControl.AddTest(Model as SpirometryTest, Color.Blue, ResourceProvider.GetString("current"));

            VolumeTimeGraphControl.Reset();
            VolumeTimeGraphControl.SetExpOnlyMode(settings.SpirometrySettings.ExpiratoryOnlyMode);
            if (Model.IsBest == BestCriteria.IndividualBest)
            {
                VolumeTimeGraphControl.AddTest(Model as SpirometryTest, Color.Blue, ResourceProvider.GetString("IndBestGraphWarningShort"));
            }
            else
            {
                VolumeTimeGraphControl.AddTest(Model as SpirometryTest, Color.Blue, ResourceProvider.GetString("current"));
            }

        }

        /// <summary>
        /// Scales both graphs from the patient, exam and normal values, even when exam is null. For
        /// each of the baseline, Post1 and Post2 stages it then overlays that stage's best test in
        /// the stage colour, unless that test is the one being viewed.
        /// </summary>
        public override void SetGraphScales(SpirometryExamination exam, IPatient patient, INormalValueSet normalValueSet)
        {
            // Derived once from the configured criteria and reused by all three stage checks
            // below.
            bool bestCritrIsIndividual = false;
            var bestCalculator = new ForcedBestTestCalculator(exam, settings.SpirometrySettings.ForcedBestCriteria);
            if (settings.SpirometrySettings.ForcedBestCriteria == ForcedBestCriteria.IndividualBest)
            {
                bestCritrIsIndividual = true;
            }

            GraphAutoScaler.SetFlowVolumeGraphScales(FlowVolumeGraphControl, patient, exam, normalValueSet);
            GraphAutoScaler.SetVolumeTimeGraphScales(VolumeTimeGraphControl, patient, exam, normalValueSet);

            if (exam != null)
            {
                // A test the user chose as best is kept as it is. When there is no best, or it was
                // not user-chosen, the individual-best criteria swap in the calculator's
                // individual best, while other criteria drop a result marked IndividualBest, so
                // that stage gets no overlay.
                var spirometryTest = (SpirometryTest)bestCalculator.GetBestTest((int)TestStage.BaseLine, TestType.ForcedSpirometry);
                if (spirometryTest == null || !spirometryTest.IsUserBest)
                {
                    if (bestCritrIsIndividual)
                    {
                        spirometryTest = (SpirometryTest)bestCalculator.GetIndBestTest((int) TestStage.BaseLine, TestType.ForcedSpirometry);
                    }else if (spirometryTest != null && spirometryTest.IsBest == BestCriteria.IndividualBest)
                    {
                        spirometryTest = null;
                    }
                }

                // Do not show best if it is currently being viewed
                if (spirometryTest != null && spirometryTest != Model)
                {
                    FlowVolumeGraphControl.AddTest(spirometryTest, 
                        TestStageColors.BaseColor,
                        ResourceProvider.GetString("BestBase"));
                    VolumeTimeGraphControl.AddTest(spirometryTest, 
                        TestStageColors.BaseColor, 
                        ResourceProvider.GetString("BestBase"));
                }

                // Same selection rule as the baseline stage, applied to Post1 and drawn in the
                // Post1 colour.
                spirometryTest = (SpirometryTest)bestCalculator.GetBestTest((int)TestStage.Post1, TestType.ForcedSpirometry);
                if (spirometryTest == null || !spirometryTest.IsUserBest)
                {
                    if (bestCritrIsIndividual)
                    {
                        spirometryTest = (SpirometryTest)bestCalculator.GetIndBestTest((int)TestStage.Post1, TestType.ForcedSpirometry);
                    }
                    else if (spirometryTest != null && spirometryTest.IsBest == BestCriteria.IndividualBest)
                    {
                        spirometryTest = null;
                    }
                }
                
                if (spirometryTest != null && spirometryTest != Model)
                {
                    FlowVolumeGraphControl.AddTest(spirometryTest, 
                        TestStageColors.Post1Color,
                        ResourceProvider.GetString("BestPost1"));
                    VolumeTimeGraphControl.AddTest(spirometryTest, 
                        TestStageColors.Post1Color,
                        ResourceProvider.GetString("BestPost1"));
                }

                // Same selection rule again for Post2, drawn in the Post2 colour.
                spirometryTest = (SpirometryTest)bestCalculator.GetBestTest((int)TestStage.Post2, TestType.ForcedSpirometry);
                if (spirometryTest == null || !spirometryTest.IsUserBest)
                {
                    if (bestCritrIsIndividual)
                    {
                        spirometryTest = (SpirometryTest)bestCalculator.GetIndBestTest((int)TestStage.Post2, TestType.ForcedSpirometry);
                    }
                    else if (spirometryTest != null && spirometryTest.IsBest == BestCriteria.IndividualBest)
                    {
                        spirometryTest = null;
                    }
                }
                
                if (spirometryTest != null && spirometryTest != Model)
                {
                    FlowVolumeGraphControl.AddTest(spirometryTest, 
                        TestStageColors.Post2Color,
                        ResourceProvider.GetString("BestPost2"));
                    VolumeTimeGraphControl.AddTest(spirometryTest, 
                        TestStageColors.Post2Color,
                        ResourceProvider.GetString("BestPost2"));
                }
            }

        }

        /// <summary>
        /// Both graphs receive the same list instance.
        /// </summary>
        public override void SetPredictedValueList(NormalValueList normalValuesList)
        {
            FlowVolumeGraphControl.PredictedValues = normalValuesList;
            VolumeTimeGraphControl.PredictedValues = normalValuesList;
        }

        /// <summary>
        /// Builds the test title plus a best-type suffix. Under non-individual criteria: UserBest
        /// with IsUserBest gives the user suffix, IndividualBest gives the individual suffix, any
        /// other non-None value gives the bracketed normal suffix, and None gives no suffix. Under
        /// individual criteria the bracketed suffix is never added. Example: IsBest is UserBest but
        /// IsUserBest is false, which gives the bracketed suffix under normal criteria and no
        /// suffix under individual criteria.
        /// </summary>
        public override string Name
        {

            get
            {
                if (settings.SpirometrySettings.ForcedBestCriteria != ForcedBestCriteria.IndividualBest)
                    return ResourceProvider.GetString("ForcedSpirometryTest") +
                           (Model.IsBest == BestCriteria.UserBest && Model.IsUserBest ? " " + ResourceProvider.GetString("BestTypeUser") :
                           Model.IsBest == BestCriteria.IndividualBest? " " + ResourceProvider.GetString("BestTypeIndividual") :
                           Model.IsBest != BestCriteria.None ? " " + ResourceProvider.GetString("BestTypeNormalBrackets") : "");
                
                return ResourceProvider.GetString("ForcedSpirometryTest") +
                       (Model.IsBest == BestCriteria.UserBest && Model.IsUserBest ? " " + ResourceProvider.GetString("BestTypeUser") :
                       Model.IsBest == BestCriteria.IndividualBest ? " " + ResourceProvider.GetString("BestTypeIndividual") : "");
            }
        }

        public bool isAts2019
        {
            get
            {
                return Model.IsAts2019;
            }
        }

        /// <summary>
        /// There is no equality check, so every assignment notifies both this property and
        /// GetRowSpan, which is derived from it.
        /// </summary>
        public override bool ShowGuidance
        {
            get { return showGuidance; }
            set 
            { 
                showGuidance = value;
                NotifyPropertyChanged(() => ShowGuidance);
                NotifyPropertyChanged(() => GetRowSpan);
            }
        }

        /// <summary>
        /// Returns 1 row while guidance is shown and 2 rows when it is hidden.
        /// </summary>
        public int GetRowSpan
        {
            get { if(showGuidance) 
                return 1;
                else
                    return 2;
            }
        }

        public String QualityGuidance
        {
            get { 
                // The model must be a SpirometryForcedTest; its ATS quality flags are passed to
                // the provider as an unsigned integer.
                return qualityStringProvider.GetStringWithGuidance((uint)((SpirometryForcedTest)Model).AtsQuality); 
            }
        }

        public String QualityText
        {
            get 
            {
                return qualityStringProvider.GetString((uint)((SpirometryForcedTest)Model).AtsQuality);
            }
        }

        public string VariabilitySummary
        {
            get
            {
                return variabilitySummary;
            }
            set
            {
                variabilitySummary = value;
                NotifyPropertyChanged(() => VariabilitySummary);
            }
        }

        public String FvcAcceptability
        {
            get
            {
                return acceptabilityFvc;
            }
            set
            {
                acceptabilityFvc = value;
                NotifyPropertyChanged(() => FvcAcceptability);
            }
        }

        public String Fev1Acceptability
        {
            get
            {
                return acceptabilityFev1;
            }
            set
            {
                acceptabilityFev1 = value;
                NotifyPropertyChanged(() => Fev1Acceptability);
            }
        }

        public String InterpretationText
        {
            get
            {
                return "Test";
            }
        }

        /// <summary>
        /// Returns the label of the other mode: "EXP &amp; INSP" while expiratory-only is on, and
        /// "EXP ONLY" while it is off.
        /// </summary>
        public String ExpInspButtonText
        {
            get
            {
                if (ExpOnlyMode)
                {
                    return "EXP & INSP";
                }
                else
                {
                    return "EXP ONLY";
                }
            }
        }

        /// <summary>
        /// Backed by the shared settings object rather than a field. OnPropertyChanged reacts to
        /// the "ExpOnlyMode" name by updating both graphs.
        /// </summary>
        public bool ExpOnlyMode
        {
            get
            {
                return settings.SpirometrySettings.ExpiratoryOnlyMode;
            }
            set
            {
                settings.SpirometrySettings.ExpiratoryOnlyMode = value;
                NotifyPropertyChanged(() => ExpOnlyMode);
            }
        }

        /// <summary>
        /// Expiratory-only mode uses a wide 1000-unit graph area; the full loop uses 500. It pairs
        /// with GraphHeight (800 against 1600), which gives a 5:4 area in one mode and a 1:3.2 area
        /// in the other.
        /// </summary>
        public int GraphWidth
        {
            get
            {
                
                if (ExpOnlyMode)
                {
                    return 1000;
                }
                else
                {
                    return 500;
                }
            }
        }

        public int GraphHeight
        {
            get
            {
                if (ExpOnlyMode)
                {
                    return 800;
                }
                else
                {
                    return 1600;
                }
            }
        }

        public String QualityOverrideText
        {
            get
            {
                return ResourceProvider.GetString("QualityOverrideExplainText");
            }
        }

        /// <summary>
        /// Only raises a notification when the value actually changes, so repeated seeding from the
        /// model does not flood bindings.
        /// </summary>
        public override bool OverrideChecked
        {
            get { return overrideChecked; }
            set 
            { 
                if(value != overrideChecked)
                {
                    overrideChecked = value;
                    NotifyPropertyChanged(() => OverrideChecked); 
                }
            }
        }

        /// <summary>
        /// The stored flag is kept apart from the model's exclusion state. As soon as
        /// Model.Excluded is cleared, the getter returns the stored value again without the setter
        /// being called.
        /// </summary>
        public override bool AllowOverride
        {
            get
            {
                //Can't override if excluded 
                return allowOverride & !Model.Excluded;
            }
            set 
            { 
                allowOverride = value;
                NotifyPropertyChanged(() => AllowOverride);
            }
        }

        public String ExcludeIncludeText
        {
            get
            {
                return ResourceProvider.GetString("ExcludeIncludeText");
            }
        }

        /// <summary>
        /// Like OverrideChecked, this raises a notification only on a real change.
        /// </summary>
        public override bool ExcludeChecked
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

        /// <summary>
        /// Mirrors AllowOverride. Both read the model's saved flags, not OverrideChecked or
        /// ExcludeChecked, so an unsaved checkbox change does not enable or disable the other
        /// option.
        /// </summary>
        public override bool AllowExclude
        {
            get
            {
                //Can't exclude if override checked
                return allowExclude & !Model.ForceGoodQuality;
            }
            set
            {
                allowExclude = value;
                NotifyPropertyChanged(() => AllowExclude);
            }
        }

        public Boolean ShowBdrColumn
        {
            get
            {
                // Needs both the setting and a model stage above zero.
                return settings.SpirometrySettings.ShowBdrColumn && Model.Stage > 0;
            }
        }

        public Boolean ShowPercentileColumn
        {
            get { return settings.SpirometrySettings.ShowPercentileColumn; }
        }
        
        /// <summary>
        /// Returns "?" when the model is not a forced test or has no measurement for the parameter.
        /// Otherwise the value is formatted with units by the formatter built in the constructor.
        /// </summary>
        public string GetDisplayParameter(SpirometryParameter parameter)
        {
            var spiroTest = Model as SpirometryForcedTest;
            if (spiroTest != null)
            {
                var measurement = spiroTest.GetMeasurement(parameter);
                if (measurement != null)
                {
                    return _indiceFormatter.GetFormattedValueWithUnits(parameter, measurement.Value);
                }
            }

            return "?";
        }

        public string DisplayFev1
        {
            get { return GetDisplayParameter(SpirometryParameter.Fev1); }
        }

        public string DisplayFvc
        {
            get { return GetDisplayParameter(SpirometryParameter.Fvc); }
        }

        public string DisplayPef
        {
            get { return GetDisplayParameter(SpirometryParameter.Pef); }
        }

        public String DisplayQuality
        {
            // Returns "-" for a model that is not a forced test. On each read it builds a new
            // provider from the model's current ATS-2019 flag.
            get 
            {
                var test = Model as SpirometryForcedTest;
                if (test != null)
                {
                    var qualityStringProvider = new AtsQualityStringProvider(new AtsQualityCheckDisplayPriority(true), rp, Model.IsAts2019);
                    return qualityStringProvider.GetString((uint)test.AtsQuality);
                }
                return "-";
            }
        }

        /// <summary>
        /// Only ATS-2019 forced tests are coloured: flag 1 gives green, 2 gives dark orange, and
        /// any other value, 0 included, gives red. Every other model gives black.
        /// </summary>
        public Color DisplayFev1Colour
        {
            get
            {
                var test = Model as SpirometryForcedTest;
                if (test != null)
                {
                    if (test.IsAts2019)
                    {
                        switch (test.Fev1AcceptFlag)
                        {
                            case 1:
                                return Color.Green;
                            case 2:
                                return Color.DarkOrange;
                            default:
                                return Color.Red;
                        }
                    }
                }
                return Color.Black;
            }
        }

        /// <summary>
        /// Same colouring as DisplayFev1Colour, taken from the FVC acceptability flag.
        /// </summary>
        public Color DisplayFvcColour
        {
            get
            {
                var test = Model as SpirometryForcedTest;
                if (test != null)
                {
                    if (test.IsAts2019)
                    {
                        switch (test.FvcAcceptFlag)
                        {
                            case 1:
                                return Color.Green;
                            case 2:
                                return Color.DarkOrange;
                            default:
                                return Color.Red;
                        }
                    }
                }
                return Color.Black;
            }
        }

        /// <summary>
        /// Exact GoodBlow is green, and so is a blow the user forced to good quality; then slow
        /// start, hesitation, abrupt end and poor effort give red; any other flag gives dark
        /// orange. The order of checks decides the colour when several flags are set.
        /// </summary>
        public Color DisplayQualityColour
        {
            get
            {
                var test = Model as SpirometryForcedTest;
                if (test != null)
                {
                    AtsQualityFlags quality = test.AtsQuality;
                    // Exact equality, so GoodBlow combined with any other flag falls through to
                    // the checks below.
                    if (quality == AtsQualityFlags.GoodBlow)
                    {
                        return Color.Green;
                    }
                    // Example: ForceGoodQuality with PoorEffort returns green before PoorEffort is
                    // tested. SlowStart with AbruptEnd stops at the SlowStart branch.
                    if ((quality & AtsQualityFlags.ForceGoodQuality) > 0)
                    {
                        return Color.Green;
                    }
                    else if ((quality & AtsQualityFlags.SlowStart) > 0)
                    {
                        return Color.Red;
                    }
                    else if ((quality & AtsQualityFlags.Hesitation) > 0)
                    {
                        return Color.Red;
                    }
                    else if ((quality & AtsQualityFlags.AbruptEnd) > 0)
                    {
                        return Color.Red;
                    }
                    else if ((quality & AtsQualityFlags.PoorEffort) > 0)
                    {
                        return Color.Red;
                    }
                    else
                    {
                        return Color.DarkOrange;
                    }
                   
                                
                }
                // Black is used for any model that is not a forced test.
                return Color.Black;
            }
        }

        private readonly AtsQualityStringProvider qualityStringProvider;
        private string variabilitySummary;
        private string acceptabilityFvc;
        private string acceptabilityFev1;
        private readonly SpiroConnectSettings settings;
        private readonly DateTimeFormatter dtFormatter;
        private readonly IResourceProvider rp;
        private LorveTor.Business.Spirometry.Display.ParameterFormatter _indiceFormatter;
        private uint patientAge;
        private bool overrideChecked;
        private bool allowOverride;
        private bool excludeChecked;
        /// <summary>
        /// Starts true, so GetRowSpan is 1 until guidance is hidden.
        /// </summary>
        private bool showGuidance = true;
        /// <summary>
        /// Exclusion starts allowed, while allowOverride starts false, so overriding stays disabled
        /// until AllowOverride is set.
        /// </summary>
        private bool allowExclude = true;
    }
}
