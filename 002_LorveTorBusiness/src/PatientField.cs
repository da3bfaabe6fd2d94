/*
 * Names the patient data fields, one for each settable IPatient property except PatientId and
 * DateCreated.
 */
namespace LorveTor.Business
{
    public enum PatientField
    {
        PatientNumber,
        FirstName,
        LastName,
        Gender,
        DateOfBirth,
        Height,
        Weight,
        Smoker,
        EthnicOrigin,
        Factor,
        PackYears
    }
}
