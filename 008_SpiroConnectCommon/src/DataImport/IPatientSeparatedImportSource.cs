#region

using System;
using LorveTor.Business;

#endregion

namespace SpiroConnect.Common.DataImport
{
    /// <summary>
    /// A source that delivers patients one at a time and then raises Complete when no more follow.
    /// </summary>
    public interface IPatientSeparatedImportSource : IDataImportSource, IDisposable
    {
        /// <summary>
        /// Occurs when the import source has recieved a patient (either real time or in bulk)
        /// </summary>
        event EventHandler<ImportedPatient> ReceivedNewPatient;
        event EventHandler Complete;
    }
}
