/*
 * Holds the spirometry display, normal-value, incentive and quality-check options, with defaults
 * set by the constructor and then overridden by region code. The constructor first sets general
 * defaults. It then fills DisplayParameters with a false entry for every SpirometryParameter value
 * and turns on a common set. Last, a switch on the ui string applies one of four override groups.
 * GetQualityBitfield packs the quality-check switches into a uint, one bit per check, and masks
 * the inspiratory checks when ExpiratoryOnlyMode is on, so a value set by a region branch or later
 * by a caller changes the resulting bitfield.
 */
using System;
using System.Collections.Generic;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Incentive;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Business.Spirometry.Quality;
using LorveTor.Business.Spirometry.Reproducibility.Custom;
using LorveTor.Business.Spirometry.Trend;

#pragma warning disable 1591

namespace SpiroConnect.Common.Settings
{
    public class SpirometrySettings
    {
        #region Static variables

        /// <summary>
        /// Compile-time constants that the constructor copies into IncentiveTargetFirstTest and
        /// IncentiveTargetSubsequentTests; code that references the const directly gets the value
        /// fixed at its own compile time.
        /// </summary>
        public const ushort DefaultIncentiveTargetFirstTest = 95;
        public const ushort DefaultIncentiveTargetSubsequentTests = 103;

        #endregion

        public ForcedBestCriteria ForcedBestCriteria { get; set; }
        public NormalValueSetType NormalValueSet { get; set; }
        public AcceptanceCriteriaTypes AcceptanceCriteria { get; set; }
        public CustomCriteriaSettings CustomAcceptanceCriteriaSettings { get; set; }
        public NormalValueGraphDisplayType NormalValueGraphDisplay { get; set; }
        public InterpretationSchemeType InterpretationSchemeType { get; set; }
        /// <summary>
        /// Maps each parameter to a show or hide flag; after construction it has an entry for every
        /// SpirometryParameter value, until a caller replaces the dictionary through the public
        /// setter.
        /// </summary>
        public IDictionary<SpirometryParameter, bool> DisplayParameters { get; set; }

        /// <summary>
        /// Both start at the Default constants, and no branch of the constructor's switch changes
        /// them.
        /// </summary>
        public ushort IncentiveTargetFirstTest { get; set; }
        public ushort IncentiveTargetSubsequentTests { get; set; }

        public bool AlwaysDisplayFevx { get; set; }
        public bool ShowBdrColumn { get; set; }
        public bool ShowPercentileColumn { get; set; }
        /// <summary>
        /// When true, GetQualityBitfield leaves the hesitation, incomplete-inspiration,
        /// low-final-inspiration and slow-filling bits clear whatever their own switches say; of
        /// the region branches, only en sets it.
        /// </summary>
        public bool ExpiratoryOnlyMode { get; set; }
        public bool RecordUnitDetailsInExamNotes { get; set; }

        public bool PromptBronchoPatient { get; set; }

        /// <summary>
        /// Trend Settings
        /// </summary>
        public TrendSettings TrendSettings { get; set; }

        /// <summary>
        /// Incentive Settings
        /// </summary>
        public IncentiveSettings IncentiveSettings { get; set; }

        /// <summary>
        /// Used for calculating MVV
        /// </summary>
        public double MvvFactor { get; set; }

        /// <summary>
        /// Each switch here maps to one bit in GetQualityBitfield, in declaration order, except
        /// QualityCheckLowVolumeEnabled, which that method does not read.
        /// </summary>
        public bool QualityCheckSlowStartEnabled { get; set; }
        public bool QualityCheckAbruptEndEnabled { get; set; }
        public bool QualityCheckPoorEffortEnabled { get; set; }
        public bool QualityCheckLowVolumeEnabled { get; set; }
        public bool QualityCheckPossibleCoughEnabled { get; set; }
        public bool QualityCheckHesitationEnabled { get; set; }
        public bool QualityCheckIncompleteInspEnabled { get; set; }
        public bool QualityCheckLowFinalInspEnabled { get; set; }
        public bool QualityCheckSlowFillingEnabled { get; set; }

        /// <summary>
        /// Show pop-up message when app starts or if the template has been changed
        /// </summary>
        public bool AllowSettingsWarning { get; set; }

        public bool ShowPackYearsPrompt { get; set; }

        public bool ShowSixSecondGreenBorder { get; set; }

        /// <summary>
        /// ui is read only by the switch at the end, after every default is set, so a branch's
        /// assignment always wins over the default for the same field.
        /// </summary>
        public SpirometrySettings(string ui)
        {
            // General defaults, kept for every field that the matching switch branch does not
            // reassign.
            ForcedBestCriteria = ForcedBestCriteria.Fev1AndFvc;
            NormalValueSet = NormalValueSetType.Eccs;
            NormalValueGraphDisplay = NormalValueGraphDisplayType.Area;
            InterpretationSchemeType = InterpretationSchemeType.Ats2021;
            CustomAcceptanceCriteriaSettings = new CustomCriteriaSettings();
            AcceptanceCriteria = AcceptanceCriteriaTypes.ATSERS2019;
            DisplayParameters = new Dictionary<SpirometryParameter, bool>();
            // Every enum value first gets a false entry. Ev, Te, Mvv, Fef50, Fev3, Fev6 and Fev075
            // are not named in the common set below, so each region branch alone decides whether
            // they are shown.
            foreach (var o in Enum.GetValues(typeof(SpirometryParameter)))
            {
                DisplayParameters.Add((SpirometryParameter)o, false);
            }
            // The common visible set; the explicit false assignments further down restate the
            // loop's value for the inspiratory parameters.
            DisplayParameters[SpirometryParameter.Fev1] = true;
            DisplayParameters[SpirometryParameter.Fev1Fvc] = true;
            DisplayParameters[SpirometryParameter.Fev075Fvc] = true;
            DisplayParameters[SpirometryParameter.Fev1Fev6] = true;
            DisplayParameters[SpirometryParameter.Fev075Fev6] = true;
            DisplayParameters[SpirometryParameter.Fev1Vc] = true;

            DisplayParameters[SpirometryParameter.Fvc] = true;
            DisplayParameters[SpirometryParameter.Vc] = true;
            DisplayParameters[SpirometryParameter.Evc] = true;
            DisplayParameters[SpirometryParameter.FvcMinusVc] = true;
            DisplayParameters[SpirometryParameter.Fef2575Fvc] = true;
            DisplayParameters[SpirometryParameter.Fef50Fvc] = true;

            DisplayParameters[SpirometryParameter.Pef] = true;
            DisplayParameters[SpirometryParameter.Met2575] = true;
            DisplayParameters[SpirometryParameter.Fef25] = true;
            DisplayParameters[SpirometryParameter.Fef2575] = true;
            DisplayParameters[SpirometryParameter.Fef75] = true;
            DisplayParameters[SpirometryParameter.Fet] = true;

            DisplayParameters[SpirometryParameter.Ic] = false;
            DisplayParameters[SpirometryParameter.Fivc] = false;
            DisplayParameters[SpirometryParameter.Ivc] = false;
            DisplayParameters[SpirometryParameter.Irv] = false;
            DisplayParameters[SpirometryParameter.Fif50] = false;
            DisplayParameters[SpirometryParameter.Fiv1] = false;
            DisplayParameters[SpirometryParameter.R50] = false;
            DisplayParameters[SpirometryParameter.Pif] = false;
            DisplayParameters[SpirometryParameter.Fif25] = false;
            DisplayParameters[SpirometryParameter.Fir] = false;
            DisplayParameters[SpirometryParameter.Fif75] = false;

            // These defaults apply to every region, and the switch then overrides only the fields
            // each branch names.
            IncentiveTargetFirstTest = DefaultIncentiveTargetFirstTest;
            IncentiveTargetSubsequentTests = DefaultIncentiveTargetSubsequentTests;
            AlwaysDisplayFevx = true;
            ShowBdrColumn = false;
            ShowPercentileColumn = false;
            ExpiratoryOnlyMode = false;
            RecordUnitDetailsInExamNotes = true;
            PromptBronchoPatient = false;
            TrendSettings = new TrendSettings();
            IncentiveSettings = new IncentiveSettings();
            // Default factor of 35; no region branch changes it.
            MvvFactor = 35;
            QualityCheckSlowStartEnabled = true;
            QualityCheckAbruptEndEnabled = true;
            QualityCheckPoorEffortEnabled = true;
            // Low volume starts off and no branch turns it on, and GetQualityBitfield ignores it
            // either way.
            QualityCheckLowVolumeEnabled = false;
            QualityCheckPossibleCoughEnabled = true;
            QualityCheckHesitationEnabled = true;
            QualityCheckIncompleteInspEnabled = true;
            QualityCheckLowFinalInspEnabled = true;
            QualityCheckSlowFillingEnabled = true;
            AllowSettingsWarning = true;
            ShowPackYearsPrompt = true;
            ShowSixSecondGreenBorder = true;

            // Matching is exact and case-sensitive, so a code such as en-GB or EN, or a null ui,
            // falls to the default branch together with ru.
            switch (ui)
            {
                // en turns on expiratory-only mode, which drops four quality bits from
                // GetQualityBitfield. It also hides most flow and volume parameters, shows Fev6
                // and Ivc, and turns the bronchodilator response column on.
                case "en":
                    NormalValueSet = NormalValueSetType.Eccs;
                    ShowBdrColumn = true;
                    ExpiratoryOnlyMode = true;
                    RecordUnitDetailsInExamNotes = true;
                    QualityCheckLowFinalInspEnabled = true;
                    // Every branch keeps the low-final-inspiration and slow-filling checks
                    // enabled, as the defaults do; in en they still drop out of the bitfield
                    // because ExpiratoryOnlyMode is true.
                    QualityCheckSlowFillingEnabled = true;
                    ShowPackYearsPrompt = true;
                    ShowSixSecondGreenBorder = true;

                    DisplayParameters[SpirometryParameter.Ev] = false;
                    DisplayParameters[SpirometryParameter.Te] = false;
                    DisplayParameters[SpirometryParameter.Mvv] = false;
                    DisplayParameters[SpirometryParameter.Fef50] = false;
                    DisplayParameters[SpirometryParameter.Fev6] = true;

                    DisplayParameters[SpirometryParameter.Fef2575Fvc] = false;
                    DisplayParameters[SpirometryParameter.Evc] = false;
                    DisplayParameters[SpirometryParameter.FvcMinusVc] = false;
                    DisplayParameters[SpirometryParameter.Fev3] = false;
                    DisplayParameters[SpirometryParameter.Vc] = false;
                    DisplayParameters[SpirometryParameter.Fef75] = false;

                    DisplayParameters[SpirometryParameter.Pef] = false;
                    DisplayParameters[SpirometryParameter.Met2575] = false;
                    DisplayParameters[SpirometryParameter.Fef25] = false;
                    DisplayParameters[SpirometryParameter.Fev075] = false;
                    DisplayParameters[SpirometryParameter.Fef50Fvc] = false;

                    DisplayParameters[SpirometryParameter.Ivc] = true;
                    DisplayParameters[SpirometryParameter.Fet] = false;

                    // Only en switches the incentive display off; the other three branches set
                    // BlowDandelion.
                    IncentiveSettings.DisplayOption = IncentiveOptionEnum.None;

                    break;
                // fr, fr-MC and nl share one branch with GLI normal values. It is the only branch
                // that shows Mvv, Fev3 and Fev075, and it turns off the pack-years prompt, the
                // six-second border and unit details in exam notes.
                case "fr":
                case "fr-MC":
                case "nl":
                    NormalValueSet = NormalValueSetType.Gli;
                    ShowBdrColumn = false;
                    ExpiratoryOnlyMode = false;
                    RecordUnitDetailsInExamNotes = false;
                    QualityCheckLowFinalInspEnabled = true;
                    QualityCheckSlowFillingEnabled = true;
                    ShowPackYearsPrompt = false;
                    ShowSixSecondGreenBorder = false;

                    DisplayParameters[SpirometryParameter.Ev] = true;
                    DisplayParameters[SpirometryParameter.Te] = true;
                    DisplayParameters[SpirometryParameter.Mvv] = true;
                    DisplayParameters[SpirometryParameter.Fef50] = true;
                    DisplayParameters[SpirometryParameter.Fev6] = true;

                    DisplayParameters[SpirometryParameter.Fef2575Fvc] = true;
                    DisplayParameters[SpirometryParameter.Evc] = true;
                    DisplayParameters[SpirometryParameter.FvcMinusVc] = true;
                    DisplayParameters[SpirometryParameter.Fev3] = true;
                    DisplayParameters[SpirometryParameter.Vc] = true;
                    DisplayParameters[SpirometryParameter.Fef75] = true;

                    DisplayParameters[SpirometryParameter.Pef] = true;
                    DisplayParameters[SpirometryParameter.Met2575] = true;
                    DisplayParameters[SpirometryParameter.Fef25] = true;
                    DisplayParameters[SpirometryParameter.Fev075] = true;
                    DisplayParameters[SpirometryParameter.Fef50Fvc] = true;

                    DisplayParameters[SpirometryParameter.Ivc] = false;
                    DisplayParameters[SpirometryParameter.Fet] = false;

                    IncentiveSettings.DisplayOption = IncentiveOptionEnum.BlowDandelion;
                    break;
                // pl uses GLI values and is the only branch that turns on ShowPercentileColumn and
                // TrendSettings.ShowCriteriaMetOnly and shows Ic. It also hides Fev075Fev6, which
                // every other branch leaves at its common true.
                case "pl":
                    NormalValueSet = NormalValueSetType.Gli;
                    ShowBdrColumn = true;
                    ShowPercentileColumn = true;
                    ExpiratoryOnlyMode = false;
                    RecordUnitDetailsInExamNotes = true;
                    QualityCheckLowFinalInspEnabled = true;
                    QualityCheckSlowFillingEnabled = true;
                    ShowPackYearsPrompt = false;
                    ShowSixSecondGreenBorder = true;

                    DisplayParameters[SpirometryParameter.Ev] = true;
                    DisplayParameters[SpirometryParameter.Te] = true;
                    DisplayParameters[SpirometryParameter.Mvv] = false;
                    DisplayParameters[SpirometryParameter.Fef50] = true;
                    DisplayParameters[SpirometryParameter.Fev6] = true;

                    DisplayParameters[SpirometryParameter.Fef2575Fvc] = true;
                    DisplayParameters[SpirometryParameter.Evc] = true;
                    DisplayParameters[SpirometryParameter.FvcMinusVc] = true;
                    DisplayParameters[SpirometryParameter.Fev3] = false;
                    DisplayParameters[SpirometryParameter.Vc] = true;
                    DisplayParameters[SpirometryParameter.Fef75] = true;

                    DisplayParameters[SpirometryParameter.Pef] = true;
                    DisplayParameters[SpirometryParameter.Met2575] = true;
                    DisplayParameters[SpirometryParameter.Fef25] = true;
                    DisplayParameters[SpirometryParameter.Fev075] = false;
                    DisplayParameters[SpirometryParameter.Fef50Fvc] = false;

                    DisplayParameters[SpirometryParameter.Fev075Fev6] = false;
                    DisplayParameters[SpirometryParameter.Ic] = true;
                    DisplayParameters[SpirometryParameter.Ivc] = false;
                    DisplayParameters[SpirometryParameter.Fet] = true;
                    
                    TrendSettings.ShowCriteriaMetOnly = true;
                    IncentiveSettings.DisplayOption = IncentiveOptionEnum.BlowDandelion;
                    break;
                // ru and every unmatched code get ECCS normal values. This branch keeps the common
                // parameter set as it stands and hides Ev, Te, Mvv, Fef50, Fev3, Fev6 and Fev075.
                case "ru":
                default:
                    NormalValueSet = NormalValueSetType.Eccs;
                    ShowBdrColumn = false;
                    ExpiratoryOnlyMode = false;
                    RecordUnitDetailsInExamNotes = true;
                    QualityCheckLowFinalInspEnabled = true;
                    QualityCheckSlowFillingEnabled = true;
                    ShowPackYearsPrompt = true;
                    ShowSixSecondGreenBorder = true;

                    DisplayParameters[SpirometryParameter.Ev] = false;
                    DisplayParameters[SpirometryParameter.Te] = false;
                    DisplayParameters[SpirometryParameter.Mvv] = false;
                    DisplayParameters[SpirometryParameter.Fef50] = false;
                    DisplayParameters[SpirometryParameter.Fev6] = false;

                    DisplayParameters[SpirometryParameter.Fef2575Fvc] = true;
                    DisplayParameters[SpirometryParameter.Evc] = true;
                    DisplayParameters[SpirometryParameter.FvcMinusVc] = true;
                    DisplayParameters[SpirometryParameter.Fev3] = false;
                    DisplayParameters[SpirometryParameter.Vc] = true;
                    DisplayParameters[SpirometryParameter.Fef75] = true;

                    DisplayParameters[SpirometryParameter.Pef] = true;
                    DisplayParameters[SpirometryParameter.Met2575] = true;
                    DisplayParameters[SpirometryParameter.Fef25] = true;
                    DisplayParameters[SpirometryParameter.Fev075] = false;
                    DisplayParameters[SpirometryParameter.Fef50Fvc] = true;

                    DisplayParameters[SpirometryParameter.Ivc] = false;
                    DisplayParameters[SpirometryParameter.Fet] = true;
                    
                    IncentiveSettings.DisplayOption = IncentiveOptionEnum.BlowDandelion;
                    break;
            }
        }

        /// <summary>
        /// Gets the quality flags bitfield.
        /// </summary>
        /// <returns>The quality flags bitfield.</returns>
        /// <remarks>
        /// Usually caller would need to reverse the order of the bits to get the correct bitfield:
        /// uint bitsSwapped = quailityFlags.Reverse();
        /// </remarks>
        public uint GetQualityBitfield()
        {
            // Bits are assigned from the lowest upward in a fixed order: 1 slow start, 2 abrupt
            // end, 4 poor effort, 8 low volume (never set), 16 possible cough, 32 hesitation, 64
            // incomplete inspiration, 128 low final inspiration, 256 slow filling. Bits above 256
            // are always zero.
            uint bitfield = 0;
            uint mask = 1;

            if (QualityCheckSlowStartEnabled)
                bitfield |= mask;

            mask <<= 1;
            if (QualityCheckAbruptEndEnabled)
                bitfield |= mask;

            mask <<= 1;
            if (QualityCheckPoorEffortEnabled)
                bitfield |= mask;

            // The mask steps past the low-volume position without testing
            // QualityCheckLowVolumeEnabled, so bit 8 stays clear and the later checks keep their
            // positions.
            mask <<= 1; // Low Volume
            mask <<= 1;
            if (QualityCheckPossibleCoughEnabled)
                bitfield |= mask;

            mask <<= 1;
            // The four inspiratory checks from here on are also gated by ExpiratoryOnlyMode; each
            // shift still happens, so their bit positions never move.
            if (QualityCheckHesitationEnabled && !ExpiratoryOnlyMode)
                bitfield |= mask;

            mask <<= 1;
            if (QualityCheckIncompleteInspEnabled && !ExpiratoryOnlyMode)
                bitfield |= mask;

            mask <<= 1;
            if (QualityCheckLowFinalInspEnabled && !ExpiratoryOnlyMode)
                bitfield |= mask;

            mask <<= 1;
            if (QualityCheckSlowFillingEnabled && !ExpiratoryOnlyMode)
                bitfield |= mask;

            // With the constructor's defaults and ExpiratoryOnlyMode false, 1+2+4+16+32+64+128+256
            // gives 503; the en branch's expiratory-only mode leaves 1+2+4+16 = 23.
            return bitfield;
        }
    }
}
