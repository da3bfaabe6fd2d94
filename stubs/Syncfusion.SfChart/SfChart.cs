// Stand-in for Syncfusion's WPF chart control SfChart (Syncfusion.SfChart.WPF), which can't be had here.
// Only what ZScoreChartView uses: column series bound to items, a category x axis, a numerical y axis with
// fixed limits, horizontal line annotations and Print(). It draws itself with plain WPF drawing.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Charts")]

namespace Syncfusion.UI.Xaml.Charts
{
    /// <summary>
    /// A chart of column series over a category axis, with horizontal line annotations.
    /// </summary>
    [ContentProperty("Series")]
    public class SfChart : Control
    {
        public static readonly DependencyProperty PrimaryAxisProperty = DependencyProperty.Register(
            "PrimaryAxis", typeof(ChartAxis), typeof(SfChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SecondaryAxisProperty = DependencyProperty.Register(
            "SecondaryAxis", typeof(RangeAxisBase), typeof(SfChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public SfChart()
        {
            Series = new ChartElementCollection<ChartSeries>(this);
            Annotations = new ChartElementCollection<HorizontalLineAnnotation>(this);
        }

        /// <summary>
        /// The series drawn, in order; each column series gets its own slot within a category.
        /// </summary>
        public ChartElementCollection<ChartSeries> Series { get; }

        /// <summary>
        /// Horizontal lines drawn over the series.
        /// </summary>
        public ChartElementCollection<HorizontalLineAnnotation> Annotations { get; }

        /// <summary>
        /// The x axis (categories).
        /// </summary>
        public ChartAxis PrimaryAxis
        {
            get { return (ChartAxis)GetValue(PrimaryAxisProperty); }
            set { SetValue(PrimaryAxisProperty, value); }
        }

        /// <summary>
        /// The y axis; its Minimum and Maximum fix the range, otherwise the range follows the data.
        /// </summary>
        public RangeAxisBase SecondaryAxis
        {
            get { return (RangeAxisBase)GetValue(SecondaryAxisProperty); }
            set { SetValue(SecondaryAxisProperty, value); }
        }

        internal void AddChild(FrameworkElement element)
        {
            var chartElement = element as ChartElement;
            if (chartElement != null)
            {
                chartElement.Chart = this;
            }
            AddLogicalChild(element);
            InvalidateVisual();
        }

        internal void RemoveChild(FrameworkElement element)
        {
            var chartElement = element as ChartElement;
            if (chartElement != null)
            {
                chartElement.Chart = null;
            }
            RemoveLogicalChild(element);
            InvalidateVisual();
        }

        protected override IEnumerator LogicalChildren
        {
            get { return Series.Cast<object>().Concat(Annotations).GetEnumerator(); }
        }

        /// <summary>
        /// Opens the print dialog and prints the chart as shown.
        /// </summary>
        public void Print()
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() == true)
            {
                dialog.PrintVisual(this, "Chart");
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            double width = ActualWidth, height = ActualHeight;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            drawingContext.DrawRectangle(Background ?? Brushes.White, null, new Rect(0, 0, width, height));
            var columns = Series.OfType<ColumnSeries>().ToList();
            var categories = columns.SelectMany(s => s.GetPoints().Select(p => p.Key)).Distinct().ToList();

            // The y range is the axis' fixed limits where given, otherwise the data and annotations with 0.
            var values = columns.SelectMany(s => s.GetPoints().Select(p => p.Value)).Concat(Annotations.Select(a => a.Y1)).Concat(new[] { 0.0 }).ToList();
            double min = (SecondaryAxis as NumericalAxis)?.Minimum ?? values.Min();
            double max = (SecondaryAxis as NumericalAxis)?.Maximum ?? values.Max();
            if (max <= min)
            {
                max = min + 1;
            }

            var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
            var pen = new Pen(Foreground ?? Brushes.Black, 1);
            double left = 40, top = 10, right = width - 10, bottom = height - 25;
            if (right <= left || bottom <= top)
            {
                return;
            }
            Func<double, double> toY = v => bottom - (Math.Max(min, Math.Min(max, v)) - min) / (max - min) * (bottom - top);

            // Axes and the y limits
            drawingContext.DrawLine(pen, new Point(left, top), new Point(left, bottom));
            drawingContext.DrawLine(pen, new Point(left, bottom), new Point(right, bottom));
            DrawText(drawingContext, max.ToString("0.##", CultureInfo.CurrentCulture), typeface, new Point(2, top));
            DrawText(drawingContext, min.ToString("0.##", CultureInfo.CurrentCulture), typeface, new Point(2, bottom - 12));

            // Columns: one slot per category, shared by the column series side by side
            if (categories.Count > 0 && columns.Count > 0)
            {
                double slot = (right - left) / categories.Count;
                double barWidth = slot * 0.6 / columns.Count;
                for (int c = 0; c < categories.Count; c++)
                {
                    double slotLeft = left + c * slot;
                    for (int s = 0; s < columns.Count; s++)
                    {
                        foreach (var point in columns[s].GetPoints().Where(p => p.Key == categories[c]))
                        {
                            double y0 = toY(0), y1 = toY(point.Value);
                            var bar = new Rect(slotLeft + slot * 0.2 + s * barWidth, Math.Min(y0, y1), barWidth, Math.Abs(y1 - y0));
                            drawingContext.DrawRectangle(columns[s].Interior ?? Brushes.SteelBlue, null, bar);
                        }
                    }
                    DrawText(drawingContext, categories[c], typeface, new Point(slotLeft + slot * 0.2, bottom + 4));
                }
            }

            // Horizontal line annotations across the plot
            foreach (var annotation in Annotations)
            {
                double y = toY(annotation.Y1);
                drawingContext.DrawLine(new Pen(annotation.Stroke ?? Brushes.Gray, 1) { DashStyle = DashStyles.Dash }, new Point(left, y), new Point(right, y));
                if (!string.IsNullOrEmpty(annotation.Text))
                {
                    DrawText(drawingContext, annotation.Text, typeface, new Point(right - 60, y - 14));
                }
            }
        }

        private void DrawText(DrawingContext drawingContext, string text, Typeface typeface, Point origin)
        {
            var formatted = new FormattedText(text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, 10, Foreground ?? Brushes.Black);
            drawingContext.DrawText(formatted, origin);
        }
    }

    /// <summary>
    /// A collection of chart elements that become logical children of the chart, so that they inherit its
    /// DataContext and their bindings work.
    /// </summary>
    public class ChartElementCollection<T> : ObservableCollection<T> where T : FrameworkElement
    {
        private readonly SfChart owner;

        internal ChartElementCollection(SfChart owner)
        {
            this.owner = owner;
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (T item in e.OldItems)
                {
                    owner.RemoveChild(item);
                }
            }
            if (e.NewItems != null)
            {
                foreach (T item in e.NewItems)
                {
                    owner.AddChild(item);
                }
            }
            base.OnCollectionChanged(e);
        }

        protected override void ClearItems()
        {
            foreach (var item in this.ToList())
            {
                owner.RemoveChild(item);
            }
            base.ClearItems();
        }
    }
}
