/*
 * Builds spirometry examinations and checks two printed outputs. The first test stores a
 * relaxed-only examination through the temporary database's repositories, reloads it populated,
 * and renders it with ExamPrintDocument into a PDF whose page count and page width are checked.
 * The second builds an in-memory forced examination with a relaxed test per stage and checks which
 * stage's VC the best-results table uses for the FVC minus VC row. Factory and Resources come from
 * the TempDatabase base class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.LungAge;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using PdfSharp.Pdf.IO;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnect.Results;
using SpiroConnectPcSoftware.Printing;
using SpiroConnect.Tests.DataAccess;
using Xunit;
using static SpiroConnect.Tests.BusinessSpirometry.SpirometryTestData;

namespace SpiroConnect.Tests.Printing
{
    /// <summary>
    /// J17: the examination report saved as a PDF. Forced blows bring the WPF z-score chart and
    /// the trend section reads WPF application properties, so this report has relaxed blows only
    /// and no trend (needs an X display: xvfb-run).
    /// </summary>
    public class ExamReportPdfTests : TempDatabase
    {
        [Fact]
        public void RelaxedExaminationReportIsOneA4Page()
        {
            // The service reads and writes through the temporary database's examination, forced
            // and relaxed test repositories.
            var examService = new ExamService(Factory.CreateExaminationRepository(), Factory.CreateForcedTestRepository(),
                Factory.CreateRelaxedTestRepository(), new List<IExamination>());
            var patient = new Patient(NormalValueSetType.Eccs)
            {
                FirstName = "Otto", LastName = "Berg", PatientNumber = "P-7", Gender = Gender.Male, DateOfBirth = new DateTime(1960, 6, 1),
                Height = 178, Weight = 82, EthnicOrigin = EthnicOrigin.Caucasian, Smoker = Smoker.ExSmoker, Factor = 1
            };
            // The patient is added before the examination, because PatientId is read from it right
            // after this call.
            Factory.CreatePatientRepository().Add(patient);
            var stored = new SpirometryExamination { Patient = patient, PatientId = patient.PatientId, DateTime = new DateTime(2026, 4, 2, 10, 0, 0) };
            examService.AddExamination(stored);
            // Two relaxed blows, VC 4.1 and 4.3 L; the VC also serves as a minute offset, so the
            // blows get distinct times (10:04:06 and 10:04:18).
            foreach (var vc in new[] { 4.1, 4.3 })
            {
                var blow = new SpirometryRelaxedTest { ExaminationId = stored.Id, DateTime = stored.DateTime.AddMinutes(vc), Stage = 0 };
                blow.AddMeasurement(SpirometryParameter.Vc, vc);
                // The curve: one slow breath out over 6 s, a point every 100 ms (ml, ml/s, ms).
                for (int ms = 0; ms <= 6000; ms += 100)
                {
                    // For VC 4.1 at 3000 ms: volume 4.1*1000*3000/6000 = 2050 ml, and the flow
                    // stays at (int)(4100/6) = 683 ml/s throughout.
                    blow.LiveData.Add(new LiveDataPoint((int)(vc * 1000 * ms / 6000), (int)(vc * 1000 / 6), ms));
                }
                foreach (SpirometryParameter parameter in Enum.GetValues(typeof(SpirometryParameter)))
                {
                    // Every parameter still without a value gets 1.0, so the report finds a
                    // measurement for each one.
                    if (blow.GetMeasurement(parameter) == null) blow.AddMeasurement(parameter, 1.0);
                }
                examService.AddTest(stored, blow);
            }
            var settings = new SpiroConnectSettings();
            settings.SpirometryPrintSettings.ShowTrend = false;
            // The examination is read back with its tests populated, filtered by the quality
            // bitfield from the default spirometry settings.
            var exam = (SpirometryExamination)examService.GetPopulatedExaminationsById(stored.Id, settings.SpirometrySettings.GetQualityBitfield());

            var document = new ExamPrintDocument(exam.Patient, exam, NormalValueSetFactory.Create(exam.Patient.NormalValueSet), settings, "SpiroConnect", "1.0", Resources);
            var pdf = PdfReader.Open(new MemoryStream(new PdfPrintDocumentCreator().Create(document, false)), PdfDocumentOpenMode.Import);

            Assert.Equal(1, pdf.PageCount);
            // 8.27 in * 72 = 595.44 points, the width of portrait A4.
            Assert.Equal(8.27 * 72, pdf.Pages[0].Width.Point, 0);
        }

        [Fact]
        public void EachPostStagesForcedRowsAreSetAgainstItsOwnRelaxedTest()
        {
            var exam = Exam(Man40(), false, Blow(1, 3.5, 4.5), Blow(2, 3.6, 4.5), Blow(3, 3.7, 4.5));
            // Each forced blow's stage is set to its Id minus one.
            foreach (var blow in exam.Tests) blow.Stage = (ushort)(blow.Id - 1);
            // One relaxed test per stage, with VC 4.4, 4.2 and 3.9 L, Ids 10 to 12 and times 10 to
            // 12 minutes after the examination.
            foreach (var (stage, vc) in new[] { (0, 4.4), (1, 4.2), (2, 3.9) })
            {
                var relaxed = new SpirometryRelaxedTest { Id = 10u + (uint)stage, Stage = (ushort)stage, DateTime = exam.DateTime.AddMinutes(10 + stage) };
                relaxed.AddMeasurement(SpirometryParameter.Vc, vc);
                exam.Tests.Add(relaxed);
            }
            var settings = new SpiroConnectSettings();
            // FVC minus VC is switched on so that the table gets that row.
            settings.SpirometrySettings.DisplayParameters[SpirometryParameter.FvcMinusVc] = true;
            var normalValueSet = NormalValueSetFactory.Create(exam.Patient.NormalValueSet);
            var compiler = new DisplayMeasurementCompiler(null, false, Resources, new ParameterFormatter(Resources, settings.DisplaySettings.FlowUnits, settings.SpirometrySettings.MvvFactor),
                new LungAgeCalculator(normalValueSet), normalValueSet, settings.SpirometrySettings, true);

            var table = BestResultsPrintTableBuilder.Build(TestType.ForcedSpirometry, exam, settings, compiler, Resources);

            // FVC 4.5 against the second post stage's VC of 3.9.
            var row = table.Rows.Single(r => r.Cells[0].Text == Resources.GetString("ParamFvcMinusVc"));
            // 4.5 - 3.9 = 0.60. Taking stage 0's VC of 4.4 would give 0.10, and stage 1's 4.2
            // would give 0.30.
            Assert.StartsWith("0.60", row.Cells[table.Columns.FindIndex(c => c.ID == BestResultTableColumns.ColumnResultPost2)].Text);
        }
    }
}
