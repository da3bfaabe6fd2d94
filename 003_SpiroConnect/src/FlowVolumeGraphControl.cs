/*
 * Plots spirometry flow against volume. Stored tests become waveforms, shifted so that no volume
 * falls below zero. Live points are shifted by the most negative volume seen so far. Predicted
 * values are drawn either as a dashed three-point outline or as a filled polygon of normal-range
 * limits. Every coordinate passes through AxisX/AxisY.ScaledValueToLogicalValue before it is
 * drawn. The two shift fields are the only state of its own, and Reset clears both before calling
 * the base. DrawPredictedArea falls back to DrawPredictedLine when the limits it needs are missing
 * or not positive, and it uses IntersectPoints to place some polygon corners.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

using LorveTor.WindowsForms.Graphs;
using LorveTor.Business.Spirometry;
using LorveTor.Business;
using LorveTor.Business.Spirometry.NormalValues;


namespace SpiroConnect
{
    public class FlowVolumeGraphControl : LiveGraphControl
    {
        /// <summary>
        /// Scratch value used only inside AddTest: it holds min(0, lowest volume of the test being
        /// added), and it is set back to zero when AddTest finishes.
        /// </summary>
        private float volumeShift = 0.0f;
        /// <summary>
        /// Largest magnitude of negative volume met by PlotLivePoint since the last Reset. It only
        /// grows, so live points never shift back left during a blow.
        /// </summary>
        private float liveVolumeShift = 0.0f;
        public FlowVolumeGraphControl()
            : base ()
        {
        }

        /// <summary>
        /// Both shifts are cleared before the base reset, so the next test or live session starts
        /// unshifted.
        /// </summary>
        public override void Reset()
        {
            volumeShift = 0.0f;
            liveVolumeShift = 0.0f;
            base.Reset();
        }

        /// <summary>
        /// A call with just a test and a colour binds to this overload rather than the one with the
        /// optional name, because C# prefers the candidate that needs no default arguments. So this
        /// path never adds a legend entry.
        /// </summary>
        public void AddTest(SpirometryTest spiroTest, Color color)
        {

            Waveform newWaveform = new Waveform(color, 1, spiroTest.LiveData.Count + 1);

            // The scan starts from the field's zero, so only negative volumes change it: a test
            // whose volumes are all positive keeps a shift of 0.
            foreach (LiveDataPoint p in spiroTest.LiveData)
            {
                if (p.Volume < volumeShift)
                {
                    volumeShift = p.Volume;
                }
            }
            // Example: volumes {-50, 0, 300} give a shift of -50, so the leading point is (0.5, 0)
            // and the samples land at x = 0, 0.5 and 3.5. The leading point marks where zero
            // volume moved to.
            float wfStart = (-volumeShift / 100.0f);
            newWaveform.Points.Add(new PointF(wfStart, 0));
            foreach (LiveDataPoint p in spiroTest.LiveData)
            {
                float x = p.Volume - volumeShift;
                // Both axes are scaled by 1/100, and flow is not shifted.
                newWaveform.Points.Add(new PointF(x / 100.0f, p.Flow / 100.0f));
            }
            this.Waveforms.Add(newWaveform);
            Invalidate();

            // Clearing here keeps one test's minimum from leaking into the next AddTest call.
            volumeShift = 0.0f;
        }

        /// <summary>
        /// Same shift and scaling as the two-argument overload. The only difference is the legend
        /// key, added when a series name is given.
        /// </summary>
        public void AddTest(SpirometryTest spiroTest, Color color, string seriesName = "")
        {

            Waveform newWaveform = new Waveform(color, 1, spiroTest.LiveData.Count + 1);

            foreach (LiveDataPoint p in spiroTest.LiveData)
            {
                if (p.Volume < volumeShift)
                {
                    volumeShift = p.Volume;
                }
            }
            float wfStart = (-volumeShift / 100.0f);
            newWaveform.Points.Add(new PointF(wfStart, 0));
            foreach (LiveDataPoint p in spiroTest.LiveData)
            {
                float x = p.Volume - volumeShift;
                newWaveform.Points.Add(new PointF(x / 100.0f, p.Flow / 100.0f));
            }

            this.Waveforms.Add(newWaveform);
            // An empty name, which is the default, adds the waveform with no legend entry.
            if (seriesName != "")
            {
                this.Legend.Add(new GraphKey(seriesName, color));
            }
            Invalidate();

            volumeShift = 0.0f;
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // FlowVolumeGraphControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.Name = "FlowVolumeGraphControl";
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Shifts each live volume right by liveVolumeShift so that negative volumes stay on the
        /// plot. Example: live volumes -0.2 then -0.5 raise the shift to 0.5, so the second point
        /// is plotted at volume 0.0.
        /// </summary>
        protected override void PlotLivePoint(float volume, float flow)
        {
            if (volume < 0)
            {
                float t = Math.Abs(volume);
                if (t > liveVolumeShift)
                {
                    liveVolumeShift = t;
                    // A full Refresh is needed when the shift grows, because points already drawn
                    // used the old shift. It only happens when the point count is a non-zero
                    // multiple of 5, which limits how often the whole control repaints.
                    if (LiveWaveForm.Points.Count > 0 && LiveWaveForm.Points.Count % 5 == 0)
                    {
                        this.Refresh();
                    }
                }
            }

            // Hands the current shift to the base class through its xShift member before the point
            // is plotted.
            xShift = liveVolumeShift;

            base.PlotLivePoint(volume + liveVolumeShift, flow);
        }

        /// <summary>
        /// Stores the point in the live waveform and calls the base plotting directly. This
        /// bypasses the override above, so no volume shift is applied here.
        /// </summary>
        public override void AddLivePoint(float x, float y)
        {
            m_liveWaveForm.Points.Add(new PointF(x, y));
            base.PlotLivePoint(x, y);
        }

        /// <summary>
        /// Normal values for the predicted overlays. When it is null or empty, both predicted
        /// drawing methods draw nothing.
        /// </summary>
        public NormalValueList PredictedValues { get; set; }

        /// <summary>
        /// Draws a dashed triangle: from the origin up to predicted PEF at one twelfth of predicted
        /// VC, then down to zero flow at VC. Nothing is drawn unless both values exist and are
        /// positive.
        /// </summary>
        protected override void DrawPredictedLine(Graphics graphics)
        {
            if (PredictedValues != null && PredictedValues.Count > 0)
            {
                NormalValue pef = PredictedValues.GetNormalValue(SpirometryParameter.Pef);
                // The VC value is used for the predicted volume axis.
                NormalValue vc = PredictedValues.GetNormalValue(SpirometryParameter.Vc);
                if (pef != null && pef.Value > 0 && vc != null && vc.Value > 0)
                {
                    // The smoothing mode is saved and restored in finally, so later drawing on the
                    // shared Graphics keeps its previous mode even if drawing throws.
                    SmoothingMode oldSmoothMode = graphics.SmoothingMode;     
                    graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    try
                    {
                        using (Pen pen = new Pen(_predictedColor, 20))
                        {                  
                            pen.DashStyle = DashStyle.Dash;    
                            PointF border0Point = new PointF(
                                (float)AxisX.ScaledValueToLogicalValue(0),
                                (float)AxisY.ScaledValueToLogicalValue(0)
                                );
                            PointF border1Point = new PointF(
                                (float)AxisX.ScaledValueToLogicalValue(vc.Value / 12),
                                (float)AxisY.ScaledValueToLogicalValue(pef.Value)
                                );
                            PointF border2Point = new PointF(
                                (float)AxisX.ScaledValueToLogicalValue(vc.Value),
                                (float)AxisY.ScaledValueToLogicalValue(0)
                                );

                            graphics.DrawLine(pen, border0Point, border1Point);
                            graphics.DrawLine(pen, border1Point, border2Point);
                        }
                    }
                    finally
                    {
                        graphics.SmoothingMode = oldSmoothMode;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the outline of the normal range and fills it with DrawArea. Upper limits run
        /// outward from the origin to VC upper at zero flow, then lower limits run back to the
        /// origin. The full 13-point form needs positive lower limits for VC, PEF and all three MEF
        /// values. A 7-point form needs only VC and PEF. Otherwise it falls back to the dashed
        /// line.
        /// </summary>
        protected override void DrawPredictedArea(Graphics graphics)
        {
            if (PredictedValues != null && PredictedValues.Count > 0)
            {
                // intersect holds two segments for IntersectPoints: [0]-[1] and [2]-[3].
                PointF[] borderpoints = new PointF[13];
                PointF[] intersect = new PointF[4];

                NormalValue vc = PredictedValues.GetNormalValue(SpirometryParameter.Vc);
                NormalValue PEF = PredictedValues.GetNormalValue(SpirometryParameter.Pef);
                NormalValue MEF25 = PredictedValues.GetNormalValue(SpirometryParameter.Fef25);
                NormalValue MEF50 = PredictedValues.GetNormalValue(SpirometryParameter.Fef50);
                NormalValue MEF75 = PredictedValues.GetNormalValue(SpirometryParameter.Fef75);

                // Without VC or PEF neither polygon can be built, and the method returns without
                // drawing even the fallback line.
                if (vc == null || PEF == null)
                    return;

                //These criteria are only valid for small values of FEV1 or at least for FEV1 < 5 L, beyond that we should use a straight line between PEF and 
                //(0,5,0.0). Set Q3 cut-off first.
                double cutOffPEF = PEF.UpperLimit+10.0;

                // All five values must be present with positive lower limits to take the 13-point
                // path.
                if ((vc != null) && (MEF25 != null) && (MEF50 != null) && 
                    (MEF75 != null) && (PEF != null) && (vc.LowerLimit > 0) && (PEF.LowerLimit > 0) &&
                    (MEF25.LowerLimit > 0) && (MEF50.LowerLimit > 0) && (MEF75.LowerLimit > 0))
                {

                    // Points 0 to 6 trace the upper boundary outward from the origin.
                    borderpoints[0].X = (float)AxisX.ScaledValueToLogicalValue(0);
                    borderpoints[0].Y = (float)AxisY.ScaledValueToLogicalValue(0);

                    // The PEF plateau spans from one tenth of VC lower to one tenth of VC upper,
                    // both at PEF upper.
                    borderpoints[1].X = (float)AxisX.ScaledValueToLogicalValue(vc.LowerLimit / 10);
                    borderpoints[1].Y = (float)AxisY.ScaledValueToLogicalValue(PEF.UpperLimit);
                    
                    borderpoints[2].X = (float)AxisX.ScaledValueToLogicalValue(vc.UpperLimit / 10);
                    borderpoints[2].Y = (float)AxisY.ScaledValueToLogicalValue(PEF.UpperLimit);

                    if (MEF25 != null)
                    {
                        // The MEF25, MEF50 and MEF75 upper limits sit at 1/4, 1/2 and 3/4 of VC
                        // upper. Example: VC upper 400 puts them at 100, 200 and 300.
                        borderpoints[3].X = (float)AxisX.ScaledValueToLogicalValue(vc.UpperLimit / 4); ;
                        borderpoints[3].Y = (float)AxisY.ScaledValueToLogicalValue(MEF25.UpperLimit);
                    }

                    if (MEF50 != null)
                    {
                        borderpoints[4].X = (float)AxisX.ScaledValueToLogicalValue(vc.UpperLimit / 2);
                        borderpoints[4].Y = (float)AxisY.ScaledValueToLogicalValue(MEF50.UpperLimit);
                    }
                    
                    if (PEF.UpperLimit > cutOffPEF)
                    {
                        intersect[0].X = (float)AxisX.ScaledValueToLogicalValue(0);
                        intersect[0].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                        intersect[1].X = (float)AxisX.ScaledValueToLogicalValue(5);
                        intersect[1].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                        intersect[2].X = (int)AxisX.MinimumValue;
                        intersect[2].Y = (int)AxisY.MinimumValue;
                        intersect[3].X = borderpoints[1].X;
                        intersect[3].Y = borderpoints[1].Y;
                        IntersectPoints(intersect, ref borderpoints[1]);
                        if (MEF25.UpperLimit > cutOffPEF)
                        {
                            borderpoints[2].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                            intersect[0].X = (float)AxisX.ScaledValueToLogicalValue(0);
                            intersect[0].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                            intersect[1].X = (float)AxisX.ScaledValueToLogicalValue(5);
                            intersect[1].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                            intersect[2].X = borderpoints[3].X;
                            intersect[2].Y = borderpoints[3].Y;
                            intersect[3].X = borderpoints[4].X;
                            intersect[3].Y = borderpoints[4].Y;
                            IntersectPoints(intersect, ref borderpoints[3]);
                        }
                        else
                        {
                            intersect[0].X = (float)AxisX.ScaledValueToLogicalValue(0);
                            intersect[0].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                            intersect[1].X = (float)AxisX.ScaledValueToLogicalValue(5);
                            intersect[1].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                            intersect[2].X = borderpoints[2].X;
                            intersect[2].Y = borderpoints[2].Y;
                            intersect[3].X = borderpoints[3].X;
                            intersect[3].Y = borderpoints[3].Y;
                            IntersectPoints(intersect, ref borderpoints[2]);
                        }
                    }
                    if (MEF75 != null)
                    {
                        // Points 5 and 6 finish the upper side, ending on the volume axis at VC
                        // upper.
                        borderpoints[5].X = (float)AxisX.ScaledValueToLogicalValue(vc.UpperLimit * 3 / 4); ;
                        borderpoints[5].Y = (float)AxisY.ScaledValueToLogicalValue(MEF75.UpperLimit);
                    }

                    borderpoints[6].X = (float)AxisX.ScaledValueToLogicalValue(vc.UpperLimit);
                    borderpoints[6].Y = (float)AxisY.ScaledValueToLogicalValue(0);

                    // Points 7 to 10 return along the lower limits, using fractions of VC lower
                    // from 3/4 down to 1/4.
                    borderpoints[7].X = (float)AxisX.ScaledValueToLogicalValue(vc.LowerLimit);
                    borderpoints[7].Y = (float)AxisY.ScaledValueToLogicalValue(0);

                    if (MEF75 != null)
                    {
                        borderpoints[8].X = (float)AxisX.ScaledValueToLogicalValue(vc.LowerLimit * 3 / 4); ;
                        borderpoints[8].Y = (float)AxisY.ScaledValueToLogicalValue(MEF75.LowerLimit);
                    }
                    if (MEF50 != null)
                    {
                        borderpoints[9].X = (float)AxisX.ScaledValueToLogicalValue(vc.LowerLimit / 2);
                        borderpoints[9].Y = (float)AxisY.ScaledValueToLogicalValue(MEF50.LowerLimit);
                    }

                    if (MEF25 != null)
                    {
                        borderpoints[10].X = (float)AxisX.ScaledValueToLogicalValue(vc.LowerLimit / 4);
                        borderpoints[10].Y = (float)AxisY.ScaledValueToLogicalValue(MEF25.LowerLimit);
                    }

                    // Point 11 closes the lower side. It is where the segment from the MEF25 lower
                    // point to (VC lower/10, PEF lower) meets the segment from the origin to (VC
                    // upper/10, PEF lower). When they do not cross, IntersectPoints puts it at the
                    // origin.
                    intersect[0].X = borderpoints[10].X;
                    intersect[0].Y = borderpoints[10].Y;

                    intersect[1].X = (float)AxisX.ScaledValueToLogicalValue(vc.LowerLimit / 10);
                    intersect[1].Y = (float)AxisY.ScaledValueToLogicalValue(PEF.LowerLimit);

                    intersect[2].X = (float)AxisX.ScaledValueToLogicalValue(0);
                    intersect[2].Y = (float)AxisY.ScaledValueToLogicalValue(0);

                    intersect[3].X = (float)AxisX.ScaledValueToLogicalValue(vc.UpperLimit / 10);
                    intersect[3].Y = (float)AxisY.ScaledValueToLogicalValue(PEF.LowerLimit);

                    IntersectPoints(intersect, ref borderpoints[11]);

                    borderpoints[12].X = (float)AxisX.ScaledValueToLogicalValue(0);
                    borderpoints[12].Y = (float)AxisY.ScaledValueToLogicalValue(0);

                    // Point 12 repeats the origin, so the polygon ends where it started.
                    DrawArea(graphics, borderpoints, _predictedColor);
                }
                else if (vc != null && vc.LowerLimit > 0 && PEF.LowerLimit > 0)
                {
                    // The reduced outline: origin, the PEF upper plateau, VC upper and VC lower on
                    // the axis, a clipped corner, and the origin again.
                    borderpoints = new PointF[7];
                    borderpoints[0].X = (float)AxisX.ScaledValueToLogicalValue(0);
                    borderpoints[0].Y = (float)AxisY.ScaledValueToLogicalValue(0);

                    borderpoints[1].X = (float)AxisX.ScaledValueToLogicalValue(vc.LowerLimit / 10);
                    borderpoints[1].Y = (float)AxisY.ScaledValueToLogicalValue(PEF.UpperLimit);

                    borderpoints[2].X = (float)AxisX.ScaledValueToLogicalValue(vc.UpperLimit / 10);
                    borderpoints[2].Y = (float)AxisY.ScaledValueToLogicalValue(PEF.UpperLimit);

                    borderpoints[3].X = (float)AxisX.ScaledValueToLogicalValue(vc.UpperLimit);
                    borderpoints[3].Y = (float)AxisY.ScaledValueToLogicalValue(0);

                    borderpoints[4].X = (float)AxisX.ScaledValueToLogicalValue(vc.LowerLimit);
                    borderpoints[4].Y = (float)AxisY.ScaledValueToLogicalValue(0);

                    if (PEF.UpperLimit > cutOffPEF)
                    {
                        intersect[0].X = (float)AxisX.ScaledValueToLogicalValue(0);
                        intersect[0].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                        intersect[1].X = (float)AxisX.ScaledValueToLogicalValue(5);
                        intersect[1].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                        intersect[2].X = (float)AxisX.ScaledValueToLogicalValue(0);
                        intersect[2].Y = (float)AxisY.ScaledValueToLogicalValue(0);
                        intersect[3].X = borderpoints[1].X;
                        intersect[3].Y = borderpoints[1].Y;
                        IntersectPoints(intersect, ref borderpoints[1]);

                        intersect[0].X = (float)AxisX.ScaledValueToLogicalValue(0);
                        intersect[0].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                        intersect[1].X = (float)AxisX.ScaledValueToLogicalValue(5);
                        intersect[1].Y = (float)AxisY.ScaledValueToLogicalValue(cutOffPEF);
                        intersect[2].X = borderpoints[2].X;
                        intersect[2].Y = borderpoints[2].Y;
                        intersect[3].X = borderpoints[3].X;
                        intersect[3].Y = borderpoints[3].Y;
                        IntersectPoints(intersect, ref borderpoints[2]);
                    }

                    // Point 5 is found as in the full path, but the first segment starts at VC
                    // lower on the volume axis because there is no MEF25 point.
                    intersect[0].X = borderpoints[4].X;
                    intersect[0].Y = borderpoints[4].Y;

                    intersect[1].X = (float)AxisX.ScaledValueToLogicalValue(vc.LowerLimit / 10);
                    intersect[1].Y = (float)AxisY.ScaledValueToLogicalValue(PEF.LowerLimit);

                    intersect[2].X = (float)AxisX.ScaledValueToLogicalValue(0);
                    intersect[2].Y = (float)AxisY.ScaledValueToLogicalValue(0);

                    intersect[3].X = (float)AxisX.ScaledValueToLogicalValue(vc.UpperLimit / 10);
                    intersect[3].Y = (float)AxisY.ScaledValueToLogicalValue(PEF.LowerLimit);

                    IntersectPoints(intersect, ref borderpoints[5]);

                    borderpoints[6].X = (float)AxisX.ScaledValueToLogicalValue(0);
                    borderpoints[6].Y = (float)AxisY.ScaledValueToLogicalValue(0);

                    DrawArea(graphics, borderpoints, _predictedColor);
                }
                else
                {
                    // Reached when the MEF values are missing and VC or PEF has a lower limit that
                    // is not positive.
                    DrawPredictedLine(graphics);
                }
            }
        }

        /// <summary>
        /// Intersects segment A = inter[0]-inter[1] with segment B = inter[2]-inter[3] using
        /// parameters uA and uB along each segment. A hit within both segments writes the point,
        /// truncated to whole numbers, into res and returns true. Otherwise res becomes the logical
        /// origin and it returns false.
        /// </summary>
        private Boolean IntersectPoints(PointF[] inter, ref PointF res)
        {
            float denomAB, denomCD, uA, uB;

            // The two denominators hold the same cross product. It is zero when the segments are
            // parallel, and float division then gives NaN or infinity. Both fail the range test
            // below, which sends the result to the fallback.
            denomAB = ((inter[3].Y - inter[2].Y) * (inter[1].X - inter[0].X) - (inter[3].X - inter[2].X) * (inter[1].Y - inter[0].Y));
            denomCD = ((inter[1].X - inter[0].X) * (inter[3].Y - inter[2].Y) - (inter[1].Y - inter[0].Y) * (inter[3].X - inter[2].X));
            // Example: A = (0,0)-(10,10) and B = (0,10)-(10,0) give a denominator of -200 and uA =
            // uB = 0.5, so res = (5,5).
            uA = ((inter[0].Y - inter[2].Y) * (inter[3].X - inter[2].X) - (inter[0].X - inter[2].X) * (inter[3].Y - inter[2].Y)) / denomAB;
            uB = ((inter[0].Y - inter[2].Y) * (inter[1].X - inter[0].X) - (inter[0].X - inter[2].X) * (inter[1].Y - inter[0].Y)) / denomCD;

            // Both parameters must lie in [0,1]. A crossing of the infinite lines outside either
            // segment counts as no intersection.
            if (!(((uA >= 0) && (uA <= 1) && (uB >= 0) && (uB <= 1))))
            {
                res.X = (float)AxisX.ScaledValueToLogicalValue(0);
                res.Y = (float)AxisY.ScaledValueToLogicalValue(0);
            }
            else
            {
                res.X = (int)(inter[0].X + uA * (inter[1].X - inter[0].X));
                res.Y = (int)(inter[0].Y + uA * (inter[1].Y - inter[0].Y));

                return true;
            }

            return false;
        }

    }
}
