/*
 * Checks whether repeated spirometry efforts in one examination stage agree closely enough, and
 * returns a ReproducibilityResult holding a pass or fail type, untranslated message keys and a
 * translated variability summary. GetForcedReproCriteria and GetRelaxedReproCriteria first call
 * the protected scanners GetExamStageForcedValues and GetExamStageRelaxedValues. These reset and
 * refill shared instance fields: the highest and next-highest FVC, FEV1 and VC, the top three PEF
 * values, and counts of good efforts and short blows. The checks then compare best-minus-next
 * differences with tolerances that a derived class supplies. Because the fields are shared, each
 * scan overwrites what an earlier one left in MaxFvc and the other public properties.
 */
using System;
using System.Linq;
using LorveTor.Business.Spirometry.Quality.Ats;
namespace LorveTor.Business.Spirometry.Reproducibility;
/// <summary>
/// Derived classes set the rule set: the tolerances, the minimum number of good efforts, the
/// criteria type, the flow-unit label and translation; this base class does all scanning and
/// comparison.
/// </summary>
public abstract class ReproducibilityCriteria
{
    /// <summary>
    /// A message key plus its format arguments, such as a tolerance times 1000 or a unit key; the
    /// key stays untranslated here, unlike VarMessage, which is translated as soon as it is built.
    /// </summary>
    public struct ReproducibilityMessage
    {
        private string messageIDValue;
        private object[] paramsValue;
        public string MessageID
        {
            get
            {
                return messageIDValue;
            }
            set
            {
                messageIDValue = value;
            }
        }
        public object[] Params
        {
            get
            {
                return paramsValue;
            }
            set
            {
                paramsValue = value;
            }
        }
        /// <summary>
        /// With params, callers pass the arguments inline; when none are given, parameters is an
        /// empty array rather than null.
        /// </summary>
        public ReproducibilityMessage(string messageID, params object[] parameters)
        {
            messageIDValue = messageID;
            paramsValue = parameters;
        }
    }
    /// <summary>
    /// Has the same key-and-arguments shape as ReproducibilityMessage but is a distinct struct
    /// type, so a list of one cannot hold the other.
    /// </summary>
    public struct VariabilityMessage
    {
        private string messageIDValue;
        private object[] paramsValue;
        public string MessageID
        {
            get
            {
                return messageIDValue;
            }
            set
            {
                messageIDValue = value;
            }
        }
        public object[] Params
        {
            get
            {
                return paramsValue;
            }
            set
            {
                paramsValue = value;
            }
        }
        public VariabilityMessage(string messageID, params object[] parameters)
        {
            messageIDValue = messageID;
            paramsValue = parameters;
        }
    }

    /// <summary>
    /// maxFvc and nextMaxFvc hold a running top two of FVC from efforts that passed quality: a new
    /// value above the max pushes the old max into the second slot.
    /// </summary>
    private float maxFvc;
    protected float nextMaxFvc;
    private float maxFev1;
    protected float nextMaxFev1;
    private float maxPef;
    protected float nextMaxPef;
    // Keep track of 3rd highest PEF before PEF is discarded for quality.
    protected float nextnextMaxPef;
    /// <summary>
    /// The Bad pairs hold the top two FVC and FEV1 from efforts that failed quality, and
    /// GetForcedReproCriteria compares them only when no effort passed.
    /// </summary>
    private float maxBadFvc;
    protected float nextBadMaxFvc;
    private float maxBadFev1;
    protected float nextBadMaxFev1;
    /// <summary>
    /// Only GetExamStageRelaxedValues fills maxVc and nextMaxVc, and GetExamStageForcedValues never
    /// resets them, which is how the forced FVC-VC check still sees a relaxed VC.
    /// </summary>
    private float maxVc;
    protected float nextMaxVc;
    /// <summary>
    /// Holds the number of qualifying efforts from the last scan; the ATS 2019 forced scan sets it
    /// to 6 or 0 instead of a count.
    /// </summary>
    protected int numGoodTests;
    protected int numShortBlows;

    public abstract AcceptanceCriteriaTypes Type { get; }
    public abstract int MinimumGoodTests { get; }
    /// <summary>
    /// Tolerances are in the same unit as the measured values, and each check compares them with a
    /// difference rounded in that unit; FVC, FEV1 and VC tolerances are multiplied by 1000 for
    /// their messages, matching the millilitre label on the differences scaled by 1000.
    /// </summary>
    protected abstract float GetFvcTolerance();
    protected abstract float GetFev1Tolerance();
    protected abstract float GetVcTolerance();
    /// <summary>
    /// A value above 1 is read as litres per minute and a value of 1 or below as litres per second;
    /// zero or less switches the PEF check off, and GetVcFvcDiffTolerance works the same way for
    /// the FVC-VC check.
    /// </summary>
    protected abstract float GetPefTolerance();
    protected abstract float GetVcFvcDiffTolerance();
    /// <summary>
    /// Gives the label printed after the PEF figure in VarMessage; it is separate from the
    /// flowUnitString key passed with the PEF failure message.
    /// </summary>
    protected abstract string GetFlowUnitString();
    /// <summary>
    /// Turns a key such as ParamFvc into display text for VarMessage only; MessageList entries keep
    /// their raw keys.
    /// </summary>
    protected abstract string GetTranslation(string instring);

    /// <summary>
    /// Returns the value left by the most recent scan; each new scan resets it to 0, and the public
    /// setter lets callers overwrite it in between.
    /// </summary>
    public float MaxFvc
    {
        get
        {
            return this.maxFvc;
        }
        set
        {
            this.maxFvc = value;
        }
    }

    public float MaxFev1
    {
        get
        {
            return this.maxFev1;
        }
        set
        {
            this.maxFev1 = value;
        }
    }

    public float MaxPef
    {
        get
        {
            return this.maxPef;
        }
        set
        {
            this.maxPef = value;
        }
    }

    /// <summary>
    /// Meaningful only after a forced scan, since GetExamStageRelaxedValues does not reset the
    /// below-quality maxima.
    /// </summary>
    public float MaxBadFvc
    {
        get
        {
            return this.maxBadFvc;
        }
        set
        {
            this.maxBadFvc = value;
        }
    }

    public float MaxBadFev1
    {
        get
        {
            return this.maxBadFev1;
        }
        set
        {
            this.maxBadFev1 = value;
        }
    }

    /// <summary>
    /// Reset and filled only by GetExamStageRelaxedValues; it stays 0 when the stage has no relaxed
    /// effort.
    /// </summary>
    public float MaxVc
    {
        get
        {
            return this.maxVc;
        }
        set
        {
            this.maxVc = value;
        }
    }

    /// <summary>
    /// The result starts as CriteriaMet and can only be downgraded: each failed check appends a
    /// message and sets CriteriaNotMet, so several failures and the insufficient-efforts message
    /// can appear together. The branch chosen depends on the scan: enough good efforts, then the
    /// below-quality maxima, then a plain top-two comparison, and finally a blanket failure.
    /// </summary>
    public ReproducibilityResult GetForcedReproCriteria(SpirometryExamination exam, int stage)
    {
        var result = new ReproducibilityResult();
        result.ResultType = ReproducibilityCriteriaResultType.CriteriaMet;
        result.Stage = stage;
        // acceptableTests drops only excluded efforts, and it alone decides the early return
        // below.
        var acceptableTests = exam.Tests
            .Where(t => t.Stage == stage && t.Type == TestType.ForcedSpirometry && t.Excluded == false)
            .ToList();
        // usableTests also drops efforts marked IndividualBest, the same filter the forced scan
        // applies, so its Count equals the number of efforts scanned.
        var usableTests = exam.Tests
            .Where(t => t.Stage == stage && t.Type == TestType.ForcedSpirometry && t.IsBest != BestCriteria.IndividualBest && t.Excluded == false)
            .ToList();
        if (acceptableTests.Any() == false)
        {
            // With no eligible efforts the summary is a dash and the result is returned at once.
            result.VarMessage = "-";
            // ATS 2019 exams use a different insufficiency key; both keys carry MinimumGoodTests
            // as their argument.
            if (exam.isAts2019)
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_InsufficientForcedAcceptableTests", MinimumGoodTests));
            }
            else
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_InsufficientForcedTests", MinimumGoodTests));
            }
            result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
            return (result);
        }
        // tolerance is reused for each check in turn, and whatever it holds at the end is what the
        // short-blow message reports.
        float tolerance = 10f;
        float diff = 0f;
        // The relaxed scan must run before the forced scan, because it zeroes numGoodTests and the
        // FVC and FEV1 maxima; run second, it would wipe the forced results. The forced scan
        // leaves maxVc alone, so the VC survives for the FVC-VC check, which is the only reason
        // for this call.
        if(GetVcFvcDiffTolerance() > 0)
        {
            GetExamStageRelaxedValues(exam, stage);
        }
        GetExamStageForcedValues(exam, stage);
        // Too few good efforts marks failure but does not return, so one of the fallback branches
        // below still compares values and fills VarMessage.
        if (numGoodTests < MinimumGoodTests)
        {
            if (exam.isAts2019)
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_InsufficientForcedAcceptableTests", MinimumGoodTests));
            }
            else
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_InsufficientForcedTests", MinimumGoodTests));
            }
            result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
        }
        if (numGoodTests >= MinimumGoodTests)
        {
            //Forced
            tolerance = GetFvcTolerance();
            diff = (this.MaxFvc - this.nextMaxFvc);
            // Rounding to two places before comparing lets 0.154 pass a 0.15 tolerance. Example:
            // best FVC 4.25 and next 4.08 give diff 0.17, diffmls 170 and diffperc 0.17 × 100 /
            // 4.25 = 4; a 0.15 tolerance fails, and the message carries 150.
            diff = (float)Math.Round(diff, 2);
            float diffmls = diff * 1000.0f;
            float diffperc = (diff * 100) / this.MaxFvc;
            if (diff > tolerance)
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetFVC", tolerance * 1000));
                result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
            }
            tolerance = GetFev1Tolerance();
            // FEV1 follows the same rule as FVC, using its own tolerance and its own top two.
            diff = (this.MaxFev1 - this.nextMaxFev1);
            diff = (float)Math.Round(diff, 2);
            float diffmlf = diff * 1000.0f;
            float diffpercf = (diff * 100) / this.MaxFev1;

            if (diff > tolerance)
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetFEV1", tolerance * 1000));
                result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
            }

            float diffmlfmc = 0.0f;
            tolerance = GetVcFvcDiffTolerance();
            // This check runs only when a relaxed VC was found, FVC is positive and the check is
            // enabled; otherwise diffmlfmc stays 0. The absolute value treats VC above or below
            // FVC the same: FVC 4.10 and VC 4.35 give 0.25, shown as 250.
            if (this.MaxVc > 0 && this.MaxFvc > 0 && tolerance > 0)
            {
                diff = Math.Abs(this.MaxFvc - this.MaxVc);
                diff = (float)Math.Round(diff, 2);
                diffmlfmc = diff * 1000.0f;

                if (diff > tolerance)
                {
                    result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetFvcVcDiff", tolerance * 1000, "UnitsShortFormMilliLitres"));
                    result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
                }
            }

            tolerance = GetPefTolerance();
            string flowUnitString = "UnitsShortFormLps";
            if (tolerance > 0)
            {
                // PEF spread is measured from the highest to the third-highest value, not the
                // second. Example: PEFs 8.2, 7.9 and 7.6 give 0.6 l/s, which becomes 36 after
                // multiplying by 60 and rounding, so it passes a tolerance of 60.
                diff = this.MaxPef - this.nextnextMaxPef;
                // The size of the tolerance picks the unit, because the stored PEF values are in
                // litres per second and only a per-minute tolerance needs them scaled.
                if (tolerance > 1)
                {
                    //Units are l/min
                    diff = diff * 60;
                    flowUnitString = "UnitsShortFormLpm";
                    diff = (float)Math.Round(diff, 0);
                }
                else
                {
                    //Units are l/s
                    diff = (float)Math.Round(diff, 3);
                }
                float diffpef = diff;

                if (diff > tolerance)
                {
                    // Unlike the volume messages, the PEF tolerance is passed unscaled, together
                    // with the unit key chosen above.
                    result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetPEF", tolerance, flowUnitString));
                    result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
                }
                // The PEF part of VarMessage appears only when the PEF check is enabled, and the
                // FVC minus VC part only when that check is enabled and a VC was found. PEF is
                // printed with up to three decimals in l/s and as a whole number in l/min.
                if (GetVcFvcDiffTolerance() > 0 && this.MaxVc > 0)
                {
                    if (flowUnitString == "UnitsShortFormLps")
                    {
                        result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamPef")}: {diffpef:0.###} {GetFlowUnitString()}, {GetTranslation("ParamFvcSubtractVc")}: {diffmlfmc:0.###}{GetTranslation("UnitsShortFormMilliLitres")}");
                    }
                    else
                    {
                        result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamPef")}: {diffpef:0} {GetFlowUnitString()}, {GetTranslation("ParamFvcSubtractVc")}: {diffmlfmc:0.###}{GetTranslation("UnitsShortFormMilliLitres")}");
                    }
                }
                else
                {
                    if (flowUnitString == "UnitsShortFormLps")
                    {
                        result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamPef")}: {diffpef:0.###} {GetFlowUnitString()}");
                    }
                    else
                    {
                        result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamPef")}: {diffpef:0} {GetFlowUnitString()}");
                    }
                }
            }
            else if (GetVcFvcDiffTolerance() > 0 && this.MaxVc > 0)
            {
                result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvcSubtractVc")}: {diffmlfmc:0.###}{GetTranslation("UnitsShortFormMilliLitres")}");
            }
            else
            {
                result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")})");
            }
        }
        else if (numGoodTests == 0 && usableTests.Count > 1 && exam.isAts2019 == false)
        {
            // Reached when no effort passed quality outside ATS 2019 and at least two were
            // scanned, so the FVC and FEV1 checks run on the below-quality maxima. No FVC-VC check
            // runs here, and because the non-2019 scan tracks no PEF, maxPef and nextnextMaxPef
            // stay 0 and the PEF difference comes out as 0.
            diff = (this.MaxBadFvc - this.nextBadMaxFvc);
            diff = (float)Math.Round(diff, 2);
            float diffmls = diff * 1000.0f;
            float diffperc = (diff * 100) / this.MaxBadFvc;

            tolerance = GetFvcTolerance();
            if (diff > tolerance)
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetFVC", tolerance * 1000));
                result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
            }
            // Same FEV1 rule as the first branch, applied to the two highest below-quality FEV1
            // values.
            diff = (this.MaxBadFev1 - this.nextBadMaxFev1);
            diff = (float)Math.Round(diff, 2);
            float diffmlf = diff * 1000.0f;
            float diffpercf = (diff * 100) / this.MaxBadFev1;

            tolerance = GetFev1Tolerance();
            if (diff > tolerance)
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetFEV1", tolerance * 1000));
                result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
            }
            
            tolerance = GetPefTolerance();
            string flowUnitString = "UnitsShortFormLps";
            if (tolerance > 0)
            {
                diff = this.MaxPef - this.nextnextMaxPef;
                if (tolerance > 1)
                {
                    //Units are l/min
                    diff = diff * 60;
                    flowUnitString = "UnitsShortFormLpm";
                    diff = (float)Math.Round(diff, 0);
                }
                else
                {
                    //Units are l/s
                    diff = (float)Math.Round(diff, 3);
                }
                float diffpef = diff;

                if (diff > tolerance)
                {
                    result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetPEF", tolerance, flowUnitString));
                    result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
                }
                // The summary here never includes an FVC minus VC part, even when a relaxed VC
                // exists.
                if (flowUnitString == "UnitsShortFormLps")
                {
                    result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamPef")}: {diffpef:0.###} {GetFlowUnitString()}");
                }
                else
                {
                    result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamPef")}: {diffpef:0} {GetFlowUnitString()}");
                }
            }
            else
            {
                result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")})");
            }
        }
        else if (usableTests.Count > 1 && this.nextMaxFvc > 0 && this.nextMaxFev1 > 0)
        {
            // Reached with too few good efforts but at least two scanned and a positive
            // second-best FVC and FEV1. In ATS 2019, where numGoodTests is 0 unless three
            // acceptable FVC and three acceptable FEV1 efforts exist, this branch judges the
            // acceptable-or-usable maxima. Its checks and summary copy the first branch, so a
            // change to one needs the same change in the other.
            diff = (this.MaxFvc - this.nextMaxFvc);
            diff = (float)Math.Round(diff, 2);
            float diffmls = diff * 1000.0f;
            float diffperc = (diff * 100) / this.MaxFvc;

            tolerance = GetFvcTolerance();
            if (diff > tolerance)
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetFVC", tolerance * 1000));
                result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
            }
            diff = (this.MaxFev1 - this.nextMaxFev1);
            diff = (float)Math.Round(diff, 2);
            float diffmlf = diff * 1000.0f;
            float diffpercf = (diff * 100) / this.MaxFev1;

            tolerance = GetFev1Tolerance();
            if (diff > tolerance)
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetFEV1", tolerance * 1000));
                result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
            }

            float diffmlfmc = 0.0f;
            tolerance = GetVcFvcDiffTolerance();
            if (this.MaxVc > 0 && this.MaxFvc > 0 && tolerance > 0)
            {
                diff = Math.Abs(this.MaxFvc - this.MaxVc);
                diff = (float)Math.Round(diff, 2);
                diffmlfmc = diff * 1000.0f;

                if (diff > tolerance)
                {
                    result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetFvcVcDiff", tolerance * 1000, "UnitsShortFormMilliLitres"));
                    result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
                }
            }

            tolerance = GetPefTolerance();
            string flowUnitString = "UnitsShortFormLps";
            if (tolerance > 0)
            {
                diff = this.MaxPef - this.nextnextMaxPef;
                if (tolerance > 1)
                {
                    //Units are l/min
                    diff = diff * 60;
                    flowUnitString = "UnitsShortFormLpm";
                    diff = (float)Math.Round(diff, 0);
                }
                else
                {
                    //Units are l/s
                    diff = (float)Math.Round(diff, 3);
                }
                float diffpef = diff;

                if (diff > tolerance)
                {
                    result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetPEF", tolerance, flowUnitString));
                    result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
                }
                if (GetVcFvcDiffTolerance() > 0 && this.MaxVc > 0)
                {
                    if (flowUnitString == "UnitsShortFormLps")
                    {
                        result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamPef")}: {diffpef:0.###} {GetFlowUnitString()}, {GetTranslation("ParamFvcSubtractVc")}: {diffmlfmc:0.###}{GetTranslation("UnitsShortFormMilliLitres")}");
                    }
                    else
                    {
                        result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamPef")}: {diffpef:0} {GetFlowUnitString()}, {GetTranslation("ParamFvcSubtractVc")}: {diffmlfmc:0.###}{GetTranslation("UnitsShortFormMilliLitres")}");
                    }
                }
                else
                {
                    if (flowUnitString == "UnitsShortFormLps")
                    {
                        result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamPef")}: {diffpef:0.###} {GetFlowUnitString()}");
                    }
                    else
                    {
                        result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamPef")}: {diffpef:0} {GetFlowUnitString()}");
                    }
                }
            }
            else if (GetVcFvcDiffTolerance() > 0 && this.MaxVc > 0)
            {
                result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvcSubtractVc")}: {diffmlfmc:0.###}{GetTranslation("UnitsShortFormMilliLitres")}");
            }
            else
            {
                result.VarMessage = ($"{GetTranslation("ParamFev1")}: {diffpercf:0}% ({diffmlf:0}{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: {diffperc:0}% ({diffmls:0}{GetTranslation("UnitsShortFormMilliLitres")})");
            }
        }
        else
        {
            // No pair of values can be compared, so every enabled check is reported as failed and
            // the summary shows zeros. The PEF message here always carries the l/s key whatever
            // the size of the tolerance, and tolerance ends up holding the PEF tolerance.
            tolerance = GetFvcTolerance();
            result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetFVC", tolerance * 1000));
            tolerance = GetFev1Tolerance();
            result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetFEV1", tolerance * 1000));
            tolerance = GetPefTolerance();
            if (tolerance > 0)
            {
                string flowUnitString = "UnitsShortFormLps";

                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetPEF", tolerance, flowUnitString));
            }
            result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMet;
            result.VarMessage = ($"{GetTranslation("ParamFev1")}: 0% (0{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: 0% (0{GetTranslation("UnitsShortFormMilliLitres")})");
        }
        // The short-blow warning is appended on every path that gets past the early return and
        // never changes ResultType; its argument is the last tolerance assigned, multiplied by
        // 1000.
        if (numShortBlows > 0)
        {
            result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_ShortBlows", tolerance * 1000));
        }

        return (result);
    }

    /// <summary>
    /// Returns null rather than a result when the stage has no relaxed efforts, so callers must
    /// check for it. The result starts as CriteriaMetRelaxed and can only drop to
    /// CriteriaNotMetRelaxed. The call also zeroes the shared FVC and FEV1 maxima, so MaxFvc and
    /// MaxFev1 read 0 afterwards.
    /// </summary>
    public virtual ReproducibilityResult GetRelaxedReproCriteria(SpirometryExamination exam, int stage)
    {
        var result = new ReproducibilityResult();
        result.ResultType = ReproducibilityCriteriaResultType.CriteriaMetRelaxed;
        result.Stage = stage;
        // Unlike the forced filters, this one keeps excluded efforts, matching the set that the
        // relaxed scan counts.
        var relaxedTests = exam.Tests.Where(t => t.Stage == stage && t.Type == TestType.RelaxedSpirometry).ToList();
        if (relaxedTests.Any() == false)
        {
            return null;
        }

        float tolerance = 10f;

        // Every relaxed effort in the stage counts as good, so the minimum is checked against a
        // plain count of relaxed efforts.
        if (GetExamStageRelaxedValues(exam, stage))
        {
            if (this.numGoodTests < MinimumGoodTests)
            {
                result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_InsufficientRelaxedTests", MinimumGoodTests));
                result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed;
            }
            if (this.numGoodTests >= MinimumGoodTests)
            {
                tolerance = GetVcTolerance();
                // Example: VCs 4.50 and 4.38 give diff 0.12, shown as 3% (120) because 12 / 4.5 =
                // 2.67 rounds to 3; a VC tolerance of 0.15 passes.
                float diff1 = (this.MaxVc - this.nextMaxVc);
                diff1 = (float)Math.Round(diff1, 2);
                float diffmls1 = diff1 * 1000.0f;
                float diffperc1 = (diff1 * 100) / this.MaxVc;

                if (diff1 > tolerance)
                {
                    result.MessageList.Add(new ReproducibilityMessage("ReproducabilityCriteria_NotMetVC", tolerance * 1000));
                    result.ResultType = ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed;
                }

                result.VarMessage = ($"{GetTranslation("ParamVc")}: {diffperc1:0}% ({diffmls1:0}{GetTranslation("UnitsShortFormMilliLitres")})");
            }
            else if (this.nextMaxVc > 0)
            {
                // With too few efforts but two VCs, the spread is reported without being judged;
                // the insufficient-efforts message has already marked the failure.
                tolerance = GetVcTolerance();
                float diff1 = (this.MaxVc - this.nextMaxVc);
                diff1 = (float)Math.Round(diff1, 2);
                float diffmls1 = diff1 * 1000.0f;
                float diffperc1 = (diff1 * 100) / this.MaxVc;

                result.VarMessage = ($"{GetTranslation("ParamVc")}: {diffperc1:0}% ({diffmls1:0}{GetTranslation("UnitsShortFormMilliLitres")})");
            }
            else
            {
                // Only one VC, or none, was found, so the summary shows zeros.
                result.VarMessage = ($"{GetTranslation("ParamVc")}: 0% (0{GetTranslation("UnitsShortFormMilliLitres")})");
            }
        }
        else
        {
            result.VarMessage = ($"{GetTranslation("ParamFev1")}: 0% (0{GetTranslation("UnitsShortFormMilliLitres")}), {GetTranslation("ParamFvc")}: 0% (0{GetTranslation("UnitsShortFormMilliLitres")})");
        }

        return (result);
    }

    /// <summary>
    /// Resets every forced field, then scans the stage's forced efforts using the same filter as
    /// usableTests. Each value goes into running top-two slots, or top-three slots for PEF, and the
    /// fields keep the results for GetForcedReproCriteria and for subclasses.
    /// </summary>
    protected void GetExamStageForcedValues(SpirometryExamination exam, int stage)
    {
        numGoodTests = 0;
        numShortBlows = 0;
        maxFvc = 0.0f;
        nextMaxFvc = 0.0f;
        maxFev1 = 0.0f;
        nextMaxFev1 = 0.0f;
        maxPef = 0.0f;
        nextMaxPef = 0.0f;
        nextnextMaxPef = 0.0f;
        maxBadFvc = 0.0f;
        nextBadMaxFvc = 0.0f;
        maxBadFev1 = 0.0f;
        nextBadMaxFev1 = 0.0f;
        double fvc = 0.0f;
        double fev1 = 0.0f;
        double pef = 0.0f;

        // The assessor classifies short blows in both branches; outside ATS 2019 it also decides
        // which efforts count as good.
        var aqa = new SpirometryForcedTestAtsQualityAssesor(false);
        if (exam.isAts2019)
        {
            int numAcceptableFVCTests = 0;
            int numAcceptableFEV1Tests = 0;
            foreach (Test t in exam.Tests)
            {
                if (t.Type == TestType.ForcedSpirometry && t.Stage == stage && t.IsBest != BestCriteria.IndividualBest && t.Excluded == false)
                {
                    SpirometryForcedTest ft = t as SpirometryForcedTest;
                    pef = ft.GetMeasurement(SpirometryParameter.Pef).Value;
                    // Using >= pushes ties down the slots: PEFs 8.0, 8.0 and 7.5 end up as 8.0,
                    // 8.0 and 7.5, so equal peaks count as separate efforts.
                    if (pef >= maxPef)
                    {
                        nextnextMaxPef = nextMaxPef;
                        nextMaxPef = maxPef;
                        maxPef = (float)pef;
                    }
                    else
                    {
                        if (pef >= nextMaxPef)
                        {
                            nextnextMaxPef = nextMaxPef;
                            nextMaxPef = (float)pef;
                        }
                        else
                        {
                            if (pef >= nextnextMaxPef)
                            {
                                nextnextMaxPef = (float)pef;
                            }
                        }
                    }
                    // FEV1 and FVC are judged separately, so one effort can land in the good slots
                    // for one value and the bad slots for the other. Usable efforts feed the
                    // maxima, but only acceptable ones are counted.
                    if (t.IsFev1Acceptable || t.IsFev1Usable)
                    {
                        if (t.IsFev1Acceptable) { numAcceptableFEV1Tests++; }
                        fev1 = ft.GetMeasurement(SpirometryParameter.Fev1).Value;
                        // The strict comparison still lets a duplicate of the max fill the second
                        // slot: 3.2 followed by 3.2 gives max 3.2 and next 3.2.
                        if (fev1 > maxFev1)
                        {
                            nextMaxFev1 = maxFev1;
                            maxFev1 = (float)fev1;
                        }
                        else
                        {
                            if (fev1 > nextMaxFev1)
                            {
                                nextMaxFev1 = (float)fev1;
                            }
                        }
                    }
                    else
                    {
                        fev1 = ft.GetMeasurement(SpirometryParameter.Fev1).Value;
                        if (fev1 > maxBadFev1)
                        {
                            nextBadMaxFev1 = maxBadFev1;
                            maxBadFev1 = (float)fev1;
                        }
                        else
                        {
                            if (fev1 > nextBadMaxFev1)
                            {
                                nextBadMaxFev1 = (float)fev1;
                            }
                        }
                    }
                    if (t.IsFvcAcceptable || t.IsFvcUsable)
                    {
                        if (t.IsFvcAcceptable) { numAcceptableFVCTests++; }
                        fvc = ft.GetMeasurement(SpirometryParameter.Fvc).Value;
                        if (fvc > maxFvc)
                        {
                            nextMaxFvc = maxFvc;
                            maxFvc = (float)fvc;
                        }
                        else
                        {
                            if (fvc > nextMaxFvc)
                            {
                                nextMaxFvc = (float)fvc;
                            }
                        }
                    }
                    else
                    {
                        fvc = ft.GetMeasurement(SpirometryParameter.Fvc).Value;
                        if (fvc > maxBadFvc)
                        {
                            nextBadMaxFvc = maxBadFvc;
                            maxBadFvc = (float)fvc;
                        }
                        else
                        {
                            if (fvc > nextBadMaxFvc)
                            {
                                nextBadMaxFvc = (float)fvc;
                            }
                        }
                    }
                    if (aqa.IsShortBlowQuality(ft))
                    {
                        numShortBlows++;
                    }

                }
            }
            // numGoodTests becomes 6 or 0 rather than a count, so the caller's comparison with
            // MinimumGoodTests passes or fails on this value alone.
            if(numAcceptableFVCTests >= 3 && numAcceptableFEV1Tests >= 3)
            {
                numGoodTests = 6;
            }
            else
            {
                numGoodTests = 0;
            }
        }
        else
        {
            // Outside ATS 2019, one quality verdict per effort places FVC and FEV1 together in
            // either the good or the bad slots, and numGoodTests is a real count. PEF is not
            // tracked here, so its fields stay at their reset value of 0.
            foreach (Test t in exam.Tests)
            {
                if (t.Type == TestType.ForcedSpirometry && t.Stage == stage && t.IsBest != BestCriteria.IndividualBest && t.Excluded == false)
                {
                    SpirometryForcedTest ft = t as SpirometryForcedTest;
                    if (aqa.IsGoodOrShortQuality(ft))
                    {
                        numGoodTests++;
                        fvc = ft.GetMeasurement(SpirometryParameter.Fvc).Value;
                        if (fvc > maxFvc)
                        {
                            nextMaxFvc = maxFvc;
                            maxFvc = (float)fvc;
                        }
                        else
                        {
                            if (fvc > nextMaxFvc)
                            {
                                nextMaxFvc = (float)fvc;
                            }
                        }
                        fev1 = ft.GetMeasurement(SpirometryParameter.Fev1).Value;
                        if (fev1 > maxFev1)
                        {
                            nextMaxFev1 = maxFev1;
                            maxFev1 = (float)fev1;
                        }
                        else
                        {
                            if (fev1 > nextMaxFev1)
                            {
                                nextMaxFev1 = (float)fev1;
                            }
                        }
                    }
                    else
                    {
                        fvc = ft.GetMeasurement(SpirometryParameter.Fvc).Value;
                        if (fvc > maxBadFvc)
                        {
                            nextBadMaxFvc = maxBadFvc;
                            maxBadFvc = (float)fvc;
                        }
                        else
                        {
                            if (fvc > nextBadMaxFvc)
                            {
                                nextBadMaxFvc = (float)fvc;
                            }
                        }
                        fev1 = ft.GetMeasurement(SpirometryParameter.Fev1).Value;
                        if (fev1 > maxBadFev1)
                        {
                            nextBadMaxFev1 = maxBadFev1;
                            maxBadFev1 = (float)fev1;
                        }
                        else
                        {
                            if (fev1 > nextBadMaxFev1)
                            {
                                nextBadMaxFev1 = (float)fev1;
                            }
                        }
                    }
                    // Short blows are counted whether or not the effort passed quality.
                    if (aqa.IsShortBlowQuality(ft))
                    {
                        numShortBlows++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Zeroes the shared counters, the good FVC and FEV1 maxima and the VC pair, but not the
    /// below-quality maxima or PEF. It then counts every relaxed effort in the stage as good, keeps
    /// the two highest VCs, and returns true in every case.
    /// </summary>
    protected bool GetExamStageRelaxedValues(SpirometryExamination exam, int stage)
    {
        numGoodTests = 0;
        numShortBlows = 0;
        maxFvc = 0.0f;
        nextMaxFvc = 0.0f;
        maxFev1 = 0.0f;
        nextMaxFev1 = 0.0f;
        maxVc = 0.0f;
        nextMaxVc = 0.0f;
        foreach (Test t in exam.Tests)
        {
            if (t.Type == TestType.RelaxedSpirometry && t.Stage == stage)
            {
                SpirometryRelaxedTest rt = t as SpirometryRelaxedTest;
                numGoodTests++;
                double vc = rt.GetMeasurement(SpirometryParameter.Vc).Value;
                // The strict comparison keeps the first VC in the top slot on a tie, while an
                // equal later value still fills the second slot.
                if (vc > maxVc)
                {
                    nextMaxVc = maxVc;
                    maxVc = (float)vc;
                }
                else
                {
                    if (vc > nextMaxVc)
                    {
                        nextMaxVc = (float)vc;
                    }
                }
            }
        }
        return (true);
    }
}
