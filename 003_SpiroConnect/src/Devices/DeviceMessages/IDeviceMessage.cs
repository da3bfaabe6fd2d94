/*
 * Read-only view of a message's payload length and bytes.
 */
namespace SpiroConnect.Devices.DeviceMessages
{
    public interface IDeviceMessage
    {
        int Length { get; }
        byte[] Data { get; }
    }
}
