/*
 * Builds variability summary text for one test from its compiled display measurements. Generate
 * writes labelled entries using each measurement's variability percent and volume.
 * GenerateForPrint writes unlabelled entries from the change relative to the stage's best. Forced
 * tests use FEV1 and FVC, and the ARTP acceptance criteria add PEF, plus FEF75 in Generate.
 * Relaxed tests use VC, falling back to EVC. A null measurement list, or one without the needed
 * parameters, yields an empty string.
 */
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    /// <summary>
    /// Generate test variation summary strings
    /// </summary>
    public class VariabilitySummaryGenerator
    {
        /// <summary>
        /// Resource provider for localisaiton
        /// </summary>
        private readonly IResourceProvider resourceProvider;

        /// <summary>
        /// SpiroConnect settings
        /// </summary>
        private readonly SpiroConnectSettings setting;

        /// <summary>
        ///  Create class
        /// </summary>
        /// <param name="resourceProvider"></param>
        /// <param name="settings"></param>
        public VariabilitySummaryGenerator(IResourceProvider resourceProvider, SpiroConnectSettings settings)
        {
            this.resourceProvider = resourceProvider;
            setting = settings;
        }

        /// <summary>
        /// Generate human-readable string summary of variation from best for the given test
        /// </summary>
        /// <param name="test"></param>
        /// <param name="displayMeasurements">list of display measurements</param>
        /// <returns></returns>
        public String Generate(ITest test, IList<DisplayMeasurement> displayMeasurements)
        {
            // Stays empty unless a matching measurement is found below.
            var ret = "";

            // Any test type other than forced spirometry takes the relaxed VC/EVC branch.
            if (test.Type == TestType.ForcedSpirometry)
            {   
                if (displayMeasurements != null)
                {
                    var display = displayMeasurements
                        .FirstOrDefault(o => o.Parameter == SpirometryParameter.Fev1);
                    // For example, Name "FEV1", VariabilityPercent "3" and VariabilityVolume "120"
                    // give "FEV1: 3(percent unit) (120(mL unit))", with both unit strings read
                    // from resources.
                    if (display != null)
                        ret += $"{display.Name}: {display.VariabilityPercent}{this.resourceProvider.GetString("UnitsShortFormPercent")} ({display.VariabilityVolume}{this.resourceProvider.GetString("UnitsShortFormMilliLitres")})";
                    var dispFVC = displayMeasurements
                        .FirstOrDefault(o => o.Parameter == SpirometryParameter.Fvc);
                    if (dispFVC != null)
                    {
                        // The space is added only when an FEV1 entry already precedes FVC.
                        if (display != null)
                        {
                            ret += " ";
                        }
                        ret += $"{dispFVC.Name}: {dispFVC.VariabilityPercent}{this.resourceProvider.GetString("UnitsShortFormPercent")} ({dispFVC.VariabilityVolume}{this.resourceProvider.GetString("UnitsShortFormMilliLitres")})";
                    }
                    
                    // Only the ARTP acceptance criteria add flow entries to the summary.
                    if (setting.SpirometrySettings.AcceptanceCriteria == AcceptanceCriteriaTypes.ARTP)
                    {
                        var dispPEF = displayMeasurements.FirstOrDefault(o => o.Parameter == SpirometryParameter.Pef);
                        if (dispPEF != null)
                        {
                            if (dispFVC != null)
                            {
                                ret += " ";
                            }
                            string PEFFlow_Units;
                            // PEF variability is a flow, so its unit follows the flow display
                            // setting: Lpm gives the per-minute unit string, any other setting the
                            // per-second one.
                            if (this.setting.DisplaySettings.FlowUnits == LorveTor.Business.Spirometry.Settings.FlowUnit.Lpm)
                            {
                                PEFFlow_Units = this.resourceProvider.GetString("UnitsShortFormLpm");
                            }
                            else
                            {
                                PEFFlow_Units = this.resourceProvider.GetString("UnitsShortFormLps");
                            }
                            ret += $"{dispPEF.Name}: {dispPEF.VariabilityPercent}{this.resourceProvider.GetString("UnitsShortFormPercent")} ({dispPEF.VariabilityVolume}{PEFFlow_Units})";
                        }
                        var dispFEF75 = displayMeasurements.FirstOrDefault(o => o.Parameter == SpirometryParameter.Fef75);
                        if (dispFEF75 != null)
                        {
                            // FEF75 shows only its variability volume, in millilitres, with no
                            // percentage.
                            ret += " " + $"{dispFEF75.Name}: {dispFEF75.VariabilityVolume}{this.resourceProvider.GetString("UnitsShortFormMilliLitres")}";
                        }
                    }
                }
            }
            else
            {
                if (displayMeasurements != null)
                {
                    var display = displayMeasurements
                        .FirstOrDefault(o => o.Parameter == SpirometryParameter.Vc);
                    // A missing VC, or one whose value shows "-", falls back to EVC.
                    if (display == null||display.Value=="-")
                    {
                        display = displayMeasurements
                            .FirstOrDefault(o => o.Parameter == SpirometryParameter.Evc);
                    }

                    // Labelled with the "ParamVc" resource whichever of VC or EVC was used.
                    if (display != null)
                        ret += $"{this.resourceProvider.GetString("ParamVc")}: {display.VariabilityPercent}{this.resourceProvider.GetString("UnitsShortFormPercent")} ({display.VariabilityVolume}{this.resourceProvider.GetString("UnitsShortFormMilliLitres")})";
                }
            }

            return ret;
        }
        /// <summary>
        /// Under ARTP every space is removed, for example "95 %" becomes "95%"; other criteria
        /// return the text unchanged.
        /// </summary>
        private string RemoveSpaceIfARTP(string instr)
        {
            if (setting.SpirometrySettings.AcceptanceCriteria == AcceptanceCriteriaTypes.ARTP)
            {
                return instr.Replace(" ", "");
            }
            return instr;
        }
        /// <summary>
        /// Generate human-readable string summary of variation from best for the given test
        /// </summary>
        /// <param name="test"></param>
        /// <param name="displayMeasurements">list of display measurements</param>
        /// <returns></returns>
        public String GenerateForPrint(ITest test, IList<DisplayMeasurement> displayMeasurements)
        {
            var ret = "";
            string Flow_Units;
            // Chosen before the type check because the fixed ARTP result for best tests also needs
            // the flow unit.
            if (this.setting.DisplaySettings.FlowUnits == LorveTor.Business.Spirometry.Settings.FlowUnit.Lpm)
            {
                Flow_Units = this.resourceProvider.GetString("UnitsShortFormLpm");
            }
            else
            {
                Flow_Units = this.resourceProvider.GetString("UnitsShortFormLps");
            }
            if (test.Type == TestType.ForcedSpirometry)
            {   
                // Any non-zero best criterion, or a user best, is its own reference, so fixed zero
                // changes are returned without reading the measurements.
                if ((test.IsBest != 0) || (test.IsUserBest))
                {
                    if (setting.SpirometrySettings.AcceptanceCriteria == AcceptanceCriteriaTypes.ARTP)
                    {
                        // The interpolated holes hold fixed text, so the result is "0% (0mL), 0%
                        // (0mL), 0% (0" followed by the flow unit and ")": FEV1, FVC, then PEF.
                        return $"0% {"(0mL)"}, 0% {"(0mL)"}, 0% {"(0" + Flow_Units + ")"}";
                    }
                    return $"0% {"(0mL)"}, 0% {"(0mL)"}";
                   }
                    if (displayMeasurements != null)
                    {
                        var display = displayMeasurements
                            .FirstOrDefault(o => o.Parameter == SpirometryParameter.Fev1);
                        // Uses the change from this stage's best, not the variability fields used
                        // by Generate, and strips spaces under ARTP.
                        if (display != null)
                            ret += $"{RemoveSpaceIfARTP(display.PercentOfThisStageBest)} ({RemoveSpaceIfARTP(display.MlChangeFromThisStageBest)})";
                        var dispFVC = displayMeasurements
                                        .FirstOrDefault(o => o.Parameter == SpirometryParameter.Fvc);
                        if (dispFVC != null)
                        {
                            if (display != null)
                            {
                                // Printed entries are joined with a comma and a space, with no
                                // parameter names.
                                ret += $", ";
                            }
                            ret += $"{RemoveSpaceIfARTP(dispFVC.PercentOfThisStageBest)} ({RemoveSpaceIfARTP(dispFVC.MlChangeFromThisStageBest)})";
                        }

                        // Adds PEF under ARTP; its change value comes from
                        // MlChangeFromThisStageBest like the volume entries.
                        if (setting.SpirometrySettings.AcceptanceCriteria == AcceptanceCriteriaTypes.ARTP)
                        {
                            var dispPEF = displayMeasurements.FirstOrDefault(o => o.Parameter == SpirometryParameter.Pef);
                            if (dispPEF != null)
                            {
                                if (dispFVC != null)
                                {
                                    ret += $", ";
                                }
                                ret += $"{RemoveSpaceIfARTP(dispPEF.PercentOfThisStageBest)} ({RemoveSpaceIfARTP(dispPEF.MlChangeFromThisStageBest)})";
                            }
                        }
                    }
            }
            else
            {
                // Best relaxed tests get the fixed text "0 % (0 mL)", which keeps its spaces.
                if ((test.IsBest != 0) || (test.IsUserBest))
                {
                    return $"0 % (0 mL)";
                }
                else if (displayMeasurements != null)
                    {
                        var display = displayMeasurements
                            .FirstOrDefault(o => o.Parameter == SpirometryParameter.Vc);
                    // Falls back to EVC when VC is missing, shows "-", or shows exactly "0.00 L".
                    if (display == null || display.Value == "-" || display.Value == "0.00 L")
                    {
                        display = displayMeasurements
                            .FirstOrDefault(o => o.Parameter == SpirometryParameter.Evc);
                    }
                    // Relaxed entries are not passed through RemoveSpaceIfARTP.
                    if (display != null)
                            ret += $"{display.PercentOfThisStageBest} ({display.MlChangeFromThisStageBest})";
                    }
            }

            // Empty when the measurement list is null or holds none of the parameters looked up.
            return ret;
        }
    }
}
