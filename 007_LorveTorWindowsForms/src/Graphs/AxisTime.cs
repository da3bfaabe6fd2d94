/*
 * Draws a horizontal time axis whose data values are minutes. Marks are labelled with calendar
 * dates and, for ranges under one day, also with times of day. DrawAxis draws the line at y and a
 * second line at minY, hangs ticks from minY, and writes every label rotated to 315 degrees
 * through DrawMarkLabel. The minute helpers split a value into a whole day count, which DateCalc
 * turns into a date, and a time of day formatted for the current culture.
 */
using System;

namespace LorveTor.WindowsForms.Graphs
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using LorveTor.Common.DateFormatting;

    public class AxisTime
        : Axis
    {
        #region Public Methods
        /// <summary>
        /// Passes the day count to DateCalc.CalculateDate to fill in year, month and day, then
        /// formats that date with the current culture's short date pattern.
        /// </summary>
        public string DayToDate( uint days )
        {
            LorveTor.Common.DateFormatting.DateCalc.DateS retDate = new LorveTor.Common.DateFormatting.DateCalc.DateS();
            LorveTor.Common.DateFormatting.DateCalc.CalculateDate( (int)days, ref retDate, false );
            DateTime date = new DateTime( retDate.m_Year, retDate.m_Month, retDate.m_Day );
            return date.ToShortDateString();
        }

        public uint MinutesToDays( uint mins )
        {
            // Whole days by integer division: 2880 minutes give 2, and 2879 give 1.
            return mins / ( 24 * 60 );
        }

        public string MinutesToTime( uint mins )
        {
            // Keeps only the minutes within the day: 1530 becomes 90, which is 1 hour 30,
            // formatted as a short time on a fixed dummy date.
            mins = mins % ( 24 * 60 );
            int hrs = (int)mins / 60;
            mins = mins % 60;
            DateTime date = new DateTime( 2000, 1, 1, hrs, (int)mins, 0 );
            return date.ToShortTimeString();
        }
        /// <summary>
        /// Works like DrawLabel, but lays the text in a box that ends at the anchor, so after
        /// rotation the end of the label, not its start, sits at the tick.
        /// </summary>
        public void DrawMarkLabel( Graphics graphics, string text, Font font,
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
            if ( ( scale != 0 ) &&
                 ( scale != 1 ) )
            {
                origTransform.Scale( scale, scale, MatrixOrder.Append );
            }

            /// Move the origin to the item's origin in 'client window' coordinates.
            Matrix centerTransform = new Matrix( origTransform.Elements[0], origTransform.Elements[1],
                origTransform.Elements[2], origTransform.Elements[3],
                Convert.ToSingle( P[0].X ), Convert.ToSingle( P[0].Y ) );
            graphics.Transform = centerTransform;

            /// Improve graphics quality.
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            /// Rotate
            graphics.RotateTransform( rotation );

            // The text size is measured so the box can start one text width to the left of the
            // anchor.
            SizeF textSize = graphics.MeasureString( text, font );
            RectangleF r = new RectangleF( new PointF( -textSize.Width, 0 ), textSize );
            /// Draw
            using ( Brush brush = new SolidBrush( colour ) )
            {
                graphics.DrawString( text, font, brush, r, StringFormat );
            }

            /// Restore the original graphics state.
            graphics.Restore( origState );
        }
        public override void DrawAxis( Graphics graphics, int y, float scale, int minY = 0 )
        {
            // Font height converted from pixels to logical units; it is used to move a date label
            // clear of the time label next to it.
            int pixelHeight = (int)PixelToWorld((int)MarksFont.GetHeight( graphics ));
            int angle = 270 + 45;

            // Draw the axis.
            graphics.DrawLine( Pens.Black,
                ScaledValueToLogicalValue( MaximumValue ), y,
                ScaledValueToLogicalValue( MinimumValue ), y );
            // Second line at minY, the plot bottom supplied by the graph; ticks and labels hang
            // from this line rather than from y.
            graphics.DrawLine( Pens.Black,
                ScaledValueToLogicalValue( MaximumValue ), minY,
                ScaledValueToLogicalValue( MinimumValue ), minY );


            // Draw the ticks.
            if ( TickInterval > 0 )
            {
                // Ticks step outward from OriginValue in both directions; the downward loop starts
                // one step below, so the origin tick is drawn only once.
                for ( double value = OriginValue ; value <= MaximumValue ; value += TickInterval )
                {
                    graphics.DrawLine( Pens.Black,
                        ScaledValueToLogicalValue( value ), minY - TickLength,
                        ScaledValueToLogicalValue( value ), minY );
                }
                for ( double value = OriginValue - TickInterval ; value >= MinimumValue ; value -= TickInterval )
                {
                    graphics.DrawLine( Pens.Black,
                        ScaledValueToLogicalValue( value ), minY - TickLength,
                        ScaledValueToLogicalValue( value ), minY );
                }
            }
            if ( MarkInterval > 0 )
            {
                // These settings stay on the shared StringFormat for later labels; the branches
                // below switch the alignment and then set it back.
                StringFormat.Alignment
                    = StringAlignment.Center;
                StringFormat.LineAlignment = StringAlignment.Near;

                /// Draw the marks.
                uint days = 0;
                uint tempday;
                for ( double value = OriginValue ; value <= MaximumValue ; value += MarkInterval )
                {
                    tempday = MinutesToDays((uint)value);
                    if ( tempday != days )
                    {
                        days = tempday;
                        string markDay = DayToDate( tempday );
                        // For ranges under 1440 minutes, each mark also gets a time label at the
                        // tick. The date is therefore right-aligned and moved left by a tick
                        // length plus a font height so it sits beside the time.
                        if ( MaximumValue - MinimumValue < 1440 )
                        {
                            StringFormat.Alignment = StringAlignment.Far;
                            DrawMarkLabel( graphics, markDay, MarksFont,
                                Color.Black, ScaledValueToLogicalValue( value ) - TickLength - pixelHeight, minY - TickLength, scale, angle );
                            StringFormat.Alignment = StringAlignment.Center;
                        }
                        else
                        {
                            DrawMarkLabel( graphics, markDay, MarksFont,
                                    Color.Black, ScaledValueToLogicalValue( value ), minY - TickLength, scale, angle );
                        }
                    }
                    if ( MaximumValue - MinimumValue < 1440 )
                    {
                        string markValue = MinutesToTime((uint)value);
                        DrawMarkLabel( graphics, markValue, MarksFont,
                            Color.Black, ScaledValueToLogicalValue( value ), minY - TickLength, scale, angle );
                    }
                }
                days = 0;
                // days is reset before walking the marks below the origin toward the minimum; here
                // a new day's date label moves down by a font height instead of sideways.
                for ( double value = OriginValue - MarkInterval ; value >= MinimumValue ; value -= MarkInterval )
                {
                    tempday = MinutesToDays((uint)value);
                    if ( tempday != days )
                    {
                        days = tempday;
                        string markDay = DayToDate( tempday );
                        DrawMarkLabel( graphics, markDay, MarksFont,
                            Color.Black, ScaledValueToLogicalValue( value ), minY - TickLength - pixelHeight, scale, angle );
                    }
                    if ( MaximumValue - MinimumValue < 1440 )
                    {
                        string markValue = MinutesToTime((uint)value);
                        DrawMarkLabel( graphics, markValue, MarksFont,
                            Color.Black, ScaledValueToLogicalValue( value ), minY - TickLength, scale, angle );
                    }
                }
            }
            if ( Title != null )
            {
                StringFormat.Alignment = StringAlignment.Far;
                StringFormat.LineAlignment = StringAlignment.Far;
                // When the range includes negative values, the title is placed at y 3200 instead
                // of 1500.
                if ( MinimumValue < 0 )
                {
                    DrawLabel( graphics, Title, TitleFont,
                       Color.Black, MaximumDimension - 1000, 3200, scale, 0 );
                }
                else
                {
                    DrawLabel( graphics, Title, TitleFont,
                        Color.Black, MaximumDimension - 1000, 1500, scale, 0 );
                }
            }

            if ( graphTitle != null )
            {
                StringFormat.Alignment = StringAlignment.Far;
                StringFormat.LineAlignment = StringAlignment.Far;
                // The graph title is right- and bottom-aligned to the fixed logical point 4500,
                // 4000.
                DrawLabel( graphics, graphTitle, TitleFont,
                    Color.Black, 4500, 4000, scale, 0 );
            }
        }
        #endregion //Public Methods
    }
}
