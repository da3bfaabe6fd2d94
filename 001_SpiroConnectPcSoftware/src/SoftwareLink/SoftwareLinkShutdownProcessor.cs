/*
 * Posts a patient's examination results to the third-party program behind an ISoftwareLink. Run
 * first stores a localised status text in Progress and raises StatusUpdate. It then builds a
 * ParameterFormatter from the display and spirometry settings, creates the normal value set named
 * by the first examination's patient, and hands all of it to PostResults. The link, settings and
 * resource provider are fixed in the constructor and shared by every call to Run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LorveTor.Business;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.SoftwareLink;

namespace SpiroConnectPcSoftware.SoftwareLink
{
    /// <summary>
    /// Provides a method for writing results to the third-party software.
    /// </summary>
    public class SoftwareLinkShutdownProcessor
    {
        /// <summary>
        /// Raised with empty EventArgs, so handlers read the text from Progress.
        /// </summary>
        public event EventHandler StatusUpdate;
        #region Constructor

        public SoftwareLinkShutdownProcessor(ISoftwareLink softwareLink,
            SpiroConnectSettings spiroConnectSettings,
            IResourceProvider resourceProvider)
        {
            this.softwareLink = softwareLink;
            this.spiroConnectSettings = spiroConnectSettings;
            this.resourceProvider = resourceProvider;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Holds the latest status text; RaiseStatusUpdate sets it before raising StatusUpdate.
        /// </summary>
        public string Progress { get; set; }


        /// <summary>
        /// Provides access to the underlying software link
        /// </summary>
        public ISoftwareLink SoftwareLink
        {
            get { return softwareLink; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// examinations must hold at least one entry, because the normal value set is taken from
        /// examinations[0].Patient and not from the patient argument.
        /// </summary>
        public void Run(IPatient patient, IList<IExamination> examinations)
        {
            try
            {
                // The localised format string takes the link's name as its only placeholder.
                RaiseStatusUpdate(string.Format(resourceProvider.GetString("SoftwareLinkWritingResultsStatus"), SoftwareLink.Name));

                var formatter = new ParameterFormatter(resourceProvider, spiroConnectSettings.DisplaySettings.FlowUnits, spiroConnectSettings.SpirometrySettings.MvvFactor);
                INormalValueSet normalValueSet = NormalValueSetFactory.Create(examinations[0].Patient.NormalValueSet);
                Cursor.Current = Cursors.WaitCursor;
                SoftwareLink.PostResults(patient, examinations, normalValueSet, formatter, spiroConnectSettings, resourceProvider);
            }
            catch (Exception e)
            {
                // Any failure inside the try is rewrapped with a localised message naming the
                // link, with the first exception kept as the inner exception. This includes an
                // exception thrown by a StatusUpdate handler or an empty examinations list.
                throw new Exception(string.Format(resourceProvider.GetString("SoftwareLinkWritingResultsError"), SoftwareLink.Name), e);
            }
        }

        private void RaiseStatusUpdate(string progressDescription)
        {
            this.Progress = progressDescription;

            // Checked for null so that raising with no subscribers doesn't throw.
            if (StatusUpdate != null)
                StatusUpdate(this, new System.EventArgs());
        }

        #endregion
        #region Private Members

        private readonly ISoftwareLink softwareLink;
        private readonly SpiroConnectSettings spiroConnectSettings;
        private readonly IResourceProvider resourceProvider;

        #endregion
    }
}
