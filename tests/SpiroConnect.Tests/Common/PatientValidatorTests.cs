/*
 * Checks PatientValidator's list of failing fields and its notifier message, using the program's
 * own resources so the texts match what the user reads. Each case starts from ValidPatient, breaks
 * some fields, and compares the ordered PatientField list. In every case here the notifier's
 * FailureReasonMessage names the last field in that list.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Units;
using SpiroConnect.Common.Validation;
using Xunit;

namespace SpiroConnect.Tests.Common
{
    public class PatientValidatorTests
    {
        // The program's own texts, as the program reads them.
        private readonly IResourceProvider resources = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);

        private static Patient ValidPatient()
        {
            return new Patient(NormalValueSetType.Gli)
            {
                PatientNumber = "P1", FirstName = "Ann", LastName = "Lee", DateOfBirth = new DateTime(1970, 5, 1), Gender = Gender.Female,
                Height = 165, Weight = 60, EthnicOrigin = EthnicOrigin.GLI_Caucasian, Factor = 1, Smoker = Smoker.NonSmoker
            };
        }

        /// <summary>
        /// Heights default to centimetres; the date formatter is fixed so results do not depend on
        /// the machine's culture.
        /// </summary>
        private static PatientValidator Validator(LoggedPatientValidationNotifier notifier, HeightUnit heightUnit = HeightUnit.Cm)
        {
            return new PatientValidator(new DateTimeFormatter(DateDisplayFormat.Universal, DateDisplaySeparator.Dash), notifier, heightUnit);
        }

        [Fact]
        public void MissingNumberAndOverlongNameAreRejected()
        {
            var notifier = new LoggedPatientValidationNotifier(resources);
            var patient = ValidPatient();
            patient.PatientNumber = null;
            // Fifty-one characters is one over the 0 to 50 range named in the message.
            patient.FirstName = new string('a', 51);

            Assert.False(Validator(notifier).Validate(patient, out IList<PatientField> fields));

            Assert.Equal(new[] { PatientField.PatientNumber, PatientField.FirstName }, fields);
            Assert.Equal("The length of field First Name must be between 0 and 50 characters.", notifier.FailureReasonMessage);
            // The same notifier is reused here; a valid patient passes through the overload
            // without the field list.
            Assert.True(Validator(notifier).Validate(ValidPatient()));
        }

        [Fact]
        public void UnsetGenderSmokerAndOriginAreRejectedWhereRequired()
        {
            var notifier = new LoggedPatientValidationNotifier(resources);
            var patient = ValidPatient();
            patient.Gender = Gender.Unspecified;
            patient.Smoker = Smoker.Unspecified;
            patient.EthnicOrigin = EthnicOrigin.Unknown;
            var validator = Validator(notifier);

            // By default Smoker.Unspecified is accepted and EthnicOrigin.Unknown is refused;
            // Gender.Unspecified is refused in both runs.
            Assert.False(validator.Validate(patient, out IList<PatientField> fields));
            Assert.Equal(new[] { PatientField.Gender, PatientField.EthnicOrigin }, fields);
            Assert.Equal("Field EthnicOrigin is invalid.", notifier.FailureReasonMessage);

            validator.IsSmokerRequired = true;
            validator.IsUnknownEthnicOriginAllowed = true;
            validator.Validate(patient, out fields);
            // With both switches flipped, Smoker joins the list and EthnicOrigin leaves it.
            Assert.Equal(new[] { PatientField.Gender, PatientField.Smoker }, fields);
        }

        [Fact]
        public void OutOfRangeValuesAreRejectedWithTheRangeInTheUsersUnits()
        {
            var notifier = new LoggedPatientValidationNotifier(resources);
            var patient = ValidPatient();
            // A six-month-old birth date is refused. A weight of 0 is not in the list, so it
            // passes. A height of 310 and a factor of 1.6 (above 1.5) fail.
            patient.DateOfBirth = DateTime.Today.AddMonths(-6);
            patient.Factor = 1.6f;
            patient.Weight = 0;
            patient.Height = 310;

            Assert.False(Validator(notifier, HeightUnit.Inches).Validate(patient, out IList<PatientField> fields));

            Assert.Equal(new[] { PatientField.DateOfBirth, PatientField.Height, PatientField.Factor }, fields);
            Assert.Equal("Field Factor is out of range. Valid input is 0.5-1.5.", notifier.FailureReasonMessage);
            Assert.False(Validator(notifier, HeightUnit.Inches).ValidateHeight(19));
            // With an inch validator, the message states the height limits in inches, 8-118.
            Assert.Equal("Field Height is out of range. Valid input is 8-118.", notifier.FailureReasonMessage);
        }
    }
}
