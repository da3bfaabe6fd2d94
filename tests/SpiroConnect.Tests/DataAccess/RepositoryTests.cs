/*
 * Checks that what is written through the repositories reads back unchanged. The repositories come
 * from the inherited Factory over a temporary database. One patient goes through add, find by part
 * of a name, modify and delete. An examination is stored through ExamService with one forced and
 * one relaxed test, then read back both as a per-stage summary of test counts and as a populated
 * examination. A forced test stored without EV shows that the derived EV percentage exists only
 * when EV was written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using SpiroConnect.Common.DataServices;
using Xunit;

namespace SpiroConnect.Tests.DataAccess
{
    /// <summary>
    /// Patients, examinations and tests written and read back through the SQLite repositories.
    /// </summary>
    public class RepositoryTests : TempDatabase
    {
        [Fact]
        public void PatientIsAddedFoundByNameModifiedAndDeleted()
        {
            // The ethnic origin, smoking status and pack years asserted below are the values
            // NewPatient sets besides the names and number.
            var patients = Factory.CreatePatientRepository();
            var patient = NewPatient("Anna", "Smith", "P-1");

            patients.Add(patient);
            // "smi" finds "Smith", so Find matches part of the last name regardless of case.
            var found = patients.Find("smi").Single();
            Assert.Equal(patient.PatientId, found.PatientId);
            Assert.Equal(new[] { "Anna", "Smith", "P-1" }, new[] { found.FirstName, found.LastName, found.PatientNumber });
            Assert.Equal(EthnicOrigin.Caucasian, found.EthnicOrigin);
            Assert.Equal(Smoker.ExSmoker, found.Smoker);
            Assert.Equal(12, found.PackYears);

            found.LastName = "Brown";
            found.Height = 170.25f;
            patients.Modify(found);
            var modified = patients.GetById(patient.PatientId);
            Assert.Equal("Brown", modified.LastName);
            // 170.25 is exact as a float, so the height can be compared for equality after the
            // round trip.
            Assert.Equal(170.25f, modified.Height);
            Assert.Empty(patients.Find("Smith"));

            patients.Delete(modified);
            // After Delete, GetById gives null instead of throwing, and Find no longer lists the
            // patient under its new name.
            Assert.Null(patients.GetById(patient.PatientId));
            Assert.Empty(patients.Find("Brown"));
        }

        [Fact]
        public void ExaminationWithForcedAndRelaxedTestIsReadBackIntact()
        {
            var patient = NewPatient("Anna", "Smith", "P-2");
            Factory.CreatePatientRepository().Add(patient);
            // The examination is added before its tests, because AddExamination gives it the Id
            // that the tests then carry as ExaminationId.
            var examService = new ExamService(Factory.CreateExaminationRepository(), Factory.CreateForcedTestRepository(),
                Factory.CreateRelaxedTestRepository(), new List<IExamination>());
            var when = new DateTime(2024, 5, 6, 10, 30, 0);
            // The 165.5 height read back later comes from NewPatient through this ExamPatient
            // built at the exam time.
            var exam = new SpirometryExamination { PatientId = patient.PatientId, DateTime = when, ExamNotes = "after salbutamol", Patient = new ExamPatient(when, patient) };
            examService.AddExamination(exam);

            var forced = new SpirometryForcedTest { ExaminationId = exam.Id, DateTime = when.AddMinutes(1), Stage = 1, IsUserBest = true, ForceGoodQuality = true };
            forced.AddMeasurement(SpirometryParameter.Fev1, 2.85);
            forced.AddMeasurement(SpirometryParameter.Fvc, 3.5);
            forced.AddMeasurement(SpirometryParameter.Pef, 6.12);
            // Only EV 0.07 is stored. On reading, the test also carries an EV percentage of 2.0,
            // from 0.07 / 3.5 × 100.
            forced.AddMeasurement(SpirometryParameter.Ev, 0.07);
            forced.AddMeasurement(SpirometryParameter.TimeToPef, 0.09);
            forced.AddUnitDetails("SN1234", "2.10", "00:11:22:33:44:55");
            // Points are volume, flow and time, the order the read-back assertion splits them in.
            // The negative flow must survive.
            forced.LiveData = new List<LiveDataPoint> { new LiveDataPoint(0, 0, 0), new LiveDataPoint(120, 550, 10), new LiveDataPoint(350, -20, 20) };
            forced.PulseData = new List<uint> { 7, 9, 11 };
            var relaxed = new SpirometryRelaxedTest { ExaminationId = exam.Id, DateTime = when.AddMinutes(2), Stage = 0 };
            relaxed.AddMeasurement(SpirometryParameter.Vc, 3.6);
            relaxed.AddMeasurement(SpirometryParameter.Tv, 0.55);
            relaxed.AddMeasurement(SpirometryParameter.Fr, 14);
            relaxed.LiveData = new List<LiveDataPoint> { new LiveDataPoint(10, 20, 30) };
            examService.AddTest(exam, forced);
            examService.AddTest(exam, relaxed);

            var summary = (SpirometryExaminationSummary)examService.GetExamSummariesByPatientId(patient.PatientId).Single();
            // The counts read forced baseline, forced post, relaxed baseline and relaxed post. The
            // forced test's stage 1 counts as post and the relaxed test's stage 0 as baseline.
            Assert.Equal(new uint[] { 0, 1, 1, 0 }, new[] { summary.ForcedBaseTestCount, summary.ForcedPostTestCount, summary.RelaxedBaseTestCount, summary.RelaxedPostTestCount });

            var read = examService.GetPopulatedExaminationsById(exam.Id, 0);
            Assert.Equal(when, read.DateTime);
            Assert.Equal("after salbutamol", read.ExamNotes);
            Assert.Equal("Smith", read.Patient.LastName);
            Assert.Equal(165.5f, read.Patient.Height);
            var forcedRead = (SpirometryForcedTest)read.Tests.Single(t => t is SpirometryForcedTest);
            Assert.Equal(patient.PatientId, forcedRead.PatientId);
            Assert.Equal((ushort)1, forcedRead.Stage);
            Assert.Equal(2.85, forcedRead.GetMeasurement(SpirometryParameter.Fev1).Value, 5);
            Assert.Equal(6.12, forcedRead.GetMeasurement(SpirometryParameter.Pef).Value, 5);
            Assert.Equal(0.09, forcedRead.GetMeasurement(SpirometryParameter.TimeToPef).Value, 5);
            Assert.Equal(2.0, forcedRead.GetMeasurement(SpirometryParameter.EvPerc).Value, 5);
            Assert.True(forcedRead.IsUserBest);
            Assert.True(forcedRead.ForceGoodQuality);
            Assert.Equal(new[] { "SN1234", "2.10", "00:11:22:33:44:55" }, new[] { forcedRead.UnitSN, forcedRead.FirmwareVersion, forcedRead.DongleMAC });
            // Volumes, flows and times are joined in that order, so one assertion checks all three
            // series point by point.
            Assert.Equal(new[] { 0, 120, 350, 0, 550, -20, 0, 10, 20 },
                forcedRead.LiveData.Select(p => p.Volume).Concat(forcedRead.LiveData.Select(p => p.Flow)).Concat(forcedRead.LiveData.Select(p => p.Time)));
            Assert.Equal(new uint[] { 7, 9, 11 }, forcedRead.PulseData);
            var relaxedRead = (SpirometryRelaxedTest)read.Tests.Single(t => t is SpirometryRelaxedTest);
            Assert.Equal(3.6, relaxedRead.GetMeasurement(SpirometryParameter.Vc).Value, 5);
            Assert.Equal(0.55, relaxedRead.GetMeasurement(SpirometryParameter.Tv).Value, 5);
            Assert.Equal(14, relaxedRead.GetMeasurement(SpirometryParameter.Fr).Value, 5);
            Assert.Equal(30, relaxedRead.LiveData.Single().Time);
        }

        [Fact]
        public void AForcedTestStoredWithoutEvReadsBackWithoutMec()
        {
            var forcedTests = Factory.CreateForcedTestRepository();
            var forced = new SpirometryForcedTest { DateTime = new DateTime(2024, 5, 6, 11, 0, 0) };
            forced.AddMeasurement(SpirometryParameter.Fev1, 2.85);
            forced.AddMeasurement(SpirometryParameter.Fvc, 3.5);
            forcedTests.Add(forced);

            var read = (SpirometryForcedTest)forcedTests.GetById(forced.Id);
            Assert.Equal(3.5, read.GetMeasurement(SpirometryParameter.Fvc).Value, 5);
            // With no EV stored, no EV percentage is derived, and GetMeasurement returns null
            // instead of a zero value.
            Assert.Null(read.GetMeasurement(SpirometryParameter.EvPerc));
        }
    }
}
