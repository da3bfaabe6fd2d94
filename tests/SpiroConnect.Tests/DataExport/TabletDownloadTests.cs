/*
 * Sends two selected patients to the emulated tablet through the export engine, then asks the
 * tablet for an upload and checks that both patients come back intact. The tablet flag on the
 * emulated channel is static, so it is set before the Device is built and reset in a finally
 * block. All device work runs inside EmulatedDeviceLoop.Run, whose returned error list must be
 * empty. The counts and the patients received are checked only after the loop has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveTor.Business;
using SpiroConnect.Common.Settings;
using SpiroConnect.Devices;
using SpiroConnect.Tests.LiveTesting;
using SpiroConnectPcSoftware.DataExport;
using SpiroConnectPcSoftware.DataExport.Tablet;
using Xunit;

namespace SpiroConnect.Tests.DataExport
{
    /// <summary>
    /// Tablet tools, Download patients (J22): the selected patients are sent to the emulated tablet
    /// through TabletDataExporter and ExportEngine, wired as TabletToolsViewModel wires them.
    /// </summary>
    [Collection(EmulatedDeviceCollection.Name)]
    public class TabletDownloadTests
    {
        [Fact]
        public void DownloadSendsTheSelectedPatientsToTheTablet()
        {
            // Declared outside the loop body so the lambdas can assign them and the assertions
            // after Run can read them.
            ExportEngine engine = null;
            int exported = 0;
            IList<ImportedPatient> onTablet = null;
            var selected = new List<IPatient>
            {
                new Patient(NormalValueSetType.Gli) { PatientNumber = "D-1", FirstName = "Ruth", LastName = "Hale", DateOfBirth = new DateTime(1964, 8, 9), Gender = Gender.Female, Height = 158, Weight = 55, EthnicOrigin = EthnicOrigin.Caucasian, Factor = 1 },
                new Patient(NormalValueSetType.Gli) { PatientNumber = "D-2", FirstName = "Omar", LastName = "Said", DateOfBirth = new DateTime(1990, 1, 20), Gender = Gender.Male, Height = 181, Weight = 77, EthnicOrigin = EthnicOrigin.Caucasian, Factor = 1 }
            };
            // This must be set before the Device is constructed. The finally block below turns it
            // off again, so later tests in the shared collection start without a tablet.
            EmulatedDeviceCommsChannel.EmulateTablet = true;
            try
            {
                var errors = EmulatedDeviceLoop.Run(() =>
                {
                    var device = new Device(new GeneralSettings { UseDeviceEmulator = true }, EmulatedDeviceLoop.Logger);
                    Assert.True(EmulatedDeviceLoop.PumpUntil(device.isTabletConnected, 10000), "tablet not connected");

                    using (var exporter = new TabletDataExporter(Device.Instance))
                    {
                        engine = new ExportEngine(exporter) { PatentList = selected };
                        engine.PatientExported += (sender, e) => exported++;
                        engine.Initialise();
                        // Initialise must report Detected before Start is called. Otherwise, Start
                        // would run against a tablet the engine has not found.
                        Assert.Equal(ExportStatus.Detected, engine.Status);
                        engine.Start();
                        // PumpUntil keeps the loop thread's messages flowing while it polls, so
                        // the device's timers can carry the export forward. It waits for at most
                        // 10000 ms, and the failure message includes the status reached.
                        Assert.True(EmulatedDeviceLoop.PumpUntil(() => engine.Status == ExportStatus.Complete, 10000), "export not complete: " + engine.Status);
                    }

                    // What the tablet now holds comes back in its next upload.
                    device.TabletUploadComplete += (sender, patients) => onTablet = patients;
                    // The handler is attached before the flag is set, so an upload that starts on
                    // the next info message cannot be missed.
                    device.StartUploadOnNextInfo = true;
                    Assert.True(EmulatedDeviceLoop.PumpUntil(() => onTablet != null, 10000), "upload not complete");
                });
                Assert.Empty(errors);
            }
            finally
            {
                EmulatedDeviceCommsChannel.EmulateTablet = false;
            }

            Assert.Equal(2, exported);
            Assert.Equal(2, engine.TotalPatients);
            // The tablet may hold other patients, so only numbers with the "D-" prefix are kept.
            // Sorting by number puts D-1 (Ruth Hale) before D-2 (Omar Said).
            var received = onTablet.Where(o => o.PatientNumber.StartsWith("D-")).OrderBy(o => o.PatientNumber).ToList();
            Assert.Equal(new[] { "Ruth Hale", "Omar Said" }, received.Select(o => o.FirstName + " " + o.LastName));
            // After the sort, received[1] is D-2, so these checks show that Omar's date of birth
            // and gender survived the round trip.
            Assert.Equal(new DateTime(1990, 1, 20), received[1].DateOfBirth);
            Assert.Equal(Gender.Male, received[1].Gender);
        }
    }
}
