/*
 * Turns display measurements into points for a z-score chart. SetChartData picks one of two sets
 * of three parameters. The set is EVC, VC and FVC when VC is allowed and both VC and EVC have
 * z-scores, unless FEV1 has a z-score and a raw value above VC. Otherwise it is FEV1/FVC, FEV1 and
 * FVC. Each chosen measurement becomes a point only if it is found and has a z-score, so the chart
 * holds zero to three points. The finished list replaces ChartData in one assignment. Three
 * annotation properties describe horizontal lines at z of 0, -1.65 and 1.65.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LorveTor.Business.Spirometry;
using LorveTor.Wpf.Mvvm;
using SpiroConnect.Results;

namespace SpiroConnectPcSoftware.ViewModels.ZScores
{
    public class ZScoreChartViewModel : ViewModelBase
    {
        private ObservableCollection<ZScoreChartPoint> chartData;

        public ZScoreChartViewModel()
        {
            if (IsInDesignMode)
            {
                ChartData = new ObservableCollection<ZScoreChartPoint>
                {
                    new ZScoreChartPoint
                    {
                        Label = "FVC", Value = .7
                    },
                    new ZScoreChartPoint
                    {
                        Label = "FEV1", Value = -1.1
                    },
                    new ZScoreChartPoint
                    {
                        Label = "FEV1/FVC", Value = -1
                    }
                };
            }
        }

        /// <summary>
        /// Only the first measurement for each parameter is used, and later duplicates are ignored.
        /// </summary>
        public void SetChartData(IEnumerable<DisplayMeasurement> measurements, bool allowVC)
        {
            List<ZScoreChartPoint> chartPoints = new List<ZScoreChartPoint>();
            var vcMeasurement = measurements.FirstOrDefault(m => m.Parameter == SpirometryParameter.Vc);
            var svcMeasurement = measurements.FirstOrDefault(m => m.Parameter == SpirometryParameter.Evc);
            var fev1Measurement = measurements.FirstOrDefault(m => m.Parameter == SpirometryParameter.Fev1);
            bool evcIsBest = false;
            // Example: allowVC true, VC and EVC both with z-scores, FEV1 raw 2.5 and VC raw 3.2
            // gives evcIsBest true. With FEV1 raw 3.5 it becomes false. Without an EVC z-score it
            // stays false whatever the FEV1 value.
            if (allowVC && vcMeasurement?.ZScoreValue != null)
            {
                if(svcMeasurement?.ZScoreValue != null)
                {
                    evcIsBest = true;
                }
                // A FEV1 without a z-score is not compared, so it cannot cancel the EVC choice.
                if(fev1Measurement?.ZScoreValue != null)
                {
                    if(fev1Measurement.RawValue > vcMeasurement.RawValue)
                    {
                        evcIsBest = false;
                    }
                }
            }

            if (evcIsBest)
            {
                // The lookups repeat the searches above and give the same first matches; this
                // order fixes the list order EVC, VC, FVC.
                AddChartPoint(chartPoints, CreateChartPoint(measurements.FirstOrDefault(m => m.Parameter == SpirometryParameter.Evc)));
                AddChartPoint(chartPoints, CreateChartPoint(measurements.FirstOrDefault(m => m.Parameter == SpirometryParameter.Vc)));
                AddChartPoint(chartPoints, CreateChartPoint(measurements.FirstOrDefault(m => m.Parameter == SpirometryParameter.Fvc)));
            }
            else
            {
                // Fallback order is FEV1/FVC, FEV1, FVC, also used whenever allowVC is false or VC
                // has no z-score.
                AddChartPoint(chartPoints, CreateChartPoint(measurements.FirstOrDefault(m => m.Parameter == SpirometryParameter.Fev1Fvc)));
                AddChartPoint(chartPoints, CreateChartPoint(measurements.FirstOrDefault(m => m.Parameter == SpirometryParameter.Fev1)));
                AddChartPoint(chartPoints, CreateChartPoint(measurements.FirstOrDefault(m => m.Parameter == SpirometryParameter.Fvc)));
            }

            // A new collection is assigned rather than the old one being edited, so bindings see a
            // single ChartData change.
            ChartData = new ObservableCollection<ZScoreChartPoint>(chartPoints);
        }

        private static ZScoreChartPoint CreateChartPoint(DisplayMeasurement thisMeasurement)
        {
            // A missing measurement or a null z-score gives null, which AddChartPoint skips; the
            // nullable cast runs only after this check.
            if (thisMeasurement?.ZScoreValue != null)
            {
                return new ZScoreChartPoint
                {
                    Label = thisMeasurement.Name,
                    Value = (double) thisMeasurement.ZScoreValue,
                };
            }
            return null;
        }

        private void AddChartPoint(List<ZScoreChartPoint> chartPoints, ZScoreChartPoint chartPoint)
        {
            if (chartPoint != null)
            {
                chartPoints.Add(chartPoint);
            }
        }

        public ObservableCollection<ZScoreChartPoint> ChartData
        {
            get => chartData;
            set
            {
                chartData = value;
                NotifyPropertyChanged(nameof(ChartData));
            }
        }

        /// <summary>
        /// The getter builds a new instance on every read; the line runs from x -10 to 100 at y 0,
        /// with its text anchored at x -0.5.
        /// </summary>
        public GraphLineAnnotation NormalAnnotation => new GraphLineAnnotation(new System.Drawing.PointF(-10f, 0f), new System.Drawing.PointF(100f, 0f), new System.Drawing.PointF(-.5f, 0f));
        /// <summary>
        /// Same span and text anchor as NormalAnnotation, placed at y -1.65; UlnAnnotation mirrors
        /// it at 1.65.
        /// </summary>
        public GraphLineAnnotation LlnAnnotation => new GraphLineAnnotation(new System.Drawing.PointF(-10f, -1.65f), new System.Drawing.PointF(100f, -1.65f), new System.Drawing.PointF(-.5f, -1.65f));
        public GraphLineAnnotation UlnAnnotation => new GraphLineAnnotation(new System.Drawing.PointF(-10f, 1.65f), new System.Drawing.PointF(100f, 1.65f), new System.Drawing.PointF(-.5f, 1.65f));
    }

    /// <summary>
    /// Immutable holder for a line's start, end and text position, all set once in the constructor.
    /// </summary>
    public class GraphLineAnnotation
    {
        public GraphLineAnnotation(System.Drawing.PointF startPoint, System.Drawing.PointF endPoint, System.Drawing.PointF textPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
            TextPoint = textPoint;
        }

        public System.Drawing.PointF StartPoint { get; }
        public System.Drawing.PointF EndPoint { get; }
        public System.Drawing.PointF TextPoint { get; }
    }
}
