/*
 * Classifies one stage of a spirometry examination under the ARTP scheme. First it checks age and
 * height against the patient's reference set. Next it loads the forced individual-best values and,
 * when available, a relaxed best test. Last it compares FEV1, the larger of FVC and VC, and their
 * ratio against lower limits of normal. Each missing input ends early with NotEnoughInformation.
 * Abnormal results are graded into five stages from an FEV1 z-score, computed in the form the
 * reference value declares.
 */
using System.Linq;
using static LorveTor.Business.Spirometry.Best.ForcedBestCriteria;
using static LorveTor.Business.Spirometry.Best.RelaxedBestCriteria;
using LorveTor.Business.Spirometry.NormalValues;
using NormalValue = LorveTor.Business.Spirometry.NormalValues.NormalValue;
using LorveTor.Business.Spirometry.Best;

namespace LorveTor.Business.Spirometry.Interpretations.Artp
{
    public class ArtpInterpretationScheme : IInterpretationScheme
    {
        private readonly IPatient _patient;
        private readonly NormalValues.NormalValue _predFvc;
        private readonly NormalValues.NormalValue _predFev1;
        /// <summary>
        /// Never zero after construction unless predFvc is: a missing or zero VC reference is
        /// replaced by the FVC reference.
        /// </summary>
        private readonly NormalValues.NormalValue _predVc;
        private readonly NormalValues.NormalValue _predFev1Fvc;
        private readonly IExamination _examination;

        public InterpretationSchemeType SchemeType => InterpretationSchemeType.Artp;

        public ArtpInterpretationScheme(IExamination examination, IPatient patient, NormalValue predFvc, NormalValue predFev1, NormalValue predVc, NormalValue predFev1Fvc)
        {
            _patient = patient;
            _predFvc = predFvc;
            _predFev1 = predFev1;
            _predVc = predVc;
            // Short-circuiting means _predVc.Value is read only when predVc is not null.
            if (predVc == null || (_predVc.Value == 0.0)) _predVc = _predFvc;
            _predFev1Fvc = predFev1Fvc;
            _examination = examination;
        }

        public Interpretation CalculateInterpretationForStage(SpirometryExamination exam, int stage)
        {
            var result = new Interpretation(InterpretationSchemeType.Artp, InterpretationType.None, stage);
            // This flag is true when age and height are inside the range of the chosen reference
            // set; it stays false for a patient outside every age band.
            var vitalsInRange = false;

            // Ranges are inclusive, and each reference set has its own age bands. For example,
            // under Eccs, age 17 with height 95 passes through the child band. Age 86 matches no
            // band and returns VitalStatisticsOutOfRange.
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
                if(_patient.Gender == Gender.Male)
                {
                    if(_patient.Age >= 18 && _patient.Age <= 90)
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

                if (!vitalsInRange) { result.Value = InterpretationType.VitalStatisticsOutOfRange; return result; }
            }
            else
            {
                result.Value = InterpretationType.NotEnoughInformation;
                return result;
            }


            var best = new ForcedBestTestCalculator(_examination, IndividualBest);
            var indBest = best.GetIndBestValues(stage, TestType.ForcedSpirometry) as SpirometryForcedTest;
            // A null relaxed result is allowed. It only changes which volume and lower limit are
            // used for the FVC comparison.
            var indBestR = best.GetBestTest(stage, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;
            // _predVc can be null here only when predFvc was also null, because the constructor
            // falls back to it.
            if (indBest == null || _predFev1 == null || _predFvc == null || _predVc == null || _predFev1Fvc == null)
            {
                result.Value = InterpretationType.NotEnoughInformation;
                return result;
            }

            // Counts tests in the examination passed as an argument, not in the one given to the
            // constructor.
            var tests = exam.GetTests(TestType.ForcedSpirometry).OfType<SpirometryForcedTest>();
            if (tests.Count(forcedTest => forcedTest.Stage == stage) == 0)
            {
                result.Value = InterpretationType.NotEnoughInformation;
                return result;
            }

            var forcedMeasurementForFvcUsedForCalculation = indBest.GetMeasurement(SpirometryParameter.Fvc);

            // When a relaxed best test exists, its VC replaces the forced FVC as the candidate
            // volume.
            if (indBestR != null)
            {
                forcedMeasurementForFvcUsedForCalculation = indBestR.GetMeasurement(SpirometryParameter.Vc);
            }

            var forcedFvc = indBest.GetMeasurement(SpirometryParameter.Fvc);
            
            var forcedFev1 = indBest.GetMeasurement(SpirometryParameter.Fev1);
            // The stored FEV1/FVC ratio is only checked for null. The ratio used below is
            // recalculated from the chosen volume.
            var forcedFev1Fvc = indBest.GetMeasurement(SpirometryParameter.Fev1Fvc);
            if (forcedFvc == null || forcedFev1 == null || forcedMeasurementForFvcUsedForCalculation == null || forcedFev1Fvc == null)
            {
                result.Value = InterpretationType.NotEnoughInformation;
                return result;
            }

            //Use the highest between FVC and VC for restriction calculation
            var FvcUsedForCalculation = forcedMeasurementForFvcUsedForCalculation.Value;
            if (forcedFvc.Value > FvcUsedForCalculation)
            {
                FvcUsedForCalculation = forcedFvc.Value;
            }

            var Fev1 = forcedFev1.Value;
            // The ratio is expressed as a percentage. With FEV1 2.4, FVC 3.0 and VC 3.2, the
            // chosen volume is 3.2, so the ratio is 2.4 / 3.2 × 100 = 75.
            var Fev1Fvc = forcedFev1.Value / FvcUsedForCalculation * 100;

            // Only the lower limits of normal are compared. The full FEV1 reference is passed on
            // for z-scoring.
            var predefFev1 = _predFev1.LowerLimit;
            var predFev1Fvc = _predFev1Fvc.LowerLimit;
            var predFvc = _predVc.LowerLimit;

            //Use the VC normal values for restriction calculation if relaxed testing was available
            if (indBestR == null) predFvc = _predFvc.LowerLimit;

            // FEV1 above its lower limit means normal, whatever the other values are. Otherwise
            // the volume and the ratio decide: a normal volume means obstruction, a low volume
            // with a normal ratio means restriction, and both low means the combined pattern.
            // Every branch grades on FEV1.
            if (Fev1 > predefFev1)
            {
                // fev1 within normal range
                result.Value = InterpretationType.NormalSpirometry;
            }
            else if (FvcUsedForCalculation > predFvc)
            {
                // obstruction calculation
                result.Value = CalculateObstructionLevel(Fev1, _predFev1);
            }
            else if (Fev1Fvc > predFev1Fvc)
            {
                // restriction calculation
                result.Value = CalculateRestrictionLevel(Fev1, _predFev1);
            }
            else
            {
                // obstruction and restriction calculation
                result.Value = CalculateObstructionRestrictionLevel(Fev1, _predFev1);
            }

            return result;
        }

        /// <summary>
        /// Converts FEV1 into a z-score using the reference's declared form, then maps it to one of
        /// five stages. The restriction and combined methods below use identical arithmetic and
        /// cut-offs and differ only in the labels they return.
        /// </summary>
        private InterpretationType CalculateObstructionLevel(double fev1Value, NormalValue predFev1)
        {
            double zScore;

            switch (predFev1.FORM)
            {
                case "LIN":
                    // Example: FEV1 2.0, predicted 3.0 and SD 0.5 give (2.0 − 3.0) / 0.5 = −2.0.
                    zScore = (fev1Value - predFev1.Value) / predFev1.SD;
                    break;
                case "SQRT":
                    zScore = (System.Math.Sqrt(fev1Value) - System.Math.Sqrt(predFev1.Value)) / predFev1.SD;
                    break;
                case "LN":
                    zScore = (System.Math.Log(fev1Value) - System.Math.Log(predFev1.Value)) / predFev1.SD;
                    break;
                case "GLI":
                    // Uses the GLI M, L and S parameters. For example, FEV1 2.1 with M 3.0, L 1
                    // and S 0.2 gives (0.7 − 1) / 0.2 = −1.5.
                    zScore = (System.Math.Pow(fev1Value/predFev1.M,predFev1.L) - 1) / (predFev1.L * predFev1.S);
                    break;
                default:
                    // An unrecognised form yields a z-score of 0, which grades as stage 1.
                    zScore = 0;
                    break;
            }

            // Checked from the mildest grade down with inclusive bounds. A z-score of −2.0 is
            // stage 1, −2.3 is stage 2, −2.8 is stage 3, −3.5 is stage 4, and below −4 is stage 5.
            if (zScore >= -2)      return InterpretationType.ArtpStage1MildObstruction;
            if (zScore >= -2.5)    return InterpretationType.ArtpStage2ModerateObstruction;
            if (zScore >= -3)      return InterpretationType.ArtpStage3ModeratelySevereObstruction;
            if (zScore >= -4)      return InterpretationType.ArtpStage4SevereObstruction;
            return InterpretationType.ArtpStage5VerySevereObstruction;
        }

        private InterpretationType CalculateRestrictionLevel(double fev1Value, NormalValue predFev1)
        {
            double zScore;

            // The form strings must match exactly, including case.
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

            // Same cut-offs as the obstruction grading, applied to the FEV1 z-score rather than a
            // volume z-score.
            if (zScore >= -2)      return InterpretationType.ArtpStage1MildRestriction;
            if (zScore >= -2.5)    return InterpretationType.ArtpStage2ModerateRestriction;
            if (zScore >= -3)      return InterpretationType.ArtpStage3ModeratelySevereRestriction;
            if (zScore >= -4)      return InterpretationType.ArtpStage4SevereRestriction;
            return InterpretationType.ArtpStage5VerySevereRestriction;
        }

        private InterpretationType CalculateObstructionRestrictionLevel(double fev1Value, NormalValue predFev1)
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

            // Same cut-offs again. A z-score of −3.0 lands on stage 3, since each bound is
            // inclusive.
            if (zScore >= -2)      return InterpretationType.ArtpStage1MildObstructionRestriction;
            if (zScore >= -2.5)    return InterpretationType.ArtpStage2ModerateObstructionRestriction;
            if (zScore >= -3)      return InterpretationType.ArtpStage3ModeratelySevereObstructionRestriction;
            if (zScore >= -4)      return InterpretationType.ArtpStage4SevereObstructionRestriction;
            return InterpretationType.ArtpStage5VerySevereObstructionRestriction;
        }
    }
}
