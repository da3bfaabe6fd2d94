/*
 * Holds one labelled value for a z-score chart. Every point reports the same fixed reference
 * values: a predicted value of 0, limits at −1.65 and 1.65, and an axis range from −5 to 3. Only
 * Label and Value can be set.
 */
namespace SpiroConnectPcSoftware.ViewModels.ZScores
{
    public class ZScoreChartPoint
    {
        public string Label { get; set; }

        public double Value { get; set; }

        public double Predicted
        {
            get
            {
                return 0;
            }
        }

        public double Lln
        {
            get
            {
                return -1.65;
            }
        }

        public double Uln
        {
            get
            {
                return 1.65;
            }
        }

        public double Min
        {
            get
            {
                return -5;
            }
        }

        public double Max
        {
            get
            {
                return 3;
            }
        }
    }
}
