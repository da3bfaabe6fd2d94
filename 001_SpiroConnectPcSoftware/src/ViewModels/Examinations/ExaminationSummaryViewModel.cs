/*
 * Wraps a spirometry examination summary for display: a formatted date, the four test counts and
 * two text lines built from them. FormattedDateTime, and SummaryText whenever a count is non-zero,
 * dereference the formatter and resource provider. The one-argument constructor passes null for
 * both, so those properties need the three-argument constructor.
 */
using System;
using System.Text;
using LorveTor.Business.Spirometry;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Wpf.Mvvm;

namespace SpiroConnectPcSoftware.ViewModels.Examinations
{
    public class ExaminationSummaryViewModel : GenericViewModel<SpirometryExaminationSummary>
    {
        private readonly DateTimeFormatter dateTimeFormatter;
        private readonly IResourceProvider resourceProvider;

        /// <summary>
        /// Initializes an instance of the <seealso cref="ExaminationSummaryViewModel"/> class
        /// </summary>
        public ExaminationSummaryViewModel(
            SpirometryExaminationSummary examination,
            DateTimeFormatter dateTimeFormatter,
            IResourceProvider resourceProvider)
            : base(examination)
        {
            this.dateTimeFormatter = dateTimeFormatter;
            this.resourceProvider = resourceProvider;
        }

        /// <summary>
        /// Initializes an instance of the <seealso cref="ExaminationSummaryViewModel"/> class
        /// </summary>
        public ExaminationSummaryViewModel(SpirometryExaminationSummary examination)
            : this(examination, null, null)
        {
        }

        public string FormattedDateTime => dateTimeFormatter.GetShortDateTimeString(Model.DateTime);

        /// <summary>
        /// These counts come straight from the model and are unsigned, so "&gt; 0" below means
        /// non-zero.
        /// </summary>
        public uint ForcedBaseTests => Model.ForcedBaseTestCount;
        public uint ForcedPostTests => Model.ForcedPostTestCount;
        public uint RelaxedBaseTests => Model.RelaxedBaseTestCount;
        public uint RelaxedPostTests => Model.RelaxedPostTestCount;

        /// <summary>
        /// Joins the non-zero counts in a fixed order: relaxed base, relaxed post, forced base,
        /// forced post. For example, 2 relaxed base and 1 forced post give the RelaxedBaseTestCount
        /// text with 2, then ", ", then the ForcedPostTestCount text with 1. When all counts are
        /// zero the result is empty and no resource is read.
        /// </summary>
        public string SummaryText
        {
            get
            {
                var summary = "";

                if (RelaxedBaseTests > 0)
                {
                    summary += string.Format(resourceProvider.GetString("RelaxedBaseTestCount"), RelaxedBaseTests);
                }

                if (RelaxedPostTests > 0)
                {
                    // The separator is added only when text already exists, so the summary never
                    // starts with a comma.
                    if (summary.Length > 0)
                    {
                        summary += ", ";
                    }

                    summary += string.Format(resourceProvider.GetString("RelaxedPostTestCount"), RelaxedPostTests);
                }

                if (ForcedBaseTests > 0)
                {
                    if (summary.Length > 0)
                    {
                        summary += ", ";
                    }

                    summary += string.Format(resourceProvider.GetString("ForcedBaseTestCount"), ForcedBaseTests);
                }

                if (ForcedPostTests > 0)
                {
                    if (summary.Length > 0)
                    {
                        summary += ", ";
                    }

                    summary += string.Format(resourceProvider.GetString("ForcedPostTestCount"), ForcedPostTests);
                }

                return summary;
            }
        }

        /// <summary>
        /// Patient number on the first line, then first and last name on the second.
        /// </summary>
        public string PatientSummaryText => Model.PatientNumber + Environment.NewLine + Model.PatientFirstName + " " + Model.PatientLastName;
    }
}
