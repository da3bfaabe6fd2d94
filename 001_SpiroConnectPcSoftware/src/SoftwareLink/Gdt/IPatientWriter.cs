/*
 * Contract for writing one patient's details, with nothing returned to the caller.
 */
using LorveTor.Business;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public interface IPatientWriter
    {
        void Write(IPatient patient);
    }
}
