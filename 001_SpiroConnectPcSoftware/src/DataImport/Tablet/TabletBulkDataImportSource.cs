/*
 * Turns a device's tablet events into the bulk import source interface. The constructor subscribes
 * three handlers to the device, and each handler raises this object's matching event with this
 * source as sender. SourceDetected fires in two ways: DetectSource fires it at once if a tablet is
 * already connected, and a later connection fires it too. Start only sets a flag on the device, so
 * patient data arrives later through the progress and completion events. Once completion listeners
 * have the patients, the device's upload marks are cleared, and Dispose detaches all three
 * handlers.
 */
using System.Collections.Generic;
using LorveTor.Business;
using SpiroConnect.Common.DataImport;
using SpiroConnect.Devices;

namespace SpiroConnectPcSoftware.DataImport.Tablet
{
    public class TabletBulkDataImportSource : IBulkDataImportSource
    {
        private readonly Device device;

        public TabletBulkDataImportSource(Device device)
        {
            this.device = device;
            device.TabletConnected -= DeviceOnTabletConnected;
            device.TabletConnected += DeviceOnTabletConnected;
            device.TabletUploadProgress -= DeviceOnTabletUploadProgress;
            device.TabletUploadProgress += DeviceOnTabletUploadProgress;
            device.TabletUploadComplete -= DeviceOnTabletUploadComplete;
            device.TabletUploadComplete += DeviceOnTabletUploadComplete;
        }

        /// <summary>
        /// Only a true connection state raises SourceDetected; a false state (disconnection) is
        /// ignored.
        /// </summary>
        private void DeviceOnTabletConnected(object sender, bool b)
        {
            if (b)
            {
                SourceDetected?.Invoke(this, new System.EventArgs());
            }
        }

        private void DeviceOnTabletUploadComplete(object sender, IList<ImportedPatient> patients)
        {
            if (BulkDataComplete != null)
            {
                BulkDataComplete(this, patients);
            }

            // Runs after the BulkDataComplete handlers return, so listeners get the patients
            // before the tablet exams are unmarked; an exception thrown by a handler leaves them
            // marked.
            device.UnmarkTabletExamsForUpload();
        }

        private void DeviceOnTabletUploadProgress(object sender, int i)
        {
            if (BulkDataRecievedProgress != null)
            {
                BulkDataRecievedProgress(this, i);
            }
        }

        #region IDataImportSource implementation

        public event System.EventHandler SourceDetected;
        public event System.EventHandler MergeDataReady;

        public void DetectSource()
        {
            if (device.isTabletConnected())
            {
                SourceDetected?.Invoke(this, new System.EventArgs());
            }
        }

        public void Start()
        {
            // Nothing is transferred here; the upload shows up through
            // DeviceOnTabletUploadProgress and DeviceOnTabletUploadComplete.
            device.StartUploadOnNextInfo = true;
        }

        public void Stop()
        {
        }

        public int TotalTestsToMerge()
        {
            // Always reports zero.
            return 0;

        }

        #endregion

        #region IBulkDataImportSource implementation

        public event SpiroConnect.Common.EventHandler<int> BulkDataRecievedProgress;
        public event SpiroConnect.Common.EventHandler<IList<ImportedPatient>> BulkDataComplete;

        #endregion

        public void Dispose()
        {
            // Detaching stops the device from calling into this source and from holding a
            // reference to it through the delegates.
            device.TabletConnected -= DeviceOnTabletConnected;
            device.TabletUploadProgress -= DeviceOnTabletUploadProgress;
            device.TabletUploadComplete -= DeviceOnTabletUploadComplete;
        }
    }
}
