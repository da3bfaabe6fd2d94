/*
 * Configures the GENERIC GDT link with its results file location, receiver name, a single-exam
 * export flag and a stage limit of 1. The constructor fixes the results folder and file name once.
 * The GDT output path is built from those two values alone. The PDF path adds the patient number
 * and the examination time to the same base name. Creation arguments are checked by a static
 * method that needs only the patient file path.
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

namespace SpiroConnectPcSoftware.SoftwareLink.Generic
{
    public class GenericSoftwareLink : GdtSoftwareLinkBase
    {
        public string ResultsOutputFileName { get; set; }

        public const string LinkId = "GENERIC";
        public const string ReceiverGdtValue = "GENERIC";

        /// <summary>
        /// Answers true for every instance, whatever patient or examination is involved.
        /// </summary>
        public override bool IsLimitedToSingleExamExport => true;

        /// <summary>
        /// Without a results path, the output goes next to the patient file: dir/pat.gdt gives
        /// folder dir and file pat-SDMARESULT.GDT. With a results path, its folder and file name
        /// are used as given.
        /// </summary>
        public GenericSoftwareLink(string patientFilePath, string resultsOutputFilePath)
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
                throw new ArgumentException("GENERIC Link reported the patient file path argument is missing" +
                                            Environment.NewLine +
                                            Environment.NewLine +
                                            "Expected Format: GENERIC <patient file path> <optional results output file path>" +
                                            Environment.NewLine +
                                            "If the optional results output file path is omitted then the results will be written to patient file path with appended -SDMARESULT to the name");
            }
        }

        public override string Name
        {
            get { return "GENERIC"; }
        }

        /// <summary>
        /// Ignores both arguments, so every call returns the same path.
        /// </summary>
        protected override string GetGdtOutputFilePath(IPatient patient, IExamination examination)
        {
            return Path.Combine(this.ResultsOutputFolderPath, this.ResultsOutputFileName);
        }

        /// <summary>
        /// Builds a name of the form base (number-timestamp).pdf in the results folder. For
        /// example, results file pat-SDMARESULT.GDT with patient number 123 gives pat-SDMARESULT
        /// (123-timestamp).pdf. With no patient number, the number and its dash are dropped. The
        /// number is read from examination.Patient, not from the patient argument.
        /// </summary>
        protected override string GetPdfOutputFilePath(IPatient patient, IExamination examination)
        {
            // Dashes and an underscore separate the parts, so the timestamp contains no colons or
            // slashes that would be invalid in a file name.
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
