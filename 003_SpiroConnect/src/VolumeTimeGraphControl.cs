/*
 * Plots stored tests as volume against time. Each curve is aligned to the start of its main
 * manoeuvre: the last sample before maximum volume with negative flow below half that maximum. The
 * curve keeps up to three seconds of earlier data and stops after repeated volume drops. Predicted
 * overlays model volume as VC × (1 − e^(−x/t)), with t chosen so that the curve reaches the
 * FEV1/FVC fraction of VC at x = 1. The area method draws a band between lower-limit and
 * upper-limit curves, and it falls back to the single predicted curve when limits are missing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LorveTor.WindowsForms.Graphs;
using System.Drawing;
using System.Drawing.Drawing2D;
using LorveTor.Business.Spirometry;
using LorveTor.Business;
using LorveTor.Business.Spirometry.NormalValues;

namespace SpiroConnect
{
    public class VolumeTimeGraphControl : LiveGraphControl
    {
        public NormalValueList PredictedValues { get; set; }  

        public VolumeTimeGraphControl() : base()
        {
        }

        public void AddTest(SpirometryTest spiroTest, Color color, string seriesName = "")
        {
        	// The individual-best result (built from several blows) is not plotted, but it keeps its legend entry.
        	if(spiroTest.IsBest == BestCriteria.IndividualBest)
        	{
                if (seriesName != "")
                {
                    this.Legend.Add(new GraphKey(seriesName, color));
                }
        		return;
        	}
            // An empty LiveData adds neither a waveform nor a legend key.
            if (spiroTest.LiveData.Count > 0)
            {
                LiveDataPoint maxVolume = new LiveDataPoint();
                maxVolume.Volume = -1000; //force start with the first point

                short pointIndex = 0;
                int endOfMaxPoint = 0;
                int beforeMaxPoint = 0;
                pointIndex = 0;

                // Find the maximum
                foreach (LiveDataPoint p in spiroTest.LiveData)
                {
                    // The maximum is the highest volume among samples with positive flow. The
                    // -1000 start lets the first qualifying sample win. If none qualifies,
                    // endOfMaxPoint stays 0.
                    if (p.Volume > maxVolume.Volume && p.Flow > 0)
	                {
                        endOfMaxPoint = pointIndex;
                        maxVolume.Volume = p.Volume;
                        maxVolume.Flow = p.Flow;
                        maxVolume.Time = p.Time;
	                }
                    pointIndex++;
                }

                // Walks back from the maximum to the latest sample with negative flow and volume
                // under half the maximum, and starts at the sample after it. Example: max 400 at
                // index 50 and index 10 with flow -5 and volume 150 gives beforeMaxPoint 11. If no
                // sample matches, it stays 0.
                for (int i = endOfMaxPoint - 1; i >= 0; i--)
                {
                    if (spiroTest.LiveData[i].Flow < 0 && spiroTest.LiveData[i].Volume < maxVolume.Volume / 2)
                    {
                        beforeMaxPoint = (i + 1);
                        break;
                    }
                }
                LiveDataPoint preMax = spiroTest.LiveData[beforeMaxPoint];

                int FEV1Time = 0;
                // The FEV1 measurement is scaled by 100 to match the LiveData volumes, then added
                // on top of the starting volume.
                double FEV1Vol = preMax.Volume + (spiroTest.GetMeasurement(SpirometryParameter.Fev1).Value * 100);

                // FEV1Time becomes the time from preMax to the sample before the first one
                // reaching FEV1Vol. It stays 0 if the volume is never reached before the maximum.
                for (int i = beforeMaxPoint; i < endOfMaxPoint; i++)
                {
                    if (spiroTest.LiveData[i].Volume >= FEV1Vol)
                    {
                        if (i == 0)
                        {
                            FEV1Time = preMax.Time;
                        }
                        else
                        {
                            FEV1Time = (spiroTest.LiveData[i - 1].Time - preMax.Time);
                        }
                        break;
                    }
                }

                Waveform newWaveform = new Waveform(color, 1, spiroTest.LiveData.Count + 1);

                int lastData = spiroTest.LiveData[beforeMaxPoint].Volume;
                int numNegative = 0;

                // Points are plotted from the start sample onward. Time is offset by preMax.Time
                // and FEV1Time, and volume is relative to preMax.
                for (int i = beforeMaxPoint; i <= spiroTest.LiveData.Count - 1; i++)
                {
                    
                    if (spiroTest.LiveData[i].Volume < lastData)
                    {
                        // The post-increment lets three drops through. The fourth drop breaks
                        // before its point is added, and the count never resets between drops.
                        if (numNegative++ > 2)
                        {
                            break;
                        }
                    }
                    newWaveform.Points.Add(new PointF((spiroTest.LiveData[i].Time - preMax.Time - FEV1Time) / 1000.0f, (spiroTest.LiveData[i].Volume - preMax.Volume) / 100.0f));
                    lastData = spiroTest.LiveData[i].Volume;
                }

                // Earlier samples are prepended until one is more than 3000 time units before the
                // start sample. That sample is still included before the loop stops.
                int toTime = spiroTest.LiveData[beforeMaxPoint].Time - 3000;
                int cumTime = 0;

                // j counts back from the start sample while the index stays above zero.
                for (int j = 1; (beforeMaxPoint - j) > 0; j++)
                {
                    newWaveform.Points.Insert(0, new PointF((spiroTest.LiveData[beforeMaxPoint - j].Time - preMax.Time - FEV1Time) / 1000.0f, (spiroTest.LiveData[beforeMaxPoint - j].Volume - preMax.Volume) / 100.0f));
                    // This holds the time of the sample just prepended.
                    cumTime = (spiroTest.LiveData[beforeMaxPoint - j]).Time;
                    if (cumTime < toTime)
                    {
                        break;
                    }
                }

                this.Waveforms.Add(newWaveform);

                if (seriesName != "")
                {
                    this.Legend.Add(new GraphKey(seriesName, color));
                }
            }
        }

        /// <summary>
        /// Draws the single predicted curve in steps of 0.25 across the x axis, shifted by the axis
        /// origin. Example: FEV1/FVC of 80 gives t = −1/ln(0.2) ≈ 0.62, so at x = 1 the volume is
        /// 0.8 × VC.
        /// </summary>
        protected override void DrawPredictedLine(Graphics graphics)
        {
            if (PredictedValues != null && PredictedValues.Count > 0)
            {
                NormalValue fev1Fvc = PredictedValues.GetNormalValue(SpirometryParameter.Fev1Fvc);
                NormalValue VC = PredictedValues.GetNormalValue(SpirometryParameter.Vc);
                if (fev1Fvc != null && fev1Fvc.Value > 0 && VC != null && VC.Value > 0)
                {
                    // t must be positive for the curve to rise toward VC, which holds for ratios
                    // between 0 and 100.
                    float t = -1 / (float)Math.Log(1 - (float)fev1Fvc.Value / 100);
                    SmoothingMode smoothingMode = graphics.SmoothingMode;
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    try
                    {
                        using (Pen pen = new Pen(_predictedColor, 30))
                        {
                            PointF lastPoint = new PointF(
                                (float)AxisX.ScaledValueToLogicalValue(0),
                                (float)AxisY.ScaledValueToLogicalValue(0));

                            for (float i = 0; i < AxisX.MaximumValue; i += 0.25f)
                            {
                                float volume = (float)VC.Value * (1 - (float)Math.Exp(-i / t));
                                PointF point = new PointF(
                                    (float)AxisX.ScaledValueToLogicalValue(i + AxisX.OriginValue),
                                    (float)AxisY.ScaledValueToLogicalValue(volume));
                                graphics.DrawLine(pen, lastPoint, point);
                                lastPoint = point;
                            }
                        }
                    }
                    finally
                    {
                        graphics.SmoothingMode = smoothingMode;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the predicted band. The lower curve runs forward with the lower limits and the
        /// upper curve runs back with the upper limits, so pointList forms one closed polygon for
        /// DrawArea.
        /// </summary>
        protected override void DrawPredictedArea(Graphics graphics)
        {
            if (PredictedValues != null && PredictedValues.Count > 0)
            {
                NormalValue fev1Fvc = PredictedValues.GetNormalValue(SpirometryParameter.Fev1Fvc);
                NormalValue VC = PredictedValues.GetNormalValue(SpirometryParameter.Vc);
                if ((fev1Fvc != null) && (fev1Fvc.Value > 0) && (fev1Fvc.LowerLimit > 0) &&
                    (fev1Fvc.UpperLimit > 0) && (VC != null) && (VC.LowerLimit > 0) && (VC.UpperLimit > 0))
                {
                    List<PointF> pointList = new List<PointF>(200);
                    // Ratios of 100 or more are clamped to 99 so that 1 − r/100 stays positive and
                    // the logarithm finite. The clamped values are written back into the
                    // NormalValue objects held by PredictedValues.
                    fev1Fvc.Value = (fev1Fvc.Value >= 100)?(99):(fev1Fvc.Value);
                    fev1Fvc.UpperLimit = (fev1Fvc.UpperLimit >= 100)?(99):(fev1Fvc.UpperLimit);
                    fev1Fvc.LowerLimit = (fev1Fvc.LowerLimit >= 100)?(99):(fev1Fvc.LowerLimit);
                    float t = -1 / (float)Math.Log(1 - (float)fev1Fvc.LowerLimit / 100);
                    float cutOffVolume = (float)AxisX.MaximumValue;
                    for (float i = 0; i <= cutOffVolume; i += 0.25f)
                    {
                        float volume = (float)VC.LowerLimit * (1 - (float)Math.Exp(-i / t));
                        pointList.Add(new PointF(
                            (float)AxisX.ScaledValueToLogicalValue(i+AxisX.OriginValue),
                            (float)AxisY.ScaledValueToLogicalValue(volume)));
                    }
                    t = -1 / (float)Math.Log(1 - (float)fev1Fvc.UpperLimit / 100);
                    // The return pass starts at the same cut-off as the forward pass, so the upper
                    // and lower curves cover the same x range.
                    for (float i = cutOffVolume; i >= 0; i -= 0.25f)
                    {
                        float volume = (float)VC.UpperLimit * (1 - (float)Math.Exp(-i / t));
                        pointList.Add(new PointF(
                            (float)AxisX.ScaledValueToLogicalValue(i + AxisX.OriginValue),
                            (float)AxisY.ScaledValueToLogicalValue(volume)));
                    }
                    DrawArea(graphics, pointList.ToArray(), _predictedColor);
                }
                else
                {
                    DrawPredictedLine(graphics);
                }
            }
        }

    }
}
