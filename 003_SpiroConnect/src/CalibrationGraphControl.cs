/*
 * Shades a symmetric valid band (positive and mirrored negative) behind a live graph and edges it
 * with red lines. Setting Step picks the band limits and axis ranges, and DrawGrid paints the band
 * after the base grid.
 */
using System.Drawing;
using LorveTor.WindowsForms.Graphs;

namespace SpiroConnect
{
	public class CalibrationGraphControl : LiveGraphControl
	{
		private int _step;

		private float _validRangeMin = 0.5f;

		private float _validRangeMax = 3f;

		public int Step
		{
			get
			{
				return _step;
			}
			set
			{
				_step = value;
				// Only steps 1 to 3 change anything; any other value is stored but keeps the
				// previous band and axes. For example, step 2 gives bands 3 to 6 and -6 to -3 on a
				// Y axis of -8 to 8.
				switch (_step)
				{
				case 1:
					_validRangeMin = 0.5f;
					_validRangeMax = 2f;
					SetYRange(-4.0, 4.0);
					SetXRange(-0.2, 3.2);
					break;
				case 2:
					_validRangeMin = 3f;
					_validRangeMax = 6f;
					SetYRange(-8.0, 8.0);
					SetXRange(-0.2, 3.2);
					break;
				case 3:
					_validRangeMin = 6f;
					_validRangeMax = 12f;
					SetYRange(-15.0, 15.0);
					SetXRange(-0.2, 3.2);
					break;
				}
			}
		}

		public CalibrationGraphControl()
		{
			// Step 1 narrows the band to 0.5–2, replacing the initial maximum of 3.
			Step = 1;
		}

		public override void DrawGrid(Graphics graphics, double xi, double yi)
		{
			base.DrawGrid(graphics, xi, yi);
			using (Pen pen = new Pen(Brushes.Red, (float)GridlinePenWidth))
			{
				// When yi is zero, only the base grid is drawn.
				if (yi != 0.0)
				{
					// The fills come before the lines, so the red edges are drawn on top of the
					// green.
					FillRectangle(graphics, Brushes.LightGreen, AxisX.MinimumValue, _validRangeMin, AxisX.MaximumValue, _validRangeMax);
					FillRectangle(graphics, Brushes.LightGreen, AxisX.MinimumValue, _validRangeMax * -1f, AxisX.MaximumValue, _validRangeMin * -1f);
					DrawLine(graphics, pen, AxisX.MaximumValue, _validRangeMax, AxisX.MinimumValue, _validRangeMax);
					DrawLine(graphics, pen, AxisX.MaximumValue, _validRangeMin, AxisX.MinimumValue, _validRangeMin);
					DrawLine(graphics, pen, AxisX.MaximumValue, _validRangeMax * -1f, AxisX.MinimumValue, _validRangeMax * -1f);
					DrawLine(graphics, pen, AxisX.MaximumValue, _validRangeMin * -1f, AxisX.MinimumValue, _validRangeMin * -1f);
				}
			}
		}
	}
}
