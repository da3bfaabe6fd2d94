/*
 * Runs one forced-spirometry blow on screen. StartBlow overlays the best earlier tests for the
 * current stage, resets the live traces and starts the device. Each OnDeviceData sample is then
 * recorded, plotted on two flow-volume graphs and a volume-time graph, and checked for exhale
 * duration and plateau. OnDevicePulses and OnDeviceResults fill the same CurrentTest that
 * StartBlow creates, so StartBlow must run before device data arrives. OnDeviceResults maps the
 * device result array into named measurements, scores quality and raises blow completion. Exhale
 * and plateau tracking lives in static fields, so every instance of this view model shares it.
 */
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Quality;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.Common;
using LorveTor.Common.Logging;
using LorveTor.Wpf;
using SpiroConnect;
using SpiroConnect.Common.Settings;
using SpiroConnect.Devices;
using SpiroConnectPcSoftware.ViewModels.LiveTesting;
using System;
using System.IO;
using System.Linq;

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    public class LiveTestingForcedSpirometryViewModel : LiveTestingViewModelBase
    {
        /// <summary>
        /// Scores each finished test; the flags it returns become both test.AtsQuality and the
        /// ResultString text.
        /// </summary>
        private readonly IQualityCalculator qualityCalculator;
        private readonly SpirometryExamination _exam;
        /// <summary>
        /// Shared settings object; ExpOnlyMode reads and writes ExpiratoryOnlyMode here directly,
        /// so a change outlives this view model.
        /// </summary>
        private readonly SpirometrySettings _settings;
        private readonly ILogger logger;

        #region static variables

        /// <summary>
        /// These are static, so their values carry over between blows and are shared across
        /// instances. StartBlow resets only nowExhale. OnDeviceData clears PlateauDetected when an
        /// exhale sample is under the duration threshold and does not meet the early-plateau
        /// condition.
        /// </summary>
        static bool PlateauDetected = false;
        /// <summary>
        /// Exhale state: 0 while waiting for positive flow, 1 once an exhale has started.
        /// </summary>
        static int nowExhale = 0;
        /// <summary>
        /// Device time, in milliseconds, at which the current exhale began.
        /// </summary>
        static int exhaleStartTimeMs = 0;
        static int secondsPassed = 0;
        /// <summary>
        /// Starts at -1 so the first whole-second value, including 0, differs from it and updates
        /// FeedbackText.
        /// </summary>
        static int lastsecondsPassed = -1;
        /// <summary>
        /// These hold the previous sample's values, so the next sample can be compared with them to
        /// spot an exact repeat.
        /// </summary>
        static int lastVol = 0;
        static int lastFlow = 0;
        static int lastTime = 0;
        /// <summary>
        /// Set in StartBlow when the firmware version parses as 2.31 or higher. It lets a plateau
        /// turn the graphs pink before the duration threshold is reached.
        /// </summary>
        static bool AllowPlateauAnytime = false;
        #endregion

        public LiveTestingForcedSpirometryViewModel(IPatient patient, IncentiveAnimationViewModel incentiveAnimationViewModel,
            NormalValueList normalValueList, NormalValueGraphDisplayType predictedValueGraphDisplay,
            IQualityCalculator qualityCalculator, Device device, IResourceProvider resourceProvider,
            SpirometryExamination exam, SpirometrySettings settings, ILogger logger)
            : base(patient, device, resourceProvider)
        {
            this.qualityCalculator = qualityCalculator;
            _exam = exam;
            _settings = settings;
            this.logger = logger;

            // Both graphs get the same normal-value list and display type, and take their initial
            // expiratory-only state from the settings.
            FlowVolumeGraphControl = new FlowVolumeGraphControl()
            {
                TitleY = this.ResourceProvider.GetString("FlowAxisLabel"),
                TitleX = this.ResourceProvider.GetString("VolumeAxisLabel"),
                PredictedValues = normalValueList,
                PredictedDisplayType = predictedValueGraphDisplay,
                ExpOnlyMode = _settings.ExpiratoryOnlyMode
            };

            VolumeTimeGraphControl = new VolumeTimeGraphControl()
            {
                TitleY = ResourceProvider.GetString("VolumeAxisLabel"),
                TitleX = ResourceProvider.GetString("TimeAxisLabel"),
                PredictedValues = normalValueList,
                PredictedDisplayType = predictedValueGraphDisplay,
                ExpOnlyMode = _settings.ExpiratoryOnlyMode
            };
            IncentiveAnimationViewModel = incentiveAnimationViewModel;

            // Starts false; OnDeviceResults sets it true only on a blow where the application
            // BlowType property holds 1.
            IsIncentiveComplete = false;
        }

        /// <summary>
        /// Unfortunately needed to make XAML ViewModel property binding happy
        /// </summary>
        public LiveTestingForcedSpirometryViewModel() : this(null, null, null, NormalValueGraphDisplayType.None, null, null, null, null, null, null) { }

        public FlowVolumeGraphControl FlowVolumeGraphControl { get; set; }

        public VolumeTimeGraphControl VolumeTimeGraphControl { get; set; }

        public IncentiveAnimationViewModel IncentiveAnimationViewModel { get; set; }

        protected override void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(sender, e);
            // Reacts to the ExpOnlyMode setter's notification. It pushes the new mode into both
            // graph controls and invalidates them so they redraw. GraphWidth, GraphHeight and
            // ExpInspButtonText all depend on this mode.
            if (e.PropertyName == "ExpOnlyMode")
            {
                FlowVolumeGraphControl.SetExpOnlyMode(ExpOnlyMode);
                VolumeTimeGraphControl.SetExpOnlyMode(ExpOnlyMode);
                FlowVolumeGraphControl.Invalidate();
                VolumeTimeGraphControl.Invalidate();
                NotifyPropertyChanged("");
                NotifyPropertyChanged("");
            }
        }

        public override void StartBlow()
        {
            // Clears titles and tints left from the previous blow, so a new blow starts on white.
            FlowVolumeGraphControl.graphTitle = "";
            FlowVolumeGraphControl.BackColor = System.Drawing.Color.White;
            VolumeTimeGraphControl.graphTitle = "";
            VolumeTimeGraphControl.BackColor = System.Drawing.Color.White;
            IncentiveAnimationViewModel.FlowVolumeGraphControl.graphTitle = "";
            IncentiveAnimationViewModel.FlowVolumeGraphControl.BackColor = System.Drawing.Color.White;


            base.StartBlow();

            // Picks the best stored test per stage using the configured criteria. It is built on
            // each blow, so it sees tests added since the last one.
            ForcedBestTestCalculator forcedBestTestCalculator = new ForcedBestTestCalculator(_exam, _settings.ForcedBestCriteria);

            // Each stage up to the current one contributes its best test as an overlay. For
            // example, Stage 2 draws base, post 1 and post 2 in their stage colours. A stage with
            // no stored test is skipped, and a Stage outside 0 to 2 draws no overlay.
            if (Stage == 0)
            {
                SpirometryTest baseTest = (SpirometryTest)forcedBestTestCalculator.GetBestTest(0, TestType.ForcedSpirometry);
                if (baseTest != null)
                {
                    FlowVolumeGraphControl.AddTest(baseTest, TestStageColors.BaseColor, ResourceProvider.GetString("BestBase"));
                    IncentiveAnimationViewModel.FlowVolumeGraphControl.AddTest(baseTest, TestStageColors.BaseColor);
                    VolumeTimeGraphControl.AddTest(baseTest, TestStageColors.BaseColor, ResourceProvider.GetString("BestBase"));
                }
            }
            else if (Stage == 1)
            {
                SpirometryTest baseTest = (SpirometryTest)forcedBestTestCalculator.GetBestTest(0, TestType.ForcedSpirometry);
                if (baseTest != null)
                {
                    FlowVolumeGraphControl.AddTest(baseTest, TestStageColors.BaseColor, ResourceProvider.GetString("BestBase"));
                    IncentiveAnimationViewModel.FlowVolumeGraphControl.AddTest(baseTest, TestStageColors.BaseColor);
                    VolumeTimeGraphControl.AddTest(baseTest, TestStageColors.BaseColor, ResourceProvider.GetString("BestBase"));
                }

                SpirometryTest test = (SpirometryTest)forcedBestTestCalculator.GetBestTest(1, TestType.ForcedSpirometry);
                if (test != null)
                {
                    FlowVolumeGraphControl.AddTest(test, TestStageColors.Post1Color, ResourceProvider.GetString("BestPost1"));
                    IncentiveAnimationViewModel.FlowVolumeGraphControl.AddTest(test, TestStageColors.Post1Color);
                    VolumeTimeGraphControl.AddTest(test, TestStageColors.Post1Color, ResourceProvider.GetString("BestPost1"));
                }
            }
            else if (Stage == 2)
            {
                SpirometryTest baseTest = (SpirometryTest)forcedBestTestCalculator.GetBestTest(0, TestType.ForcedSpirometry);
                if (baseTest != null)
                {
                    FlowVolumeGraphControl.AddTest(baseTest, TestStageColors.BaseColor, ResourceProvider.GetString("BestBase"));
                    IncentiveAnimationViewModel.FlowVolumeGraphControl.AddTest(baseTest, TestStageColors.BaseColor);
                    VolumeTimeGraphControl.AddTest(baseTest, TestStageColors.BaseColor, ResourceProvider.GetString("BestBase"));
                }

                SpirometryTest test = (SpirometryTest)forcedBestTestCalculator.GetBestTest(1, TestType.ForcedSpirometry);
                if (test != null)
                {
                    FlowVolumeGraphControl.AddTest(test, TestStageColors.Post1Color, ResourceProvider.GetString("BestPost1"));
                    IncentiveAnimationViewModel.FlowVolumeGraphControl.AddTest(test, TestStageColors.Post1Color);
                    VolumeTimeGraphControl.AddTest(test, TestStageColors.Post1Color, ResourceProvider.GetString("BestPost1"));
                }

                test = (SpirometryTest)forcedBestTestCalculator.GetBestTest(2, TestType.ForcedSpirometry);
                if (test != null)
                {
                    FlowVolumeGraphControl.AddTest(test, TestStageColors.Post2Color, ResourceProvider.GetString("BestPost2"));
                    IncentiveAnimationViewModel.FlowVolumeGraphControl.AddTest(test, TestStageColors.Post2Color);
                    VolumeTimeGraphControl.AddTest(test, TestStageColors.Post2Color, ResourceProvider.GetString("BestPost2"));
                }
            }

            // Live traces are reset after the overlays are added, so the new blow's points start
            // from empty.
            FlowVolumeGraphControl.ResetLive();
            VolumeTimeGraphControl.ResetLive();

            IncentiveAnimationViewModel.Reset();
            IncentiveAnimationViewModel.FlowVolumeGraphControl.ResetLive();
            // The incentive target is recalculated for the current stage.
            IncentiveAnimationViewModel.CalculateTarget(Stage);

            // This new test object receives all live points, pulses and results of this blow; the
            // later handlers cast CurrentTest back to this type.
            CurrentTest = new SpirometryForcedTest() { DateTime = DateTime.Now, Stage = Stage, ExaminationId = ExamId };
            nowExhale = 0;

            // Keeps only digits and dots of the firmware revision before parsing, so "v2.31"
            // becomes "2.31" and qualifies. If parsing fails, the flag keeps its previous value.
            if (Double.TryParse(RemoveNonNumberDigitsAndCharacters(Device.Instance.firmwareRevision), out double version) &&
                 version >= 2.31f)
            {
                AllowPlateauAnytime = true;
            }
            // Started last, so samples arrive only after the overlays, graph resets and
            // CurrentTest are ready.
            device.StartLiveTest(TestType.ForcedSpirometry);
        }

        /// <summary>
        /// Keeps only the characters 0 to 9 and '.', in their original order; "FW 2.31b" gives
        /// "2.31".
        /// </summary>
        private static string RemoveNonNumberDigitsAndCharacters(string text)
        {
            var numericChars = "0123456789.".ToCharArray();
            return new string(text.Where(c => numericChars.Any(n => n == c)).ToArray());
        }

        public override void CancelBlow()
        {
            base.CancelBlow();
            // The base class is cancelled first, then the device is told to stop streaming.
            device.CancelLiveTest();
        }

        public override void Clear()
        {
            base.Clear();
            // Uses Reset on all three graph controls, including the incentive copy, where
            // StartBlow uses ResetLive.
            FlowVolumeGraphControl.Reset();
            VolumeTimeGraphControl.Reset();
            IncentiveAnimationViewModel.FlowVolumeGraphControl.Reset();
        }

        protected override void OnDeviceData(LiveData data)
        {
            base.OnDeviceData(data);
            // Exhale length, in whole seconds, at which the blow is judged: 6 seconds, or 3 for
            // patients aged 10 or younger.
            int plateauSeconds = 6;
            if (patient.Age <= 10)
            {
                plateauSeconds = 3;
            }

            var newLiveDataPoint = new LiveDataPoint(data.volume, data.flow, data.time);
            // The plateau flag is set only when a sample repeats volume, flow and time exactly.
            // Matching volume and flow with a different time is only logged.
            if (data.volume == lastVol && data.flow == lastFlow)
            {
                logger.Log("same vol + flow");
                logger.Log("data.time = " + data.time + " lastTime = " + lastTime);

                {
                    if (data.time == lastTime)
                    {
                        logger.Log("Plateau Detected");
                        PlateauDetected = true;
                    }
                }
            }
            // Stored after the comparison, so the next sample is compared with this one.
            lastVol = data.volume;
            lastFlow = data.flow;
            lastTime = data.time;


            // Points are kept only when CurrentTest is a forced test; the graphs update either
            // way.
            if (CurrentTest is SpirometryForcedTest forcedTest)
            {
                forcedTest.LiveData.Add(newLiveDataPoint);

            }
            // Volume and flow are divided by 100 and time by 1000 for plotting, so a volume of 350
            // plots as 3.5 and a time of 2500 ms as 2.5 s.
            FlowVolumeGraphControl.AddLivePoint(data.volume / 100f, data.flow / 100f);
            IncentiveAnimationViewModel.FlowVolumeGraphControl.AddLivePoint(data.volume / 100f, data.flow / 100f);

            VolumeTimeGraphControl.AddLivePoint(data.time / 1000f, data.volume / 100f);
            IncentiveAnimationViewModel.SetVolume(data.volume / 100f);

            // The first positive flow starts timing. While exhaling, any flow above -20 keeps the
            // exhale going. Flow at -20 or lower, or non-positive flow while idle, falls to the
            // reset branch, setting secondsPassed to 0.
            if (nowExhale == 0 && data.flow > 0)
            {
                exhaleStartTimeMs = data.time;
                nowExhale = 1;
                logger.Log("NowExhale = 1");

                VolumeTimeGraphControl.BackColor = System.Drawing.Color.White;
                FlowVolumeGraphControl.BackColor = System.Drawing.Color.White;
            }
            else
            {
                if (nowExhale == 1 && data.flow > -20)
                {
                    // If time goes backwards, the start point moves to the new time, so elapsed
                    // time never goes negative.
                    if (data.time < exhaleStartTimeMs)
                    {
                        exhaleStartTimeMs = data.time;
                    }

                    // Integer division truncates: a start of 1200 ms and a sample at 7300 ms give
                    // 6100 / 1000 = 6, which reaches the adult threshold.
                    secondsPassed = (data.time - exhaleStartTimeMs) / 1000; //in seconds

                    // At or past the threshold, the graphs turn light green when there is no
                    // plateau and the setting is on, and light pink once a plateau is flagged.
                    // With the setting off and no plateau, the colour is left as it was.
                    if (secondsPassed >= plateauSeconds)
                    {
                        if (!PlateauDetected)
                        {
                            if (_settings.ShowSixSecondGreenBorder)
                            {
                                FlowVolumeGraphControl.BackColor = System.Drawing.Color.LightGreen;
                                VolumeTimeGraphControl.BackColor = System.Drawing.Color.LightGreen;
                                IncentiveAnimationViewModel.FlowVolumeGraphControl.BackColor = System.Drawing.Color.LightGreen;
                            }
                        }
                        else
                        {
                            FlowVolumeGraphControl.BackColor = System.Drawing.Color.LightPink;
                            VolumeTimeGraphControl.BackColor = System.Drawing.Color.LightPink;
                            IncentiveAnimationViewModel.FlowVolumeGraphControl.BackColor = System.Drawing.Color.LightPink;
                        }
                    }
                    else
                    {
                        // Before the threshold, a plateau shows pink only with the firmware flag
                        // and a secondsPassed of 2 or more. In every other case the plateau flag
                        // is cleared and the graphs go white, so an early repeat sample does not
                        // carry over to the threshold check.
                        if (AllowPlateauAnytime && secondsPassed > 1 && PlateauDetected)  //after 1sec
                        {
                            FlowVolumeGraphControl.BackColor = System.Drawing.Color.LightPink;
                            VolumeTimeGraphControl.BackColor = System.Drawing.Color.LightPink;
                            IncentiveAnimationViewModel.FlowVolumeGraphControl.BackColor = System.Drawing.Color.LightPink;
                        }
                        else
                        {
                            PlateauDetected = false;
                            FlowVolumeGraphControl.BackColor = System.Drawing.Color.White;
                            VolumeTimeGraphControl.BackColor = System.Drawing.Color.White;
                            IncentiveAnimationViewModel.FlowVolumeGraphControl.BackColor = System.Drawing.Color.White;
                        }
                    }

                    {
                        // The text is rewritten once per new whole second, or on every sample
                        // while the plateau flag is set. The plateau message differs by
                        // expiratory-only mode.
                        if (secondsPassed != lastsecondsPassed || PlateauDetected)
                        {
                            lastsecondsPassed = secondsPassed;

                            if (!PlateauDetected)
                            {
                                FeedbackText = ResourceProvider.GetString("exhaledDuration") + " " + secondsPassed + " " + ResourceProvider.GetString("secondsString");
                            }
                            else
                            {
                                if (ExpOnlyMode)
                                {
                                    FeedbackText = ResourceProvider.GetString("PlateauReached");
                                }
                                else
                                {
                                    FeedbackText = ResourceProvider.GetString("PlateauReachedInhale");
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Leaves the exhale state, so the next positive flow starts a fresh timing
                    // from its own time.
                    secondsPassed = 0;  //reset
                    nowExhale = 0;
                    logger.Log("NowExhale = 0");
                }
            }
        }

        protected override void OnDevicePulses(int count, uint[] pulses)
        {
            logger.Log($"OnDevicePulses, count = {count}");

            // Appends every pulse value to the current test in order; count is used only in the
            // log line.
            var test = CurrentTest as SpirometryForcedTest;
            foreach (var i in pulses)
            {
                test.PulseData.Add(i);
            }
        }

        /// <summary>
        /// Reads fixed positions of the device result array, up to index 53, so the array needs at
        /// least 54 entries. Ratio entries are scaled by 100 into percentages; for example, a
        /// results[31] of 0.78 is stored as Fev1Fvc 78.
        /// </summary>
        protected override void OnDeviceResults(int count, double[] results)
        {
            var test = CurrentTest as SpirometryForcedTest;
            // The ATS2019 flag is copied from the examination before quality is scored.
            test.IsAts2019 = _exam.isAts2019;

            test.AddMeasurement(SpirometryParameter.Fev075, results[1]);
            test.AddMeasurement(SpirometryParameter.Fev1, results[2]);
            test.AddMeasurement(SpirometryParameter.Fev3, results[3]);
            test.AddMeasurement(SpirometryParameter.Fev6, results[4]);
            test.AddMeasurement(SpirometryParameter.Fvc, results[5]);
            test.AddMeasurement(SpirometryParameter.Pef, results[6]);
            test.AddMeasurement(SpirometryParameter.Fef25, results[7]);
            test.AddMeasurement(SpirometryParameter.Fef50, results[8]);
            test.AddMeasurement(SpirometryParameter.Fef75, results[9]);
            test.AddMeasurement(SpirometryParameter.Fef2575, results[10]);
            test.AddMeasurement(SpirometryParameter.Fiv1, results[11]);
            test.AddMeasurement(SpirometryParameter.Fivc, results[12]);
            test.AddMeasurement(SpirometryParameter.Pif, results[13]);
            test.AddMeasurement(SpirometryParameter.Fif25, results[14]);
            test.AddMeasurement(SpirometryParameter.Fif50, results[15]);
            test.AddMeasurement(SpirometryParameter.Fif75, results[16]);
            test.AddMeasurement(SpirometryParameter.Met2575, results[17]);
            test.AddMeasurement(SpirometryParameter.Fet, results[18]);
            test.AddMeasurement(SpirometryParameter.Ev, results[27]);
            // This is the back-extrapolated volume as a percentage of results[5] (FVC). For example,
            // 0.12 / 3.0 * 100 = 4. If results[5] is 0, the division gives infinity or NaN and no
            // exception is raised.
            test.AddMeasurement(SpirometryParameter.EvPerc, results[27] / results[5] * 100);
            test.AddMeasurement(SpirometryParameter.PeakTime, results[45]);
            test.AddMeasurement(SpirometryParameter.Last500v, results[46]);
            test.AddMeasurement(SpirometryParameter.Fev075Fvc, results[29] * 100);
            test.AddMeasurement(SpirometryParameter.Fev1Fvc, results[31] * 100);
            test.AddMeasurement(SpirometryParameter.Fev3Fvc, results[33] * 100);
            test.AddMeasurement(SpirometryParameter.Fev075Fev6, results[34] * 100);
            test.AddMeasurement(SpirometryParameter.Fev1Fev6, results[35] * 100);
            test.AddMeasurement(SpirometryParameter.Fef50Fvc, results[37] * 100);
            test.AddMeasurement(SpirometryParameter.Fef2575Fvc, results[38] * 100);
            test.AddMeasurement(SpirometryParameter.Fir, results[39] * 100);
            test.AddMeasurement(SpirometryParameter.R50, results[40] * 100);
            test.AddMeasurement(SpirometryParameter.Mvv, results[44]);

            //ATS2019
            test.AddMeasurement(SpirometryParameter.PossibleCough, results[47]);
            test.AddMeasurement(SpirometryParameter.TimeToPef, results[48]);
            test.AddMeasurement(SpirometryParameter.PreviousMIF, results[49]);
            test.AddMeasurement(SpirometryParameter.PlateauDetected, results[51]);
            test.AddMeasurement(SpirometryParameter.LoopStartTime, results[52]);
            test.AddMeasurement(SpirometryParameter.HesitationTime, results[53]);

            // add the device information (or information of the device that was last used)
            test.AddUnitDetails(Device.Instance.serialNumber, Device.Instance.firmwareRevision, Device.Instance.donglemac);


            // calculate test quality
            test.AtsQuality = (AtsQualityFlags)qualityCalculator.Calculate(test);
            AtsQualityStringProvider AtsQualityStringProvider = new AtsQualityStringProvider(new AtsQualityCheckDisplayPriority(true), ResourceProvider, _exam.isAts2019);
            ResultString = AtsQualityStringProvider.GetString((uint)test.AtsQuality);
            FeedbackText = "";
            
            base.OnDeviceResults(count, results);
            this.RaiseBlowComplete();


            // The ApplicationProperty.BlowType entry must already hold an int, or the unboxing
            // cast throws. A value of 1 marks the incentive as complete once and moves the value
            // to 2, so this runs only one time.
            if ((int)System.Windows.Application.Current.Properties[ApplicationProperty.BlowType] == 1)
            {
                IsIncentiveComplete = true;
                System.Windows.Application.Current.Properties[ApplicationProperty.BlowType] = 2;
            }
            // A CSV row is appended only when Device.Instance.sensorTemp equals exactly 100.
            if (Device.Instance.sensorTemp == 100)
            {
                WriteLog(results);
            }
        }

        /// <summary>
        /// Rescores a given test with the same calculator and sets ResultString. The ATS2019 flag
        /// for the text comes from whether test.FirmwareVersion is non-empty, rather than from the
        /// examination as in OnDeviceResults.
        /// </summary>
        public override void UpdateQuality(SpirometryForcedTest test)
        {
            AtsQualityStringProvider AtsQualityStringProvider = new AtsQualityStringProvider(new AtsQualityCheckDisplayPriority(true), ResourceProvider, test.FirmwareVersion != "");

            // calculate test quality
            test.AtsQuality = (AtsQualityFlags)qualityCalculator.Calculate(test);
            ResultString = AtsQualityStringProvider.GetString((uint)test.AtsQuality);
        }

        /// <summary>
        /// Both flow-volume graphs are scaled with the same patient, examination and normal values,
        /// so the incentive view matches the main one.
        /// </summary>
        public override void SetGraphScales(SpirometryExamination exam, INormalValueSet normalValueSet)
        {
            GraphAutoScaler.SetFlowVolumeGraphScales(FlowVolumeGraphControl, patient, exam, normalValueSet);
            GraphAutoScaler.SetFlowVolumeGraphScales(IncentiveAnimationViewModel.FlowVolumeGraphControl, patient, exam, normalValueSet);
            GraphAutoScaler.SetVolumeTimeGraphScales(VolumeTimeGraphControl, patient, exam, normalValueSet);
        }

        /// <summary>
        /// Appends one row per blow to results.csv, writing the header only when the file does not
        /// exist yet. File.AppendText creates the file but not the SpiroConnect folder, so that
        /// folder must already exist.
        /// </summary>
        private void WriteLog(double[] results)
        {
            var path = GetCsvFilePath();
            var writeHeaders = !File.Exists(path);

            using (StreamWriter w = File.AppendText(path))
            {
                if (writeHeaders)
                {
                    // The header order matches the values below: PEF results[6], FVC results[5],
                    // FEV1 results[2], FEV6 results[4] and FET results[18], then PEF, FVC and FEV1
                    // again and FEF2575 results[10].
                    w.Write("PEF,");
                    w.Write("FVC,");
                    w.Write("FEV1,");
                    w.Write("FEV6,");
                    w.Write("FET,");
                    w.Write("PEF,");
                    w.Write("FVC,");
                    w.Write("FEV1,");
                    w.WriteLine("FEF2575");
                }

                // Each value is multiplied by 100; only FET is rounded to a whole number before
                // writing.
                w.Write((results[6] * 100).ToString() + ",");
                w.Write((results[5] * 100).ToString() + ",");
                w.Write((results[2] * 100).ToString() + ",");
                w.Write((results[4] * 100).ToString() + ",");
                w.Write(Math.Round(results[18] * 100).ToString() + ",");
                w.Write((results[6] * 100).ToString() + ",");
                w.Write((results[5] * 100).ToString() + ",");
                w.Write((results[2] * 100).ToString() + ",");
                w.WriteLine((results[10] * 100).ToString());
                
            }
        }

        /// <summary>
        /// Writes one line per pulse value. The first four values get the labels SN, +PPL, -PPL and
        /// DEGC, and the rest are written bare.
        /// </summary>
        private void WritePulseLog(uint[] pulses)
        {
            using (StreamWriter w = File.AppendText(GetPulsesFilePath()))
            {
                var count = 0;
                foreach (var p in pulses)
                {
                    switch (count)
                    {
                        case 0:
                            w.WriteLine("SN: " + p.ToString() + ",");
                            break;
                        case 1:
                            w.WriteLine("+PPL: " + p.ToString() + ",");
                            break;
                        case 2:
                            w.WriteLine("-PPL: " + p.ToString() + ",");
                            break;
                        case 3:
                            w.WriteLine("DEGC: " + p.ToString() + ",");
                            break;
                        default:
                            w.WriteLine(p.ToString() + ",");
                            break;
                    }
                    count++;
                }
            }
        }

        /// <summary>
        /// Both log files live in a SpiroConnect folder under the user's roaming application data.
        /// </summary>
        public static string GetPulsesFilePath()
        {
            var logDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "SpiroConnect");
            return Path.Combine(logDir, "pulses.csv");
        }

        public static string GetCsvFilePath()
        {
            var logDir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "SpiroConnect");
            return Path.Combine(logDir, "results.csv");
        }

        #region EXP-ONLY

        public string ExpInspButtonText
        {
            get
            {
                if (ExpOnlyMode)
                {
                    return "EXP & INSP";   //show graph
                }
                return "EXP ONLY";           //only show volume time graph
            }
        }

        public bool ExpOnlyMode
        {
            get { return _settings.ExpiratoryOnlyMode; }
            // Writes straight into the shared settings, then raises the notification that
            // OnPropertyChanged uses to reconfigure and redraw the graphs.
            set
            {
                _settings.ExpiratoryOnlyMode = value;
                this.NotifyPropertyChanged(() => ExpOnlyMode);
            }
        }

        /// <summary>
        /// Expiratory-only mode uses a wider, shorter graph area: 1000 by 800 rather than 500 by
        /// 1600.
        /// </summary>
        public int GraphWidth
        {
            get
            {
                if (ExpOnlyMode)
                {
                    return 1000;
                }
                return 500;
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
                return 1600;
            }
        }
        #endregion
    }
}
