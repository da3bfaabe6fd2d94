/*
 * Decodes a payload into little-endian unsigned 32-bit pulse counts, one for each four bytes.
 * Bytes beyond a multiple of four are ignored.
 */
using System.Linq;

namespace SpiroConnect.Devices.DeviceMessages
{
    public class PulseInfoDeviceMessage : DeviceMessageBase
    {
        private readonly DevicePacketType _packetType;

        public PulseInfoDeviceMessage(DevicePacketType packetType, int length = 0, byte[] data = null)
            : base(length, data)
        {
            _packetType = packetType;

            Pulses = new uint[length / 4];
            for (int i = 0; i < Pulses.Count(); i++)
            {
                // Built from the highest byte down, so bytes 0x10 0x27 0x00 0x00 give 0x2710,
                // which is 10000.
                uint newValue = (uint)data[(i * 4) + 3];
                newValue *= 256;
                newValue += (uint)data[(i * 4) + 2];
                newValue *= 256;
                newValue += (uint)data[(i * 4) + 1];
                newValue *= 256;
                newValue += (uint)data[(i * 4) + 0];

                Pulses[i] = newValue;
            }
        }

        public PulseInfoDeviceMessage(uint[] pulses)
            : base(0)
        {
            Pulses = pulses;
        }

        public uint[] Pulses { get; set; }
    }
}
