/*
 * Draws a horizontal value axis: a line at logical y across the axis range, ticks of TickLength
 * running from y toward lower y, numeric labels centred at the tick positions, and an optional
 * title near the right end.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorveTor.WindowsForms.Graphs
{
    public class AxisX
        : Axis
    {
        #region public
        public override void DrawAxis(
            Graphics    graphics,
            int         y,
            float       scale,
            int         minY
            )
        {
            /// Draw the axis.
            graphics.DrawLine( Pens.Black,
                this.ScaledValueToLogicalValue( this.MaximumValue ), y,
                this.ScaledValueToLogicalValue( this.MinimumValue ), y );

            /// Draw the ticks.
            if ( TickInterval > 0 )
            {
                // Ticks step up from OriginValue, then down from one step below it, so they line
                // up with zero when the range spans zero.
                for ( double value = OriginValue ; value <= MaximumValue ; value += TickInterval )
                {
                    graphics.DrawLine( Pens.Black,
                        ScaledValueToLogicalValue( value ), y - TickLength,
                        ScaledValueToLogicalValue( value ), y
                        );
                }
                for ( double value = OriginValue - TickInterval ; value >= MinimumValue ; value -= TickInterval )
                {
                    graphics.DrawLine( Pens.Black,
                        ScaledValueToLogicalValue( value ), y - TickLength,
                        ScaledValueToLogicalValue( value ), y
                        );
                }
            }
            if ( MarkInterval > 0 )
            {
                StringFormat.Alignment = StringAlignment.Center;
                StringFormat.LineAlignment = StringAlignment.Near;

                /// Draw the marks.
                for ( double value = OriginValue + MarkInterval ; value <= MaximumValue ; value += MarkInterval )
                {
                    // Marks start one interval away from the origin, so the loops never label the
                    // origin itself. The default number format follows the current culture, so 2.5
                    // may print as 2,5.
                    string markValue = string.Format( "{0}", value );
                    DrawLabel( graphics, markValue, MarksFont,
                        Color.Black, ScaledValueToLogicalValue( value ), y - TickLength, scale, 0 );
                }
                for ( double value = OriginValue - MarkInterval ; value >= MinimumValue ; value -= MarkInterval )
                {
                    string markValue = string.Format( "{0}", value );
                    DrawLabel( graphics, markValue, MarksFont,
                        Color.Black, ScaledValueToLogicalValue( value ), y - TickLength, scale, 0 );
                }
                // When the range spans zero, the origin is labelled separately as 0; a range that
                // does not span zero leaves its minimum without a label.
                if ( ( MinimumValue < 0 ) &&
                     ( MaximumValue > 0 ) )
                {
                    DrawLabel( graphics, "0", MarksFont,
                        Color.Black, ScaledValueToLogicalValue( 0 ), y - TickLength, scale, 0 );
                }
            }
            if ( Title != null )
            {
                StringFormat.Alignment = StringAlignment.Far;
                StringFormat.LineAlignment = StringAlignment.Far;
                // The title is right- and bottom-aligned to a fixed point 1000 units in from the
                // right end, at y 1300.
                DrawLabel( graphics, Title, TitleFont,
                    Color.Black, MaximumDimension - 1000, 1300, scale, 0 );
            }
        }
        #endregion
    }
}
