namespace SpiroConnect.Common.Settings
{
	/// <summary>
	/// Spirometry printing settings
	/// </summary>
	public class SpirometryPrintSettings
	{
		#region Constants

		public const string DefaultReportTitle = "Spirometry Examination Report";
		public const string DefaultReportSignLine = "";
		public const bool DefaultShowVariability = true;
		public const bool DefaultShowInterpretation = true;
		public const bool DefaultShowAcceptanceResult = true;
		public const bool DefaultShowTrend = true;

		#endregion

		#region Properties

		/// <summary>
		/// The title of the spirometry report.
		/// </summary>
		public string ReportTitle
		{
			get;
			set;
		}

		/// <summary>
		/// Whether to show the acceptance result in the spirometry report.
		/// </summary>
		public bool ShowAcceptanceResult
		{
			get;
			set;
		}

		/// <summary>
		/// Whether to show the variability in the spirometry report.
		/// </summary>
		public bool ShowVariability
		{
			get;
			set;
		}

		/// <summary>
		/// Whether to show the interpretation in the spirometry report.
		/// </summary>
		public bool ShowInterpretation
		{
			get;
			set;
		}

		/// <summary>
		/// Whether to show historical trend in the spirometry report.
		/// </summary>
		public bool ShowTrend
		{
			get;
			set;
		}

		/// <summary>
		/// Custom sign line in the spirometry report.
		/// </summary>
		public string ReportSignLine
		{
			get;
			set;
		}

		#endregion

		#region Constructor

		/// <summary>
		/// The ui argument takes the same culture codes that the storage class compares against
		/// UiCulture. Matching is exact and case-sensitive, and any other code falls through to the
		/// default branch.
		/// </summary>
		public SpirometryPrintSettings(string ui)
		{
			ReportTitle = DefaultReportTitle;
			ShowAcceptanceResult = true;
			ShowVariability = true;
			ShowInterpretation = true;
			ShowTrend = true;
			ReportSignLine = "";

			switch (ui)
			{
				case "en":
					// Same as default.
					ShowTrend = true;
					break;
				case "fr":
				case "fr-MC":
				case "nl":
					ShowTrend = false;
					break;
				case "pl":
					// Hide report title for Polish users.
					ReportTitle = "\u00A0";
					ShowTrend = false;
					break;
				default:
					// Same as default.
					ShowTrend = true;
					break;
			}
		}

		#endregion
	}
}
