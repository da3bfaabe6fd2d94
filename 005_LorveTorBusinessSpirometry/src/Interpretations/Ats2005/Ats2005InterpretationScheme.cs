/*
 * Classifies one stage of a spirometry examination as normal, as restriction or as obstruction,
 * each with a severity grade. The constructor stores the patient, the examination and the
 * predicted values, and uses predicted FVC as predicted VC when VC is null or zero.
 * CalculateInterpretationForStage first checks the patient's age and height against the ranges for
 * the selected normal-value set. It then takes the best forced and relaxed results for the stage
 * and compares FEV1, as a percentage of vital capacity, with the predicted FEV1/FVC lower limit.
 * Finally it passes the measured FEV1 to one of two grading helpers.
 */
#region using

using System.Linq;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.NormalValues;

#endregion

namespace LorveTor.Business.Spirometry.Interpretations.Ats2005
{
    public class Ats2005InterpretationScheme : IInterpretationScheme
    {
        private readonly IPatient _patient;
        /// <summary>
        /// Predicted values; after construction _predVc may refer to the same object as _predFvc.
        /// </summary>
        private readonly NormalValue _predFvc;
        private readonly NormalValue _predFev1;
        private readonly NormalValue _predVc;
        private readonly NormalValue _predFev1Fvc;
        /// <summary>
        /// Source of the best tests used for the calculation; the exam argument of
        /// CalculateInterpretationForStage is only checked for a forced test at the stage.
        /// </summary>
        private readonly IExamination _examination;

        public InterpretationSchemeType SchemeType
        {
            get { return InterpretationSchemeType.Ats2005; }
        }

        /// <summary>
        /// Parameters arrive in the order FVC, FEV1, VC, FEV1/FVC; the factory passes them in that
        /// order.
        /// </summary>
        public Ats2005InterpretationScheme(IExamination examination, IPatient patient, NormalValue predFvc,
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
        /// The result starts as None and ends as either a reason code (VitalStatisticsOutOfRange,
        /// NotEnoughInformation) or a classification; every failed check returns at once.
        /// </summary>
        public Interpretation CalculateInterpretationForStage(SpirometryExamination exam, int stage)
        {
            var i = new Interpretation(InterpretationSchemeType.Ats2005, InterpretationType.None, stage);
            bool rangesOk = false;
            // All bounds are inclusive; a normal-value set not listed here gives
            // NotEnoughInformation before any test is read.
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
                // A gender other than Male or Female leaves rangesOk false, so the result is
                // VitalStatisticsOutOfRange; a 16-year-old female is checked against the adult
                // band, a 16-year-old male against the child band.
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
                i.Value = InterpretationType.NotEnoughInformation;
                return i;
            }

            // Forced values come from GetIndBestValues and the relaxed test from GetBestTest; a
            // null vcBest is allowed and changes both the VC measurement and the limit it is
            // compared with.
            var fbc = new ForcedBestTestCalculator(_examination, ForcedBestCriteria.IndividualBest);
            var fvcBest = fbc.GetIndBestValues(stage, TestType.ForcedSpirometry) as SpirometryForcedTest;
            var vcBest = fbc.GetBestTest(stage, TestType.RelaxedSpirometry) as SpirometryRelaxedTest;

            // _predVc can only be null here when _predFvc is also null, because of the constructor
            // fallback.
            if (fvcBest == null || _predFev1 == null || _predFvc == null || _predVc == null || _predFev1Fvc == null)
            {
                i.Value = InterpretationType.NotEnoughInformation;
                return i;
            }

            // Looks in the exam argument, not _examination, for at least one forced test at this
            // stage.
            if (exam.GetTests(TestType.ForcedSpirometry).OfType<SpirometryForcedTest>().Count(forcedTest => forcedTest.Stage == stage) == 0)
            {
                i.Value = InterpretationType.NotEnoughInformation;
                return i;
            }

            // VC defaults to the forced FVC and is replaced by the relaxed VC when a relaxed test
            // exists.
            IMeasurement vc = fvcBest.GetMeasurement(SpirometryParameter.Fvc);
            if (vcBest != null)
                vc = vcBest.GetMeasurement(SpirometryParameter.Vc);
            IMeasurement fvc = fvcBest.GetMeasurement(SpirometryParameter.Fvc);
            IMeasurement fev1 = fvcBest.GetMeasurement(SpirometryParameter.Fev1);
            IMeasurement fev1Fvc = fvcBest.GetMeasurement(SpirometryParameter.Fev1Fvc);
            if (fev1 == null || vc == null || fvc == null || fev1Fvc == null)
            {
                i.Value = InterpretationType.NotEnoughInformation;
                return i;
            }
            double vcValue = vc.Value;
            double fev1Value = fev1.Value;

            // The larger of VC and FVC is taken as vital capacity; relaxed VC 3.2 and FVC 3.4 give
            // 3.4.
            if (fvc.Value > vcValue)
                vcValue = fvc.Value;

            // A is FEV1 as a percentage of vital capacity, so the comparison with C treats the
            // lower limit as a percentage; FEV1 2.4 over 3.4 gives about 70.6.
            double A = (fev1Value / vcValue * 100.0);
            double C = _predFev1Fvc.LowerLimit;
            double D = _predVc.LowerLimit;
            // Without a relaxed test vcValue is the FVC, so it is checked against the predicted
            // FVC lower limit.
            if (vcBest == null) //in case VC is missing its compared with FVC
                D = _predFvc.LowerLimit;

            // A below C means obstruction whatever the VC; otherwise a VC below D means
            // restriction. Both grades use the predicted FEV1 value, not its lower limit.
            if (A >= C)
            {
                if (vcValue >= D)
                    i.Value = InterpretationType.NormalSpirometry;
                else
                    i.Value = CalculateRestrictionLevel(fev1Value, _predFev1);
            }
            else
                i.Value = CalculateObstructionLevel(fev1Value, _predFev1);

            return i;
        }

        /// <summary>
        /// FEV1 above 70% of predicted is mild, 60 to 70 moderate, 50 to 60 moderately severe, 35
        /// to 50 severe, below 35 very severe; exactly 70% counts as moderate. With predicted 3.0,
        /// an FEV1 of 1.9 (63%) is moderate.
        /// </summary>
        private InterpretationType CalculateObstructionLevel(double fev1Value, NormalValue predFev1)
        {
            if (fev1Value > predFev1.Value * 0.7f)
                return InterpretationType.MildObstruction;
            else if (fev1Value >= predFev1.Value * 0.6f)
                return InterpretationType.ModerateObstruction;
            else if (fev1Value >= predFev1.Value * 0.5)
                return InterpretationType.ModerateSevereObstruction;
            else if (fev1Value >= predFev1.Value * 0.35f)
                return InterpretationType.SevereObstruction;
            else
                return InterpretationType.VerySevereObstruction;
        }

        /// <summary>
        /// Same thresholds and boundaries as CalculateObstructionLevel, mapped to the restriction
        /// values.
        /// </summary>
        private InterpretationType CalculateRestrictionLevel(double fev1Value, NormalValue predFev1)
        {
            if (fev1Value > predFev1.Value * 0.7f)
                return InterpretationType.MildRestriction;
            else if (fev1Value >= predFev1.Value * 0.6f)
                return InterpretationType.ModerateRestriction;
            else if (fev1Value >= predFev1.Value * 0.5)
                return InterpretationType.ModerateSevereRestriction;
            else if (fev1Value >= predFev1.Value * 0.35f)
                return InterpretationType.SevereRestriction;
            else
                return InterpretationType.VerySevereRestriction;
        }
    }
}
