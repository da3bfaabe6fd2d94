/*
 * Enumerates which stages a trend covers; the default value is AllStages.
 */
namespace LorveTor.Business.Spirometry.Trend
{
    public enum TrendStageOptionEnum
    {
        AllStages,
        BaseOnly,
        PostOnly
    }
}
