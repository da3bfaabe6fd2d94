/*
 * Collects several examinations into one xlsx workbook. Start makes a new engine and a workbook
 * holding one sheet. Each AddSheet call hands a worksheet to ExaminationWorksheetGenerator: the
 * pre-made sheet for the first exam, a new sheet for each later one. Finish saves to a file,
 * disposes the engine and can open the file. The calls must come in the order Start, AddSheet as
 * often as needed, then Finish, because AddSheet and Finish use the workbook that Start creates.
 */
using System;
using System.Diagnostics;
using System.IO;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using SpiroConnect.Common.Settings;
using Syncfusion.XlsIO;

namespace SpiroConnectPcSoftware.ExamExports.Excel
{
    public class ExcelExaminationMultisheetExporter : IDisposable
    {
        private readonly SpiroConnectSettings _settings;
        private readonly IResourceProvider _resourceProvider;
        private bool disposedValue = false;

        private ExcelEngine _excelEngine;
        private IWorkbook _workbook;
        /// <summary>
        /// True until the first AddSheet, so the sheet created with the workbook gets used instead
        /// of staying blank.
        /// </summary>
        private bool _firstWorksheet = true;

        public ExcelExaminationMultisheetExporter(SpiroConnectSettings settings, IResourceProvider resourceProvider)
        {
            _settings = settings;
            _resourceProvider = resourceProvider;
            _excelEngine = new ExcelEngine();
        }

        public void Start()
        {
            _excelEngine = new ExcelEngine();
            IApplication application = _excelEngine.Excel;
            application.DefaultVersion = ExcelVersion.Xlsx;

            // Create a new workbook
            _workbook = application.Workbooks.Create(new[] { "temp" });
        }

        public void Finish(string fileName, bool autoOpen)
        {
            // Save the workbook and release the resources
            using (var outputStream = File.Open(fileName, FileMode.Create))
            {
                _workbook.SaveAs(outputStream);
            }
            _excelEngine.Dispose();

            // Auto open the saved file
            if (autoOpen)
            {
                // Process.Start with a bare path opens the saved file in the program associated
                // with its extension.
                Process.Start(fileName);
            }
        }

        public void AddSheet(SpirometryExamination examination, INormalValueSet normalValueSet)
        {
            // The generator renames each sheet from its exam's timestamp, so the sheet name given
            // at creation does not remain.
            IWorksheet sheet = _firstWorksheet ? _workbook.Worksheets[0] : _workbook.Worksheets.Create();
            _firstWorksheet = false;

            var generator = new ExaminationWorksheetGenerator(sheet, _settings, normalValueSet, _resourceProvider);
            generator.Generate(examination);
        }

        #region IDisposable Support

        /// <summary>
        /// disposedValue makes repeated calls dispose the engine only once through this method.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _excelEngine.Dispose();
                }

                disposedValue = true;
            }
        }

        public static string GetSheetName(SpirometryExamination examination)
        {
            // Name the sheet based on date and time
            string name = examination.DateTime.ToString("yyyy-MM-dd_HH-mm-ss");
            // The patient number and a hyphen go before the timestamp; for example, patient number
            // P7 gives "P7-" followed by the timestamp. With no patient number, only the timestamp
            // is returned.
            return (string.IsNullOrEmpty(examination.Patient.PatientNumber) ? "" : examination.Patient.PatientNumber + "-") + name;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
