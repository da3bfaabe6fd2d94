/*
 * Checks the Excel exporters against examinations written through the real repositories into the
 * temporary database of the base class, then reopens each saved workbook with ClosedXML and reads
 * back sheet names and label/value pairs. StoreExamination stores a patient, an examination and
 * its forced blows through ExamService, then returns the examination as loaded back, so the
 * exporters see stored data rather than the objects built here. ValueBeside finds a value by its
 * localised label in column A. The multi-sheet test calls Start, then AddSheet for each
 * examination, then Finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.TestAcceptibility;
using LorveTor.Common;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using SpiroConnect.Common.DataServices;
using SpiroConnect.Common.Settings;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnectPcSoftware.ExamExports.Excel;
using SpiroConnect.Tests.DataAccess;
using Xunit;

namespace SpiroConnect.Tests.Exports
{
    /// <summary>
    /// J18 and J19: examinations stored through the program's repositories are exported to Excel
    /// and the workbook is read back with ClosedXML.
    /// </summary>
    public class ExcelExportTests : TempDatabase
    {
        /// <summary>
        /// Default settings; their quality bitfield is used both to load the tests back and by the
        /// exporters.
        /// </summary>
        private readonly SpiroConnectSettings settings = new SpiroConnectSettings();
        private readonly ExamService examService;

        public ExcelExportTests()
        {
            // Built on repositories from the base class's Factory, starting with an empty
            // examination list.
            examService = new ExamService(Factory.CreateExaminationRepository(), Factory.CreateForcedTestRepository(),
                Factory.CreateRelaxedTestRepository(), new List<IExamination>());
        }

        /// <summary>Stores a patient and an examination of three forced blows, then loads it back.</summary>
        private SpirometryExamination StoreExamination(string patientNumber, DateTime when, params double[] fev1s)
        {
            var patient = new Patient(NormalValueSetType.Eccs)
            {
                FirstName = "Anna", LastName = "Smith", PatientNumber = patientNumber, Gender = Gender.Female,
                DateOfBirth = new DateTime(1970, 3, 15), Height = 165, Weight = 60, EthnicOrigin = EthnicOrigin.Caucasian,
                Smoker = Smoker.NonSmoker, Factor = 1
            };
            // Stored first so the examination below can refer to the patient by PatientId.
            Factory.CreatePatientRepository().Add(patient);

            var exam = new SpirometryExamination { Patient = patient, PatientId = patient.PatientId, DateTime = when };
            // Added before its tests because each blow takes exam.Id as its ExaminationId.
            examService.AddExamination(exam);
            for (int i = 0; i < fev1s.Length; i++)
            {
                // Blows lie a minute apart after the examination time, so time order is argument
                // order.
                var blow = new SpirometryForcedTest { ExaminationId = exam.Id, DateTime = when.AddMinutes(i + 1), Stage = 0 };
                blow.AddMeasurement(SpirometryParameter.Fev1, fev1s[i]);
                blow.AddMeasurement(SpirometryParameter.Fvc, fev1s[i] + 0.8);
                // FVC is FEV1 + 0.8 and the ratio is in percent: 3.12 gives FVC 3.92 and FEV1/FVC
                // about 79.6.
                blow.AddMeasurement(SpirometryParameter.Fev1Fvc, fev1s[i] / (fev1s[i] + 0.8) * 100);
                blow.AddMeasurement(SpirometryParameter.Pef, 7.5);
                // A device sends every parameter; the ones this test does not look at are 1.
                foreach (SpirometryParameter parameter in Enum.GetValues(typeof(SpirometryParameter)))
                {
                    // Only parameters still missing get 1.0, so the four values set above stay.
                    if (blow.GetMeasurement(parameter) == null) blow.AddMeasurement(parameter, 1.0);
                }
                examService.AddTest(exam, blow);
            }

            return (SpirometryExamination)examService.GetPopulatedExaminationsById(exam.Id, settings.SpirometrySettings.GetQualityBitfield());
        }

        /// <summary>The text in column B of the first row whose column A holds the label.</summary>
        private static string ValueBeside(IXLWorksheet sheet, string label)
        {
            // First throws when no row carries the label, so a missing label fails the test
            // instead of yielding an empty string.
            return sheet.RowsUsed().First(r => r.Cell(1).GetString() == label).Cell(2).GetString();
        }

        [Fact]
        public void OneExaminationIsWrittenWithItsPatientAndBestValues()
        {
            // FEV1 + FVC per blow: 2.91 + 3.71 = 6.62, 3.12 + 3.92 = 7.04, 3.05 + 3.85 = 6.90, so
            // the middle blow is best.
            var exam = StoreExamination("P-42", new DateTime(2026, 3, 5, 14, 7, 9), 2.91, 3.12, 3.05);
            var file = Path.Combine(Folder, ExcelExaminationExporter.GetReportFileName(exam) + ".xlsx");

            new ExcelExaminationExporter(settings, Resources).Export(file, exam, NormalValueSetFactory.Create(exam.Patient.NormalValueSet), false);

            using (var workbook = new XLWorkbook(file))
            {
                var sheet = workbook.Worksheet(1);
                // The sheet is named from the examination time as yyyy-MM-dd_HH-mm-ss.
                Assert.Equal("2026-03-05_14-07-09", sheet.Name);
                Assert.Equal("P-42", ValueBeside(sheet, Resources.GetString("PatientID")));
                // Contains, because the name cell may hold more than the last name.
                Assert.Contains("Smith", ValueBeside(sheet, Resources.GetString("Name")));
                // The best forced blow is the one with the largest FEV1 + FVC.
                Assert.StartsWith("3.12", ValueBeside(sheet, Resources.GetString("ParamFev1")));
            }
        }
    
        [Fact]
        public void SeveralExaminationsGoIntoOneSheetEach()
        {
            var first = StoreExamination("P-1", new DateTime(2026, 1, 10, 9, 0, 0), 2.50, 2.60);
            var second = StoreExamination("P-2", new DateTime(2026, 2, 20, 16, 30, 0), 3.40, 3.30);
            var file = Path.Combine(Folder, "Spirometry Reports.xlsx");

            // As the examination selection does it: tests in time order and acceptability
            // compiled before each sheet is added.
            using (var exporter = new ExcelExaminationMultisheetExporter(settings, Resources))
            {
                exporter.Start();
                foreach (var exam in new[] { first, second })
                {
                    exam.Tests = exam.Tests.OrderBy(o => o.DateTime).ToList();
                    new ExaminationTestAcceptibilityCriteriaCompiler().Compile(exam, (uint)exam.Patient.Age);
                    exporter.AddSheet(exam, NormalValueSetFactory.Create(exam.Patient.NormalValueSet));
                }
                exporter.Finish(file, false);
            }

            using (var workbook = new XLWorkbook(file))
            {
                // Sheets appear in the order AddSheet was called.
                Assert.Equal(new[] { "2026-01-10_09-00-00", "2026-02-20_16-30-00" }, workbook.Worksheets.Select(o => o.Name));
                Assert.Equal("P-1", ValueBeside(workbook.Worksheet(1), Resources.GetString("PatientID")));
                // First exam: 2.50 + 3.30 = 5.80 against 2.60 + 3.40 = 6.00, so the later blow
                // wins.
                Assert.StartsWith("2.60", ValueBeside(workbook.Worksheet(1), Resources.GetString("ParamFev1")));
                Assert.Equal("P-2", ValueBeside(workbook.Worksheet(2), Resources.GetString("PatientID")));
                // Second exam: 3.40 + 4.20 = 7.60 against 3.30 + 4.10 = 7.40, so here the earlier
                // blow wins.
                Assert.StartsWith("3.40", ValueBeside(workbook.Worksheet(2), Resources.GetString("ParamFev1")));
            }
        }
    }
}
