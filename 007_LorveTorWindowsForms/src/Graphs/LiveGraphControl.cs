/*
 * Extends the graph control with a single live trace that grows one point at a time, while the
 * static waveforms, legend and background are drawn by the base painting path. AddLivePoint first
 * asks LiveScaleCheck whether the new point lies outside the current axis ranges. If it does, the
 * axes are widened, the control is refreshed and the stored live points are replayed; then the new
 * point is stored and its segment drawn at once. On every repaint DrawWaves redraws the whole
 * stored live trace, shifted by xShift, over the static waves. Reset or ResetLive must run before
 * points are added, because the live waveform starts out null. Waveform holds a list of points
 * with colour, width and dash style, and can be filled from comma-separated text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using SpiroConnect.Common.Settings;

namespace LorveTor.WindowsForms.Graphs
{
    /// <summary>
    /// Class is not sealed so BloodGasGraphControl can be derived
    /// </summary>
    public class LiveGraphControl : GraphControl
    {

        /// <summary>
        /// Live trace storage; it stays null until ResetLive runs, and AddLivePoint dereferences it
        /// without a check.
        /// </summary>
        protected Waveform m_liveWaveForm;
        public Waveform LiveWaveForm
        {
            get => m_liveWaveForm;
            set => m_liveWaveForm = value;
        }

        /// <summary>
        /// Offset in axis units added to every live point's X when the live trace is repainted;
        /// segments drawn immediately by AddLivePoint use the raw X instead.
        /// </summary>
        public float xShift = 0;
        /// <summary>
        /// Clears the legend and the static waveforms as well as the live trace, zeroes xShift and
        /// then requests a repaint.
        /// </summary>
        public virtual void Reset()
        {
            xShift = 0;
            Legend.Clear();
            Waveforms.Clear();
            ResetLive();
            Invalidate();
        }

        /// <summary>
        /// Replaces the live trace with an empty blue one of width 1 and room for 100 points, then
        /// seeds it with (0, 0). The seed gives LiveScaleCheck a first point to replay from and
        /// makes its rescale test active.
        /// </summary>
        public virtual void ResetLive()
        {
            m_liveWaveForm = null;
            m_liveWaveForm = new Waveform(Color.Blue, 1, 100);
            
            m_liveWaveForm.Points.Add(new PointF(0, 0));
			MoveTo(0, 0);  // move to this point whenever we resume drawing, (move to does not stop smoothing)

            Invalidate();
        }

        /// <summary>
        /// Draws the static waves through the base class, then the live trace with antialiasing,
        /// and restores the previous smoothing mode. The live trace needs at least two points
        /// because DrawLines requires two, so a freshly reset trace holding only (0, 0) is skipped.
        /// </summary>
        public override void DrawWaves(Graphics graphics)
        {
            base.DrawWaves(graphics);
            SmoothingMode _old_mode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;   // smooth out the traces
            if (LiveWaveForm != null && LiveWaveForm.Points.Count > 1)
            {
                var wave = LiveWaveForm;
                PointF[] waveform_points;
                // With DrawFromOrigin the array gets one extra leading point at (xShift, 0), so
                // the line starts at the origin moved by the same offset as the data.
                if (wave.DrawFromOrigin)
                {
                    waveform_points = new PointF[wave.Points.Count + 1];
                    waveform_points[0].X = AxisX.ScaledValueToLogicalValue(0 + xShift);
                    waveform_points[0].Y = AxisY.ScaledValueToLogicalValue(0);

                    for (int j = 0; j < wave.Points.Count; j++)
                    {
                        waveform_points[j + 1].X = AxisX.ScaledValueToLogicalValue(wave.Points[j].X + xShift);
                        var pointy = wave.Points[j].Y;
                        // Outside ExpOnlyMode, values below the Y minimum are pinned to it: with a
                        // minimum of -12, a stored Y of -15 is drawn at -12. In ExpOnlyMode the
                        // value is drawn as stored.
                        if (pointy < AxisY.MinimumValue && !ExpOnlyMode)
                        {
                            pointy = (float)AxisY.MinimumValue;
                        }
                        waveform_points[j + 1].Y = AxisY.ScaledValueToLogicalValue(pointy);
                    }
                }
                else
                {
                    waveform_points = new PointF[wave.Points.Count];
                    for (int j = 0; j < wave.Points.Count; j++)
                    {
                        waveform_points[j].X = AxisX.ScaledValueToLogicalValue(wave.Points[j].X + xShift);
                        var pointy = wave.Points[j].Y;
                        if (pointy < AxisY.MinimumValue && !ExpOnlyMode)
                        {
                            pointy = (float)AxisY.MinimumValue;
                        }
                        waveform_points[j].Y = AxisY.ScaledValueToLogicalValue(pointy);
                    }
                }

                // The live pen takes the waveform's colour and width but not its dash style.
                using (var pen = new Pen(wave.Colour, wave.Thickness))
                {
                    graphics.DrawLines(pen, waveform_points);
                }

            }
            graphics.SmoothingMode = _old_mode; // restore the smoothing mode
        }

        /// <summary>
        /// Stores and draws a live point after letting LiveScaleCheck widen the axes by 5 on X and
        /// 2 on Y when the point falls outside them. The check runs before the point is added, so a
        /// rescale replays only the earlier points, and PlotLivePoint draws the new one afterwards.
        /// </summary>
        public virtual void AddLivePoint(float x, float y)
        {
            LiveScaleCheck(new PointF(x, y), 5, 2, m_liveWaveForm);
            m_liveWaveForm.Points.Add(new PointF(x, y));
            PlotLivePoint(x, y);
        }

        /// <summary>
        /// Same as the other overload, except that the caller supplies the amount each axis widens
        /// by.
        /// </summary>
        public virtual void AddLivePoint(float x, float y, int xInc, int yInc)
        {
            LiveScaleCheck(new PointF(x, y), xInc, yInc, m_liveWaveForm);
            m_liveWaveForm.Points.Add(new PointF(x, y));
            PlotLivePoint(x, y);
        }

        /// <summary>
        /// Widens at most one side of each axis by one step and reports whether anything changed.
        /// For example, with an X range of 0 to 10, a point at X 11 and deltaX 5 gives SetXRange(0,
        /// 15). A single step may leave the point still outside; the step is not repeated. Y is
        /// never widened in ExpOnlyMode, and an empty waveform returns false without any check.
        /// </summary>
        public virtual bool LiveScaleCheck(PointF point, int deltaX, int deltaY, Waveform liveWaveform)
        {
            if (liveWaveform.Points.Count > 0)
            {
                bool bIsRescale = false;

                if (point.X < AxisX.MinimumValue)
                {
                    SetXRange(AxisX.MinimumValue - deltaX, AxisX.MaximumValue);
                    bIsRescale = true;
                }
                else if (point.X > AxisX.MaximumValue)
                {
                    SetXRange(AxisX.MinimumValue, AxisX.MaximumValue + deltaX);
                    // SetXMarks(5) is called once AxisX.MaximumValue plus deltaX minus
                    // AxisX.MinimumValue exceeds 20.
                    if (AxisX.MaximumValue + deltaX - AxisX.MinimumValue > 20)
                        SetXMarks(5);

                    bIsRescale = true;
                }

                if (point.Y < AxisY.MinimumValue && !ExpOnlyMode)
                {
                    SetYRange(AxisY.MinimumValue - deltaY, AxisY.MaximumValue);
                    bIsRescale = true;
                }
                else if (point.Y > AxisY.MaximumValue && !ExpOnlyMode)
                {
                    SetYRange(AxisY.MinimumValue, AxisY.MaximumValue + deltaY);
                    bIsRescale = true;
                }

                // Refresh repaints synchronously. The drawing position is then moved to the first
                // stored point, and the remaining points are replayed through
                // GraphControl.PlotLivePoint, so the new point can be drawn after them.
                if (bIsRescale)
                {
                    // redraw and move to liveWavefor pont 0,0
                    Refresh();
                    MoveTo(liveWaveform.Points[0].X, liveWaveform.Points[0].Y);
                    for (int i = 1; i < liveWaveform.Points.Count; i++)
                        base.PlotLivePoint(liveWaveform.Points[i].X, liveWaveform.Points[i].Y);
                }
                return bIsRescale;
            }
            return false;
        }

        /// <summary>
        /// Chooses whether DrawBackground adds the predicted values as a line or as an area; any
        /// other value draws neither.
        /// </summary>
        public SpiroConnect.Common.Settings.NormalValueGraphDisplayType PredictedDisplayType { get; set; }

        protected Color _predictedColor = Color.Gainsboro;

        /// <summary>
        /// Predicted values are painted right after the plain background, so the grid, axes and
        /// waves that DrawGraph paints later sit on top of them.
        /// </summary>
        public override void DrawBackground(Graphics graphics)
        {
            base.DrawBackground(graphics);
            DrawPredicted(graphics);
        }

        private void DrawPredicted(Graphics graphics)
        {
            switch (PredictedDisplayType)
            {
                case SpiroConnect.Common.Settings.NormalValueGraphDisplayType.Line:
                    DrawPredictedLine(graphics);
                    break;
                case SpiroConnect.Common.Settings.NormalValueGraphDisplayType.Area:
                    DrawPredictedArea(graphics);
                    break;
            }
        }

        /// <summary>
        /// These hooks are empty; derived graphs supply the actual predicted-value drawing.
        /// </summary>
        protected virtual void DrawPredictedLine(Graphics graphics) {}

        protected virtual void DrawPredictedArea(Graphics graphics) {}

	}

	/// <summary>
	/// A trace held as a list of points in axis units, plus pen settings. The list object is fixed
	/// per instance, but callers change its contents freely through Points.
	/// </summary>
	public class Waveform
	{
		private readonly List<PointF> m_points;

		public List<PointF> Points => m_points;

        public Color Colour { get; set; }

        public int Thickness { get; set; }

        public bool DrawFromOrigin { get; set; }

		public object Tag { get; set; } // just to use internally by user

        protected DashStyle m_dashStyle;

        public DashStyle DashStyle
        {
            get => m_dashStyle;
            set => m_dashStyle = value;
        }

		/// <summary>
		/// NumPoints only sets the list's initial capacity; it does not limit how many points can
		/// be added.
		/// </summary>
		public Waveform(Color colour, int Thick, int NumPoints)
		{
			Colour = colour;
			Thickness = Thick;
			m_points = new List<PointF>(NumPoints);
            m_dashStyle = DashStyle.Solid;
        }

        public Waveform(Color colour, int Thick, DashStyle dashStyle, int NumPoints)
		{
			Colour = colour;
			Thickness = Thick;
            m_points = new List<PointF>(NumPoints);
            m_dashStyle = dashStyle;

        }

        /// <summary>
        /// Builds the trace from text through SetData, so a malformed line throws out of the
        /// constructor.
        /// </summary>
        public Waveform(string data, float xFactor, float yFactor, Color colour, int Thick, int NumPoints)
		{
			Colour = colour;
			Thickness = Thick;
			m_points = new List<PointF>(NumPoints);
			SetData(data, xFactor, yFactor);
            m_dashStyle = DashStyle.Solid;
        }

		public Waveform(string data, float xFactor, float yFactor, Color colour, int Thick, int NumPoints, bool DrawFromOrigin)
		{
			Colour = colour;
			Thickness = Thick;
			m_points = new List<PointF>(NumPoints);
			this.DrawFromOrigin = DrawFromOrigin;
			SetData(data, xFactor, yFactor);
            m_dashStyle = DashStyle.Solid;
        }
        public Waveform(string data, float xFactor, float yFactor, Color colour, int Thick, int NumPoints, bool DrawFromOrigin,DashStyle dashStyle)
        {
            Colour = colour;
            Thickness = Thick;
            m_points = new List<PointF>(NumPoints);
            this.DrawFromOrigin = DrawFromOrigin;
            SetData(data, xFactor, yFactor);
            m_dashStyle = dashStyle;
        }

        /// <summary>
        /// Parses newline-separated "x,y" pairs as invariant-culture numbers and appends each point
        /// scaled by the factors. Empty lines are skipped, and points already in the list are kept.
        /// Example: "1.5,2\n3,4" with xFactor 2 and yFactor 10 adds (3, 20) and (6, 40). A line
        /// with no comma throws IndexOutOfRangeException, a non-numeric field throws
        /// FormatException, and fields after the second are ignored.
        /// </summary>
        public void SetData(string data, float xFactor, float yFactor)
		{
			string[] coords = data.Split(new char[] { '\n' });
			for(uint i = 0; i < coords.Length; i++)
			{
				if(coords[i].Length > 0)
				{
					string[] thisPoint = coords[i].Split(new char[] { ',' });

					PointF p = new PointF();
					p.X = float.Parse(thisPoint[0], System.Globalization.CultureInfo.InvariantCulture.NumberFormat) * xFactor;
					p.Y = float.Parse(thisPoint[1], System.Globalization.CultureInfo.InvariantCulture.NumberFormat) * yFactor;
					Points.Add(p);
				}
			}

		}

	}
}
