/*
 * Classifies one stage of spirometry under the Nice2010 rules as staged obstruction, obstruction
 * with restriction, possible restriction or normal. The constructor works the same way as
 * Ats2005's, falling back from predicted VC to predicted FVC. CalculateInterpretationForStage
 * applies the same age and height gate for each normal-value set, then reads the best forced
 * values and the best relaxed VC. It takes the larger of VC and FVC as vital capacity. It judges
 * with fixed fractions of predicted values (70% FEV1/VC, 80% of predicted VC, and 80, 50 and 30%
 * of predicted FEV1) rather than lower limits.
 */
#region using

using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.NormalValues;

#endregion

namespace LorveTor.Business.Spirometry.Interpretations.Nice2010
{
    public class Nice2010InterpretationScheme : IInterpretationScheme
    {
        private readonly IPatient _patient;
        private readonly NormalValue _predFvc;
        private readonly NormalValue _predFev1;
        private readonly NormalValue _predVc;
        private readonly NormalValue _predFev1Fvc;
        private readonly IExamination _examination;

        public InterpretationSchemeType SchemeType
        {
            get { return InterpretationSchemeType.Nice2010; }
        }

        /// <summary>
        /// When predVc is null or has value 0, predicted FVC is used, so the 80% capacity check
        /// then compares against predicted FVC.
        /// </summary>
        public Nice2010InterpretationScheme(IExamination examination, IPatient patient, NormalValue predFvc,
                                           NormalValue predFev1, NormalValue predVc, NormalValue predFev1Fvc)
        {
            _patient = patient;
            _predFvc = predFvc;
            _predFev1 = predFev1;
            _predVc = predVc;

            //if vc or, even in case SVC test is missing only FVC, vc equals fvc
            if (predVc == null || _predVc.Value == 0)
                _predVc = _predFvc;

            _predFev1Fvc = predFev1Fvc;

            _examination = examination;
        }

        /// <summary>
        /// The result starts as None; each failed check returns at once with a reason code.
        /// </summary>
        public Interpretation CalculateInterpretationForStage(SpirometryExamination exam, int stage)
        {
            var i = new Interpretation(InterpretationSchemeType.Nice2010, InterpretationType.None, stage);
            bool rangesOk = false;
            // These ranges are the same, case for case, as the gate in
            // Ats2005InterpretationScheme; all bounds are inclusive.
            if (_patient.NormalValueSet == NormalValueSetType.Eccs)
            {
                if ((_patient.Age >= 18 && _patient.Age <= 85 && _patient.Height >= 130 && _patient.Height <= 200) ||
                     (_patient.Age >= 5 && _patient.Age <= 17 && _patient.Height >= 90 && _patient.Height <= 200))
                    rangesOk = true;
                if (!rangesOk)
                {
                    i.Value = InterpretationType.VitalStatisticsOutOfRange;
                    return i;
                }
            }
            else if (_patient.NormalValueSet == NormalValueSetType.EccsZapletal)
            {
                if ((_patient.Age >= 18 && _patient.Age <= 85 && _patient.Height >= 130 && _patient.Height <= 200) ||
                     (_patient.Age >= 6 && _patient.Age <= 17 && _patient.Height >= 115 && _patient.Height <= 180))
                    rangesOk = true;
                if (!rangesOk)
                {
                    i.Value = InterpretationType.VitalStatisticsOutOfRange;
                    return i;
                }
            }
            else if (_patient.NormalValueSet == NormalValueSetType.GliGlobal)
            {
                if (_patient.Age >= 5 && _patient.Age <= 95 && _patient.Height >= 50 && _patient.Height <= 250)
                    rangesOk = true;
                if (!rangesOk)
                {
                    i.Value = InterpretationType.VitalStatisticsOutOfRange;
                    return i;
                }
            }
            else if (_patient.NormalValueSet == NormalValueSetType.Gli)
            {
                if (_patient.Age >= 5 && _patient.Age <= 95 && _patient.Height >= 50 && _patient.Height <= 250)
                    rangesOk = true;
                if (!rangesOk)
                {
                    i.Value = InterpretationType.VitalStatisticsOutOfRange;
                    return i;
                }
            }
            else if (_patient.NormalValueSet == NormalValueSetType.Austrian)
            {
                // Any gender other than Male or Female fails the Austrian gate.
                if (_patient.Gender == Gender.Male)
                {
                    if ((_patient.Age >= 18 && _patient.Age <= 90 && _patient.Height >= 144 && _patient.Height <= 200)
                        || (_patient.Age >= 5 && _patient.Age <= 17 && _patient.Height >= 109 &&
                            _patient.Height <= 190))
                        rangesOk = true;
                }
                else if (_patient.Gender == Gender.Female)
                {
                    if ((_patient.Age >= 16 && _patient.Age <= 90 && _patient.Height >= 140 && _patient.Height <= 190)
                        || (_patient.Age >= 5 && _patient.Age <= 15 && _patient.Height >= 110 &&
                            _patient.Height <= 182))
                        rangesOk = true;
                }
                if (!rangesOk)
                {
                    i.Value = InterpretationType.VitalStatisticsOutOfRange;
                    return i;
                }
            }
            else
            {
                // A normal-value set not listed above gives NotEnoughInformation before any test
                // is read.
                i.Value = InterpretationType.NotEnoughInformation;
                return i;
            }

            // Forced values come from GetIndBestValues, and the relaxed test from GetBestTest may
            // be null.
            var fbc = new ForcedBestTestCalculator(_examination, ForcedBestCriteria.IndividualBest);
            var fvcBest = fbc.GetIndBestValues(stage, TestType.ForcedSpirometry) as SpirometryForcedTest;
            var vcBest = fbc.GetBestTest(stage, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;

            // Unlike Ats2005, a missing predicted FEV1/FVC does not stop the calculation, because
            // the judgement here uses fixed percentages.
            if (fvcBest == null || _predFev1 == null || _predFvc == null || _predVc == null)
            {
                i.Value = InterpretationType.NotEnoughInformation;
                return i;
            }

            // VC defaults to the forced FVC and is replaced by the relaxed VC when a relaxed test
            // exists.
            IMeasurement vc = fvcBest.GetMeasurement(SpirometryParameter.Fvc);
            if (vcBest != null)
                vc = vcBest.GetMeasurement(SpirometryParameter.Vc);
            IMeasurement fev1 = fvcBest.GetMeasurement(SpirometryParameter.Fev1);
            IMeasurement fev1Fvc = fvcBest.GetMeasurement(SpirometryParameter.Fev1Fvc);
            IMeasurement fvc = fvcBest.GetMeasurement(SpirometryParameter.Fvc);
            // Only VC, FEV1 and FVC must be present; the measured FEV1/FVC may be null.
            if (vc == null || fev1 == null || fvc == null)
            {
                i.Value = InterpretationType.NotEnoughInformation;
                return i;
            }
            double vcv = vc.Value;
            double fev1v = fev1.Value;
            // Vital capacity is the larger of VC and FVC; VC 3.1 and FVC 3.3 give 3.3.
            if (fvc.Value > vcv)
                vcv = fvc.Value;

            // FEV1 as a percentage of vital capacity. Example: FEV1 2.1 L / VC 3.5 L gives 60,
            // which counts as obstruction.
            double fev1VcPercent = 100.0 * (fev1v / vcv);

            // Below 70% FEV1/VC means obstruction, and a capacity also below 80% of predicted VC
            // adds restriction. At 70% or above, a low capacity gives only PossibleRestriction.
            // With predicted VC 4.0 the capacity limit is 3.2, so 3.0 counts as low.
            if (fev1VcPercent < 70)
            {
                // With predicted FEV1 3.0, an FEV1 of 2.4 (80%) is stage 1, 1.6 (53%) is stage 2
                // and 1.0 (33%) is stage 3; anything below 30% becomes stage 4, a grade beyond the
                // three listed.
                if (vcv < _predVc.Value * 0.80f)
                {
                    // I: mild, FEV1 >= 80 % fev1 pred
                    // II: moderate, 50 % <= FEV1 < 80 % fev1 pred
                    // III: severe, 30 % <= FEV1 < 50 % fev1 pred

                    if (fev1v >= _predFev1.Value * 0.80f)
                        i.Value = InterpretationType.Stage1MildObstructionRestriction;
                    else if (fev1v >= _predFev1.Value * 0.50)
                        i.Value = InterpretationType.Stage2ModerateObstructionRestriction;
                    else if (fev1v >= _predFev1.Value * 0.30f)
                        i.Value = InterpretationType.Stage3SevereObstructionRestriction;
                    else
                        i.Value = InterpretationType.Stage4VerySevereObstructionRestriction;
                }
                else
                {
                    // I: mild, FEV1 >= 80 % fev1 pred
                    // II: moderate, 50 % <= FEV1 < 80 % fev1 pred
                    // III: severe, 30 % <= FEV1 < 50 % fev1 pred

                    if (fev1v >= _predFev1.Value * 0.80f)
                        i.Value = InterpretationType.Stage1MildObstruction;
                    else if (fev1v >= _predFev1.Value * 0.50)
                        i.Value = InterpretationType.Stage2ModerateObstruction;
                    else if (fev1v >= _predFev1.Value * 0.30f)
                        i.Value = InterpretationType.Stage3SevereObstruction;
                    else
                        i.Value = InterpretationType.Stage4VerySevereObstruction;                    
                }
            }
            else if (vcv < _predVc.Value * 0.80f)
                i.Value = InterpretationType.PossibleRestriction;
            else
                i.Value = InterpretationType.NormalSpirometry;

            // Only the age and height gate and the data checks can end the method before this
            // point.
            return i;
        }
    }
}
