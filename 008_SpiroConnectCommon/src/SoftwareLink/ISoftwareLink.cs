using System.Collections.Generic;
using LorveTor.Business;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Display;
using SpiroConnect.Common.Settings;
using LorveTor.Common;

namespace SpiroConnect.Common.SoftwareLink
{
    /// <summary>
    /// A link to external software: fetching the patient selected there and posting exam results
    /// back to it.
    /// </summary>
    public interface ISoftwareLink
    {
        /// <summary>
        /// The name of the software integration link.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Check the specified software link is installed and available on the PC.
        /// </summary>
        void CheckAvailability(IResourceProvider resourceProvider);

        /// <summary>
        /// Fetch a patient from the external software application.
        /// </summary>
        /// <returns>A new patient, or null if no patient is selected in the external software</returns>
        IPatient FetchPatient();

        /// <summary>
        /// Import the results of an exam into the external software
        /// </summary>
        /// <param name="patient">The patient to import results for</param>
        /// <param name="exams">The exam data for the patient</param>
        /// <param name="normalValueSet">The normal value set to use to compare the exam results against</param>
        /// <param name="parameterFormatter">The formatter used to expose the data through front-end systems</param>
        void PostResults(IPatient patient, IList<IExamination> exams, INormalValueSet normalValueSet, IParameterFormatter parameterFormatter, SpiroConnectSettings settings, IResourceProvider resourceProvider);

        /// <summary>
        /// There are some software links that do not have the capability for 
        /// uploading multiple sessions.
        /// </summary>
        bool IsLimitedToSingleExamExport { get; }

        /// <summary>
        /// Fetching missing Ethnicity fields for pre-existing patients
        /// </summary>
        bool FetchMissingEthnicityFieldsForExistingPatients { get; }
    }
}
