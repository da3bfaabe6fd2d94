/*
 * Builds the two-entry acceptability summary for a spirometry test: entry 0 describes FEV1 and
 * entry 1 describes FVC, each as a localized string fetched from the resource provider by key. A
 * parameter gets text only when the test is a forced spirometry test and a display measurement for
 * that parameter is present; otherwise its entry stays empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Common;
using SpiroConnect.Results;

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    public class AcceptabilitySummaryGenerator
    {
        private readonly IResourceProvider resourceProvider;

        #region Constructors

        /// <summary>
        /// The provider supplies the localized texts that Generate looks up by key.
        /// </summary>
        public AcceptabilitySummaryGenerator(IResourceProvider resourceProvider)
        {
            this.resourceProvider = resourceProvider;
        }

        #endregion Constructors

        #region Functions

        /// <summary>
        /// Returns an array whose length is always two; both entries are String.Empty when the test
        /// is not forced spirometry or displayMeasurements is null.
        /// </summary>
        public String[] Generate(ITest test, IList<DisplayMeasurement> displayMeasurements)
        {
            String[] acceptabilityText = new String[2];
            String fvcAcceptabilityText = String.Empty;
            String fev1AcceptabilityText = String.Empty;

            // Only generate for acceptability for a forced test
            if (test.Type == TestType.ForcedSpirometry && displayMeasurements != null)
            {
                // Check if Fev1 is included
                DisplayMeasurement Fev1DisplayMeasurement = displayMeasurements.FirstOrDefault(o => o.Parameter == SpirometryParameter.Fev1);
                if (Fev1DisplayMeasurement != null)
                {
                    // Acceptable takes precedence over usable, so a test flagged as both reports
                    // only the acceptable text; when neither flag is set, the unusable text is
                    // used.
                    if (test.IsFev1Acceptable)
                    {
                        fev1AcceptabilityText = this.resourceProvider.GetString("AcceptabilityAcceptable");
                    }
                    else if (test.IsFev1Usable)
                    {
                        fev1AcceptabilityText = this.resourceProvider.GetString("AcceptabilityUsable");
                    }
                    else
                    {
                        fev1AcceptabilityText = this.resourceProvider.GetString("AcceptabilityUnusable");
                    }
                }

                // The FVC text is chosen from the test's FVC flags using the same three-way
                // precedence as FEV1.
                if (displayMeasurements.FirstOrDefault(o => o.Parameter == SpirometryParameter.Fvc) != null)
                {
                    if (Fev1DisplayMeasurement != null)
                    {
                        fvcAcceptabilityText += " ";
                    }

                    if (test.IsFvcAcceptable)
                    {
                        fvcAcceptabilityText = this.resourceProvider.GetString("AcceptabilityAcceptable");
                    }
                    else if (test.IsFvcUsable)
                    {
                        fvcAcceptabilityText = this.resourceProvider.GetString("AcceptabilityUsable");
                    }
                    else
                    {
                        fvcAcceptabilityText = this.resourceProvider.GetString("AcceptabilityUnusable");
                    }
                }
            }

            acceptabilityText[0] = fev1AcceptabilityText;
            acceptabilityText[1] = fvcAcceptabilityText;

            return acceptabilityText;
        }

        #endregion Functions
    }
}
