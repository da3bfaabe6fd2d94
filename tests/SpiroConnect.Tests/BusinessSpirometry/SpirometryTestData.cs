/*
 * Builds patients, forced blows and examinations in memory for the spirometry tests. Blow sets
 * FEV1, FVC and their ratio, then gives every other parameter 1.0. Exam copies the examination's
 * ATS 2019 flag onto each blow before adding it, so the exam and its blows always agree.
 */
using System;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Quality.Ats;
using LorveTor.Common;

namespace SpiroConnect.Tests.BusinessSpirometry
{
    /// <summary>Patients and blows the tests build for themselves.</summary>
    internal static class SpirometryTestData
    {
        internal class KeyResourceProvider : IResourceProvider
        {
            /// <summary>
            /// Each resource name comes back as its own text, so assertions compare against keys
            /// instead of translated wording.
            /// </summary>
            public string GetString(string name) => name;
            public string MissingStringToken => "?";
        }

        /// <summary>Caucasian man of 40, 180 cm: an ECCS patient.</summary>
        internal static Patient Man40()
        {
            // Thirty days past the 40th birthday keeps the computed age at 40, whatever today's
            // date is.
            return new Patient(NormalValueSetType.Eccs)
            {
                Gender = Gender.Male, EthnicOrigin = EthnicOrigin.Caucasian, Factor = 1,
                DateOfBirth = DateTime.Today.AddYears(-40).AddDays(-30), Height = 180, Weight = 80
            };
        }

        /// <summary>A forced blow of stage 0; every parameter not given is 1.0.</summary>
        internal static SpirometryForcedTest Blow(uint id, double fev1, double fvc, AtsQualityFlags quality = AtsQualityFlags.GoodBlow)
        {
            // The time is offset by id minutes, so blows sort by id; for example, id 3 is three
            // minutes after midnight today.
            var test = new SpirometryForcedTest { Id = id, AtsQuality = quality, DateTime = DateTime.Today.AddMinutes(id) };
            test.AddMeasurement(SpirometryParameter.Fev1, fev1);
            test.AddMeasurement(SpirometryParameter.Fvc, fvc);
            // The ratio is in percent; for example, 3.0 / 4.0 * 100 gives 75.
            test.AddMeasurement(SpirometryParameter.Fev1Fvc, fev1 / fvc * 100);
            foreach (SpirometryParameter p in Enum.GetValues(typeof(SpirometryParameter)))
            {
                // Only parameters still without a measurement get 1.0, so the three set above are
                // kept.
                if (test.GetMeasurement(p) == null) test.AddMeasurement(p, 1.0);
            }
            return test;
        }

        internal static SpirometryExamination Exam(Patient patient, bool ats2019, params SpirometryForcedTest[] blows)
        {
            var exam = new SpirometryExamination { Patient = patient, isAts2019 = ats2019 };
            foreach (var blow in blows)
            {
                blow.IsAts2019 = ats2019;
                exam.Tests.Add(blow);
            }
            return exam;
        }
    }
}
