/*
 * Turns the fields of an IPatient into localized display strings. The date formatter, height and
 * weight units and resource provider are fixed at construction and shared by every method. Enum
 * values such as gender, smoker status, ethnic origin and normal value set become resource keys
 * built from a prefix plus the value's name, while numbers are formatted directly. Each method
 * reads one or two patient properties and keeps no state between calls.
 */
using System;
using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Units;

namespace SpiroConnect.Common
{
    public class PatientFormatter
    {
        private readonly DateTimeFormatter _dateTimeFormatter;
        private readonly HeightUnit _heightUnit;
        private readonly WeightUnit _weightUnit;
        private readonly IResourceProvider _resourceProvider;

        public PatientFormatter(DateTimeFormatter dateTimeFormatter, HeightUnit heightUnit, WeightUnit weightUnit, IResourceProvider resourceProvider)
        {
            _dateTimeFormatter = dateTimeFormatter;
            _heightUnit = heightUnit;
            _weightUnit = weightUnit;
            _resourceProvider = resourceProvider;
        }

        /// <summary>
        /// String concatenation turns a null name part into an empty string, so a missing first
        /// name yields a leading space.
        /// </summary>
        public string GetFullName(IPatient patient)
        {
            return patient.FirstName + " " + patient.LastName;
        }

        public string GetGender(IPatient patient)
        {
            // The key is "Gender" plus the enum name, so Gender.Unspecified looks up
            // "GenderUnspecified".
            return _resourceProvider.GetString("Gender" + patient.Gender);
        }

        public string GetDateOfBirth(IPatient patient)
        {
            return _dateTimeFormatter.GetShortDateString(patient.DateOfBirth);
        }

        public string GetPatientAge(IPatient patient)
        {
            // Example: a patient aged 42 gives the short date, three spaces, then "(Age: 42)" with
            // the localized label. The age uses the invariant culture, but the date follows the
            // formatter.
            return _dateTimeFormatter.GetShortDateString(patient.DateOfBirth) + "   (" +
                _resourceProvider.GetString("Age") +": " + 
                patient.Age.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
        }

        public string GetHeightWithUnits(IPatient patient)
        {
            // A new translator is created on every call. It reads the height as stored and renders
            // it in the unit chosen at construction.
            return new HeightUnitTranslator(_resourceProvider)
                .GetValueAndUnits(patient.Height, _heightUnit);
        }

        public string GetWeightWithUnits(IPatient patient)
        {
            return new WeightUnitTranslator(_resourceProvider)
                .GetValueAndUnits(patient.Weight, _weightUnit);
        }

        public string GetBmi(IPatient patient)
        {
            // "f1" rounds to one decimal in the current culture, so 23.456 shows as "23.5", or
            // "23,5" where the decimal separator is a comma.
            return patient.BMI.ToString("f1");
        }

        public string GetBsa(IPatient patient)
        {
            return patient.BSA.ToString("f1");
        }

        public string GetShortSmokingStatus(IPatient patient)
        {
            // Example: Smoker.ExSmoker gives the key "SmokerExSmokerShort". The pack-years suffix
            // is always built, but it is appended only for the three smoker values tested below.
            string s = _resourceProvider.GetString("Smoker" + patient.Smoker + "Short");
            string packYears = " (" + _resourceProvider.GetString("PackYears") + ": " + Convert.ToInt32(patient.PackYears) + ")";

            if (patient.Smoker == Smoker.LightSmoker || patient.Smoker == Smoker.ExSmoker || patient.Smoker == Smoker.HeavySmoker)
                return s + packYears;

            return s;
        }

        public string GetEthnicOrigin(IPatient patient)
        {
            return _resourceProvider.GetString("Origin" + patient.EthnicOrigin);
        }

        public string GetNormalValueSet(IPatient patient)
        {
            return _resourceProvider.GetString("NormalValueSetShort" + patient.NormalValueSet);
        }

        public string GetCorrectionFactor(IPatient patient)
        {
            // Two decimals, so a factor of 1.05 shows as "1.05" in the current culture.
            return patient.Factor.ToString("f2");
        }

        public string GetPackYears(IPatient patient)
        {
            return patient.PackYears.ToString();
        }

    }
}
