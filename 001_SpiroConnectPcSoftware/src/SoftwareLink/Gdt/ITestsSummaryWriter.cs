/*
 * Contract for writing a summary of a spirometry examination's tests for a given patient.
 */
using LorveTor.Business;
using LorveTor.Business.Spirometry;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public interface ITestsSummaryWriter
    {
        void Write(SpirometryExamination examination, IPatient patient);
    }
}
