/*
 * Interprets the ATS quality flags already stored on a forced test rather than computing them. One
 * constructor setting hides short blows from the short-blow query. The acceptance query follows
 * different rules for ATS 2019 tests and for older ones.
 */
namespace LorveTor.Business.Spirometry.Quality.Ats
{
    public class SpirometryForcedTestAtsQualityAssesor
    {
        private readonly bool _dispayShortBlowQualityAsGood;

        public SpirometryForcedTestAtsQualityAssesor(bool displayShortBlowQualityAsGood)
        {
            _dispayShortBlowQualityAsGood = displayShortBlowQualityAsGood;
        }

        public bool IsShortBlowQuality(SpirometryForcedTest test)
        {
            // With the setting on, a ShortBlow flag is ignored and the method returns false.
            if (!_dispayShortBlowQualityAsGood)
            {
                return test.AtsQuality.HasFlag(AtsQualityFlags.ShortBlow);
            }


            return false;
        }

        public bool IsGoodOrShortQuality(SpirometryForcedTest test)
        {
            if (test.IsAts2019)
            {
                //ats2019 checks
                if (test.AtsQuality.HasFlag(AtsQualityFlags.Excluded))
                {
                    // Excluded is checked first, so it overrides GoodBlow and ForceGoodQuality.
                    return  false;
                }
                var isAtsGood = test.AtsQuality.HasFlag(AtsQualityFlags.GoodBlow);
                var isForcedGood = test.AtsQuality.HasFlag(AtsQualityFlags.ForceGoodQuality);


                if(isAtsGood || isForcedGood)
                {
                    return true;
                }

                // A test with neither quality flag still passes if FEV1 or FVC is usable or
                // acceptable. It is rejected only when all four are false.
                if (!test.IsFev1Usable && !test.IsFev1Acceptable &&
                    !test.IsFvcUsable && !test.IsFvcAcceptable)
                {
                    
                    return false;
                }

                return true;
            }
            else
            {
                var isAtsGood = test.AtsQuality.HasFlag(AtsQualityFlags.GoodBlow);
                var isShortBlowAsGood = test.AtsQuality.HasFlag(AtsQualityFlags.ShortBlow);

                // Pre-2019 tests pass on GoodBlow or ShortBlow alone. Excluded and the usability
                // properties are not consulted here, and the display setting does not apply.
                return isAtsGood || isShortBlowAsGood;
            }
        }
    }
}
