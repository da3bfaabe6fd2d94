/*
 * Builds the file names under which the GDT link stores an examination's results. The base class
 * gets the patient file path, while this class keeps a results folder and derives the GDT, PDF and
 * flow-volume image paths from it. Each of these paths starts with the same stem, made from the
 * patient number and the examination time.
 */
using System;
using System.Collections.Generic;
using System.IO;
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

        /// <summary>
        /// Only the patient file path, the first argument, is required; the results folder is
        /// optional (the working directory when omitted).
        /// </summary>
        public static void CheckCreationArguments(IList<string> arguments)
        {
            // A null list, an empty list or an empty first argument all fail; extra arguments are
            // not checked here.
            if (arguments == null || arguments.Count < 1 || string.IsNullOrEmpty(arguments[0]))
            {
                throw new ArgumentException("GDT Link reported the patient file path argument is missing" +
                                            Environment.NewLine +
                                            Environment.NewLine +
                                            "Expected Format: GDT <patient file path> <optional results output folder path>");
            }
        }

        protected override string GetGdtOutputFilePath(IPatient patient, IExamination examination)
        {
            // The timestamp uses hyphens and an underscore rather than colons or spaces, so two
            // examinations of one patient get distinct names unless they start in the same second.
            string date = examination.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");
            string file = Path.Combine(ResultsOutputFolderPath, "SpiroConnectExam-"
                                                  + patient.PatientNumber + "-"  + date + ".gdt");
            return file;
        }

        protected override string GetPdfOutputFilePath(IPatient patient, IExamination examination)
        {
            string date = examination.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");
            string file = Path.Combine(ResultsOutputFolderPath, "SpiroConnectExam-" + patient.PatientNumber + "-" + date + ".pdf");
            return file;
        }



        protected override string GetFlowVolumeJpgPath(IPatient patient, IExamination examination, int stage)
        {
            string date = examination.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");
            // The stage number comes after the stem, so patient number 42 at stage 1 gives
            // SpiroConnectExam-42-<timestamp>-stage1.jpg inside the results folder.
            string file = Path.Combine(ResultsOutputFolderPath, "SpiroConnectExam-" + patient.PatientNumber + "-" + date + "-stage"+stage + ".jpg");
            return file;
        }
    }
}
