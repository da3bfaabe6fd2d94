/*
 * Hosts the incentive animation. On load, the view places the view model's flow-volume graph into
 * FlowVolumeGraph, and a selector chooses the dandelion or building template from the view model's
 * flag.
 */
using System.Windows;
using System.Windows.Controls;
using SpiroConnectPcSoftware.ViewModels.LiveTesting;

namespace SpiroConnectPcSoftware.Views.LiveTesting
{
    /// <summary>
    /// Interaction logic for IncentiveAnimationView.xaml
    /// </summary>
    public partial class IncentiveAnimationView : UserControl
    {
        public IncentiveAnimationView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // The cast throws if DataContext is of another type, and a null DataContext skips the
            // graph.
            var viewModel = (IncentiveAnimationViewModel)DataContext;
            if (viewModel != null)
            {
                FlowVolumeGraph.Child = viewModel.FlowVolumeGraphControl;
            }
        }
    }

    public class IncentiveControlDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate DandelionTemplate { get; set; }
        public DataTemplate BuildingTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Any other item, including null, gets the building template.
            if (item is IncentiveAnimationViewModel {UseDandelionAnimation: true})
            {
                return DandelionTemplate;
            }

            return BuildingTemplate;
        }
    }
}
