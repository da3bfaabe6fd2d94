using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.LungAge;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnect.Results;
using SpiroConnectPcSoftware.ViewModels.Tests;
using SpiroConnect.Tests.DataAccess;
using Xunit;

namespace SpiroConnect.Tests.Examinations
{
    /// <summary>
    /// Reviewing a stored examination (J13): the tests it shows with their measured, predicted and
    /// z-score values, and the best and exclude choices made on them.
    /// </summary>
    public class ExamReviewTests : TempDatabase
    {
        private readonly SpiroConnectSettings settings = new SpiroConnectSettings();
        private readonly IPatientRepository patients;
        private readonly ExamService examService;

        public ExamReviewTests()
        {
            patients = Factory.CreatePatientRepository();
            examService = new ExamService(Factory.CreateExaminationRepository(), Factory.CreateForcedTestRepository(),
                Factory.CreateRelaxedTestRepository(), new List<IExamination>());
        }

        /// <summary>
        /// Stores an ECCS patient, an examination and one baseline forced test per FEV1/FVC pair
        /// (every other parameter 1.0) the way the live review does, and opens the examination again as the review does.
        /// </summary>
        private SpirometryExamination StoredExam(params double[] fev1AndFvc)
        {
            var patient = new Patient(NormalValueSetType.Eccs)
            {
                PatientNumber = "R1", FirstName = "Tom", LastName = "Hill", Gender = Gender.Male, EthnicOrigin = EthnicOrigin.Caucasian,
                Factor = 1, DateOfBirth = DateTime.Today.AddYears(-40).AddDays(-30), Height = 180, Weight = 80
            };
            patients.Add(patient);
            var exam = new SpirometryExamination { DateTime = DateTime.Now.AddHours(-1), PatientId = patient.PatientId, Patient = patient };
            examService.AddExamination(exam);
            for (var i = 0; i < fev1AndFvc.Length; i += 2)
            {
                var test = new SpirometryForcedTest { DateTime = exam.DateTime.AddMinutes(i), Stage = 0, ExaminationId = exam.Id };
                test.AddMeasurement(SpirometryParameter.Fev1, fev1AndFvc[i]);
                test.AddMeasurement(SpirometryParameter.Fvc, fev1AndFvc[i + 1]);
                test.AddMeasurement(SpirometryParameter.Fev1Fvc, fev1AndFvc[i] / fev1AndFvc[i + 1] * 100);
                foreach (SpirometryParameter parameter in Enum.GetValues(typeof(SpirometryParameter)))
                {
                    if (test.GetMeasurement(parameter) == null) test.AddMeasurement(parameter, 1.0);
                }
                examService.AddTest(exam, test);
            }
            return (SpirometryExamination)examService.GetPopulatedExaminationsById(exam.Id, settings.SpirometrySettings.GetQualityBitfield());
        }

        /// <summary>
        /// The review's test list (its constructor takes WPF's CollectionViewSource) made without
        /// its constructor, holding what the examination review gives it.
        /// </summary>
        private TestAsyncCollectionViewModel TestList(SpirometryExamination exam)
        {
            var compiler = Compiler(exam);
            var list = (TestAsyncCollectionViewModel)FormatterServices.GetUninitializedObject(typeof(TestAsyncCollectionViewModel));
            var fields = new Dictionary<string, object>
            {
                { "exam", exam }, { "dateTimeFormatter", new DateTimeFormatter(settings.DisplaySettings.DateFormat, settings.DisplaySettings.DateSeparator) },
                { "displayMeasurementCompiler", compiler }, { "predictedGraphDisplay", settings.SpirometrySettings.NormalValueGraphDisplay },
                { "resourceProvider", Resources }, { "settings", settings }
            };
            foreach (var field in fields)
            {
                typeof(TestAsyncCollectionViewModel).GetField(field.Key, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(list, field.Value);
            }
            typeof(CollectionViewModelBase<TestViewModel>).GetProperty("Collection").SetValue(list, new ObservableCollection<TestViewModel>());
            return list;
        }

        /// <summary>The compiler of the examination's rows, as the review makes it.</summary>
        private DisplayMeasurementCompiler Compiler(SpirometryExamination exam, bool valuesWithUnits = false)
        {
            var normalValueSet = NormalValueSetFactory.Create(exam.Patient.NormalValueSet);
            return new DisplayMeasurementCompiler(settings.SpirometrySettings.DisplayParameters, settings.SpirometrySettings.AlwaysDisplayFevx,
                Resources, new ParameterFormatter(Resources, settings.DisplaySettings.FlowUnits, settings.SpirometrySettings.MvvFactor),
                new LungAgeCalculator(normalValueSet), normalValueSet, settings.SpirometrySettings, valuesWithUnits);
        }

        [Fact]
        public void StoredForcedTestShowsMeasuredPredictedAndZScoreValues()
        {
            var exam = StoredExam(3.9, 4.8, 3.7, 4.6);
            var tests = exam.Tests.ToList();
            exam.Tests.Clear();
            var list = TestList(exam);
            var first = (ForcedSpirometryTestViewModel)list.AddTest(tests[0]);
            var second = (ForcedSpirometryTestViewModel)list.AddTest(tests[1]);
            // As when the list is filled: once the stage's tests are all in, their values are
            // compiled again against the stage's bests.
            list.RecalculateDisplayMeasurementsForStage(0);

            var fev1 = first.DisplayMeasurementCollection.Single(m => m.Parameter == SpirometryParameter.Fev1);
            var predicted = NormalValueSetFactory.Create(NormalValueSetType.Eccs).GetNormal(SpirometryParameter.Fev1, exam.Patient);
            Assert.Equal(3.9, fev1.RawValue.Value, 3);
            Assert.StartsWith("3.9", first.DisplayFev1);
            Assert.Equal(predicted.Value, double.Parse(fev1.NormalValue.Split(' ')[0], CultureInfo.CurrentCulture), 2);
            Assert.Equal((3.9 - predicted.Value) / predicted.SD, fev1.ZScoreValue.Value, 3);
            Assert.Equal(fev1.ZScoreValue.Value.ToString("f2"), fev1.ZScore);
            // The SD is the normal's own, also for a blow that is not the stage's best.
            Assert.Equal(predicted.SD.ToString("f2"), second.DisplayMeasurementCollection.Single(m => m.Parameter == SpirometryParameter.Fev1).SDvalue);

            // The z-score chart shows FEV1/FVC, FEV1 and FVC with the z-scores of the list.
            Assert.Contains(first.ZScoreChartViewModel.ChartData, p => p.Label == fev1.Name && Math.Abs(p.Value - fev1.ZScoreValue.Value) < 1e-9);

            // Given the rows of the examination's relaxed test too (VC above FEV1, EVC shown as
            // outside English), it shows the volumes: slow expiratory VC, VC and FVC.
            var relaxed = new SpirometryRelaxedTest { DateTime = exam.DateTime.AddMinutes(9), Stage = 0 };
            foreach (SpirometryParameter parameter in Enum.GetValues(typeof(SpirometryParameter)))
            {
                relaxed.AddMeasurement(parameter, parameter == SpirometryParameter.Vc ? 5.5 : parameter == SpirometryParameter.Evc ? 5.4 : 1.0);
            }
            settings.SpirometrySettings.DisplayParameters[SpirometryParameter.Evc] = true;
            var relaxedVm = list.AddTest(relaxed);
            list.RecalculateDisplayMeasurementsForStage(0);
            var rows = first.DisplayMeasurementCollection.Concat(relaxedVm.DisplayMeasurementCollection).ToList();
            first.ZScoreChartViewModel.SetChartData(rows, true);
            Assert.Equal(new[] { SpirometryParameter.Evc, SpirometryParameter.Vc, SpirometryParameter.Fvc }.Select(p => rows.First(m => m.Parameter == p))
                .Select(m => m.Name + " " + m.ZScoreValue), first.ZScoreChartViewModel.ChartData.Select(p => p.Label + " " + p.Value));
        }

        [Fact]
        public void APostStageWithoutABaselineForcedTestOrAnIcStillGivesItsRows()
        {
            var exam = StoredExam(3.9, 4.8);
            var post = (SpirometryForcedTest)exam.Tests.Single();
            var relaxed = new SpirometryRelaxedTest { DateTime = exam.DateTime.AddMinutes(9), Stage = 1 };
            relaxed.AddMeasurement(SpirometryParameter.Vc, 4.5);
            relaxed.AddMeasurement(SpirometryParameter.Evc, 4.4);
            relaxed.AddMeasurement(SpirometryParameter.Ivc, 4.0);
            settings.SpirometrySettings.DisplayParameters[SpirometryParameter.Evc] = true;
            settings.SpirometrySettings.DisplayParameters[SpirometryParameter.FvcMinusVc] = true;
            var compiler = Compiler(exam);

            // A post stage with a relaxed test and no baseline forced test: FVC 4.8 against VC 4.5.
            var forcedRows = compiler.Compile(post, null, post, post, null, relaxed, exam.Patient);
            Assert.Equal(0.3, forcedRows.Single(m => m.Parameter == SpirometryParameter.FvcMinusVc).RawValue.Value, 3);

            // Without an IC the EVC is set against the IVC: 4.4 is 10 % above 4.0.
            var relaxedRows = compiler.Compile(relaxed, relaxed, relaxed, relaxed, exam.Patient);
            Assert.StartsWith("10", relaxedRows.Single(m => m.Parameter == SpirometryParameter.Evc).PercentOfThisStageBest);

            // With units, the EVC's change from the previous best VC (4.4 against 4.5) is in millilitres.
            var withUnits = Compiler(exam, true).Compile(relaxed, relaxed, relaxed, relaxed, exam.Patient);
            Assert.Equal("-100 " + Resources.GetString("UnitsShortFormMilliLitres"), withUnits.Single(m => m.Parameter == SpirometryParameter.Evc).VariabilityVolume);
        }

        [Fact]
        public void BestAndExcludeChoicesAreStoredAndHoldWhenTheExamIsOpenedAgain()
        {
            var exam = StoredExam(4.0, 5.0, 3.6, 4.6, 4.2, 5.2);
            var chosen = exam.Tests[1];
            var excluded = (SpirometryForcedTest)exam.Tests[2];

            // What ExaminationReviewViewModel.SetBestTest and ExcludeTest write (the view model
            // itself needs WPF): the chosen test becomes the user best, the others of its stage
            // not, and the excluded test is marked; each change goes through the repository.
            foreach (var test in exam.Tests)
            {
                test.IsBest = test == chosen ? BestCriteria.UserBest : BestCriteria.None;
                test.IsUserBest = test == chosen;
                examService.ForcedTestRepository.Modify(test);
            }
            excluded.ForceGoodQuality = false;
            excluded.Excluded = true;
            examService.ForcedTestRepository.Modify(excluded);

            var reopened = (SpirometryExamination)examService.GetPopulatedExaminationsById(exam.Id, settings.SpirometrySettings.GetQualityBitfield());
            new ForcedBestTestCalculator(reopened, settings.SpirometrySettings.ForcedBestCriteria).SetBestTestForStage(0, false);

            Assert.Equal(new[] { false, true, false }, reopened.Tests.Select(t => t.IsUserBest));
            Assert.Equal(new[] { false, false, true }, reopened.Tests.Select(t => t.Excluded));
            Assert.Equal(BestCriteria.UserBest, reopened.Tests[1].IsBest);
            Assert.Equal(BestCriteria.None, reopened.Tests[0].IsBest);
        }
    }
}
