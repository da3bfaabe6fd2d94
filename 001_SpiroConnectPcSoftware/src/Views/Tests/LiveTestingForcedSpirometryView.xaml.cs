using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using LorveTor.Wpf;
using SpiroConnectPcSoftware.ViewModels.Tests;

namespace SpiroConnectPcSoftware.Views.Tests {
    /// <summary>
    /// Interaction logic for LiveTestingForcedSpirometryView.xaml
    /// </summary>
    public partial class LiveTestingForcedSpirometryView : UserControl {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the LiveTestingForcedSpirometryView class.
        /// </summary>
        public LiveTestingForcedSpirometryView() {
            InitializeComponent();
            Loaded += OnLoaded;
        }
        #endregion
        #region Event Handlers
        /// <summary>
        /// Occurs when loaded event occured.
        /// </summary>
        /// <param name="sender">Sender Object</param>
        /// <param name="routedEventArgs">Event args</param>
        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs) {
            
            //tab1 is FV only
            if (Application.Current.Properties[ApplicationProperty.BlowType] == null) {
                // The ApplicationProperty.BlowType entry records whether the flow-volume-only
                // tab is selected: 1 when it is, 0 otherwise. The first load only creates the
                // entry with 0.
                Application.Current.Properties.Add(ApplicationProperty.BlowType, 0);
            } else {
                // On later loads the flag is recomputed from the current tab, since it may have
                // changed while the view was unloaded.
                if (tabc.SelectedItem == tabItem1) {
                    Application.Current.Properties[ApplicationProperty.BlowType] = 1;
                } else {
                    Application.Current.Properties[ApplicationProperty.BlowType] = 0;
                }
            }

            
            var viewModel = (LiveTestingForcedSpirometryViewModel)DataContext;
            if (viewModel != null) {
                UpdateHostedFlowVolumeControl();                
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            
            // SelectionChanged bubbles up from nested selectors such as lists; only events raised
            // by a TabControl update the flag and graphs.
            if (e.Source is TabControl) {

                //tab1 is FV only
                if (((TabControl) e.Source).SelectedItem == tabItem1) {
                    Application.Current.Properties[ApplicationProperty.BlowType] = 1;
                } else {
                    Application.Current.Properties[ApplicationProperty.BlowType] = 0;
                }

                // The same graph controls move between tab hosts, so re-hosting is needed whenever
                // the tab changes.
                UpdateHostedFlowVolumeControl();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// To update the graph control with viewmodel
        /// </summary>
        private void UpdateHostedFlowVolumeControl() {
            var viewModel = DataContext as LiveTestingForcedSpirometryViewModel;
            if (viewModel != null) {
                // Tab 0 shows both graphs, tab 1 only flow-volume and tab 2 only volume-time. A
                // WinForms control can have only one parent, so only the visible tab's hosts
                // receive it. For example, switching from 0 to 1 moves the flow-volume control out
                // of FlowVolumeGraph_both.
                if(tabc.SelectedIndex==0) {    
                    FlowVolumeGraph_both.Child = viewModel.FlowVolumeGraphControl;
                    VolumeTimeGraph_both.Child = viewModel.VolumeTimeGraphControl;
                    
                } else if(tabc.SelectedIndex==1) {
                    FlowVolumeGraph.Child = viewModel.FlowVolumeGraphControl;
                } else if(tabc.SelectedIndex==2) {
                    VolumeTimeGraph.Child =viewModel.VolumeTimeGraphControl;
                }
            }
        }

        private void ThisClick(object sender, RoutedEventArgs e) {
            var viewModel = (LiveTestingForcedSpirometryViewModel)this.DataContext;

            // Toggles expiratory-only mode and passes the new state to the flow-volume graph.
            if(viewModel.ExpOnlyMode) {
                viewModel.ExpOnlyMode = false;                
            } else {
                viewModel.ExpOnlyMode = true;
            }

            viewModel.FlowVolumeGraphControl.SetExpOnlyMode(viewModel.ExpOnlyMode);    
            
            // The control is reassigned to the host of the currently selected tab.
            UpdateHostedFlowVolumeControl();
        }
        #endregion        
    }
}
