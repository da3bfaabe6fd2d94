/*
 * Configures the IXSYS GDT link with its results file location, receiver name, a single-exam
 * export flag and a stage limit of 1. It also answers true for fetching missing ethnicity fields,
 * and it names the flow-volume images FVC.jpg and FVC_POST.jpg. The constructor fixes the results
 * folder and file name once. The GDT, PDF and image paths are all built inside that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using LorveTor.Wpf;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;
using SpiroConnectPcSoftware.SoftwareLink.Gdt;

namespace SpiroConnectPcSoftware.SoftwareLink.Ixsys
{
    public class IxsysSoftwareLink : GdtSoftwareLinkBase
    {
        public string ResultsOutputFileName { get; set; }

        public const string LinkId = "IXSYS";
        public const string ReceiverGdtValue = "IXSYS";

        public override bool IsLimitedToSingleExamExport => true;

        /// <summary>
        /// Overridden to true here; the GENERIC and NUMED links do not override it.
        /// </summary>
        public override bool FetchMissingEthnicityFieldsForExistingPatients => true;

        /// <summary>
        /// Without a results path, the output goes next to the patient file: dir/pat.gdt gives
        /// folder dir and file pat-SDMARESULT.GDT. With a results path, its folder and file name
        /// are taken from it.
        /// </summary>
        public IxsysSoftwareLink(string patientFilePath, string resultsOutputFilePath)
            : base(patientFilePath)
        {
            if (string.IsNullOrEmpty(resultsOutputFilePath))
            {
                this.ResultsOutputFolderPath = Path.GetDirectoryName(patientFilePath);
                string results_file = Path.GetFileNameWithoutExtension(patientFilePath);
                this.ResultsOutputFileName = Path.GetFileName(results_file + "-SDMARESULT.GDT");
            }
            else
            {
                this.ResultsOutputFolderPath = Path.GetDirectoryName(resultsOutputFilePath);
                this.ResultsOutputFileName = Path.GetFileName(resultsOutputFilePath);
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
            if (arguments == null || arguments.Count < 1 || string.IsNullOrEmpty(arguments[0]))
            {
                throw new ArgumentException("IXSYS Link reported the patient file path argument is missing" +
                                            Environment.NewLine +
                                            Environment.NewLine +
                                            "Expected Format: IXSYS <patient file path> <optional results output file path>" +
                                            Environment.NewLine +
                                            "If the optional results output file path is omitted then the results will be written to patient file path with appended -SDMARESULT to the name");
            }
        }

        public override string Name
        {
            get { return "IXSYS"; }
        }

        /// <summary>
        /// Ignores both arguments, so every call returns the same path.
        /// </summary>
        protected override string GetGdtOutputFilePath(IPatient patient, IExamination examination)
        {
            return Path.Combine(this.ResultsOutputFolderPath, this.ResultsOutputFileName);
        }

        /// <summary>
        /// For example, results file pat-SDMARESULT.GDT with patient number 123 gives
        /// pat-SDMARESULT (123-timestamp).pdf. With no patient number, the number and its dash are
        /// dropped. The number comes from examination.Patient, not from the patient argument.
        /// </summary>
        protected override string GetPdfOutputFilePath(IPatient patient, IExamination examination)
        {
            string date = examination.DateTime.ToString( "yyyy-MM-dd_HH-mm-ss");
            string patientNumber = "";
            if (!string.IsNullOrEmpty(examination.Patient.PatientNumber))
            {
                patientNumber = examination.Patient.PatientNumber + "-";
            }
            string fileNameSuffix = " (" + patientNumber + date + ")";

            string pdfFileName = Path.GetFileNameWithoutExtension(ResultsOutputFileName) + fileNameSuffix + ".pdf";
            return Path.Combine(ResultsOutputFolderPath, pdfFileName);
        }

        /// <summary>
        /// Stage 0 maps to FVC.jpg and every other stage maps to FVC_POST.jpg, both in the results
        /// folder, so stages 1 and 2 share one file name.
        /// </summary>
        protected override string GetFlowVolumeJpgPath(IPatient patient, IExamination examination, int stage)
        {
            if (stage == 0)
            {
                string path = "FVC.jpg";
                return Path.Combine(ResultsOutputFolderPath, path);
            }
            else
            {
                string path = "FVC_POST.jpg";
                return Path.Combine(ResultsOutputFolderPath, path);
            }
        }
    }
}
