using LorveTor.Business.Spirometry.Quality.Ats;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorveTor.Business.Spirometry
{
    /// <summary>
    /// Examination holding forced and relaxed breathing tests, with optional report blobs exchanged
    /// with the CaldeMex tools.
    /// </summary>
    public class SpirometryExamination : Examination
    {
        //Data for interconnect to ArtiQQC
        public byte[] CaldeMexQcBaseReport { get; set; }
        public byte[] CaldeMexQcPostReport { get; set; }

        //Data for interconnect to CaldeMexPft
        public byte[] CaldeMexPftReport { get; set; }

        private const int defaultStages = 2;

        public SpirometryExamination()
            : base()
        {
        }

        /// <summary>
        /// Lazily filtered over Tests, so the result reflects the list at enumeration time; empty
        /// when no test of that type exists.
        /// </summary>
        public IEnumerable<ITest> GetTests(TestType testType)
        {
            return Tests.Where(test => test.Type == testType);
        }

        public bool HasTestsOfType(TestType testType)
        {
            return Tests.Any(test => test.Type == testType);
        }
    }
}
