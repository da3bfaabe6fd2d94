/*
 * Lets the user pick examinations from a grid that fills asynchronously, and then either returns
 * one choice or exports the selection to Excel. With a patient ID the grid is single-select, and a
 * double-click stores that exam in ChosenExamination and closes the view. Without an ID the grid
 * is multi-select, and a double-click exports the selection, either as one XLSX file per exam in a
 * chosen folder or as one sheet per exam in a single workbook. Exports run on a worker thread and
 * show progress through the collection's busy view model. They share the isExporting flag with
 * RequestCloseView, which can clear it to stop the loop.
 */
using System;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.ExceptionHandling;
using LorveTor.Wpf.Threading;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnectPcSoftware.ViewModels.Examinations;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.TestAcceptibility;
using System.IO;
using LorveTor.Common;
using SpiroConnectPcSoftware.ExamExports.Excel;
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.ViewModels.Modules
{
	public class ExamSelectionModuleViewModel : AppModuleViewModelBase
	{
		private readonly IResourceProvider _resourceProvider;
		private readonly IExceptionReporter _exceptionReporter;
		private readonly SpiroConnectSettings _settings;
		private uint? _patientID;
        private readonly ExamService _examService;
        /// <summary>
        /// Set while an export loop runs and reset in each export's finally block. RequestCloseView
        /// clears it when the user confirms closing, and the loop then stops after the exam it is
        /// on.
        /// </summary>
        private bool isExporting;

        /// <summary>
        /// Multi-select, and export on double-click, apply only when no patient ID was given. With
        /// an ID the module acts as a picker for a single exam.
        /// </summary>
        public bool MultiSelect
        {
            get { return !_patientID.HasValue; }
        }
        public ExamSelectionModuleViewModel(ExamService examService,uint? patientId,SpiroConnectSettings settings,
               IResourceProvider resourceProvider,IExceptionReporter exceptionReporter)
		{
			_resourceProvider = resourceProvider;
			_exceptionReporter = exceptionReporter;
			_patientID= patientId;
			_settings = settings;
		    _examService = examService;

			DisplaySettings = settings.DisplaySettings;
			Title = _resourceProvider.GetString("ExaminationSelectionViewTitle");

            var dateFormatter = new DateTimeFormatter
                (DisplaySettings.DateFormat, DisplaySettings.DateSeparator);

            CollectionViewModel = new ExaminationAsyncCollectionViewModel(examService, patientId, dateFormatter, _resourceProvider);
            CollectionViewModel.SelectionMode = MultiSelect ? DataGridSelectionMode.Extended : DataGridSelectionMode.Single;

            CollectionViewModel.BeginPopulatingCollection();

            // The async lambda lets the dialogs and the export be awaited without blocking the UI
            // thread. The code raising the event does not wait for this handler to finish.
            CollectionViewModel.ItemDoubleClicked += async (s, e) => await CollectionViewModelOnItemDoubleClicked(s, e);
        }

        public IExaminationRepository ExamRepository { get; set; }

		public DisplaySettings DisplaySettings { get; set; }

		public ExaminationAsyncCollectionViewModel CollectionViewModel { get; set; }

		public IExaminationSummary ChosenExamination { get; protected set; }

        private async Task CollectionViewModelOnItemDoubleClicked (object sender, EventArgs eventArgs)
		{

            if (MultiSelect)
            {
                // IsSingleXslFileExport chooses one workbook with a sheet per exam (true) or a
                // separate file per exam in a folder (false).
                if (!CollectionViewModel.IsSingleXslFileExport)
                {
                    var folderBrowserDialog = new FolderBrowserDialog();
                    // The folder dialog opens in the directory of the last database used.
                    folderBrowserDialog.SelectedPath = Path.GetDirectoryName(_settings.GeneralSettings.LastDatabasePath);
                    folderBrowserDialog.Description = _resourceProvider.GetString("SelectExportFolder");
                    if (folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The export runs on a thread-pool thread. The view closes once it
                        // returns, whether it completed, was stopped, or failed, because failures
                        // are caught and reported inside the export method.
                        await Task.Run(() =>
                        ExportExamsToXlsOnePerFile(folderBrowserDialog.SelectedPath, CollectionViewModel.SelectedItems.Select(o => o.Model).ToList()));
                        CloseView();
                    }
                }
                else
                {
                    var saveDialog = ShowFilePrompt("XLSX");
                    if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        var excelExporter = new ExcelExaminationExporter(_settings, _resourceProvider);
                        await Task.Run(() =>
                        ExportExamsToXlsMultiSheet(saveDialog.FileName, CollectionViewModel.SelectedItems.Select(o => o.Model).ToList()));
                        CloseView();
                    }

                }
            }
            else
            {
                // In single-select mode the first selected row's model becomes ChosenExamination
                // before the view closes.
                ChosenExamination = CollectionViewModel.SelectedItems.FirstOrDefault().Model;
                CloseView();
            }
        }

        /// <summary>
        /// Builds the save dialog but does not show it; the caller does. With AddExtension set, the
        /// default extension is appended when the user types none.
        /// </summary>
        private System.Windows.Forms.SaveFileDialog ShowFilePrompt(string defaultExtension)
        {
            var fileName = "Spirometry Reports";
            var saveDialog = new System.Windows.Forms.SaveFileDialog
            {
                DefaultExt = defaultExtension,
                AddExtension = true,
                SupportMultiDottedExtensions = false,
                FileName = fileName
            };
            return saveDialog;
        }

        private void ExportExamsToXlsOnePerFile(string folderPath, IList<SpirometryExaminationSummary> examSummaries)
        {
            isExporting = true;

            try
            {
                var excelExporter = new ExcelExaminationExporter(_settings, _resourceProvider);

                for (var i = 0; i < examSummaries.Count; i++)
                {
                    // The index is zero-based, so the third of ten exams shows "<ExportingMessage>
                    // 3 / 10".
                    CollectionViewModel.BusyVm.BusyText = string.Format("{0} {1} / {2}", _resourceProvider.GetString("ExportingMessage"), i + 1, examSummaries.Count);
                    var examSummary = examSummaries[i];
                    // Each summary is reloaded as a fully populated examination, filtered by the
                    // quality bitfield from the spirometry settings, and cast to
                    // SpirometryExamination. Normal values come from the patient's configured set.
                    var exam = _examService.GetPopulatedExaminationsById(examSummary.Id, _settings.SpirometrySettings.GetQualityBitfield()) as SpirometryExamination;
                    var normValueSet = NormalValueSetFactory.Create(exam.Patient.NormalValueSet);

                    // The file name is the exam's report name with an upper-case .XLSX suffix,
                    // placed in the chosen folder.
                    var exportFile = ExcelExaminationExporter.GetReportFileName(exam) + ".XLSX";
                    var fullPath = Path.Combine(folderPath, exportFile);
                    excelExporter.Export(fullPath, exam, normValueSet, false);

                    // The flag is checked after each file is written, so a cancel still lets the
                    // current exam's file finish.
                    if (!isExporting)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole loop. The report is marshalled to the UI thread
                // because this method runs on a worker.
                DispatcherHelper.CheckBeginInvokeOnUI((() =>
                _exceptionReporter.ReportException(_resourceProvider.GetString("ExportToXlsFailure"), ex)));
            }
            finally
            {
                // Runs after success, cancel or failure, so the flag is always reset and the busy
                // overlay cleared.
                isExporting = false;
                CollectionViewModel.BusyVm.ClearBusy();
            }
        }

        private void ExportExamsToXlsMultiSheet(string fileName, List<SpirometryExaminationSummary> examSummaries)
        {
            isExporting = true;

            try
            {
         
                var exporter = new ExcelExaminationMultisheetExporter(_settings, _resourceProvider);
                // The exporter is started once, receives one sheet per exam, and is then either
                // finished to the file or disposed.
                exporter.Start();

                for (var i = 0; i < examSummaries.Count; i++)
                {
                    CollectionViewModel.BusyVm.BusyText = string.Format("{0} {1} / {2}", _resourceProvider.GetString("ExportingMessage"), i + 1, examSummaries.Count);
                    var examSummary = examSummaries[i];
                    
                    var exam = _examService.GetPopulatedExaminationsById(examSummary.Id, _settings.SpirometrySettings.GetQualityBitfield()) as SpirometryExamination;
                    var normValueSet = NormalValueSetFactory.Create(exam.Patient.NormalValueSet);

                    // Tests are sorted oldest first, and acceptability criteria are compiled using
                    // the patient's age before the sheet is added. The one-file-per-exam path does
                    // neither step here.
                    exam.Tests = exam.Tests.OrderBy(o => o.DateTime).ToList();
                    ExaminationTestAcceptibilityCriteriaCompiler examinationTestAcceptibilityCriteriaCompiler =
                   new ExaminationTestAcceptibilityCriteriaCompiler();
                    examinationTestAcceptibilityCriteriaCompiler.Compile(exam, (uint)exam.Patient.Age);

                    exporter.AddSheet(exam, normValueSet);

                    if (!isExporting)
                    {
                        break;
                    }
                }

                // Only a loop that was not stopped calls Finish to write the workbook. After a
                // cancel the partial workbook is disposed instead.
                if (isExporting)
                {
                    exporter.Finish(fileName, true);
              
                }
                else
                {
                    exporter.Dispose();
                }

            }
            catch (Exception ex)
            {
                DispatcherHelper.CheckBeginInvokeOnUI((() =>
                _exceptionReporter.ReportException(_resourceProvider.GetString("ExportToXlsFailure"), ex)));
            }
            finally
            {
                isExporting = false;
                CollectionViewModel.BusyVm.ClearBusy();
            }
        }

        public override bool RequestCloseView()
		{
             // During an export the user must confirm closing. Yes clears isExporting, so the
             // worker stops after its current exam, and returns true without the base check. No
             // keeps the view open.
             if (isExporting)
            {
                var result = System.Windows.MessageBox.Show(_resourceProvider.GetString("ExportInProgressPrompt"),
                    _resourceProvider.GetString("Warning"), MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    isExporting = false;
                    return true;
                }
                return false;
            }   
			

			return base.RequestCloseView();
		}

    }
}
