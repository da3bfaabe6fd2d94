using System;
using System.Collections.Generic;
using LorveTor.Business;

namespace SpiroConnect.Common.DataImport
{
    /// <summary>
    /// A source that collects all patients first, reporting progress as an integer, then hands the
    /// full list over at once.
    /// </summary>
    public interface IBulkDataImportSource : IDataImportSource, IDisposable
    {
        /// <summary>
        /// Occurs when the import source has recieved a number of patients
        /// </summary>
        event EventHandler<Int32> BulkDataRecievedProgress;

        /// <summary>
        /// Occurs when the bulk data is complete
        /// </summary>
        event EventHandler<IList<ImportedPatient>> BulkDataComplete;
    }
}
