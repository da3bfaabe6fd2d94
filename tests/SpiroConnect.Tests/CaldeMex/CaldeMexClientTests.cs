/*
 * Drives the CaldeMex quality-control and PFT report clients against a local server and checks
 * both the JSON posted and the result returned. Exam builds one GLI examination with id 42,
 * holding two recorded trials and one excluded trial. Each test then reads server.LastSession,
 * LastReport or LastHeaders to see what arrived; a null there means no request reached the server.
 */
using System;
using System.Linq;
using System.Text;
using CaldeMex.PFT;
using CaldeMex.QC;
using CaldeMexServices;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using Xunit;

namespace SpiroConnect.Tests.CaldeMex
{
    public class CaldeMexClientTests
    {
        private static SpirometryForcedTest Trial(uint id, double fev1, double fvc, BestCriteria isBest)
        {
            // The timestamp's minute equals the id, so the trials' times run in id order.
            var test = new SpirometryForcedTest { Id = id, Stage = 0, IsBest = isBest, DateTime = new DateTime(2024, 3, 1, 10, (int)id, 0) };
            foreach (SpirometryParameter p in Enum.GetValues(typeof(SpirometryParameter)))
                test.AddMeasurement(p, p == SpirometryParameter.Fev1 ? fev1 : p == SpirometryParameter.Fvc ? fvc : p == SpirometryParameter.Fev1Fvc ? 100 * fev1 / fvc : 2.0);
            test.LiveData.Add(new LiveDataPoint(0, 0, 0));
            // The QC test below expects these two points to arrive as times 0 and 1.5 and flows 0
            // and 8.2.
            test.LiveData.Add(new LiveDataPoint(350, 820, 1500));
            return test;
        }

        private static SpirometryExamination Exam()
        {
            var patient = new Patient(NormalValueSetType.Gli)
            {
                PatientNumber = "P-1", DateOfBirth = DateTime.Today.AddYears(-50).AddDays(-73), Gender = Gender.Male,
                Height = 180, Weight = 80, EthnicOrigin = EthnicOrigin.GLI_Caucasian, Smoker = Smoker.ExSmoker, PackYears = 12
            };
            // Id 42 is what comes back as session_id and PID, and isAts2019 is what makes
            // analysis_mode "2019".
            var exam = new SpirometryExamination { Id = 42, Patient = patient, DateTime = new DateTime(2024, 3, 1), isAts2019 = true };
            exam.Tests.Add(Trial(7, 3.1, 4.0, BestCriteria.Fev1AndFvc));
            exam.Tests.Add(Trial(8, 2.9, 3.9, BestCriteria.None));
            // This trial has the highest FEV1 and FVC and is marked best. Because it is excluded,
            // it must stay out of what is posted.
            var excluded = Trial(9, 3.3, 4.2, BestCriteria.Fev1AndFvc);
            excluded.Excluded = true;
            exam.Tests.Add(excluded);
            return exam;
        }

        [Fact]
        public void QcSessionPostsTheBestTrialOfTheStageAndReturnsThePdf()
        {
            using (var server = new CaldeMexStandInServer("id", "secret"))
            {
                // The review adds the composite individual-best test (never recorded, id 0) to the examination.
                var exam = Exam();
                // The composite trial also beats trial 7, yet the single-trial assertion below
                // shows only the recorded trial 7 is posted.
                exam.Tests.Add(Trial(0, 3.3, 4.2, BestCriteria.IndividualBest));
                var result = new QualityControlClient("id", "secret", server.BaseAddress).PostSession(exam, 0);

                var session = server.LastSession;
                Assert.Equal("42", (string)session["session_id"]);
                Assert.Equal("2019", (string)session["analysis_mode"]);
                var trial = Assert.Single(session["trials"]);
                Assert.Equal(7, (int)trial["trial_id"]);
                Assert.Equal(new[] { 0.0, 1.5 }, trial["time"].Select(t => (double)t));
                Assert.Equal(new[] { 0.0, 8.2 }, trial["flow"].Select(t => (double)t));
                // Sorted, so the check does not depend on the order the parameters are sent in;
                // only these four names are posted.
                Assert.Equal(new[] { "FEV1", "FVC", "PEF", "TFE" }, trial["parameters"].Select(p => (string)p["name"]).OrderBy(n => n));
                Assert.Equal(3.1, result.session_result.best_trial_fev1);
                Assert.Equal("42", result.session_id);
                Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String(result.pdf)));
            }
        }

        [Fact]
        public void PftReportOfAnExamWithARelaxedTestSendsPatientAndPreValuesAndReturnsThePdf()
        {
            using (var server = new CaldeMexStandInServer("id", "secret"))
            {
                var exam = Exam();
                exam.Tests.Insert(0, new SpirometryRelaxedTest { Id = 6, Stage = 0, DateTime = exam.DateTime });
                // The client is given the locale "fr-MC", but the lang-pdf header carries only
                // "fr".
                var result = new PftReportClient("id", "secret", "fr-MC", server.BaseAddress).PostReport(exam);

                var report = server.LastReport;
                Assert.Equal("fr", server.LastHeaders["lang-pdf"]);
                Assert.Equal("42", (string)report["PID"]);
                Assert.Equal("M", (string)report["Gender"]);
                Assert.Equal("Caucasian", (string)report["Race"]);
                // ExSmoker is sent as "F".
                Assert.Equal("F", (string)report["Smoker"]);
                Assert.Equal(12, (int)report["Pack-years"]);
                // The patient is 50 years and 73 days old, about 50.2. The range allows for leap
                // years in the span.
                Assert.InRange((double)report["Age"], 50.15, 50.25);
                Assert.Equal(180.0, (double)report["Height"]);
                // No trial of a later stage exists, so the post value is sent as JSON null.
                Assert.True(report["POST_FVC"].Type == Newtonsoft.Json.Linq.JTokenType.Null);
                // The pre values come from trial 7 (3.1 / 4.0), not from the excluded trial 9.
                // Inserting the relaxed test first does not change this.
                Assert.Equal(3.1, (double)report["PRE_FEV1"]);
                Assert.Equal(4.0, (double)report["PRE_FVC"]);
                Assert.Equal("42", result.pid);
                Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String(result.pdf)));
            }
        }

        [Fact]
        public void WrongKeysComeBackAsTheClientsErrors()
        {
            using (var server = new CaldeMexStandInServer("id", "secret"))
            {
                // Assert.Throws needs the exact type Exception, not a subclass. Each service's
                // error text is surfaced in its own form.
                var qc = Assert.Throws<Exception>(() => new QualityControlClient("id", "wrong", server.BaseAddress).PostSession(Exam(), 0));
                Assert.Contains("Invalid API key", qc.Message);
                var pft = Assert.Throws<Exception>(() => new PftReportClient("id", "wrong", "en", server.BaseAddress).PostReport(Exam()));
                Assert.Equal("key : invalid name or key\n", pft.Message);
                // Nothing was recorded for the wrong key, so neither payload was accepted.
                Assert.Null(server.LastSession);
                Assert.Null(server.LastReport);
            }
        }

        [Fact]
        public void PftReportWithoutGenderIsRefusedBeforeSending()
        {
            using (var server = new CaldeMexStandInServer("id", "secret"))
            {
                var exam = Exam();
                exam.Patient.Gender = Gender.Unspecified;
                Assert.Throws<Exception>(() => new PftReportClient("id", "secret", "en", server.BaseAddress).PostReport(exam));
                // No headers were recorded at all, so the missing gender stopped the report inside
                // the client.
                Assert.Null(server.LastHeaders);
            }
        }
    }
}
