/*
 * Decodes a results payload into scaled doubles. Each index is a big-endian signed 16-bit word
 * scaled by its position. PKT_RESULTS gives length/2 indices and any other packet type exactly
 * five, so data must hold two bytes per index.
 */
using System.Linq;

namespace SpiroConnect.Devices.DeviceMessages
{
    public class ForcedResultsDeviceMessage : DeviceMessageBase 
    {
        private readonly DevicePacketType _packetType;

        public ForcedResultsDeviceMessage(DevicePacketType packetType, int length = 0, byte[] data = null)
            : base(length, data)
        {
            _packetType = packetType;

            if (packetType == DevicePacketType.PKT_RESULTS)
            {
                Indices = new double[length/2];
            }
            else
            {
                Indices = new double[5];
            }
            
            for (int i = 0; i < Indices.Count(); i++)
            {
                int newValue = data[i * 2];
                newValue = (newValue << 8) + data[(i * 2) + 1];
                // Two's-complement fix-up: bytes 0xFF 0x9C give 65436, minus 65536 is -100, which
                // the default case stores as -1.0.
                if (newValue > 32767)
                    newValue -= 65536;
                switch (i)
                {
                    case 17:
                    case 18:
                    case 23:
                    case 24:
                    case 27:
                    case 45:
                    case 46:
                    case 48:
                        // These positions carry three decimals, so word 1234 becomes 1.234.
                        // Positions falling to the default carry two.
                        Indices[i] = newValue / 1000f;
                        break;
                    case 47:
                        Indices[i] = newValue;
                        break;
                    case 50:
                        // Word 50 is split: bit 0 goes to index 50 and the high byte to index 51.
                        // Words 51 and 52 therefore shift up one slot, and word 53 is dropped.
                        Indices[i] = newValue & 0x01;
                        Indices[i + 1] = newValue / 256;
                        break;
                    case 51:
                        Indices[i + 1] = newValue;
                        break;
                    case 52:
                        Indices[i + 1] = newValue;
                        break;
                    case 53:
                        break;
                    default:
                        Indices[i] = newValue / 100f;
                        break;
                }
            }
        }

        public ForcedResultsDeviceMessage(double[] indices)
            : base(0, null )
        {
            Indices = indices;
        }

        public double[] Indices { get; set; }
    }
}
