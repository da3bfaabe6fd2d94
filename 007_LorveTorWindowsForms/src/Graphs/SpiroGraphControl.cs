/*
 * Draws a two-axis graph in the logical coordinates set up by SetTransform, painting in order the
 * background, the grid, the axes, the stored waveforms, the bars, any overlay handlers and the
 * legend. The plot rectangle _rectGraph is recomputed from the axis ranges on resize or by
 * RedrawRec. Waves, bars, areas and live segments are clipped to the axis extents, which in
 * ExpOnlyMode cover only one side of the Y origin. Live plotting bypasses painting: PlotLivePoint
 * draws straight onto the window handle, and when a point passes the axis maxima it picks new
 * ranges and asks for a full repaint. ExpOnlyMode changes the Y range through SetExpOnlyMode or
 * SetRelaxedExpOnlyMode, while painting re-applies the current mode without changing ranges.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing.Drawing2D;

namespace LorveTor.WindowsForms.Graphs
{
	/// <summary>
	/// Draws a graph with three axes, X, Y, and XY.
	/// </summary>
	public class GraphControl : GraphBase
	{
		/// <summary>
		/// During OnPaint, handlers receive the paint Graphics with the graph transform already
		/// applied, so they draw in logical graph units.
		/// </summary>
		public delegate void GraphOverlayDrawHandler(Graphics graphics);
		/// <summary>
		/// Raised right after the background fill, so anything drawn here sits beneath the grid,
		/// axes and waves.
		/// </summary>
		public event GraphOverlayDrawHandler DrawBackgroundOverlay;
        /// <summary>
        /// Raised after the waves and bars but before the legend, so overlays appear over the data
        /// and under the legend.
        /// </summary>
        public event GraphOverlayDrawHandler DrawGraphOverlay;

		/// <summary>
		/// Static traces drawn on every paint; callers edit the list directly and must invalidate
		/// the control to see the change.
		/// </summary>
		private readonly List<Waveform> _waves;

		public List<Waveform> Waveforms => _waves;

		/// <summary>
		/// Each bar is drawn from the origin, so only its length, thickness and fill colour matter.
		/// </summary>
		private readonly List<Bar> _bars;

		public List<Bar> Bars => _bars;

  
        /// <summary>
        /// Entries drawn by DrawLegend in list order, each placed 300 logical units (480 in
        /// ExpOnlyMode) further along Y than the one before.
        /// </summary>
        private readonly List<GraphKey> _legend;
        public List<GraphKey> Legend => _legend;

        private string _titleX;
        private string _titleY;
        private string _graphTitle;
        private string _graphValues;

        [Category("Appearance"), Description("This sets the colour of the internal graph area")]
        public Color GraphColor
        {
            get => _colGraphBack;
            set => _colGraphBack = value;
        }

        /// <summary>
        /// Colour of the segments PlotLivePoint draws immediately; a repaint draws stored traces in
        /// each waveform's own colour instead.
        /// </summary>
        [Category("Appearance"), Description("This sets the colour of the live curve")]
        public Color LiveColor
        {
            get => _colLive;
            set => _colLive = value;
        }

        /// <summary>
        /// Like the other text properties here, the setter also copies the value into the axis
        /// object that draws it; graphTitle goes to AxisX and graphValues to AxisY.
        /// </summary>
        [Category("Appearance"), Description("This sets the title of the X axis of the graph")]
        public string TitleX
        {
            get => _titleX;
            set
            {
                _titleX = value;
                AxisX.Title = _titleX;
            }
        }

        [Category("Appearance"), Description("This sets the title of the graph")]
        public string graphTitle
        {
            get => _graphTitle;
            set
            {
                _graphTitle = value;
                AxisX.graphTitle = _graphTitle;
            }
        }

       [Category("Appearance"), Description("This sets the values to be displayed top right of the graph")]
		public string graphValues
        {
            get => _graphValues;
            set
            {
                _graphValues = value;
                AxisY.graphValues = _graphValues;
            }
        }

        [Category("Appearance"), Description("This sets the title of the Y axis of the graph")]
		public string TitleY
        {
            get => _titleY;
            set
            {
                _titleY = value;
                AxisY.Title = _titleY;
            }
        }

        /// <summary>
        /// Grid spacings in axis units, passed to DrawGrid on each paint; changing them does not
        /// trigger a repaint.
        /// </summary>
        [Category("Appearance"), Description("This sets the X interval of the grid"), DefaultValue(1)]
		public double GridX
        {
            get => _gridX;
            set => _gridX = value;
        }

       [Category("Appearance"), Description("This sets the Y interval of the grid"), DefaultValue(1)]
		public double GridY
        {
            get => _gridY;
            set => _gridY = value;
        }

		private double _gridX = 1;
		private double _gridY = 1;
		private Color _colGraphBack = Color.White;
        private Color _colLive = Color.Blue;

        /// <summary>
        /// Sets up both axes, an X range of 0 to 10, a Y range chosen by ExpOnlyMode, unit ticks
        /// and marks, shared Calibri 10 fonts and empty lists. Double buffering keeps the full
        /// repaints that follow each rescale from flickering.
        /// </summary>
        public GraphControl() : base()
		{
			AxisX = new AxisX();
			AxisY = new AxisY();
			AxisX.Margin = 900;
			AxisX.ResizeFonts = true;
			AxisY.ResizeFonts = true;
			AxisY.VerticalTitle = false;
			SetXRange(0.0d, 10.0d);
            // ExpOnlyMode keeps only a small margin below zero (-1 to 12); otherwise Y is
            // symmetric, -12 to 12.
            if (ExpOnlyMode)
            {
				SetYRange(-1.0d, 12.0d);
            } else
            {
				SetYRange(-12.0d, 12.0d);
			}
			SetTicks(1.0d, 1.0d);
			SetMarks(1.0d, 1.0d);
			Font marksFont = new Font("Calibri", 10f, FontStyle.Regular);
			AxisX.MarksFont = marksFont;
			AxisY.MarksFont = marksFont;
			Font titleFont = new Font("Calibri", 10f, FontStyle.Regular);
			AxisX.TitleFont = titleFont;
			AxisY.TitleFont = titleFont;
			Font = titleFont;
			_waves = new List<Waveform>(10);
			_bars = new List<Bar>(10);
            _legend = new List<GraphKey>(5);
            DoubleBuffered = true;
		}

        /// <summary>
        /// Assigning this property directly skips the Y-range changes that SetExpOnlyMode makes,
        /// and later paints will not apply them either.
        /// </summary>
        public bool ExpOnlyMode { get; set; }

        /// <summary>
        /// Rebuilds the plot rectangle from the axis extents converted to logical units, the same
        /// calculation RedrawRec does. Until one of them runs, _rectGraph is empty and the
        /// background fill covers nothing.
        /// </summary>
        protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			float xrange_min = AxisX.ScaledValueToLogicalValue(AxisX.MinimumValue);
			float yrange_min = AxisY.ScaledValueToLogicalValue(AxisY.MinimumValue);
			float xrange = AxisX.ScaledValueToLogicalValue(AxisX.MaximumValue) - xrange_min;
			float yrange = AxisY.ScaledValueToLogicalValue(AxisY.MaximumValue) - yrange_min;
            _rectGraph = new RectangleF(xrange_min, yrange_min, xrange, yrange);
			Invalidate();
		}

		/// <summary>
		/// Re-applies the current mode, which leaves the ranges alone because the value is
		/// unchanged. It then sets the logical transform, draws everything and drops the transform
		/// again.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
            SetExpOnlyMode(ExpOnlyMode);
			SetTransform(e.Graphics);
            DrawGraph(e.Graphics);
			e.Graphics.ResetTransform();
		}

		/// <summary>
		/// Clips to the axis extents in logical units. In ExpOnlyMode, a Y maximum within 0.0001 of
		/// 1 marks the small-range layout, so the clip spans the minimum to the origin; any other
		/// maximum keeps only the values between the origin and the maximum. Outside ExpOnlyMode
		/// the clip covers the whole Y range.
		/// </summary>
		private void SetClip(Graphics graphics, RectangleF rect)
		{
			var _clipRect = new RectangleF();
			float xrange_min = AxisX.ScaledValueToLogicalValue(AxisX.MinimumValue);
			float xrange = AxisX.ScaledValueToLogicalValue(AxisX.MaximumValue) - xrange_min;
			float yrange_min = 0;
			float yrange = 0;

            if (ExpOnlyMode)
            {
                if (Math.Abs(AxisY.MaximumValue - 1.0d) < 0.0001) //  y range is -0.5 to +1.0
                {
                    yrange_min = AxisY.ScaledValueToLogicalValue(AxisY.MinimumValue);
                    yrange = AxisY.ScaledValueToLogicalValue(AxisY.OriginValue) - yrange_min;
                }
                else
                {
                     yrange_min = AxisY.ScaledValueToLogicalValue(AxisY.OriginValue);
                    yrange = AxisY.ScaledValueToLogicalValue(AxisY.MaximumValue) - yrange_min;
                }
				_clipRect = new RectangleF(xrange_min, yrange_min, xrange, yrange);
				graphics.SetClip(_clipRect);

                return;
            }
             yrange_min = AxisY.ScaledValueToLogicalValue(AxisY.MinimumValue);
            yrange = AxisY.ScaledValueToLogicalValue(AxisY.MaximumValue) - yrange_min;
			_clipRect = new RectangleF(xrange_min, yrange_min, xrange, yrange);
			graphics.SetClip(_clipRect);
		}

		/// <summary>
		/// The order sets the stacking: each step paints over the earlier ones, so the legend ends
		/// on top and the background at the bottom.
		/// </summary>
		public virtual void DrawGraph(Graphics graphics)
		{
            SetExpOnlyMode(ExpOnlyMode);
            DrawBackground(graphics);
			DrawGrid(graphics, _gridX, _gridY);
			DrawAxes(graphics);
			DrawWaves(graphics);
			DrawBars(graphics);
            if(DrawGraphOverlay != null) {
                DrawGraphOverlay(graphics);
            }

			DrawLegend(graphics);
		}

		/// <summary>
		/// Fills a polygon given in logical units, clipped the same way as the waves, then removes
		/// the clip so later drawing is not limited by it.
		/// </summary>
		protected void DrawArea(Graphics graphics, PointF[] poly, Color color)
		{
			SmoothingMode old_mode = graphics.SmoothingMode;
			graphics.SmoothingMode = SmoothingMode.AntiAlias;	// smooth out the elements
			SetClip(graphics, GraphRectangle); // clip to the graph background rectangle
			using(Brush brush = new SolidBrush(color)) {
				graphics.FillPolygon(brush, poly);
			}
			graphics.ResetClip(); // get rid of the clip rectangle
			graphics.SmoothingMode = old_mode; // restore the smoothing mode
		}

		/// <summary>
		/// Fills _rectGraph with GraphColor and then raises the background overlay, so overrides
		/// that call this first draw above the overlay.
		/// </summary>
		public override void DrawBackground(Graphics graphics)
		{
			using(var brush = new SolidBrush(_colGraphBack)) {
				graphics.FillRectangle(brush, _rectGraph);
			}
            if(DrawBackgroundOverlay != null) {
                DrawBackgroundOverlay(graphics);
            }
		}

		private RectangleF _rectGraph;
		public RectangleF GraphRectangle => _rectGraph;

        // DRAWING

        public virtual void DrawWaves(Graphics graphics)
		{
			SmoothingMode _old_mode = graphics.SmoothingMode;
			graphics.SmoothingMode = SmoothingMode.AntiAlias;	// smooth out the elements

			SetClip(graphics, _rectGraph);
			if(_waves.Count > 0) {
				using(var pen = new Pen(Color.Black)) {
					foreach(Waveform wave in _waves) {
						if(wave.Points.Count > 1) {
							PointF[] waveform_points;
							if(wave.DrawFromOrigin) {
								waveform_points = new PointF[wave.Points.Count + 1];
								// move to the zero origin
								waveform_points[0].X = AxisX.ScaledValueToLogicalValue(0);
								waveform_points[0].Y = AxisY.ScaledValueToLogicalValue(0);
								// now do the rest
								for(var j = 0; j < wave.Points.Count; j++) {
									waveform_points[j + 1].X = AxisX.ScaledValueToLogicalValue(wave.Points[j].X);
									waveform_points[j + 1].Y = AxisY.ScaledValueToLogicalValue(wave.Points[j].Y);
								}
							} else {
								waveform_points = new PointF[wave.Points.Count];
								for(var j = 0; j < wave.Points.Count; j++) {
									waveform_points[j].X = AxisX.ScaledValueToLogicalValue(wave.Points[j].X);
									waveform_points[j].Y = AxisY.ScaledValueToLogicalValue(wave.Points[j].Y);
								}
							}

							pen.Color = wave.Colour;
							pen.Width = wave.Thickness;
                            pen.DashStyle = wave.DashStyle;
                            graphics.DrawLines(pen, waveform_points);
						}
					}
				}
			}
			graphics.SmoothingMode = _old_mode; // restore the smoothing mode
		}

        /// <summary>
        /// Each bar is a rectangle from the origin to (Length, Thickness) in axis units, and the
        /// clip is removed afterwards.
        /// </summary>
        public virtual void DrawBars(Graphics graphics)
        {
            SmoothingMode _old_mode = graphics.SmoothingMode;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;   // smooth out the elements

            SetClip(graphics, _rectGraph);
            if (Bars.Count > 0)
            {
                foreach (Bar bar in Bars)
                {
                    DrawBar(graphics, bar.FillColour, 0, 0, bar.Length, bar.Thickness);
                }
            }
            graphics.ResetClip(); // get rid of the clip rectangle
            graphics.SmoothingMode = _old_mode; // restore the smoothing mode
        }

        /// <summary>
        /// width and height are treated as far-corner coordinates: the rectangle's width is the
        /// logical position of width minus that of x_origin. With a zero origin the two readings
        /// agree, so x_origin 0 and width 3 give L(3) - L(0).
        /// </summary>
        public void DrawBar(Graphics graphics, Color colour, float x_origin, float y_origin, float width, float height) 
        {
            int x1 = AxisX.ScaledValueToLogicalValue(x_origin);
            int y1 = AxisY.ScaledValueToLogicalValue(y_origin);
            int x2 = AxisX.ScaledValueToLogicalValue(width) - x1;
            int y2 = AxisY.ScaledValueToLogicalValue(height) - y1;

            var rc = new Rectangle(x1, y1, x2, y2);

            using (var brush = new SolidBrush(colour))
            {
                graphics.FillRectangle(brush, rc);
            }
        }

        /// <summary>
        /// Draws one bar straight onto the window, outside painting and with the graph transform.
        /// The bar is not stored, so the next repaint erases it.
        /// </summary>
        public void DrawBar(Color colour, float xOrigin, float yOrigin, float width, float height)
        {
            using (var graphics = Graphics.FromHwnd(Handle))
            {
                SetTransform(graphics);
                DrawBar(graphics, colour, xOrigin, yOrigin, width, height);
            }
        }

        /// <summary>
        /// Returns the widest legend text in pixels, truncated to an int, or 0 when the legend is
        /// empty.
        /// </summary>
        private int GetMaxLegendWidth(Graphics g, Font font)
        {
            int maxWidth = 0;
            foreach (GraphKey gk in Legend)
            {
                SizeF bounds;
                if ((bounds = g.MeasureString(gk.Text, font)).Width > maxWidth)
                    maxWidth = (int)bounds.Width;
            }
            return maxWidth;
        }

       /// <summary>
       /// Lays out the legend treating 10000 as the far logical edge on both axes. Each entry's
       /// text starts at 10000 minus the widest text width minus 100, and its line sample or colour
       /// swatch fills the half-width to the left of the text, ending 20 units short of it. The
       /// first entry sits two font heights in from the edge, and each later entry moves Y by -300
       /// (or -480 in ExpOnlyMode), so three entries land at Y0, Y0 - 300 and Y0 - 600.
       /// </summary>
       public virtual void DrawLegend(Graphics graphics)
        {
            var legendFont = new Font("Calibri", 2.5f, FontStyle.Regular, GraphicsUnit.Millimeter);

            int logicalLegendWidth = (int)Math.Ceiling(AxisX.PixelToWorld(GetMaxLegendWidth(graphics, legendFont))) + 100;
            var rc = new RectangleF(
                10000 - logicalLegendWidth,
                        10000 - AxisX.PixelToWorld(legendFont.Height) * 2,
                        logicalLegendWidth,
                        AxisX.PixelToWorld(legendFont.Height));

            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            foreach (GraphKey gk in Legend)
            {
                if (gk.Bar)
                {
                    using (var brush = new SolidBrush(gk.Colour))
                    {
                        graphics.FillRectangle(brush, rc.X - logicalLegendWidth / 2, rc.Y + 5,
                            (logicalLegendWidth / 2) - 20,
                            rc.Height - 5);
                    }
                }
                else
                {
                    using (var pen = new Pen(gk.Colour, 15))
                    {
                        pen.DashStyle = gk.DashStyle;
                        graphics.DrawLine(pen,
                       new PointF(rc.X - logicalLegendWidth / 2, rc.Y + rc.Height / 2),
                       new PointF(rc.X - 20, rc.Y + rc.Height / 2));
                    }


                }

                // These settings are written to the shared AxisX.StringFormat and remain there
                // after the legend is drawn.
                AxisX.StringFormat.Alignment = StringAlignment.Near;
                AxisX.StringFormat.LineAlignment = StringAlignment.Center;
                AxisX.DrawLabel(graphics,
                gk.Text,
                legendFont,
                gk.Colour,
                (int)rc.X,
                (int)(rc.Y + (rc.Height / 2)),
                1.0f, 0);

                {
                    rc.Y -= 300;
                    if (ExpOnlyMode)
                    {
                        rc.Y -= 180;
                    }
                }
            }
        }


        /// <summary>
        /// Draws a segment to (x, y) through LineTo straight onto the window, outside the paint
        /// cycle. A Y below the minimum is raised to it regardless of ExpOnlyMode. The point is not
        /// stored here; LiveGraphControl keeps the points so that repaints can redraw them.
        /// </summary>
        protected virtual void PlotLivePoint(float x, float y)
        {
            using (var graphics = Graphics.FromHwnd(Handle))
            {
                if (y < AxisY.MinimumValue)
                    y = (float)AxisY.MinimumValue;
                SetTransform(graphics);
                SmoothingMode _old_mode = graphics.SmoothingMode;
                graphics.SmoothingMode = SmoothingMode.AntiAlias;   // smooth out the traces
                SetClip(graphics, _rectGraph);

                using (var pen = new Pen(_colLive,1))
                {
                    LineTo(graphics, pen, x, y);
                    graphics.SmoothingMode = _old_mode; // restore the smoothing mode
                }

            }
            // A point past either maximum triggers new ranges and a full repaint; by then the
            // segment has already been drawn at the old scale.
            if (y > AxisY.MaximumValue || (x > AxisX.MaximumValue)) // if y > Ymax, rescale axis, and redraw in its entirety
            {
                // A Y maximum within 0.0001 of 1 is the small ExpOnlyMode layout and keeps its
                // ranges; only the repaint below happens.
                if (Math.Abs(AxisY.MaximumValue - 1.0d) < 0.0001) // ymax = 1.0d, ymin = -0.5d
                {
                    // nothing to see here - Ymax is small
                } else
                {
                    // This is an exact equality test between Xmax times 2 and Ymax. When it holds,
                    // X becomes 0 to GetXMaxRange() + 1 and Y becomes twice that: if
                    // GetXMaxRange() returns 12, X is 0 to 13 and Y is -26 to 26, or -0.5 to 26 in
                    // ExpOnlyMode. Otherwise only Y is reset from GetYMaxRange() + 1, and X keeps
                    // its range.
                    if ((AxisX.MaximumValue * 2) == (AxisY.MaximumValue)) // is currently symmetrical, so make asymmetric
                    {
                        var range = GetXMaxRange() + 1.0d;
                        SetXRange(0, range);
                        range *= 2;
                        if (ExpOnlyMode)
                        {
                           SetYRange(-0.5, range);
                        } else
                        {
                            SetYRange(-range, range);
                        }
                    }
                    else
                    {
                        var range = GetYMaxRange() + 1.0d;   // revert to symmetry
                        if (ExpOnlyMode)
                        {
                            SetYRange(-0.5, range);
                        }
                        else
                        {
                            SetYRange(-range, range);
                        }
                    }
                }

                // The background is filled at once, and Invalidate then queues the full repaint
                // that redraws the waves and legend at the new scale.
                using (var graphics = Graphics.FromHwnd(Handle))
                {
                    DrawBackground(graphics);
                }
                Invalidate();
            }
        }
 
        /// <summary>
        /// Same rectangle calculation as OnResize, for callers that change the axis ranges without
        /// a resize.
        /// </summary>
        public void RedrawRec()
        {
            var xrange_min = AxisX.ScaledValueToLogicalValue(AxisX.MinimumValue);
            var yrange_min = AxisY.ScaledValueToLogicalValue(AxisY.MinimumValue);
            
 
            var xrange = AxisX.ScaledValueToLogicalValue(AxisX.MaximumValue) - xrange_min;
            var yrange = AxisY.ScaledValueToLogicalValue(AxisY.MaximumValue) - yrange_min;
           
            _rectGraph = new RectangleF(xrange_min, yrange_min, xrange, yrange);
            Invalidate();
        }

        /// <summary>
        /// Always forwards the mode to the base first. Only when it differs from ExpOnlyMode does
        /// it store the mode and move the Y minimum, keeping the maximum. Example: -12 to 12
        /// switched on becomes -1 to 12, and -1 to 12 switched off becomes -12 to 12. Painting
        /// calls this with the current value, so it never changes ranges during a paint.
        /// </summary>
        public override void SetExpOnlyMode(bool mode)
        {
            base.SetExpOnlyMode(mode);
            if (mode != ExpOnlyMode)
            {
                Invalidate();
                ExpOnlyMode = mode;
                base.SetExpOnlyMode(mode);
                var yRangeMax = AxisY.MaximumValue; // Preserve, SetYRange() changes MaximumValue
                var yRangeMin = AxisY.MinimumValue;

                if (mode)
                    yRangeMin = -1;
                else
                    yRangeMin = -AxisY.MaximumValue;

                SetYRange(yRangeMin, yRangeMax);
            }
        }

        /// <summary>
        /// Counterpart that keeps the Y minimum and moves the maximum. Switched on, the maximum
        /// becomes 1 (for example -0.5 to 1); switched off, it becomes the negated minimum (-12 to
        /// 12 from a minimum of -12). The paint-time SetExpOnlyMode call passes the same value, so
        /// it leaves this range alone.
        /// </summary>
        public void SetRelaxedExpOnlyMode(bool mode)
        {
            base.SetExpOnlyMode(mode);
            if (mode != ExpOnlyMode)
            {
                Invalidate();
                ExpOnlyMode = mode;
                base.SetExpOnlyMode(mode);
                var yRangeMax = AxisY.MaximumValue; 
                var yRangeMin = AxisY.MinimumValue; // Preserve, SetYRange() changes MaximumValue

                if (mode)
                    yRangeMax = 1;
                else
                    yRangeMax = -AxisY.MinimumValue;

                SetYRange(yRangeMin, yRangeMax);
            }
        }
 
        private void InitializeComponent()
		{
			SuspendLayout();
			// 
			// GraphControl
			// 
			AutoScaleDimensions = new SizeF(6F, 13F);
			Name = "GraphControl";
			ResumeLayout(false);
		}

	} // end class

	/// <summary>
	/// Legend entry: Bar makes DrawLegend draw a filled swatch instead of a line sample, and
	/// DashStyle applies only to line samples.
	/// </summary>
	public struct GraphKey
	{
		public string Text;
		public Color Colour;
        public bool Bar;
        public DashStyle DashStyle;

        public GraphKey(string text, Color colour)
        {
            Text = text;
            Colour = colour;
            Bar = false;
            DashStyle = DashStyle.Solid;
        }
        public GraphKey(string text, Color colour, DashStyle dashStyle)
        {
            Text = text;
            Colour = colour;
            Bar = false;
            	DashStyle = dashStyle;
        }
        public GraphKey(string text, Color colour, bool bar)
        {
            Text = text;
            Colour = colour;
            Bar = bar;
            DashStyle = DashStyle.Solid;
        }
    }
} // end namespace
