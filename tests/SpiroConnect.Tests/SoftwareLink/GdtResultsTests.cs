using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Best;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Business.Spirometry.Interpretations;
using LorveTor.Business.Spirometry.LungAge;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.Business.Spirometry.Reproducibility;
using LorveTor.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;
using SpiroConnectPcSoftware.SoftwareLink.Gdt;
using Xunit;

namespace SpiroConnect.Tests.SoftwareLink
{
    /// <summary>
    /// The GDT result file a link writes for an examination on exit (J03), built by the writers in
    /// the order GdtSoftwareLinkBase.PostResults uses; the PDF and images of PostResults need WPF.
    /// </summary>
    public class GdtResultsTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "sc-gdtresult-" + Guid.NewGuid().ToString("N") + ".gdt");

        public void Dispose()
        {
            File.Delete(file);
        }

        [Fact]
        public void ResultFileCarriesThePatientAndTheMeasuredValues()
        {
            IResourceProvider resources = new LocalisedResourceProvider(SpiroConnect.Properties.Resources.ResourceManager);
            var settings = new SpiroConnectSettings();
            var patient = new Patient(NormalValueSetType.Eccs)
            {
                PatientNumber = "P-79", FirstName = "Anna", LastName = "Smith", DateOfBirth = new DateTime(1970, 3, 15),
                Gender = Gender.Female, Height = 165, Weight = 60, EthnicOrigin = EthnicOrigin.Caucasian,
                Smoker = Smoker.ExSmoker, Factor = 1
            };
            var exam = new SpirometryExamination { DateTime = new DateTime(2024, 5, 6, 10, 30, 0), Patient = patient };
            var test = new SpirometryForcedTest { Stage = 0, DateTime = exam.DateTime, AtsQuality = AtsQualityFlags.GoodBlow };
            test.AddMeasurement(SpirometryParameter.Fev1, 2.85);
            test.AddMeasurement(SpirometryParameter.Fvc, 3.4);
            test.AddMeasurement(SpirometryParameter.Pef, 6.2);
            test.AddMeasurement(SpirometryParameter.Fev1Fvc, 83.8);
            // A stored test carries every parameter.
            foreach (SpirometryParameter parameter in Enum.GetValues(typeof(SpirometryParameter)))
            {
                if (test.GetMeasurement(parameter) == null) test.AddMeasurement(parameter, 1);
            }
            exam.Tests.Add(test);
            // PostResults first adds the stage's combined best test.
            exam.Tests.Add(new ForcedBestTestCalculator(exam, settings.SpirometrySettings.ForcedBestCriteria).SetBestTestForStage(0, false));

            INormalValueSet normalValueSet = NormalValueSetFactory.Create(patient.NormalValueSet);
            var formatter = new ParameterFormatter(resources, settings.DisplaySettings.FlowUnits, settings.SpirometrySettings.MvvFactor);
            var compiler = new DisplayMeasurementCompiler(null, settings.SpirometrySettings.AlwaysDisplayFevx, resources, formatter,
                new LungAgeCalculator(normalValueSet), normalValueSet, settings.SpirometrySettings);
            NormalValueList predicted = normalValueSet.CreateList(patient);
            var lines = new List<GdtLine>();
            var examinationWriter = new GdtExaminationWriter(lines,
                new GdtExaminationSummaryWriter(lines, predicted,
                    new InterpretationSchemeFactory(exam, settings.SpirometrySettings.InterpretationSchemeType, patient, predicted).Create(),
                    new ReproducibilityCriteriaFactory().Create(settings.SpirometrySettings.AcceptanceCriteria, settings.SpirometrySettings.CustomAcceptanceCriteriaSettings,
                        patient.Age, settings.DisplaySettings.FlowUnits, "L/s", resources), "", resources),
                new GdtForcedTestsSummaryWriter(lines, compiler,
                    new AtsQualityStringProvider(new AtsQualityCheckDisplayPriority(false), resources, exam.isAts2019), resources, settings.SpirometrySettings),
                new GdtBestForcedResultsWriter(lines, compiler, settings.SpirometrySettings),
                new GdtRelaxedTestsSummaryWriter(lines, compiler, resources),
                new GdtBestRelaxedResultsWriter(lines, compiler, settings.SpirometrySettings));
            new GdtResultsWriter(lines, new GdtPatientWriter(lines), examinationWriter, "1.0", "GENERIC").Write(patient, exam, 1);
            using (var stream = new FileStream(file, FileMode.Create, FileAccess.Write))
            using (var writer = new GdtLineCollectionStreamWriter(stream))
            {
                writer.Write(lines);
            }

            var written = File.ReadAllLines(file).Select(l => new GdtLine(l)).ToList();
            Func<string, string> value = code => written.First(l => l.Code == code).Value;
            Assert.Equal("6310", written[0].Value);
            Assert.Equal(new FileInfo(file).Length, long.Parse(value("8100")));
            Assert.Equal(new[] { "GENERIC", "P-79", "Smith", "Anna", "15031970", "2" },
                new[] { value("8315"), value("3000"), value("3101"), value("3102"), value("3103"), value("3110") });
            Assert.Contains(written, l => l.Code == "6227" && l.Value == "Smoker=ExSmoker");
            var results = written.Where(l => l.Code == "8410" || l.Code == "8420").Select(l => l.Value).ToList();
            Assert.Equal("2.85", results[results.IndexOf(resources.GetString("ParamFev1")) + 1]);
            Assert.Equal("3.40", results[results.IndexOf(resources.GetString("ParamFvc")) + 1]);
        }
    }
}
