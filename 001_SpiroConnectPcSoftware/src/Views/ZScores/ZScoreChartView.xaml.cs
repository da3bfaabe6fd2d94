using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.ZScores
{
    /// <summary>
    /// Interaction logic for ZScoreChartView.xaml
    /// </summary>
    public partial class ZScoreChartView : UserControl
    {
        /// <summary>
        /// Initialises a new instance of the ZScoreChartView class.
        /// </summary>
        public ZScoreChartView()
        {
            InitializeComponent();
        }

        public void Print()
        {
            // Printing is delegated to the chart control named chart in the markup.
            this.chart.Print();
        }
    }
}
