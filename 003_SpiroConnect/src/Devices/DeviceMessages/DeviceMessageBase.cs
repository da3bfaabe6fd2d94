/*
 * Holds a raw payload and its length unchanged; the message classes here derive from it and decode
 * Data themselves.
 */
namespace SpiroConnect.Devices.DeviceMessages
{
    public class DeviceMessageBase : IDeviceMessage
    {
        public DeviceMessageBase(int length = 0, byte[] data = null)
        {
            Length = length;
            Data = data;
        }

        public int Length { get; private set; }
        public byte[] Data { get; private set; }
    }
}
