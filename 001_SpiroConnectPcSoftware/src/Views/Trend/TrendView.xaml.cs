using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using SpiroConnectPcSoftware.ViewModels.Trend;

namespace SpiroConnectPcSoftware.Views.Trend {
    /// <summary>
    /// Interaction logic for TrendView.xaml
    /// </summary>
    public partial class TrendView : UserControl {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the TrendView class.
        /// </summary>
        public TrendView() {
            InitializeComponent();
            // Hosting is tied to DataContextChanged because the WinForms graph comes from the view
            // model and is absent until one is assigned.
            DataContextChanged += OnDataContextChanged;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Occurs when data context changed event.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event args</param>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // A cleared DataContext leaves the hosted graph as it was.
            if (e.NewValue != null) {
                // This cast throws if the new DataContext is not a TrendViewModel, even though the
                // method below tolerates that case.
                TrendViewModel viewModel = (TrendViewModel)DataContext;
                UpdateHostedTrendControl();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// To update the graph control with TrendViewModel
        /// </summary>
        private void UpdateHostedTrendControl() {
            var viewModel = DataContext as TrendViewModel;
            if (viewModel != null) {
                // Puts the view model's WinForms graph into the WindowsFormsHost, replacing any
                // earlier child.
                TrendWinFormHost.Child = viewModel.TrendGraph;
            }
        }
        #endregion
    }
}
