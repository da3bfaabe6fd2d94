/*
 * Configures the NUMED GDT link with its results file location, a receiver name that differs from
 * its link ID, a single-exam export flag and a stage limit of 1. The constructor fixes the results
 * folder and file name once. The GDT output path is built from those two values alone. The PDF
 * path adds the patient number and the examination time to the same base name. Creation arguments
 * are checked by a static method that needs only the patient file path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CaldeMex;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;
using SpiroConnectPcSoftware.SoftwareLink.Gdt;

namespace SpiroConnectPcSoftware.SoftwareLink.Numed
{
    public class NumedSoftwareLink : GdtSoftwareLinkBase
    {
        public string ResultsOutputFileName { get; set; }

        public const string LinkId = "NUMED";
        /// <summary>
        /// Unlike the GENERIC and IXSYS links, the receiver value is not the same string as LinkId.
        /// </summary>
        public const string ReceiverGdtValue = "numed-I3";

        public override bool IsLimitedToSingleExamExport => true;

        /// <summary>
        /// Without a results path, the output goes next to the patient file: dir/pat.gdt gives
        /// folder dir and file pat-SDMARESULT.GDT. With a results path, its folder and file name
        /// are used as given.
        /// </summary>
        public NumedSoftwareLink(string patientFilePath, string resultsOutputFilePath)
            : base(patientFilePath)
        {
            if (string.IsNullOrEmpty(resultsOutputFilePath))
            {
                ResultsOutputFolderPath = Path.GetDirectoryName(patientFilePath);
                string results_file = Path.GetFileNameWithoutExtension(patientFilePath);
                this.ResultsOutputFileName = Path.GetFileName(results_file + "-SDMARESULT.GDT");
            }
            else
            {
                ResultsOutputFolderPath = Path.GetDirectoryName(resultsOutputFilePath);
                ResultsOutputFileName = Path.GetFileName(resultsOutputFilePath);
            }

            // Base field set to 1; used as the maxStage of the summary writer, this covers stages
            // 0 and 1.
            maxStageToExport = 1;

            GdtReceiverName = ReceiverGdtValue;
        }

        /// <summary>
        /// Throws ArgumentException with usage text when the list is null or empty, or when its
        /// first entry is null or empty. The optional second entry is not checked.
        /// </summary>
        public static void CheckCreationArguments(IList<string> arguments)
        {
            if (arguments == null || 
                arguments.Count < 1 ||
                string.IsNullOrEmpty(arguments[0]))
            {
                throw new ArgumentException("NUMED Link reported the patient file path argument is missing" +
                                            Environment.NewLine +
                                            Environment.NewLine +
                                            "Expected Format: NUMED <patient file path> <optional results output file path>" +
                                            Environment.NewLine +
                                            "If the optional results output file path is omitted then the results will be written to patient file path with appended -SDMARESULT to the name");
            }
        }

        public override string Name
        {
            // Returns LinkId, so the display name and the link ID stay equal.
            get { return LinkId; }
        }

        /// <summary>
        /// Ignores both arguments, so every call returns the same path.
        /// </summary>
        protected override string GetGdtOutputFilePath(IPatient patient, IExamination examination)
        {
            return Path.Combine(ResultsOutputFolderPath, ResultsOutputFileName);
        }

        /// <summary>
        /// For example, results file pat-SDMARESULT.GDT with patient number 123 gives
        /// pat-SDMARESULT (123-timestamp).pdf, and a missing number drops the number and its dash.
        /// The number comes from examination.Patient.
        /// </summary>
        protected override string GetPdfOutputFilePath(IPatient patient, IExamination examination)
        {
            string date = examination.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");
            string patientNumber = "";
            if (!string.IsNullOrEmpty(examination.Patient.PatientNumber))
            {
                patientNumber = examination.Patient.PatientNumber + "-";
            }
            string fileNameSuffix = " (" + patientNumber + date + ")";

            string pdfFileName = Path.GetFileNameWithoutExtension(ResultsOutputFileName) + fileNameSuffix + ".pdf";
            return Path.Combine(this.ResultsOutputFolderPath, pdfFileName);
        }

        protected override string GetFlowVolumeJpgPath(IPatient patient, IExamination examination, int stage)
        {
            throw new NotImplementedException();
        }

        protected override void CreateFlowVolumeImage(IPatient patient,
                                                      IExamination examination,
                                                      int stage,
                                                      INormalValueSet normalValueSet,
                                                      IResourceProvider resourceProvider,
                                                      SpiroConnectSettings settings)
        {
        }
    }
}
