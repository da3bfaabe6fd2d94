/*
 * Builds a single-sheet Excel workbook for one spirometry examination and writes it to a file,
 * optionally opening it afterwards. Export creates the workbook in XLSX format, has
 * ExaminationWorksheetGenerator fill the first worksheet using the settings, normal value set and
 * resource provider, then saves it. GetReportFileName builds a base report name from the exam time
 * and patient number.
 */
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using Syncfusion.XlsIO;
using System;
using System.Diagnostics;
using System.IO;
using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware.ExamExports.Excel
{
    public class ExcelExaminationExporter
    {
        private readonly SpiroConnectSettings _settings;
        private readonly IResourceProvider _resourceProvider;

        public ExcelExaminationExporter(SpiroConnectSettings settings, IResourceProvider resourceProvider)
        {
            _settings = settings;
            _resourceProvider = resourceProvider;
        }

        /// <summary>
        /// The workbook is filled and saved while the ExcelEngine is still open, because the engine
        /// is disposed when the using block ends.
        /// </summary>
        public void Export(string fileName, SpirometryExamination examination, INormalValueSet normalValueSet, 
            bool autoOpen)
        {
            using(ExcelEngine excelEngine = new ExcelEngine())
            {
                IApplication application = excelEngine.Excel;
                application.DefaultVersion = ExcelVersion.Xlsx;
                IWorkbook workBook = application.Workbooks.Create();

                var worksheetGenerator =
                    new ExaminationWorksheetGenerator(workBook.Worksheets[0], _settings, normalValueSet, _resourceProvider);
                worksheetGenerator.Generate(examination);

                // FileMode.Create replaces any existing file at fileName.
                using(FileStream outputStream = File.Open(fileName, FileMode.Create))
                {
                    workBook.SaveAs(outputStream);
                }

                if(autoOpen)
                {
                    // Passes the saved file's path to Process.Start only after the stream has been
                    // closed.
                    Process.Start(fileName);
                }
            }
        }

        /// <summary>
        /// Returns a name with no extension: a patient number "P7" gives "Spirometry Report
        /// (P7-yyyy-MM-dd_HH-mm-ss)", and an empty number drops the "P7-" part.
        /// </summary>
        public static string GetReportFileName(SpirometryExamination examination)
        {
            var examDateString = examination.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");
            var patientIdString = string.IsNullOrEmpty(examination.Patient.PatientNumber) ?
                "" :
                examination.Patient.PatientNumber + "-";

            string fileName = $"Spirometry Report ({patientIdString}{examDateString})";
            return fileName;
        }
    }
}
