using System;
using System.Collections.Generic;
using LorveTor.Business;

namespace SpiroConnectPcSoftware.DataExport
{
    /// <summary>
    /// The engine that orchestrates the export process and provides progress information.
    /// </summary>
    public class ExportEngine    
    {
        /// <summary>
        /// Subscribes to all exporter events in the constructor and never unsubscribes, so the
        /// exporter keeps this engine alive.
        /// </summary>
        private readonly IDataExporter dataExporter;
        private ExportStatus status;
        public event EventHandler StatusChanged;

        public ExportEngine(IDataExporter dataExporter)
        {
            this.dataExporter = dataExporter;
            this.dataExporter.DestinationDetected += DataExporterOnDestinationDetected;
            this.dataExporter.PatientExported += DataExporterOnPatientExported;
            this.dataExporter.PatientExportFailed += DataExporterOnPatientExportFailed;
            this.dataExporter.ExportComplete += DataExporterOnExportComplete;
        }

        public IList<IPatient> PatentList { get; set; }
        
        public void Reset()
        {
            Status = ExportStatus.Unknown;
        }

        /// <summary>
        /// Every assignment raises StatusChanged, even when the value does not change.
        /// </summary>
        public ExportStatus Status
        {
            get { return status; }
            protected set
            {
                status = value;
                if (StatusChanged != null)
                {
                    StatusChanged(this, new EventArgs());
                }
            }
        }

        public Exception LastError { get; set; }
        public event EventHandler PatientExported;
        public event EventHandler<PatientExportFailureEventArgs> PatientExportFailed;


        public int CurrentPatient { get; set; }
              
        /// <summary>
        /// Returns 0 when no list has been set.
        /// </summary>
        public int TotalPatients
        {
            get
            {
                if (PatentList != null)
                {
                    return PatentList.Count;
                }
                return 0;
            }
        }

        /// <summary>
        /// When the export completes, set the status to Complete.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void DataExporterOnExportComplete(object sender, EventArgs eventArgs)
        {
            Status = ExportStatus.Complete;
        }

        private void DataExporterOnPatientExportFailed(object sender,
                                                        PatientExportFailureEventArgs patientExportFailureEventArgs)
        {
            if (PatientExportFailed != null)
            {
                PatientExportFailed(this, patientExportFailureEventArgs);
            }
        }

        private void DataExporterOnPatientExported(object sender, EventArgs eventArgs)
        {
            if(PatientExported != null)
            {
                PatientExported(this, new EventArgs());
            }
        }


        /// <summary>
        /// When a destination for the export is detected (e.g. the Tablet is connected to the PC).
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        private void DataExporterOnDestinationDetected(object sender, EventArgs eventArgs)
        {            
            Status = ExportStatus.Detected;
        }

        /// <summary>
        /// Sets Detecting before calling Detect. A synchronous detection then moves straight to
        /// Detected and is not overwritten.
        /// </summary>
        public void Initialise()
        {            
            Status = ExportStatus.Detecting;
            dataExporter.Detect();
        }

        /// <summary>
        /// When the export process is actually started.
        /// </summary>
        public void Start()
        {
            // Status and counter are reset before starting, because the exporter may raise events
            // synchronously during StartExport.
            Status = ExportStatus.Exporting;
            CurrentPatient = 0;            
            dataExporter.StartExport(this.PatentList);
        }
    }
    
    public enum ExportStatus
    {
        Unknown,  // Export status unknown
        Detecting,  // Waiting for Tablet to be connected
        Detected,  // Tablet is connected
        Exporting,  // Export in process
        Complete,  // Export Complete
        Error,  // Error
    }

    public class PatientExportFailureEventArgs:EventArgs
    {
        public IPatient Patient { get; set; }
        public System.Exception Error { get; set; }

        public PatientExportFailureEventArgs(IPatient patient, Exception error)
        {
            Patient = patient;
            Error = error;
        }      
    }
}
