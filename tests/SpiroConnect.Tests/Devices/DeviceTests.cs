using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Common;
using LorveTor.Common.Logging;
using SpiroConnect.Common.Settings;
using SpiroConnect.Devices;
using SpiroConnect.Tests.LiveTesting;
using Xunit;

namespace SpiroConnect.Tests.Devices
{
    /// <summary>
    /// Device driven through the channel GeneralSettings selects, on the loop thread whose WinForms
    /// message loop runs Device's and the emulator's timers (needs an X display: xvfb-run).
    /// </summary>
    [Collection(EmulatedDeviceCollection.Name)]
    public class DeviceTests
    {
        private class ListLogger : ILogger
        {
            public readonly List<string> Messages = new List<string>();
            public void Log(string message) { Messages.Add(message); }
            public void Log(MessageLevel level, string message) { Messages.Add(message); }
            public void Log(MessageLevel level, string message, Exception exception) { Messages.Add(message); }
            public void Clear() { Messages.Clear(); }
            public void Dispose() { }
        }

        /// <summary>
        /// Runs the body on the shared loop thread (one UI thread for all tests that drive a
        /// Device, since Device.Instance is shared) and fails with what it and the timers raised.
        /// </summary>
        private static void RunOnUiThread(Action body)
        {
            Assert.Empty(EmulatedDeviceLoop.Run(body));
        }

        [Fact]
        public void EmulatedMeterIsLocatedAndStaysOnline()
        {
            RunOnUiThread(() =>
            {
                var connections = new List<bool>();
                var device = new Device(new GeneralSettings { UseDeviceEmulator = true }, new ListLogger());
                device.onConnected += (on, port) => connections.Add(on);

                Assert.True(EmulatedDeviceLoop.PumpUntil(device.isConnected, 10000));
                Assert.Equal("SpiroConnect", device.description);
                Assert.Equal("EMU00001", device.serialNumber);
                Assert.Equal("2.31", device.firmwareRevision);
                Assert.Equal(3200, device.batteryLevel);
                Assert.Equal("0004A3E00001", device.donglemac);
                Assert.Equal(1, device.CalibValidity);

                // Heartbeats keep the watchdog from taking the idle link offline.
                EmulatedDeviceLoop.PumpUntil(() => false, 3000);
                Assert.True(device.isConnected());
                Assert.Equal(new[] { true }, connections);
            });
        }

        [Fact]
        public void ForcedAndRelaxedBlowsDeliverLivePointsAndResults()
        {
            RunOnUiThread(() =>
            {
                var device = EmulatedDeviceLoop.ConnectEmulatedDevice();
                var points = new List<LiveData>();
                double[] results = null;
                int pulseCount = 0;
                device.onData += data => points.Add(data);
                device.onResults += (count, values) => results = values;
                device.onPulses += (count, pulses) => pulseCount = count;

                Assert.True(device.StartLiveTest(TestType.ForcedSpirometry));
                Assert.True(EmulatedDeviceLoop.PumpUntil(() => results != null, 10000), "no forced results");
                Assert.Equal(601, points.Count);
                Assert.Equal(0, points[0].time);
                Assert.Equal(6000, points.Last().time);
                Assert.Equal(points.Count, pulseCount);
                Assert.InRange(results[5], 4.4, 4.6);
                Assert.Equal(points.Max(o => o.volume) / 100.0, results[5], 2);
                Assert.InRange(results[2], 3.6, 3.9);
                Assert.Equal(results[2] / results[5], results[31], 3);
                Assert.True(device.isConnected());

                points.Clear();
                results = null;
                Assert.True(device.StartLiveTest(TestType.RelaxedSpirometry));
                Assert.True(EmulatedDeviceLoop.PumpUntil(() => results != null, 15000), "no relaxed results");
                Assert.Contains(points, o => o.flow < 0);
                Assert.Equal((points.Max(o => o.volume) - points.Min(o => o.volume)) / 100.0, results[0], 2);
                Assert.True(device.isConnected());
            });
        }

        [Fact]
        public void CalibrationStrokeDeliversItsResults()
        {
            RunOnUiThread(() =>
            {
                var device = EmulatedDeviceLoop.ConnectEmulatedDevice();
                var points = new List<LiveData>();
                Device.CalResults? strokeResults = null;
                device.onData += data => points.Add(data);
                device.onCalResults += r => strokeResults = r;

                Assert.True(device.startCalibration());
                Assert.True(EmulatedDeviceLoop.PumpUntil(() => strokeResults != null, 10000), "no calibration results");
                var stroke = strokeResults.Value;
                Assert.Equal(3.02, stroke.volExp, 2);
                Assert.Equal(2.98, stroke.volInsp, 2);
                Assert.Equal(98.5, stroke.pplExp, 1);
                Assert.Equal(new DateTime(2026, 1, 5, 9, 30, 0), stroke.lastCal);
                Assert.Equal(300, points.Max(o => o.volume));
            });
        }

        /// <summary>
        /// "Update" in the results form saves the new calibration to the meter and records the
        /// factors the meter then reports.
        /// </summary>
        [Fact]
        public void UpdatingTheCalibrationFactorAddsAnUpdateRow()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sc-cal-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                RunOnUiThread(() =>
                {
                    var device = EmulatedDeviceLoop.ConnectEmulatedDevice();
                    var series = new Series();
                    Device.CalResults? last = null;
                    device.onCalResults += r => { last = r; series.addIndex(0, r.volExp); series.addIndex(1, r.volInsp); };
                    for (int stroke = 0; stroke < 3; stroke++)
                    {
                        last = null;
                        series.startTest();
                        Assert.True(device.startCalibration());
                        Assert.True(EmulatedDeviceLoop.PumpUntil(() => last != null, 10000), "no result for stroke " + (stroke + 1));
                    }

                    IResourceProvider rp = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);
                    var form = new FormCalResults(Path.Combine(folder, "spiro.scd"), new SpiroConnectSettings().DisplaySettings, rp) { Series = series, OldCalResults = last.Value };
                    form.Show();
                    form.Controls.OfType<Button>().Single(o => o.Text == rp.GetString("CalibUpdateButton")).PerformClick();
                    Assert.True(EmulatedDeviceLoop.PumpUntil(() => !form.Visible, 5000), "form still open");
                    Assert.False(form.TryAgain);
                });

                var row = File.ReadAllLines(Path.Combine(folder, "calibration.csv"))[1].Split(',');
                Assert.Equal(22, row.Length);
                Assert.Equal("Update", row[0]);
                Assert.Equal(new[] { "98.5", "101.2", "98.2", "101.2" }, row.Skip(6).Take(4));
                Assert.Equal(new[] { "3.01", "3.00", "0.4", "0.1" }, row.Skip(16).Take(4));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void PatientsAreDownloadedToAndResultsUploadedFromTheEmulatedTablet()
        {
            RunOnUiThread(() =>
            {
                EmulatedDeviceCommsChannel.EmulateTablet = true;
                try
                {
                    var device = new Device(new GeneralSettings { UseDeviceEmulator = true }, new ListLogger());
                    bool tabletConnected = false;
                    device.TabletConnected += (sender, on) => tabletConnected = on;
                    Assert.True(EmulatedDeviceLoop.PumpUntil(() => tabletConnected, 10000), "tablet not connected");

                    var sent = new List<IPatient>
                    {
                        new Patient(NormalValueSetType.Gli) { PatientNumber = "P-17", FirstName = "Zoë", LastName = "Ångström", DateOfBirth = new DateTime(1981, 2, 3), Gender = Gender.Female, Height = 171.5f, Weight = 64.2f, EthnicOrigin = EthnicOrigin.Asian, Smoker = Smoker.ExSmoker, PackYears = 12 },
                        new Patient(NormalValueSetType.Eccs) { PatientNumber = "P-18", FirstName = "Tom", LastName = "Baker", DateOfBirth = new DateTime(1955, 12, 31), Gender = Gender.Male, Height = 180f, Weight = 90f }
                    };
                    var downloaded = new List<int>();
                    bool allDownloaded = false;
                    device.PatientDownloaded += (sender, n) => downloaded.Add(n);
                    device.AllPatientsDownloaded += (sender, e) => allDownloaded = true;
                    device.StartPatientDownload(sent);
                    Assert.True(EmulatedDeviceLoop.PumpUntil(() => allDownloaded, 10000), "download not complete");
                    Assert.Equal(new[] { 1, 2 }, downloaded);

                    IList<ImportedPatient> uploaded = null;
                    var progress = new List<int>();
                    device.TabletUploadProgress += (sender, percent) => progress.Add(percent);
                    device.TabletUploadComplete += (sender, patients) => uploaded = patients;
                    device.StartUploadOnNextInfo = true;
                    Assert.True(EmulatedDeviceLoop.PumpUntil(() => uploaded != null, 10000), "upload not complete");

                    Assert.Equal(100, progress.Last());
                    Assert.True(progress.Count > 1);
                    Assert.Equal(3, uploaded.Count);
                    var zoe = uploaded.Single(o => o.PatientNumber == "P-17");
                    Assert.Equal("Zoë", zoe.FirstName);
                    Assert.Equal("Ångström", zoe.LastName);
                    Assert.Equal(new DateTime(1981, 2, 3), zoe.DateOfBirth);
                    Assert.Equal(Gender.Female, zoe.Gender);
                    Assert.Equal(171.5f, zoe.Height);
                    Assert.Equal(EthnicOrigin.Asian, zoe.EthnicOrigin);
                    Assert.Equal(Smoker.ExSmoker, zoe.Smoker);
                    Assert.Equal(12, zoe.PackYears);
                    Assert.Equal(sent[0].NormalValueSet, zoe.NormalValueSet);
                    var test = (SpirometryForcedTest)zoe.Exams.Single().Tests.Single();
                    Assert.Equal(601, test.LiveData.Count);
                    Assert.InRange(test.GetMeasurement(SpirometryParameter.Fev1).Value, 3.6, 3.9);
                    Assert.Equal("EMU00001", test.UnitSN);
                    var recorded = uploaded.Single(o => o.PatientNumber == "EMU-0001");
                    Assert.Contains(recorded.Exams.Single().Tests, o => o is SpirometryRelaxedTest);

                    // Once the exams are unmarked the next upload is empty.
                    device.UnmarkTabletExamsForUpload();
                    uploaded = null;
                    device.StartUploadOnNextInfo = true;
                    Assert.True(EmulatedDeviceLoop.PumpUntil(() => uploaded != null, 10000), "second upload not complete");
                    Assert.Empty(uploaded);
                }
                finally
                {
                    EmulatedDeviceCommsChannel.EmulateTablet = false;
                }
            });
        }

        [Fact]
        public void UsbAndBluetoothLocatorsFindNothingWithoutHardware()
        {
            RunOnUiThread(() =>
            {
                var logger = new ListLogger();
                var connections = new List<bool>();
                var device = new Device(new GeneralSettings(), logger);
                device.onConnected += (on, port) => connections.Add(on);
                EmulatedDeviceLoop.PumpUntil(() => false, 2500);
                Assert.False(device.isConnected());
                Assert.False(device.FTDIexists);
                Assert.Empty(connections);

                // The poll timer retries the Bluetooth locator, which finds no adaptor.
                device.StartLocalBluetooth();
                Assert.True(EmulatedDeviceLoop.PumpUntil(() => logger.Messages.Contains("Bluetooth adaptor not detected"), 3000));
                Assert.False(device.isConnected());
                Assert.Empty(connections);
            });
        }
    }
}
