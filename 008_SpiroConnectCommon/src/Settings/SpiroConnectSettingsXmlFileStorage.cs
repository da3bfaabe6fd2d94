/*
 * Maps a SpiroConnectSettings object to and from an XML settings file through the base storage
 * class. ParseXml builds a fresh settings object and fills it section by section, and ComposeXml
 * writes the same keys back under the same section paths. Each reader asks the file for one key
 * with a fallback default, so a missing key leaves that default in place, while a present but
 * malformed value in a key read as text and then parsed makes the parse throw. The general section
 * must be read first, because the UI culture it sets chooses the fallback defaults used by the
 * display and spirometry readers. The read and write helpers are tied together only by the key
 * strings, which must stay identical on both sides.
 */
using LorveTor.Common;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Incentive;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Business.Spirometry.Reproducibility.Custom;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Business.Spirometry.Trend;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Units;
using LorveTor.Common.Xml;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SpiroConnect.Common.Settings
{
	/// <summary>
	/// Handles serialization of settings to/from an XML file
	/// </summary>
	public class SpiroConnectSettingsXmlFileStorage : XmlFileSettingsStorage<SpiroConnectSettings>
	{
		#region Constructor

		/// <summary>
		/// Only hands the file path to the base storage class; reading and writing happen in the
		/// ParseXml and ComposeXml overrides below.
		/// </summary>
		public SpiroConnectSettingsXmlFileStorage(string filePath) : base(filePath)
		{
			// empty!
		}

		#endregion

		#region Methods

		#region Protected

		/// <summary>
		/// Parses the XML document, reading out the required settings into a settings
		/// object
		/// </summary>
		protected override SpiroConnectSettings ParseXml(XmlFileSettings settingsFile)
		{
			// Starts from a new settings object, so a property that is not read below keeps its
			// constructor value. The current values of ForcedBestCriteria, HeightUnits and
			// WeightUnits also serve as their own fallbacks.
			SpiroConnectSettings settings = new SpiroConnectSettings();
			settingsFile.ReadSetting("Settings", "SettingsVersion", 0);

			// Must run before the display and spirometry readers, because it may replace UiCulture
			// from the registry and both of those readers pick their fallback defaults from
			// UiCulture. Moving it later would make them choose defaults from UiCulture's initial
			// value instead.
			ReadGeneralSettings(settingsFile, settings);
			ReadDisplaySettings(settingsFile, settings);
			ReadSpirometrySettings(settingsFile, settings);
			ReadParamSettings(settingsFile, settings);
			ReadSpiroPrintSettings(settingsFile, settings);
			ReadSpiroCaldemexSettings(settingsFile, settings);

			return settings;
		}

		/// <summary>
		/// Uses the typed ReadSetting overloads, so values come back as string or bool without a
		/// separate Parse step. A missing key yields the constants on SpirometryPrintSettings and
		/// replaces whatever the object held before; for example, a file without ShowTrend ends
		/// with ShowTrend true, whatever the culture.
		/// </summary>
		private void ReadSpiroPrintSettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
			// Printout  Settings
			settings.SpirometryPrintSettings.ReportTitle = settingsFile.ReadSetting("Settings/Spirometry/Printout", "ReportTitle", SpirometryPrintSettings.DefaultReportTitle);
			settings.SpirometryPrintSettings.ReportSignLine = settingsFile.ReadSetting("Settings/Spirometry/Printout", "ReportSignLine", SpirometryPrintSettings.DefaultReportSignLine);
			settings.SpirometryPrintSettings.ShowAcceptanceResult = settingsFile.ReadSetting("Settings/Spirometry/Printout", "ShowAcceptanceResult", SpirometryPrintSettings.DefaultShowAcceptanceResult);
			settings.SpirometryPrintSettings.ShowVariability = settingsFile.ReadSetting("Settings/Spirometry/Printout", "ShowVariability", SpirometryPrintSettings.DefaultShowVariability);
			settings.SpirometryPrintSettings.ShowInterpretation = settingsFile.ReadSetting("Settings/Spirometry/Printout", "ShowInterpretation", SpirometryPrintSettings.DefaultShowInterpretation);
			settings.SpirometryPrintSettings.ShowTrend = settingsFile.ReadSetting("Settings/Spirometry/Printout", "ShowTrend", SpirometryPrintSettings.DefaultShowTrend);

		}


		/// <summary>
		/// Both keys default to an empty string when the Caldemex section or key is absent.
		/// </summary>
		private void ReadSpiroCaldemexSettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
			settings.SpirometryCaldemexSettings.CaldeMexApiKeyId = settingsFile.ReadSetting("Settings/Spirometry/Caldemex", "CaldeMexApiKeyId", "");
			settings.SpirometryCaldemexSettings.CaldeMexApiKeySecret = settingsFile.ReadSetting("Settings/Spirometry/Caldemex", "CaldeMexApiKeySecret", "");
			// The two base addresses fall back to the constants on SpirometryCaldemexSettings
			// instead of the empty string used for the id and secret.
			settings.SpirometryCaldemexSettings.CaldeMexQcBaseAddress = settingsFile.ReadSetting("Settings/Spirometry/Caldemex", "CaldeMexQcBaseAddress", SpirometryCaldemexSettings.DefaultCaldeMexQcBaseAddress);
			settings.SpirometryCaldemexSettings.CaldeMexPftBaseAddress = settingsFile.ReadSetting("Settings/Spirometry/Caldemex", "CaldeMexPftBaseAddress", SpirometryCaldemexSettings.DefaultCaldeMexPftBaseAddress);
		}

		/// <summary>
		/// Gives DisplayParameters one entry per SpirometryParameter value and uses the enum member
		/// name as the XML key. A parameter with no key in the file is set to false, so a newly
		/// added enum member starts switched off. The indexer adds or overwrites entries, so
		/// existing entries are replaced rather than duplicated.
		/// </summary>
		private static void ReadParamSettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
			foreach (SpirometryParameter parameter in Enum.GetValues(typeof(SpirometryParameter)))
			{
				settings.SpirometrySettings.DisplayParameters[parameter] = settingsFile.ReadSetting("Settings/Spirometry/DisplayParameters", parameter.ToString(), false);
			}
		}

		/// <summary>
		/// Works in two stages. It first picks culture-specific fallback values, then reads each
		/// key as text and converts it with Enum.Parse, ushort.Parse, uint.Parse, bool.Parse or
		/// double.Parse. The fallbacks matter only when a key is missing, because a value already
		/// in the file wins. Nothing here catches a failed conversion, so a bad value ends the
		/// whole ParseXml call with that exception.
		/// </summary>
		private static void ReadSpirometrySettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
			NormalValueSetType defaultNormalValueSet = NormalValueSetType.Eccs;
			bool showBdrColumn = false;
			bool expiratoryOnlyDefault = false;
			bool unitDetailsDefault = true;
			IncentiveOptionEnum incentiveOption = IncentiveOptionEnum.BlowDandelion;
			bool defaultSlowFinalInsp = true;
			bool defaultFillingFlow = true;
			bool packYearsDefault = true;
			bool defaultShowGreenBorder = true;
			// UiCulture is compared by exact string equality, so a value such as "en-US" or
			// "fr-FR" matches no branch and keeps the defaults declared above.
			if (settings.GeneralSettings.UiCulture == "en")
			{
				showBdrColumn = true;
				expiratoryOnlyDefault = true;
				incentiveOption = IncentiveOptionEnum.None;
				packYearsDefault = false;
			}
			else if (settings.GeneralSettings.UiCulture == "fr" ||
					settings.GeneralSettings.UiCulture == "fr-MC" ||
					settings.GeneralSettings.UiCulture == "nl")
			{
				// The fr, fr-MC and nl cultures use Gli normal values and turn off the
				// unit-details, slow-final-inspiration, filling-flow, pack-years and green-border
				// defaults.
				defaultNormalValueSet = NormalValueSetType.Gli;
				unitDetailsDefault = false;
				defaultSlowFinalInsp = false;
				defaultFillingFlow = false;
				packYearsDefault = false;
				defaultShowGreenBorder = false;
			}
			else if (settings.GeneralSettings.UiCulture == "pl")
			{
				// This branch repeats the initial values for unit details, final inspiration,
				// filling flow and green border. Compared with an unmatched culture, it differs
				// only by using Gli and turning the pack-years prompt off.
				defaultNormalValueSet = NormalValueSetType.Gli;
				unitDetailsDefault = true;
				defaultSlowFinalInsp = true;
				defaultFillingFlow = true;
				packYearsDefault = false;
				defaultShowGreenBorder = true;
			}

			// Falls back to the value the new settings object already holds, written as its name,
			// so the constructor's choice survives a missing key. This two-argument Enum.Parse is
			// case-sensitive.
			settings.SpirometrySettings.ForcedBestCriteria = (ForcedBestCriteria)Enum.Parse(typeof(ForcedBestCriteria), settingsFile.ReadSetting("Settings/Spirometry", "ForcedBestCriteria", settings.SpirometrySettings.ForcedBestCriteria.ToString()));
			// Passing true makes this the only case-insensitive enum parse in the method, so "gli"
			// or "GLI" both load; a wrong-case name in any other enum key throws
			// ArgumentException.
			settings.SpirometrySettings.NormalValueSet = (NormalValueSetType)Enum.Parse(typeof(NormalValueSetType), settingsFile.ReadSetting("Settings/Spirometry", "NormalValueSet", defaultNormalValueSet.ToString()), true);
			// The fallback here, and in the graph-display, interpretation-scheme and trend keys
			// below, is a literal member name. Renaming that enum member would make every file
			// that lacks the key fail to load.
			settings.SpirometrySettings.AcceptanceCriteria = (AcceptanceCriteriaTypes)Enum.Parse(typeof(AcceptanceCriteriaTypes), settingsFile.ReadSetting("Settings/Spirometry", "AcceptanceCriteria", "ATSERS2019"));
			// Replaces the existing CustomCriteriaSettings with a new instance. Each value is
			// parsed as an unsigned integer of its declared width, so a negative value or one out
			// of range throws OverflowException and aborts the load; for example, a NumberOfTests
			// of 70000 exceeds the ushort limit of 65535.
			settings.SpirometrySettings.CustomAcceptanceCriteriaSettings = new CustomCriteriaSettings
			{
				NumberOfTests = ushort.Parse(settingsFile.ReadSetting("Settings/Spirometry/CustomAcceptanceCriteria", "NumberOfTests", CustomCriteriaSettings.DefaultNumberOfTests.ToString())),
				Tolerance = uint.Parse(settingsFile.ReadSetting("Settings/Spirometry/CustomAcceptanceCriteria", "Tolerance", CustomCriteriaSettings.DefaultTolerance.ToString())),
				TolerancePercentage = ushort.Parse(settingsFile.ReadSetting("Settings/Spirometry/CustomAcceptanceCriteria", "TolerancePercentage", CustomCriteriaSettings.DefaultTolerancePercentage.ToString())),
			};
			settings.SpirometrySettings.NormalValueGraphDisplay = (NormalValueGraphDisplayType)Enum.Parse(typeof(NormalValueGraphDisplayType), settingsFile.ReadSetting("Settings/Spirometry", "NormalValueGraphDisplay", "Area"));
			settings.SpirometrySettings.InterpretationSchemeType = (InterpretationSchemeType)Enum.Parse(typeof(InterpretationSchemeType), settingsFile.ReadSetting("Settings/Spirometry", "InterpretationScheme", "Ats2021"));
			// The fallback is formatted with the invariant culture, matching how
			// WriteSpirometrySettings stores both incentive targets; ushort.Parse reads plain
			// digits the same way under any culture.
			settings.SpirometrySettings.IncentiveTargetFirstTest
				= ushort.Parse(settingsFile.ReadSetting("Settings/Spirometry", "IncentiveTargetFirstTest", SpirometrySettings.DefaultIncentiveTargetFirstTest.ToString(CultureInfo.InvariantCulture)));
			settings.SpirometrySettings.IncentiveTargetSubsequentTests
				= ushort.Parse(settingsFile.ReadSetting("Settings/Spirometry", "IncentiveTargetSubsequentTests", SpirometrySettings.DefaultIncentiveTargetSubsequentTests.ToString(CultureInfo.InvariantCulture)));
			// bool.Parse accepts True or False in any letter case and with surrounding white
			// space, so both the lowercase literal fallbacks and the capitalised text written by
			// bool.ToString load; anything else, including 1 or 0, throws FormatException.
			settings.SpirometrySettings.AlwaysDisplayFevx = bool.Parse(settingsFile.ReadSetting("Settings/Spirometry", "AlwaysDisplayFEVx", "true"));
			// The culture-chosen default applies only to a missing key. With UiCulture "en", a
			// file without ShowBdrColumn gets "True" and the column shows. Once a save has written
			// the key, that stored value wins on later loads, even after the culture changes.
			settings.SpirometrySettings.ShowBdrColumn = bool.Parse(settingsFile.ReadSetting("Settings/Spirometry", "ShowBdrColumn", showBdrColumn.ToString()));
			settings.SpirometrySettings.ShowPercentileColumn = bool.Parse(settingsFile.ReadSetting("Settings/Spirometry", "ShowPercentileColumn", "false"));
			settings.SpirometrySettings.ExpiratoryOnlyMode = bool.Parse(settingsFile.ReadSetting("Settings/Spirometry", "ExpiratoryOnlyMode", expiratoryOnlyDefault.ToString()));
			settings.SpirometrySettings.RecordUnitDetailsInExamNotes = bool.Parse(settingsFile.ReadSetting("Settings/Spirometry", "RecordUnitDetailsInExamNotes", unitDetailsDefault.ToString()));
			settings.SpirometrySettings.PromptBronchoPatient = bool.Parse(settingsFile.ReadSetting("Settings/Spirometry", "PromptBronchoPatient", "false"));
			settings.SpirometrySettings.TrendSettings.DisplayOption = (TrendOptionEnum)Enum.Parse(typeof(TrendOptionEnum), settingsFile
			.ReadSetting("Settings/Spirometry", "TrendDisplayOption", "AbsoluteValues"));
			settings.SpirometrySettings.TrendSettings.ShowFEV1 = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "TrendShowFEV1", "true"));
			settings.SpirometrySettings.TrendSettings.ShowFVC = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "TrendShowFVC", "true"));
			settings.SpirometrySettings.TrendSettings.ShowPEF = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "TrendShowPEF", "true"));
			settings.SpirometrySettings.TrendSettings.ShowRATIO = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "TrendShowRATIO", "true"));
			settings.SpirometrySettings.TrendSettings.ShowCriteriaMetOnly = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "TrendShowCriteriaMetOnly", "false"));
			settings.SpirometrySettings.TrendSettings.StageOption = (TrendStageOptionEnum)Enum.Parse(typeof(TrendStageOptionEnum), settingsFile
			.ReadSetting("Settings/Spirometry", "TrendStageDisplayOption", "AllStages"));
			// The fallback comes from the culture branch above: None for en and BlowDandelion for
			// every other culture.
			settings.SpirometrySettings.IncentiveSettings.DisplayOption = (IncentiveOptionEnum)Enum.Parse(typeof(IncentiveOptionEnum), settingsFile
				.ReadSetting("Settings/Spirometry", "IncentiveAnimationOption", incentiveOption.ToString()));
			// Both this parse and the matching write in WriteSpirometrySettings use the current
			// culture, not the invariant one. A fractional factor therefore reads back unchanged
			// only when it is saved and loaded under cultures with the same decimal separator; the
			// default 35 has no separator.
			settings.SpirometrySettings.MvvFactor = double.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "MvvFactor", "35"));
			settings.SpirometrySettings.QualityCheckSlowStartEnabled = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "QualityCheckSlowStartEnabled", "true"));
			settings.SpirometrySettings.QualityCheckAbruptEndEnabled = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "QualityCheckAbruptEndEnabled", "true"));
			settings.SpirometrySettings.QualityCheckPoorEffortEnabled = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "QualityCheckPoorEffortEnabled", "true"));
			settings.SpirometrySettings.QualityCheckLowVolumeEnabled = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "QualityCheckLowVolumeEnabled", "true"));
			settings.SpirometrySettings.QualityCheckPossibleCoughEnabled = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "QualityCheckPossibleCoughEnabled", "true"));
			settings.SpirometrySettings.QualityCheckHesitationEnabled = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "QualityCheckHesitationEnabled", "true"));
			settings.SpirometrySettings.QualityCheckIncompleteInspEnabled = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "QualityCheckIncompleteInspEnabled", "true"));
			// This check, the slow-filling check and the pack-years and green-border prompts take
			// culture-chosen defaults; the other quality checks default to enabled for every
			// culture.
			settings.SpirometrySettings.QualityCheckLowFinalInspEnabled = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "QualityCheckLowFinalInspEnabled", defaultSlowFinalInsp.ToString()));
			settings.SpirometrySettings.QualityCheckSlowFillingEnabled = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "QualityCheckSlowFillingEnabled", defaultFillingFlow.ToString()));
			settings.SpirometrySettings.AllowSettingsWarning = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "AllowSettingsWarning", "true"));
			settings.SpirometrySettings.ShowPackYearsPrompt = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "ShowPackYearsPrompt", packYearsDefault.ToString()));
			settings.SpirometrySettings.ShowSixSecondGreenBorder = bool.Parse(settingsFile
				.ReadSetting("Settings/Spirometry", "ShowSixSecondGreenBorder", defaultShowGreenBorder.ToString()));
		}

		/// <summary>
		/// Chooses date and flow-unit fallbacks from UiCulture in the same way
		/// ReadSpirometrySettings does, then parses each display key by enum name with a
		/// case-sensitive Enum.Parse.
		/// </summary>
		private static void ReadDisplaySettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
            DateDisplayFormat defaultDateFormat = DateDisplayFormat.Universal;
            DateDisplaySeparator defaultDateSeparator = DateDisplaySeparator.Slash;
            FlowUnit defaultSpirometryFlowUnits = FlowUnit.Lpm;
            // Only en changes the flow unit, to Lps, and the separator, to Dash. fr, fr-MC, nl and
            // pl all end with American dates, a slash separator and Lpm, while any unmatched
            // culture keeps Universal dates.
            if (settings.GeneralSettings.UiCulture == "en")
            {
                defaultDateFormat = DateDisplayFormat.American;
                defaultDateSeparator = DateDisplaySeparator.Dash;
                defaultSpirometryFlowUnits = FlowUnit.Lps;
            }
            else if (settings.GeneralSettings.UiCulture == "fr" ||
                     settings.GeneralSettings.UiCulture == "fr-MC" ||
                     settings.GeneralSettings.UiCulture == "nl")
            {
                defaultDateFormat = DateDisplayFormat.American;
                defaultDateSeparator = DateDisplaySeparator.Slash;
            }
            else if (settings.GeneralSettings.UiCulture == "pl")
            {
                defaultDateFormat = DateDisplayFormat.American;
                defaultDateSeparator = DateDisplaySeparator.Slash;
            }

			settings.DisplaySettings.DateFormat = (DateDisplayFormat)Enum.Parse(typeof(DateDisplayFormat), settingsFile.ReadSetting("Settings/Display", "DateFormat", defaultDateFormat.ToString()));
            settings.DisplaySettings.DateSeparator = (DateDisplaySeparator)Enum.Parse(typeof(DateDisplaySeparator), settingsFile.ReadSetting("Settings/Display", "DateSeparator", defaultDateSeparator.ToString()));
            // Height and weight units have no culture rule and fall back to whatever the new
            // settings object already holds.
            settings.DisplaySettings.HeightUnits = (HeightUnit)Enum.Parse(typeof(HeightUnit), settingsFile.ReadSetting("Settings/Display", "HeightUnits", settings.DisplaySettings.HeightUnits.ToString()));
            settings.DisplaySettings.WeightUnits = (WeightUnit)Enum.Parse(typeof(WeightUnit), settingsFile.ReadSetting("Settings/Display", "WeightUnits", settings.DisplaySettings.WeightUnits.ToString()));
            settings.DisplaySettings.FlowUnits = (FlowUnit)Enum.Parse(typeof(FlowUnit), settingsFile.ReadSetting("Settings/Display", "FlowUnits", defaultSpirometryFlowUnits.ToString()));
		}


		/// <summary>
		/// Reads the UI culture before anything else because the later readers depend on it.
		/// UiCulture has no XML key: it comes only from the registry, and WriteGeneralSettings
		/// never stores it.
		/// </summary>
		private static void ReadGeneralSettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
            // Any exception from the registry lookup is swallowed, and a null or empty result
            // leaves UiCulture at its constructor value, so loading continues without a registry
            // entry.
            try
            {
                // Use the registry to determine the UI culture, if the value is set
                string uiCultureRegistry = SpiroConnectSettings.ReadUiCultureFromRegistry();
                if (!String.IsNullOrEmpty(uiCultureRegistry))
                {
                    settings.GeneralSettings.UiCulture = uiCultureRegistry;
                }
            }
            catch (Exception)
            {
            }

            settings.GeneralSettings.UseDeviceEmulator = settingsFile.ReadSetting("Settings/General", "UseDeviceEmulator", false);
            settings.GeneralSettings.UseSerialComms = settingsFile.ReadSetting("Settings/General", "UseSerialComms", false);
            settings.GeneralSettings.AllowGsDevice = settingsFile.ReadSetting("Settings/General", "AllowGsDevice", false);
            // The XML key LastDatabaseFilePath differs from the property name LastDatabasePath;
            // WriteGeneralSettings uses the same key, so the two must change together.
            settings.GeneralSettings.LastDatabasePath = settingsFile.ReadSetting("Settings/General", "LastDatabaseFilePath", String.Empty);
		}


		/// <summary>
		/// Writes the sections in the same order ParseXml reads them, then calls the base
		/// implementation last.
		/// </summary>
		protected override void ComposeXml(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
			settingsFile.WriteSetting("Settings", "SettingsVersion", 2d);
			WriteGeneralSettings(settingsFile, settings);
			WriteDisplaySettings(settingsFile, settings);
            WriteSpirometrySettings(settingsFile, settings);
			WriteParamSettings(settingsFile, settings);
			WriteSpiroPrintoutSettings(settingsFile, settings);
			WriteCaldemexSettings(settingsFile, settings);

            base.ComposeXml(settingsFile, settings);
		}

		/// <summary>
		/// Key names match ReadSpiroPrintSettings exactly, although the order differs. Values go
		/// through the typed string and bool WriteSetting overloads, mirroring the typed reads.
		/// </summary>
		private void WriteSpiroPrintoutSettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
			// Printout  Settings
			settingsFile.WriteSetting("Settings/Spirometry/Printout", "ReportTitle", settings.SpirometryPrintSettings.ReportTitle);
			settingsFile.WriteSetting("Settings/Spirometry/Printout", "ShowVariability", settings.SpirometryPrintSettings.ShowVariability);
			settingsFile.WriteSetting("Settings/Spirometry/Printout", "ShowInterpretation", settings.SpirometryPrintSettings.ShowInterpretation);
			settingsFile.WriteSetting("Settings/Spirometry/Printout", "ShowAcceptanceResult", settings.SpirometryPrintSettings.ShowAcceptanceResult);
			settingsFile.WriteSetting("Settings/Spirometry/Printout", "ShowTrend", settings.SpirometryPrintSettings.ShowTrend);
			settingsFile.WriteSetting("Settings/Spirometry/Printout", "ReportSignLine", settings.SpirometryPrintSettings.ReportSignLine);
		}

		/// <summary>
		/// Writes the four values read by ReadSpiroCaldemexSettings under the same section path and
		/// keys.
		/// </summary>
		private void WriteCaldemexSettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
			settingsFile.WriteSetting("Settings/Spirometry/Caldemex", "CaldeMexApiKeyId", settings.SpirometryCaldemexSettings.CaldeMexApiKeyId);
			settingsFile.WriteSetting("Settings/Spirometry/Caldemex", "CaldeMexApiKeySecret", settings.SpirometryCaldemexSettings.CaldeMexApiKeySecret);
			settingsFile.WriteSetting("Settings/Spirometry/Caldemex", "CaldeMexQcBaseAddress", settings.SpirometryCaldemexSettings.CaldeMexQcBaseAddress);
			settingsFile.WriteSetting("Settings/Spirometry/Caldemex", "CaldeMexPftBaseAddress", settings.SpirometryCaldemexSettings.CaldeMexPftBaseAddress);

		}

		/// <summary>
		/// Writes only the entries present in DisplayParameters. A parameter missing from the
		/// dictionary gets no key and so reads back as false on the next load. Each key is the enum
		/// member name, as ReadParamSettings expects.
		/// </summary>
		private static void WriteParamSettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
            foreach (KeyValuePair<SpirometryParameter, bool> displayParam in settings.SpirometrySettings.DisplayParameters)
            {
                settingsFile.WriteSetting("Settings/Spirometry/DisplayParameters", displayParam.Key.ToString(), displayParam.Value);
            }
		}

		/// <summary>
		/// Stores the same four keys ReadGeneralSettings reads; UiCulture is deliberately not among
		/// them.
		/// </summary>
		private static void WriteGeneralSettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
			settingsFile.WriteSetting("Settings/General", "UseDeviceEmulator", settings.GeneralSettings.UseDeviceEmulator);
			settingsFile.WriteSetting("Settings/General", "UseSerialComms", settings.GeneralSettings.UseSerialComms);
			settingsFile.WriteSetting("Settings/General", "AllowGsDevice", settings.GeneralSettings.AllowGsDevice);
			settingsFile.WriteSetting("Settings/General", "LastDatabaseFilePath", settings.GeneralSettings.LastDatabasePath);
		}

		/// <summary>
		/// Enums are stored by name via ToString, which is the form Enum.Parse in
		/// ReadDisplaySettings reads back. Once written, these values override the culture-based
		/// defaults on every later load.
		/// </summary>
		private static void WriteDisplaySettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
		{
            settingsFile.WriteSetting("Settings/Display", "DateFormat", settings.DisplaySettings.DateFormat.ToString());
            settingsFile.WriteSetting("Settings/Display", "DateSeparator", settings.DisplaySettings.DateSeparator.ToString());
            settingsFile.WriteSetting("Settings/Display", "HeightUnits", settings.DisplaySettings.HeightUnits.ToString());
            settingsFile.WriteSetting("Settings/Display", "WeightUnits", settings.DisplaySettings.WeightUnits.ToString());
            settingsFile.WriteSetting("Settings/Display", "FlowUnits", settings.DisplaySettings.FlowUnits.ToString());
		}

        /// <summary>
        /// Every key here pairs with a read in ReadSpirometrySettings. Several XML key names differ
        /// from their property names, such as InterpretationScheme, TrendStageDisplayOption,
        /// IncentiveAnimationOption and AlwaysDisplayFEVx, so renaming only one side would make the
        /// next load fall back to the default.
        /// </summary>
        private static void WriteSpirometrySettings(XmlFileSettings settingsFile, SpiroConnectSettings settings)
        {
            settingsFile.WriteSetting("Settings/Spirometry", "NormalValueSet", settings.SpirometrySettings.NormalValueSet.ToString());
			settingsFile.WriteSetting("Settings/Spirometry", "AcceptanceCriteria", settings.SpirometrySettings.AcceptanceCriteria.ToString());
			// The custom criteria use the parameterless ToString, which for unsigned integers
			// yields plain digits that the matching ushort and uint parses read back.
			settingsFile.WriteSetting("Settings/Spirometry/CustomAcceptanceCriteria", "NumberOfTests", settings.SpirometrySettings.CustomAcceptanceCriteriaSettings.NumberOfTests.ToString());
			settingsFile.WriteSetting("Settings/Spirometry/CustomAcceptanceCriteria", "Tolerance", settings.SpirometrySettings.CustomAcceptanceCriteriaSettings.Tolerance.ToString());
			settingsFile.WriteSetting("Settings/Spirometry/CustomAcceptanceCriteria", "TolerancePercentage", settings.SpirometrySettings.CustomAcceptanceCriteriaSettings.TolerancePercentage.ToString());
            settingsFile.WriteSetting("Settings/Spirometry", "NormalValueGraphDisplay", settings.SpirometrySettings.NormalValueGraphDisplay.ToString());
            settingsFile.WriteSetting("Settings/Spirometry", "ForcedBestCriteria", settings.SpirometrySettings.ForcedBestCriteria.ToString());
            settingsFile.WriteSetting("Settings/Spirometry", "InterpretationScheme", settings.SpirometrySettings.InterpretationSchemeType.ToString());
            settingsFile.WriteSetting("Settings/Spirometry", "IncentiveTargetFirstTest", settings.SpirometrySettings.IncentiveTargetFirstTest.ToString(CultureInfo.InvariantCulture));
            settingsFile.WriteSetting("Settings/Spirometry", "IncentiveTargetSubsequentTests", settings.SpirometrySettings.IncentiveTargetSubsequentTests.ToString(CultureInfo.InvariantCulture));
            // bool.ToString ignores the format provider and always writes True or False, which
            // bool.Parse accepts on the next load.
            settingsFile.WriteSetting("Settings/Spirometry", "AlwaysDisplayFEVx", settings.SpirometrySettings.AlwaysDisplayFevx.ToString(CultureInfo.InvariantCulture));
            settingsFile.WriteSetting("Settings/Spirometry", "ShowBdrColumn", settings.SpirometrySettings.ShowBdrColumn.ToString(CultureInfo.InvariantCulture));
            settingsFile.WriteSetting("Settings/Spirometry", "ShowPercentileColumn", settings.SpirometrySettings.ShowPercentileColumn.ToString(CultureInfo.InvariantCulture));
            settingsFile.WriteSetting("Settings/Spirometry", "ExpiratoryOnlyMode", settings.SpirometrySettings.ExpiratoryOnlyMode.ToString(CultureInfo.InvariantCulture));
            settingsFile.WriteSetting("Settings/Spirometry", "RecordUnitDetailsInExamNotes", settings.SpirometrySettings.RecordUnitDetailsInExamNotes.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "PromptBronchoPatient", settings.SpirometrySettings.PromptBronchoPatient.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "TrendDisplayOption", settings.SpirometrySettings.TrendSettings
				.DisplayOption.ToString());
			settingsFile.WriteSetting("Settings/Spirometry", "TrendShowFEV1", settings.SpirometrySettings.TrendSettings.ShowFEV1.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "TrendShowFVC", settings.SpirometrySettings.TrendSettings.ShowFVC.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "TrendShowPEF", settings.SpirometrySettings.TrendSettings.ShowPEF.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "TrendShowRATIO", settings.SpirometrySettings.TrendSettings.ShowRATIO.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "TrendShowCriteriaMetOnly", settings.SpirometrySettings.TrendSettings.ShowCriteriaMetOnly.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "TrendStageDisplayOption", settings.SpirometrySettings.TrendSettings
				.StageOption.ToString());
			settingsFile.WriteSetting("Settings/Spirometry", "IncentiveAnimationOption", settings.SpirometrySettings.IncentiveSettings
				.DisplayOption.ToString());
			// Written with the current culture, matching the double.Parse in
			// ReadSpirometrySettings.
			settingsFile.WriteSetting("Settings/Spirometry", "MvvFactor", settings.SpirometrySettings.MvvFactor.ToString());
			settingsFile.WriteSetting("Settings/Spirometry", "QualityCheckSlowStartEnabled", settings.SpirometrySettings.QualityCheckSlowStartEnabled
				.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "QualityCheckAbruptEndEnabled", settings.SpirometrySettings.QualityCheckAbruptEndEnabled
				.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "QualityCheckPoorEffortEnabled", settings.SpirometrySettings.QualityCheckPoorEffortEnabled
				.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "QualityCheckLowVolumeEnabled", settings.SpirometrySettings.QualityCheckLowVolumeEnabled
				.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "QualityCheckPossibleCoughEnabled", settings.SpirometrySettings.QualityCheckPossibleCoughEnabled
				.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "QualityCheckHesitationEnabled", settings.SpirometrySettings.QualityCheckHesitationEnabled
				.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "QualityCheckIncompleteInspEnabled", settings.SpirometrySettings
				.QualityCheckIncompleteInspEnabled.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "QualityCheckLowFinalInspEnabled", settings.SpirometrySettings.QualityCheckLowFinalInspEnabled
				.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "QualityCheckSlowFillingEnabled", settings.SpirometrySettings.QualityCheckSlowFillingEnabled
				.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "AllowSettingsWarning", settings.SpirometrySettings.AllowSettingsWarning
				.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "ShowPackYearsPrompt", settings.SpirometrySettings.ShowPackYearsPrompt
				.ToString(CultureInfo.InvariantCulture));
			settingsFile.WriteSetting("Settings/Spirometry", "ShowSixSecondGreenBorder", settings
				.SpirometrySettings.ShowSixSecondGreenBorder
				.ToString(CultureInfo.InvariantCulture));
        }

		#endregion

		#endregion
	}
}
