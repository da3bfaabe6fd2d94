/*
 * A spirometry test whose constructor marks it as forced, with a settable ATS quality flags value
 * kept in a backing field.
 */
using System;
using LorveTor.Business.Spirometry.Quality.Ats;

namespace LorveTor.Business.Spirometry
{
    public class SpirometryForcedTest : SpirometryTest
    {
        private AtsQualityFlags _atsQuality;

        public SpirometryForcedTest()
        {
            Type = TestType.ForcedSpirometry;
        }

        public AtsQualityFlags AtsQuality { get { return _atsQuality; } set { _atsQuality = value; } }

    }
}
