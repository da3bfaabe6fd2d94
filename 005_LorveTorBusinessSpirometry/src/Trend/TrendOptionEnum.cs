/*
 * Enumerates trend value options; the default value is AbsoluteValues.
 */
namespace LorveTor.Business.Spirometry.Trend
{
    public enum TrendOptionEnum
    {
        AbsoluteValues,
        PredictedPercentage,
        PredictedZScore
    }
}
