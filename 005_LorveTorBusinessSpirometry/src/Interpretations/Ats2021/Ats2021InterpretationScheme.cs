/*
 * Classifies one stage of a spirometry examination under the ATS 2021 scheme. It applies the same
 * age and height checks per reference set as the ARTP scheme. It then reads FEV1, FVC and the
 * stored FEV1/FVC ratio from the forced individual-best test and compares the ratio and FVC with
 * their lower limits of normal. A low ratio means obstruction; a normal ratio with low FVC means
 * restriction. Either is graded into three levels from an FEV1 z-score. No relaxed test or VC is
 * used.
 */
using System.Linq;
using static LorveTor.Business.Spirometry.Best.ForcedBestCriteria;
using static LorveTor.Business.Spirometry.Best.RelaxedBestCriteria;
using LorveTor.Business.Spirometry.NormalValues;
using NormalValue = LorveTor.Business.Spirometry.NormalValues.NormalValue;
using LorveTor.Business.Spirometry.Best;

namespace LorveTor.Business.Spirometry.Interpretations.Ats2021
{
    public class Ats2021InterpretationScheme : IInterpretationScheme
    {
        private readonly IPatient _patient;
        private readonly NormalValues.NormalValue _predFvc;
        private readonly NormalValues.NormalValue _predFev1;
        private readonly NormalValues.NormalValue _predFev1Fvc;
        private readonly IExamination _examination;

        public InterpretationSchemeType SchemeType => InterpretationSchemeType.Ats2021;

        /// <summary>
        /// predVc is accepted but not stored, so the VC reference has no effect on this scheme.
        /// </summary>
        public Ats2021InterpretationScheme(IExamination examination, IPatient patient, NormalValue predFvc, NormalValue predFev1, NormalValue predVc, NormalValue predFev1Fvc)
        {
            _patient = patient;
            _predFvc = predFvc;
            _predFev1 = predFev1;
            _predFev1Fvc = predFev1Fvc;
            _examination = examination;
        }

        public Interpretation CalculateInterpretationForStage(SpirometryExamination exam, int stage)
        {
            var result = new Interpretation(InterpretationSchemeType.Ats2021, InterpretationType.None, stage);
            var vitalsInRange = false;

            // Inclusive ranges per reference set. A failed check returns
            // VitalStatisticsOutOfRange; an unlisted set returns NotEnoughInformation.
            if (_patient.NormalValueSet == NormalValueSetType.Eccs)
            {
                if (_patient.Age >= 18 && _patient.Age <= 85)
                { if (_patient.Height >= 130 && _patient.Height <= 200) vitalsInRange = true; }
                else if (_patient.Age >= 5 && _patient.Age <= 17)
                { if (_patient.Height >= 90 && _patient.Height <= 200) vitalsInRange = true; }

                if (!vitalsInRange) { result.Value = InterpretationType.VitalStatisticsOutOfRange; return result; }
            }
            else if (_patient.NormalValueSet == NormalValueSetType.EccsZapletal)
            {
                if (_patient.Age >= 18 && _patient.Age <= 85)
                { if (_patient.Height >= 130 && _patient.Height <= 200) vitalsInRange = true; }
                else if (_patient.Age >= 6 && _patient.Age <= 17)
                { if (_patient.Height >= 115 && _patient.Height <= 180) vitalsInRange = true; }

                if (!vitalsInRange) { result.Value = InterpretationType.VitalStatisticsOutOfRange; return result; }
            }
            else if (_patient.NormalValueSet == NormalValueSetType.GliGlobal)
            {
                if (_patient.Age >= 5 && _patient.Age <= 95)
                { if (_patient.Height >= 50 && _patient.Height <= 250) vitalsInRange = true; }

                if (!vitalsInRange) { result.Value = InterpretationType.VitalStatisticsOutOfRange; return result; }
            }
            else if (_patient.NormalValueSet == NormalValueSetType.Gli)
            {
                if (_patient.Age >= 5 && _patient.Age <= 95)
                { if (_patient.Height >= 50 && _patient.Height <= 250) vitalsInRange = true; }

                if (!vitalsInRange) { result.Value = InterpretationType.VitalStatisticsOutOfRange; return result; }
            }
            else if (_patient.NormalValueSet == NormalValueSetType.Austrian)
            {
                if (_patient.Gender == Gender.Male)
                {
                    if (_patient.Age >= 18 && _patient.Age <= 90)
                    { if (_patient.Height >= 144 && _patient.Height <= 200) vitalsInRange = true; }
                    else if (_patient.Age >= 5 && _patient.Age <= 17)
                    { if (_patient.Height >= 109 && _patient.Height <= 190) vitalsInRange = true; }
                }
                else if (_patient.Gender == Gender.Female)
                {
                    if (_patient.Age >= 16 && _patient.Age <= 90)
                    { if (_patient.Height >= 140 && _patient.Height <= 190) vitalsInRange = true; }
                    else if (_patient.Age >= 5 && _patient.Age <= 15)
                    { if (_patient.Height >= 110 && _patient.Height <= 182) vitalsInRange = true; }
                }

                // Under Austrian, a gender other than Male or Female never sets the flag, so it
                // always ends here.
                if (!vitalsInRange) { result.Value = InterpretationType.VitalStatisticsOutOfRange; return result; }
            }
            else
            {
                result.Value = InterpretationType.NotEnoughInformation;
                return result;
            }

            
            var best = new ForcedBestTestCalculator(_examination, IndividualBest);
            // Only the forced individual-best values are used; no relaxed best test is looked up.
            var indBest = best.GetIndBestValues(stage, TestType.ForcedSpirometry) as SpirometryForcedTest;
            // The FEV1/FVC reference is checked here too, so a null one never reaches the LowerLimit
            // read below.
            if (indBest == null || _predFev1 == null || _predFvc == null || _predFev1Fvc == null)
            {
                result.Value = InterpretationType.NotEnoughInformation;
                return result;
            }

            // Counts stage tests in the examination passed as an argument, which may differ from
            // the one given to the constructor.
            var tests = exam.GetTests(TestType.ForcedSpirometry).OfType<SpirometryForcedTest>();
            if (tests.Count(forcedTest => forcedTest.Stage == stage) == 0)
            {
                result.Value = InterpretationType.NotEnoughInformation;
                return result;
            }

            var forcedFvc = indBest.GetMeasurement(SpirometryParameter.Fvc);
            var forcedFev1 = indBest.GetMeasurement(SpirometryParameter.Fev1);
            var forcedFev1Fvc = indBest.GetMeasurement(SpirometryParameter.Fev1Fvc);
            // The forced FVC is included in this null check, since its value is read below.
            if (forcedFvc == null || forcedFev1 == null || forcedFev1Fvc == null)
            {
                result.Value = InterpretationType.NotEnoughInformation;
                return result;
            }

            var Fev1 = forcedFev1.Value;
            var FVC = forcedFvc.Value;
            // Unlike ARTP, the stored ratio is used directly and not recalculated from FEV1 and
            // FVC.
            var Fev1Fvc = forcedFev1Fvc.Value;

            var predFev1Fvc = _predFev1Fvc.LowerLimit;
            var predFVC = _predFvc.LowerLimit;

            // Both comparisons are inclusive, so values equal to the lower limit count as normal.
            // For example, a ratio of 0.70 against a limit of 0.70 with FVC above its limit gives
            // NormalSpirometry. A ratio of 0.65 gives obstruction whatever FVC is.
            if (Fev1Fvc >= predFev1Fvc)
            {
                // normal respiratory function
                if (FVC >= predFVC)
                {
                    result.Value = InterpretationType.NormalSpirometry;
                }
                else // case FVC < LLN
                {
                    // Restriction is graded on the FEV1 z-score, not on FVC.
                    result.Value = CalculateRestrictionLevel(Fev1, _predFev1);
                }
            }
            else
            {
                result.Value = CalculateObstructionLevel(Fev1, _predFev1);
            }

            return result;
        }

        /// <summary>
        /// Same z-score forms as the ARTP scheme, but only three grades with cut-offs at −2.5 and
        /// −4.0.
        /// </summary>
        private InterpretationType CalculateObstructionLevel(double fev1Value, NormalValue predFev1)
        {
            double zScore;

            switch (predFev1.FORM)
            {
                case "LIN":
                    zScore = (fev1Value - predFev1.Value) / predFev1.SD;
                    break;
                case "SQRT":
                    zScore = (System.Math.Sqrt(fev1Value) - System.Math.Sqrt(predFev1.Value)) / predFev1.SD;
                    break;
                case "LN":
                    zScore = (System.Math.Log(fev1Value) - System.Math.Log(predFev1.Value)) / predFev1.SD;
                    break;
                case "GLI":
                    zScore = (System.Math.Pow(fev1Value/predFev1.M,predFev1.L) - 1) / (predFev1.L * predFev1.S);
                    break;
                default:
                    // An unrecognised form gives a z-score of 0, which maps to the mild level.
                    zScore = 0;
                    break;
            }

            // Inclusive bounds. A z-score of −2.5 is mild, −3.0 is moderate, −4.0 is still
            // moderate, and −4.1 is severe.
            if (zScore >= -2.5) return InterpretationType.MildObstruction;
            if (zScore >= -4.0) return InterpretationType.ModerateObstruction;
            return InterpretationType.SevereObstruction;
        }

        /// <summary>
        /// Mirrors the obstruction grading exactly and returns the restriction labels instead.
        /// </summary>
        private InterpretationType CalculateRestrictionLevel(double fev1Value, NormalValue predFev1)
        {
            double zScore;

            switch (predFev1.FORM)
            {
                case "LIN":
                    zScore = (fev1Value - predFev1.Value) / predFev1.SD;
                    break;
                case "SQRT":
                    zScore = (System.Math.Sqrt(fev1Value) - System.Math.Sqrt(predFev1.Value)) / predFev1.SD;
                    break;
                case "LN":
                    zScore = (System.Math.Log(fev1Value) - System.Math.Log(predFev1.Value)) / predFev1.SD;
                    break;
                case "GLI":
                    zScore = (System.Math.Pow(fev1Value/predFev1.M,predFev1.L) - 1) / (predFev1.L * predFev1.S);
                    break;
                default:
                    zScore = 0;
                    break;
            }

            // The same −2.5 and −4.0 inclusive cut-offs. A z-score of −1.0 from an unrecognised
            // form or a small deficit reads as mild.
            if (zScore >= -2.5) return InterpretationType.MildRestriction;
            if (zScore >= -4.0) return InterpretationType.ModerateRestriction;
            return InterpretationType.SevereRestriction;
        }
    }
}
