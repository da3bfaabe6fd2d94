/*
 * Imports a patient record into the repository. It first validates the record, then finds a
 * matching stored patient and decides whether to add, update, merge or overwrite. In merge mode
 * the match is made by name and date of birth. Otherwise it is made by patient number, or by date
 * of birth and creation date for blank or "TABLET_" numbers. Two events let the caller cancel, one
 * on validation failure and one on a conflicting stored record. DatabasePatient, ImportedPatient
 * and InvalidFields describe only the most recent Import call.
 */
using System;
using LorveTor.Business;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.Validation;
using System.Collections.Generic;

namespace SpiroConnect.Common.SoftwareLink
{
    public class SoftwareLinkPatientImporter
    {
        private readonly IPatientRepository _patientRepository;
        /// <summary>
        /// This may be null. A null validator skips validation entirely and sends the lookup down
        /// the patient-number path.
        /// </summary>
        private readonly PatientValidator _patientValidator;

        /// <summary>
        /// This list is replaced only when validation fails, so a successful import leaves the
        /// previous list in place.
        /// </summary>
        public IList<PatientField> InvalidFields { get; protected set; }

        /// <summary>
        /// WeAreMerging changes how Import behaves. The lookup uses name and date of birth, and a
        /// found patient only receives the stored id, pack years and creation date, with no
        /// repository write.
        /// </summary>
        public SoftwareLinkPatientImporter(IPatientRepository patientRepository, PatientValidator patientValidator, bool WeAreMerging = false)
        {
            _patientRepository = patientRepository;
            _patientValidator = patientValidator;
            InvalidFields = new List<PatientField>();

            if (WeAreMerging)
            {
                this.DatabaseMerge = true;
            }
            else
            {
                this.DatabaseMerge = false;
            }

        }

        /// <summary>
        /// After Import this holds the stored record that was matched and reloaded. When the
        /// patient was new, it holds the imported object itself.
        /// </summary>
        public IPatient DatabasePatient { get; protected set; }

        public IPatient ImportedPatient {get; protected set;}

        public event EventHandler<ConflictingPatientEventArgs> ConflictingPatientDetected;
        public event EventHandler<InvalidPatientEventArgs> PatientValidationFailed;

        /// <summary>
        /// Gets or sets whether missing ethnicity fields are populated when importing existing patients.
        /// </summary>
        public bool FetchMissingEthnicityFieldsForExistingPatients { get; set; }

        private bool DatabaseMerge;

        /// <summary>
        /// Returns false only when a validation-failure handler or a conflict handler sets Cancel.
        /// Without a cancelling handler, a patient that fails validation is still imported.
        /// </summary>
        public bool Import(IPatient patient)
        {
            ImportedPatient = patient;

            IList<PatientField> invalidFields = InvalidFields;

            if (_patientValidator != null)
            {
                // This turns the factor check off on the shared validator, and nothing here turns
                // it back on. Later patients validated with the same validator also skip that
                // check.
                if (patient.Factor == 0)
                    _patientValidator.IsFactorRequired = false;

                // This runs before Validate, so an Unknown origin or zero factor copied from a
                // record with the same patient number can let the patient pass.
                if (FetchMissingEthnicityFieldsForExistingPatients)
                    PopulateEthincityFieldsFromExistingPatient(patient);

                if (!_patientValidator.Validate(patient, out invalidFields))
                {
                    InvalidFields = invalidFields;

                    if (PatientValidationFailed != null)
                    {
                        var e = new InvalidPatientEventArgs(patient, 
                            _patientValidator.Notifier == null ? "" : _patientValidator.Notifier.FailureReasonMessage);

                        PatientValidationFailed(this, e);

                        if(e.Cancel)
                            return false;
                    }
                }
            }

            if (DatabaseMerge)
            {
                // The exact match on name, date of birth and patient number is tried first. Only
                // if none is found does the lookup fall back to name and date of birth alone.
                DatabasePatient = _patientRepository.GetByNameDobPatNum(patient.FirstName, patient.LastName, patient.DateOfBirth, patient.PatientNumber);

                if (DatabasePatient == null)
                {
                    DatabasePatient = _patientRepository.GetByNameDob(patient.FirstName, patient.LastName, patient.DateOfBirth);
                }
            }
            else
            {
                // When patient numbers are not required, blank and "TABLET_" values are treated as
                // placeholders rather than real numbers.
                if(_patientValidator != null && _patientValidator.IsPatientNumberRequired == false)
                {
                    // Blank and "TABLET_" numbers are matched by date of birth and creation date,
                    // and give no match when there is no creation date.
                    if(patient.PatientNumber == "" || patient.PatientNumber == "TABLET_")
                    {
                        DatabasePatient = patient.DateCreated.HasValue
                            ? _patientRepository.GetByDobDoc(patient.DateOfBirth, patient.DateCreated.Value)
                            : null;
                    }
                    else
                    {
                        DatabasePatient = _patientRepository.GetByPatientNumber(patient.PatientNumber);
                    }
                }
                else
                {
                    // A null validator also comes here, because the condition above requires a
                    // non-null validator.
                    DatabasePatient = _patientRepository.GetByPatientNumber(patient.PatientNumber);
                }
            }

            // Add the patient if new...
            if (DatabasePatient == null)
            {
                // A new patient always gets the default factor for its origin, replacing any
                // factor it arrived with, even a nonzero one.
                patient.Factor = Patient.GetDefaultFactorForOrigin(patient.EthnicOrigin);
                _patientRepository.Add(patient);
                DatabasePatient = patient;
                return true;
            }

            // Example: an imported factor of 0 with a stored 0 sets both to 1. An imported 0 with
            // a stored 1.05 takes 1.05. An imported 0.95 is left as it is.
            if (patient.Factor == 0)
            {
                if (DatabasePatient.Factor == 0)
                    DatabasePatient.Factor = 1;

                patient.Factor = DatabasePatient.Factor;
            }

            // In merge mode no repository write happens. The imported object only takes the stored
            // id, pack years and, if it has none, the stored creation date.
            if (DatabaseMerge)
            {
                patient.PatientId = DatabasePatient.PatientId;
                patient.PackYears = DatabasePatient.PackYears;

                if (patient.DateCreated == null)
                {
                    patient.DateCreated = DatabasePatient.DateCreated;
                }

                return true;
            }

            // Check if this is an existing patient...
            if (DatabasePatient.FirstName == patient.FirstName &&
                DatabasePatient.LastName == patient.LastName &&
                DatabasePatient.DateOfBirth == patient.DateOfBirth &&
                DatabasePatient.Height == patient.Height &&
                DatabasePatient.Weight == patient.Weight &&
                DatabasePatient.Gender == patient.Gender)
            {
                // Ensure the Patient Id in the result file is correct so it can be loaded in the PDM...
                patient.PatientId = DatabasePatient.PatientId;
                // These six fields match, so the patient counts as the same person. Pack years
                // always come from the stored record and override the imported value.
                patient.PackYears = DatabasePatient.PackYears;

                if (patient.DateCreated == null)
                {
                    patient.DateCreated = DatabasePatient.DateCreated;
                }

                // Update the patient, keeping the stored ethnic origin...
                if (_patientValidator != null && _patientValidator.IsPatientNumberRequired)
                {
                    // The stored origin is written to the database, then the imported origin is
                    // put back on the object. The caller therefore still sees the imported value.
                    // This write happens only when patient numbers are required, and otherwise the
                    // record is just reloaded.
                    var tempEthnicOrigin = patient.EthnicOrigin;
                    patient.EthnicOrigin = DatabasePatient.EthnicOrigin;
                    _patientRepository.Modify(patient);
                    patient.EthnicOrigin = tempEthnicOrigin;
                }

                // Load the updated patient from data-access layer...
                DatabasePatient = _patientRepository.GetById(patient.PatientId);
                // DatabasePatient has just been reloaded by id, so it reflects any Modify done
                // above.
                return true;
            }

            // We have a conflict...
            bool canOverwrite = true;

            // With no handler attached, a conflicting record is always overwritten.
            if (ConflictingPatientDetected != null)
            {
                ConflictingPatientEventArgs e = new ConflictingPatientEventArgs(patient, DatabasePatient);
                ConflictingPatientDetected(this, e);

                if (e.Cancel)
                    canOverwrite = false;
            }

            // The imported patient is written under the stored id as it stands. Unlike the
            // matching branch, its ethnic origin and pack years are not swapped for the stored
            // ones.
            if (canOverwrite)
            {
                // Ensure the Patient Id in the result file is correct so it can be loaded in the PDM...
                patient.PatientId = DatabasePatient.PatientId;

                // Overwrite the existing patient with the imported details...
                _patientRepository.Modify(patient);
                DatabasePatient = _patientRepository.GetById(patient.PatientId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// ValidatePatientNumber may report to the notifier and set its message before the main
        /// validation runs. Only an Unknown origin and a zero factor are filled in, and other
        /// fields are left untouched.
        /// </summary>
        private void PopulateEthincityFieldsFromExistingPatient(IPatient patient)
        {
            if (_patientValidator.ValidatePatientNumber(patient.PatientNumber))
            {
                var existingPatient = _patientRepository.GetByPatientNumber(patient.PatientNumber);
                if (existingPatient != null)
                {
                    if (patient.EthnicOrigin == EthnicOrigin.Unknown)
                        patient.EthnicOrigin = existingPatient.EthnicOrigin;

                    if (patient.Factor == 0)
                        patient.Factor = existingPatient.Factor;
                }
            }
        }
    }

    /// <summary>
    /// Setting Cancel in a PatientValidationFailed handler makes Import return false before any
    /// repository lookup.
    /// </summary>
    public class InvalidPatientEventArgs : System.ComponentModel.CancelEventArgs
    {
        public IPatient Patient { get; set; }

        public string ValidationMessage { get; set; }

        public InvalidPatientEventArgs(IPatient patient, string validationMessage)
        {
            Patient = patient;
            ValidationMessage = validationMessage; 
        }
    }

    /// <summary>
    /// Setting Cancel in a ConflictingPatientDetected handler leaves the stored record unchanged
    /// and makes Import return false.
    /// </summary>
    public class ConflictingPatientEventArgs : System.ComponentModel.CancelEventArgs
    {
        public IPatient NewPatient { get; set; }

        public IPatient ExistingPatient { get; set; }

        public ConflictingPatientEventArgs(IPatient newPatient, IPatient existingPatient)
        {
            NewPatient = newPatient;
            ExistingPatient = existingPatient;
        }
    }

    public class ImportedPatientEventArgs : System.ComponentModel.CancelEventArgs
    {
        public IPatient Patient { get; set; }

        public ImportedPatientEventArgs(IPatient patient)
        {
            Patient = patient;
        }
    }
}
