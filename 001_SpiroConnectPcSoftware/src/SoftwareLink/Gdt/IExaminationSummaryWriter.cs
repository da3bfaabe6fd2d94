/*
 * Contract for writing an examination summary given a maximum stage as ushort.
 */
using LorveTor.Business;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public interface IExaminationSummaryWriter
    {
        void Write(IExamination examination, ushort maxStage);
    }
}
