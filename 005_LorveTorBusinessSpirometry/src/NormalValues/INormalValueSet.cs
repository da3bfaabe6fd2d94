/*
 * Supplies a named set of normal values for a patient, either per parameter or as a list, with a
 * patient range check.
 */
namespace LorveTor.Business.Spirometry.NormalValues
{
    public interface INormalValueSet
    {
        string GetName();

        bool IsInRange(IPatient pat);

        NormalValue GetNormal(SpirometryParameter index, IPatient patient);

        NormalValueList CreateList(IPatient patient);
    }
}
