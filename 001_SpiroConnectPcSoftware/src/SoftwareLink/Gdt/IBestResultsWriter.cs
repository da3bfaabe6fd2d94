/*
 * Contract for writing best results from a spirometry examination together with its patient.
 */
using LorveTor.Business;
using LorveTor.Business.Spirometry;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public interface IBestResultsWriter
    {
        void Write(SpirometryExamination examination, IPatient patient);
    }
}
