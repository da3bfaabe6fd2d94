/*
 * Hosts two tablet panels: one sends patients from the local database to the tablet, and one
 * brings the tablet's results back in. Each command builds a fresh device-backed exporter or
 * import source, stores it in a field, and then builds the matching view model. Assigning that
 * view model raises both its own notice and its visibility flag. Close hides any open panel,
 * disposes the device objects, and returns false when it had a panel to hide, so a first call on
 * an open panel returns false and the next call returns true. Dispose only releases the device
 * objects.
 */
using LorveTor.Business;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.DataImport;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.SoftwareLink;
using SpiroConnect.Common.Validation;
using SpiroConnect.Devices;
using SpiroConnectPcSoftware.DataExport.Tablet;
using SpiroConnectPcSoftware.DataImport.Tablet;
using SpiroConnectPcSoftware.ViewModels.DataExport;
using SpiroConnectPcSoftware.ViewModels.DataImport.Tablet;
using SpiroConnectPcSoftware.ViewModels.Patients;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace SpiroConnectPcSoftware.ViewModels.TabletTools
{
    public class TabletToolsViewModel : ViewModelBase, IDisposable
    {
        private readonly Device device;
        private readonly SpiroConnect.Common.Settings.SpiroConnectSettings spiroConnectSettings;
        private readonly IResourceProvider resourceProvider;
        private readonly IDatabaseFactory databaseFactory;
        private TabletDataExporter dataExporter;
        private TabletBulkDataImportSource dataImporter;
        private DataExportManagementViewModel dataExportVm;
        private TabletDataImportSourceViewModel dataImportVm;

        public DataExportManagementViewModel DataExportVm
        {
            get { return dataExportVm; }
            set
            {
                dataExportVm = value;
                NotifyPropertyChanged(() => DataExportVm);
                // DataExportVisible is derived from this property, so its notice is raised here as
                // well.
                NotifyPropertyChanged(() => DataExportVisible);
            }
        }

        public TabletDataImportSourceViewModel DataImportVm
        {
            get
            {
                return dataImportVm;
            }
            set
            {
                dataImportVm = value;
                NotifyPropertyChanged(() => DataImportVm);
                NotifyPropertyChanged(() => DataImportVisible);
            }
        }

        public ICommand DownloadPatientsCommand { get; set; }

        public ICommand UploadResultsCommand { get; set; }

        /// <summary>
        /// Stores the dependencies and wires the two commands. Both can-execute lambdas return
        /// true, so the commands are always available.
        /// </summary>
        public TabletToolsViewModel(Device device, SpiroConnect.Common.Settings.SpiroConnectSettings spiroConnectSettings, IResourceProvider resourceProvider, IDatabaseFactory databaseFactory)
        {
            this.device = device;
            this.spiroConnectSettings = spiroConnectSettings;
            this.resourceProvider = resourceProvider;
            this.databaseFactory = databaseFactory;

            DownloadPatientsCommand = new RelayCommand(ShowDownloadPatients, () => true);
            UploadResultsCommand = new RelayCommand(ShowUploadResults, () => true);
        }

        /// <summary>
        /// Passes null for all four dependencies. The create helpers read spiroConnectSettings and
        /// databaseFactory, so both must be non-null before either command runs on such an
        /// instance.
        /// </summary>
        public TabletToolsViewModel()
            : this(null, null, null, null)
        {

        }

        private TabletDataImportSourceViewModel CreateTabletDataImportSourceViewModel(TabletBulkDataImportSource importSource)
        {
            TabletDataImportSourceViewModel tabletDataImportSourceViewModel = new TabletDataImportSourceViewModel(CreateTabletImportEngine(importSource), resourceProvider, spiroConnectSettings);
            return tabletDataImportSourceViewModel;
        }


        /// <summary>
        /// Builds the export panel: a patient list from the database for choosing patients,
        /// formatted with the display settings' date format and height and weight units, plus an
        /// export engine over the given exporter. Validation here uses fixed cm and kg units
        /// regardless of the display units.
        /// </summary>
        private DataExportManagementViewModel CreateDataExportViewModel(SpiroConnectPcSoftware.DataExport.IDataExporter dataExporter)
        {
            IPatientValidationNotifier patientValidationNotifier = new LoggedPatientValidationNotifier(resourceProvider);
            var dateFormatter = new DateTimeFormatter(spiroConnectSettings.DisplaySettings.DateFormat, spiroConnectSettings.DisplaySettings.DateSeparator);
            var validator = new PatientValidator(dateFormatter, patientValidationNotifier, LorveTor.Common.Units.HeightUnit.Cm, LorveTor.Common.Units.WeightUnit.Kg);

            // Add, edit and remove are turned off, so this list serves only for selecting patients
            // to send.
            var patientVm = new PatientAsyncCollectionViewModel(databaseFactory.CreatePatientRepository(), spiroConnectSettings.SpirometrySettings.NormalValueSet, dateFormatter.GetShortDateFormat(),
                spiroConnectSettings.DisplaySettings.HeightUnits, spiroConnectSettings.DisplaySettings.WeightUnits, validator, resourceProvider)
            {
                AllowAdd = false,
                AllowEdit = false,
                AllowRemove = false
            };

            var exportEngine = new SpiroConnectPcSoftware.DataExport.ExportEngine(dataExporter);
            var dataExportViewModel = new SpiroConnectPcSoftware.ViewModels.DataExport.DataExportViewModel(exportEngine, resourceProvider);

            var dataExportManagementViewModel = new DataExportManagementViewModel(new PatientSelectionViewModel(patientVm), dataExportViewModel);
            return dataExportManagementViewModel;
        }


        private static TabletDataExporter CreateTabletExporter()
        {
            // Uses the shared Device.Instance, not the device field given to the constructor;
            // ShowUploadResults does the same.
            return new TabletDataExporter(Device.Instance);
        }


        /// <summary>
        /// Builds the import pipeline: the tablet source feeds an ImportEngine. The engine saves
        /// patients through a SoftwareLinkPatientImporter and examinations through an ExamService
        /// over the examination, forced-test and relaxed-test repositories, starting from an empty
        /// examination list.
        /// </summary>
        private ImportEngine CreateTabletImportEngine(TabletBulkDataImportSource dataImportSource)
        {
            IPatientValidationNotifier patientValidationNotifier = new LoggedPatientValidationNotifier(resourceProvider);
            var dateFormatter = new DateTimeFormatter(spiroConnectSettings.DisplaySettings.DateFormat, spiroConnectSettings.DisplaySettings.DateSeparator);
            // Unlike the export validator, this one does not require a patient number, so tablet
            // patients without one can still pass validation for import.
            var validator = new PatientValidator(dateFormatter, patientValidationNotifier, LorveTor.Common.Units.HeightUnit.Cm, LorveTor.Common.Units.WeightUnit.Kg)
                                                    {
                                                        IsPatientNumberRequired = false
                                                    };
            var patientImporter = new SoftwareLinkPatientImporter(databaseFactory.CreatePatientRepository(), validator, false);
            var examService = new ExamService(databaseFactory.CreateExaminationRepository(), databaseFactory.CreateForcedTestRepository(), databaseFactory.CreateRelaxedTestRepository(), new List<IExamination>());
            var engine = new ImportEngine(dataImportSource, patientImporter, examService);

            return engine;
        }


        private void ShowUploadResults()
        {
            // The import source is kept in dataImporter so that Close and Dispose can release it
            // after the panel goes away.
            dataImporter = new TabletBulkDataImportSource(SpiroConnect.Devices.Device.Instance);
            DataImportVm = CreateTabletDataImportSourceViewModel(dataImporter);
        }



        private void ShowDownloadPatients()
        {
            // The exporter is kept in a field for the same reason as dataImporter, and then
            // wrapped by the export view model.
            dataExporter = CreateTabletExporter();
            DataExportVm = CreateDataExportViewModel(dataExporter);
        }


        /// <summary>
        /// Visibility follows directly from whether a panel's view model is set; the view model
        /// setters raise these notices.
        /// </summary>
        public bool DataExportVisible => DataExportVm != null;
        public bool DataImportVisible => DataImportVm != null;

        /// <summary>
        /// Clears each view model before disposing its device object, so the view drops the panel
        /// first. For example, with only the export panel open, the export view model is cleared,
        /// the exporter is disposed, and false is returned. With nothing open, it returns true.
        /// </summary>
        public bool Close()
        {
            bool closed = true;

            if (DataExportVm != null)
            {
                DataExportVm = null;
                closed = false;
            }

            if (dataExporter != null)
            {
                dataExporter.Dispose();
                // Setting the field to null after Dispose keeps a later Close or Dispose from
                // releasing the same exporter twice.
                dataExporter = null;
            }

            if (DataImportVm != null)
            {
                DataImportVm = null;
                closed = false;
            }

            if (dataImporter != null)
            {
                dataImporter.Dispose();
                dataImporter = null;
            }

            return closed;
        }

        /// <summary>
        /// Releases only the device objects; the view models and their visibility flags are left as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            if (dataImporter != null)
            {
                dataImporter.Dispose();
                dataImporter = null;
            }

            if (dataExporter != null)
            {
                dataExporter.Dispose();
                dataExporter = null;
            }
        }
    }
}
