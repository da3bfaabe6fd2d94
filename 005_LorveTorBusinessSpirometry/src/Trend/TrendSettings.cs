/*
 * Holds which values a trend view shows and how, with defaults set in one constructor and a
 * property-by-property copy in the other.
 */
namespace LorveTor.Business.Spirometry.Trend
{
    public class TrendSettings
    {
        public bool ShowFEV1 { get; set; }
        public bool ShowFVC { get; set; }
        public bool ShowPEF { get; set; }
        public bool ShowRATIO { get; set; } // FEV1/FVC
        public bool ShowCriteriaMetOnly { get; set; }
        public TrendOptionEnum DisplayOption { get; set; }
        public TrendStageOptionEnum StageOption { get; set; }

        public TrendSettings()
        {
            // By default all four values are shown, without the criteria-met filter, as absolute
            // values over all stages.
            ShowFEV1 = true;
            ShowFVC = true;
            ShowPEF = true;
            ShowRATIO = true;
            ShowCriteriaMetOnly = false;
            DisplayOption = TrendOptionEnum.AbsoluteValues;
            StageOption = TrendStageOptionEnum.AllStages;
        }
        public TrendSettings(TrendSettings copyTheseSettings)
        {
            // A null argument throws NullReferenceException, and the copy holds the same seven
            // values as the source at the time of the call.
            ShowFEV1 = copyTheseSettings.ShowFEV1;
            ShowFVC = copyTheseSettings.ShowFVC;
            ShowPEF = copyTheseSettings.ShowPEF;
            ShowRATIO = copyTheseSettings.ShowRATIO;
            ShowCriteriaMetOnly = copyTheseSettings.ShowCriteriaMetOnly;
            DisplayOption = copyTheseSettings.DisplayOption;
            StageOption = copyTheseSettings.StageOption; 
        }
    }
}
