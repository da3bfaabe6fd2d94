/*
 * Checks each patient field against length, range and required rules, using the limits in
 * PatientConstants. Every check that fails reports through the optional notifier, but only while
 * RaiseNotifications is true. Validate runs all field checks and collects every failing field in a
 * fixed order. The required flags are public and can be changed between calls, and any such change
 * affects every later validation. Height and weight are compared in the configured display units,
 * so out-of-range messages show ranges in the units the user sees.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Units;

namespace SpiroConnect.Common.Validation
{
    /// <summary>
    /// Provides validation of a <see cref="Patient"/>.
    /// </summary>
    public class PatientValidator
    {
        private readonly DateTimeFormatter _dateTimeFormatter;
        private readonly HeightUnit _heightUnits;
        private readonly WeightUnit _weightUnits;

        /// <summary>
        /// This may be null, and each check then only returns its result. A notifier that keeps one
        /// message, such as LoggedPatientValidationNotifier, ends up holding the message of the
        /// last failing check.
        /// </summary>
        public IPatientValidationNotifier Notifier { get; private set; }

        /// <summary>
        /// This is not set in the constructor, so it starts false and an unspecified smoker status
        /// passes.
        /// </summary>
        public bool IsSmokerRequired { get; set; }
        public bool IsFactorRequired { get; set; }
        public bool IsPatientNumberRequired { get; set; }
        public bool IsUnknownEthnicOriginAllowed { get; set; }

        private bool _raiseNotifications = true;

        public PatientValidator(DateTimeFormatter dateTimeFormatter, IPatientValidationNotifier notifier, HeightUnit heightUnits = HeightUnit.Cm, WeightUnit weightUnits = WeightUnit.Kg)
        {
            Notifier = notifier;
            _dateTimeFormatter = dateTimeFormatter;
            _heightUnits = heightUnits;
            _weightUnits = weightUnits;

            // By default a patient needs a factor and a patient number, and an Unknown ethnic
            // origin is rejected.
            IsFactorRequired = true;
            IsPatientNumberRequired = true;
            IsUnknownEthnicOriginAllowed = false;
        }

        /// <summary>
        /// Gets or sets whether to raise notifications.
        /// </summary>
        public bool RaiseNotifications
        {
            get { return _raiseNotifications; }
            set { _raiseNotifications = value; }
        }

        /// <summary>
        /// Validates a <see cref="Patient"/>.
        /// </summary>
        public bool Validate(IPatient patient)
        {
            IList<PatientField> fields;
            return Validate(patient, out fields);
        }

        /// <summary>
        /// Validates a <see cref="Patient"/>.
        /// </summary>
        public bool Validate(IPatient patient, out IList<PatientField> invalidFields)
        {
            // There is no short-circuit, so several fields can fail in one call. They are listed
            // in check order, from patient number through factor.
            invalidFields = new List<PatientField>();

            if (!ValidatePatientNumber(patient.PatientNumber))
                invalidFields.Add(PatientField.PatientNumber);

            if (!ValidateFirstName(patient.FirstName))
                invalidFields.Add(PatientField.FirstName);

            if (!ValidateLastName(patient.LastName))
                invalidFields.Add(PatientField.LastName);

            if (!ValidateGender(patient.Gender))
                invalidFields.Add(PatientField.Gender);

            if (!ValidateSmoker(patient.Smoker))
                invalidFields.Add(PatientField.Smoker);

            if (!ValidateDateOfBirth(patient.DateOfBirth))
                invalidFields.Add(PatientField.DateOfBirth);

            if (!ValidateHeight(patient.Height))
                invalidFields.Add(PatientField.Height);

            if (!ValidateWeight(patient.Weight))
                invalidFields.Add(PatientField.Weight);

            if (!ValidateEthnicOrigin(patient.EthnicOrigin))
                invalidFields.Add(PatientField.EthnicOrigin);

            if (!ValidateFactor(patient.Factor))
                invalidFields.Add(PatientField.Factor);

            return (invalidFields.Count == 0);
        }

        public bool ValidateSmoker(Smoker smoker)
        {
            if (IsSmokerRequired && smoker == Smoker.Unspecified)
            {
                if (Notifier != null && _raiseNotifications)
                    Notifier.FieldValueIsInvalid("Smoker");

                return false;
            }

            return true;
        }

        public bool ValidatePackYears(ushort value)
        {
            // The range is inclusive. Because the value is a ushort, only the upper limit of 250
            // can fail. Validate does not call this check.
            return CheckRange("PackYears", value, 0, 250, "0");
        }

        public bool ValidateGender(Gender gender)
        {
            // An unspecified gender always fails. No flag relaxes this rule.
            if (gender == Gender.Unspecified)
            {
                if (Notifier != null && _raiseNotifications)
                    Notifier.FieldValueIsInvalid("Gender");

                return false;
            }

            return true;
        }

        public bool ValidateEthnicOrigin(EthnicOrigin origin)
        {
            if (origin == EthnicOrigin.Unknown && !IsUnknownEthnicOriginAllowed)
            {
                if (Notifier != null && _raiseNotifications)
                    Notifier.FieldValueIsInvalid("EthnicOrigin");

                return false;
            }

            return true;
        }

        public bool ValidatePatientNumber(string value)
        {
            // When patient numbers are not required, any value passes, including null. Otherwise
            // null is reported as missing.
            return !IsPatientNumberRequired || CheckLength("PatientNumber", value, PatientConstants.PatientNumberMinLength, PatientConstants.PatientNumberMaxLength);
        }

        public bool ValidateDateOfBirth(DateTime value)
        {
            // Both ends are midnight today shifted by whole years. A birth date carrying a time of
            // day on the latest allowed day is later than that midnight, so it fails.
            DateTime now = DateTime.Today;
            DateTime earliest = now.AddYears(-PatientConstants.AgeMax);
            DateTime latest = now.AddYears(-PatientConstants.AgeMin);
            return CheckRange("DOB", value, earliest, latest);
        }

        public bool ValidateFirstName(string value)
        {
            // Null and empty first names both pass, because allowNull is true and the minimum
            // length is 0.
            return CheckLength("FirstName", value, 0, PatientConstants.FirstNameMaxLength, true);
        }

        public bool ValidateLastName(string value)
        {
            return CheckLength("LastName", value, 0, PatientConstants.LastNameMaxLength, true);
        }

        public bool ValidateHeight(float value)
        {
            // Value and limits are converted to the display unit before comparing. In centimetres
            // nothing changes, and in other units the message shows whole numbers because of the
            // "0" format.
            return CheckRange("Height",
                UnitsConverter.ConvertHeightFromCm(value, _heightUnits),
                UnitsConverter.ConvertHeightFromCm(PatientConstants.HeightCmMin, _heightUnits),
                UnitsConverter.ConvertHeightFromCm(PatientConstants.HeightCmMax, _heightUnits),
                "0"
            );
        }

        public bool ValidateWeight(float value)
        {
            return CheckRange("Weight",
                UnitsConverter.ConvertWeightFromKg(value, _weightUnits),
                UnitsConverter.ConvertWeightFromKg(PatientConstants.WeightKgMin, _weightUnits),
                UnitsConverter.ConvertWeightFromKg(PatientConstants.WeightKgMax, _weightUnits),
                "0"
            );
        }

        public bool ValidateFactor(float value)
        {
            // The "0.#" format shows at most one decimal in the range message, and the comparison
            // uses the unrounded limits.
            return !IsFactorRequired || CheckRange("Factor", value, PatientConstants.FactorMin, PatientConstants.FactorMax, "0.#");
        }

        private bool CheckRange(string name, DateTime value, DateTime low, DateTime high)
        {
            // Both bounds are inclusive, so dates exactly on either limit pass.
            if (value < low || value > high)
            {
                if (Notifier != null && _raiseNotifications)
                    Notifier.FieldValueOutOfRange(name, value,
                        _dateTimeFormatter.GetShortDateString(low) + " - " + _dateTimeFormatter.GetShortDateString(high));

                return false;
            }

            return true;
        }

        private bool CheckRange(string name, float value, float low, float high, string format = "0")
        {
            if (value < low || value > high)
            {
                // The range text uses the invariant culture and a plain hyphen, giving for example
                // "0-250" whatever the UI culture is.
                if (Notifier != null && _raiseNotifications)
                    Notifier.FieldValueOutOfRange(name, value, low.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + "-" + high.ToString(format, System.Globalization.CultureInfo.InvariantCulture));

                return false;
            }

            return true;
        }

        private bool CheckLength(string name, string value, int low, int high)
        {
            return CheckLength(name, value, low, high, false);
        }

        private bool CheckLength(string name, string value, int low, int high, bool allowNull)
        {
            // A null value passes only when allowNull is set. Otherwise it is reported as missing,
            // not as out of range.
            if (value == null && allowNull)
                return true;

            if (value == null)
            {
                if (Notifier != null && _raiseNotifications)
                    Notifier.FieldValueIsMissing(name);

                return false;
            }

            // Length limits are inclusive, so a string exactly high characters long passes.
            if (value.Length < low || value.Length > high)
            {
                if (Notifier != null && _raiseNotifications)
                    Notifier.FieldLengthOutOfRange(name, value, low, high);
                return false;
            }

            return true;
        }
    }
}
