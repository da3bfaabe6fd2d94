/*
 * Holds the incentive display choice, which starts as BlowDandelion until a caller sets another
 * option.
 */
namespace LorveTor.Business.Spirometry.Incentive
{
    public class IncentiveSettings
    {
        public IncentiveOptionEnum DisplayOption
        {
            get;
            set;
        }

        public IncentiveSettings()
        {
            DisplayOption = IncentiveOptionEnum.BlowDandelion;
        }
    }
}
