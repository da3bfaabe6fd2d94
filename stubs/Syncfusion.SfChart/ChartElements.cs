// Stand-in for the series, axis and annotation types of Syncfusion's WPF chart (Syncfusion.SfChart.WPF), which
// can't be had here. Only the members ZScoreChartView uses.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Syncfusion.UI.Xaml.Charts
{
    /// <summary>
    /// An element that belongs to a chart and redraws it when one of its properties changes.
    /// </summary>
    public abstract class ChartElement : FrameworkElement
    {
        internal SfChart Chart { get; set; }

        protected static void Redraw(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (ChartElement)d;
            element.Chart?.InvalidateVisual();
        }
    }

    /// <summary>
    /// Base of the chart's series.
    /// </summary>
    public abstract class ChartSeries : ChartElement
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(ChartSeries), new PropertyMetadata(null, Redraw));

        public static readonly DependencyProperty XBindingPathProperty = DependencyProperty.Register(
            "XBindingPath", typeof(string), typeof(ChartSeries), new PropertyMetadata(null, Redraw));

        public static readonly DependencyProperty YBindingPathProperty = DependencyProperty.Register(
            "YBindingPath", typeof(string), typeof(ChartSeries), new PropertyMetadata(null, Redraw));

        public static readonly DependencyProperty InteriorProperty = DependencyProperty.Register(
            "Interior", typeof(Brush), typeof(ChartSeries), new PropertyMetadata(null, Redraw));

        /// <summary>
        /// The items plotted.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>
        /// Name of the item property giving the category (x) of a point.
        /// </summary>
        public string XBindingPath
        {
            get { return (string)GetValue(XBindingPathProperty); }
            set { SetValue(XBindingPathProperty, value); }
        }

        /// <summary>
        /// Name of the item property giving the value (y) of a point.
        /// </summary>
        public string YBindingPath
        {
            get { return (string)GetValue(YBindingPathProperty); }
            set { SetValue(YBindingPathProperty, value); }
        }

        /// <summary>
        /// The fill of the series.
        /// </summary>
        public Brush Interior
        {
            get { return (Brush)GetValue(InteriorProperty); }
            set { SetValue(InteriorProperty, value); }
        }

        /// <summary>
        /// The points of the series: the category text and the value of each item, read through the
        /// binding paths. Items whose value is not a number are left out.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, double>> GetPoints()
        {
            if (ItemsSource == null)
            {
                yield break;
            }
            foreach (var item in ItemsSource)
            {
                if (item == null)
                {
                    continue;
                }
                var properties = TypeDescriptor.GetProperties(item);
                var x = XBindingPath == null ? null : properties[XBindingPath]?.GetValue(item);
                var y = YBindingPath == null ? null : properties[YBindingPath]?.GetValue(item);
                if (y is double || y is float || y is int || y is decimal)
                {
                    yield return new KeyValuePair<string, double>(x?.ToString() ?? "", System.Convert.ToDouble(y));
                }
            }
        }
    }

    /// <summary>
    /// A series drawn as columns from zero.
    /// </summary>
    public class ColumnSeries : ChartSeries
    {
    }

    /// <summary>
    /// Base of the chart's axes.
    /// </summary>
    public abstract class ChartAxis : DependencyObject
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            "Header", typeof(object), typeof(ChartAxis));

        /// <summary>
        /// The axis title.
        /// </summary>
        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }
    }

    /// <summary>
    /// An axis of categories, one slot per distinct x value in item order.
    /// </summary>
    public class CategoryAxis : ChartAxis
    {
    }

    /// <summary>
    /// Base of the axes over a range of numbers.
    /// </summary>
    public abstract class RangeAxisBase : ChartAxis
    {
    }

    /// <summary>
    /// A numerical axis; unset limits follow the data.
    /// </summary>
    public class NumericalAxis : RangeAxisBase
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(double?), typeof(NumericalAxis));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(double?), typeof(NumericalAxis));

        public double? Minimum
        {
            get { return (double?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public double? Maximum
        {
            get { return (double?)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }
    }

    /// <summary>
    /// A horizontal line across the plot at the value Y1, labelled with Text.
    /// </summary>
    public class HorizontalLineAnnotation : ChartElement
    {
        public static readonly DependencyProperty Y1Property = DependencyProperty.Register(
            "Y1", typeof(double), typeof(HorizontalLineAnnotation), new PropertyMetadata(0.0, Redraw));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            "Text", typeof(string), typeof(HorizontalLineAnnotation), new PropertyMetadata(null, Redraw));

        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            "Stroke", typeof(Brush), typeof(HorizontalLineAnnotation), new PropertyMetadata(null, Redraw));

        public double Y1
        {
            get { return (double)GetValue(Y1Property); }
            set { SetValue(Y1Property, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }
    }
}
