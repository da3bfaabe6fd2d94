/*
 * Payload-free message: length is zero and Data is null.
 */
namespace SpiroConnect.Devices.DeviceMessages
{
    public class TabletUploadDeviceMessage : DeviceMessageBase 
    {
        public TabletUploadDeviceMessage()
            : base(0, null)
        {
        }
    }
}
