/*
 * Adapts a tablet Device to IDataExporter. The device's connection, per-patient download and
 * all-downloaded events are forwarded as the exporter's own DestinationDetected, PatientExported
 * and ExportComplete events, and StartExport passes the patient list to the device. The
 * constructor subscribes to the three device events and Dispose removes them, so until Dispose
 * runs the device's delegates keep this instance reachable and calling back. Detect raises
 * DestinationDetected only if the tablet is connected at the moment of the call; a later
 * connection arrives through the TabletConnected handler instead.
 */
using System;
using System.Collections.Generic;
using SpiroConnect.Devices;
using LorveTor.Business;

namespace SpiroConnectPcSoftware.DataExport.Tablet
{
    public class TabletDataExporter:IDataExporter, IDisposable
    {
        private readonly Device device;


        public event EventHandler DestinationDetected;
        public event EventHandler PatientExported;
        public event System.EventHandler<PatientExportFailureEventArgs> PatientExportFailed;
        public event EventHandler ExportComplete;

        public TabletDataExporter(Device device)
        {
            this.device = device;
            // Removing before adding keeps the handler from being attached twice to the same
            // device event; removing a handler that was never added does nothing.
            this.device.TabletConnected -= DeviceOnTabletConnected;
            this.device.TabletConnected += DeviceOnTabletConnected;

            this.device.PatientDownloaded -= DeviceOnPatientDownloaded;
            this.device.PatientDownloaded += DeviceOnPatientDownloaded;

            this.device.AllPatientsDownloaded -= DeviceOnAllPatientsDownloaded;
            this.device.AllPatientsDownloaded += DeviceOnAllPatientsDownloaded;
        }

        private void DeviceOnAllPatientsDownloaded(object sender, System.EventArgs eventArgs)
        {
            if (ExportComplete != null)
            {
                ExportComplete(this, new EventArgs());
            }
        }

        /// <summary>
        /// The int argument from the device is ignored; each download raises exactly one
        /// PatientExported.
        /// </summary>
        private void DeviceOnPatientDownloaded(object sender, int i)
        {
            if(PatientExported != null)
            {
                PatientExported(this, new System.EventArgs());
            }
        }

        private void DeviceOnTabletConnected(object sender, bool b)
        {
            // Only a true flag raises DestinationDetected; false is ignored.
            if (b  && DestinationDetected != null)
            {
                DestinationDetected(this, new EventArgs());
            }
        }

        public void Detect()
        {
            if(device.isTabletConnected() && DestinationDetected != null)
            {
                DestinationDetected(this, new EventArgs());
            }
        }

        public void StartExport(IList<IPatient> patientList)
        {
            device.StartPatientDownload(patientList);
        }

        private void RaisePatientExportFailed(PatientExportFailureEventArgs args)
        {
            PatientExportFailed(this, args);
        }

        #region Implementation of IDisposable

	    public void Dispose()
	    {
	        device.TabletConnected -= DeviceOnTabletConnected;
            device.PatientDownloaded -= DeviceOnPatientDownloaded;
            device.AllPatientsDownloaded -= DeviceOnAllPatientsDownloaded;
	    }

	    #endregion
    }
}
