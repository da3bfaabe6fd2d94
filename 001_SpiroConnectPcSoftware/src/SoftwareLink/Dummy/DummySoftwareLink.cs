/*
 * Implements ISoftwareLink without any external system. FetchPatient builds a new, fixed patient
 * record on every call. CheckAvailability and PostResults do nothing, so results posted through
 * this link are dropped. Export is limited to a single exam, and ethnicity fields are never
 * fetched for existing patients.
 */
using System.Collections.Generic;
using LorveTor.Business;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.SoftwareLink;

namespace SpiroConnectPcSoftware.SoftwareLink.Dummy
{
    public class DummySoftwareLink : ISoftwareLink
    {
        public const string LinkId = "DUMMY";
        /// <summary>
        /// Always true, so callers that check this flag export a single exam through this link.
        /// </summary>
        public bool IsLimitedToSingleExamExport { get { return true; } }

        /// <summary>
        /// Virtual, so a derived link can turn on fetching of missing ethnicity fields.
        /// </summary>
        public virtual bool FetchMissingEthnicityFieldsForExistingPatients
        {
            get { return false; }
        }

        public IPatient FetchPatient()
        {
            // Undefined is passed to the patient's normal value set, so no particular set is
            // chosen for the patient.
            Patient patient = new Patient(currentValueSet: NormalValueSetType.Undefined);
            patient.PatientNumber = "012345";
            patient.DateOfBirth = new System.DateTime(1980, 1, 1);
            // The creation time is taken when FetchPatient runs, so each call returns a new
            // patient with a fresh DateCreated.
            patient.DateCreated = System.DateTime.Now;
            patient.EthnicOrigin = EthnicOrigin.Caucasian;
            patient.FirstName = "Donald";
            patient.LastName = "Duck";
            patient.Gender = Gender.Male;
            patient.Height = 150.0f;
            patient.Weight = 80.0f;
            patient.Factor = 1.0f;
            return patient;
        }
        /// <summary>
        /// The empty body means this link never reports any availability problem.
        /// </summary>
        public void CheckAvailability(IResourceProvider resourceProvider)
        {

        }
        public string Name
        {
            get { return "Dummy"; }
        }

        public void PostResults(IPatient patient, IList<IExamination> exams, INormalValueSet normalValueSet, IParameterFormatter parameterFormatter, SpiroConnectSettings settings, IResourceProvider resourceProvider)
        {

        }
    }
}
