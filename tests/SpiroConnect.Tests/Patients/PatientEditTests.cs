/*
 * Drives the patient edit view models without their WPF-bound construction. The patient module is
 * made uninitialized and given only the repository, settings and resources its add path reads.
 * ShowAddPatient then yields the edit view model under test. The facts cover patient number length
 * and duplicates against the temporary database, the factor shown and parsed in the current
 * culture, an edit without resources, and the demispan height estimate with its limit check.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using LorveTor.Business;
using LorveTor.Business.Demispan;
using LorveTor.Common;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.Settings;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnectPcSoftware.ViewModels.Modules;
using SpiroConnectPcSoftware.ViewModels.Patients;
using SpiroConnect.Tests.DataAccess;
using Xunit;

namespace SpiroConnect.Tests.Patients
{
    /// <summary>
    /// Adding a patient (J10): the patient module's edit view model validates the patient number
    /// through the validator and, for duplicates, through the module's lookup in the database.
    /// </summary>
    public class PatientEditTests : TempDatabase
    {
        /// <summary>
        /// The module gets this same repository, so a patient added in a test is the one the
        /// duplicate check finds.
        /// </summary>
        private readonly IPatientRepository patients;

        public PatientEditTests()
        {
            patients = Factory.CreatePatientRepository();
        }

        /// <summary>
        /// The module's constructor reaches WPF (status bar, Application.Current), so the module
        /// is made without it, holding what its add path reads.
        /// </summary>
        private PatientModuleViewModel PatientModule()
        {
            var settings = new SpiroConnectSettings();
            // GetUninitializedObject runs no constructor and no field initializer. Any field the
            // add path reads must be set here, or it stays null.
            var module = (PatientModuleViewModel)FormatterServices.GetUninitializedObject(typeof(PatientModuleViewModel));
            module.PatientRepository = patients;
            module.DisplaySettings = settings.DisplaySettings;
            SetField(module, "spirometrySettings", settings.SpirometrySettings);
            SetField(module, "resourceProvider", Resources);
            return module;
        }

        private static void SetField(object target, string name, object value)
        {
            // If a field is renamed, GetField returns null and SetValue then throws, so the field
            // names must match the view model's private fields.
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        [Fact]
        public void PatientNumberTooLongOrTakenIsRefusedAndAFreeOneAccepted()
        {
            // This stored P100 is the number the duplicate check later finds taken.
            patients.Add(new Patient(NormalValueSetType.Gli)
            {
                PatientNumber = "P100", FirstName = "Ann", LastName = "Lee", DateOfBirth = new DateTime(1970, 5, 1),
                Gender = Gender.Female, Height = 165, Weight = 60, EthnicOrigin = EthnicOrigin.GLI_Caucasian, Factor = 1
            });
            var module = PatientModule();
            module.ShowAddPatient(new Patient(NormalValueSetType.Gli) { DateOfBirth = new DateTime(1980, 1, 1) });
            var edit = module.PatientViewModel;

            // 26 characters is refused, and the error text mentions 25.
            edit.PatientNumber = new string('9', 26);
            Assert.Contains("25", edit["PatientNumber"]);

            edit.PatientNumber = "P100";
            Assert.Equal(Resources.GetString("PatientNumberExists"), edit["PatientNumber"]);

            edit.PatientNumber = "P101";
            // An empty string, not null, means the number is valid.
            Assert.Equal("", edit["PatientNumber"]);
        }

        [Fact]
        public void AnExistingPatientsFactorIsShownAndReadInTheUsersCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // CurrentCulture belongs to the running thread, so it is restored in finally and later
            // tests on it keep their culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var module = PatientModule();
                module.ShowAddPatient(new Patient(NormalValueSetType.Eccs) { DateOfBirth = new DateTime(1980, 1, 1) });
                var edit = module.PatientViewModel;

                // Setting Model fills the text properties from the patient, so German formatting
                // shows the factor with a comma.
                edit.Model = new Patient(NormalValueSetType.Eccs) { DateOfBirth = new DateTime(1970, 5, 1), Factor = 0.9f };
                Assert.Equal("0,9", edit.Factor);
                // Writing the shown text back makes the view model parse "0,9" in the same
                // culture. It must give 0.9 again, not another number.
                edit.Factor = edit.Factor;
                Assert.Equal(0.9f, edit.Model.Factor);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void AnEditWithoutResourcesShowsNoTextsAndStillRefusesNonNumericEntries()
        {
            // Built with no resource provider, the display texts stay null, yet the indexer still
            // gives an error for a non-numeric height.
            var edit = new PatientEditViewModel();
            Assert.Null(edit.NormalValueSetName);
            Assert.Null(edit.HeightDisplayUnits);
            Assert.Null(edit.WeightDisplayUnits);
            edit.Height = "tall";
            Assert.NotEmpty(edit["Height"]);
        }

        [Fact]
        public void DemispanEditGivesTheHeightAndFlagsSpansOutsideTheLimits()
        {
            var demispan = new DemispanEditViewModel(new DemispanModel { Gender = Gender.Female, Age = 40 });

            demispan.Value = 30f;
            // For this 40-year-old woman the height is 2.9 × span + 92, so a span of 30 gives 179.
            Assert.Equal(2.9f * 30 + 92, demispan.Height, 3);
            Assert.True(demispan.IsDemiSpanWithinLimits);

            // A span of 34 lies outside the accepted range, though the height is still worked out
            // from it.
            demispan.Value = 34f;
            Assert.False(demispan.IsDemiSpanWithinLimits);
        }
    }
}
