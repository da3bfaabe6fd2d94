/*
 * Runs link start-up in three steps, in order: check that the link is available, fetch the patient
 * from it, then pass that patient to the importer. Before each step it stores a localized status
 * text in Progress and raises StatusUpdate, so listeners read the text from Progress rather than
 * from the empty event arguments. A failure in any step is rethrown as a plain Exception whose
 * localized message names the link, with the cause kept as the inner exception. This includes an
 * exception thrown by a status listener.
 */
using LorveTor.Business;
using LorveTor.Common;
using SpiroConnect.Common.SoftwareLink;
using System;
using System.Text;

namespace SpiroConnectPcSoftware.SoftwareLink
{
    public class SoftwareLinkStartupProcessor
    {
        private readonly ISoftwareLink softwareLink;
        private readonly SoftwareLinkPatientImporter patientImporter;
        private readonly IResourceProvider resourceProvider;

        public event EventHandler StatusUpdate;
        /// <summary>
        /// Holds the text of the step in progress; it is also settable from outside.
        /// </summary>
        public string Progress { get; set; }

        public SoftwareLinkStartupProcessor(ISoftwareLink softwareLink, SoftwareLinkPatientImporter patientImporter, IResourceProvider resourceProvider)
        {
            this.softwareLink = softwareLink;
            this.patientImporter = patientImporter;
            this.resourceProvider = resourceProvider;
        }

        /// <summary>
        /// Returns the fetched patient only when Import reports true, and null when it reports
        /// false, so callers must handle a null result as well as exceptions.
        /// </summary>
        public IPatient Run()
        {
            IPatient patient;

            try
            {
                RaiseStatusUpdate(
                    string.Format(
                        this.resourceProvider.GetString("SoftwareLinkImportCommsStatus"),
                        this.softwareLink.Name));

                // A failure here ends the run before any patient is fetched.
                this.softwareLink.CheckAvailability(resourceProvider);
            }
            catch (Exception e)
            {
                throw new Exception(
                    string.Format(
                        this.resourceProvider.GetString("SoftwareLinkImportCommsError"),
                        this.softwareLink.Name),
                    e);
            }

            try
            {
                RaiseStatusUpdate(
                    string.Format(
                        this.resourceProvider.GetString("SoftwareLinkPatientRetrieveStatus"),
                        this.softwareLink.Name));

                patient = this.softwareLink.FetchPatient();
            }
            catch (Exception e)
            {
                throw new Exception(
                    string.Format(this.resourceProvider.GetString("SoftwareLinkPatientRetrieveError"),
                                  this.softwareLink.Name),
                    e);
            }

            try
            {
                RaiseStatusUpdate(
                    string.Format(
                        this.resourceProvider.GetString("SoftwareLinkPatientImportStatus"),
                        this.softwareLink.Name));

                // A false result does not throw; it falls through to the final return null.
                if (this.patientImporter.Import(patient))
                {
                    return patient;
                }
            }
            catch (Exception e)
            {
                throw new Exception(
                    string.Format(this.resourceProvider.GetString("SoftwareLinkPatientImportError"),
                                  this.softwareLink.Name),
                    e);
            }

            return null;
        }

        /// <summary>
        /// Progress is set before the event fires, so each handler sees the text for the step that
        /// is starting. With no handlers, only Progress changes.
        /// </summary>
        private void RaiseStatusUpdate(string progressDescription)
        {
            Progress = progressDescription;

            if (StatusUpdate != null)
            {
                StatusUpdate(this, new EventArgs());
            }
        }
    }
}
