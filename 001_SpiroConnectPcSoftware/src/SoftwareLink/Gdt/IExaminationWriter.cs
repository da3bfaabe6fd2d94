/*
 * Contract for writing an examination with its patient, given a maximum stage to export.
 */
using LorveTor.Business;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public interface IExaminationWriter
    {
        void Write(IExamination examination, IPatient patient, ushort maxStageToExport);
    }
}
