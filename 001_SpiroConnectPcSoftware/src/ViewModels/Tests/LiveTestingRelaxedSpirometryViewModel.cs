/*
 * Drives a live relaxed spirometry blow. StartBlow overlays the best earlier relaxed test of stage
 * 0, makes a fresh SpirometryRelaxedTest the CurrentTest and starts the device. OnDeviceData
 * checks each incoming sample against the last graphed point, then stores it and plots it on the
 * volume-time graph. OnDeviceResults copies chosen entries of the results array into the test as
 * measurements and raises BlowComplete. The expiratory-only flag lives in the SpirometrySettings
 * passed in, and changing it reconfigures and redraws the graph.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using LorveTor.WindowsForms.Graphs;
using LorveTor.Wpf.Mvvm;
using SpiroConnect;
using SpiroConnect.Common.Settings;
using SpiroConnect.Devices;
using SpiroConnect.LiveController;
using SpiroConnect.Results;
using Color = System.Drawing.Color;

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    public class LiveTestingRelaxedSpirometryViewModel : LiveTestingViewModelBase
    {
        private readonly SpirometryExamination exam;
        /// <summary>
        /// Last point that was graphed, used to filter the next sample. It is static, so every
        /// instance shares it. OnDeviceResults sets it back to null so the next blow starts without
        /// a reference point.
        /// </summary>
        private static LiveDataPoint _last = null;
        /// <summary>
        /// Settings object passed in by the caller. ExpOnlyMode reads and writes its
        /// ExpiratoryOnlyMode directly, so a toggle here changes that object for everyone holding
        /// it.
        /// </summary>
        private readonly SpirometrySettings _settings;

        public LiveTestingRelaxedSpirometryViewModel(
            IPatient patient,
            Device device,
            IResourceProvider resourceProvider,
            SpirometryExamination exam,
            SpirometrySettings settings
        ) : base(patient, device, resourceProvider)
        {
            this.exam = exam;
            _settings = settings;

            // The graph starts in whatever expiratory-only mode the settings hold; later toggles
            // reach it through OnPropertyChanged.
            VolumeTimeGraphControl = new RelaxedVolumeTimeGraphControl
            {
                TitleY = ResourceProvider.GetString("VolumeAxisLabel"),
                TitleX = ResourceProvider.GetString("TimeAxisLabel"),
                ExpOnlyMode = _settings.ExpiratoryOnlyMode
            };
        }

        // For XAML Designer
        public LiveTestingRelaxedSpirometryViewModel()
            : this(null, null, null, null, null)
        {
        }

        public RelaxedVolumeTimeGraphControl VolumeTimeGraphControl { get; set; }

        protected override void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(sender, e);

            // A mode toggle is pushed into the graph, and Invalidate makes it repaint with the new
            // layout.
            if (e.PropertyName == "ExpOnlyMode")
            {
                VolumeTimeGraphControl.SetRelaxedExpOnlyMode(ExpOnlyMode);
                VolumeTimeGraphControl.Invalidate();

                NotifyPropertyChanged("");
                NotifyPropertyChanged("");
            }
        }

        public override void StartBlow()
        {
            // Undoes the light-green background and instruction title that OnDeviceData may have
            // set during the previous blow.
            VolumeTimeGraphControl.BackColor = Color.White;

            VolumeTimeGraphControl.graphTitle = "";

            base.StartBlow();

            // The best stage-0 relaxed test by the Vc criterion is drawn in red as a reference
            // behind the new live trace; when there is no earlier test, nothing is overlaid.
            SpirometryTest lastBestTest = (SpirometryTest)new RelaxedBestTestCalculator(exam, RelaxedBestCriteria.Vc).GetBestTest(
                0,
                TestType.RelaxedSpirometry
            );
            if (lastBestTest != null)
            {
                VolumeTimeGraphControl.AddTest(
                    lastBestTest,
                    Color.Red,
                    ""
                );
            }

            VolumeTimeGraphControl.ResetLive();

            // New test record tagged with the current stage and examination. It must be
            // CurrentTest before StartLiveTest, so that samples arriving from the device have a
            // test to collect into.
            SpirometryRelaxedTest spirometryRelaxedTest = new SpirometryRelaxedTest
            {
                DateTime = DateTime.Now,
                Stage = Stage,
                ExaminationId = ExamId
            };

            CurrentTest = spirometryRelaxedTest;

            device.StartLiveTest(TestType.RelaxedSpirometry);
        }

        public override void CancelBlow()
        {
            base.CancelBlow();
            device.CancelLiveTest();
        }

        protected override void OnDeviceData(LiveData data)
        {
            // Samples are graphed and stored unless one of the checks below clears this flag.
            bool addToGraph = true;

            base.OnDeviceData(data);

            var liveDataPoint = new LiveDataPoint(data.volume, data.flow, data.time);

            // A sample more than 50 in volume away from the last graphed point, with volume and
            // flow both exactly 1000, is not plotted. Instead the graph turns light green and
            // shows the tidalDoneInstruct text. Example: last volume 400, sample 1000/1000, a
            // difference of 600, so it triggers.
            if (_last != null)
            {
                if (
                    data.volume > _last.Volume + 50 ||
                    data.volume < _last.Volume - 50
                )
                {
                    if (data.volume == 1000 && data.flow == 1000)
                    {
                        VolumeTimeGraphControl.BackColor = Color.LightGreen;

                        VolumeTimeGraphControl.graphTitle = ResourceProvider.GetString("tidalDoneInstruct");

                        addToGraph = false;
                    }
                }
            }

            // The first sample of a blow seeds the reference point. It then passes the next check,
            // because its time is not more than 3000 past itself.
            if (_last == null)
            {
                _last = new LiveDataPoint(data.volume, data.flow, data.time);
            }

            // A sample with the same volume and flow as the last graphed point, arriving more than
            // 3000 later in device time, is dropped. Because _last only advances when a point is
            // added, the comparison is always against the last graphed point.
            if (data.volume == _last.Volume && data.flow == _last.Flow && data.time > _last.Time + 3000)
            {
                addToGraph = false;
            }

            var liveTest = CurrentTest as SpirometryRelaxedTest;

            if (addToGraph)
            {
                _last.Flow = data.flow;
                _last.Volume = data.volume;
                _last.Time = data.time;

                if (liveTest != null)
                {
                    liveTest.LiveData.Add(liveDataPoint);
                }
                // Caps the stored trace: when the count reaches 2000, the entry at index 1 is
                // removed, which keeps the very first point and leaves 1999.
                if (liveTest != null && liveTest.LiveData.Count > 1999)
                {
                    liveTest.LiveData.RemoveAt(1);
                }

                // Time is divided by 1000 and volume by -100, so time 2500 and volume 350 plot at
                // (2.5, -3.5); the sign flip inverts the volume axis.
                VolumeTimeGraphControl.AddLivePoint(data.time / 1000f, -data.volume / 100f);
            }
        }

        protected override void OnDeviceResults(int count, double[] results)
        {
            // Clears the shared reference point so the next blow's first sample seeds it afresh.
            _last = null;

            SpirometryTest spirometryTest = CurrentTest as SpirometryRelaxedTest;

            // Results are read at fixed indexes: 0 for Vc, 19 to 26, 41 to 43, and 50 to 51. The
            // array must therefore have at least 52 entries.
            spirometryTest.AddMeasurement(SpirometryParameter.Vc, results[0]);

            spirometryTest.AddMeasurement(SpirometryParameter.Evc, results[19]);
            spirometryTest.AddMeasurement(SpirometryParameter.Ivc, results[20]);
            spirometryTest.AddMeasurement(SpirometryParameter.Ic, results[21]);
            spirometryTest.AddMeasurement(SpirometryParameter.Tv, results[22]);
            spirometryTest.AddMeasurement(SpirometryParameter.Ti, results[23]);
            spirometryTest.AddMeasurement(SpirometryParameter.Te, results[24]);
            spirometryTest.AddMeasurement(SpirometryParameter.Irv, results[25]);
            spirometryTest.AddMeasurement(SpirometryParameter.Erv, results[26]);

            // These two ratios are scaled by 100, so a result of 0.42 is stored as 42.
            spirometryTest.AddMeasurement(SpirometryParameter.Ti_TTot, results[41] * 100);
            spirometryTest.AddMeasurement(SpirometryParameter.Tv_Ti, results[42] * 100);
            spirometryTest.AddMeasurement(SpirometryParameter.Fr, results[43]);
            spirometryTest.AddMeasurement(SpirometryParameter.TidalUnstable, results[50]);
            spirometryTest.AddMeasurement(SpirometryParameter.PlateauDetected, results[51]);

            spirometryTest.AddUnitDetails(Device.Instance.serialNumber, Device.Instance.firmwareRevision, Device.Instance.donglemac);

            // The base sets the state to BlowComplete before the event is raised, so handlers see
            // the completed state.
            base.OnDeviceResults(count, results);

            RaiseBlowComplete();
        }

        public override void SetGraphScales(SpirometryExamination exam, INormalValueSet normalValueSet)
        {
            GraphAutoScaler.SetRelaxedVolumeTimeGraphScales(
                VolumeTimeGraphControl,
                patient,
                exam,
                normalValueSet
            );
        }

        /// <summary>
        /// Has no effect for relaxed blows.
        /// </summary>
        public override void UpdateQuality(SpirometryForcedTest test)
        {
        }

        public string ExpInspButtonText
        {
            // Names the other mode: "EXP ONLY" while both directions are shown, "EXP & INSP" while
            // only expiration is shown.
            get { return ExpOnlyMode ? "EXP & INSP" : "EXP ONLY"; }
        }

        public bool ExpOnlyMode
        {
            get { return _settings.ExpiratoryOnlyMode; }
            set
            {
                _settings.ExpiratoryOnlyMode = value;
                NotifyPropertyChanged(() => ExpOnlyMode);
            }
        }

        public int GraphHeight
        {
            // Exp-only mode uses half the height, 800 instead of 1600.
            get { return ExpOnlyMode ? 800 : 1600; }
        }
    }
}
