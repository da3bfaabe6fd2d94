/*
 * One sample of live recorded data holding volume, flow and time as integers; the parameterless
 * constructor gives an all-zero point.
 */
namespace LorveTor.Business.Spirometry
{
    public class LiveDataPoint
    {
        public int Volume { get; set; }
        public int Flow { get; set; }
        public int Time { get; set; }

        public LiveDataPoint(int volume, int flow, int time)
        {
            Volume = volume;
            Flow = flow;
            Time = time;
        }

        public LiveDataPoint()
        {
            Volume = 0;
            Flow = 0;
            Time = 0;
        }
    }
}
