/*
 * Runs the spirometry business layer on small made-up examinations built with the shared test data
 * helpers. It covers best-test choice, ATS/ERS 2019 grading and repeatability, ATS 2021
 * interpretation, lung age, ECCS and NHANES predicted values, GLI table loading and LMS z-scores.
 * Each fact builds blows with Blow and wraps them in Exam with the patient from Man40. It then
 * runs one calculator or compiler and checks what that step leaves on the blows, the examination
 * or its result. Repeatability runs only after acceptability has been compiled on the same
 * examination.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Business.Spirometry.LungAge;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.Business.Spirometry.Reproducibility;
using LorveTor.Business.Spirometry.Settings;
using LorveTor.Business.Spirometry.TestAcceptibility;
using SpiroConnect.Results;
using Xunit;
using static SpiroConnect.Tests.BusinessSpirometry.SpirometryTestData;

namespace SpiroConnect.Tests.BusinessSpirometry
{
    public class BusinessSpirometryTests
    {
        [Fact]
        public void BestTestOfStageIsTheGoodBlowWithHighestFev1PlusFvc()
        {
            // Blows are given as number, FEV1 and FVC; FEV1 plus FVC is 7.0, 7.15, 7.0 and 8.2.
            // The slow-start blow would win on the sum alone, so only its quality flag keeps it
            // out.
            var first = Blow(1, 3.0, 4.0);
            var best = Blow(2, 3.2, 3.95);
            var third = Blow(3, 2.9, 4.1);
            var slowStart = Blow(4, 3.6, 4.6, AtsQualityFlags.SlowStart);
            // Only the chosen best carries a time to PEF. The combined test reading 0.08 shows
            // that timing comes from the best blow, while FEV1 3.2 and FVC 4.1 are the largest of
            // the good blows taken from different blows.
            best.GetMeasurement(SpirometryParameter.TimeToPef).Value = 0.08;
            var exam = Exam(Man40(), false, first, best, third, slowStart);

            // SetBestTestForStage marks the winner on its IsBest and returns a combined test for
            // stage 0, cast here to read its measurements.
            var combined = new ForcedBestTestCalculator(exam, ForcedBestCriteria.Fev1AndFvc).SetBestTestForStage(0, false) as SpirometryForcedTest;

            Assert.Equal(BestCriteria.Fev1AndFvc, best.IsBest);
            Assert.All(new[] { first, third, slowStart }, t => Assert.Equal(BestCriteria.None, t.IsBest));
            Assert.Equal(3.2, combined.GetMeasurement(SpirometryParameter.Fev1).Value, 3);
            Assert.Equal(4.1, combined.GetMeasurement(SpirometryParameter.Fvc).Value, 3);
            Assert.Equal(0.08, combined.GetMeasurement(SpirometryParameter.TimeToPef).Value, 3);
        }

        [Fact]
        public void Ats2019GradingCountsAcceptableBlowsAndACoughCostsFev1Only()
        {
            // Only this third blow is flagged for a possible cough. It stays acceptable for FVC
            // but not for FEV1, so FEV1 is graded on two acceptable blows (B) while FVC keeps
            // three (A).
            var coughed = Blow(3, 2.90, 3.90, AtsQualityFlags.GoodBlow | AtsQualityFlags.PossibleCough);
            var exam = Exam(Man40(), true, Blow(1, 3.00, 4.00), Blow(2, 2.95, 3.95), coughed);

            // Compile writes the grades onto the examination and the per-parameter accept flags
            // onto each blow.
            new ExaminationTestAcceptibilityCriteriaCompiler().Compile(exam, 40);

            Assert.Equal('B', exam.Fev1Grade[0]);
            Assert.Equal('A', exam.FvcGrade[0]);
            Assert.Equal(4u, coughed.Fev1AcceptFlag);
            Assert.Equal(1u, coughed.FvcAcceptFlag);
        }

        /// <summary>
        /// Builds three blows with FEV1 3.00, 2.95 and 2.90 and the given FVCs, and compiles
        /// acceptability before repeatability. It returns the one result for the single stage under
        /// the ATS/ERS 2019 criteria.
        /// </summary>
        private static ReproducibilityResult Repeatability(double secondFvc, double thirdFvc)
        {
            var exam = Exam(Man40(), true, Blow(1, 3.00, 4.00), Blow(2, 2.95, secondFvc), Blow(3, 2.90, thirdFvc));
            new ExaminationTestAcceptibilityCriteriaCompiler().Compile(exam, 40);
            var criteria = new ReproducibilityCriteriaFactory().Create(AcceptanceCriteriaTypes.ATSERS2019, null, 40, FlowUnit.Lps, "l/s", new KeyResourceProvider());
            return new ExaminationReproducibilityCriteriaCompiler(criteria).Compile(exam).Single();
        }

        [Fact]
        public void RepeatabilityIsMetWhenTheTwoLargestFvcAndFev1LieWithin150ml()
        {
            // FVCs 4.00 and 3.95 differ by 50 ml, as do FEV1s 3.00 and 2.95, so both spreads lie
            // within 150 ml.
            var result = Repeatability(3.95, 3.90);

            Assert.Equal(ReproducibilityCriteriaResultType.CriteriaMet, result.ResultType);
            Assert.Empty(result.MessageList);
        }

        [Fact]
        public void RepeatabilityFailsWhenTheFvcSpreadExceeds150ml()
        {
            // The two largest FVCs, 4.00 and 3.70, are 300 ml apart, so the FVC message appears
            // even though FEV1 still spreads by only 50 ml.
            var result = Repeatability(3.70, 3.60);

            Assert.Equal(ReproducibilityCriteriaResultType.CriteriaNotMet, result.ResultType);
            Assert.Contains(result.MessageList, m => m.MessageID == "ReproducabilityCriteria_NotMetFVC");
        }

        /// <summary>
        /// Interprets a single blow under the ATS 2021 scheme for stage 0, against the normal
        /// values of the patient's own set.
        /// </summary>
        private static InterpretationType Ats2021(double fev1, double fvc)
        {
            var patient = Man40();
            var exam = Exam(patient, false, Blow(1, fev1, fvc));
            var normalValues = NormalValueSetFactory.Create(patient.NormalValueSet).CreateList(patient);
            var scheme = new InterpretationSchemeFactory(exam, InterpretationSchemeType.Ats2021, patient, normalValues).Create();
            return scheme.CalculateInterpretationForStage(exam, 0).Value;
        }

        [Fact]
        public void Ats2021InterpretationIsNormalForPredictedValuesAndObstructionForALowRatio()
        {
            // 4.0/5.0 gives a ratio of 0.80. 2.5/4.6 is about 0.54, with FEV1 also well under the
            // predicted value, and this is graded as moderate obstruction.
            Assert.Equal(InterpretationType.NormalSpirometry, Ats2021(4.0, 5.0));
            Assert.Equal(InterpretationType.ModerateObstruction, Ats2021(2.5, 4.6));
        }

        [Fact]
        public void LungAgeIsTheWholeYearAtWhichPredictedFev1FallsToTheMeasuredOne()
        {
            // ECCS men: predicted FEV1 = 4.30 * 1.80 - 0.029 * age - 2.49, which falls to 3.50 at 60.3 years,
            // so 61 is the first whole year at or below the measured 3.50.
            var patient = Man40();
            var lungAge = new LungAgeCalculator(NormalValueSetFactory.Create(patient.NormalValueSet)).Calculate(patient, Blow(1, 3.50, 4.5));

            Assert.Equal(61, lungAge);
        }

        [Fact]
        public void EccsGivesTheMensPredictedValuesAndLowerLimits()
        {
            var normalValues = new EccsNormalValueSet().CreateList(Man40());

            var fvc = normalValues.GetNormalValue(SpirometryParameter.Fvc);
            var fev1 = normalValues.GetNormalValue(SpirometryParameter.Fev1);
            // With height 1.8 and age 40, FVC is 10.368 - 1.04 - 4.34 = 4.988 and FEV1 is 7.74 -
            // 1.16 - 2.49 = 4.09. Their lower limits lie a fixed 1.0 and 0.84 below.
            Assert.Equal(5.76 * 1.8 - 0.026 * 40 - 4.34, fvc.Value, 3);
            Assert.Equal(fvc.Value - 1.0, fvc.LowerLimit, 3);
            Assert.Equal(4.30 * 1.8 - 0.029 * 40 - 2.49, fev1.Value, 3);
            Assert.Equal(fev1.Value - 0.84, fev1.LowerLimit, 3);
        }

        [Fact]
        public void NhanesGivesEachEthnicGroupItsOwnHankinsonEquations()
        {
            // Hankinson et al. 1999: intercept + age + age² + height² coefficients of each group.
            Patient Nhanes(Gender gender, EthnicOrigin origin, int age, float height) => new Patient(NormalValueSetType.Nhanes)
            {
                Gender = gender, EthnicOrigin = origin, DateOfBirth = DateTime.Today.AddYears(-age).AddDays(-30), Height = height
            };
            // The Nhanes helper moves the birth date 30 days before the anniversary, so the age
            // worked out from it is the whole number given. Heights enter squared in centimetres,
            // and 1600 is 40 squared.
            var set = new NHanesNormalValueSet();

            var mexicanMan = Nhanes(Gender.Male, EthnicOrigin.Hispanic, 40, 180);
            // Each group keeps its own terms. The Hispanic man has no age-squared term, the girl's
            // FEV1 rises with age, and the adult women both subtract an age-squared term.
            Assert.Equal(0.6306 - 0.02928 * 40 + 0.00015104 * 180 * 180, set.GetNormal(SpirometryParameter.Fev1, mexicanMan).Value, 3);
            var blackWoman = Nhanes(Gender.Female, EthnicOrigin.AfroCaribbean, 40, 165);
            Assert.Equal(0.3433 - 0.01283 * 40 - 0.000097 * 1600 + 0.00010846 * 165 * 165, set.GetNormal(SpirometryParameter.Fev1, blackWoman).Value, 3);
            var mexicanGirl = Nhanes(Gender.Female, EthnicOrigin.Hispanic, 15, 160);
            Assert.Equal(-0.9641 + 0.0649 * 15 + 0.00012154 * 160 * 160, set.GetNormal(SpirometryParameter.Fev1, mexicanGirl).Value, 3);
            var caucasianWoman = Nhanes(Gender.Female, EthnicOrigin.Caucasian, 40, 165);
            // A parameter other than FEV1: 2.367 - 0.7616 - 0.32 + 1.9009 gives about 3.186.
            Assert.Equal(2.367 - 0.01904 * 40 - 0.0002 * 1600 + 0.00006982 * 165 * 165, set.GetNormal(SpirometryParameter.Fef2575, caucasianWoman).Value, 3);
        }

        [Fact]
        public void DisplayIndexIsTheParametersOwnNotThatOfTheEntryAtItsEnumPosition()
        {
            // FEV1 must give its own display index, 4, not the index of the entry that sits at
            // FEV1's enum position.
            Assert.Equal(4, ParameterProperties.GetDisplayIndex(SpirometryParameter.Fev1));
        }

        /// <summary>
        /// Loads a GLI set's tables by invoking its private fillData through reflection. This
        /// avoids GetNormal, which the z-score fact notes reads WPF's Application.
        /// </summary>
        private static DataSet FillData(INormalValueSet set, [CallerFilePath] string source = "")
        {
            // The folder is resolved from this file's own path, taken from CallerFilePath and four
            // levels up, so the tables are found whatever the working directory.
            GliTableFile.Folder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "../../../../shared/data/gli"));
            return (DataSet)set.GetType().GetMethod("fillData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(set, null);
        }

        [Fact]
        public void GliFillDataGivesTheRowsGetNormalSelects()
        {
            var gli = FillData(new GliNormalValueSet());
            // Picks the male FEV1 test row, then its intercept coefficients, then the lookup row
            // for the largest tabulated age not above 40.6. For age 40.6 that is the 40.5 row.
            var fev1 = gli.Tables["GLI_Test"].Select("gender='M'").Single(r => r.ItemArray[1].ToString().ToUpper() == "FEV1");
            var intercept = gli.Tables["GLI_Coefficient"].Select("coefName = 'INTERCEPT' AND testID=" + fev1.ItemArray[0]).Single();
            var lookup = gli.Tables["GLI_Lookup"].Select("age <= 40.6 AND testID=" + fev1.ItemArray[0], "age desc")[0];
            Assert.Equal(new object[] { 0.8866, -10.342, -2.3268 }, intercept.ItemArray.Skip(2));
            Assert.Equal(new object[] { 40.5, 0.0, 0.068, -0.0595 }, lookup.ItemArray.Skip(1));
            // Female FEV075 is matched by its exact name, unlike FEV1 above, which is compared in
            // upper case.
            Assert.True((int)gli.Tables["GLI_Test"].Select("gender='F'").Single(r => (string)r.ItemArray[1] == "FEV075").ItemArray[0] > 10);

            var global = FillData(new GliGlobalNormalValueSet());
            var fev1Fvc = global.Tables["GLI_Test"].Select("gender='F'").Single(r => r.ItemArray[1].ToString().ToUpper() == "FEV1FVC");
            var age = global.Tables["GLI_Coefficient"].Select("coefName = 'AGE' AND testID=" + fev1Fvc.ItemArray[0]).Single();
            Assert.Equal(new object[] { -0.9920, -0.0461306, 0.144358 }, age.ItemArray.Skip(2));
            Assert.Equal(6, global.Tables["GLI_Test"].Rows.Count);
        }

        [Fact]
        public void GliZScoresFollowTheLmsFormulaForVolumesAndForTheRatiosTheSetsScaleBy100()
        {
            // L, M and S as the GLI sets hand them on (their GetNormal reads WPF's Application):
            // as computed for FEV1, times 100 for FEV1/FVC, a percentage.
            var fev1 = new NormalValue(SpirometryParameter.Fev1, 3.2, 2.5, 3.9, 0, 1.2, 3.2, 0.12);
            // Ratio L, M and S arrive multiplied by 100. The expected value divides them back: 76
            // against M 80 with L 5 and S 0.07 gives (0.95^5 - 1)/0.35, about -0.646.
            var ratio = new NormalValue(SpirometryParameter.Fev1Fvc, 80, 70, 90, 0, 100 * 5.0, 100 * 0.80, 100 * 0.07);

            // The LMS z-score is ((measured/M)^L - 1)/(L*S). For 3.0 against M 3.2 with L 1.2 and
            // S 0.12 this is about -0.517.
            Assert.Equal((Math.Pow(3.0 / 3.2, 1.2) - 1) / (1.2 * 0.12),
                ZScoreCalculator.CalculateZScore(new SpirometryMeasurement(SpirometryParameter.Fev1, 3.0), fev1).Value, 6);
            Assert.Equal((Math.Pow(0.76 / 0.80, 5.0) - 1) / (5.0 * 0.07),
                ZScoreCalculator.CalculateZScore(new SpirometryMeasurement(SpirometryParameter.Fev1Fvc, 76), ratio).Value, 6);
        }
    }
}
