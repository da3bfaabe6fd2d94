using System;
using LorveTor.Business;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public class GdtSoftwareLink : GdtSoftwareLinkBase
    {
        public GdtSoftwareLink(string patientFilePath, string resultsOutputFolderPath)
            : base(patientFilePath)
        {
            ResultsOutputFolderPath = resultsOutputFolderPath;
        }

        protected override string GetGdtOutputFilePath(IPatient patient, IExamination examination)
        {
            // Seconds are in the stamp, so exams of one patient differ by name unless they start
            // within the same second.
            string date = examination.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");
            // The folder path is joined by plain concatenation, so it must already end with a
            // separator.
            string file = ResultsOutputFolderPath + "SpiroConnectExam-"
                                                  + patient.PatientNumber + "-"  + date + ".gdt";
            return file;
        }

        protected override string GetPdfOutputFilePath(IPatient patient, IExamination examination)
        {
            string date = examination.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");
            string file = ResultsOutputFolderPath + "SpiroConnectExam-" + patient.PatientNumber + "-" + date + ".pdf";
            return file;
        }



        /// <summary>
        /// The stage number tells the chart images of one exam apart, e.g. "-stage0.jpg" and
        /// "-stage1.jpg".
        /// </summary>
        protected override string GetFlowVolumeJpgPath(IPatient patient, IExamination examination, int stage)
        {
            string date = examination.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");
            string file = ResultsOutputFolderPath + "SpiroConnectExam-" + patient.PatientNumber + "-" + date + "-stage"+stage + ".jpg";
            return file;
        }
    }
}
