namespace LorveTor.Business.Spirometry.LungAge
{
    /// <summary>
    /// Adapter to allow lung age algorithm to vary patient's age
    /// while leaving other demographics unaffected.
    /// </summary>
    public class LungAgePatientAdapter : Patient
    {
        /// <summary>
        /// This field shadows the base age so the search can vary it; all other demographics stay
        /// as copied.
        /// </summary>
        private ushort age;

        /// <summary>
        /// Create a patient with the same demographics as the original patient.
        /// </summary>
        /// <param name="patient">Patient containing demographics.</param>
        public LungAgePatientAdapter(IPatient patient) : base(patient.NormalValueSet)
        {
            PatientId = patient.PatientId;
            PatientNumber = patient.PatientNumber;
            FirstName = patient.FirstName;
            LastName = patient.LastName;
            DateOfBirth = patient.DateOfBirth;
            Gender = patient.Gender;
            Height = patient.Height;
            Weight = patient.Weight;
            EthnicOrigin = patient.EthnicOrigin;
            Factor = patient.Factor;
            Smoker = patient.Smoker;
            age = patient.Age;
        }

        public override ushort Age
        {
            get
            {
                return this.age;
            }
        }

        /// <summary>
        /// Callers must call SetAge before each GetNormal, because the predicted value depends on
        /// this age.
        /// </summary>
        public void SetAge(ushort age)
        {
            this.age = age;
        }
    }
}
