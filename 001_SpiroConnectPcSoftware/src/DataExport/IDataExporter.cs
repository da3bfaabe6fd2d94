/*
 * Export target contract: Detect looks for a destination, StartExport sends a patient list, and
 * events report detection, each patient's outcome and completion.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;

namespace SpiroConnectPcSoftware.DataExport
{
    public interface IDataExporter
    {
        event EventHandler DestinationDetected;
   
        event EventHandler PatientExported;
        event EventHandler<PatientExportFailureEventArgs> PatientExportFailed;

        event EventHandler ExportComplete;

        void Detect();

        void StartExport(IList<IPatient> patientList);
    }
}
