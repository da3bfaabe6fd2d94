/*
 * Builds the current database and a second one with the same factory and fills both with patients,
 * examinations and tests. It then merges the second database into the first through ImportEngine
 * with a database import source, and checks what was added and what was skipped. Merge drives the
 * engine in a fixed order: Initialise, wait for MergedDataReady, Start, then wait for Complete or
 * Error. The engine's status changes while the test thread waits, so WaitFor polls it. Both
 * database files sit in the TempDatabase folder, so Dispose removes both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Units;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.DataImport;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.SoftwareLink;
using SpiroConnect.Common.Validation;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnect.Tests.DataAccess;
using SpiroConnectPcSoftware.DataImport.Database;
using Xunit;

namespace SpiroConnect.Tests.DataImport
{
    /// <summary>
    /// Merge tool (J08): a second database made by the program is merged into the current one through
    /// DatabaseBulkDataImportSource and ImportEngine, wired as MergeToolViewModel and its import view
    /// model wire them.
    /// </summary>
    public class DatabaseMergeTests : TempDatabase
    {
        /// <summary>
        /// Exams in both databases use this one fixed time. This lets the tests check that a merged
        /// exam joins an existing exam only when both belong to the same patient.
        /// </summary>
        private static readonly DateTime SharedExamTime = new DateTime(2024, 3, 1, 9, 0, 0);

        /// <summary>
        /// Each call builds a fresh ExamService over new repositories from the given factory,
        /// starting from an empty examination list. The tests call it again after the merge to read
        /// back what is stored.
        /// </summary>
        private static ExamService Exams(IDatabaseFactory factory)
        {
            return new ExamService(factory.CreateExaminationRepository(), factory.CreateForcedTestRepository(),
                factory.CreateRelaxedTestRepository(), new List<IExamination>());
        }

        private static SpirometryExamination AddExam(ExamService exams, Patient patient, DateTime when, params ITest[] tests)
        {
            // Every test adds the patient to its repository before calling this method, and only
            // then is the patient's PatientId copied onto the exam.
            var exam = new SpirometryExamination { PatientId = patient.PatientId, DateTime = when, Patient = new ExamPatient(when, patient) };
            exams.AddExamination(exam);
            foreach (var test in tests)
            {
                // Each test is tied to the exam through the Id the exam holds after
                // AddExamination, so the exam has to be added before its tests.
                test.ExaminationId = exam.Id;
                exams.AddTest(exam, test);
            }
            return exam;
        }

        private static SpirometryForcedTest Forced(DateTime when, double fev1)
        {
            var test = new SpirometryForcedTest { DateTime = when };
            test.AddMeasurement(SpirometryParameter.Fev1, fev1);
            // FVC is set to FEV1 plus 0.8, so an FEV1 of 2.5 gives an FVC of 3.3.
            test.AddMeasurement(SpirometryParameter.Fvc, fev1 + 0.8);
            test.AddMeasurement(SpirometryParameter.Ev, 0.08);
            test.LiveData = new List<LiveDataPoint> { new LiveDataPoint(0, 0, 0), new LiveDataPoint(200, 400, 10) };
            return test;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 10 ms for up to 20000 ms. The final call to condition decides the
            // result, so a condition that turns true right at the limit still passes.
            while (!condition() && watch.ElapsedMilliseconds < 20000)
            {
                Thread.Sleep(10);
            }
            return condition();
        }

        /// <summary>
        /// The second database lives in the same folder under its own file name, so TempDatabase's
        /// Dispose deletes it too.
        /// </summary>
        private SqLiteDatabaseFactory OtherDatabase(out string otherPath)
        {
            otherPath = Path.Combine(Folder, "Other site.scd");
            var otherFactory = new SqLiteDatabaseFactory(otherPath, Resources);
            otherFactory.CreateDatabaseManager().CreateDatabase(otherPath);
            return otherFactory;
        }

        /// <summary>
        /// Merges the other database into the current one, checking the test count offered on the way.
        /// </summary>
        private ImportEngine Merge(string otherPath, int testsToMerge)
        {
            var settings = new SpiroConnectSettings();
            var source = new DatabaseBulkDataImportSource(otherPath, DatabasePath, Resources);
            // The validator does not require a patient number, and it reads heights in cm and
            // weights in kg.
            var validator = new PatientValidator(new DateTimeFormatter(settings.DisplaySettings.DateFormat, settings.DisplaySettings.DateSeparator),
                new LoggedPatientValidationNotifier(Resources), HeightUnit.Cm, WeightUnit.Kg) { IsPatientNumberRequired = false };
            // Patients go into the current database's repository, and exams and tests go through a
            // fresh ExamService on the same factory.
            var engine = new ImportEngine(source, new SoftwareLinkPatientImporter(Factory.CreatePatientRepository(), validator, true), Exams(Factory));

            engine.Initialise();
            Assert.True(WaitFor(() => engine.Status == ImportStatus.MergedDataReady), "merge data not ready: " + engine.Status);
            // Before Start, the engine must offer exactly the expected number of tests, and its
            // bulk progress must already read 100.
            Assert.Equal(testsToMerge, engine.TotalTestsToMerge);
            Assert.Equal(100, engine.BulkDataProgress);
            engine.Start();
            // Either end state stops the wait, so an error ends it early. The asserts that follow
            // then tell a failure apart through LastError and Status.
            Assert.True(WaitFor(() => engine.Status == ImportStatus.Complete || engine.Status == ImportStatus.Error));
            Assert.Null(engine.LastError);
            Assert.Equal(ImportStatus.Complete, engine.Status);
            return engine;
        }

        [Fact]
        public void MergeAddsNewPatientsExamsAndTestsAndSkipsThoseAlreadyPresent()
        {
            // The current database: Anna with one examination holding one forced test.
            var anna = NewPatient("Anna", "Smith", "P-1");
            Factory.CreatePatientRepository().Add(anna);
            AddExam(Exams(Factory), anna, SharedExamTime, Forced(SharedExamTime.AddMinutes(1), 2.5));

            // The other database: the same Anna and examination with that test plus a new one, and a
            // new patient Ben with a forced and a relaxed test.
            var otherFactory = OtherDatabase(out string otherPath);
            var otherAnna = NewPatient("Anna", "Smith", "P-1");
            var ben = NewPatient("Ben", "Jones", "P-7");
            ben.Gender = Gender.Male;
            ben.DateOfBirth = new DateTime(1961, 7, 2);
            otherFactory.CreatePatientRepository().Add(otherAnna);
            otherFactory.CreatePatientRepository().Add(ben);
            var otherExams = Exams(otherFactory);
            AddExam(otherExams, otherAnna, SharedExamTime, Forced(SharedExamTime.AddMinutes(1), 2.5), Forced(SharedExamTime.AddMinutes(2), 2.6));
            var relaxed = new SpirometryRelaxedTest { DateTime = new DateTime(2024, 4, 2, 11, 5, 0) };
            relaxed.AddMeasurement(SpirometryParameter.Vc, 4.1);
            AddExam(otherExams, ben, new DateTime(2024, 4, 2, 11, 0, 0), Forced(new DateTime(2024, 4, 2, 11, 1, 0), 3.1), relaxed);

            // Four tests are offered: Anna's two forced tests, and Ben's forced and relaxed tests.
            // The merge adds one new exam (Ben's) and three new tests (Anna's second test plus
            // Ben's two). Anna's first test, already present, is not added again.
            var engine = Merge(otherPath, 4);

            // Both patients count as imported, yet only P-1 and P-7 are stored afterwards. This
            // shows the second Anna was matched to the existing one rather than added twice.
            Assert.Equal(2, engine.SuccessfullyImportedPatents);
            Assert.Equal(1, engine.TotalNewExams);
            Assert.Equal(3, engine.TotalNewTests);
            var patients = Factory.CreatePatientRepository().GetAll().OrderBy(o => o.PatientNumber).ToList();
            Assert.Equal(new[] { "P-1", "P-7" }, patients.Select(o => o.PatientNumber));
            var exams = Exams(Factory);
            // GetByDate finds the exam at the shared time. After the merge, this exam still
            // belongs to the original Anna and holds FEV1 values 2.5 and 2.6 in time order.
            var annaExam = exams.GetPopulatedExaminationsById(exams.ExaminationRepository.GetByDate(SharedExamTime).Id, 0);
            Assert.Equal(anna.PatientId, annaExam.PatientId);
            Assert.Equal(new[] { 2.5, 2.6 }, annaExam.Tests.OrderBy(o => o.DateTime).Select(o => ((SpirometryForcedTest)o).GetMeasurement(SpirometryParameter.Fev1).Value));
            var benExam = exams.GetPopulatedExaminationsById(exams.ExaminationRepository.GetByDate(new DateTime(2024, 4, 2, 11, 0, 0)).Id, 0);
            Assert.Equal(patients[1].PatientId, benExam.PatientId);
            // Values are compared to 5 decimal places.
            Assert.Equal(3.1, ((SpirometryForcedTest)benExam.Tests.Single(o => o is SpirometryForcedTest)).GetMeasurement(SpirometryParameter.Fev1).Value, 5);
            Assert.Equal(4.1, ((SpirometryRelaxedTest)benExam.Tests.Single(o => o is SpirometryRelaxedTest)).GetMeasurement(SpirometryParameter.Vc).Value, 5);
        }

        [Fact]
        public void AnExamAtTheSameTimeAsAnotherPatientsStaysWithItsOwnPatient()
        {
            var anna = NewPatient("Anna", "Smith", "P-1");
            Factory.CreatePatientRepository().Add(anna);
            AddExam(Exams(Factory), anna, SharedExamTime, Forced(SharedExamTime.AddMinutes(1), 2.5));
            var otherFactory = OtherDatabase(out string otherPath);
            var ben = NewPatient("Ben", "Jones", "P-7");
            otherFactory.CreatePatientRepository().Add(ben);
            // Ben's exam has the same time as Anna's, although his test is a minute later than
            // hers.
            AddExam(Exams(otherFactory), ben, SharedExamTime, Forced(SharedExamTime.AddMinutes(2), 3.1));

            // Only one test is offered: Ben's forced test.
            Merge(otherPath, 1);

            var exams = Exams(Factory);
            var benId = Factory.CreatePatientRepository().GetAll().Single(o => o.PatientNumber == "P-7").PatientId;
            // Ben's only exam is found through his patient id and holds his test alone, and Anna's
            // exam keeps its single test. So the shared time did not join the two exams.
            var benExam = exams.GetPopulatedExaminationsById(exams.ExaminationRepository.GetByPatientId(benId).Single().Id, 0);
            Assert.Equal(3.1, ((SpirometryForcedTest)benExam.Tests.Single()).GetMeasurement(SpirometryParameter.Fev1).Value, 5);
            var annaExam = exams.GetPopulatedExaminationsById(exams.ExaminationRepository.GetByPatientId(anna.PatientId).Single().Id, 0);
            Assert.Single(annaExam.Tests);
        }
    }
}
