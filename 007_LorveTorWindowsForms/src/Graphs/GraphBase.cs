/*
 * User control that draws graphs in a square logical space MaximumDimension units on a side,
 * mapped onto its client area with y pointing up. Two axes convert data values to logical
 * coordinates. Callers set both ranges before drawing; while painting they call SetTransform, then
 * DrawAxes, DrawGrid, DrawLine, FillRectangle or MoveTo and LineTo, all of which convert data
 * values through the axes. MoveTo and LineTo share a stored pen position, and OnResize refits the
 * axes' fonts to the control's smaller side.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace LorveTor.WindowsForms.Graphs
{
    public partial class GraphBase
        : UserControl
    {
        #region Attributes
        private Axis _axisX;
        private Axis _axisY;
        /// <summary>
        /// Current pen position in logical units; MoveTo sets it and LineTo advances it, and Point
        /// exposes it.
        /// </summary>
        private int _moveToX;
        private int _moveToY;
        private int _gridlinePenWidth = 1;        
        private int _penWidth = 1;
        /// <summary>
        /// Extra scale applied by SetTransform and passed to the axes as the label scale; 0 and 1
        /// both mean no extra scaling.
        /// </summary>
        private float _zoom;
		/// <summary>
		/// When set, the general case of DrawGrid stops vertical lines at y 0 and draws no
		/// horizontal lines below the y origin.
		/// </summary>
		private bool exponlymode;
		#endregion


		#region Constructor
		public GraphBase()
		{
            AxisX = new AxisX();
            AxisY = new AxisY();
			InitializeComponent();
			_axisX = null;
			_axisY = null;
			_zoom = 1;
			_moveToX = 0;
			_moveToY = 0;
		}
		#endregion

		#region Public Properties
		public int GridlinePenWidth { get { return _gridlinePenWidth; } set { _gridlinePenWidth = value; } }

        public Axis AxisX { get { return _axisX; } protected set { _axisX = value; } }
		public Axis AxisY { get { return _axisY; } protected set { _axisY = value; } }
        public Point Point { get { return new Point( _moveToX, _moveToY ); } }
        public int PenWidth { get { return _penWidth; } set { _penWidth = value; } }
        #endregion
    	#region Protected Methods
        protected override void OnResize( EventArgs e )
        {
            DrawBackground();
            base.OnResize( e );
            // Both axes size their fonts against the smaller client side: an 800 by 400 control
            // calls Resize(800, 400) and Resize(400, 400). A side of zero skips resizing entirely.
            if ( ClientRectangle.Height < ClientRectangle.Width )
            {
                if ( ( ClientRectangle.Width > 0 ) &&
                    ( ClientRectangle.Height > 0 ) )
                {
                    AxisX.Resize( ClientRectangle.Width, ClientRectangle.Height );
                    AxisY.Resize( ClientRectangle.Height, ClientRectangle.Height );
                }
            }
            else
            {
                if ( ( ClientRectangle.Width > 0 ) &&
                    ( ClientRectangle.Height > 0 ) )
                {
                    AxisX.Resize( ClientRectangle.Width, ClientRectangle.Width );
                    AxisY.Resize( ClientRectangle.Height, ClientRectangle.Width );
                }
            }
        }

        public virtual void SetTransform( Graphics graphics )
		{
			Matrix origTransform;
			float scaleFactorX;
            float scaleFactorY;
            float translateX;
            float translateY;

            // Scales the logical square onto the client area, flipping y and shifting by the
            // height so logical 0,0 lands on the bottom-left pixel. At 500 by 400 pixels the
            // factors are 0.05 and -0.04, and logical 10000,10000 lands on pixel 500,0. A
            // zero-sized client leaves the transform unchanged.
            if ( ClientRectangle.Width > 0 )
            {
                if ( ClientRectangle.Height > 0 )
                {
                    scaleFactorX = ClientRectangle.Width / (float)Axis.MaximumDimension;
                    scaleFactorY = -ClientRectangle.Height / (float)Axis.MaximumDimension;
                    translateX = 0;
                    translateY = ClientRectangle.Height;

                    origTransform = new Matrix( scaleFactorX, 0.0f, 0.0f, scaleFactorY, translateX, translateY );

                    if ( ( _zoom != 0 ) &&
                         ( _zoom != 1.0 ) )
                    {
                        // The zoom is appended after the translation, so it scales about the
                        // top-left pixel: with zoom 2, logical 0,0 moves from pixel 0,400 to
                        // 0,800.
                        origTransform.Scale( _zoom, _zoom, MatrixOrder.Append );
                    }

                    graphics.Transform = origTransform;
                }
            }
        }

		public virtual void SetXRange( double min, double max )
		{
			_axisX.SetRange( min, max );
		}

		public virtual void SetYRange( double min, double max )
		{
			_axisY.SetRange( min, max );
        }

        public virtual double GetXMaxRange()
        {
            return _axisX.MaximumValue;
        }

        public virtual double GetYMaxRange()
        {
            return _axisY.MaximumValue;
        }

        /// <summary>
        /// An interval of 0 or less turns off that axis's ticks or labels, because DrawAxis draws
        /// them only for positive intervals.
        /// </summary>
        public virtual void SetTicks( double xtick, double ytick )
        {
            _axisX.TickInterval = xtick;
            _axisY.TickInterval = ytick;
        }

        public virtual void SetXTicks( double xtick )
        {
            _axisX.TickInterval = xtick;
        }

        public virtual void SetMarks( double xmarks, double ymarks )
        {
            _axisX.MarkInterval = xmarks;
            _axisY.MarkInterval = ymarks;
        }

        public virtual void SetXMarks( double xmarks )
        {
            _axisX.MarkInterval = xmarks;
        }

		public virtual void DrawAxes( Graphics graphics )
		{
			// The X axis line goes at the Y axis's logical position of value 0, and its ticks and
			// labels hang below the Y minimum. If the Y range excludes 0, that line lies outside
			// the margin. The Y axis line goes at the X minimum.
			_axisX.DrawAxis( graphics, _axisY.ScaledValueToLogicalValue( 0 ), _zoom, _axisY.ScaledValueToLogicalValue( _axisY.MinimumValue) );
			_axisY.DrawAxis( graphics, _axisX.ScaledValueToLogicalValue( _axisX.MinimumValue ), _zoom, 0 );
		}

        public virtual void DrawBackground( Graphics graphics )
        {
            using ( Pen blackPen = new Pen( Color.Black ) )
            {
                graphics.DrawRectangle( blackPen, 0, 50, 9950, 9950 );
            }
        }

        public virtual void DrawBackground()
        {
            // A Graphics created from the control's handle carries no world transform, so these
            // rectangle coordinates are in pixels.
            using ( Graphics graphics = Graphics.FromHwnd( this.Handle ) )
            {
                using ( Pen blackPen = new Pen( Color.White ) )
                {
                    graphics.DrawRectangle( blackPen, 0, 50, 9950, 9950 );
                }
            }
        }

        public virtual void DrawGrid( Graphics graphics, double xi, double yi )
		{
            using ( Pen blackPen = new Pen( Brushes.LightGray, _gridlinePenWidth ) )
            {
                // A Y maximum of 1, within 0.0001, draws the grid only from the Y origin downward.
                // For a Y range of -5 to 1 the origin is 0, so vertical lines run from 0 to -5 and
                // horizontal lines fill the band from -5 to 0.
                if( Math.Abs( AxisY.MaximumValue - 1.0 ) < 0.0001 )
                {
                    // An interval of 0 skips that direction, which also prevents the stepping
                    // loops from running forever.
                    if ( xi != 0 )
                    {
                        for ( double x = _axisX.OriginValue + xi ; x <= _axisX.MaximumValue ; x += xi )
                        {
                            DrawLine( graphics, blackPen, x, _axisY.OriginValue, x, _axisY.MinimumValue );
                        }
                        for ( double x = _axisX.MinimumValue ; x <= _axisX.OriginValue ; x += xi )
                        {
                            DrawLine( graphics, blackPen, x, _axisY.OriginValue, x, _axisY.MinimumValue );
                        }
                        DrawLine( graphics, blackPen, _axisX.OriginValue, _axisY.OriginValue, _axisX.OriginValue, _axisY.MinimumValue );
                    }
                    if ( yi != 0 )
                    {
                        for ( double y = _axisY.MinimumValue ; y <= _axisY.OriginValue ; y += yi )
                        {
                            DrawLine( graphics, blackPen, _axisX.MaximumValue, y, _axisX.MinimumValue, y );
                        }
                        DrawLine( graphics, blackPen, _axisX.MaximumValue, _axisY.OriginValue, _axisX.MinimumValue, _axisY.OriginValue );
                    }
                }
                else
                {
                    if ( xi != 0 )
                    {
                        // Vertical lines span the full Y range, or only down to 0 in exp-only
                        // mode.
                        double minValue = _axisY.MinimumValue;
                        if ( exponlymode )
                        {
                            minValue = 0;
                        }
                        for ( double x = _axisX.OriginValue + xi ; x <= _axisX.MaximumValue ; x += xi )
                        {
                            DrawLine( graphics, blackPen, x, _axisY.MaximumValue, x, minValue );
                        }
                        for ( double x = _axisX.OriginValue; x >= _axisX.MinimumValue ; x -= xi )
                        {
                            DrawLine( graphics, blackPen, x, _axisY.MaximumValue, x, minValue );
                        }
                        DrawLine( graphics, blackPen, _axisX.OriginValue, _axisY.MaximumValue, _axisX.OriginValue, minValue );
                    }
                    if ( yi != 0 )
                    {
                        // Horizontal lines above the Y origin are always drawn; the lines below it
                        // and the origin line are drawn only outside exp-only mode.
                        for ( double y = _axisY.OriginValue ; y <= _axisY.MaximumValue ; y += yi )
                        {
                            DrawLine( graphics, blackPen, _axisX.MaximumValue, y, _axisX.MinimumValue, y );
                        }
                        if ( !exponlymode )
                        {
                            for ( double y = _axisY.MinimumValue ; y <= _axisY.OriginValue ; y += yi )
                            {
                                DrawLine( graphics, blackPen, _axisX.MaximumValue, y, _axisX.MinimumValue, y );
                            }
                            DrawLine( graphics, blackPen, _axisX.MaximumValue, _axisY.OriginValue, _axisX.MinimumValue, _axisY.OriginValue );
                        }
                    }
                }
		    }
        }
        public virtual void DrawLine( Graphics graphics, Pen pen, double x1, double y1, double x2, double y2 )
		{
			// Converts both ends from data values to logical coordinates through the two axes, so
			// both axis ranges must already be set.
			graphics.DrawLine( pen, _axisX.ScaledValueToLogicalValue( x1 ), _axisY.ScaledValueToLogicalValue( y1 ), _axisX.ScaledValueToLogicalValue( x2 ), _axisY.ScaledValueToLogicalValue( y2 ) );
        }

        public virtual void FillRectangle( Graphics graphics, Brush brush, double x1, double y1, double x2, double y2 )
        {
            // Width and height are differences of the converted corners, so they are positive when
            // x2 > x1 and y2 > y1.
            graphics.FillRectangle( brush, (float)_axisX.ScaledValueToLogicalValue( x1 ), (float)_axisY.ScaledValueToLogicalValue( y1 ), (float)(_axisX.ScaledValueToLogicalValue( x2 ) - _axisX.ScaledValueToLogicalValue( x1 )), (float)(_axisY.ScaledValueToLogicalValue( y2 ) - _axisY.ScaledValueToLogicalValue( y1 )));
        }

        public virtual void DrawLine( Graphics graphics, Pen pen, int x1, int y1, int x2, int y2 )
        {
            // The integers are treated as data values, not logical coordinates, and go through the
            // same conversion as the double overload.
            DrawLine( graphics, pen, (double)x1, (double)y1, (double)x2, (double)y2 );
        }

		public virtual void MoveTo( double x, double y )
		{
            // Only stores the converted position; nothing is drawn until LineTo.
            _moveToX = _axisX.ScaledValueToLogicalValue( x );
            _moveToY = _axisY.ScaledValueToLogicalValue( y );
        }

        public virtual void LineTo( Graphics graphics, Pen pen, double x, double y )
        {
            int logicalX = _axisX.ScaledValueToLogicalValue( x );
            int logicalY = _axisY.ScaledValueToLogicalValue( y );
			// Draws from the stored position and then moves it to the new point, so repeated calls
			// trace a polyline.
			graphics.DrawLine( pen, _moveToX, _moveToY, logicalX, logicalY );
            _moveToX = logicalX;
            _moveToY = logicalY;
		}

        public virtual void Zoom(float factor)
        {
            // A new factor is accepted only while the current one is nonzero; it takes effect at
            // the next SetTransform and DrawAxes.
            if(_zoom != 0)
            {
                _zoom = factor;
            }
        }

		public virtual void SetExpOnlyMode( bool on )
		{
			exponlymode = on;
		}
		#endregion

    }
}
