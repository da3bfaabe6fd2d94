/*
 * Presents one finished relaxed spirometry test. The constructor builds a flow-volume graph and a
 * relaxed volume-time graph. Show draws the test in blue on both, and SetGraphScales scales them
 * and overlays the best relaxed test of stages 0, 1 and 2. Whenever the displayed measurements
 * change, their EVC and IVC values are encoded into the volume-time graph's graphValues string and
 * the variability summary is regenerated. The expiratory-only flag is read from and written to the
 * shared settings, and CopyWave exports the test's unit details, measurements, live trace and
 * pulse data to the clipboard as text.
 */
using System;
using System.ComponentModel;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using SpiroConnect;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;
using System.Windows.Input;
using System.Text;
using System.Windows.Forms;

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    public class RelaxedSpirometryTestViewModel : TestViewModel
    {
        private string variabilitySummary;
        /// <summary>
        /// Application settings; ExpOnlyMode and ShowPercentileColumn read its SpirometrySettings
        /// on every access, so changes made elsewhere show up on the next read.
        /// </summary>
        private readonly SpiroConnectSettings settings;
        /// <summary>
        /// Formats values with the configured flow units and MvvFactor; used by
        /// GetDisplayParameter.
        /// </summary>
        private ParameterFormatter _indiceFormatter;

        /// <summary>
        /// The base receives one VariabilitySummaryGenerator, while SetVariabilitySummary builds
        /// its own on each call.
        /// </summary>
        public RelaxedSpirometryTestViewModel(
            ITest test,
            DateTimeFormatter dateTimeFormatter,
            IResourceProvider resourceProvider,
            SpiroConnectSettings settings
        )
            : base(test, dateTimeFormatter, resourceProvider, new VariabilitySummaryGenerator(resourceProvider, settings))
        {
            this.settings = settings;
            _indiceFormatter = new ParameterFormatter(resourceProvider, settings.DisplaySettings.FlowUnits, settings.SpirometrySettings.MvvFactor);

            // Both graphs start in the expiratory-only mode held by settings; later toggles reach
            // them through OnPropertyChanged.
            FlowVolumeGraphControl = new FlowVolumeGraphControl()
            {
                TitleY = ResourceProvider.GetString("FlowAxisLabel"),
                TitleX = ResourceProvider.GetString("VolumeAxisLabel"),
                graphTitle = ResourceProvider.GetString("FlowVolumeGraphLabel"),
                ExpOnlyMode = settings.SpirometrySettings.ExpiratoryOnlyMode
            };


            VolumeTimeGraphControl = new RelaxedVolumeTimeGraphControl
            {
                TitleY = ResourceProvider.GetString("VolumeAxisLabel"),
                TitleX = ResourceProvider.GetString("TimeAxisLabel"),
                graphTitle = ResourceProvider.GetString("volumeTimeGraphLast20Label"),
                ExpOnlyMode = settings.SpirometrySettings.ExpiratoryOnlyMode
            };
        }

        protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(sender, e);

            // A mode toggle updates and repaints both graphs, then calls RefreshModel.
            if (e.PropertyName == "ExpOnlyMode")
            {
                FlowVolumeGraphControl.SetExpOnlyMode(ExpOnlyMode);
                VolumeTimeGraphControl.SetRelaxedExpOnlyMode(ExpOnlyMode);
                FlowVolumeGraphControl.Invalidate();
                VolumeTimeGraphControl.Invalidate();
                RefreshModel();
            }

            // When the displayed measurements change, the volume-time graph gets the new EVC/IVC
            // string (only once the graph exists) and the summary is regenerated.
            if (e.PropertyName == "DisplayMeasurementCollection")
            {
                if (VolumeTimeGraphControl != null)
                {
                    var graphValues = BuildGraphValues(DisplayMeasurementCollection);
                    VolumeTimeGraphControl.graphValues = graphValues;
                }
                SetVariabilitySummary();
            }
        }

        /// <summary>
        /// Recomputes the summary from the model and the currently displayed measurements; the
        /// setter notifies the view.
        /// </summary>
        private void SetVariabilitySummary()
        {
            var displayMeasurements = base.DisplayMeasurementCollection;
            var test = base.Model;
            var variabilitySummaryGenerator = new VariabilitySummaryGenerator(ResourceProvider, settings);
            VariabilitySummary = variabilitySummaryGenerator.Generate(test, displayMeasurements);
        }

        /// <summary>
        /// Joins the name and value of each EVC or IVC measurement into one pipe-separated string,
        /// in collection order. Names are matched case-insensitively but written as they appear,
        /// and values of "-" are skipped. Example: EVC 3.20 and IVC 3.10 give "EVC|3.20|IVC|3.10";
        /// with neither present, the result is empty.
        /// </summary>
        private static string BuildGraphValues(System.Collections.Generic.IEnumerable<DisplayMeasurement> measurementList)
        {
            string graphValues = "";
            {
                foreach (var dm in measurementList)
                {
                    if (dm.Name.ToLower() == "evc" || dm.Name.ToLower() == "ivc")
                    {
                        if (dm.Value != "-")
                        {
                            if (graphValues == "")
                            {
                                graphValues = dm.Name + "|" + dm.Value;
                            }
                            else
                            {
                                graphValues += "|" + dm.Name + "|" + dm.Value;
                            }
                        }
                    }
                }
            }
            return graphValues;
        }

        /// <summary>
        /// Scales both graphs first, then overlays the best relaxed test by Vc for each of stages
        /// 0, 1 and 2 in that stage's colour. A stage with no test, or whose best test is this one,
        /// adds nothing. With a null exam, only the scaling runs.
        /// </summary>
        public override void SetGraphScales(SpirometryExamination exam, IPatient patient, INormalValueSet normalValueSet)
        {
            GraphAutoScaler.SetRelaxedVolumeTimeGraphScales(VolumeTimeGraphControl, patient, exam, normalValueSet);
            GraphAutoScaler.SetFlowVolumeGraphScales(FlowVolumeGraphControl, patient, exam, normalValueSet);

            var bestTestCalculator = new RelaxedBestTestCalculator(exam, RelaxedBestCriteria.Vc);

            if (exam != null)
            {
                var baseTest = (SpirometryTest) bestTestCalculator.GetBestTest(
                    0,
                    TestType.RelaxedSpirometry
                );
                if (baseTest != null && baseTest != Model)
                {
                    FlowVolumeGraphControl.AddTest(baseTest, TestStageColors.BaseColor);
                    VolumeTimeGraphControl.AddTest(
                        baseTest,
                        TestStageColors.BaseColor,
                        ResourceProvider.GetString("BestBase")
                    );
                }

                var post1Test = (SpirometryTest) bestTestCalculator.GetBestTest(
                    1,
                    TestType.RelaxedSpirometry
                );
                if (post1Test != null && post1Test != Model)
                {
                    FlowVolumeGraphControl.AddTest(post1Test, TestStageColors.Post1Color);
                    VolumeTimeGraphControl.AddTest(
                        post1Test,
                        TestStageColors.Post1Color,
                        ResourceProvider.GetString("BestPost1")
                    );
                }

                var post2Test = (SpirometryTest) bestTestCalculator.GetBestTest(
                    2,
                    TestType.RelaxedSpirometry
                );
                if (post2Test != null && post2Test != Model)
                {
                    FlowVolumeGraphControl.AddTest(post2Test, TestStageColors.Post2Color);
                    VolumeTimeGraphControl.AddTest(
                        post2Test,
                        TestStageColors.Post2Color,
                        ResourceProvider.GetString("BestPost2")
                    );
                }
            }
        }

        public FlowVolumeGraphControl FlowVolumeGraphControl { get; set; }

        public RelaxedVolumeTimeGraphControl VolumeTimeGraphControl { get; set; }

        /// <summary>
        /// Runs only while the Z key is held down; otherwise the call does nothing. The serial,
        /// firmware and dongle MAC lines appear only when non-empty, and every line ends in CRLF.
        /// </summary>
        public void CopyWave()
        {
            if (Keyboard.IsKeyDown(Key.Z))
            {
                StringBuilder buffer = new StringBuilder();
                SpirometryTest test = (SpirometryTest)Model;
                if (test.UnitSN.Length > 0)
                {
                    buffer.Append("UNIT INFO:" + "\r\n");
                    buffer.Append("UNIT SN: " + test.UnitSN + "\r\n");
                }
                if (test.FirmwareVersion.Length > 0)
                {
                    buffer.Append("FW VER: " + test.FirmwareVersion + "\r\n");
                }
                if (test.DongleMAC.Length > 0)
                {
                    buffer.Append("DONGLE MAC: " + test.DongleMAC + "\r\n");
                }

                buffer.Append("\r\nMEASUREMENTS:" + "\r\n");
                foreach (IMeasurement m in test.Measurements)
                {
                    // Each line is labelled with the Parameter of a SpirometryMeasurement built
                    // from the measurement's Id, followed by the raw value.
                    SpirometryMeasurement sm = new SpirometryMeasurement((SpirometryParameter)m.Id, m.Value);
                    buffer.Append(sm.Parameter + " = ");
                    buffer.Append(m.Value + "\r\n");
                }

                buffer.Append("\r\n\r\n" + "LIVE GRAPH DATA:" + "\r\n");
                // The live trace is written as one CSV line per point: volume, flow, time.
                foreach (LiveDataPoint l in test.LiveData)
                {
                    buffer.Append(l.Volume + ",");
                    buffer.Append(l.Flow + ",");
                    buffer.Append(l.Time + "\r\n");
                }

                // Needs at least four entries: the first four are printed as header fields, and
                // the rest are listed as pulses.
                if (test.PulseData.Count >= 4)
                {
                    buffer.Append("\r\n\r\n" + "UNIT INFO FROM PULSEDATA:" + "\r\n");
                    buffer.Append("UNIT SN: " + test.PulseData[0] + "\r\n");
                    buffer.Append("POS PPL: " + test.PulseData[1] + "\r\n");
                    buffer.Append("NEG PPL: " + test.PulseData[2] + "\r\n");
                    buffer.Append("TEMPERATURE: " + test.PulseData[3] + " degC" + "\r\n");
                    buffer.Append("\r\n\r\n" + "PULSES:" + "\r\n");
                    int n = 0;
                    foreach (uint u in test.PulseData)
                    {
                        // n++ > 3 is false for indexes 0 to 3 and true from index 4, so the four
                        // header entries are not repeated among the pulses.
                        if (n++ > 3)
                        {
                            buffer.Append(u + "\r\n");
                        }
                    }
                }

                // The single-argument SetDataObject places the text without the copy flag, so it
                // is not kept after the application exits.
                Clipboard.SetDataObject(buffer.ToString());
            }
        }

        public override string Name
        {
            get
            {
                // The user-best label wins when the test is marked best and user-chosen. Otherwise
                // RelaxBest appends the normal best label, and any other case appends nothing.
                return ResourceProvider.GetString("RelaxedSpirometryTest")
                       +
                       (Model.IsBest != BestCriteria.None && Model.IsUserBest
                           ? " " + ResourceProvider.GetString("BestTypeUser")
                           : Model.IsBest == BestCriteria.RelaxBest
                               ? " " + ResourceProvider.GetString("BestTypeNormalBrackets")
                               : "");
            }
        }

        public override void Show()
        {
            this.VolumeTimeGraphControl.Reset();
            // On the volume-time graph the current test carries the "current" label; the
            // flow-volume graph adds it without one.
            this.VolumeTimeGraphControl.AddTest(
                Model as SpirometryTest,
                System.Drawing.Color.Blue,
                this.ResourceProvider.GetString("current")
            );
            this.FlowVolumeGraphControl.Reset();
            this.FlowVolumeGraphControl.AddTest(Model as SpirometryTest, System.Drawing.Color.Blue);
        }

        public string VariabilitySummary
        {
            get { return variabilitySummary; }
            set
            {
                variabilitySummary = value;
                NotifyPropertyChanged(() => VariabilitySummary);
            }
        }

        public string ExpInspButtonText
        {
            get { return ExpOnlyMode ? "EXP & INSP" : "EXP ONLY"; }
        }

        public bool ExpOnlyMode
        {
            get { return settings.SpirometrySettings.ExpiratoryOnlyMode; }
            set
            {
                settings.SpirometrySettings.ExpiratoryOnlyMode = value;
                NotifyPropertyChanged(() => ExpOnlyMode);
            }
        }

        public int GraphWidth
        {
            // Exp-only mode uses 1000 wide by 800 high; both directions use 500 by 1600.
            get { return ExpOnlyMode ? 1000 : 500; }
        }

        public int GraphHeight
        {
            get { return ExpOnlyMode ? 800 : 1600; }
        }

        public bool ShowBdrColumn
        {
            // Always hidden for relaxed tests.
            get { return false; }
        }

        public bool ShowPercentileColumn
        {
            get { return settings.SpirometrySettings.ShowPercentileColumn; }
        }
        /// <summary>
        /// Returns "?" when the model is not a relaxed test or has no measurement for the
        /// parameter; otherwise returns the value formatted with units by _indiceFormatter.
        /// </summary>
        public string GetDisplayParameter(SpirometryParameter parameter)
        {
            SpirometryRelaxedTest test = Model as SpirometryRelaxedTest;
            if (test != null)
            {
                IMeasurement m = test.GetMeasurement(parameter);
                if (m != null)
                {
                    return _indiceFormatter.GetFormattedValueWithUnits(parameter, m.Value);
                }
            }
            return "?";
        }

        public string DisplayVc
        {
            get
            {
                // Goes through GetDisplayParameter, so it shows "?" when Vc is absent.
                return this.GetDisplayParameter(SpirometryParameter.Vc);
            }
        }
    }
}
