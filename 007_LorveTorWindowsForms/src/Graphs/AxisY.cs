/*
 * Draws a vertical value axis at logical x. It draws the line over the axis range, ticks extending
 * TickLength to the left, and right-aligned numeric labels left of the ticks. It also draws a
 * title and an optional legend of label and value pairs read from graphValues.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace LorveTor.WindowsForms.Graphs
{
    public class AxisY
        : Axis
    {
        #region public
        public override void DrawAxis(
            Graphics    graphics,
            int         x,
            float       scale,
            int         minY
            )
        {
            /// Draw the axis.
            graphics.DrawLine( Pens.Black,
                x, ScaledValueToLogicalValue( MaximumValue ),
                x, ScaledValueToLogicalValue( MinimumValue ) );

            /// Draw the ticks.
            if ( TickInterval > 0 )
            {
                // Ticks step up from OriginValue, then down from one step below it to the minimum.
                for ( double value = OriginValue ; value <= MaximumValue ; value += TickInterval )
                {
                    graphics.DrawLine( Pens.Black,
                        x - TickLength, ScaledValueToLogicalValue( value ),
                        x, ScaledValueToLogicalValue( value )
                        );
                }
                for ( double value = OriginValue - TickInterval ; value >= MinimumValue ; value -= TickInterval )
                {
                    graphics.DrawLine( Pens.Black,
                        x - TickLength, ScaledValueToLogicalValue( value ),
                        x, ScaledValueToLogicalValue( value )
                        );
                }
            }
            if ( MarkInterval > 0 )
            {
                // Labels are right-aligned and vertically centred, with the anchor 40 units left
                // of where the tick starts, so each label ends just short of its tick.
                StringFormat.Alignment = StringAlignment.Far;
                StringFormat.LineAlignment = StringAlignment.Center;

                /// Draw the marks.
                for ( double value = OriginValue + MarkInterval ; value <= MaximumValue ; value += MarkInterval )
                {
                    string markValue = string.Format( "{0}", value );
                    DrawLabel( graphics, markValue, MarksFont,
                        Color.Black, x - TickLength - 40, ScaledValueToLogicalValue( value ), scale, 0 );
                }
                for ( double value = OriginValue - MarkInterval ; value >= MinimumValue ; value -= MarkInterval )
                {
                    string markValue = string.Format( "{0}", value );
                    DrawLabel( graphics, markValue, MarksFont,
                        Color.Black, x - TickLength - 40, ScaledValueToLogicalValue( value ), scale, 0 );
                }
            }
            if ( Title != null )
            {
                if ( VerticalTitle )
                {
                    StringFormat.Alignment = StringAlignment.Center;
                    StringFormat.LineAlignment = StringAlignment.Center;
                    // The vertical title is rotated -90 degrees and centred at x 400, level with
                    // the logical position of the range's midpoint.
                    DrawLabel( graphics, Title, TitleFont, Color.Black,
                        400, ScaledValueToLogicalValue((MinimumValue + MaximumValue) / 2.0),scale, -90 );
                }
                else
                {
                    StringFormat.Alignment = StringAlignment.Near;
                    StringFormat.LineAlignment = StringAlignment.Center;
                    // The horizontal title starts at the axis line, 520 units below the top of the
                    // logical space.
                    DrawLabel( graphics, Title, TitleFont, Color.Black,
                        x, MaximumDimension - 520, scale, 0 );
                }
            }
            if( graphValues!= null)
            {
                // graphValues holds '|'-separated entries that are read as label, value pairs.
                string[] vals = graphValues.Split( '|' );
                StringFormat.Alignment = StringAlignment.Far;
                int extraOffset = 0;
                // A first entry of evc or ivc, in any letter case, draws only the first two
                // entries on one row at y 6666; this case needs at least two entries.
                if( vals[ 0 ].ToLower() == "evc" || vals[ 0 ].ToLower() == "ivc")
                {
                    DrawLabel( graphics, vals[ 0 ], TitleFont, Color.Black,
                        ScaledValueToLogicalValue( MaximumValue ) - 1200, 6666, scale, 0 );
                    DrawLabel( graphics, vals[ 1 ], TitleFont, Color.Black,
                        ScaledValueToLogicalValue( MaximumValue ) - 200, 6666, scale, 0 );
                }
                else
                {
                    // Each pair reads vals[i + 1], so the entry count must be even. Each pair with
                    // a non-empty label first moves the row down 400 units: "A|1|B|2" puts A and 1
                    // at y 6266 and B and 2 at 5866. Labels go 2000 units and values 600 units
                    // left of the axis end, and pairs with an empty label are skipped without
                    // moving the row.
                    for( int i = 0; i < vals.Length; i += 2 )
                    {
                        if( vals[ i ] != "" )
                        {
                            extraOffset += 400;
                            DrawLabel( graphics, vals[ i ], TitleFont, Color.Black,
                                ScaledValueToLogicalValue( MaximumValue ) - 2000, 6666 - extraOffset, scale, 0 );
                            DrawLabel( graphics, vals[ i + 1 ], TitleFont, Color.Black,
                                ScaledValueToLogicalValue( MaximumValue ) - 600, 6666 - extraOffset, scale, 0 );
                        }
                    }
                }
            }
        }
        #endregion
    }
}
