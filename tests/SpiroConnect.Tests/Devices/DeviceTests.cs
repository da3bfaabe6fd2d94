/*
 * Drives Device against the emulated meter and against no hardware. Each test's body runs on the
 * shared loop thread through RunOnUiThread, which fails the test if the body or a timer raised an
 * error. The calibration test runs three strokes, gives their results to the calibration results
 * form, clicks Update and reads the row written to calibration.csv in a temp folder. The
 * collection attribute keeps these tests from running alongside the other tests that use
 * Device.Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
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
        /// <summary>
        /// Keeps only the message text of each log call, dropping the level and exception, so a
        /// test can look for one exact message.
        /// </summary>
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
            // Run returns the errors collected on the loop thread, and asserting that list empty
            // makes a failure show them.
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

                // isConnected is passed as a method group, so PumpUntil calls it again on every
                // poll.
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
                // A single onConnected event carrying true means the link came up once and never
                // dropped.
                Assert.Equal(new[] { true }, connections);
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
                    // Each result adds its expiratory volume at index 0 and its inspiratory volume
                    // at index 1 of the series, and is kept in last for the form.
                    device.onCalResults += r => { last = r; series.addIndex(0, r.volExp); series.addIndex(1, r.volInsp); };
                    for (int stroke = 0; stroke < 3; stroke++)
                    {
                        // last is reset before each of the three strokes, so the wait below sees
                        // only that stroke's result.
                        last = null;
                        series.startTest();
                        Assert.True(device.startCalibration());
                        Assert.True(EmulatedDeviceLoop.PumpUntil(() => last != null, 10000), "no result for stroke " + (stroke + 1));
                    }

                    IResourceProvider rp = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);
                    // The form gets the series from all three strokes and the last stroke's result
                    // as its old calibration. calibration.csv is later read from the folder of the
                    // database path given here.
                    var form = new FormCalResults(Path.Combine(folder, "spiro.scd"), new SpiroConnectSettings().DisplaySettings, rp) { Series = series, OldCalResults = last.Value };
                    form.Show();
                    // The Update button is found by its localised text, so this line depends on
                    // the CalibUpdateButton resource string.
                    form.Controls.OfType<Button>().Single(o => o.Text == rp.GetString("CalibUpdateButton")).PerformClick();
                    // The form must hide itself within 5000 ms of the click, and TryAgain must
                    // stay false.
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
                // The temp folder is removed even when the test fails.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void UsbAndBluetoothLocatorsFindNothingWithoutHardware()
        {
            RunOnUiThread(() =>
            {
                var logger = new ListLogger();
                var connections = new List<bool>();
                // UseDeviceEmulator is not set here, so Device searches for USB and Bluetooth
                // hardware instead.
                var device = new Device(new GeneralSettings(), logger);
                device.onConnected += (on, port) => connections.Add(on);
                // Pumps for the full 2500 ms so the locators get time to run. After that, no
                // connection and no onConnected event may have happened.
                EmulatedDeviceLoop.PumpUntil(() => false, 2500);
                Assert.False(device.isConnected());
                Assert.False(device.FTDIexists);
                Assert.Empty(connections);

                // The poll timer retries the Bluetooth locator, which finds no adaptor.
                device.StartLocalBluetooth();
                // Waits up to 3000 ms for the ListLogger to record this exact message.
                Assert.True(EmulatedDeviceLoop.PumpUntil(() => logger.Messages.Contains("Bluetooth adaptor not detected"), 3000));
                Assert.False(device.isConnected());
                Assert.Empty(connections);
            });
        }
    }
}
