/*
 * Plots stored tests as volume against time with no alignment. Each point uses time/1000 on x and
 * negated volume/100 on y. The curve starts with a fixed (0,0) point. A legend key is added only
 * for a non-empty series name.
 */
using System.Drawing;

using LorveTor.Business.Spirometry;
using LorveTor.WindowsForms.Graphs;

namespace SpiroConnect
{
    /// <summary>
    /// Volume/Time graph to show unscaled expirations
    /// </summary>
    public class RelaxedVolumeTimeGraphControl : LiveGraphControl
    {
        public RelaxedVolumeTimeGraphControl()
            : base()
        {
        }
        public void AddTest(SpirometryTest spiroTest, Color color, string seriesName = "")
        {
            Waveform waveform = new Waveform(color, 1, spiroTest.LiveData.Count + 1);
            waveform.Points.Add(new PointF(0,0));

            foreach (LiveDataPoint point in spiroTest.LiveData)
            {
                waveform.Points.Add(new PointF(point.Time / 1000.0f, -point.Volume / 100.0f));
            }

            this.Waveforms.Add(waveform);

            if (seriesName != "")
            {
                this.Legend.Add(new GraphKey(seriesName, color));
            }

            Invalidate();
        }
    }

}
