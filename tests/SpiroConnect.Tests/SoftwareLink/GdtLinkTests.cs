/*
 * Runs the GDT software link against a temporary database. The startup test writes a patient file
 * of GDT records, imports it through SoftwareLinkStartupProcessor into the patient repository, and
 * expects the file to be deleted. A second test round-trips a GLI Global ethnic origin through
 * GdtPatientWriter and GdtPatientReader. The shutdown test has SoftwareLinkShutdownProcessor write
 * a result file beside the patient file and parses it back into GdtLine records. The last test
 * shows that a malformed line aborts the import, storing nothing and keeping the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.Common;
using LorveTor.Common.DateFormatting;
using LorveTor.Common.Logging;
using LorveTor.Common.Patterns;
using SpiroConnect.Common.DataAccess;
using SpiroConnect.Common.Settings;
using SpiroConnect.Common.SoftwareLink;
using SpiroConnect.Common.Validation;
using SpiroConnect.DataAccess.SqLite;
using SpiroConnectPcSoftware.SoftwareLink;
using SpiroConnectPcSoftware.SoftwareLink.Gdt;
using SpiroConnectPcSoftware.SoftwareLink.Generic;
using SpiroConnect.Tests.DataAccess;
using Xunit;

namespace SpiroConnect.Tests.SoftwareLink
{
    /// <summary>
    /// A software-link run: the GDT patient file is imported into a new database at start (J02)
    /// and the examination is written back as a GDT result file on exit (J03); the PDF report and
    /// the flow-volume images of the exit need WPF and are not made here.
    /// </summary>
    public class GdtLinkTests : TempDatabase
    {
        /// <summary>
        /// The same path is handed to the link for import and for export, so the result file lands
        /// in the same temporary folder.
        /// </summary>
        private readonly string patientFile;
        private readonly IPatientRepository patients;

        public GdtLinkTests()
        {
            patientFile = Path.Combine(Folder, "pat.gdt");
            patients = Factory.CreatePatientRepository();
        }

        /// <summary>A GDT record: three-digit length (with CR LF), four-digit code, value.</summary>
        private static string Line(string code, string value)
        {
            // Line("3101", "Smith") gives 4 + 5 + 5 = 14, written as "014"; the 5 counts the three
            // length digits plus CR LF, so the length covers the whole record.
            return (code.Length + value.Length + 5).ToString("D3") + code + value + "\r\n";
        }

        private void WritePatientFile(params string[] lines)
        {
            File.WriteAllText(patientFile, string.Concat(lines), Encoding.ASCII);
        }

        private SoftwareLinkStartupProcessor CreateStartupProcessor()
        {
            // Smoker status is required, and dates use the European day/month/year order with
            // slashes.
            var validator = new PatientValidator(new DateTimeFormatter(DateDisplayFormat.European, DateDisplaySeparator.Slash),
                new LoggedPatientValidationNotifier(Resources)) { IsSmokerRequired = true };
            var importer = new SoftwareLinkPatientImporter(patients, validator, false);
            return new SoftwareLinkStartupProcessor(new GenericSoftwareLink(patientFile, null), importer, Resources);
        }

        [Fact]
        public void PatientFileIsImportedIntoTheDatabaseAndConsumed()
        {
            // Record type 6301, then patient number, surname, first name, birth date (ddMMyyyy),
            // gender, height, weight, and two 6227 records carrying smoker and origin as
            // key=value.
            WritePatientFile(Line("8000", "6301"), Line("3000", "P-77"), Line("3101", "Smith"), Line("3102", "Anna"),
                Line("3103", "15031970"), Line("3110", "2"), Line("3622", "165.5"), Line("3623", "60"),
                Line("6227", "Smoker=ExSmoker"), Line("6227", "EthnicOrigin=Caucasian"));

            var imported = CreateStartupProcessor().Run();

            var stored = patients.GetByPatientNumber("P-77");
            Assert.NotNull(imported);
            Assert.NotNull(stored);
            Assert.Equal(new[] { "Anna", "Smith" }, new[] { stored.FirstName, stored.LastName });
            Assert.Equal(new DateTime(1970, 3, 15), stored.DateOfBirth);
            // Gender code 2 maps to Female.
            Assert.Equal(Gender.Female, stored.Gender);
            Assert.Equal(165.5f, stored.Height);
            Assert.Equal(60f, stored.Weight);
            Assert.Equal(Smoker.ExSmoker, stored.Smoker);
            Assert.Equal(EthnicOrigin.Caucasian, stored.EthnicOrigin);
            // A successful import consumes the patient file.
            Assert.False(File.Exists(patientFile));
        }

        [Fact]
        public void AGliGlobalPatientsOriginIsWrittenSoThatTheImportMapsItBack()
        {
            var lines = new List<GdtLine>();
            new GdtPatientWriter(lines).Write(new Patient(NormalValueSetType.GliGlobal)
            {
                PatientNumber = "P-81", FirstName = "Anna", LastName = "Smith", DateOfBirth = new DateTime(1970, 3, 15), EthnicOrigin = EthnicOrigin.GLIGlobal_Unknown
            });

            // The text after '=' in the written EthnicOrigin record is parsed as an
            // ImportEthinicOrigin value, then mapped back under the GLI Global set; the empty
            // stream is never read here.
            var origin = lines.Single(l => l.Value.StartsWith("EthnicOrigin=")).Value.Split('=')[1];
            var imported = new GdtPatientReader(new MemoryStream()).MapImportedOrigin(NormalValueSetType.GliGlobal, (ImportEthinicOrigin)Enum.Parse(typeof(ImportEthinicOrigin), origin));
            Assert.Equal(EthnicOrigin.GLIGlobal_Unknown, imported);
        }

        [Fact]
        public void ExaminationPostedOnExitIsWrittenBesideThePatientFile()
        {
            var patient = new Patient(NormalValueSetType.Eccs)
            {
                PatientNumber = "P-80", FirstName = "Anna", LastName = "Smith", DateOfBirth = new DateTime(1970, 3, 15),
                Gender = Gender.Female, Height = 165, Weight = 60, EthnicOrigin = EthnicOrigin.Caucasian, Smoker = Smoker.ExSmoker
            };
            var exam = new SpirometryExamination { DateTime = new DateTime(2024, 5, 6, 10, 30, 0), Patient = patient };
            var test = new SpirometryForcedTest { Stage = 0, DateTime = exam.DateTime, AtsQuality = AtsQualityFlags.GoodBlow };
            foreach (SpirometryParameter parameter in Enum.GetValues(typeof(SpirometryParameter)))
            {
                // FEV1 gets the distinct value 2.85 so its 8420 record can be found among the 1.0
                // values.
                test.AddMeasurement(parameter, parameter == SpirometryParameter.Fev1 ? 2.85 : 1);
            }
            exam.Tests.Add(test);
            var link = new GenericSoftwareLink(patientFile, null);

            // The PDF report needs WPF (the UI dispatcher), so only the GDT file is written here.
            new SoftwareLinkShutdownProcessor(link, new SpiroConnectSettings(), Resources).Run(patient, new List<IExamination> { exam });

            // The result file name is the patient file's base name plus "-SDMARESULT.GDT".
            var resultFile = Path.Combine(Folder, "pat-SDMARESULT.GDT");
            var written = File.ReadAllLines(resultFile).Select(l => new GdtLine(l)).ToList();
            Func<string, string> value = code => written.First(l => l.Code == code).Value;
            // Record 8100 carries the file's total length in bytes, checked against the size on
            // disk.
            Assert.Equal(new FileInfo(resultFile).Length, long.Parse(value("8100")));
            // Record type 6310 for the result, receiver GENERIC, and the patient's number,
            // surname, birth date and gender copied back.
            Assert.Equal(new[] { "6310", "GENERIC", "P-80", "Smith", "15031970", "2" },
                new[] { value("8000"), value("8315"), value("3000"), value("3101"), value("3103"), value("3110") });
            Assert.Contains(written, l => l.Code == "8420" && l.Value == "2.85");
        }

        [Fact]
        public void BadPatientLineStopsTheImportAndKeepsTheFile()
        {
            // The second line claims a length of 020, but it is really 3 + 4 + 5 + 2 = 14
            // characters long, so it is malformed.
            WritePatientFile(Line("3000", "P-78"), "0203101Smith\r\n");

            var ex = Assert.Throws<Exception>(() => CreateStartupProcessor().Run());

            Assert.Contains("line 2", ex.InnerException.Message);
            // The first line, read before the failure, is still not stored, and the patient file
            // stays for another attempt.
            Assert.Null(patients.GetByPatientNumber("P-78"));
            Assert.True(File.Exists(patientFile));
        }
    }
}
