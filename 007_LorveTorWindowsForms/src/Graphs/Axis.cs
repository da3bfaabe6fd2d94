/*
 * Maps data values on one axis onto a fixed logical span of 0 to MaximumDimension units, and draws
 * text labels in that space. SetRange must run before any conversion; until then the scale is 0,
 * so every value maps to the origin. Resize records the axis length in pixels, which PixelToWorld
 * and WorldToPixel use, and it may shrink the fonts. Subclasses implement DrawAxis using DrawLabel
 * and the converters. The StringFormat instance is shared between calls, so whatever alignment was
 * last set stays in effect for later labels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LorveTor.WindowsForms.Graphs
{
    public abstract class Axis
    {
        #region Constants
        /// <summary>
        /// Length of the logical span; the graph's transform stretches it onto the control, so
        /// margins, tick lengths and label positions are all in these units.
        /// </summary>
        public const int MaximumDimension = 10000;
        /// <summary>
        /// Tick length in logical units; it is also used to offset mark labels from the axis line.
        /// </summary>
        public const int TickLength = 150;
		#endregion

        #region Attributes
        private Font _fontMarks;
        /// <summary>
        /// _fontMarksMax and _fontTitleMax hold the full-size fonts last assigned through MarksFont
        /// and TitleFont; Resize derives the working fonts from them and never makes a font larger
        /// than these.
        /// </summary>
        private Font _fontMarksMax;
        private Font _fontTitle;
        private Font _fontTitleMax;
        private double _originValue;
        private int _margin;
        private double _maximumValue;
        private double _minimumValue;
        private int _origin;
        private double _scale;
        /// <summary>
        /// One-element buffer that DrawLabel fills with the label anchor so that TransformPoints
        /// can map it to device coordinates.
        /// </summary>
        protected Point[] P;
        /// <summary>
        /// Axis length in pixels, recorded by Resize and read by PixelToWorld and WorldToPixel.
        /// </summary>
        protected float PixWidth;
        private bool _resizeFonts;
        private StringFormat _stringFormat;
        #endregion

        #region Public Properties
        public string Title { get; set; }
        public string graphTitle { get; set; }
        public string graphValues { get; set; }
        public int Origin { get { return _origin; } }
		public int Margin { get { return _margin; } set { _margin = value; } }
		public double OriginValue { get { return _originValue; } }
		public double MinimumValue { get { return _minimumValue; } }
		public double MaximumValue { get { return _maximumValue; } }
		public double ScaleFactor { get { return _scale; } }
		public double MarkInterval { get; set; }
		public double TickInterval { get; set; }
		/// <summary>
		/// Assigning a font also resets the full-size reference font, so the next Resize scales
		/// from this value.
		/// </summary>
		public Font MarksFont { get { return _fontMarks; } set { _fontMarks = _fontMarksMax = value; } }
		public Font TitleFont { get { return _fontTitle; } set { _fontTitle = _fontTitleMax = value; } }
		public bool ResizeFonts { get { return _resizeFonts; } set { _resizeFonts = value; } }
		public bool VerticalTitle { get; set; }
        public StringFormat StringFormat { get { return _stringFormat; } set { _stringFormat = value; } }
		#endregion

        #region Constructor
        protected Axis()
        {
            P = new Point[1];

            Title = null;
            graphTitle = null;
            // Logical units kept clear at each end of the axis; SetRange reserves this margin on
            // both sides.
            _margin = 800;
            _origin = 0;
            _minimumValue = 0.0;
            _maximumValue = 0.0;
            _scale = 0.0;
            TickInterval = 0.0;
            MarkInterval = 0;
            _fontMarks = new Font( "Arial", 8 );
            _fontTitle = new Font( "Arial", 8 );
            _stringFormat = new StringFormat();
        }
        #endregion

        #region Public Methods
        public virtual void SetRange( double min, double max )
        {
            // An empty or reversed range is rejected before any field changes, so the axis keeps
            // its previous mapping.
            if ( max <= min )
            {
                throw new InvalidOperationException( "test" );
            }

            _minimumValue = min;
            _maximumValue = max;

            // The span between the margins is divided by the data range: with margin 800 and a
            // range of -10 to 20, the scale is 8400 / 30 = 280 units per data unit.
            _scale = ( MaximumDimension - 2 * _margin ) / ( max - min );
            // A range crossing zero anchors the origin at value 0: for -10 to 20 the origin is 800
            // + 2800 = 3600, and 20 maps to 9200, the far margin. Any other range anchors its
            // minimum at the near margin.
            if ( ( min * max ) < 0 )
            {
                _origin = _margin - (int)( _minimumValue * _scale );
                _originValue = 0;
            }
            else
            {
                _origin = _margin;
                _originValue = _minimumValue;
            }
        }

        public abstract void DrawAxis(
            Graphics    graphics,
            int         y,
            float       scale,
            int         minY      = 0
            );

        /// <summary>
        /// graphPixels is the axis length in pixels; maxPix is the length that fonts are sized
        /// against, with 250 pixels giving full size.
        /// </summary>
        public virtual void Resize( int graphPixels, float maxPix )
        {
            if ( graphPixels > 0 )
            {
                PixWidth = graphPixels;

                if ( _resizeFonts )
                {
                    // If a font cannot be built, the exception is swallowed and the current font
                    // stays. This happens, for example, when maxPix of 0 gives a size of 0, or
                    // when no MarksFont was ever assigned and the full-size font is null.
                    try
                    {
                        // Scales the font by maxPix / 250 and caps it at full size: an 8-point
                        // font becomes 4.8 points at 150 pixels and stays 8 points at 500.
                        float fontsize = _fontMarksMax.SizeInPoints * ( maxPix / 250 );
                        if ( fontsize > _fontMarksMax.SizeInPoints )
                        {
                            fontsize = _fontMarksMax.SizeInPoints;
                        }
                        _fontMarks = new Font( _fontMarksMax.FontFamily, fontsize, _fontMarksMax.Style );
                    }
                    catch ( Exception )
                    {
                        /// ignored
                    }

                    // Same rule for the title font, kept in its own try block so that a failure on
                    // one font does not stop the other.
                    try
                    {
                        float fontsize = _fontTitleMax.SizeInPoints * ( maxPix / 250 );
                        if ( fontsize > _fontTitleMax.SizeInPoints )
                        {
                            fontsize = _fontTitleMax.SizeInPoints;
                        }

                        _fontTitle = new Font( _fontTitleMax.FontFamily, fontsize, _fontTitleMax.Style );
                    }
                    catch ( Exception )
                    {
                        /// ignored
                    }
                }
            }
        }

        /// <summary>
        /// Maps the logical anchor to device coordinates first, then draws the text at that device
        /// point with only the optional scale and the rotation applied. The text therefore keeps
        /// its normal pixel size and is not flipped by the world transform.
        /// </summary>
        public virtual void DrawLabel( Graphics graphics, string text, Font font,
            Color colour, int x, int y, float scale, float rotation )
        {
            /// Save the original graphics state.
            GraphicsState origState = graphics.Save();

            /// Get and save the original transform.
            Matrix origTransform = graphics.Transform;

            /// Calculate where the items ought to be in Client Window coordinates.
            P[0].X = x;
            P[0].Y = y;
            origTransform.TransformPoints( P );

            /// Set back to original transform.
            origTransform.Reset();
            // A scale of 0 or 1 means no extra scaling; any other value resizes the text around
            // its anchor.
            if ( ( scale != 0 ) &&
                 ( scale != 1 ) )
            {
                origTransform.Scale( scale, scale, MatrixOrder.Append );
            }

            /// Move the origin to the item's origin in 'client window' coordinates.
            Matrix centerTransform = new Matrix( origTransform.Elements[0], origTransform.Elements[1],
                origTransform.Elements[2], origTransform.Elements[3],
                Convert.ToSingle( P[0].X ), Convert.ToSingle( P[0].Y ) );
            // Keeps only the scale part of the rebuilt matrix and uses the anchor's device
            // position as the translation.
            graphics.Transform = centerTransform;

            /// Improve graphics quality.
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            /// Rotate
            graphics.RotateTransform( rotation );

            /// Draw
            using ( Brush brush = new SolidBrush( colour ) )
            {
                // The text is drawn at 0,0, which is now the anchor; the shared StringFormat's
                // alignments decide on which side of the anchor it falls.
                graphics.DrawString( text, font, brush, 0, 0, _stringFormat );
            }

            /// Restore the original graphics state.
            graphics.Restore( origState );
        }

        public virtual int ScaledValueToLogicalValue( double scaledValue )
        {
            // With scale 280 and origin 3600 at value 0, value 20 gives 3600 + 5600 = 9200; any
            // fraction is truncated toward zero.
            return _origin + (int)( ( scaledValue - _originValue ) * _scale );
        }

        public virtual double LogicalValueToScaledValue( int logicalValue )
        {
            // Inverse of ScaledValueToLogicalValue, without the truncation: 9200 gives (9200 -
            // 3600) / 280 = 20.
            return ( logicalValue - _origin ) / _scale + _originValue;
        }

        public virtual float PixelToWorld( int pixel )
        {
            // MaximumDimension / PixWidth is logical units per pixel: on a 500-pixel axis that is
            // 20, so 10 pixels become 200 units.
            return ( ( MaximumDimension / PixWidth ) * pixel );
        }

        public virtual int WorldToPixel( float world )
        {
            // Inverse of PixelToWorld, truncated: 210 units on a 500-pixel axis give 10 pixels.
            return (int)( world / ( MaximumDimension / PixWidth ) );
        }
        #endregion
    }
}
