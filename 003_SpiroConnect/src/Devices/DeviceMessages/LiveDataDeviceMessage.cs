/*
 * Decodes a six-byte live sample. Volume and flow are big-endian signed 16-bit values and time is
 * big-endian unsigned, so data must hold at least six bytes.
 */
using LorveTor.Business.Spirometry;

namespace SpiroConnect.Devices.DeviceMessages
{
    public class LiveDataDeviceMessage : DeviceMessageBase
    {
        #region Constructors

        public LiveDataDeviceMessage(int length = 0, byte[] data = null)
            : base(length, data)
        {
            Volume = data[0];
            Volume = (Volume << 8) + data[1];
            // Example: bytes 0xFF 0xFE read as 65534, which becomes -2.
            if (Volume > 32767)
                Volume -= 65536;
            Flow = data[2];
            Flow = (Flow << 8) + data[3];
            if (Flow > 32767)
                Flow -= 65536;
            Time = data[4];
            Time = (Time << 8) + data[5];
        }

        /// <summary>
        /// Builds a message from a stored point, with no raw data.
        /// </summary>
        public LiveDataDeviceMessage(LiveDataPoint liveDataPoint)
            : base(0, null)
        {
            Volume = liveDataPoint.Volume;
            Flow = liveDataPoint.Flow;
            Time = liveDataPoint.Time;
        }

        #endregion

        #region Properties

        public int Volume { get; private set; }
        public int Flow { get; private set; }
        public int Time { get; private set; }

        #endregion
    }
}
