/*
 * Draws the graph control and a print page into bitmaps and checks pixel colours at computed
 * positions. The curve test draws a waveform and looks for curve-coloured pixels near each point
 * and none far away. The live test only checks axis limits and stored points. The page test
 * renders one page at 300 dpi and finds the bounds of the title and footer by colour. RedNear and
 * Bounds are the pixel helpers that these checks share.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using LorveTor.Common;
using LorveTor.WindowsForms.Graphs;
using LorveTor.WindowsForms.Printing;
using Xunit;

namespace SpiroConnect.Tests.WindowsForms
{
    /// <summary>
    /// 007's graph control and print document drawn into bitmaps (needs an X display: xvfb-run).
    /// </summary>
    public class GraphAndPrintTests
    {
        /// <summary>
        /// The graph and bitmap are square. RedNear maps logical coordinates 0 to 10000 onto this
        /// side, so logical 5000 is pixel 200.
        /// </summary>
        private const int Side = 400;

        private static readonly PointF[] FlowVolume =
        {
            new PointF(0.2f, 6f), new PointF(0.5f, 9f), new PointF(1f, 8f), new PointF(2f, 6f),
            new PointF(3f, 4f), new PointF(4f, 2f), new PointF(5f, 0.5f),
        };

        [Fact]
        public void FlowVolumeCurveIsDrawnThroughItsPoints()
        {
            using (var graph = new LiveGraphControl { Size = new Size(Side, Side) })
            using (var bitmap = new Bitmap(Side, Side))
            {
                // An X range of 0 to 6 holds every X value in FlowVolume.
                graph.SetXRange(0, 6);
                // Red is the colour that RedNear's threshold looks for.
                var wave = new Waveform(Color.Red, 3, FlowVolume.Length);
                wave.Points.AddRange(FlowVolume);
                graph.Waveforms.Add(wave);

                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    // The transform is set before drawing, so the graph's logical coordinates land
                    // on the bitmap as RedNear expects.
                    graph.SetTransform(graphics);
                    graph.DrawGraph(graphics);
                }

                foreach (var point in FlowVolume)
                {
                    // The axes turn graph values into logical units, and RedNear then turns those
                    // into pixels.
                    Assert.True(RedNear(bitmap, graph.AxisX.ScaledValueToLogicalValue(point.X), graph.AxisY.ScaledValueToLogicalValue(point.Y)),
                        $"no curve pixel at {point}");
                }
                // Far from the curve: no curve colour.
                Assert.False(RedNear(bitmap, graph.AxisX.ScaledValueToLogicalValue(4.5), graph.AxisY.ScaledValueToLogicalValue(9)));
                // These two points lie well away from the curve, so finding red there would mean
                // the curve was drawn in the wrong place.
                Assert.False(RedNear(bitmap, graph.AxisX.ScaledValueToLogicalValue(1), graph.AxisY.ScaledValueToLogicalValue(-6)));
            }
        }

        [Fact]
        public void LivePointPastTheRangeGrowsTheAxesByOneStepAndIsKept()
        {
            using (var graph = new LiveGraphControl { Size = new Size(Side, Side) })
            {
                // The live waveform starts from a reset before the two points are added.
                graph.ResetLive();
                graph.AddLivePoint(1f, 2f);
                // This point lies beyond both axis ranges. Afterwards X ends at 15, and Y runs
                // from -12 to 14.
                graph.AddLivePoint(12f, 13f);

                Assert.Equal(15, graph.AxisX.MaximumValue);
                Assert.Equal(14, graph.AxisY.MaximumValue);
                Assert.Equal(-12, graph.AxisY.MinimumValue);
                // The second added point sits at index 2, so after the reset the waveform already
                // holds one point before the two added here.
                Assert.Equal(new PointF(12f, 13f), graph.LiveWaveForm.Points[2]);
            }
        }

        [Fact]
        public void PageRendersTitleAndFooterAt300Dpi()
        {
            // A4 in hundredths of an inch, 1 inch margins; the bitmap has 300 dpi, so one pixel is
            // one GraphicsUnit.Document unit.
            var pageBounds = new Rectangle(0, 0, 827, 1169);
            // A 100 margin on each side leaves 827 - 200 = 627 wide and 1169 - 200 = 969 high.
            var marginBounds = new Rectangle(100, 100, 627, 969);
            // At 300 dpi one hundredth of an inch is 3 pixels: 827 × 3 = 2481, and 1169 × 3 =
            // 3507, rounded up to 3508.
            using (var bitmap = new Bitmap(2481, 3508))
            {
                bitmap.SetResolution(300, 300);
                bool morePages;
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                    // The return value tells whether more pages follow. One page is expected.
                    morePages = new TitledDocument().PerformPrintPage(new PrintPageEventArgs(graphics, marginBounds, pageBounds, null));
                }

                Assert.False(morePages);
                // Title (black) at the top of the printable area, below the top margin, and
                // nowhere else.
                var black = Bounds(bitmap, 0, c => c.R < 60 && c.G < 60 && c.B < 60);
                Assert.True(black.Width > 100 && black.Height > 30, $"title area {black}");
                // The top margin of 100 hundredths is 300 pixels, so the title must start inside
                // the margins and end within the first 100 pixel rows below the top margin.
                Assert.True(black.Left >= 300 && black.Top >= 300 && black.Bottom < 400, $"title area {black}");
                // Footer rule (gray, 3 wide) across the margin width, 35 units above the bottom
                // margin; the footer texts (dark gray, anti-aliased) below it, from the left to
                // the right margin.
                int right = 300 + 627 * 3 - 1;
                // The bottom margin edge is 300 + 969 × 3 = 3207. Its last row inside is 3206, and
                // 35 above that is 3171.
                int ruleY = 300 + 969 * 3 - 1 - 35;
                // The rule is checked at the middle and near the left margin, so it spans the
                // width rather than being a short mark.
                Assert.Equal(Color.Gray.ToArgb(), bitmap.GetPixel(1200, ruleY).ToArgb());
                Assert.Equal(Color.Gray.ToArgb(), bitmap.GetPixel(310, ruleY).ToArgb());
                // The search starts two rows below the rule row. Equal channels strictly between
                // 128 and 230 catch anti-aliased grey text but exclude Color.Gray's 128 itself.
                var footer = Bounds(bitmap, ruleY + 2, c => c.R == c.G && c.G == c.B && c.R > 128 && c.R < 230);
                Assert.True(footer.Top >= ruleY && footer.Bottom <= 300 + 969 * 3, $"footer area {footer}");
                // The right margin's last pixel column is 300 + 627 × 3 - 1 = 2180, and the footer
                // must reach within 50 pixels of it.
                Assert.True(footer.Left < 400 && footer.Right > right - 50, $"footer area {footer}");
            }
        }

        /// <summary>
        /// True when a pixel of the curve colour lies within 2 pixels of the logical point.
        /// </summary>
        private static bool RedNear(Bitmap bitmap, int logicalX, int logicalY)
        {
            // Y is flipped because logical Y grows upward. For example, logical 2500 is row 400 -
            // 100 = 300.
            int x = logicalX * Side / 10000, y = Side - logicalY * Side / 10000;
            for (int dx = -2; dx <= 2; dx++)
                for (int dy = -2; dy <= 2; dy++)
                {
                    var c = bitmap.GetPixel(x + dx, y + dy);
                    // The loose threshold also counts anti-aliased curve edges as red.
                    if (c.R > 200 && c.G < 80 && c.B < 80)
                        return true;
                }
            return false;
        }

        private static Rectangle Bounds(Bitmap bitmap, int fromY, System.Func<Color, bool> match)
        {
            // Locking in 32-bit ARGB makes each pixel one int, with Stride / 4 ints per row.
            var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pixels = new int[data.Stride / 4 * bitmap.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            // The pixels are copied before the bitmap is unlocked, so the scan below works on the
            // array alone.
            bitmap.UnlockBits(data);
            int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
            for (int y = fromY; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                    if (match(Color.FromArgb(pixels[y * data.Stride / 4 + x])))
                    {
                        left = System.Math.Min(left, x);
                        top = System.Math.Min(top, y);
                        right = System.Math.Max(right, x);
                        bottom = System.Math.Max(bottom, y);
                    }
            // No match gives Rectangle.Empty, whose zero size fails the callers' asserts. Adding
            // one to right and bottom makes those edges exclusive.
            return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
        }

        private class TitledDocument : CustomPrintDocument
        {
            public TitledDocument() : base("SpiroConnect", "1.2.3", new Strings())
            {
                // Sets the two title lines the base document prints at the top of the page.
                title1 = "Spirometry report";
                title2 = "Patient 12345";
            }
        }

        private class Strings : IResourceProvider
        {
            /// <summary>
            /// Returns each id as its own text, so the page prints the ids themselves.
            /// </summary>
            public string GetString(string id) => id;

            public string MissingStringToken => "??";
        }
    }
}
