using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using LorveTor.Business;
using LorveTor.Business.Demispan;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.Validation;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnectPcSoftware.ViewModels.Patients;
using Xunit;

namespace SpiroConnect.Tests.Patients
{
    /// <summary>
    /// Adding a patient (J10): the patient module's edit view model validates the patient number
    /// through the validator and, for duplicates, through the module's lookup in the database.
    /// </summary>
    public class PatientEditTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sc-patients-" + Guid.NewGuid().ToString("N"));
        private readonly IResourceProvider resources = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);
        private readonly IPatientRepository patients;

        public PatientEditTests()
        {
            Singleton<ILogger>.Initialise(new DefaultLoggerFactory());
            Directory.CreateDirectory(folder);
            var databasePath = Path.Combine(folder, "patients.scd");
            var databaseFactory = new SqLiteDatabaseFactory(databasePath, resources);
            databaseFactory.CreateDatabaseManager().CreateDatabase(databasePath);
            patients = databaseFactory.CreatePatientRepository();
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        [Fact]
        public void PatientNumberTooLongIsRefusedAndAValidOneAccepted()
        {
            var settings = new SpiroConnectSettings();
            var display = settings.DisplaySettings;
            var validator = new PatientValidator(new DateTimeFormatter(display.DateFormat, display.DateSeparator),
                new LoggedPatientValidationNotifier(resources), display.HeightUnits, display.WeightUnits);
            var edit = new PatientEditViewModel(new Patient(NormalValueSetType.Gli) { DateOfBirth = new DateTime(1980, 1, 1) },
                NormalValueSetType.Gli, "dd/MM/yyyy", display.HeightUnits, display.WeightUnits, validator, resources);

            edit.PatientNumber = new string('9', 26);
            Assert.Contains("25", edit["PatientNumber"]);

            edit.PatientNumber = "P101";
            Assert.Equal("", edit["PatientNumber"]);
        }

        [Fact]
        public void DemispanEditGivesTheHeightAndFlagsSpansOutsideTheLimits()
        {
            var demispan = new DemispanEditViewModel(new DemispanModel { Gender = Gender.Female, Age = 40 });

            demispan.Value = 30f;
            Assert.Equal(2.9f * 30 + 92, demispan.Height, 3);
            Assert.True(demispan.IsDemiSpanWithinLimits);

            demispan.Value = 34f;
            Assert.False(demispan.IsDemiSpanWithinLimits);
        }
    }
}
