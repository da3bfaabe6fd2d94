/*
 * Downloads a stored patient with a long Cyrillic surname to the emulated tablet, then imports the
 * tablet's examinations into the temp database through ImportEngine and a tablet import source. It
 * ends by checking the stored patients, exams and tests. As in the download test, the static
 * tablet flag is set before the Device is built and reset in finally, and all device work runs
 * inside EmulatedDeviceLoop.Run. After the import, a second upload is requested and must come back
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Units;
using SpiroConnect.Common.DataImport;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.SoftwareLink;
using SpiroConnect.Common.Validation;
using SpiroConnect.Devices;
using SpiroConnect.Tests.DataAccess;
using SpiroConnect.Tests.LiveTesting;
using SpiroConnectPcSoftware.DataImport.Tablet;
using Xunit;

namespace SpiroConnect.Tests.DataImport
{
    /// <summary>
    /// Tablet tools, Upload results (J23): the emulated tablet's examinations are received through
    /// TabletBulkDataImportSource and stored by ImportEngine, wired as TabletToolsViewModel wires them.
    /// </summary>
    [Collection(EmulatedDeviceCollection.Name)]
    public class TabletUploadTests : TempDatabase
    {
        [Fact]
        public void UploadStoresTheTabletsExaminations()
        {
            ImportEngine engine = null;
            // Fifty copies of the Cyrillic letter Ж make a long non-ASCII surname. After the
            // import, exactly one exam must be stored under this patient's PatientId.
            var cyrillic = new Patient(NormalValueSetType.Eccs)
            {
                PatientNumber = "C-1", FirstName = "Ivan", LastName = new string('Ж', 50), DateOfBirth = new DateTime(1970, 2, 3), Gender = Gender.Male,
                Height = 175, Weight = 70, EthnicOrigin = EthnicOrigin.Caucasian, Factor = 1
            };
            EmulatedDeviceCommsChannel.EmulateTablet = true;
            try
            {
                var errors = EmulatedDeviceLoop.Run(() =>
                {
                    var device = new Device(new GeneralSettings { UseDeviceEmulator = true }, EmulatedDeviceLoop.Logger);
                    Assert.True(EmulatedDeviceLoop.PumpUntil(device.isTabletConnected, 10000), "tablet not connected");

                    // A patient of this database, named in 50 Cyrillic letters, is examined on the tablet too.
                    Factory.CreatePatientRepository().Add(cyrillic);
                    // The handler is attached before StartPatientDownload, so the completion event
                    // cannot be missed. The download must finish before the import begins.
                    var downloaded = false;
                    device.AllPatientsDownloaded += (sender, e) => downloaded = true;
                    device.StartPatientDownload(new List<IPatient> { cyrillic });
                    Assert.True(EmulatedDeviceLoop.PumpUntil(() => downloaded, 10000), "download not complete");

                    var settings = new SpiroConnectSettings();
                    var validator = new PatientValidator(new DateTimeFormatter(settings.DisplaySettings.DateFormat, settings.DisplaySettings.DateSeparator),
                        new LoggedPatientValidationNotifier(Resources), HeightUnit.Cm, WeightUnit.Kg) { IsPatientNumberRequired = false };
                    var source = new TabletBulkDataImportSource(Device.Instance);
                    // This uses the same validator setup as the merge tests, with patient numbers
                    // optional and units in cm and kg. The ExamService starts from an empty
                    // examination list.
                    engine = new ImportEngine(source, new SoftwareLinkPatientImporter(Factory.CreatePatientRepository(), validator, false),
                        new ExamService(Factory.CreateExaminationRepository(), Factory.CreateForcedTestRepository(), Factory.CreateRelaxedTestRepository(), new List<IExamination>()));

                    engine.Initialise();
                    // Initialise must reach Detected before Start.
                    Assert.Equal(ImportStatus.Detected, engine.Status);
                    // Mono posts to a WinForms synchronization context through the thread that used
                    // one first (another test's, in a full run); with a plain context the import
                    // worker reports its completion from the thread pool.
                    var uiContext = SynchronizationContext.Current;
                    SynchronizationContext.SetSynchronizationContext(new SynchronizationContext());
                    try
                    {
                        engine.Start();
                        // This wait allows 15000 ms, more than the other waits. It stops early on
                        // Error, and the failure message shows the status reached.
                        Assert.True(EmulatedDeviceLoop.PumpUntil(() => engine.Status == ImportStatus.Complete || engine.Status == ImportStatus.Error, 15000), "import not complete: " + engine.Status);
                    }
                    finally
                    {
                        // The earlier context is restored and the source disposed even if the wait
                        // fails, so the loop thread keeps its own context for the tests that
                        // follow.
                        SynchronizationContext.SetSynchronizationContext(uiContext);
                        source.Dispose();
                    }

                    // The source unmarked the tablet's exams, so its next upload is empty.
                    IList<ImportedPatient> next = null;
                    device.TabletUploadComplete += (sender, patients) => next = patients;
                    // The handler above is attached first, so the second upload's result cannot be
                    // missed.
                    device.StartUploadOnNextInfo = true;
                    Assert.True(EmulatedDeviceLoop.PumpUntil(() => next != null, 10000), "second upload not complete");
                    // An empty list, rather than null, shows that an upload did happen and carried
                    // nothing.
                    Assert.Empty(next);
                });
                Assert.Empty(errors);
            }
            finally
            {
                EmulatedDeviceCommsChannel.EmulateTablet = false;
            }

            Assert.Equal(ImportStatus.Complete, engine.Status);
            Assert.Equal(100, engine.BulkDataProgress);
            // The two imported patients are the downloaded Cyrillic patient and EMU-0001. The
            // checks below look at one exam for each.
            Assert.Equal(2, engine.SuccessfullyImportedPatents);
            Assert.Equal(2, engine.TotalNewExams);
            Assert.Equal(3, engine.TotalNewTests);
            Assert.Single(Factory.CreateExaminationRepository().GetByPatientId(cyrillic.PatientId));
            var patient = Factory.CreatePatientRepository().GetByPatientNumber("EMU-0001");
            Assert.Equal(new[] { "Ada", "Emulated" }, new[] { patient.FirstName, patient.LastName });
            var exams = Factory.CreateExaminationRepository().GetByPatientId(patient.PatientId);
            Assert.Equal("Recorded on the emulated tablet", exams.Single().ExamNotes);
            var relaxed = Factory.CreateRelaxedTestRepository().GetByExamId(exams.Single().Id).Single();
            // The relaxed test read back must carry the stored patient's id and the meter serial
            // EMU00001.
            Assert.Equal(patient.PatientId, relaxed.PatientId);
            Assert.Equal("EMU00001", ((SpirometryRelaxedTest)relaxed).UnitSN);
            Assert.True(((SpirometryRelaxedTest)relaxed).GetMeasurement(SpirometryParameter.Vc).Value > 1);
            // The forced test reads back like one recorded by the meter.
            var forced = (SpirometryForcedTest)Factory.CreateForcedTestRepository().GetByExamId(exams.Single().Id).Single();
            // FEV1/FVC is held as a percentage (FEV1 / FVC * 100), so a value between 50 and 100
            // means the ratio was stored in that form.
            Assert.InRange(forced.GetMeasurement(SpirometryParameter.Fev1Fvc).Value, 50, 100);
        }
    }
}
