/*
 * Lets the user choose a database file to merge and builds an import view model for it. Setting
 * ImportDbName to a name ending in .scd, or running UploadResultsCommand, creates a
 * DatabaseBulkDataImportSource from that name and the last database path. That source is wrapped
 * in an ImportEngine whose patient importer and exam service use repositories from the database
 * factory. The resulting DatabaseImportSourceViewModel is exposed as DataImportVm. Close and
 * Dispose release the import source held in dataImporter.
 */
using System;
using LorveTor.Common;
using System.Windows;
using System.Windows.Input;
using LorveTor.Business;
using LorveTor.Common.Files;
using LorveTor.Common.Units;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.DataImport;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.SoftwareLink;
using SpiroConnect.Common.Validation;
using SpiroConnect.Devices;
using SpiroConnectPcSoftware.DataImport.Database;
using SpiroConnectPcSoftware.ViewModels.DataImport;
using SpiroConnectPcSoftware.ViewModels.DataImport.Database;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.Validation;
using LorveTor.Common.DateFormatting;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.Validation;
using LorveTor.Common.DateFormatting;
using Syncfusion.XlsIO;
using System.Collections.Generic;
using LorveTor.Common.Units;
using LorveTor.Business.Spirometry;
using SpiroConnectPcSoftware.Calibration;
using System.Linq;
using SpiroConnect.Common.Settings;



namespace SpiroConnectPcSoftware.ViewModels.MergeTool
{
    public class MergeToolViewModel : ViewModelBase, IDisposable
    {
        private readonly Device device;
        private readonly SpiroConnectSettings spiroConnectSettings;
        private readonly IResourceProvider resourceProvider;
        private readonly IDatabaseFactory databaseFactory;
        private string importdbname  = "";


        private DatabaseBulkDataImportSource dataImporter;

        private DatabaseImportSourceViewModel dataImportVm;
        /// <summary>
        /// Setting this also raises DataImportVisible, which depends on whether this is null.
        /// </summary>
        public DatabaseImportSourceViewModel DataImportVm
        {
            get { return dataImportVm; }
            set
            {
                dataImportVm = value;
                NotifyPropertyChanged(() => DataImportVm);
                NotifyPropertyChanged(() => DataImportVisible);
            }
        }

        public ICommand DownloadPatientsCommand { get; set; }
        public ICommand UploadResultsCommand { get; set; }

        // Constructor for already initiated device
        public MergeToolViewModel(Device device, SpiroConnectSettings spiroConnectSettings, IResourceProvider resourceProvider, IDatabaseFactory databaseFactory)
        {
            this.device = device;
            this.spiroConnectSettings = spiroConnectSettings;
            this.resourceProvider = resourceProvider;
            this.databaseFactory = databaseFactory;
            importdbname = "";


            // The command is always enabled and rebuilds the import view from the current
            // importdbname.
            this.UploadResultsCommand = new RelayCommand(this.ShowMergeResults, () =>
            {
               return true;
            });
        }

        public MergeToolViewModel() : this(null, null, null, null) { }

        private DatabaseImportSourceViewModel CreateDatabaseDataImportSourceViewModel(DatabaseBulkDataImportSource importSource)
        {
            return new DatabaseImportSourceViewModel(CreateDatabaseImportEngine(importSource), this.resourceProvider, this.spiroConnectSettings);
        }

        private ImportEngine CreateDatabaseImportEngine(DatabaseBulkDataImportSource dataImportSource)
        {
            // Patients are validated with the display date format, heights in centimetres and
            // weights in kilograms, and a patient number is not required.
            var patientValidationNotifier = new LoggedPatientValidationNotifier(this.resourceProvider);
            var patientValidator = new PatientValidator(
                new DateTimeFormatter(
                    this.spiroConnectSettings.DisplaySettings.DateFormat,
                    this.spiroConnectSettings.DisplaySettings.DateSeparator),
                patientValidationNotifier,
                HeightUnit.Cm,
                WeightUnit.Kg)
            {
                IsPatientNumberRequired = false
            };
                

            var patientImporter = new SoftwareLinkPatientImporter(this.databaseFactory.CreatePatientRepository(), patientValidator, true);
            // The exam service starts with an empty examination list.
            var examService = new ExamService(
                this.databaseFactory.CreateExaminationRepository(),
                this.databaseFactory.CreateForcedTestRepository(),
                this.databaseFactory.CreateRelaxedTestRepository(),
                new List<IExamination>());
            return new ImportEngine(dataImportSource, patientImporter, examService);
        }


        private void ShowMergeResults()
        {
            // Mapping of Imported Bulk from Database
            this.dataImporter = new DatabaseBulkDataImportSource(
            importdbname,
            spiroConnectSettings.GeneralSettings.LastDatabasePath,
            resourceProvider);

                      
            this.DataImportVm = CreateDatabaseDataImportSourceViewModel(this.dataImporter);

        }

        public string ImportDbName
        {
            get { return importdbname; }
            set
            {
                // Names that do not end in .scd are ignored and leave the previous value. The
                // check is case-sensitive, so "data.scd" is accepted but "data.SCD" is not.
                if (value.EndsWith(".scd"))
                {
                    this.importdbname = value;
                    ShowMergeResults();
                }

            }
        }
        

        public bool DataImportVisible
        {
            get { return this.DataImportVm != null; }
        }

        public bool Close()
        {
            // Returns false when an import view was open, closing only that view so the caller can
            // keep the window open; a second call then returns true. The import source is disposed
            // in both cases.
            var result = true;

            if (this.DataImportVm != null)
            {
                this.DataImportVm = null;
                result = false;
            }

            if (this.dataImporter != null)
            {
                this.dataImporter.Dispose();
                this.dataImporter = null;
            }



            return result;
        }

        public void Dispose()
        {
            // Disposing also clears the reference, so later calls to Dispose or Close do nothing
            // more to it.
            if (this.dataImporter != null)
            {
                this.dataImporter.Dispose();
                this.dataImporter = null;
            }          
        }
    }
}
