using SpiroConnectPcSoftware.Properties;
using SpiroConnectPcSoftware.ViewModels.Tests;
using System.Windows;
using System.Windows.Controls;
using LorveTor.Business.Spirometry;
using System.Windows.Input;

namespace SpiroConnectPcSoftware.Views.Tests
{
    /// <summary>
    /// Interaction logic for MeasurementCollectionView.xaml
    /// </summary>
    public partial class MeasurementCollectionView : UserControl
    {
        /// <summary>
        /// Both column flags bind two-way by default, so a plain binding writes changes back to the
        /// source.
        /// </summary>
        public static readonly DependencyProperty ShowBdrColumnProperty = DependencyProperty.Register("ShowBdrColumn", typeof(bool), typeof(MeasurementCollectionView), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnShowBdrColumnChanged));
      
        public bool ShowBdrColumn {
            get { return (bool) GetValue(ShowBdrColumnProperty); }
            set { SetValue(ShowBdrColumnProperty, value); }
        }

        public static readonly DependencyProperty ShowPercentileColumnProperty = DependencyProperty.Register("ShowPercentileColumn", typeof(bool), typeof(MeasurementCollectionView), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnShowPercentileColumnChanged));

        public bool ShowPercentileColumn {
            get { return (bool) GetValue(ShowPercentileColumnProperty); }
            set { SetValue(ShowPercentileColumnProperty, value); }
        }

        /// <summary>
        /// Initializes a new instance of the MeasurementCollectionView class.
        /// </summary>
        public MeasurementCollectionView()
        {
            // The columns are driven by these dependency properties through XAML bindings and not
            // from code here.
            this.InitializeComponent();
            
            
        }
        /// <summary>
        /// Occurs when show BDR column change occurs.
        /// </summary>
        /// <param name="d">Dependency object</param>
        /// <param name="e">DependencyProperty event args</param>
        private static void OnShowBdrColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        }
        /// <summary>
        /// Occurs when show percentile chanage occurs.
        /// </summary>
        /// <param name="d">Dependency object</param>
        /// <param name="e">DependencyProperty event args</param>
        private static void OnShowPercentileColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {

        }

 
        /// <summary>
        /// Event handler for the grid mouse wheel changed event.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Mouse wheel Changed event args</param>
        private void Grid_PreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            var graphs = (MeasurementCollectionView)this;
            // Scrolls by a tenth of the wheel delta, so the usual notch of 120 moves 12 units, and
            // upward wheel motion scrolls up. Integer division drops remainders: a delta of 15
            // moves 1.
            graphs.scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 10);
        }
    }
}
