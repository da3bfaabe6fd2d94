/*
 * Payload-free message: length is zero and Data is null.
 */
namespace SpiroConnect.Devices.DeviceMessages
{
    public class TabletInfoDeviceMessage : DeviceMessageBase 
    {
        public TabletInfoDeviceMessage()
            : base(0, null)
        {
        }
    }
}
