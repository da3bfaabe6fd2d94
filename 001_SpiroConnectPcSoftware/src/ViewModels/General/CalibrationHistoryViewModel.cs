/*
 * Loads calibration records from a calibration.csv file kept in the same folder as the last opened
 * database. It reshapes each row to 22 columns and marks results whose error values are too large.
 * The user can then filter the records by period, user and serial number, and print them or export
 * them as a PDF. InitialiseAsync must finish before printing or exporting, because it fills the
 * shared _csvLines list that FilterAndSortLines reads, and it adds the distinct user names and
 * serial numbers to the selection lists. Print and export both filter and sort when the command
 * runs, using whatever period, user and serial number are selected at that moment.
 */
namespace SpiroConnectPcSoftware.ViewModels.General
{
    using LorveTor.Common;
    using LorveTor.Common.DateFormatting;
    using LorveTor.Common.ExceptionHandling;
    using LorveTor.Common.Files;
    using LorveTor.Wpf.Mvvm;
    using LorveTor.WindowsForms;
    using LorveTor.WindowsForms.Printing;
    using SpiroConnect.Common.Settings;
    using SpiroConnectPcSoftware.Calibration;
    using SpiroConnectPcSoftware.Printing;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using System.Windows.Forms;

    public class CalibrationHistoryViewModel : ViewModelBase
    {
        private readonly IResourceProvider resourceProvider;
        private SpiroConnectSettings settings;
        private readonly IExceptionReporter exceptionReporter;

        public ICommand PrintCalibHistoryCommand { get; set; }
        public ICommand ExportCalibHistoryCommand { get; set; }

        public List<string> UserNameList { get; set; } = new List<string>();
        public List<string> SerialNumberList { get; set; } = new List<string>();

        /// <summary>
        /// Rows loaded once by InitialiseAsync. After ReadLinesFromCsv, every row holds exactly 22
        /// fields. The list is null until that method has run.
        /// </summary>
        private List<string[]> _csvLines;
        /// <summary>
        /// Both indexes refer to the cleaned 22-column rows, so the user name is the last column
        /// and the serial number is the second.
        /// </summary>
        const int USER_COL = 21;
        const int SN_COL = 1;

        /// <summary>
        /// The "-" entries head both selection lists and mean "no filter": while "-" is selected,
        /// the Matches methods accept every row.
        /// </summary>
        private const string defaultUserName = "-";
        private const string defaultSerialNumber = "-";


        public CalibrationHistoryViewModel(
            SpiroConnectSettings settings, 
            IResourceProvider resourceProvider,
            IExceptionReporter exceptionReporter)
        {

            this.HistoryPeriod = new List<string>()
                {
                    resourceProvider.GetString("CalibPeriod_prevmonth"),
                    resourceProvider.GetString("CalibPeriod_prev6month"),
                    resourceProvider.GetString("CalibPeriod_prevyear"),
                    resourceProvider.GetString("CalibPeriod_all")
                };
            // HistoryPeriod must be assigned before this line, because the SelectedHistoryPeriod
            // setter looks the text up in that list to set historySelection. Choosing the last
            // entry starts at index 3, which shows all records.
            this.SelectedHistoryPeriod = this.HistoryPeriod.Last();

            this.settings = settings;
            this.resourceProvider = resourceProvider;
            this.exceptionReporter = exceptionReporter;

            this.NotifyPropertyChanged(string.Empty);

            this.PrintCalibHistoryCommand = new RelayCommand(RunPrintCalibHistoryCommand,
                () => true);
            this.ExportCalibHistoryCommand = new RelayCommand(RunExportCalibHistoryCommand,
                () => true);
            
            UserNameList.Add(defaultUserName);
            SelectedUserName = defaultUserName;

            SerialNumberList.Add(defaultSerialNumber);
            SelectedSerialNumber = defaultSerialNumber;
        }

        public CalibrationHistoryViewModel()
        {

        }

        public async Task InitialiseAsync()
        {
            // The file is read and parsed on a thread-pool thread. The selection lists are filled
            // in the same task after the rows are loaded, since both Populate methods iterate
            // _csvLines.
            await Task.Run(() =>
            {
                _csvLines = ReadLinesFromCsv();
                PopulateUserNames();
                PopulareSerialNumbrs();
            });
        }

        void PopulateUserNames()
        {
            var names = new List<string>();

            foreach (var line in _csvLines)
            {
                // Rows too short to hold the user column are skipped. Duplicates are dropped with
                // a linear Contains check, and the result is sorted with the default string
                // comparer and appended after the "-" entry.
                if (line.Count() < USER_COL + 1)
                    continue;

                var name = line[USER_COL];
                if (!names.Contains(name))
                {
                    names.Add(name);
                }
            }
            names.Sort();
            UserNameList.AddRange(names);

        }

        void PopulareSerialNumbrs()
        {
            var serialNumbers = new List<string>();

            foreach (var line in _csvLines)
            {
                // Follows the same steps as PopulateUserNames, keyed on column SN_COL.
                if (line.Count() < SN_COL + 1)
                    continue;

                var serialNumber = line[SN_COL];
                if (!serialNumbers.Contains(serialNumber))
                {
                    serialNumbers.Add(serialNumber);
                }
            }
            serialNumbers.Sort();
            SerialNumberList.AddRange(serialNumbers);

        }

        public List<string> HistoryPeriod { get; set; }

        private int historySelection;

        public int HistorySelection
        {
            get { return historySelection; }
            // Setting the index here does not update SelectedHistoryPeriod; only the opposite
            // direction is kept in step.
            set
            {
                historySelection = value;
                NotifyPropertyChanged("HistorySelection");
            }
        }

        private string selectedHistoryPeriod;
        public string SelectedHistoryPeriod
        {
            get { return selectedHistoryPeriod; }
            set
            {
                selectedHistoryPeriod = value;
                // historySelection becomes the index of the first period text that contains the
                // selection. This matches the order IsWithinPeriod uses: 0 month, 1 six months, 2
                // year, 3 all. A text found in no entry gives -1. The backing field is written
                // directly, so no HistorySelection notification is raised.
                historySelection = HistoryPeriod.FindIndex(x => x.Contains(selectedHistoryPeriod));
                NotifyPropertyChanged("SelectedHistoryPeriod");
            }
        }

        /// <summary>
        /// These are plain properties with no change notification; they are read only when print or
        /// export runs the filter.
        /// </summary>
        public string SelectedUserName { get; set; }

        public string SelectedSerialNumber { get; set; }

        void RunPrintCalibHistoryCommand()
        {
            var assemblyProperties = new AssemblyProperties(Assembly.GetAssembly(this.GetType()));

            // Filtering is repeated on each command run, so the rows reflect the current
            // selections. _csvLines must already be loaded.
            List<string[]> _sortedLines = FilterAndSortLines();

            var calibrationHistoryPrintDocument = new CalibHistoryPrintDocument(
                settings,
                assemblyProperties.ApplicationName,
                assemblyProperties.LorvetorVersionString,
                resourceProvider,
                _sortedLines);

            var printPreview = new EnhancedPrintPreviewDialog()
            {
                Document = calibrationHistoryPrintDocument
            };
            // ShowDialog blocks until the preview window is closed.
            printPreview.ShowDialog();
        }

        void RunExportCalibHistoryCommand()
        {
            var assemblyProperties = new AssemblyProperties(Assembly.GetAssembly(this.GetType()));

            List<string[]> _sortedLines = FilterAndSortLines();

            var calibrationHistoryPrintDocument = new CalibHistoryPrintDocument(
                settings,
                assemblyProperties.ApplicationName,
                assemblyProperties.LorvetorVersionString,
                resourceProvider,
                _sortedLines);

            var defaultDateString = new DateTimeFormatter(settings.DisplaySettings.DateFormat, settings.DisplaySettings.DateSeparator).GetShortDateTimeString(DateTime.Now);
            // Colons and slashes from the formatted date and time are replaced with hyphens
            // because Windows forbids those characters in file names. This keeps the suggested
            // name valid whatever the date format is.
            defaultDateString = defaultDateString.Replace(":", "-");
            defaultDateString = defaultDateString.Replace("/", "-");

            var fileNameWithDate = resourceProvider.GetString("CalibHistory") + " (" + defaultDateString + ")";

            var saveFileDialog = new SaveFileDialog()
            {
                Filter = this.resourceProvider.GetString("PdfFileFilter"),
                DefaultExt = "PDF",
                AddExtension = true,
                SupportMultiDottedExtensions = false,
                FileName = fileNameWithDate
            };

            var dialogResult = saveFileDialog.ShowDialog();
            // Cancelling the dialog ends the command without writing anything.
            if (dialogResult == DialogResult.OK)
            {
                // Any failure while writing the PDF is passed to the exception reporter instead of
                // leaving the command.
                try
                {
                    var pdfpPrintDocumentCreator = new PdfPrintDocumentCreator();
                    pdfpPrintDocumentCreator.Create(saveFileDialog.FileName, calibrationHistoryPrintDocument, true, true);
                }
                catch (Exception e)
                {
                    this.exceptionReporter.ReportException(e);
                }
            }
        }

        private List<string[]> ReadLinesFromCsv()
        {
            // The CSV is looked up in the folder of the last database path rather than in a fixed
            // location.
            string filepath = Path.Combine(Path.GetDirectoryName(settings.GeneralSettings.LastDatabasePath), "calibration.csv");

            var reader = new CalibrationCsvFileReader(filepath);

            var csvLines = reader.ReadLines();
            var cleanedUpLines = new List<string[]>();

            var csvCOunt = csvLines.Count;
            for (var i = 0; i < csvCOunt; ++i)
            {
                var line = csvLines.ElementAt(i);
                var cCount = line.Count();

                // Only rows with exactly 22 or 36 fields are kept; rows with any other field count
                // are dropped. A 36-field row is folded into 22 columns.
                if (cCount > 22)
                {
                    if (cCount == 36)
                    {
                        // Fields 0 to 5, 34 and 35 are copied as they are. Each pair from 6 to 33
                        // is joined with a dot into one column: fields 6 "1" and 7 "25" become
                        // column 6 "1.25". As a result, columns 18 and 19 come from fields 30 to
                        // 33.
                        string[] cleanLine = new string[22];
                        cleanLine[0] = line.ElementAt(0);
                        cleanLine[1] = line.ElementAt(1);
                        cleanLine[2] = line.ElementAt(2);
                        cleanLine[3] = line.ElementAt(3);
                        cleanLine[4] = line.ElementAt(4);
                        cleanLine[5] = line.ElementAt(5);
                        cleanLine[6] = line.ElementAt(6) + "." + line.ElementAt(7);
                        cleanLine[7] = line.ElementAt(8) + "." + line.ElementAt(9);
                        cleanLine[8] = line.ElementAt(10) + "." + line.ElementAt(11);
                        cleanLine[9] = line.ElementAt(12) + "." + line.ElementAt(13);
                        cleanLine[10] = line.ElementAt(14) + "." + line.ElementAt(15);
                        cleanLine[11] = line.ElementAt(16) + "." + line.ElementAt(17);
                        cleanLine[12] = line.ElementAt(18) + "." + line.ElementAt(19);
                        cleanLine[13] = line.ElementAt(20) + "." + line.ElementAt(21);
                        cleanLine[14] = line.ElementAt(22) + "." + line.ElementAt(23);
                        cleanLine[15] = line.ElementAt(24) + "." + line.ElementAt(25);
                        cleanLine[16] = line.ElementAt(26) + "." + line.ElementAt(27);
                        cleanLine[17] = line.ElementAt(28) + "." + line.ElementAt(29);
                        cleanLine[18] = line.ElementAt(30) + "." + line.ElementAt(31);
                        cleanLine[19] = line.ElementAt(32) + "." + line.ElementAt(33);
                        cleanLine[20] = line.ElementAt(34);
                        cleanLine[21] = line.ElementAt(35);

                        // validate values 
                        var errExpText = cleanLine[18];
                        var errInspText = cleanLine[19];
                        var resultText = cleanLine[20];

                        // Columns 18 and 19 are parsed with the invariant culture, and a failed
                        // parse leaves 0, which never triggers the check. If either magnitude is 6
                        // or more, for example -6.2, an OK result text in column 20 is rewritten
                        // to the out-of-range text. A value of 5.9 leaves it unchanged.
                        float.TryParse(errExpText, NumberStyles.Float, CultureInfo.InvariantCulture, out float errExp);
                        float.TryParse(errInspText, NumberStyles.Float, CultureInfo.InvariantCulture, out float errInsp);

                        if (Math.Abs(errExp) >= 6 || (Math.Abs(errInsp) >= 6))
                        {
                            // Out of range
                            if (resultText.Contains(resourceProvider.GetString("CalibrationResultOk")))
                            {
                                resultText = resultText.Replace(resourceProvider.GetString("CalibrationResultOk"), resourceProvider.GetString("CalibrationResultOutOfRange"));
                                cleanLine[20] = resultText;
                            }

                        }
                        cleanedUpLines.Add(cleanLine);
                    }
                }
                else
                {
                    if (cCount == 22)
                    {
                        // Rows with 22 fields get the same check, but the reader's own array is
                        // changed in place with SetValue and then added unchanged otherwise.
                        var errExpText = line.ElementAt(18);
                        var errInspText = line.ElementAt(19);
                        var resultText = line.ElementAt(20);

                        float.TryParse(errExpText, NumberStyles.Float, CultureInfo.InvariantCulture, out float errExp);
                        float.TryParse(errInspText, NumberStyles.Float, CultureInfo.InvariantCulture, out float errInsp);
                        if (Math.Abs(errExp) >= 6 || (Math.Abs(errInsp) >= 6))
                        {
                            // Out of range
                            if (resultText.Contains(resourceProvider.GetString("CalibrationResultOk")))
                            {
                                resultText = resultText.Replace(resourceProvider.GetString("CalibrationResultOk"), resourceProvider.GetString("CalibrationResultOutOfRange"));
                                line.SetValue(resultText, 20);
                            }

                        }
                        cleanedUpLines.Add(line);
                    }
                }
            }
            return cleanedUpLines;
        }

        /// <summary>
        /// Returns the rows that pass every filter, newest first by the date in column 2, which is
        /// parsed with the current culture.
        /// </summary>
        private List<string[]> FilterAndSortLines()
        {
            // A bad date in column 2 sorts last here, while IsWithinPeriod uses TryParse
            // and just excludes such rows.
            return Filter(_csvLines).OrderByDescending(x => DateTime.TryParse(x[2], out DateTime d) ? d : DateTime.MinValue).ToList();
        }

        private List<string[]> Filter(List<string[]> rawList)
        {
            var filteredList = new List<string[]>();

            foreach (var arr in rawList)
            {
                // A row is kept only if all three checks pass; a "-" selection or period index 3
                // places no restriction.
                var withinPeriod = IsWithinPeriod(arr);
                var nameMatches = MatchesSelectedUserName(arr);
                var SNMatches = MatchesSelecteSerialNumber(arr);

                if (withinPeriod && nameMatches && SNMatches)
                    filteredList.Add(arr);
            }
            return filteredList;
        }

        private bool MatchesSelectedUserName(string[] line)
        {
            // The comparison is exact and case-sensitive. When a specific name is selected, a row
            // without that column is rejected.
            if (this.SelectedUserName == defaultUserName)
            {
                return true;
            }
            if (line.Count() >= USER_COL + 1)
            {
                if (line[USER_COL] == this.SelectedUserName)
                {
                    return true;
                }
            }
            return false;
        }

        private bool MatchesSelecteSerialNumber(string[] line)
        {
            if (this.SelectedSerialNumber == defaultSerialNumber)
            {
                return true;
            }
            if (line.Count() >= SN_COL + 1)
            {
                if (line[SN_COL] == this.SelectedSerialNumber)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsWithinPeriod(string[] line)
        {
            // The cutoff is recomputed from the current clock for every row. For example, with
            // index 1 the cutoff is six months before now, and a row must be strictly later than
            // that to pass. Index 3 passes every row without reading its date. Any other index,
            // such as -1, leaves the cutoff at the current time.
            var comparisonDate = DateTime.Now;
            switch (this.historySelection)
            {
                case 0:
                    comparisonDate = comparisonDate.AddMonths(-1);
                    break;
                case 1:
                    comparisonDate = comparisonDate.AddMonths(-6);
                    break;
                case 2:
                    comparisonDate = comparisonDate.AddYears(-1);
                    break;
                case 3:
                    break;
            }

            if (this.historySelection < 3)
            {
                if (DateTime.TryParse(line[2], out DateTime lineDate))
                {
                    if (this.historySelection < 3 && lineDate > comparisonDate)
                    {
                        return true;
                    }
                }
            }
            else
            {
                return true;
            }
            return false;
        }
    }
}
